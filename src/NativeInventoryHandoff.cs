/*
 * Tracks one pending ownership handoff per container ZDO. The request RPC is sent to the current
 * owner, and success is detected purely from the owner id and OwnerRevision. A request snapshots
 * the source owner and revision and expects to finish as owner == server with revision + 1. Other
 * states (source with the new revision, server with the old) count as transitioning. Acquire
 * drives the request and returns 0 (not available now), 1 (awaiting a reply) or 2 (held). Response
 * records grants or drops denied requests, and the Pending, Reserved, Received and Transitioning
 * queries read the same entries, pruning any whose ownership went elsewhere.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TooManyLags {
    internal sealed class NativeInventoryHandoff {
        internal const float RequestTimeoutSeconds = 2f;
        internal const float RetryDelaySeconds = 2f;
        /// <summary>
        /// Awaiting means an RPC is outstanding within its deadline, and Granted records an
        /// accepted reply. CommittedRevision wraps with ushort arithmetic.
        /// </summary>
        private sealed class Request {
            internal ZDO Data;
            internal ZNetView View;
            internal Container Container;
            internal long Source;
            internal ushort Revision;
            internal ushort CommittedRevision;
            internal float Deadline;
            internal float RetryAt;
            internal bool Awaiting;
            internal bool Granted;
        }

        /// <summary>
        /// The owner id that counts as acquired; a value of 0 makes Acquire return 0 for
        /// everything.
        /// </summary>
        private readonly long server;
        private readonly Dictionary<ZDOID, Request> requests =
            new Dictionary<ZDOID, Request>();
        /// <summary>
        /// True only while the RPC call is running, so code reached from inside that call can see
        /// it through Sending.
        /// </summary>
        private bool sending;

        internal NativeInventoryHandoff(long server) {
            this.server = server;
        }

        internal bool Sending { get { return sending; } }

        internal int Acquire(ZDO data, ZNetView view, Container container) {
            // Invalid identities and non-public containers drop any stored request.
            if (server == 0L || !Identity(data, view, container) ||
                container.m_privacy != Container.PrivacySetting.Public) {
                Forget(data); return 0;
            }
            float now = Time.unscaledTime;
            Request request;
            if (requests.TryGetValue(data.m_uid, out request)) {
                // An entry tied to other objects, or whose ownership moved elsewhere, is
                // discarded, and a fresh request is built below.
                if (!ReferenceEquals(request.Data, data) ||
                    !ReferenceEquals(request.View, view) ||
                    !ReferenceEquals(request.Container, container) || !Current(request)) {
                    requests.Remove(data.m_uid);
                } else {
                    Expire(request, now);
                    if (Transitioning(request)) { return request.Awaiting ? 1 : 0; }
                    if (Committed(request)) {
                        if (request.Granted) { return 2; }
                        if (request.Awaiting) { return 1; }
                        if (container.IsInUse()) { return 0; }
                        // A completed handoff that was never granted is handed over only when the
                        // container is not in use, and its entry is removed.
                        requests.Remove(data.m_uid); return 2;
                    }
                    if (request.Awaiting) { return 1; }
                    // After a timeout, Expire sets RetryAt to now, so the next call resends at
                    // once; a failed send waits RetryDelaySeconds.
                    if (request.Granted || now < request.RetryAt) { return 0; }
                    Send(request, now); return request.Awaiting ? 1 : 0;
                }
            }
            long owner = data.GetOwner();
            if (owner == server) { return 2; }
            // A revision of ushort.MaxValue is refused because the expected committed revision
            // would wrap to 0.
            if (owner == 0L || data.OwnerRevision == ushort.MaxValue) { return 0; }
            request = new Request { Data = data, View = view, Container = container,
                Source = owner, Revision = data.OwnerRevision,
                CommittedRevision = unchecked((ushort)(data.OwnerRevision + 1)) };
            // The entry is stored before sending, so a throwing send still leaves it with its
            // retry time.
            requests.Add(data.m_uid, request);
            Send(request, now);
            return request.Awaiting ? 1 : 0;
        }

        private void Send(Request request, float now) {
            request.Awaiting = true; request.Granted = false;
            request.Deadline = now + RequestTimeoutSeconds;
            sending = true;
            try { request.View.InvokeRPC(request.Source, "RPC_RequestOpen", new object[] { 0L }); }
            catch { request.Awaiting = false; request.RetryAt = now + RetryDelaySeconds; throw; }
            finally { sending = false; }
        }

        internal bool Pending(ZDO data) {
            Request request;
            if (!Find(data, out request)) { return false; }
            Expire(request, Time.unscaledTime);
            // Outstanding unless both granted and committed.
            return request.Awaiting && (!request.Granted || !Committed(request));
        }

        internal bool Reserved(ZDO data) {
            Request request;
            // Unlike Pending, this ignores Awaiting and the deadline, so an expired request still
            // counts as reserved.
            return Find(data, out request) && (!request.Granted || !Committed(request));
        }

        internal bool Received(ZDO data) {
            Request request;
            return Find(data, out request) && Committed(request);
        }

        internal bool Transitioning(ZDO data) {
            Request request;
            return Find(data, out request) && Transitioning(request);
        }

        private bool Transitioning(Request request) {
            long owner = request.Data.GetOwner();
            // The two halves of the ownership change seen apart: the revision bumped while the
            // source still owns it, or the server owns it with the old revision.
            return (owner == request.Source &&
                request.Data.OwnerRevision == request.CommittedRevision) ||
                (owner == server && request.Data.OwnerRevision == request.Revision);
        }

        // True only when a denial released the pending request.
        internal bool Response(Container container, long sender, bool granted) {
            // Replies are matched to a stored request by container, view and sender, and foreign
            // or stale replies are ignored.
            if (!container) { return false; }
            ZNetView view = ContainerView(container);
            if (!view || !view.IsValid()) { return false; }
            ZDO data = view.GetZDO();
            Request request;
            if (!Find(data, out request) || !ReferenceEquals(request.Container, container) ||
                !ReferenceEquals(request.View, view) || sender != request.Source) { return false; }
            Expire(request, Time.unscaledTime);
            if (request.Granted) { return false; }
            if (!granted) {
                // A denial arriving after the ownership change has started or finished is ignored.
                if (Committed(request) || Transitioning(request)) { return false; }
                request.Awaiting = false; requests.Remove(data.m_uid); return true;
            }
            if (!request.Awaiting) {
                // A grant after the timeout is recorded only if ownership already arrived.
                if (Committed(request)) { request.Granted = true; }
                return false;
            }
            request.Granted = true; return false;
        }

        private bool Find(ZDO data, out Request request) {
            request = null;
            if (data == null || !requests.TryGetValue(data.m_uid, out request)) { return false; }
            // Finding a different ZDO object under the same id leaves the stored entry in place.
            if (!ReferenceEquals(request.Data, data)) { request = null; return false; }
            if (!Current(request)) { requests.Remove(data.m_uid); request = null; return false; }
            return true;
        }

        private bool Current(Request request) {
            if (!Identity(request.Data, request.View, request.Container) ||
                request.Container.m_privacy != Container.PrivacySetting.Public) { return false; }
            long owner = request.Data.GetOwner();
            // Valid states are the original source with the snapshot revision, the server with the
            // committed revision, or either transitioning state.
            if ((owner != request.Source || request.Data.OwnerRevision != request.Revision) &&
                (owner != server || request.Data.OwnerRevision != request.CommittedRevision) &&
                !Transitioning(request)) {
                return false;
            }
            return true;
        }

        private bool Committed(Request request) {
            return request.Data.GetOwner() == server &&
                request.Data.OwnerRevision == request.CommittedRevision;
        }

        private void Expire(Request request, float now) {
            // The deadline applies only while the request is outstanding and not yet fully
            // completed.
            if (request.Awaiting && (!request.Granted || !Committed(request)) && now >= request.Deadline) {
                request.Awaiting = false; request.RetryAt = now;
            }
        }

        private static bool Identity(ZDO data, ZNetView view, Container container) {
            // Requires the view to own this exact ZDO and the container to resolve to this exact
            // view.
            return data != null && data.IsValid() && !data.m_uid.IsNone() &&
                view && view.IsValid() && container &&
                ReferenceEquals(view.GetZDO(), data) &&
                ReferenceEquals(ContainerView(container), view);
        }

        private static ZNetView ContainerView(Container container) {
            // A root object override, when set, supplies the network view instead of the
            // container's own object.
            return container.m_rootObjectOverride ?
                container.m_rootObjectOverride.GetComponent<ZNetView>() :
                container.GetComponent<ZNetView>();
        }

        internal void Forget(ZDO data) {
            Request request;
            if (data != null && requests.TryGetValue(data.m_uid, out request) &&
                ReferenceEquals(request.Data, data)) { requests.Remove(data.m_uid); }
        }

        internal void Clear() { requests.Clear(); }
    }
}
