/*
 * Makes the engine's per-peer object-state sync send object records without their data bodies when
 * the peer's ledger already holds the current data revision. It also lets the receiving side ask
 * for full copies of the objects it lacks or cannot trust. Start binds reflection delegates into
 * the engine's private peer type. It then dry-runs both IL rewrites against the original and
 * current method bodies, and only after that installs Harmony prefixes, transpilers and
 * finalizers. Per-connection state lives in links, keyed by ZRpc: Connect creates an entry and
 * Enable turns it on. Send-side flags (sending, compact, omitted, forceAdded) are saved and
 * restored around each SendZDOs call. Receive-side repair ids collect in repairs and are flushed
 * to the ZRpc stored in receiving.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace TooManyLags.NetworkSavings
{
    internal static class StateTransfer
    {
        /// <summary>
        /// Per-connection record. Peer is compared by identity in EnterSend, so a link only applies
        /// to the exact peer object it was created for.
        /// </summary>
        private sealed class Link
        {
            internal ZNetPeer Peer;
            /// <summary>
            /// Set only through Enable. Until it is true, sends to this peer stay full and repairs
            /// are neither requested nor served.
            /// </summary>
            internal bool Supported;
            /// <summary>
            /// Latches once a compact send throws, so every later send to this peer writes full
            /// bodies for the life of the link.
            /// </summary>
            internal bool SendFailed;
        }

        /// <summary>
        /// Compares by object identity, regardless of any Equals override, so Unique only drops
        /// entries that are literally the same ZDO instance.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<ZDO>
        {
            public bool Equals(ZDO a, ZDO b) { return ReferenceEquals(a, b); }
            public int GetHashCode(ZDO value) { return RuntimeHelpers.GetHashCode(value); }
        }

        /// <summary>
        /// Marks a ZDO whose Deserialize threw. Id stores the m_uid it had at that moment, so the
        /// mark is ignored if the same instance later carries a different id.
        /// </summary>
        private sealed class Invalid
        {
            internal ZDOID Id;
        }

        private const string RepairName = "TooManyLags_StateRepair_1";
        /// <summary>
        /// Maximum number of ids in one repair request. The value is also returned by
        /// CompressionMinimum.
        /// </summary>
        private const int RepairLimit = 128;
        /// <summary>
        /// Compared against the first four bytes of an outgoing packet, read as an int, to
        /// recognise state-data packets.
        /// </summary>
        private static readonly int DataHash = "ZDOData".GetStableHashCode();
        private static readonly Dictionary<ZRpc, Link> links = new Dictionary<ZRpc, Link>();
        private static readonly HashSet<ZDO> distinct = new HashSet<ZDO>(new ReferenceComparer());
        /// <summary>
        /// Weak keys let marks disappear with their ZDO. hasInvalid lets hot paths skip the table
        /// lookup until the first decode failure.
        /// </summary>
        private static ConditionalWeakTable<ZDO, Invalid> invalid = new ConditionalWeakTable<ZDO, Invalid>();
        /// <summary>
        /// Ids waiting to be requested from the connection stored in receiving. The list holds no
        /// duplicates and at most RepairLimit entries.
        /// </summary>
        private static readonly List<ZDOID> repairs = new List<ZDOID>();
        private static Harmony patches;
        private static Func<object, ZNetPeer> nativePeer;
        private static Func<object, ZDO, bool> sameData;
        private static Action<object, ZDOID> forget;
        private static Action<object> clearLedger;
        private static Func<ZDOMan, List<ZDO>> sendList;
        private static Func<ZDOMan, ZRpc, object> findPeer;
        private static Action<ZDOMan, ZDO, int> addPortal;
        /// <summary>
        /// Native peer object of the SendZDOs call in progress. It is null outside a send, and
        /// Serialize and AfterForced test it before acting.
        /// </summary>
        private static object sending;
        internal static bool Active { get; private set; }
        private static ZRpc receiving;
        private static bool compact, forceAdded, filtering, hasInvalid, omitted;

        /// <summary>
        /// After a first successful install, later calls only set Active again. If installation
        /// fails, patches stays null, so the next call retries the whole process.
        /// </summary>
        internal static void Start(Assembly obberio)
        {
            if (patches != null) { Active = true; return; }

            Bind();

            var send = AccessTools.Method(typeof(ZDOMan), "SendZDOs");
            var receive = AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData");
            // Running both rewrites without a generator only validates IL shape, so a changed or
            // already-altered method throws before anything is patched.
            RewriteSend(PatchProcessor.GetOriginalInstructions(send));
            RewriteSend(PatchProcessor.GetCurrentInstructions(send));
            RewriteReceive(PatchProcessor.GetOriginalInstructions(receive));
            RewriteReceive(PatchProcessor.GetCurrentInstructions(receive));

            MethodInfo brotli = CompressionBridge.Validate(obberio);
            Harmony patch = new Harmony("modmaker.toomanylags.fgnaddon.state-transfer");
            try
            {
                // Priority 800 is Harmony's First, so these prefixes capture state before other
                // prefixes run. LeaveSend and LeaveReceive are finalizers, so they run even when
                // the native method throws.
                patch.Patch(send, Hook("EnterSend", 800), null, Hook("SendTranspiler"), Hook("LeaveSend"));
                patch.Patch(receive, Hook("EnterReceive", 800), null, Hook("ReceiveTranspiler"), Hook("LeaveReceive"));
                patch.Patch(AccessTools.Method(typeof(ZDO), "Deserialize"), null, null, null, Hook("Decoded"));
                patch.Patch(AccessTools.Method(typeof(ZDOMan), "RemovePeer"), Hook("Disconnected", 800), null, null);
                patch.Patch(AccessTools.Method(typeof(ZDOMan), "AddForceSendZdos"), Hook("BeforeForced", 800), Hook("AfterForced"), null);
                CompressionBridge.Install(patch, brotli);
                patches = patch;
                Active = true;
            }
            catch
            {
                // Removes every patch made under this Harmony id so no half-installed set stays
                // active. The original exception is then rethrown.
                try { patch.UnpatchSelf(); } catch { }
                throw;
            }
        }

        private static HarmonyMethod Hook(string name, int priority = 0)
        {
            return new HarmonyMethod(typeof(StateTransfer), name) { priority = priority };
        }

        /// <summary>
        /// Only blocks new compact sends and new links. The patches stay installed, and
        /// receive-side hooks keep running.
        /// </summary>
        internal static void Stop()
        {
            Active = false;
        }

        /// <summary>
        /// Drops all session state. The weak table is replaced rather than emptied, which discards
        /// every invalid mark at once.
        /// </summary>
        internal static void Reset()
        {
            links.Clear();
            invalid = new ConditionalWeakTable<ZDO, Invalid>();
            hasInvalid = false;
            distinct.Clear();
            repairs.Clear();
            sending = null;
            receiving = null;
            omitted = filtering = forceAdded = compact = false;
        }

        /// <summary>
        /// Ignores duplicates by ZRpc. The repair handler is registered once per connection,
        /// together with its link.
        /// </summary>
        internal static void Connect(ZNetPeer peer)
        {
            if (!Active || peer == null || peer.m_rpc == null || links.ContainsKey(peer.m_rpc)) return;
            links.Add(peer.m_rpc, new Link { Peer = peer });
            peer.m_rpc.Register<ZPackage>(RepairName, Repair);
        }

        internal static void Enable(ZRpc rpc, bool supported)
        {
            Link link;
            if (rpc != null && links.TryGetValue(rpc, out link)) link.Supported = supported;
        }

        private static void Disconnected(ZNetPeer netPeer)
        {
            if (netPeer != null && netPeer.m_rpc != null) links.Remove(netPeer.m_rpc);
        }

        /// <summary>
        /// Saves the outer call's flags in SendScope so nested SendZDOs calls cannot leak state.
        /// Compact mode is decided only for the outermost call: nested calls leave compact false
        /// and send full bodies.
        /// </summary>
        private static void EnterSend(object __0, out SendScope __state)
        {
            __state = new SendScope { Peer = sending, Compact = compact, Forced = forceAdded, Omitted = omitted };
            sending = __0;
            compact = forceAdded = omitted = false;
            if (!Active || __state.Peer != null) return;
            ZNetPeer peer = nativePeer(__0);
            Link link;
            compact = peer != null && peer.m_rpc != null && links.TryGetValue(peer.m_rpc, out link) && ReferenceEquals(link.Peer, peer) && link.Supported && !link.SendFailed;
        }

        /// <summary>
        /// If a compact send throws, the link is marked failed and the native ledger is cleared, so
        /// everything counts as unsent. Every valid object in the pending sync list is then
        /// force-queued again. Recovery errors are swallowed. Returning __exception lets the
        /// original exception still propagate.
        /// </summary>
        private static Exception LeaveSend(Exception __exception, SendScope __state, object __0, ZDOMan __instance)
        {
            if (__exception != null && compact)
            {
                try
                {
                    ZNetPeer peer = nativePeer(__0);
                    Link link;
                    if (peer != null && peer.m_rpc != null && links.TryGetValue(peer.m_rpc, out link)) link.SendFailed = true;
                    clearLedger(__0);
                    if (peer != null) foreach (ZDO item in sendList(__instance)) if (item != null && item.IsValid()) __instance.ForceSendZDO(peer.m_uid, item.m_uid);
                }
                catch { }
            }
            // Restores the outer scope whether or not recovery ran.
            sending = __state.Peer;
            compact = __state.Compact;
            forceAdded = __state.Forced;
            omitted = __state.Omitted;
            return __exception;
        }

        /// <summary>
        /// Replaces the native ZDO.Serialize call inside SendZDOs. In compact mode the body is left
        /// empty when sameData reports that the peer's ledger already has the current revision.
        /// Objects marked invalid always get a full body.
        /// </summary>
        private static void Serialize(ZDO data, ZPackage body)
        {
            if (compact && sending != null)
            {
                Invalid previous;
                bool trustedInvalid = hasInvalid && invalid.TryGetValue(data, out previous) && previous.Id == data.m_uid;
                // omitted records that at least one body was dropped in this send, which
                // CompressionMinimum reads.
                if (!trustedInvalid && sameData(sending, data)) { omitted = true; return; }
            }
            data.Serialize(body);
        }

        /// <summary>
        /// Returns 128 for a state-data packet built in a compact send that omitted a body, and 512
        /// in every other case, including null or packets shorter than four bytes.
        /// </summary>
        internal static int CompressionMinimum(byte[] packet)
        {
            return compact && omitted && sending != null && packet != null && packet.Length >= 4 && BitConverter.ToInt32(packet, 0) == DataHash ? RepairLimit : 512;
        }

        /// <summary>
        /// Prefix and postfix pair that compares the list argument's length before and after
        /// AddForceSendZdos. Growth during a send sets forceAdded, which enables Unique.
        /// </summary>
        private static void BeforeForced(List<ZDO> __1, out int __state)
        {
            __state = __1.Count;
        }

        private static void AfterForced(List<ZDO> __1, int __state)
        {
            if (sending != null && __1.Count > __state) forceAdded = true;
        }

        /// <summary>
        /// Stable in-place compaction that keeps each instance's first occurrence and also drops
        /// nulls. For example, [A, B, A, null, C] becomes [A, B, C]. filtering blocks re-entry, and
        /// distinct is always emptied afterwards.
        /// </summary>
        private static void Unique(List<ZDO> items)
        {
            if (!forceAdded || filtering || items.Count < 2) return;
            filtering = true;
            try
            {
                int count = 0;
                for (int i = 0; i < items.Count; i++) { ZDO value = items[i]; if (value != null && distinct.Add(value)) items[count++] = value; }
                if (count != items.Count) items.RemoveRange(count, items.Count - count);
            }
            finally { distinct.Clear(); filtering = false; }
        }

        /// <summary>
        /// On a nested receive, pending ids are flushed to the outer connection first, so they are
        /// not sent to the wrong peer.
        /// </summary>
        private static void EnterReceive(ZRpc rpc, out ZRpc __state)
        {
            __state = receiving;
            if (__state != null && repairs.Count != 0) FlushRepairs(__state);
            receiving = rpc;
        }

        /// <summary>
        /// Restores the outer connection and flushes whatever the just-finished receive queued,
        /// even if it threw.
        /// </summary>
        private static Exception LeaveReceive(Exception __exception, ZRpc __state)
        {
            ZRpc source = receiving;
            receiving = __state;
            if (repairs.Count != 0) FlushRepairs(source);
            return __exception;
        }

        /// <summary>
        /// Injected right after the received record's ZDO lookup. Returning false skips the rest of
        /// that record's native handling. An empty body means the sender omitted the data.
        /// </summary>
        private static bool Accept(ZDO data, ZPackage body, uint revision, ZRpc source, ZDOID id)
        {
            bool trustedInvalid = false;
            Invalid known;
            if (hasInvalid && data != null && invalid.TryGetValue(data, out known)) trustedInvalid = known.Id == data.m_uid;

            if (body.Size() != 0)
            {
                // A record whose last decode failed is refreshed only by a same-or-newer revision.
                // With a local revision of 7, a body at revision 5 is skipped.
                if (trustedInvalid && revision < data.DataRevision) return false;
                // At an equal revision the native path would not redecode, so the body is decoded
                // here. Its position is then rewound, and AddIfPortal is called on the object. A
                // decode failure skips the record.
                if (trustedInvalid && revision == data.DataRevision)
                {
                    try { data.Deserialize(body); body.SetPos(0); addPortal(ZDOMan.instance, data, data.GetPrefab()); }
                    catch { return false; }
                }
                return true;
            }
            // An omitted body is fine when the local copy is already at that revision or newer and
            // trusted. For example, local 7 with received 5 passes. Received 9, a missing object
            // or an invalid mark queues a repair instead.
            if (data != null && data.DataRevision >= revision && !trustedInvalid) return true;
            NeedRepair(source, id);
            return false;
        }

        /// <summary>
        /// Queues an id only for the connection currently being received, only if that link is
        /// supported, and never twice. A full batch is flushed before the new id is added.
        /// </summary>
        private static void NeedRepair(ZRpc rpc, ZDOID id)
        {
            Link link;
            if (!ReferenceEquals(rpc, receiving) || !links.TryGetValue(rpc, out link) || !link.Supported || repairs.Contains(id)) return;
            if (repairs.Count == RepairLimit) FlushRepairs(rpc);
            repairs.Add(id);
        }

        /// <summary>
        /// Packet layout is an int count followed by the ids. The finally block clears the list
        /// even when the link is gone or the invoke fails, so stale ids never carry over.
        /// </summary>
        private static void FlushRepairs(ZRpc rpc)
        {
            try
            {
                Link link;
                if (rpc == null || !links.TryGetValue(rpc, out link) || !link.Supported) return;
                ZPackage writer = new ZPackage();
                writer.Write(repairs.Count);
                foreach (ZDOID id in repairs) writer.Write(id);
                rpc.Invoke(RepairName, new object[] { writer });
            }
            catch (Exception error) { Plugin.Warn("State repair request failed: " + error.GetBaseException().Message); }
            finally { repairs.Clear(); }
        }

        /// <summary>
        /// Finalizer on ZDO.Deserialize. On failure any old mark is removed first, because
        /// ConditionalWeakTable.Add throws on an existing key. Success clears the mark.
        /// </summary>
        private static Exception Decoded(ZDO __instance, Exception __exception)
        {
            if (__exception != null) { invalid.Remove(__instance); invalid.Add(__instance, new Invalid { Id = __instance.m_uid }); hasInvalid = true; }
            else if (hasInvalid) invalid.Remove(__instance);
            return __exception;
        }

        /// <summary>
        /// Serves a peer's repair request. For each id that still exists locally, the entry is
        /// removed from that peer's ledger and the object is force-sent, so the next send carries
        /// the full body.
        /// </summary>
        private static void Repair(ZRpc rpc, ZPackage packet)
        {
            Link link;
            if (packet == null || packet.Size() < 4 || !links.TryGetValue(rpc, out link) || !link.Supported || ZDOMan.instance == null) return;
            int count = packet.ReadInt();
            // Each ZDOID takes 12 bytes, so the size must match exactly. For example, a count of 3
            // needs 4 + 36 = 40 bytes. Anything else is ignored whole.
            if (count < 1 || count > RepairLimit || packet.Size() != 4 + count * 12) return;
            object peer = findPeer(ZDOMan.instance, rpc);
            if (peer == null) return;
            for (int i = 0; i < count; i++)
            {
                ZDOID id = packet.ReadZDOID();
                if (ZDOMan.instance.GetZDO(id) != null) { forget(peer, id); ZDOMan.instance.ForceSendZDO(link.Peer.m_uid, id); }
            }
        }

        private static IEnumerable<CodeInstruction> SendTranspiler(IEnumerable<CodeInstruction> source) { return RewriteSend(source); }
        /// <summary>
        /// Swaps the single ZDO.Serialize call for the static Serialize, which takes the same stack
        /// of instance and package. After the single CreateSyncList call, it appends
        /// Unique(m_tempToSync). Any other count of either match throws.
        /// </summary>
        internal static List<CodeInstruction> RewriteSend(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(); int writes = 0, dedup = 0;
            foreach (CodeInstruction original in source)
            {
                CodeInstruction item = new CodeInstruction(original); MethodInfo called = item.operand as MethodInfo;
                if (called != null && called.DeclaringType == typeof(ZDO) && called.Name == "Serialize") { item.opcode = OpCodes.Call; item.operand = typeof(StateTransfer).GetMethod("Serialize", BindingFlags.Static | BindingFlags.NonPublic); writes++; }
                code.Add(item);
                if (called != null && called.DeclaringType == typeof(ZDOMan) && called.Name == "CreateSyncList")
                {
                    FieldInfo list = typeof(ZDOMan).GetField("m_tempToSync", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (list == null || list.FieldType != typeof(List<ZDO>)) throw new NotSupportedException("Native send list changed.");
                    code.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    code.Add(new CodeInstruction(OpCodes.Ldfld, list));
                    code.Add(new CodeInstruction(OpCodes.Call, typeof(StateTransfer).GetMethod("Unique", BindingFlags.Static | BindingFlags.NonPublic)));
                    dedup++;
                }
            }
            if (writes != 1 || dedup != 1) throw new NotSupportedException("Native ordered state sender changed.");
            return code;
        }

        private static IEnumerable<CodeInstruction> ReceiveTranspiler(IEnumerable<CodeInstruction> source, ILGenerator generator) { return RewriteReceive(source, generator); }
        /// <summary>
        /// Without a generator this only locates and checks anchors. uid is the store after the
        /// last ReadUInt, and body is the ldloca passed by ref to ReadPackage. nested and ahead
        /// bracket the last ReadZDOID. The scan stops at the first GetZDO found after uid and body.
        /// </summary>
        internal static List<CodeInstruction> RewriteReceive(IEnumerable<CodeInstruction> source, ILGenerator generator = null)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(); foreach (CodeInstruction item in source) code.Add(new CodeInstruction(item));
            int load = -1, uid = -1, body = -1, nested = -1, ahead = -1;
            for (int i = 0; i < code.Count; i++)
            {
                MethodInfo called = code[i].operand as MethodInfo;
                if (called == null) continue;
                if (called.DeclaringType == typeof(ZPackage) && called.Name == "ReadUInt") uid = i + 1;
                if (called.DeclaringType == typeof(ZPackage) && called.Name == "ReadPackage" && called.GetParameters()[0].ParameterType.IsByRef) body = i - 1;
                if (called.DeclaringType == typeof(ZPackage) && called.Name == "ReadZDOID") { nested = i - 1; ahead = i + 1; }
                if (called.DeclaringType == typeof(ZDOMan) && called.Name == "GetZDO" && uid >= 0 && body >= 0) { load = i + 1; break; }
            }
            if (load < 0 || uid < 0 || body < 0 || nested < 0 || ahead < 0 || !code[load].IsStloc() || !code[uid].IsStloc() || !code[ahead].IsStloc()) throw new NotSupportedException("Native ordered state receiver changed.");
            if (generator == null) return code;
            Label accepted = generator.DefineLabel();
            code[nested].labels.Add(accepted);
            object bodyLocal = code[body].operand;
            if (code[body].opcode != OpCodes.Ldloca && code[body].opcode != OpCodes.Ldloca_S) throw new NotSupportedException("Native nested state body changed.");
            // Pushes the looked-up ZDO, the body package, the ReadUInt value, argument 1 and the
            // read ZDOID, then calls Accept. A false result branches to the instruction just
            // before the ReadZDOID call.
            List<CodeInstruction> check = new List<CodeInstruction> { Load(code[load]), new CodeInstruction(OpCodes.Ldloc, bodyLocal), Load(code[uid]), new CodeInstruction(OpCodes.Ldarg_1), Load(code[ahead]), new CodeInstruction(OpCodes.Call, typeof(StateTransfer).GetMethod("Accept", BindingFlags.Static | BindingFlags.NonPublic)), new CodeInstruction(OpCodes.Brfalse, accepted) };
            code.InsertRange(load + 1, check);
            return code;
        }

        /// <summary>
        /// Turns a local store into the matching load. Short forms 0–3 have no operand, so they are
        /// mapped explicitly, and every other form reuses the store's operand.
        /// </summary>
        private static CodeInstruction Load(CodeInstruction store)
        {
            if (store.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
            if (store.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
            if (store.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
            if (store.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
            return new CodeInstruction(OpCodes.Ldloc, store.operand);
        }

        /// <summary>
        /// Validates the private peer type's ledger dictionary, its value's uint m_dataRevision and
        /// its ZNetPeer field, throwing if any shape differs. It then builds delegates that bypass
        /// visibility through DynamicMethod skip-visibility.
        /// </summary>
        private static void Bind()
        {
            Type peerType = typeof(ZDOMan).GetNestedType("ZDOPeer", BindingFlags.NonPublic);
            FieldInfo ledger = peerType == null ? null : peerType.GetField("m_zdos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo port = peerType == null ? null : peerType.GetField("m_peer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (ledger == null || port == null || port.FieldType != typeof(ZNetPeer)) throw new NotSupportedException("Native peer ledger changed.");
            Type valueType = ledger.FieldType.GetGenericArguments()[1];
            FieldInfo revision = valueType.GetField("m_dataRevision", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo getter = ledger.FieldType.GetMethod("TryGetValue");
            MethodInfo remove = ledger.FieldType.GetMethod("Remove", new[] { typeof(ZDOID) });
            if (revision == null || revision.FieldType != typeof(uint) || getter == null || remove == null) throw new NotSupportedException("Native peer state revision changed.");
            nativePeer = FieldReader.Create<object, ZNetPeer>(port);

            // sameData returns true only when the ledger has an entry for the object's uid and the
            // revision recorded there equals its current DataRevision. A missing entry returns
            // false.
            DynamicMethod same = new DynamicMethod("TMLSameNativeState", typeof(bool), new[] { typeof(object), typeof(ZDO) }, typeof(StateTransfer).Module, true);
            ILGenerator write = same.GetILGenerator();
            LocalBuilder sent = write.DeclareLocal(valueType);
            Label missing = write.DefineLabel();
            write.Emit(OpCodes.Ldarg_0); write.Emit(OpCodes.Castclass, peerType); write.Emit(OpCodes.Ldfld, ledger);
            write.Emit(OpCodes.Ldarg_1); write.Emit(OpCodes.Ldfld, typeof(ZDO).GetField("m_uid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
            write.Emit(OpCodes.Ldloca, sent); write.Emit(OpCodes.Callvirt, getter); write.Emit(OpCodes.Brfalse, missing);
            write.Emit(OpCodes.Ldloca, sent); write.Emit(OpCodes.Ldfld, revision);
            write.Emit(OpCodes.Ldarg_1); write.Emit(OpCodes.Callvirt, typeof(ZDO).GetProperty("DataRevision", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetGetMethod(true));
            write.Emit(OpCodes.Ceq); write.Emit(OpCodes.Ret);
            write.MarkLabel(missing); write.Emit(OpCodes.Ldc_I4_0); write.Emit(OpCodes.Ret);
            sameData = (Func<object, ZDO, bool>)same.CreateDelegate(typeof(Func<object, ZDO, bool>));

            DynamicMethod clear = new DynamicMethod("TMLForgetNativeState", typeof(void), new[] { typeof(object), typeof(ZDOID) }, typeof(StateTransfer).Module, true);
            write = clear.GetILGenerator();
            write.Emit(OpCodes.Ldarg_0); write.Emit(OpCodes.Castclass, peerType); write.Emit(OpCodes.Ldfld, ledger);
            // The bool returned by Remove is popped so the delegate returns void.
            write.Emit(OpCodes.Ldarg_1); write.Emit(OpCodes.Callvirt, remove); write.Emit(OpCodes.Pop); write.Emit(OpCodes.Ret);
            forget = (Action<object, ZDOID>)clear.CreateDelegate(typeof(Action<object, ZDOID>));

            DynamicMethod reset = new DynamicMethod("TMLResetNativeLedger", typeof(void), new[] { typeof(object) }, typeof(StateTransfer).Module, true);
            write = reset.GetILGenerator();
            write.Emit(OpCodes.Ldarg_0); write.Emit(OpCodes.Castclass, peerType); write.Emit(OpCodes.Ldfld, ledger);
            write.Emit(OpCodes.Callvirt, ledger.FieldType.GetMethod("Clear")); write.Emit(OpCodes.Ret);
            clearLedger = (Action<object>)reset.CreateDelegate(typeof(Action<object>));
            sendList = FieldReader.Create<ZDOMan, List<ZDO>>(typeof(ZDOMan).GetField("m_tempToSync", BindingFlags.Instance | BindingFlags.NonPublic));
            MethodInfo peer = typeof(ZDOMan).GetMethod("FindPeer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(ZRpc) }, null);
            if (peer == null || peer.ReturnType != peerType) throw new NotSupportedException("Native peer lookup changed.");
            DynamicMethod find = new DynamicMethod("TMLFindNativePeer", typeof(object), new[] { typeof(ZDOMan), typeof(ZRpc) }, typeof(StateTransfer).Module, true);
            write = find.GetILGenerator(); write.Emit(OpCodes.Ldarg_0); write.Emit(OpCodes.Ldarg_1); write.Emit(OpCodes.Call, peer); write.Emit(OpCodes.Ret);
            findPeer = (Func<ZDOMan, ZRpc, object>)find.CreateDelegate(typeof(Func<ZDOMan, ZRpc, object>));
            // Open-instance delegate: the ZDOMan receiver is passed as its first argument.
            addPortal = (Action<ZDOMan, ZDO, int>)Delegate.CreateDelegate(typeof(Action<ZDOMan, ZDO, int>), typeof(ZDOMan).GetMethod("AddIfPortal", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
        }

        /// <summary>
        /// Holds one SendZDOs call's outer flags between its prefix and finalizer.
        /// </summary>
        private struct SendScope { internal object Peer; internal bool Compact, Forced, Omitted; }
    }
}
