/*
 * Lets a client hold a monster's autonomous attack start for at most a quarter second while it
 * asks the dedicated server whether a new player target may proceed, and turns every native write
 * of MonsterAI's target field into a call that reports player-related target changes. Harmony
 * patches on StartAttack, UpdateAI and RPC_Damage read a weak per-AI intent table. Connect's RPC
 * handlers and the Mode handshake update that table and the confirmed flag. ObberioTargetEvents
 * queues one notification per AI on Unity's main thread, and FieldReader emits the field getters
 * both classes use.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace TooManyLags
{
    // Native-only finite fence with OBBERIO's exact monster owners. Unknown combat,
    // movement or attack ownership stays inactive; valid target requests clear
    // immediately; blocked autonomous actions wait for the validated mode.
    internal static class ObberioTargetBoundary
    {
        /// <summary>
        /// A client sends ProbeMode over "TooManyLags_AI_Mode"; the dedicated server replies
        /// ReadyMode or UnavailableMode depending on the active flag passed to Mode.
        /// </summary>
        const int ProbeMode = 8, ReadyMode = 9, UnavailableMode = 10;
        const string TargetRpc = "TooManyLags_AI_BoundaryTarget";
        const string DecisionRpc = "TooManyLags_AI_BoundaryDecision";
        /// <summary>
        /// Changed sets Until to now plus this value, so an intent created at realtime 100.0 stops
        /// blocking attacks and stops sending requests at 100.25, even if no reply ever arrives.
        /// </summary>
        const double MaximumHoldSeconds = 0.25;
        /// <summary>
        /// Keyed weakly by BaseAI, so an intent goes away with its AI. Reset and an UnavailableMode
        /// reply replace the whole table instead of removing entries one by one.
        /// </summary>
        static ConditionalWeakTable<BaseAI, Intent> intents = new ConditionalWeakTable<BaseAI, Intent>();
        // Updated by the native method Harmony already proves assigns this
        // exact Humanoid field. The getter never scans state or reflects per tick.
        static System.Func<Humanoid, Attack> readAttack;
        /// <summary>
        /// installed becomes true only after all three patches succeed. confirmed becomes true only
        /// when the server peer answers ReadyMode, and every client-side decision depends on it.
        /// </summary>
        static bool installed, confirmed;
        /// <summary>
        /// Send pre-increments this counter, so the first token is 1, which passes the server's
        /// token &gt; 0 check.
        /// </summary>
        static long nextToken;
        /// <summary>
        /// Holds the state captured at the AI's last player-target change: its ZDO, owner session
        /// and owner revision, the ZDOMan and ZNet instances (so a new session can be detected),
        /// the requested target, the token of the latest request and the hold deadline.
        /// </summary>
        sealed class Intent
        {
            internal BaseAI Ai; internal ZDO Data; internal ZDOMan World; internal ZNet Network;
            internal long Source, Token; internal uint Revision; internal ZDOID Target;
            internal double Until; internal bool Holding;
        }
        /// <summary>
        /// Every field and method shape is checked before any patch is applied. A mismatch throws
        /// before anything is patched, leaving installed false and Available false.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            var attack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
            var start = AccessTools.Method(typeof(Humanoid), "StartAttack",
                new[] { typeof(Character), typeof(bool) });
            var ai = AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.UpdateAI), new[] { typeof(float) });
            var damage = AccessTools.Method(typeof(Character), "RPC_Damage");
            // All three hooks are known native contracts. Never infer method
            // presence, ownership, or attack progress from a renamed API.
            if (attack == null || attack.FieldType != typeof(Attack) || start == null ||
                start.ReturnType != typeof(bool) || ai == null || ai.ReturnType != typeof(bool) ||
                damage == null)
                throw new System.NotSupportedException("Native target/attack boundary contract unavailable.");
            // The reader is built before the StartAttack prefix exists, because that prefix calls
            // Busy, and Busy uses it.
            readAttack = FieldReader.Create<Humanoid, Attack>(attack);
            harmony.Patch(start, prefix: Hook(nameof(BeforeAttack)));
            harmony.Patch(ai, finalizer: Hook(nameof(AfterAi)));
            harmony.Patch(damage, finalizer: Hook(nameof(AfterDamage)));
            installed = true;
            // Reset clears confirmed, so a client must repeat the Probe/Mode handshake before any
            // hold can start.
            Reset();
        }
        static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(AccessTools.Method(typeof(ObberioTargetBoundary), name));
        }
        /// <summary>
        /// On a dedicated server only installation and the Enabled flag matter. A client also needs
        /// the server's ReadyMode reply.
        /// </summary>
        static bool Available
        {
            get
            {
                return installed && ObberioCombatOwnership.Enabled && ZNet.instance &&
                       // The dedicated server was validated by launch settings.
                       // Native clients enable ownership only after its exact mode.
                       (ZNet.instance.IsDedicated() || confirmed);
            }
        }
        internal static void Reset()
        {
            intents = new ConditionalWeakTable<BaseAI, Intent>();
            confirmed = false;
        }
        /// <summary>
        /// The reply arrives through Mode, which sets confirmed.
        /// </summary>
        internal static void Probe(ZNetPeer peer)
        {
            if (installed && ObberioCombatOwnership.Enabled && peer != null && peer.IsReady())
                peer.m_rpc.Invoke("TooManyLags_AI_Mode", ProbeMode);
        }
        /// <summary>
        /// Returns true when the mode message was handled. The server answers only probes and never
        /// changes confirmed. A client accepts Ready or Unavailable only from the ready server
        /// peer; from any other peer the message is consumed but ignored.
        /// </summary>
        internal static bool Mode(ZNetPeer peer, int mode, bool active)
        {
            if (!installed || !ZNet.instance) return false;
            if (ZNet.instance.IsDedicated())
            {
                if (mode != ProbeMode) return false;
                peer.m_rpc.Invoke("TooManyLags_AI_Mode", active ? ReadyMode : UnavailableMode);
                return true;
            }
            if (mode != ReadyMode && mode != UnavailableMode) return false;
            if (peer != null && peer.IsReady() && peer.m_server &&
                ReferenceEquals(peer, ZNet.instance.GetServerPeer()))
            {
                // An UnavailableMode reply drops every intent, so any hold in progress ends at
                // once.
                confirmed = mode == ReadyMode;
                if (!confirmed)
                    intents = new ConditionalWeakTable<BaseAI, Intent>();
            }
            return true;
        }
        /// <summary>
        /// Both RPCs are registered on every peer. Each handler checks its own role, so registering
        /// them on both sides has no effect where a handler does not apply.
        /// </summary>
        internal static void Connect(ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return;
            // Runs on the server. The payload carries the owner revision followed by the request
            // token, both written as long by Send.
            peer.m_rpc.Register(TargetRpc, (ZRpc rpc, ZDOID id, ZDOID target,
                                            ZPackage payload) =>
            {
                // Requests are server-bound and inert while boundary mode is off.
                if (!ObberioCombatOwnership.Enabled || !ZNet.instance || !ZNet.instance.IsDedicated() ||
                    !peer.IsReady() || peer.m_server) return;
                long revision, token;
                // A malformed payload is dropped without a reply, so the client's hold simply runs
                // out at Until.
                try { revision = payload.ReadLong(); token = payload.ReadLong(); }
                catch (Exception) { return; }
                try
                {
                    // This callback is known native. One snapshot supplies owner,
                    // revision and OBBERIO's Pending marker. Attack-readiness rules
                    // remain outside this bounded fence.
                    if (token <= 0L ||
                        !ObberioCombatOwnership.BoundaryTarget(peer, id, target, revision, token))
                        return;
                    ZDO data = ZDOMan.instance.GetZDO(id);
                    // held is true only when the requesting peer still owns the ZDO and a handoff
                    // is waiting or pending. The client reads this value as proceed.
                    bool held = data != null && data.GetOwner() == peer.m_uid &&
                                (ObberioMobHandoff.Waiting(data) ||
                                 ObberioCombatOwnership.Obberio.Pending(
                                     id, UnityEngine.Time.realtimeSinceStartupAsDouble));
                    // Echoing revision and token lets the client match the reply against its
                    // current intent and ignore stale ones.
                    var answer = new ZPackage();
                    answer.Write(revision);
                    answer.Write(token);
                    answer.Write(held);
                    peer.m_rpc.Invoke(DecisionRpc, id, target, answer);
                }
                catch (Exception error)
                {
                    ObberioCombatOwnership.HandoffFailure(error);
                }
            });
            // Runs on the client when the server replies to a TargetRpc request.
            peer.m_rpc.Register(DecisionRpc, (ZRpc rpc, ZDOID id, ZDOID target, ZPackage payload) =>
            {
                // Accept only while waiting for a player and only from server.
                if (!confirmed || !ObberioCombatOwnership.HandoffServer(peer)) return;
                long revision, token;
                bool proceed;
                try
                {
                    revision = payload.ReadLong();
                    token = payload.ReadLong();
                    proceed = payload.ReadBool();
                }
                catch (Exception) { return; }
                try
                {
                    ZDO data = ZDOMan.instance.GetZDO(id);
                    // Holdership is boundary state, not physical ownership.
                    var instance = data == null || !ZNetScene.instance
                        ? null : ZNetScene.instance.FindInstance(data);
                    var ai = instance ? instance.GetComponent<BaseAI>() : null;
                    Intent intent;
                    // Any mismatch makes the reply stale. For example, if Send issued token 5 and
                    // a later Changed reset Token to 0, a reply carrying token 5 no longer matches
                    // and is dropped.
                    if (!ai || !intents.TryGetValue(ai, out intent) || !Current(intent) ||
                        intent.Token != token || intent.Revision != revision ||
                        intent.Target != target) return;
                    // A true answer leaves Holding as it was. The hold then ends through
                    // ServerObserved, CommitFinished, an invalid Current check or the Until
                    // deadline.
                    if (!proceed) intent.Holding = false;
                }
                catch (Exception error)
                {
                    ObberioCombatOwnership.HandoffFailure(error);
                }
            });
        }
        /// <summary>
        /// Called from AssignTarget when a monster's target changes to or from a Player. It
        /// overwrites the whole intent, and setting Token to 0 makes any reply to an earlier
        /// request stale.
        /// </summary>
        internal static void Changed(BaseAI ai, Character value)
        {
            if (!Available || !ObberioCombatOwnership.Watching(ai)) return;
            var view = ai.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            ZDO data = view.GetZDO();
            var player = value as Player;
            // Tamed or in-use monsters return before the intent is touched, so any earlier intent
            // stays as it was.
            if (data.GetBool(ZDOVars.s_tamed, false) || data.GetLong(ZDOVars.s_user, 0L) != 0L)
                return;

            // Preserve no-follow: no new boss-owner player target. A previously
            // injected distant owner is released through the ordinary probe path.
            var playerView = player ? player.GetComponent<ZNetView>() : null;
            ZDO playerData = playerView && playerView.IsValid() ? playerView.GetZDO() : null;
            // Target becomes None when the new value is not a living player, and in that case
            // Holding is false.
            ZDOID target = player && !player.IsDead() ? player.GetZDOID() : ZDOID.None;
            Intent intent = intents.GetOrCreateValue(ai);
            intent.Ai = ai; intent.Data = data; intent.World = ZDOMan.instance;
            intent.Network = ZNet.instance; intent.Source = data.GetOwner();
            intent.Revision = data.OwnerRevision; intent.Target = target; intent.Token = 0L;
            intent.Until = UnityEngine.Time.realtimeSinceStartupAsDouble + MaximumHoldSeconds;
            // A hold starts only when the player's ZDO belongs to a session other than the
            // monster's owner. For example, monster owner 7 and player owner 9 starts a hold; if
            // the player's owner is 7, there is no hold.
            intent.Holding = player && !player.IsDead() && playerData != null && playerData.IsValid()
                && playerData.GetOwner() != 0L && playerData.GetOwner() != intent.Source;
        }
        /// <summary>
        /// Client-only. Returns true only when a request was actually sent. Any mismatch or an
        /// expired deadline releases the hold for good, because only Changed sets Holding again.
        /// </summary>
        internal static bool Send(BaseAI ai, ZDO data, ZDOID target, ZNetPeer server)
        {
            if (!Available || ZNet.instance.IsDedicated() || !confirmed || server == null ||
                !server.IsReady()) return false;
            Intent intent;
            if (!intents.TryGetValue(ai, out intent) || !intent.Holding) return false;
            if (!ReferenceEquals(intent.Data, data) || intent.Target != target ||
                !Current(intent) ||
                UnityEngine.Time.realtimeSinceStartupAsDouble >= intent.Until)
            {
                intent.Holding = false;
                return false;
            }
            // Each send gets a fresh token, so when one intent is sent twice, only the reply to
            // the latest send can match.
            intent.Token = ++nextToken;
            var payload = new ZPackage();
            // The cast to long matches the server side, which reads the revision with ReadLong.
            payload.Write((long)data.OwnerRevision);
            payload.Write(intent.Token);
            // Server-pinned reliable RPC remains a volatile request until ownership.
            server.m_rpc.Invoke(TargetRpc, data.m_uid, target, payload);
            return true;
        }
        /// <summary>
        /// Releases the hold regardless of target or token.
        /// </summary>
        internal static void ServerObserved(BaseAI ai)
        {
            Intent intent;
            if (ai && intents.TryGetValue(ai, out intent)) intent.Holding = false;
        }
        /// <summary>
        /// Releases only when the intent refers to the same ZDO object and the same target that the
        /// commit reports.
        /// </summary>
        internal static void CommitFinished(ZDO data, ZDOID target)
        {
            ZNetView instance = data == null || !ZNetScene.instance
                ? null : ZNetScene.instance.FindInstance(data);
            var ai = instance ? instance.GetComponent<BaseAI>() : null;
            Intent intent;
            // The exact native commit proves no race which makes this weak fence
            // stale; whichever client probe still holds closes promptly.
            if (ai && intents.TryGetValue(ai, out intent) &&
                ReferenceEquals(intent.Data, data) && intent.Target == target)
                intent.Holding = false;
        }
        // True while a current user-owned native-player target is still held.
        // Callers must still leave healing, summoned swings and self-owned
        // OBBERIO Pending unchanged instead of borrowing this monster boundary.
        internal static bool FreshTarget(BaseAI ai)
        {
            Intent intent;
            // Unlike Describe and BeforeAttack, this checks only Current and not Holding, so it
            // stays true after a release as long as ownership and revision are unchanged.
            return ai && intents.TryGetValue(ai, out intent) && Current(intent);
        }

        /// <summary>
        /// A null or destroyed actor counts as busy. When readAttack was never built, only InAttack
        /// decides.
        /// </summary>
        internal static bool Busy(Character actor)
        {
            if (!actor) return true;
            if (actor.InAttack()) return true;
            // Native attack finalization can keep both Humanoid markers true.
            // Only this field's exact native reader decides whether busy-retarget
            // may block; unknown vanilla state must fail to the old native path.
            var humanoid = actor as Humanoid;
            Attack attack = humanoid && readAttack != null ? readAttack(humanoid) : null;
            return attack != null && !attack.IsDone();
        }
        /// <summary>
        /// An intent stays current only while the same ZDOMan and ZNet instances exist, the ZDO is
        /// still registered under its uid, the local session owns it as recorded, and the owner
        /// revision is unchanged. Any ownership change that bumps the revision invalidates it.
        /// </summary>
        static bool Current(Intent item)
        {
            return item.Data != null && item.Data.IsValid() &&
                   ReferenceEquals(item.World, ZDOMan.instance) &&
                   ReferenceEquals(item.Network, ZNet.instance) &&
                   ReferenceEquals(item.World.GetZDO(item.Data.m_uid), item.Data) &&
                   item.Data.GetOwner() == item.Source && item.Source == ZDOMan.GetSessionID() &&
                   item.Data.OwnerRevision == item.Revision;
        }
        /// <summary>
        /// A Harmony prefix. Returning false skips the native StartAttack, and setting __result to
        /// false reports that no attack started. Every release path returns true, so the native
        /// method runs.
        /// </summary>
        static bool BeforeAttack(Humanoid __instance, ref bool __result)
        {
            if (!Available) return true;
            try
            {
                var ai = __instance.GetComponent<BaseAI>();
                Intent intent;
                if (!ai || !intents.TryGetValue(ai, out intent) || !intent.Holding) return true;
                if (!Current(intent) || !ObberioCombatOwnership.Watching(ai))
                {
                    intent.Holding = false;
                    return true;
                }
                if (UnityEngine.Time.realtimeSinceStartupAsDouble >= intent.Until)
                {
                    intent.Holding = false;
                    return true;
                }
                // Busy means a native, OBBERIO-visible attack. Leave it unchanged;
                // the OBBERIO removal hook rejects it atomically. Only idle autonomous
                // startups wait at this known boundary for exact permission.
                if (Busy(__instance)) return true;
                // The attack is only refused, not queued; the AI retries on later ticks until a
                // release or the deadline lets StartAttack run.
                __result = false;
                return false;
            }
            catch (Exception error)
            {
                ObberioCombatOwnership.HandoffFailure(error);
                return true;
            }
        }
        /// <summary>
        /// A finalizer that returns __exception unchanged, so a native exception still propagates.
        /// CompletedAi and Flush run only after a successful UpdateAI.
        /// </summary>
        static Exception AfterAi(MonsterAI __instance, bool __result, Exception __exception)
        {
            if (__exception == null && Available)
            {
                if (__result) ObberioCombatOwnership.CompletedAi(__instance);
                ObberioTargetEvents.Flush(__instance);
            }
            return __exception;
        }

        // Explicit damage cannot enter UpdateAI while a native healer is the
        // top enemy. Drain only queued target probes after that owner mutation.
        static Exception AfterDamage(Character __instance, Exception __exception)
        {
            // HasPending skips the component lookup when nothing is queued. Flush failures are
            // reported through HandoffFailure instead of being thrown out of RPC_Damage.
            if (__exception == null && Available && ObberioTargetEvents.HasPending)
            {
                try { ObberioTargetEvents.Flush(__instance.GetComponent<BaseAI>()); }
                catch (Exception error) { ObberioCombatOwnership.HandoffFailure(error); }
            }
            return __exception;
        }
        /// <summary>
        /// Builds a diagnostic suffix. "waiting" requires both Holding and a current intent.
        /// </summary>
        internal static string Describe(BaseAI ai)
        {
            Intent intent;
            if (!ai || !intents.TryGetValue(ai, out intent)) return "; boundary=no local intent";
            return "; boundary=" + (intent.Holding && Current(intent) ? "waiting (bounded)" : "released")
                + "; boundary token=" + intent.Token;
        }
    }

    /// <summary>
    /// Rewrites each stfld to m_targetCreature in MonsterAI's own methods and in one handover
    /// method into calls to AssignTarget or AssignAdoptedTarget. When a write changes a
    /// player-related target, a single notification per AI is posted to Unity's main thread, unless
    /// Flush delivers it earlier.
    /// </summary>
    internal static class ObberioTargetEvents
    {
        static FieldInfo targetField;
        // CreateDelegate of a static reader that casts once to a private MonsterAI field.
        static System.Func<MonsterAI, Character> readTarget;
        static Action<MonsterAI, Character> writeTarget;
        static System.Func<BaseAI, bool> watched;
        static Action<BaseAI> notify;
        static Action<Exception> fail;
        /// <summary>
        /// Called after every adopted write, before the player filter, so it also sees changes that
        /// involve no player.
        /// </summary>
        internal static Action<BaseAI, Character> FlightAdopt = null;
        static SynchronizationContext context;
        /// <summary>
        /// Reset increments epoch, so callbacks posted before a reset are ignored when they run.
        /// </summary>
        static long epoch;
        static int queuedCount;
        internal static bool HasPending { get { return queuedCount != 0; } }
        /// <summary>
        /// One reusable record per AI. The Queued flag keeps at most one posted callback
        /// outstanding for each AI.
        /// </summary>
        sealed class Pending { internal BaseAI Ai; internal long Epoch; internal bool Queued; }
        static ConditionalWeakTable<BaseAI, Pending> pending = new ConditionalWeakTable<BaseAI, Pending>();
        /// <summary>
        /// Cached once so each Post reuses the same delegate instead of creating a new one.
        /// </summary>
        static readonly SendOrPostCallback dispatch = Dispatch;
        /// <summary>
        /// Maps each patched method to the number of target stores found at install.
        /// RewriteAssignments must rewrite exactly that many.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<MethodBase, int> expected =
            new System.Collections.Generic.Dictionary<MethodBase, int>();

        internal static void Install(Harmony harmony, System.Reflection.Assembly obberio,
            System.Func<BaseAI, bool> isWatched, Action<BaseAI> onChange, Action<Exception> onFailure)
        {
            if (harmony == null || obberio == null || isWatched == null ||
                onChange == null || onFailure == null)
                throw new System.ArgumentNullException("OBBERIO target-event installation input.");
            // Native handlers raise Unity events. Their continuation must
            // be on the main thread; unknown synchronization models stay inert.
            var main = SynchronizationContext.Current;
            // Install must therefore be called on Unity's main thread, where Current is the Unity
            // context.
            if (main == null || main.GetType().FullName != "UnityEngine.UnitySynchronizationContext")
                throw new System.NotSupportedException("OBBERIO target events require Unity's main-thread synchronization context.");
            targetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
            if (targetField == null || targetField.IsStatic || targetField.FieldType != typeof(Character))
                throw new System.NotSupportedException("Native MonsterAI target field unavailable.");
            // Patch every native owner of this exact field, not an incomplete guessed list.
            expected.Clear();
            int total = 0;
            // DeclaredOnly limits the scan to MonsterAI's own methods; inherited BaseAI methods
            // are not scanned.
            foreach (var method in typeof(MonsterAI).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                // Methods without a body and open generic methods cannot be scanned or transpiled,
                // so they are skipped.
                if (method.GetMethodBody() == null || method.ContainsGenericParameters) continue;
                int count = CountAssignments(PatchProcessor.GetOriginalInstructions(method));
                if (count == 0) continue;
                expected.Add(method, count); total += count;
            }
            if (total == 0) throw new System.NotSupportedException("Native MonsterAI target writes unavailable.");
            var adopt = obberio.GetType("FiresGhettoNetworkMod.TargetSync", false);
            var handover = adopt == null ? null : adopt.GetMethod("AdoptOnHandover",
                BindingFlags.Static | BindingFlags.NonPublic);
            // The handover method must contain exactly one store to the field, otherwise
            // installation stops before anything is patched.
            if (handover == null || handover.GetMethodBody() == null ||
                CountAssignments(PatchProcessor.GetOriginalInstructions(handover)) != 1)
                throw new System.NotSupportedException("OBBERIO target-handover assignment contract changed.");
            expected.Add(handover, 1);
            readTarget = FieldReader.Create<MonsterAI, Character>(targetField);
            // skipVisibility true lets this dynamic method store into the private field. Its IL
            // is: load ai, load value, stfld, return.
            var assign = new DynamicMethod("TooManyLagsAssignMonsterTarget",
                typeof(void), new[] { typeof(MonsterAI), typeof(Character) },
                typeof(ObberioTargetEvents).Module, true);
            var il = assign.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, targetField); il.Emit(OpCodes.Ret);
            writeTarget = (Action<MonsterAI, Character>)assign.CreateDelegate(typeof(Action<MonsterAI, Character>));
            watched = isWatched; notify = onChange; fail = onFailure; context = main;
            // Reset runs before any patch exists, so no earlier queue state can reach the new
            // helpers.
            Reset();
            var rewrite = new HarmonyMethod(AccessTools.Method(typeof(ObberioTargetEvents), nameof(RewriteAssignments)));
            foreach (var item in expected)
                harmony.Patch(item.Key, transpiler: rewrite);
        }
        static bool IsAssignment(CodeInstruction code)
        {
            return code.opcode == OpCodes.Stfld && Equals(code.operand as FieldInfo, targetField);
        }
        static int CountAssignments(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (var code in instructions) if (IsAssignment(code)) count++;
            return count;
        }
        /// <summary>
        /// stfld consumes the object and then the value from the stack, which matches a static call
        /// taking (MonsterAI, Character). Swapping only the opcode and operand therefore keeps the
        /// stack balanced and branch targets intact.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> RewriteAssignments(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod)
        {
            var result = new System.Collections.Generic.List<CodeInstruction>();
            int rewritten = 0;
            // Preserve stack order and local flow; only this exact target write becomes a helper call.
            var method = __originalMethod.DeclaringType == typeof(MonsterAI)
                ? AccessTools.Method(typeof(ObberioTargetEvents), "AssignTarget")
                : AccessTools.Method(typeof(ObberioTargetEvents), "AssignAdoptedTarget");
            foreach (var code in instructions)
            {
                if (IsAssignment(code)) { code.opcode = OpCodes.Call; code.operand = method; rewritten++; }
                result.Add(code);
            }
            int count;
            // Throws when the method's count differs from what Install recorded, so this method's
            // transpile fails.
            if (!expected.TryGetValue(__originalMethod, out count) || rewritten != count)
                throw new System.NotSupportedException("Monster target assignments changed while patching " + __originalMethod + ".");
            return result;
        }
        /// <summary>
        /// Example: a change from one non-player creature to another returns before any event. A
        /// change from null to a player calls Changed and then Schedule.
        /// </summary>
        static void AssignTarget(MonsterAI ai, Character value)
        {
            Character old = readTarget(ai);
            writeTarget(ai, value);
            // null is not a Player, so null to null returns early, while null to a player
            // continues.
            if (ReferenceEquals(old, value) || (!(old is Player) && !(value is Player))) return;
            try { ObberioTargetBoundary.Changed(ai, value); }
            catch (Exception error) { Fail(error); }
            Schedule(ai);
        }

        /// <summary>
        /// Adopted writes skip Changed, so they never create or update a boundary intent; they only
        /// schedule a notification.
        /// </summary>
        static void AssignAdoptedTarget(MonsterAI ai, Character value)
        {
            Character old = readTarget(ai);
            writeTarget(ai, value);
            if (FlightAdopt != null) FlightAdopt(ai, value);
            if (ReferenceEquals(old, value) || (!(old is Player) && !(value is Player))) return;
            Schedule(ai);
        }
        /// <summary>
        /// queuedCount is incremented before Post and rolled back if Post throws; the exception
        /// then goes to Fail.
        /// </summary>
        internal static void Schedule(BaseAI ai)
        {
            try
            {
                if (ReferenceEquals(ai, null) || context == null || watched == null || !watched(ai)) return;
                var item = pending.GetOrCreateValue(ai);
                if (item.Queued) return;
                item.Ai = ai; item.Epoch = epoch; item.Queued = true; queuedCount++;
                try { context.Post(dispatch, item); } catch { item.Queued = false; queuedCount--; throw; }
            }
            catch (Exception error) { Fail(error); }
        }
        /// <summary>
        /// Runs either from the posted callback or synchronously from Flush. Whichever runs first
        /// clears Queued, and the other returns early. An epoch mismatch returns without
        /// decrementing, because Reset already set the count to zero.
        /// </summary>
        static void Dispatch(object state)
        {
            var item = (Pending)state;
            if (item.Epoch != epoch || !item.Queued) return;
            item.Queued = false;
            queuedCount--;
            try
            {
                // Re-check both tenure and link at dispatch: history never authorizes follow.
                if (watched != null && watched(item.Ai) && notify != null) notify(item.Ai);
            }
            catch (Exception error) { Fail(error); }
        }
        // Native explicit-damage can mutate the same MonsterAI owner outside
        // UpdateAI. Its finalizer drains only that AI's already-queued target.
        internal static void Flush(BaseAI ai)
        {
            Pending item;
            // Returns cheaply when nothing is queued or this AI has no pending callback.
            if (queuedCount == 0 || ReferenceEquals(ai, null) || !pending.TryGetValue(ai, out item) || !item.Queued) return;
            Dispatch(item);
        }
        static void Fail(Exception error)
        {
            // Exceptions thrown by the failure handler itself are swallowed, so reporting an error
            // never throws into patched native code.
            try { if (fail != null) fail(error); } catch { }
        }
        /// <summary>
        /// The new table and the bumped epoch together make every callback already posted return
        /// without doing anything.
        /// </summary>
        internal static void Reset() { epoch++; queuedCount = 0; pending = new ConditionalWeakTable<BaseAI, Pending>(); }
    }

    // Emits an unboxed reader once to cache. Only after the caller has checked
    // a TSource-owned instance field; never used for prediction or writes.
    internal static class FieldReader
    {
        /// <summary>
        /// When TSource is a base type of the field's declaring type, a castclass to that type is
        /// emitted before ldfld. An instance of any other type then throws InvalidCastException.
        /// </summary>
        internal static System.Func<TSource, TValue> Create<TSource, TValue>(FieldInfo field)
        {
            // Only instance fields on reference types are accepted, and the field type must be
            // assignable to TValue.
            if (field == null || field.IsStatic || !typeof(TValue).IsAssignableFrom(field.FieldType) ||
                typeof(TSource).IsValueType || field.DeclaringType.IsValueType)
                throw new System.NotSupportedException("Unsupported read-only field getter.");
            // skipVisibility true allows reading private fields. The method is attached to this
            // module.
            var method = new DynamicMethod("TooManyLagsRead_" + field.Name, typeof(TValue), new[] { typeof(TSource) }, typeof(FieldReader).Module, true);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            if (typeof(TSource) != field.DeclaringType) il.Emit(OpCodes.Castclass, field.DeclaringType);
            il.Emit(OpCodes.Ldfld, field); il.Emit(OpCodes.Ret);
            return (System.Func<TSource, TValue>)method.CreateDelegate(typeof(System.Func<TSource, TValue>));
        }
    }

    internal static class FriendlyCreatures
    {
        // Pure native metadata. A vanished actor remains unclassified rather
        // than becoming an anonymous manifold member.
        internal static bool IsFriendly(Character actor)
        {
            // A null or destroyed actor fails Unity's boolean check and returns false. Players are
            // excluded even though their faction is Players.
            return actor && !actor.IsPlayer() && actor.GetFaction() == Character.Faction.Players;
        }
    }
}
