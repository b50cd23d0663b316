/*
 * Runs at most one ownership hand-off per object id and judges it only from the ZDO's replicated
 * owner and OwnerRevision, expecting the target as owner at the request's revision plus one.
 * Request both starts a hand-off and advances it on later calls: 2 once committed, 1 while in
 * flight, 0 after dropping a timed-out entry. Answers from cooperative clients arrive through
 * Observed, which marks a commit as granted or ends the request. Find prunes stale entries
 * whenever a query touches them, and Rejected is invoked when an owner is judged to have refused.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TooManyLags {
    // Asks the current client owner to hand an object over to a grid target. A cooperative
    // client (grid protocol) receives an identified commit and reports its result; any other
    // owner receives FiresGhettoNetworking's native "OBBERIO_HandOff" request. The server never
    // writes the owner itself: a refusal or an unanswered native request releases the request.
    internal sealed class ObberioOwnerHandoff {
        internal const float RequestTimeoutSeconds = 2f;
        internal const string HandOffRpc = "OBBERIO_HandOff";
        internal static Func<ZNetPeer, bool> CooperativeClient;
        internal static Action<ZNetPeer, ZDOID, long, uint, long> IdentifiedSend;
        internal static Action<ZNetPeer, ZDOID, long> IdentifiedStatus;
        /// <summary>
        /// Shared by all instances and pre-incremented, so the first identified token is 1; 0 marks
        /// a native request, and Observed ignores tokens of 0 or less.
        /// </summary>
        private static long tokens;
        /// <summary>
        /// Revision is the owner revision when requested and CommittedRevision the one expected
        /// after the hand-off, e.g. 7 and 8; Awaiting means no answer yet, Granted a confirmed
        /// commit still replicating, Asked that the single status query was sent.
        /// </summary>
        private sealed class Handoff {
            internal ZDO Data;
            internal ZNetPeer Peer;
            internal long Source;
            internal long Target;
            internal long Token;
            internal ushort Revision;
            internal ushort CommittedRevision;
            internal float Deadline;
            internal bool Awaiting;
            internal bool Granted;
            internal bool Asked;
        }

        private readonly long server;
        private readonly Dictionary<ZDOID, Handoff> requests =
            new Dictionary<ZDOID, Handoff>();

        internal Action<ZDO> Rejected { get; set; }

        internal ObberioOwnerHandoff(Assembly obberio, long server) {
            // The owner side of both paths is FiresGhettoNetworking's hand-off handler.
            Type type = obberio.GetType("FiresGhettoNetworkMod.CreatureOwnership", false);
            MethodInfo handOff = type == null ? null : type.GetMethod("OnHandOff",
                BindingFlags.Static | BindingFlags.NonPublic, null,
                new[] { typeof(ZRpc), typeof(ZDOID), typeof(long) }, null);
            // Construction fails unless the mod has a static non-public void OnHandOff(ZRpc,
            // ZDOID, long), so no instance exists against a mod lacking that handler.
            if (handOff == null || handOff.ReturnType != typeof(void)) {
                throw new NotSupportedException("OBBERIO owner hand-off unavailable.");
            }
            this.server = server;
        }

        // 0 = not started or released, 1 = in progress, 2 = owned by target.
        internal int Request(ZDO data, long target) {
            // Bad input also drops any request tracked for this ZDO.
            if (data == null || !data.IsValid() || data.m_uid.IsNone() || target == 0L || !ZNet.instance) {
                Forget(data); return 0;
            }
            float now = Time.unscaledTime;
            Handoff request;
            if (Find(data, out request)) {
                // A commit to a different target is dropped here, and a new request is started
                // below.
                if (Committed(request)) {
                    if (request.Target == target) { return 2; }
                    requests.Remove(data.m_uid);
                } else if (Transitioning(request) ||
                    ((request.Awaiting || request.Granted) && now < request.Deadline)) {
                    return 1;
                } else if (request.Awaiting && request.Token != 0L && !request.Asked &&
                    IdentifiedStatus != null && request.Peer.IsReady()) {
                    // Unanswered commit: ask for the decided state of this token.
                    request.Asked = true; request.Deadline = now + RequestTimeoutSeconds;
                    IdentifiedStatus(request.Peer, data.m_uid, request.Token);
                    return 1;
                } else {
                    requests.Remove(data.m_uid);
                    if (request.Token == 0L && Rejected != null) { Rejected(data); }
                    return 0;
                }
            }
            long owner = data.GetOwner();
            if (owner == target) { return 2; }
            // Unowned and server-owned objects are never requested, and revision 65535 is refused,
            // so CommittedRevision never wraps to 0.
            if (owner == 0L || owner == server || data.OwnerRevision == ushort.MaxValue) { return 0; }
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            if (peer == null || peer.m_rpc == null || !peer.IsReady()) { return 0; }
            bool identified = IdentifiedSend != null && CooperativeClient != null && CooperativeClient(peer);
            request = new Handoff { Data = data, Peer = peer, Source = owner, Target = target,
                Token = identified ? ++tokens : 0L, Revision = data.OwnerRevision,
                CommittedRevision = unchecked((ushort)(data.OwnerRevision + 1)),
                Deadline = now + RequestTimeoutSeconds, Awaiting = true };
            requests.Add(data.m_uid, request);
            // If sending throws, the entry is removed before rethrowing, so no reservation
            // outlives a failed send.
            try {
                if (identified) { IdentifiedSend(peer, data.m_uid, target, request.Revision, request.Token); }
                else { peer.m_rpc.Invoke(HandOffRpc, data.m_uid, target); }
            } catch { requests.Remove(data.m_uid); throw; }
            return 1;
        }

        // Result of an identified commit or status: present = the token is decided at the source,
        // owned = the object exists at the source. False when it answers no current request.
        internal bool Observed(ZRpc rpc, ZDOID id, long token, bool present, bool owned, long owner, uint revision) {
            Handoff request;
            // Only an answer carrying the current token over the same peer connection counts.
            if (token <= 0L || !requests.TryGetValue(id, out request) || request.Token != token ||
                !ReferenceEquals(request.Peer.m_rpc, rpc)) { return false; }
            // Undecided at the source: the request keeps waiting on its existing deadline.
            if (!present) { return true; }
            request.Awaiting = false;
            // With Revision 7, the target as owner at revision 8 means the source committed.
            if (owned && owner == request.Target && revision == request.CommittedRevision) {
                // Committed at the source; wait for the replicated owner.
                request.Granted = true; request.Deadline = Time.unscaledTime + RequestTimeoutSeconds;
                return true;
            }
            requests.Remove(id);
            // Rejected fires only when the source still holds the object at the unchanged
            // revision; any other outcome just ends the request.
            if (owned && owner == request.Source && revision == request.Revision && Rejected != null) {
                Rejected(request.Data);
            }
            return true;
        }

        /// <summary>
        /// Pending lapses at the deadline, while Reserved holds until the entry is committed or
        /// pruned.
        /// </summary>
        internal bool Pending(ZDO data) {
            Handoff request;
            return Find(data, out request) && !Committed(request) &&
                (request.Awaiting || request.Granted) && Time.unscaledTime < request.Deadline;
        }

        internal bool Reserved(ZDO data) {
            Handoff request;
            return Find(data, out request) && !Committed(request);
        }

        internal bool Received(ZDO data) {
            Handoff request;
            return Find(data, out request) && Committed(request);
        }

        internal bool Transitioning(ZDO data) {
            Handoff request;
            return Find(data, out request) && Transitioning(request);
        }

        // Owner and revision replicate separately; these mixes precede the committed state.
        private bool Transitioning(Handoff request) {
            // With Source A, Target B and Revision 7: owner B at 7 or owner A at 8 is
            // transitioning, and owner B at 8 is committed.
            long owner = request.Data.GetOwner();
            ushort revision = request.Data.OwnerRevision;
            return (owner == request.Target && revision == request.Revision) ||
                (owner == request.Source && revision == request.CommittedRevision);
        }

        private bool Committed(Handoff request) {
            return request.Data.GetOwner() == request.Target &&
                request.Data.OwnerRevision == request.CommittedRevision;
        }

        private bool Find(ZDO data, out Handoff request) {
            request = null;
            if (data == null || !requests.TryGetValue(data.m_uid, out request)) { return false; }
            // A different ZDO instance under the same id is not matched, but its entry is kept.
            if (!ReferenceEquals(request.Data, data)) { request = null; return false; }
            // An invalid ZDO, or an owner and revision outside the expected states, ends the
            // request.
            if (!data.IsValid() || (!Committed(request) && !Transitioning(request) &&
                (data.GetOwner() != request.Source || data.OwnerRevision != request.Revision))) {
                requests.Remove(data.m_uid); request = null; return false;
            }
            return true;
        }

        internal void Forget(ZDO data) {
            Handoff request;
            // Only the entry made for this same ZDO instance is removed.
            if (data != null && requests.TryGetValue(data.m_uid, out request) &&
                ReferenceEquals(request.Data, data)) { requests.Remove(data.m_uid); }
        }

        internal void Clear() { requests.Clear(); }
    }
}
