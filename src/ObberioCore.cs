/*
 * Adds an AI ownership diagnostics console command and redirects OBBERIO mob handoff RPCs through
 * a checked commit exchange between peers. ObberioCombatStatus prints local status for up to six
 * of the nearest wild mobs. It then sends one ticketed status request per mob to the dedicated
 * server and writes matching replies to the same terminal for ten seconds. ObberioMobHandoff
 * replaces the single ZRpc.Invoke at each patched OBBERIO call site. The dedicated server keeps
 * one pending Request per ZDOID, and the owning peer tracks the Commit it is processing so
 * SendResult, StaleTarget and AuthorizesBoss can read it. Connect registers each peer's handlers,
 * and the Reset methods drop per-session state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    internal static class ObberioCombatStatus
    {
        /// <summary>
        /// Set once the console command exists so a second Register call creates no duplicate;
        /// Reset leaves it set.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Held weakly so a pending reply does not keep a closed terminal alive; once the terminal
        /// is collected, replies are dropped.
        /// </summary>
        private static System.WeakReference responseTerminal;
        /// <summary>
        /// The ZNet instance at request time; a reply arriving after that instance is replaced
        /// fails the ReferenceEquals check and is ignored.
        /// </summary>
        private static ZNet responseNetwork;
        /// <summary>
        /// Ticket of the latest request. Only replies carrying this exact value are printed, so
        /// replies to earlier requests are discarded.
        /// </summary>
        private static int request;
        /// <summary>
        /// Deadline on the realtimeSinceStartup clock, set to request time plus 10 seconds.
        /// </summary>
        private static double responseUntil;
        /// <summary>
        /// Clears the reply target so late replies are discarded; the ticket counter and the
        /// registered flag are kept.
        /// </summary>
        internal static void Reset()
        {
            responseTerminal = null;
            responseNetwork = null;
            responseUntil = 0;
        }

        // Optional diagnostic endpoint, only registered with the feature on; harmless
        // on old peers because nobody asks them.
        internal static void Connect(ZNetPeer peer)
        {
            if (!Plugin.Diagnostics || peer == null || peer.m_rpc == null)
            {
                return;
            }
            ConnectEnabled(peer);
        }

        /// <summary>
        /// Both handlers are registered on every peer, but the first acts only on a dedicated
        /// server and the second only off it, so servers answer and clients print. Each peer's
        /// closure has its own window and replies counters.
        /// </summary>
        private static void ConnectEnabled(ZNetPeer peer)
        {
            // Starting at -100 makes the first request after connecting always open a fresh
            // window, because now minus -100 is at least 2.
            double window = -100;
            int replies = 0;
            try
            {
                peer.m_rpc.Register<ZDOID, int>("TooManyLags_AI_Status", delegate(ZRpc rpc, ZDOID id, int ticket)
                {
                    if (!Plugin.Diagnostics || !ZNet.instance || !ZNet.instance.IsDedicated() || !peer.IsReady() || ticket <= 0 || id.IsNone())
                    {
                        return;
                    }
                    // Unauthenticated sends can force dedicated UUID/reflection and hashing work.
                    // At most six replies per peer every two seconds.
                    double now = Time.realtimeSinceStartupAsDouble;
                    // Example: a reply at t=10.0 opens a window; a seventh request at t=11.5 is
                    // dropped; a request at t=12.0 resets the count and is answered.
                    if (now - window >= 2)
                    {
                        window = now;
                        replies = 0;
                    }
                    if (replies >= 6)
                    {
                        return;
                    }
                    replies++;
                    string line;
                    // Errors while describing the mob are sent back as text instead of leaving the
                    // client without a reply.
                    try { line = ObberioCombatOwnership.DescribeServerMob(id); }
                    catch (Exception ex) { line = "SERVER status unavailable: " + ex.GetBaseException().Message; }
                    // A failed send is ignored; the handler has no caller to report to.
                    try { peer.m_rpc.Invoke("TooManyLags_AI_StatusReply", new object[] { ticket, line }); }
                    catch (Exception) { }
                });
                peer.m_rpc.Register<int, string>("TooManyLags_AI_StatusReply", delegate(ZRpc rpc, int ticket, string line)
                {
                    // A reply is printed only on a client, from the current server peer, for the
                    // same ZNet instance and ticket as the last request, and before its deadline.
                    if (!Plugin.Diagnostics || !ZNet.instance || ZNet.instance.IsDedicated()
                        || !peer.m_server || !ReferenceEquals(ZNet.instance.GetServerPeer(), peer)
                        || !ReferenceEquals(responseNetwork, ZNet.instance) || ticket != request
                        || responseTerminal == null || Time.realtimeSinceStartupAsDouble > responseUntil)
                    {
                        return;
                    }
                    Terminal terminal = responseTerminal.Target as Terminal;
                    // Lines longer than 3000 characters and null lines are dropped rather than
                    // printed.
                    if (terminal && line != null && line.Length <= 3000)
                    {
                        terminal.AddString(line);
                    }
                });
            }
            catch (Exception ex)
            {
                // A registration failure is only logged, and the peer's connection carries on.
                Plugin.Warn("Optional AI status endpoint: " + ex.Message);
            }
        }

        // Requires both EnableLogs values.
        private static void RequestServer(Terminal terminal, List<ZDOID> mobs)
        {
            if (!ZNet.instance || ZNet.instance.IsDedicated() || mobs.Count == 0)
            {
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || !server.IsReady() || server.m_rpc == null)
            {
                return;
            }
            // Wraps to 1 instead of overflowing, keeping tickets positive because the server
            // ignores tickets of zero or below.
            request = request == int.MaxValue ? 1 : request + 1;
            // Reply state is set before any request goes out, so a fast reply already finds a
            // matching ticket and terminal.
            responseTerminal = new System.WeakReference(terminal);
            responseNetwork = ZNet.instance;
            responseUntil = Time.realtimeSinceStartupAsDouble + 10;
            terminal.AddString("Requesting SERVER scan/watch status. Use TooManyLags 2.0.0 on server and clients. Only on this command.");
            foreach (ZDOID id in mobs)
            {
                // One RPC per mob, all with the same ticket; with at most six mobs this fits the
                // server's limit of six replies per two seconds.
                server.m_rpc.Invoke("TooManyLags_AI_Status", new object[] { id, request });
            }
        }

        /// <summary>
        /// Creates the console command only when diagnostics are on; if they are off at this point,
        /// a later call can still register it.
        /// </summary>
        internal static void Register()
        {
            if (!Plugin.Diagnostics || registered)
            {
                return;
            }
            new Terminal.ConsoleCommand("toomanylags_ai_status",
                "Show local and dedicated-server OBBERIO AI ownership status for up to six mobs within 30 metres. Read-only; no continuous logging.",
                Print);
            registered = true;
        }

        /// <summary>
        /// Prints the local summary and then the status of the nearest eligible mobs, and finally
        /// asks the server for its view of the same mobs.
        /// </summary>
        private static void Print(Terminal.ConsoleEventArgs args)
        {
            if (args == null || !args.Context)
            {
                return;
            }
            if (!Plugin.Diagnostics)
            {
                args.Context.AddString("EnableLogs must be enabled locally and on the server before requesting AI diagnostics.");
                return;
            }
            try
            {
                foreach (string line in ObberioCombatOwnership.DescribeStatus())
                {
                    args.Context.AddString(line);
                }
                Player player = Player.m_localPlayer;
                if (!player)
                {
                    return;
                }
                Vector3 playerPosition = player.transform.position;
                List<KeyValuePair<float, Character>> candidates = new List<KeyValuePair<float, Character>>();
                int excludedTamedBosses = 0;
                foreach (Character character in Character.GetAllCharacters())
                {
                    if (!character || character is Player)
                    {
                        continue;
                    }
                    float sqrDistance = (character.transform.position - playerPosition).sqrMagnitude;
                    // 900 is 30 metres squared, so squared distances are compared without a square
                    // root.
                    if (sqrDistance > 900f)
                    {
                        continue;
                    }
                    // Character.GetAllCharacters returns every loaded Character subtype, not only
                    // BaseAI. Tamed creatures and bosses are only counted, not reported.
                    if (character.IsTamed() || character.IsBoss())
                    {
                        excludedTamedBosses++;
                        continue;
                    }
                    candidates.Add(new KeyValuePair<float, Character>(sqrDistance, character));
                }
                // Nearest first, so the six-mob limit below keeps the closest candidates.
                candidates.Sort(delegate(KeyValuePair<float, Character> a, KeyValuePair<float, Character> b)
                {
                    return a.Key.CompareTo(b.Key);
                });
                if (excludedTamedBosses != 0)
                {
                    args.Context.AddString("Excluded from AI ownership status: " + excludedTamedBosses + " tamed/boss mobs; their ownership policy is unchanged.");
                }
                // Execution continues with an empty list; RequestServer returns at once when mobs
                // is empty.
                if (candidates.Count == 0)
                {
                    args.Context.AddString("No eligible loaded wild mobs within 30 metres.");
                }
                List<ZDOID> mobs = new List<ZDOID>();
                for (int i = 0; i < candidates.Count && i < 6; i++)
                {
                    Character character = candidates[i].Value;
                    ZNetView view = character.GetComponent<ZNetView>();
                    // A mob without a valid ZNetView is described with a null ZDO and is not added
                    // to the server request.
                    args.Context.AddString(character.name + ": " + ObberioCombatOwnership.DescribeMob(view && view.IsValid() ? view.GetZDO() : null, character.GetComponent<BaseAI>()));
                    if (view && view.IsValid())
                    {
                        mobs.Add(view.GetZDO().m_uid);
                    }
                }
                RequestServer(args.Context, mobs);
            }
            catch (Exception e)
            {
                // Any failure is reported in the console instead of escaping the command handler.
                args.Context.AddString("Status query failed: " + e.GetBaseException().Message);
            }
        }
    }

    // Source servers remain authoritative in scan/watch. At an attack boundary they
    // request an exclusive player handoff from the receiving peer.
    internal static class ObberioMobHandoff
    {
        private const string RequestRpc = "TooManyLags_AI_Commit";
        private const string ResultRpc = "TooManyLags_AI_CommitResult";
        /// <summary>
        /// Dedicated-server record of a commit request sent over Rpc: the owner and owner revision
        /// at send time, the requested new owner, and the token the result must echo. Accepted
        /// marks a result that has already been taken.
        /// </summary>
        private sealed class Request
        {
            internal ZDO Data;
            internal ZRpc Rpc;
            internal long Token;
            internal long Source;
            internal long Destination;
            internal uint Revision;
            internal bool Accepted;
        }
        /// <summary>
        /// Owning peer's record of the request it is processing. Replied stops the fallback
        /// "unprocessed" reply from being sent after a real one.
        /// </summary>
        private sealed class Commit
        {
            internal ZRpc Rpc;
            internal ZDO Data;
            internal long Token;
            internal ZDOID Target;
            internal bool Replied;
        }
        /// <summary>
        /// Highest token seen on one connection.
        /// </summary>
        private sealed class Fence
        {
            internal long Last;
        }
        /// <summary>
        /// Keyed weakly on ZRpc so fences disappear with their connection; Reset replaces the whole
        /// table.
        /// </summary>
        private static ConditionalWeakTable<ZRpc, Fence> fences = new ConditionalWeakTable<ZRpc, Fence>();
        /// <summary>
        /// At most one outstanding request per ZDOID; a new Send for the same id overwrites the
        /// entry.
        /// </summary>
        private static readonly Dictionary<ZDOID, Request> pending = new Dictionary<ZDOID, Request>();
        /// <summary>
        /// Snapshot of pending keys so Prune can remove entries while walking them.
        /// </summary>
        private static readonly List<ZDOID> scratch = new List<ZDOID>();
        /// <summary>
        /// Commit being processed; ReceiveCommit restores the previous value when it finishes, so
        /// nested calls unwind correctly.
        /// </summary>
        private static Commit commit;
        /// <summary>
        /// Tokens start at 1 and only grow; Reset does not rewind them, so per-connection fences
        /// keep rejecting old values.
        /// </summary>
        private static long nextToken;
        /// <summary>
        /// True only while Obberio.Result runs inside ReceiveResult.
        /// </summary>
        internal static bool Completing { get; private set; }

        internal static void Reset()
        {
            pending.Clear();
            scratch.Clear();
            fences = new ConditionalWeakTable<ZRpc, Fence>();
            commit = null;
            Completing = false;
        }

        internal static int Count
        {
            get
            {
                return pending.Count;
            }
        }

        /// <summary>
        /// Exceptions from either handler go to HandoffFailure instead of propagating out of the
        /// RPC dispatch.
        /// </summary>
        internal static void Connect(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZDOID, long, ZPackage>(RequestRpc, delegate(
                ZRpc rpc, ZDOID id, long token, ZPackage payload)
            {
                try
                {
                    ReceiveCommit(peer, id, token, payload);
                }
                catch (Exception error)
                {
                    ObberioCombatOwnership.HandoffFailure(error);
                }
            });
            peer.m_rpc.Register<ZDOID, long, ZPackage>(ResultRpc, delegate(
                ZRpc rpc, ZDOID id, long token, ZPackage payload)
            {
                try
                {
                    ReceiveResult(peer, id, token, payload);
                }
                catch (Exception error)
                {
                    ObberioCombatOwnership.HandoffFailure(error);
                }
            });
        }

        /// <summary>
        /// True while a pending request still matches the live ZDO: the same object, an accepted
        /// source, and an unchanged owner and owner revision. A mismatch forgets the request as a
        /// side effect.
        /// </summary>
        internal static bool Waiting(ZDO data)
        {
            Request request;
            if (data == null || !pending.TryGetValue(data.m_uid, out request))
            {
                return false;
            }
            if (!ReferenceEquals(request.Data, data)
                || !ObberioCombatOwnership.HandoffSource(
                    data, request.Source, request.Rpc)
                || data.GetOwner() != request.Source
                || data.OwnerRevision != request.Revision)
            {
                Forget(data.m_uid);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Also clears the pending state Obberio keeps for the id, so the two records stay in step.
        /// </summary>
        private static void Forget(ZDOID id)
        {
            pending.Remove(id);
            if (ObberioCombatOwnership.Obberio != null)
            {
                ObberioCombatOwnership.Obberio.ClearPending(id);
            }
        }

        /// <summary>
        /// Runs in place of rpc.Invoke at the OBBERIO_HandOff site. Other names, other argument
        /// counts, unknown ZDOs, ids without an override and unreadable targets pass straight
        /// through to the original call.
        /// </summary>
        internal static void Send(ZRpc rpc, string name, params object[] args)
        {
            ZDO data = name == "OBBERIO_HandOff" && args.Length == 2 && ZDOMan.instance != null
                ? ZDOMan.instance.GetZDO((ZDOID)args[0])
                : null;
            ZDOID target;
            if (data == null || !ObberioCombatOwnership.ShouldOverride(data.m_uid)
                || !ObberioCombatOwnership.ReadTarget(data, out target))
            {
                rpc.Invoke(name, args);
                return;
            }
            if (!ObberioCombatOwnership.TargetAllowsOwnership(data))
            {
                // A stale outbound call was queued while the mob was wild. Never fall
                // back to the original non-player RPC after the target changed.
                return;
            }
            // A request for the same owner and revision is already outstanding, so the duplicate
            // call is dropped.
            if (Waiting(data))
            {
                return;
            }

            Request request = new Request
            {
                Data = data,
                Rpc = rpc,
                Source = data.GetOwner(),
                Revision = data.OwnerRevision,
                Destination = (long)args[1],
                Token = ++nextToken
            };
            pending[data.m_uid] = request;
            // Written as revision, destination, target; ReceiveCommit reads in the same order.
            ZPackage package = new ZPackage();
            package.Write(request.Revision);
            package.Write(request.Destination);
            package.Write(target);
            try
            {
                rpc.Invoke(RequestRpc, new object[]
                {
                    data.m_uid,
                    request.Token,
                    package
                });
            }
            catch
            {
                // The entry is removed before rethrowing so a later Send can try again.
                Forget(data.m_uid);
                throw;
            }
        }

        /// <summary>
        /// Runs on the receiving peer. It accepts only a positive token, a real id and a peer that
        /// passes HandoffServer, then checks that this peer still owns the ZDO at the stated
        /// revision.
        /// </summary>
        private static void ReceiveCommit(ZNetPeer peer, ZDOID id, long token, ZPackage payload)
        {
            if (token <= 0 || id.IsNone() || !ObberioCombatOwnership.HandoffServer(peer))
            {
                return;
            }
            uint revision;
            long destination;
            ZDOID target;
            try
            {
                revision = payload.ReadUInt();
                destination = payload.ReadLong();
                target = payload.ReadZDOID();
            }
            catch (Exception)
            {
                return;
            }
            // The fence advances before validation, so a rejected request still uses up its token.
            // Example: after token 5, tokens 5 and 4 are dropped and token 6 is processed.
            Fence fence = fences.GetOrCreateValue(peer.m_rpc);
            if (token <= fence.Last)
            {
                return;
            }
            fence.Last = token;
            ZDO data = ZDOMan.instance.GetZDO(id);
            Commit previous = commit;
            Commit current = commit = new Commit
            {
                Rpc = peer.m_rpc,
                Data = data,
                Token = token,
                Target = target
            };
            try
            {
                if (data == null || !data.IsValid()
                    || data.GetOwner() != ZDOMan.GetSessionID()
                    || data.OwnerRevision != revision || revision >= ushort.MaxValue
                    || !ObberioCombatOwnership.ShouldOverride(id))
                {
                    Reply(current, id, false, "source changed");
                    return;
                }
                if (!ObberioCombatOwnership.TargetAllowsOwnership(data))
                {
                    Reply(current, id, false, "non-player target");
                    return;
                }
                if (!ObberioCombatOwnership.HandoffObserve(data))
                {
                    Reply(current, id, false, "not ready");
                    return;
                }
                // Any OBBERIO_HandOffResult that Commit sends on this rpc reaches Reply through
                // SendResult; if none was sent, the server still receives an "unprocessed"
                // refusal.
                ObberioCombatOwnership.Obberio.Commit(peer.m_rpc, id, destination);
                if (!current.Replied)
                {
                    Reply(current, id, false, "unprocessed");
                }
            }
            catch (Exception)
            {
                if (!current.Replied)
                {
                    Reply(current, id, false, "unprocessed");
                }
            }
            finally
            {
                try
                {
                    // Runs on every path, including early returns and exceptions, and restores the
                    // previous commit even if CommitFinished throws.
                    ObberioTargetBoundary.CommitFinished(data, target);
                }
                finally
                {
                    commit = previous;
                }
            }
        }

        /// <summary>
        /// For a local commit, compares against MobSourceHandoff.LocalTarget. Otherwise it is true
        /// only while the current commit is for this same ZDO object with a different target.
        /// </summary>
        internal static bool StaleTarget(ZDO data, ZDOID target)
        {
            if (!MobSourceHandoff.IsLocalCommit(data))
            {
                return commit != null && ReferenceEquals(
                    commit.Data, data) && commit.Target != target;
            }
            return MobSourceHandoff.LocalTarget != target;
        }

        /// <summary>
        /// Allowed only during a commit for this id, while this peer still owns the valid ZDO and
        /// the override applies.
        /// </summary>
        internal static bool AuthorizesBoss(ZDOID id)
        {
            return commit != null && commit.Data != null
                && commit.Data.m_uid == id && commit.Data.IsValid()
                && commit.Data.GetOwner() == ZDOMan.GetSessionID()
                && ObberioCombatOwnership.ShouldOverride(id);
        }

        /// <summary>
        /// Runs in place of rpc.Invoke at the OBBERIO_HandOffResult site. Results for local commits
        /// are dropped, and a result for the current commit's rpc and id becomes a Reply.
        /// Everything else is sent unchanged.
        /// </summary>
        internal static void SendResult(ZRpc rpc, string name, params object[] args)
        {
            if (name == "OBBERIO_HandOffResult" && args.Length == 3 && ZDOMan.instance != null
                && MobSourceHandoff.IsLocalCommit(ZDOMan.instance
                    .GetZDO((ZDOID)args[0])))
            {
                return;
            }
            if (commit == null || name != "OBBERIO_HandOffResult" || args.Length != 3
                || !ReferenceEquals(commit.Rpc, rpc) || commit.Data == null
                || commit.Data.m_uid != (ZDOID)args[0])
            {
                rpc.Invoke(name, args);
                return;
            }
            Reply(commit, (ZDOID)args[0], (bool)args[1], (string)args[2]);
        }

        /// <summary>
        /// Reports the owner and owner revision as this peer sees them after processing, or 0 for
        /// both if the ZDO is gone, so the server can check the outcome itself. A null reason is
        /// sent as an empty string.
        /// </summary>
        private static void Reply(Commit current, ZDOID id, bool accepted, string reason)
        {
            current.Replied = true;
            ZDO data = current.Data;
            ZPackage package = new ZPackage();
            package.Write(accepted);
            package.Write(reason ?? "");
            package.Write(data != null && data.IsValid()
                ? data.GetOwner() : 0L);
            package.Write((uint)(data != null && data.IsValid()
                ? data.OwnerRevision : 0));
            current.Rpc.Invoke(ResultRpc, new object[]
            {
                id,
                current.Token,
                package
            });
        }

        /// <summary>
        /// Handled only on a dedicated server, for a still-pending, not yet accepted request whose
        /// token and connection match.
        /// </summary>
        private static void ReceiveResult(ZNetPeer peer, ZDOID id, long token, ZPackage payload)
        {
            Request request;
            if (!ObberioCombatOwnership.Enabled || !ZNet.instance || !ZNet.instance.IsDedicated()
                || !pending.TryGetValue(id, out request) || request.Accepted
                || request.Token != token || !ReferenceEquals(peer.m_rpc, request.Rpc)
                || !ObberioCombatOwnership.HandoffSource(
                    request.Data, request.Source, request.Rpc))
            {
                return;
            }
            bool accepted;
            string reason;
            long owner;
            uint revision;
            try
            {
                accepted = payload.ReadBool();
                reason = payload.ReadString();
                owner = payload.ReadLong();
                revision = payload.ReadUInt();
            }
            catch (Exception)
            {
                return;
            }
            // An accepted result must show the destination as owner at exactly one revision
            // higher, for example 7 becoming 8. Otherwise it is ignored and the request stays
            // pending.
            if (accepted && (owner != request.Destination
                || revision != request.Revision + 1))
            {
                return;
            }
            // A refusal after ownership has moved is forgotten without calling Result.
            if (!accepted && ((owner != request.Source || revision != request.Revision)))
            {
                Forget(id);
                return;
            }
            bool hadCooldown;
            double previousCooldown;
            double now = Time.realtimeSinceStartupAsDouble;
            // The cooldown is recorded before Result so one added by a refusal can be undone
            // below.
            hadCooldown = ObberioCombatOwnership.Obberio.Cooldowns.TryGetValue(id, out previousCooldown);
            // Refused requests are removed. Accepted ones stay pending but marked Accepted, so
            // repeated results are ignored until Prune sees the owner change.
            if (!accepted)
            {
                pending.Remove(id);
            }
            else
            {
                request.Accepted = true;
            }
            Completing = true;
            try
            {
                ObberioCombatOwnership.Obberio.Result(peer.m_rpc, id, accepted, reason);
            }
            finally
            {
                Completing = false;
            }
            double cooldownEnd;
            // Matches only a cooldown ending about six seconds from now, set during the Result
            // call. Example: with now at 100.0, an end of 106.0 is undone, while an earlier end of
            // 103.0 is left alone.
            if (!accepted && ObberioCombatOwnership.Obberio.Cooldowns.TryGetValue(id, out cooldownEnd)
                && cooldownEnd >= now + 6
                && cooldownEnd <= Time.realtimeSinceStartupAsDouble + 6)
            {
                // Undo a cooldown that the refused result has just set.
                if (!hadCooldown || cooldownEnd != previousCooldown)
                {
                    if (hadCooldown)
                    {
                        ObberioCombatOwnership.Obberio.Cooldowns[id] = previousCooldown;
                    }
                    else
                    {
                        ObberioCombatOwnership.Obberio.Cooldowns.Remove(id);
                    }
                }
            }
            if (accepted)
            {
                AfterReplication();
                return;
            }
            // Other refusal reasons need no follow-up beyond Result.
            if (reason == "attacking")
            {
                // The destination refused because the player is already attacking.
                ObberioCombatOwnership.HandoffAttackRejected(id);
            }
            else if (reason == "AI target changed")
            {
                ObberioCombatOwnership.HandoffRetry(request.Data);
            }
        }

        /// <summary>
        /// Does work only on a dedicated server with requests pending, and routes errors to
        /// HandoffFailure.
        /// </summary>
        internal static void AfterReplication()
        {
            if (pending.Count == 0 || !ZNet.instance || !ZNet.instance.IsDedicated())
            {
                return;
            }
            try
            {
                Prune();
            }
            catch (Exception error)
            {
                ObberioCombatOwnership.HandoffFailure(error);
            }
        }

        /// <summary>
        /// Forgets any request whose ZDO object was replaced or that Waiting no longer accepts,
        /// then notifies HandoffChanged for a still-valid ZDO. Accepted requests drop out here once
        /// the owner has moved.
        /// </summary>
        private static void Prune()
        {
            scratch.Clear();
            foreach (ZDOID id in pending.Keys)
            {
                scratch.Add(id);
            }
            foreach (ZDOID id in scratch)
            {
                Request request;
                if (!pending.TryGetValue(id, out request))
                {
                    continue;
                }
                ZDO data = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
                if (!ReferenceEquals(data, request.Data) || !Waiting(data))
                {
                    Forget(id);
                    if (data != null && data.IsValid())
                    {
                        ObberioCombatOwnership.HandoffChanged(data);
                    }
                }
            }
            scratch.Clear();
        }

        // Redirects the single ZRpc.Invoke call of the patched method to this class.
        internal static List<CodeInstruction> RewriteSend(IEnumerable<CodeInstruction> source)
        {
            return Rewrite(source, "Send");
        }

        /// <summary>
        /// Same as RewriteSend, but targets SendResult for the result site.
        /// </summary>
        internal static List<CodeInstruction> RewriteResult(IEnumerable<CodeInstruction> source)
        {
            return Rewrite(source, "SendResult");
        }

        /// <summary>
        /// Copies each instruction and turns any call to ZRpc.Invoke(string, object[]) into a
        /// static call to the replacement. The stack already holds rpc, name and args in the order
        /// those methods expect. Zero or several matches throw instead of patching.
        /// </summary>
        private static List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source, string replacement)
        {
            List<CodeInstruction> rewritten = new List<CodeInstruction>();
            int count = 0;
            MethodInfo invoke = AccessTools.Method(
                typeof(ZRpc), "Invoke", new Type[] { typeof(string), typeof(object[]) });
            foreach (CodeInstruction instruction in source)
            {
                CodeInstruction copy = new CodeInstruction(instruction);
                if (invoke.Equals(copy.operand))
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(typeof(ObberioMobHandoff), replacement);
                    count++;
                }
                rewritten.Add(copy);
            }
            if (count != 1)
            {
                throw new NotSupportedException("OBBERIO mob handoff RPC site changed: " + replacement);
            }
            return rewritten;
        }
    }
}
