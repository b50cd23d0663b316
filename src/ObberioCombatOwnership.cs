/*
 * Moves ownership of hostile AI mobs between the dedicated server and clients, based on which
 * player each mob's AI is targeting, by layering Harmony patches and IL rewrites over the OBBERIO
 * combat balancer. On the server, each balance pass marks mobs to watch and sends the
 * TooManyLags_AI_Watch RPC to each mob's owner; the owner writes its AI target into the mob's ZDO
 * and returns it with TooManyLags_AI_Target, and the server then picks and requests a new owner
 * through Handle and Request. A mode handshake (1 asks; 7 means on, 3 means off) and a protocol
 * number published in each player's ZDO decide which peers take part. Server-held mobs are tracked
 * as leases, and mobs just handed from the server as forwards, which relay damage for five
 * seconds. Per-mob records are keyed by ZDO reference, owner and owner revision, so any ownership
 * change voids older reports. All static state belongs to one ZDOMan/ZNet pair and is cleared
 * whenever those instances change.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    internal static class ObberioCombatOwnership
    {
        /// <summary>
        /// Capability value a participating client writes into its own player ZDO under
        /// capabilityHash. Participating requires an exact match, and RevokeCapability writes 0
        /// over it, so a peer reporting any other number is never treated as a participant.
        /// </summary>
        private const long Protocol = 5;
        /// <summary>
        /// Size of the prefab-to-Character cache used by CreatureActor. prefabFactionOrder is a
        /// ring of this length recording insertion order, so once the dictionary holds this many
        /// prefabs, the slot about to be reused names the entry to evict.
        /// </summary>
        private const int PrefabFactionLimit = 1024;
        /// <summary>
        /// Set only after every patch in Install succeeded. Stop and Fail clear it. Nearly every
        /// hook tests it first, so the patches stay installed but do nothing once it is false.
        /// </summary>
        internal static bool Enabled;
        /// <summary>
        /// Reflection bridge into the OBBERIO assembly. It is null before Install builds it, after
        /// a failed install and after Stop, which is why many checks pair Enabled with a null test
        /// on it.
        /// </summary>
        internal static ObberioCombatBridge Obberio;
        /// <summary>
        /// Optional position check supplied from outside. When set and it returns false, the server
        /// declines to become owner at that position, both in Request and in the initial-default
        /// paths.
        /// </summary>
        internal static Func<Vector3, bool> ServerCollisionReady;
        /// <summary>
        /// Optional flight-handoff hooks. FlightConnect runs for every new connection, FlightProbe
        /// when a client probes its server, and FlightMode sees each TooManyLags_AI_Mode value
        /// first and consumes it by returning true.
        /// </summary>
        internal static Action<ZNetPeer> FlightConnect;
        internal static Action<ZNetPeer> FlightProbe;
        internal static Func<ZNetPeer, int, bool> FlightMode;
        /// <summary>
        /// When set, Request uses this to hand a server-owned mob to another peer instead of
        /// calling SetOwner directly.
        /// </summary>
        internal static Action<ZDO, long> FlightTransfer;
        /// <summary>
        /// Server-default mode only: creatures currently instantiated in the server's scene, by id.
        /// Entries are compared by reference, so a new ZDO object reusing an id is not mistaken for
        /// the tracked one.
        /// </summary>
        private static readonly Dictionary<ZDOID, ZDO> defaultLoaded = new Dictionary<ZDOID, ZDO>();
        private static ConfigEntry<bool> configured;
        private static ConfigEntry<bool> defaultMobs;
        private static ConfigEntry<bool> bossAlwaysServerOwned;
        private static ConfigEntry<float> bossPlayerRadius;
        /// <summary>
        /// Snapshot of ServerOwnedMobsByDefault taken once in Install. It decides which
        /// default-ownership hooks are patched, so later edits to the config entry do not change
        /// behaviour until restart.
        /// </summary>
        private static bool serverDefaultsConfigured;
        private static Version detectedVersion;
        internal static string StartupError;
        internal static string InstallationStatus = "not initialized";
        private static ConfigEntry<int> maximumPing;
        private static ConfigEntry<float> nearbyRadius;
        private static Harmony harmony;
        private static Harmony sessionHarmony;
        /// <summary>
        /// Client side: true only while the server's latest accepted mode reply was 7. Clients
        /// neither watch, report targets nor publish their capability without it.
        /// </summary>
        private static bool serverConfirmed;
        /// <summary>
        /// The player ZDO this client wrote its capability into, kept so RevokeCapability resets
        /// that same object.
        /// </summary>
        private static ZDO localCapability;
        /// <summary>
        /// Pair of keys under which the reported target ZDOID is stored on the mob's ZDO. The
        /// source and revision keys below record the owner and owner revision that report was made
        /// under, and ReadTarget accepts the target only while both still match.
        /// </summary>
        private static readonly KeyValuePair<int, int> targetHash = ZDO.GetHashZDOID("toomanylags.obberio.ai.target");
        private static readonly int sourceHash = "toomanylags.obberio.ai.source".GetStableHashCode();
        private static readonly int revisionHash = "toomanylags.obberio.ai.revision".GetStableHashCode();
        private static readonly int capabilityHash = "toomanylags.obberio.ai.protocol".GetStableHashCode();
        /// <summary>
        /// Per-AI record of the ownership under which CompletedAi last scheduled a report. Because
        /// the table holds its keys weakly, destroyed AI components drop out on their own.
        /// </summary>
        private static ConditionalWeakTable<BaseAI, AiPass> completedAi =
            new ConditionalWeakTable<BaseAI, AiPass>();
        /// <summary>
        /// Per-AI last report written by Observe, used to skip sending an unchanged target.
        /// QueueBootstrap removes an entry to force the next Observe to send again.
        /// </summary>
        private static ConditionalWeakTable<BaseAI, Report> reports =
            new ConditionalWeakTable<BaseAI, Report>();
        /// <summary>
        /// Server-side leases for mobs the server holds under this policy. Each lease records the
        /// ZDO object, the peer to return the mob to, and the owner and revision it was taken from;
        /// the Initial flag marks a lease created by default server ownership.
        /// </summary>
        private static readonly Dictionary<ZDOID, Lease> managed = new Dictionary<ZDOID, Lease>();
        /// <summary>
        /// Mobs the server has just handed to another peer. Until each entry's Until time,
        /// DamagePrefix relays damage that still reaches the server to the new owner.
        /// </summary>
        private static readonly Dictionary<ZDOID, Forward> forwarded = new Dictionary<ZDOID, Forward>();
        /// <summary>
        /// Mobs under target-based control, keyed by id. An entry counts only while its ZDO
        /// reference, owner and owner revision still match the live ZDO (see Watched), so an
        /// ownership change voids it without an explicit removal.
        /// </summary>
        private static readonly Dictionary<ZDOID, Watch> watching = new Dictionary<ZDOID, Watch>();
        /// <summary>
        /// Server: latest target report per mob, either received from the owner or captured from
        /// the server's own AI. ReadTarget prefers it over the replicated ZDO fields.
        /// </summary>
        private static readonly Dictionary<ZDOID, Report> receivedTargets =
            new Dictionary<ZDOID, Report>();
        /// <summary>
        /// Shared buffer for copying dictionary keys before loops that may remove entries. Each
        /// user clears it before and after, so it is not re-entrant.
        /// </summary>
        private static readonly List<ZDOID> scratch = new List<ZDOID>();
        private static readonly Dictionary<int, Character> prefabFactionActors =
            new Dictionary<int, Character>(PrefabFactionLimit);
        /// <summary>
        /// Ring of prefab hashes in insertion order for the CreatureActor cache. prefabFactionNext
        /// points at the oldest slot once the ring has filled.
        /// </summary>
        private static readonly int[] prefabFactionOrder = new int[PrefabFactionLimit];
        private static int prefabFactionNext;
        /// <summary>
        /// Scene that the faction caches were built for. CreatureActor resets the caches when
        /// ZNetScene.instance is a different object.
        /// </summary>
        private static ZNetScene factionScene;
        private static ConditionalWeakTable<ZNetView, FactionActor> liveFactionActors =
            new ConditionalWeakTable<ZNetView, FactionActor>();
        /// <summary>
        /// Compiled reader for BaseAI's private m_nview field, used to reach the mob's ZNetView and
        /// ZDO from an AI component.
        /// </summary>
        private static readonly Func<BaseAI, ZNetView> aiView =
            FieldReader.Create<BaseAI, ZNetView>(AccessTools.Field(typeof(BaseAI), "m_nview"));
        /// <summary>
        /// Session the static state belongs to. It is compared by reference with ZDOMan.instance
        /// and ZNet.instance to detect a new session, and EnsureWorld resets everything when either
        /// differs.
        /// </summary>
        private static ZDOMan world;
        private static ZNet network;
        /// <summary>
        /// Number of handoffs started in the current balance pass. TryPrefix, Request,
        /// ProcessDefaults and BalancePostfix stop starting new ones at 16, and BalancePrefix
        /// resets the count when a new pass begins.
        /// </summary>
        private static int passMoves;
        /// <summary>
        /// Balance pass counter, incremented in BalancePrefix when a new pass starts. Watches and
        /// leases stamped with the current value count as already handled in this pass.
        /// </summary>
        private static uint pass;
        /// <summary>
        /// Earliest Until time among forwarded entries. It lets PruneForwarded skip its scan until
        /// something can actually expire.
        /// </summary>
        private static double forwardExpiry;
        /// <summary>
        /// True only between BalancePrefix and BalancePostfix of a call that began a new pass.
        /// While it is set, TryPrefix runs MarkWatch on every mob OBBERIO passes to TryHandOff.
        /// </summary>
        private static bool collecting;

        /// <summary>
        /// Binds the config entries, installs the connection hook whenever the OBBERIO assembly is
        /// present, then, if the feature is enabled and allowed, validates and applies the
        /// ownership patches. Each transpiler is first run against the unpatched IL, so a build
        /// whose call sites differ throws before any ownership patch exists. Any exception in the
        /// patching block unpatches this Harmony id, nulls the bridge and leaves Enabled false.
        /// </summary>
        internal static void Install(
            ConfigFile config, Assembly assembly, Version version, bool allowInstall = true)
        {
            configured = config.Bind(
                "03 - AI Mob Ownership", "EnableAIOwnership", true,
                "Server only; restart required. Enable target-based Hostile Mob ownership. " +
                "Clients follow the server; their local value is ignored. Attacks block " +
                "transfers until attack end.");
            bossAlwaysServerOwned = config.Bind(
                "03 - AI Mob Ownership", "BossAlwaysServerOwned", true,
                "Server only; restart required. On a boss player-target change, use server " +
                "ownership if at least two living players are within BossPlayerRadius. " +
                "Otherwise bosses follow normal Hostile Mob target rules. Requires " +
                "EnableAIOwnership and Server-Side Simulation for server ownership. No " +
                "continuous radius checks; unchanged targets keep their last decision.");
            bossPlayerRadius = config.Bind(
                "03 - AI Mob Ownership", "BossPlayerRadius", 30f,
                new ConfigDescription(
                    "Server only; restart required. Player distance from the boss in metres for " +
                    "BossAlwaysServerOwned. Evaluated on player-target acquisition, change or " +
                    "loss, not movement.",
                    new AcceptableValueRange<float>(1f, 100f)));
            defaultMobs = config.Bind(
                "02 - Default Ownership and Overrides", "ServerOwnedMobsByDefault", false,
                "Server only; restart required. Give idle tamed animals a server default " +
                "outside player fields, even when the interactive default is off. Fixed mob " +
                "spawners also default to the server and stay outside the grid; ambient " +
                "spawning stays native. Hostile Mobs without a player target use guarded " +
                "server handoffs (requires EnableAIOwnership); player targets keep normal " +
                "target ownership. Friendly magic summons, bosses and active riding/following " +
                "stay excluded. Requires Server-Side Simulation; can increase server CPU usage.");
            // Read once here, so ServerDefaults and the choice of default-ownership hooks stay
            // fixed for the life of the process.
            serverDefaultsConfigured = defaultMobs.Value;
            maximumPing = config.Bind(
                "03 - AI Mob Ownership", "ServerFallbackPingMs", 200,
                new ConfigDescription(
                    "Server only; live console supported. Target ping limit in milliseconds " +
                    "for server fallback with Server-Side Simulation, or a lower-latency " +
                    "nearby player with NoServerSideSimulation=true. Requires another " +
                    "eligible FiresGhettoNetworking player within ServerFallbackRadius. " +
                    "0: target ping must exceed the best other candidate by 250 ms.",
                    new AcceptableValueRange<int>(0, 2000)));
            nearbyRadius = config.Bind(
                "03 - AI Mob Ownership", "ServerFallbackRadius", 6f,
                new ConfigDescription(
                    "Server only; live console supported. Distance in metres to another " +
                    "eligible FiresGhettoNetworking player for high-ping fallback. With " +
                    "Server-Side Simulation the server takes over; otherwise a lower-latency " +
                    "nearby player. The candidate must have the mob in its active area.",
                    new AcceptableValueRange<float>(1f, 100f)));
            StartupError = null;
            detectedVersion = version;
            // Provisional status; the connection-hook failure path or the install block below
            // overwrites it with the real outcome.
            InstallationStatus = assembly == null
                ? "OBBERIO absent"
                : "disabled in config";
            if (assembly != null)
            {
                try
                {
                    // The connection hook has its own Harmony id, so it survives a failed
                    // ownership install, still answers mode probes, and is removed separately in
                    // Stop.
                    sessionHarmony = new Harmony(
                        "botanic.toomanylags.fgnaddon.obberio.aimode");
                    sessionHarmony.Patch(
                        AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                        prefix: Hook("SessionConnection"));
                }
                catch (Exception error)
                {
                    // Undoes a partly applied connection patch before giving up; nothing else has
                    // been patched at this point.
                    if (sessionHarmony != null)
                    {
                        try { sessionHarmony.UnpatchSelf(); } catch {}
                    }
                    InstallationStatus = "mode endpoint failed: " +
                        error.GetBaseException().Message;
                    StartupError = InstallationStatus;
                    Plugin.Warn("Optional OBBERIO AI mode unavailable: " + error.Message);
                    return;
                }
            }

            // With the feature off only the connection hook is live. Active is then false, so the
            // server answers a mode probe of 1 with 3 and clients know to stay out.
            if (!configured.Value || assembly == null)
                return;
            // Another ownership policy was chosen by the caller, so the session hook stays but no
            // ownership patches go in.
            if (!allowInstall)
            {
                InstallationStatus = "inactive: another AI ownership policy is installed";
                return;
            }
            try
            {
                Obberio = new ObberioCombatBridge(assembly);
                ObberioBossPolicy.Configure(
                    bossAlwaysServerOwned.Value, bossPlayerRadius.Value);
                // Dry run of the transpilers against original IL. Each throws
                // NotSupportedException when its expected call sites are not found exactly, which
                // aborts the install inside this try before any ownership patch is applied.
                RewriteTarget(PatchProcessor.GetOriginalInstructions(
                    Obberio.TryHandOff));
                RewriteVeto(PatchProcessor.GetOriginalInstructions(
                    Obberio.Veto));
                ObberioMobHandoff.RewriteResult(PatchProcessor.GetOriginalInstructions(
                    Obberio.OnHandOff));
                MethodInfo releaseOwner = AccessTools.Method(
                    typeof(ZDOMan), "ReleaseNearbyZDOS");
                RewriteNativeOwner(PatchProcessor.GetOriginalInstructions(releaseOwner));

                harmony = new Harmony(
                    "botanic.toomanylags.fgnaddon.obberio.aiownership");
                // TryPrefix may skip TryHandOff and supply its result from Handle, TryPostfix
                // counts successful handoffs, and RewriteTarget replaces its s_lastHitBy lookup.
                harmony.Patch(
                    Obberio.TryHandOff,
                    prefix: Hook("TryPrefix"),
                    postfix: Hook("TryPostfix"),
                    transpiler: Hook("RewriteTarget"));
                // The veto gets its four call sites rewritten and a postfix that adds "friendly
                // creature", "attacking" and "AI target changed" refusals.
                harmony.Patch(
                    Obberio.Veto,
                    postfix: Hook("VetoPostfix"),
                    transpiler: Hook("RewriteVeto"));
                ObberioBossPolicy.Install(harmony, assembly);
                // The result hooks catch "attacking" rejections of pending transfers, so the
                // transfer can be retried once the owner says the attack has ended.
                harmony.Patch(
                    Obberio.OnResult,
                    prefix: Hook("ResultPrefix"),
                    postfix: Hook("ResultPostfix"));
                // On the receiving side, BeforeOnHandOff refuses a handoff while the mob's loaded
                // AI targets a non-player.
                harmony.Patch(
                    Obberio.OnHandOff,
                    prefix: Hook("BeforeOnHandOff"),
                    transpiler: new HarmonyMethod(AccessTools.Method(
                        typeof(ObberioMobHandoff), "RewriteResult")));
                harmony.Patch(
                    AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData"),
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(ObberioMobHandoff), "AfterReplication")));
                // Brackets each balance call: the prefix starts a new pass and enables marking,
                // the postfix refreshes watches, defaults and leases.
                harmony.Patch(
                    Obberio.Balance,
                    prefix: Hook("BalancePrefix"),
                    postfix: Hook("BalancePostfix"));
                // Both SetOwner writes in ReleaseNearbyZDOS are rerouted through NativeSetOwner,
                // so native ownership changes respect leases and in-flight transfers.
                harmony.Patch(releaseOwner, transpiler: Hook("RewriteNativeOwner"));
                ObberioTargetEvents.Install(
                    harmony, assembly, Watching, Observe,
                    error => Fail(error));
                ObberioAttackRetry.Install(
                    harmony, OnAttackEnded, error => Fail(error));
                ObberioTargetBoundary.Install(harmony);
                harmony.Patch(
                    AccessTools.Method(typeof(BaseAI), "Awake"),
                    postfix: Hook("AiAwakePostfix"));
                // The loaded/unloaded tracking for server-default ownership is patched in only
                // when the snapshot option is on.
                if (serverDefaultsConfigured)
                {
                    harmony.Patch(
                        AccessTools.Method(
                            typeof(ZNetScene), "AddInstance",
                            new[] { typeof(ZDO), typeof(ZNetView) }),
                        postfix: Hook("DefaultLoadedPostfix"));
                    harmony.Patch(
                        AccessTools.Method(typeof(ZNetView), "ResetZDO"),
                        prefix: Hook("DefaultUnloadedPrefix"));
                    harmony.Patch(
                        AccessTools.Method(typeof(ZNetView), "OnDestroy"),
                        prefix: Hook("DefaultUnloadedPrefix"));
                    harmony.Patch(
                        AccessTools.Method(typeof(ZNetScene), "Shutdown"),
                        prefix: Hook("ClearDefaultLoaded"));
                    harmony.Patch(
                        AccessTools.Method(typeof(ZNetScene), "OnDestroy"),
                        prefix: Hook("ClearDefaultLoaded"));
                }
                // Destroying a player reschedules target reports for locally owned watched mobs
                // that were targeting that player.
                harmony.Patch(
                    AccessTools.Method(typeof(Player), "OnDestroy"),
                    prefix: Hook("PlayerDestroyPrefix"));
                // Runs when the local player character id is set, to probe the server mode and
                // republish the capability on the new player ZDO.
                harmony.Patch(
                    AccessTools.Method(typeof(ZNet), "SetCharacterID"),
                    postfix: Hook("CapabilityPostfix"));
                // Damage arriving at the server for a mob it just gave away is relayed to the new
                // owner.
                harmony.Patch(
                    AccessTools.Method(typeof(Character), "RPC_Damage"),
                    prefix: Hook("DamagePrefix"));
                // ZNet shutdown clears all session state; scene shutdown and destruction clear
                // only the faction caches.
                harmony.Patch(
                    AccessTools.Method(typeof(ZNet), "Shutdown"),
                    prefix: Hook("Reset"));
                harmony.Patch(
                    AccessTools.Method(typeof(ZNetScene), "Shutdown"),
                    prefix: Hook("ResetFactions"));
                harmony.Patch(
                    AccessTools.Method(typeof(ZNetScene), "OnDestroy"),
                    prefix: Hook("ResetFactions"));
                // Reached only when every patch above succeeded.
                Enabled = true;
                InstallationStatus = "installed";
            }
            catch (Exception error)
            {
                // Partial patches are removed by id; the connection hook installed earlier under a
                // separate id stays.
                Enabled = false;
                if (harmony != null)
                {
                    try { harmony.UnpatchSelf(); }
                    catch {}
                }
                Obberio = null;
                InstallationStatus = "installation failed: " +
                    error.GetBaseException().Message;
                StartupError = InstallationStatus;
                Plugin.Warn("Optional OBBERIO AI ownership not installed: " +
                    error.Message);
            }
        }

        /// <summary>
        /// Looks up a private static method of this class by name and wraps it for Harmony; a
        /// misspelt name fails inside the install try.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(AccessTools.Method(typeof(ObberioCombatOwnership), name));
        }

        /// <summary>
        /// The server-side policy runs only while installed and while the bridge reports OBBERIO
        /// active. The server's mode reply is 7 when this is true and 3 otherwise.
        /// </summary>
        private static bool Active
        {
            get { return Enabled && Obberio != null && Obberio.Active(); }
        }

		/// <summary>
		/// Yields the console status lines: versions and install state, session mode, counts of
		/// tracked entries, then, if this still is the tracked session, the local capability and
		/// each peer's readiness, OBBERIO match and published protocol.
		/// </summary>
		internal static System.Collections.Generic.IEnumerable<string> DescribeStatus()
        {
			yield return "TooManyLags 2.0.0; OBBERIO " +
				(detectedVersion == null ? "absent" : detectedVersion.ToString());
			yield return "AI ownership: config=" + (configured == null
				? "unknown" : configured.Value.ToString()) + "; hooks=" +
				Enabled + "; " + InstallationStatus;
			bool dedicated = ZNet.instance && ZNet.instance.IsDedicated();
			yield return "Mode: " + (!ZNet.instance ? "no session" :
				dedicated ? "dedicated server" : "client/local game") +
				"; server balance=" + (dedicated ? Active.ToString() : "n/a") +
				"; server confirmed=" + serverConfirmed;
			// The counts below describe state from a previous session if the world or network
			// instances have changed since EnsureWorld last ran.
			bool current = world != null && ReferenceEquals(world, ZDOMan.instance) &&
				ReferenceEquals(network, ZNet.instance);
			yield return "Current session=" + current + "; watched=" + watching.Count +
				"; reports=" + receivedTargets.Count + "; server leases=" +
				managed.Count;
			// Per-peer lines are only meaningful for the session the state belongs to.
			if (!current || !ZNet.instance) yield break;
			if (!dedicated)
			{
				ZDO local = world.GetZDO(ZNet.instance.LocalPlayerCharacterID);
				yield return "Local peer=" + ZDOMan.GetSessionID() +
					"; player=" + ZNet.instance.LocalPlayerCharacterID +
					"; protocol=" + (local == null ? "missing player ZDO" :
						local.GetLong(capabilityHash, 0).ToString()) +
					" (required: " + Protocol + ")";
			}
			if (Obberio == null) yield break;
			foreach (ZNetPeer peer in ZNet.instance.GetPeers())
			{
				if (peer == null) continue;
				ZDO data = world.GetZDO(peer.m_characterID);
				yield return "Peer " + peer.m_uid + "; player=" +
					peer.m_characterID + ": ready=" + peer.IsReady() +
					"; OBBERIO matched=" + Obberio.Matched(peer) + "; protocol=" +
					(data == null ? "missing player ZDO" :
						data.GetLong(capabilityHash, 0).ToString());
			}
        }

        /// <summary>
        /// Builds one diagnostic line for a mob: owner, owner revision, the rule DiagnosticRule
        /// picks, the loaded AI's live player target, the reported target from ReadTarget and the
        /// last attacker. The live target is shown only when the AI's view holds this very ZDO
        /// object, and is marked authoritative only when the local view owns it.
        /// </summary>
        internal static string DescribeMob(ZDO data, BaseAI ai)
        {
            if (data == null || !data.IsValid())
                return "mob ZDO unavailable";
            ZDOID reported;
            string value;
            if (ReadTarget(data, out reported))
                value = reported.IsNone()
                    ? "none/non-player"
                    : reported.ToString();
            else
                value = "missing/stale";
            string loaded = "unavailable";
            // aiView may return a destroyed view, so the pattern keeps only a non-null ZNetView
            // object and the following Unity checks reject destroyed ones.
            ZNetView view = ai && aiView(ai) is ZNetView candidate
                ? candidate
                : null;
            if (ai && view && view.IsValid() &&
                ReferenceEquals(view.GetZDO(), data))
            {
                Character target = ai.GetTargetCreature();
                ZDOID current = target && target is Player && !target.IsDead()
                    ? target.GetZDOID()
                    : ZDOID.None;
                loaded = (current.IsNone() ? "none/non-player" : current.ToString()) +
                    (view.IsOwner() ? " (authoritative)" : " (replica; not authoritative)");
            }
            return "mob=" + data.m_uid +
                "; owner=" + data.GetOwner() +
                "; revision=" + data.OwnerRevision +
                "; rule=" + DiagnosticRule(data) +
                "; AI=" + loaded + "; report=" + value +
                DiagnosticLastHit(data.m_uid) +
                ObberioTargetBoundary.Describe(ai);
        }

        /// <summary>
        /// Explains which rule currently governs a mob. Checks run from global state (install,
        /// session, server mode) to per-mob state (friendly, tamed, ridden, held, possessed,
        /// leased, owner participation, watch, acknowledgement, report), and the first match wins.
        /// </summary>
        private static string DiagnosticRule(ZDO data)
        {
            if (!Enabled || Obberio == null)
                return "stock OBBERIO: " + InstallationStatus;
            if (!ReferenceEquals(world, ZDOMan.instance) ||
                !ReferenceEquals(network, ZNet.instance) || !ZNet.instance)
                return "stock OBBERIO: session not initialized";
            bool server = ZNet.instance.IsDedicated();
            if (server && !Active)
                return "stock OBBERIO: server balance inactive";
            if (!server && !serverConfirmed)
                return "stock OBBERIO: server mode unconfirmed";
            if (IsFriendlyCreature(data))
                return "outside AI policy: friendly player creature " +
                    "(ownership unchanged)";
            if (data.GetBool(ZDOVars.s_tamed))
                return "outside AI policy: tamed (ownership unchanged)";
            if (data.GetLong(ZDOVars.s_user) != 0)
                return "outside AI policy: controlled/ridden";
            // An OBBERIO hold is reported only when this policy is not overriding the mob;
            // overridden mobs skip Held through NativeHeld.
            if (Obberio.Held(data) && !ShouldOverride(data.m_uid))
                return "stock OBBERIO: external combat hold";
            if (Obberio.Possessed(data))
                return "outside AI policy: Valcast possessed";
            // A server-owned mob without a lease was taken by something other than this policy and
            // is left alone.
            if (server && data.GetOwner() == ZDOMan.GetSessionID() &&
                !managed.ContainsKey(data.m_uid))
                return "outside AI policy: server-owned";
            if (server && data.GetOwner() == ZDOMan.GetSessionID() &&
                ShouldOverride(data.m_uid)) return ServerDefaults
                ? "AI target / server default"
                : "AI target (temporary server lease)";
            // A client owner must be ready, OBBERIO-matched and publishing the current protocol,
            // otherwise OBBERIO's own rules apply.
            if (server && data.GetOwner() != ZDOMan.GetSessionID() &&
                !Participating(ZNet.instance.GetPeer(data.GetOwner())))
                return "stock OBBERIO: owner protocol/OBBERIO participation missing";
            // On a client only the mob's owner ever receives a watch, so other clients cannot
            // describe the rule.
            if (!server && data.GetOwner() != ZDOMan.GetSessionID())
                return "observer: only the current owner receives the server watch";
            if (!Watched(data))
                return ServerDefaults
                    ? "waiting for loaded-mob ownership watch"
                    : "stock OBBERIO: not marked by two-player scan; check SERVER row";
            Watch tracked = watching[data.m_uid];
            if (server && !tracked.Acknowledged)
                return "waiting for owner's initial target report";
            if (!ShouldOverride(data.m_uid))
                return "stock OBBERIO: no valid target report";
            return "AI target";
        }

        /// <summary>
        /// Reads OBBERIO's private s_lastHitBy dictionary by reflection and formats its entry's
        /// Peer and At fields as attacker and age in seconds. It returns "none" when the field or
        /// entry is missing and an empty string when the bridge is absent.
        /// </summary>
        private static string DiagnosticLastHit(ZDOID id)
        {
            if (Obberio == null)
                return "";
            FieldInfo field = AccessTools.Field(Obberio.TryHandOff.DeclaringType, "s_lastHitBy");
            IDictionary values = field == null
                ? null
                : field.GetValue(null) as IDictionary;
            if (values == null || !values.Contains(id))
                return "; last attacker=none";
            object value = values[id];
            Type type = value.GetType();
            long peer = (long)type.GetField("Peer").GetValue(value);
            double time = (double)type.GetField("At").GetValue(value);
            return "; last attacker=" + peer + "; age=" +
                (Time.realtimeSinceStartupAsDouble - time).ToString(
                    "F1", CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>
        /// Server-side counterpart of DescribeMob that adds OBBERIO's scan state by reflection
        /// (time to next pass, whether prefabs were scanned, whether this prefab and ZDO type are
        /// in its sets, whether the mob was visited), candidate counts near the mob, the owner's
        /// participation, the watch and report, and pending and cooldown times. Each reflected
        /// field that is missing prints "unknown" instead of throwing.
        /// </summary>
        internal static string DescribeServerMob(ZDOID id)
        {
            if (!ZNet.instance || !ZNet.instance.IsDedicated())
                return "SERVER: dedicated session unavailable";
            if (Obberio == null || !Enabled)
                return "SERVER: " + InstallationStatus;
            ZDO data = ZDOMan.instance == null
                ? null
                : ZDOMan.instance.GetZDO(id);
            if (data == null || !data.IsValid())
                return "SERVER mob=" + id + ": ZDO unavailable";
            string text = "SERVER " + DescribeMob(data, null) + "; scan pass=" + pass;
            Type bridge = Obberio.Balance.DeclaringType;
            FieldInfo scanned = AccessTools.Field(bridge, "s_prefabsScanned");
            FieldInfo prefabs = AccessTools.Field(bridge, "s_creaturePrefabs");
            FieldInfo mask = AccessTools.Field(bridge, "s_creatureTypeMask");
            FieldInfo visited = AccessTools.Field(bridge, "s_visited");
            HashSet<int> prefabSet = prefabs == null ? null : prefabs.GetValue(null) as HashSet<int>;
            HashSet<ZDOID> visitedSet = visited == null ? null : visited.GetValue(null) as HashSet<ZDOID>;
            // Negative values mean the next pass is already due.
            text += "; next scan=" + (Obberio.NextPass() - Time.realtimeSinceStartupAsDouble)
                .ToString("F1", CultureInfo.InvariantCulture) + "s; prefabs scanned=" +
                (scanned == null ? "unknown" : scanned.GetValue(null).ToString()) +
                "; prefab=" + (prefabSet == null ? "unknown" : prefabSet.Contains(data.GetPrefab()).ToString()) +
                "; type=" + (mask == null ? "unknown"
                    : (((int)mask.GetValue(null) & (1 << (int)data.Type)) != 0).ToString()) +
                "; visited=" + (visitedSet == null ? "unknown" : visitedSet.Contains(id).ToString());
            // Counts OBBERIO's candidate peers that have this mob in their active area, the same
            // test MarkWatch and TwoCandidates use.
            int eligible = 0;
            foreach (ZNetPeer peer in Obberio.Candidates)
                if (Candidate(peer, data.GetPosition()))
                    eligible++;
            text += "; OBBERIO candidates=" + Obberio.Candidates.Count + "; eligible near mob=" + eligible;
            ZNetPeer owner = ZNet.instance.GetPeer(data.GetOwner());
            ZDO ownerPlayer = ZDOMan.instance == null || owner == null
                ? null
                : ZDOMan.instance.GetZDO(owner.m_characterID);
            text += "; owner ready=" + (owner != null && owner.IsReady()) +
                "; owner matched=" + (owner != null && Obberio.Matched(owner)) +
                "; owner in area=" + Candidate(owner, data.GetPosition()) +
                "; owner protocol=" + (ownerPlayer == null
                    ? "missing player ZDO"
                    : ownerPlayer.GetLong(capabilityHash, 0).ToString()) +
                "; player ZDO owner=" + (ownerPlayer == null
                    ? "missing"
                    : ownerPlayer.GetOwner().ToString());
            Watch tracked;
            if (watching.TryGetValue(id, out tracked))
                text += "; watch owner=" + tracked.Owner +
                    "; watch revision=" + tracked.Revision +
                    "; acknowledged=" + tracked.Acknowledged;
            else
                text += "; server watch=missing";
            long reportedPeer;
            // Cooldown shows the seconds remaining, clamped to 0 once past.
            text += "; reported target peer=" + (TryTargetPeer(id, out reportedPeer)
                    ? reportedPeer == 0 ? "none/non-player" : reportedPeer.ToString()
                    : "missing/stale") +
                "; transfer pending=" + Obberio.Pending(id, Time.realtimeSinceStartupAsDouble) +
                "; cooldown=" + (Obberio.Cooldowns.TryGetValue(id, out double until)
                    ? Math.Max(0, until - Time.realtimeSinceStartupAsDouble)
                    : 0).ToString("F1", CultureInfo.InvariantCulture) + "s";
            return text;
        }
        /// <summary>
        /// Binds the static state to the current ZDOMan/ZNet pair. On any change it runs Reset
        /// first, so nothing from a previous session leaks, then registers the five custom ZDO keys
        /// as session hashes. Most entry points call it before reading or writing tracked state.
        /// </summary>
        private static void EnsureWorld()
        {
            if (ReferenceEquals(world, ZDOMan.instance) &&
                ReferenceEquals(network, ZNet.instance))
                return;
            Reset();
            world = ZDOMan.instance;
            network = ZNet.instance;
            if (world == null)
                return;
            // Both halves of the target key pair are registered, because a ZDOID value is stored
            // under two keys.
            ZDOExtraData.AddSessionHash(targetHash.Key);
            ZDOExtraData.AddSessionHash(targetHash.Value);
            ZDOExtraData.AddSessionHash(sourceHash);
            ZDOExtraData.AddSessionHash(revisionHash);
            ZDOExtraData.AddSessionHash(capabilityHash);
        }

        /// <summary>
        /// Drops every piece of per-session state here and in the companion handoff, boundary, boss
        /// and status classes, and forgets the bound session, so the next EnsureWorld starts clean.
        /// </summary>
        private static void Reset()
        {
            defaultLoaded.Clear();
            ResetFactions();
            managed.Clear();
            forwarded.Clear();
            watching.Clear();
            receivedTargets.Clear();
            scratch.Clear();
            // The weak tables are replaced rather than emptied, which drops every entry at once.
            reports = new ConditionalWeakTable<BaseAI, Report>();
            completedAi = new ConditionalWeakTable<BaseAI, AiPass>();
            ObberioTargetEvents.Reset();
            ObberioAttackRetry.Reset();
            collecting = false;
            ObberioMobHandoff.Reset();
            ObberioTargetBoundary.Reset();
            MobSourceHandoff.Reset();
            ObberioBossPolicy.Reset();
            ObberioCombatStatus.Reset();
            serverConfirmed = false;
            localCapability = null;
            world = null;
            network = null;
            passMoves = 0;
            forwardExpiry = 0;
        }

        /// <summary>
        /// Shuts the feature down in order: Enabled false first so hooks stop acting, clients told
        /// mode 3, the local capability revoked and server leases released while the session is
        /// still known, all state reset, and finally both Harmony ids unpatched. Cleanup errors are
        /// logged, and the reset in finally still runs.
        /// </summary>
        internal static void Stop()
        {
            MobSourceHandoff.Stop();
            bool wasInstalled = Enabled;
            Enabled = false;
            if (wasInstalled) InstallationStatus = "stopped";
            if (wasInstalled)
                NotifyServerOff();
            try
            {
                RevokeCapability();
                ReleaseManaged();
            }
            catch (Exception error) { Plugin.Warn("Optional OBBERIO AI cleanup: " + error.Message); }
            finally { Enabled = false; Reset(); }
            if (harmony != null)
            {
                try { harmony.UnpatchSelf(); }
                catch (Exception error) { Plugin.Warn(error.Message); }
            }
            harmony = null;
            Obberio = null;
            if (sessionHarmony != null)
            {
                try { sessionHarmony.UnpatchSelf(); }
                catch (Exception error) { Plugin.Warn(error.Message); }
            }
            sessionHarmony = null;
        }

        /// <summary>
        /// Runtime failure handler used by every hook's catch. It disables the feature, tells
        /// clients the server is off, revokes the capability and releases leases, then clears
        /// tracked maps. Unlike Stop it leaves the patches installed, and they become inert because
        /// they test Enabled.
        /// </summary>
        private static void Fail(Exception error)
        {
            bool wasInstalled = Enabled;
            Enabled = false;
            InstallationStatus = "runtime failure: " +
                error.GetBaseException().Message;
            if (wasInstalled)
                NotifyServerOff();
            try
            {
                RevokeCapability();
                // Set again because RevokeCapability and ReleaseManaged run code that reads
                // Enabled.
                Enabled = false;
                ReleaseManaged();
            }
            catch (Exception cleanup)
            {
                Plugin.Warn("Optional OBBERIO AI cleanup: " + cleanup.Message);
            }
            finally
            {
                Enabled = false;
                // Unlike Reset, this keeps the bound world and network and the weak per-AI tables;
                // serverConfirmed has already been cleared by RevokeCapability.
                defaultLoaded.Clear();
                managed.Clear();
                forwarded.Clear();
                watching.Clear();
                receivedTargets.Clear();
                ObberioTargetEvents.Reset();
                ObberioAttackRetry.Reset();
                ObberioMobHandoff.Reset();
                ObberioTargetBoundary.Reset();
                ResetFactions();
                forwardExpiry = 0;
            }
            Plugin.Warn("Optional OBBERIO AI ownership disabled: " + error.Message);
        }

        /// <summary>
        /// Server only: sends mode 3 to each ready peer with an RPC channel. Errors per peer are
        /// logged and the loop continues, so one broken peer does not stop the others from being
        /// told.
        /// </summary>
        private static void NotifyServerOff()
        {
            try
            {
                if (!ZNet.instance || !ZNet.instance.IsDedicated())
                    return;
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer == null || !peer.IsReady() ||
                        peer.m_rpc == null)
                        continue;
                    try
                    {
                        // A client's mode handler treats any accepted value other than 7 as off
                        // and revokes its capability and watches.
                        peer.m_rpc.Invoke("TooManyLags_AI_Mode", 3);
                    }
                    catch (Exception error)
                    {
                        Plugin.Warn(error.Message);
                    }
                }
            }
            catch (Exception error)
            {
                Plugin.Warn(error.Message);
            }
        }

        /// <summary>
        /// On the server, returns every still-valid, server-owned leased mob to no owner and clears
        /// OBBERIO's owned mark for it, skipping possessed and friendly ones. The lease table is
        /// emptied in every case, including on clients.
        /// </summary>
        private static void ReleaseManaged()
        {
            if (ZNet.instance && ZNet.instance.IsDedicated() &&
                ReferenceEquals(world, ZDOMan.instance))
                foreach (Lease lease in managed.Values)
                    if (lease.Data.IsValid() &&
                        lease.Data.GetOwner() == ZDOMan.GetSessionID() &&
                        (Obberio == null || !Obberio.Possessed(lease.Data)) &&
                        !IsFriendlyCreature(lease.Data))
                    {
                        // Owner 0 leaves the mob unowned for the game's own ownership logic to
                        // reassign.
                        lease.Data.SetOwner(0);
                        if (Obberio != null) Obberio.ClearOwned(lease.Data.m_uid);
                    }
            managed.Clear();
        }

        /// <summary>
        /// Client entry for a server connection made earlier: registers this class's RPC handlers
        /// on the server peer, runs the flight probe, and, when the feature is on, probes the
        /// source-handoff and boundary channels and asks the server's mode with value 1.
        /// </summary>
        internal static void ConnectCurrentServer()
        {
            ZNetPeer server = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
            if (server == null || !server.IsReady() || server.m_rpc == null)
                return;
            SessionConnection(server);
            if (FlightProbe != null) FlightProbe(server);
            if (Enabled)
            {
                MobSourceHandoff.Probe(server);
                server.m_rpc.Invoke("TooManyLags_AI_Mode", 1);
                ObberioTargetBoundary.Probe(server);
            }
        }

        /// <summary>
        /// Harmony prefix on ZNet.OnNewConnection, with __0 the new peer. It connects the companion
        /// classes and registers the four AI RPCs on that peer; each handler sends exceptions to
        /// Fail. The same handlers serve both roles, and each checks whether it runs on the server
        /// or a client.
        /// </summary>
        private static void SessionConnection(ZNetPeer __0)
        {
            if (__0 == null || __0.m_rpc == null)
                return;
            ZNetPeer peer = __0;
            ObberioCombatStatus.Connect(peer);
            ObberioMobHandoff.Connect(peer);
            ObberioTargetBoundary.Connect(peer);
            MobSourceHandoff.Connect(peer);
            if (FlightConnect != null) FlightConnect(peer);
            // Mode protocol: 1 is a query, which the server answers with 7 when Active and 3
            // otherwise; a client accepts only values 2 to 7 and only from its own server peer,
            // and treats 7 as on and everything else as off.
            peer.m_rpc.Register<int>("TooManyLags_AI_Mode",
                (_, mode) =>
                {
                    try
                    {
                        if (!ZNet.instance)
                            return;
                        // Flight handling, then the target boundary, get first claim on each value
                        // and consume it by returning true.
                        if (FlightMode != null && FlightMode(peer, mode))
                            return;
                        if (ObberioTargetBoundary.Mode(peer, mode, Active))
                            return;
                        if (ZNet.instance.IsDedicated())
                        {
                            // Only a query of 1 gets a reply; other values reaching a server are
                            // dropped.
                            if (mode == 1)
                                peer.m_rpc.Invoke(
                                    "TooManyLags_AI_Mode",
                                    Active ? 7 : 3);
                            return;
                        }
                        // Rejects replies from any peer that is not this client's current server,
                        // and values outside 2 to 7.
                        if (!peer.m_server ||
                            !ReferenceEquals(
                                ZNet.instance.GetServerPeer(), peer) ||
                            mode < 2 || mode > 7)
                            return;
                        // Binds to the current session before changing confirmation state, so a
                        // session change resets first instead of after.
                        EnsureWorld();
                        // Confirmation publishes protocol 5 into the local player ZDO and probes
                        // source handoff; any other value revokes it and clears client watches.
                        serverConfirmed = mode == 7;
                        if (!serverConfirmed)
                            RevokeCapability();
                        else
                        {
                            PublishCapability(
                                ZNet.instance.LocalPlayerCharacterID);
                            MobSourceHandoff.Probe(peer);
                        }
                    }
                    catch (Exception error) { Fail(error); }
                });
            // Server to owner: start watching a mob under the given owner and revision, or stop
            // when owner is 0.
            peer.m_rpc.Register<ZDOID, long, long>(
                "TooManyLags_AI_Watch",
                (_, id, owner, revision) =>
                {
                    try
                    {
                        ReceiveWatch(peer, id, owner, revision);
                    }
                    catch (Exception error) { Fail(error); }
                });
            // Owner to server: the mob's current player target (ZDOID.None for none) under the
            // given owner revision.
            peer.m_rpc.Register<ZDOID, ZDOID, long>(
                "TooManyLags_AI_Target",
                (_, id, target, revision) =>
                {
                    try
                    {
                        ReceiveTarget(peer, id, target, revision);
                    }
                    catch (Exception error) { Fail(error); }
                });
            // Owner to server: an attack that blocked a transfer has ended, so a rejected transfer
            // may be retried.
            peer.m_rpc.Register<ZDOID, long>(
                "TooManyLags_AI_AttackReady",
                (_, id, revision) =>
                {
                    try
                    {
                        ReceiveAttackReady(peer, id, revision);
                    }
                    catch (Exception error) { Fail(error); }
                });
        }

        /// <summary>
        /// Postfix on ZNet.SetCharacterID, with __0 the new player id. On a client it re-queries
        /// the server mode and probes the boundary and flight channels, then, if the server already
        /// confirmed, republishes the capability on the new player ZDO. A none id or a missing
        /// ZDOMan skips it.
        /// </summary>
        private static void CapabilityPostfix(ZDOID __0)
        {
            if (!Enabled || ZDOMan.instance == null || __0.IsNone())
                return;
            try
            {
                EnsureWorld();
                if (ZNet.instance.IsDedicated())
                    return;
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server != null && server.IsReady())
                {
                    server.m_rpc.Invoke("TooManyLags_AI_Mode", 1);
                    ObberioTargetBoundary.Probe(server);
                    if (FlightProbe != null) FlightProbe(server);
                }
                if (serverConfirmed)
                    PublishCapability(__0);
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Writes Protocol into the local player ZDO under capabilityHash. It does so only while
        /// enabled and confirmed, and only for a valid ZDO this session owns, because other peers
        /// read the value as the owner's published capability.
        /// </summary>
        private static void PublishCapability(ZDOID id)
        {
            if (!Enabled || !serverConfirmed || world == null)
                return;
            ZDO player = world.GetZDO(id);
            if (player != null && player.IsValid() &&
                player.GetOwner() == ZDOMan.GetSessionID())
            {
                player.Set(capabilityHash, Protocol);
                localCapability = player;
            }
        }

        /// <summary>
        /// Clears the published capability (writing 0 only to a ZDO still owned here in the same
        /// session) and the confirmation. On a client it also drops watches, received targets and
        /// the event, retry and boundary state, since a client without confirmation must not act on
        /// old watches.
        /// </summary>
        private static void RevokeCapability()
        {
            if (localCapability != null && localCapability.IsValid() &&
                ReferenceEquals(world, ZDOMan.instance) &&
                localCapability.GetOwner() == ZDOMan.GetSessionID())
                localCapability.Set(capabilityHash, 0L);
            localCapability = null;
            serverConfirmed = false;
            if (ZNet.instance && !ZNet.instance.IsDedicated())
            {
                watching.Clear();
                receivedTargets.Clear();
                ObberioTargetEvents.Reset();
                ObberioAttackRetry.Reset();
                ObberioTargetBoundary.Reset();
            }
        }

        /// <summary>
        /// Decides whether this policy, not OBBERIO's own rules, governs a mob. On the server, a
        /// valid lease on a server-owned mob is enough; otherwise the owner must participate and
        /// the watch must be current and acknowledged. On a client, the server must have confirmed,
        /// the watch must be current and a target report under the current ownership must exist.
        /// Possessed or friendly mobs never qualify.
        /// </summary>
        internal static bool ShouldOverride(ZDOID mob)
        {
            if (!Enabled || Obberio == null || ZDOMan.instance == null || !ZNet.instance)
                return false;
            ZDO data = ZDOMan.instance.GetZDO(mob);
            if (data == null || !data.IsValid() || Obberio.Possessed(data) ||
                IsFriendlyCreature(data))
                return false;
            Lease lease;
            // The lease must still refer to this exact ZDO object; a lease left over from a
            // replaced ZDO with the same id does not count.
            if (ZNet.instance.IsDedicated() &&
                data.GetOwner() == ZDOMan.GetSessionID() &&
                managed.TryGetValue(mob, out lease) &&
                ReferenceEquals(lease.Data, data))
                return true;
            ZNetPeer ownerPeer = ZNet.instance.GetPeer(data.GetOwner());
            // Clients read the report from the replicated ZDO fields, so a report made by a
            // previous owner or revision fails here.
            if (!ZNet.instance.IsDedicated())
                return serverConfirmed && Watched(data) &&
                    ReadTarget(data, out ZDOID _);
            return Participating(ownerPeer) && Watched(data) &&
                watching.TryGetValue(mob, out Watch acknowledgement) &&
                acknowledgement.Acknowledged;
        }

        /// <summary>
        /// A peer participates only when it is ready, OBBERIO-matched, has a player character, owns
        /// that player ZDO itself and has published exactly Protocol. Requiring self-ownership of
        /// the player ZDO ties the published value to that peer.
        /// </summary>
        private static bool Participating(ZNetPeer peer)
        {
            if (peer == null || !peer.IsReady() || !Obberio.Matched(peer) ||
                peer.m_characterID.IsNone())
                return false;
            ZDO player = world.GetZDO(peer.m_characterID);
            return player != null && player.IsValid() &&
                player.GetOwner() == peer.m_uid &&
                player.GetLong(capabilityHash, 0L) == Protocol;
        }

        /// <summary>
        /// Server check used by the source-handoff path: the session is current, the ZDO is the one
        /// in the world under that id, the mob is eligible, the claimed source participates, the
        /// request arrived on that peer's own RPC and the mob lies in its active area.
        /// </summary>
        internal static bool HandoffSource(
            ZDO data, long source, ZRpc rpc)
        {
            if (!Active || !ZNet.instance.IsDedicated() ||
                !ReferenceEquals(world, ZDOMan.instance) ||
                !ReferenceEquals(network, ZNet.instance) ||
                data == null ||
                !ReferenceEquals(world.GetZDO(data.m_uid), data) ||
                !Eligible(data))
                return false;
            ZNetPeer ownerPeer = network.GetPeer(source);
            return Participating(ownerPeer) &&
                ReferenceEquals(ownerPeer.m_rpc, rpc) &&
                Candidate(ownerPeer, data.GetPosition());
        }

        /// <summary>
        /// Client check that a peer is this client's current, ready server and that the server has
        /// confirmed the mode.
        /// </summary>
        internal static bool HandoffServer(ZNetPeer peer)
        {
            return Enabled && serverConfirmed && ZNet.instance &&
                !ZNet.instance.IsDedicated() &&
                ReferenceEquals(world, ZDOMan.instance) &&
                ReferenceEquals(network, ZNet.instance) &&
                peer != null && peer.IsReady() && peer.m_server &&
                ReferenceEquals(peer, network.GetServerPeer());
        }

        /// <summary>
        /// Runs Observe on the mob's loaded AI when it is being watched, and returns Enabled
        /// afterwards because Observe can call Fail.
        /// </summary>
        internal static bool HandoffObserve(ZDO data)
        {
            ZNetView view = ZNetScene.instance
                ? ZNetScene.instance.FindInstance(data)
                : null;
            BaseAI ai = view ? view.GetComponent<BaseAI>() : null;
            if (!Watching(ai)) return false;
            Observe(ai);
            return Enabled;
        }

        /// <summary>
        /// Prefix on OBBERIO's OnHandOff on the receiving side. It lets the original run unless the
        /// mob's loaded AI targets something other than a living player; in that case it replies
        /// with a failed result, reason "non-player target", and skips the original.
        /// </summary>
        private static bool BeforeOnHandOff(
            ZRpc rpc, ZDOID id, long newOwner)
        {
            if (!Enabled || Obberio == null || rpc == null || id.IsNone() ||
                ZDOMan.instance == null)
                return true;
            ZDO data = ZDOMan.instance.GetZDO(id);
            if (data == null || !data.IsValid() || TargetAllowsOwnership(data))
                return true;
            ObberioMobHandoff.SendResult(
                rpc, "OBBERIO_HandOffResult", id, false, "non-player target");
            return false;
        }

        /// <summary>
        /// True when the loaded AI has no target, or a living Player target. A mob that is not
        /// loaded here also returns true, since no target can be read.
        /// </summary>
        internal static bool TargetAllowsOwnership(ZDO data)
        {
            Character creature = LoadedCharacter(data);
            BaseAI ai = creature
                ? creature.GetComponent<BaseAI>()
                : null;
            Character target = ai
                ? ai.GetTargetCreature()
                : null;
            return !target || target is Player && !target.IsDead();
        }

        /// <summary>
        /// Retries a transfer decision from the stored target report, for callers outside this
        /// class.
        /// </summary>
        internal static void HandoffRetry(ZDO data)
        {
            ZDOID target;
            if (Active && Eligible(data) && ReadTarget(data, out target))
                ProcessTargetEvent(data, target);
        }

        /// <summary>
        /// Refreshes a mob's watch after an ownership change reported from outside this class.
        /// </summary>
        internal static void HandoffChanged(ZDO data)
        {
            if (Active && Eligible(data))
                MarkWatch(data);
        }

        internal static void HandoffFailure(Exception error)
        {
            Fail(error);
        }

        /// <summary>
        /// When a server-default mob's AI wakes while its Initial lease still matches (same ZDO,
        /// server owner, unchanged revision), the lease is made permanent and a watch is recorded
        /// with the current pass. Either way, a watched AI gets a target report scheduled.
        /// </summary>
        private static void AiAwakePostfix(BaseAI __instance)
        {
            if (ServerDefaults && managed.Count != 0)
            {
                ZNetView view = aiView(__instance);
                Lease lease;
                ZDO loaded = view && view.IsValid() ? view.GetZDO() : null;
                if (loaded != null &&
                    managed.TryGetValue(loaded.m_uid, out lease) &&
                    lease.Initial && ReferenceEquals(lease.Data, loaded) &&
                    loaded.GetOwner() == ZDOMan.GetSessionID() &&
                    loaded.OwnerRevision == lease.SourceRevision)
                {
                    // Converting here lets the lease start target tracking immediately instead of
                    // waiting for BalancePostfix to find the mob loaded.
                    lease.Initial = false;
                    watching[loaded.m_uid] = new Watch
                    {
                        Data = loaded,
                        Owner = loaded.GetOwner(),
                        Revision = loaded.OwnerRevision,
                        Pass = pass
                    };
                }
            }
            if (Watching(__instance))
                ObberioTargetEvents.Schedule(__instance);
        }

        /// <summary>
        /// Prefix on Player.OnDestroy. For each watch this session owns whose loaded AI is
        /// currently targeting the player being destroyed, it schedules a new report so the server
        /// learns the target is gone.
        /// </summary>
        private static void PlayerDestroyPrefix(Player __instance)
        {
            if (!Enabled || watching.Count == 0 ||
                ReferenceEquals(__instance, null) ||
                !ZNetScene.instance ||
                !ReferenceEquals(world, ZDOMan.instance) ||
                !ReferenceEquals(network, ZNet.instance))
                return;
            try
            {
                long session = ZDOMan.GetSessionID();
                foreach (Watch owned in watching.Values)
                {
                    if (owned.Owner != session)
                        continue;
                    ZNetView view = owned.Data == null
                        ? null
                        : ZNetScene.instance.FindInstance(owned.Data);
                    BaseAI ai = view
                        ? view.GetComponent<BaseAI>()
                        : null;
                    if (Watching(ai) &&
                        ReferenceEquals(ai.GetTargetCreature(),
                            __instance))
                        ObberioTargetEvents.Schedule(ai);
                }
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// A watch counts only while its owner and revision equal the live ZDO's. owned.Data may be
        /// null for a watch a client received before finding the ZDO, and Observe fills it in.
        /// </summary>
        private static bool Watched(ZDO data)
        {
            Watch owned;
            return data != null && watching.TryGetValue(data.m_uid, out owned) &&
                (owned.Data == null || ReferenceEquals(owned.Data, data)) &&
                owned.Owner == data.GetOwner() &&
                owned.Revision == data.OwnerRevision;
        }

        /// <summary>
        /// True when this peer should report the AI's target: the feature is on, the server has
        /// confirmed (on clients), this peer owns the view, the session is current, the ZDO's watch
        /// is current and the creature is not friendly.
        /// </summary>
        internal static bool Watching(BaseAI ai)
        {
            if (!Enabled || !ai || !ai.isActiveAndEnabled ||
                !ZNet.instance || ZDOMan.instance == null ||
                (!ZNet.instance.IsDedicated() && !serverConfirmed))
                return false;
            ZNetView view = aiView(ai);
            return view && view.IsValid() && view.IsOwner() &&
                ReferenceEquals(world, ZDOMan.instance) &&
                ReferenceEquals(network, ZNet.instance) &&
                Watched(view.GetZDO()) &&
                !IsFriendlyCreature(view.GetZDO());
        }

        /// <summary>
        /// Reports an owned, watched AI's current player target. It writes target, owner and
        /// revision into the ZDO, then either applies the report directly on the server or sends it
        /// to the server. Unchanged reports under the same ownership are skipped, and tamed or
        /// ridden mobs are never reported.
        /// </summary>
        internal static void Observe(BaseAI ai)
        {
            if (!Watching(ai))
                return;
            try
            {
                if (!ZNet.instance || (!ZNet.instance.IsDedicated() && !serverConfirmed))
                    return;
                ZNetView view = aiView(ai);
                if (!view || !view.IsValid() || !view.IsOwner())
                    return;
                ZDO data = view.GetZDO();
                if (data.GetBool(ZDOVars.s_tamed) ||
                    data.GetLong(ZDOVars.s_user) != 0)
                    return;
                EnsureWorld();
                Watch owned = watching[data.m_uid];
                if (owned.Data == null)
                    owned.Data = data;
                Character target = ai.GetTargetCreature();
                ZDOID id = target && target is Player && !target.IsDead()
                    ? target.GetZDOID()
                    : ZDOID.None;
                // A MonsterAI without a player target reports "none" only after CompletedAi marked
                // a pass under the current ownership or a report already exists for it. Otherwise
                // nothing is sent, so the server sees no empty report before the AI has had a
                // pass.
                AiPass pass;
                if (id.IsNone() && ai is MonsterAI &&
                    (!completedAi.TryGetValue(ai, out pass) ||
                        !ReferenceEquals(pass.Data, data) ||
                        pass.Owner != data.GetOwner() ||
                        pass.Revision != data.OwnerRevision) &&
                    (!reports.TryGetValue(ai, out Report missedTarget) ||
                        !ReferenceEquals(missedTarget.Data, data) ||
                        missedTarget.Owner != data.GetOwner() ||
                        missedTarget.Revision != data.OwnerRevision))
                    return;
                // Duplicate check: same ZDO object, owner, revision and target as the last report
                // means nothing new to tell.
                Report report = reports.GetOrCreateValue(ai);
                long owner = data.GetOwner();
                if (ReferenceEquals(report.Data, data) &&
                    report.Owner == owner &&
                    report.Revision == data.OwnerRevision &&
                    report.Target == id)
                    return;
                // Owner and owner revision are written next to the target, so a report survives
                // replication but ReadTarget ignores it once ownership changes.
                data.Set(targetHash, id);
                data.Set(sourceHash, owner);
                data.Set(revisionHash, (long)data.OwnerRevision);
                report.Data = data;
                report.Owner = owner;
                report.Revision = data.OwnerRevision;
                report.Target = id;
                // The server is the owner here, so it acknowledges the watch, stores the report
                // and runs the transfer decision itself.
                if (ZNet.instance.IsDedicated())
                {
                    owned.Acknowledged = true;
                    receivedTargets[data.m_uid] = report;
                    ProcessTargetEvent(data, id);
                    ObberioTargetBoundary.ServerObserved(ai);
                }
                else
                {
                    // A client first tries a source-side handoff commit, then the boundary
                    // channel, and falls back to the plain target RPC only when neither took the
                    // report.
                    ZNetPeer server = ZNet.instance.GetServerPeer();
                    if (server != null && server.IsReady() &&
                        MobSourceHandoff.TryCommit(
                            ai, data, id, server)) return;
                    if (server != null && server.IsReady() &&
                        !ObberioTargetBoundary.Send(ai, data, id, server))
                        server.m_rpc.Invoke("TooManyLags_AI_Target",
                            data.m_uid, id, (long)data.OwnerRevision);
                }
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Called when an AI finishes a pass. The first call under each ownership (ZDO, owner,
        /// revision) schedules a target report; later calls under the same ownership do nothing.
        /// </summary>
        internal static void CompletedAi(BaseAI ai)
        {
            if (!Watching(ai))
                return;
            ZNetView view = aiView(ai);
            ZDO data = view.GetZDO();
            AiPass pass = completedAi.GetOrCreateValue(ai);
            if (ReferenceEquals(pass.Data, data) &&
                pass.Owner == data.GetOwner() &&
                pass.Revision == data.OwnerRevision)
                return;
            pass.Data = data;
            pass.Owner = data.GetOwner();
            pass.Revision = data.OwnerRevision;
            ObberioTargetEvents.Schedule(ai);
        }

        /// <summary>
        /// Returns the reported target for a mob under its current ownership. The server first uses
        /// a stored report matching ZDO, owner and revision. Otherwise the replicated fields are
        /// used, but only if the recorded source equals the live owner and the recorded revision
        /// equals the live revision. A false result means no valid report; a true result with None
        /// means no player target.
        /// </summary>
        internal static bool ReadTarget(ZDO data, out ZDOID target)
        {
            target = ZDOID.None;
            Report report;
            if (data != null && data.IsValid() && ZNet.instance && ZNet.instance.IsDedicated() && ReferenceEquals(world, ZDOMan.instance) &&
                receivedTargets.TryGetValue(data.m_uid, out report) &&
                ReferenceEquals(report.Data, data) &&
                report.Owner == data.GetOwner() &&
                report.Revision == data.OwnerRevision)
            {
                target = report.Target;
                return true;
            }
            // Revision defaults to -1 when the key is absent, so a missing value never matches
            // revision 0. Unowned mobs (owner 0) never match either.
            if (data == null || !data.IsValid() ||
                data.GetOwner() == 0 ||
                data.GetLong(sourceHash) != data.GetOwner() ||
                data.GetLong(revisionHash, -1L) != data.OwnerRevision)
                return false;
            target = data.GetZDOID(targetHash);
            return true;
        }

        /// <summary>
        /// Maps a mob's reported target to the peer whose character it is. None gives peer 0 and
        /// true. A player target with no ready peer owning that character id gives false, since the
        /// target cannot be placed.
        /// </summary>
        internal static bool TryTargetPeer(ZDOID mob, out long peer)
        {
            peer = 0;
            ZDOID id;
            if (ZDOMan.instance == null ||
                !ReadTarget(ZDOMan.instance.GetZDO(mob), out id))
                return false;
            if (id.IsNone())
                return true;
            foreach (ZNetPeer player in ZNet.instance.GetPeers())
            {
                if (player == null || !player.IsReady() || player.m_characterID != id)
                    continue;
                peer = player.m_uid;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Client handler for a server watch. It is accepted only when enabled and confirmed, from
        /// the current server, for a real id and a revision in 0 to 65535. Owner 0 removes the
        /// watch; a watch for another owner is ignored; friendly creatures are dropped. Otherwise
        /// it records the watch and queues an immediate report.
        /// </summary>
        private static void ReceiveWatch(ZNetPeer peer, ZDOID id, long owner, long revision)
        {
            if (!Enabled || !ZNet.instance || ZNet.instance.IsDedicated() ||
                !serverConfirmed || !peer.m_server ||
                !ReferenceEquals(ZNet.instance.GetServerPeer(), peer) ||
                id.IsNone() ||
                revision < 0 || revision > ushort.MaxValue)
                return;
            EnsureWorld();
            // Owner 0 is the server's stop signal sent by RemoveWatch.
            if (owner == 0)
            {
                watching.Remove(id);
                receivedTargets.Remove(id);
                return;
            }
            // Only the named owner keeps a watch; other peers ignore the message.
            if (owner != ZDOMan.GetSessionID())
                return;
            ZDO data = world.GetZDO(id);
            if (IsFriendlyCreature(data))
            {
                watching.Remove(id);
                receivedTargets.Remove(id);
                return;
            }
            watching[id] = new Watch
            {
                Data = data,
                Owner = owner,
                Revision = (uint)revision
            };
            QueueBootstrap(data);
        }

        /// <summary>
        /// Plain target RPCs carry token 0, which disables the token ordering in the core.
        /// </summary>
        private static void ReceiveTarget(ZNetPeer peer, ZDOID id, ZDOID target, long revision)
        {
            ReceiveTargetCore(peer, id, target, revision, 0L);
        }

        /// <summary>
        /// Entry for target reports from the boundary channel. Only positive tokens are accepted,
        /// and the core drops a token not newer than the one stored for the same report.
        /// </summary>
        internal static bool BoundaryTarget(
            ZNetPeer peer, ZDOID id, ZDOID target, long revision,
            long token)
        {
            return token > 0L && ReceiveTargetCore(
                peer, id, target, revision, token);
        }

        /// <summary>
        /// Server handler for a target report. The sender must participate, be the registered peer
        /// for its uid and currently own the mob at exactly the given revision, and the mob must be
        /// eligible and watched. A valid report acknowledges the watch, and a changed target is
        /// stored and passed to ProcessTargetEvent. It returns whether the report was accepted.
        /// </summary>
        private static bool ReceiveTargetCore(
            ZNetPeer peer, ZDOID id, ZDOID target, long revision,
            long boundaryToken)
        {
            if (!Active || !ZNet.instance.IsDedicated() || world == null ||
                !ReferenceEquals(world, ZDOMan.instance) ||
                !ReferenceEquals(network, ZNet.instance) ||
                revision < 0 || revision > ushort.MaxValue ||
                !Participating(peer) ||
                !ReferenceEquals(network.GetPeer(peer.m_uid), peer))
                return false;
            ZDO data = world.GetZDO(id);
            Watch owned;
            if (!Eligible(data) || data.GetOwner() != peer.m_uid ||
                data.OwnerRevision != revision || !Watched(data) ||
                !watching.TryGetValue(id, out owned))
                return false;
            Report current;
            bool sameReport = receivedTargets.TryGetValue(id, out current) &&
                ReferenceEquals(current.Data, data) &&
                current.Owner == peer.m_uid && current.Revision == revision;
            // Acknowledged even for a report that is dropped below, because any valid report from
            // the current owner shows it received the watch.
            owned.Acknowledged = true;
            // Token order: with token 5 stored for this ownership, a boundary report carrying 5 or
            // lower is dropped, while 6 is accepted.
            if (boundaryToken > 0L && sameReport &&
                current.BoundaryToken >= boundaryToken)
                return false;
            // An unchanged target needs no new decision; only the token advances.
            if (sameReport && current.Target == target)
            {
                if (boundaryToken > 0L) current.BoundaryToken = boundaryToken;
                return true;
            }
            receivedTargets[id] = new Report
            {
                Data = data,
                Owner = peer.m_uid,
                Revision = (uint)revision,
                Target = target,
                BoundaryToken = boundaryToken
            };
            ProcessTargetEvent(data, target);
            return true;
        }

        /// <summary>
        /// Records the target for the boss policy, then asks OBBERIO to try a transfer when there
        /// is a player target, or server defaults are on, or the mob is a boss. Each of these is a
        /// case in which Handle may move the mob.
        /// </summary>
        private static void ProcessTargetEvent(ZDO data, ZDOID target)
        {
            ObberioBossPolicy.Record(data, target);
            if ((!target.IsNone() || ServerDefaults || ObberioBossPolicy.IsBoss(data)) &&
                Active && Watched(data))
                Obberio.TryTransfer(data, Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>
        /// Arms the attack-end retry for a mob this peer owns, is overriding and has a player
        /// target reported for. The retry later calls OnAttackEnded. If no Character is given, the
        /// loaded one is looked up.
        /// </summary>
        private static void RememberAttack(ZDO data, Character mob)
        {
            ZDOID target;
            if (!Enabled || Obberio == null || !ZNet.instance || ZDOMan.instance == null ||
                ((!ZNet.instance.IsDedicated() && !serverConfirmed) || !ReferenceEquals(world, ZDOMan.instance) ||
                !ReferenceEquals(network, ZNet.instance) ||
                !Eligible(data) || data.GetOwner() != ZDOMan.GetSessionID() ||
                !ShouldOverride(data.m_uid) || !ReadTarget(data, out target) ||
                target.IsNone()))
                return;
            if (!mob)
                mob = LoadedCharacter(data);
            if (mob)
                ObberioAttackRetry.Arm(mob, data);
        }

        /// <summary>
        /// Runs when an owned mob's attack ends. If the boundary still reports it busy, the retry
        /// is re-armed. The server then captures its own AI's target and retries the transfer. A
        /// client refreshes its report if it is stale, then either commits a source handoff or
        /// tells the server the attack is over with the AttackReady RPC.
        /// </summary>
        private static void OnAttackEnded(
            Humanoid mob, ZDO data)
        {
            if (!Enabled || Obberio == null || !ZNet.instance ||
                !Eligible(data) || !ReferenceEquals(world, ZDOMan.instance) ||
                !ReferenceEquals(network, ZNet.instance) ||
                !ReferenceEquals(LoadedCharacter(data), mob) ||
                data.GetOwner() != ZDOMan.GetSessionID() ||
                !ShouldOverride(data.m_uid)) return;
            if (ObberioTargetBoundary.Busy(mob))
            {
                ObberioAttackRetry.Arm(mob, data);
                return;
            }
            BaseAI ai = mob.GetComponent<BaseAI>();
            Player targetPlayer = ai
                ? ai.GetTargetCreature() as Player
                : null;
            if (!targetPlayer || targetPlayer.IsDead())
                return;
            if (ZNet.instance.IsDedicated())
            {
                if (!Active) return;
                CaptureLeaseTarget(data);
                Obberio.TryTransfer(
                    data, Time.realtimeSinceStartupAsDouble);
                return;
            }
            // Observe may call Fail, so the watch and Enabled are checked again after it.
            if (!serverConfirmed || !Watching(ai)) return;
            ZDOID loaded = targetPlayer.GetZDOID();
            ZDOID current;
            if (!ReadTarget(data, out current) || current != loaded)
                Observe(ai);
            if (!Enabled || !Watching(ai)) return;
            ZNetPeer decisionPeer = ZNet.instance.GetServerPeer();
            if (decisionPeer != null && decisionPeer.IsReady())
            {
                if (MobSourceHandoff.TryCommit(
                    ai, data, loaded, decisionPeer)) return;
                decisionPeer.m_rpc.Invoke(
                    "TooManyLags_AI_AttackReady", data.m_uid,
                    (long)data.OwnerRevision);
            }
        }

        /// <summary>
        /// Server handler for AttackReady, with the same sender and ownership checks as target
        /// reports plus an acknowledged watch and a player target. While a handoff is waiting or
        /// pending it only sets AttackReady; if a rejection was already recorded it clears both
        /// flags and re-runs the decision. Otherwise it does nothing. HandoffAttackRejected handles
        /// the other arrival order.
        /// </summary>
        private static void ReceiveAttackReady(
            ZNetPeer peer, ZDOID id, long revision)
        {
            if (!Active || !ZNet.instance.IsDedicated() || world == null ||
                !ReferenceEquals(world, ZDOMan.instance) ||
                !ReferenceEquals(network, ZNet.instance) ||
                revision < 0 || revision > ushort.MaxValue ||
                !Participating(peer) ||
                !ReferenceEquals(network.GetPeer(peer.m_uid), peer))
                return;
            ZDO data = world.GetZDO(id);
            Watch owned;
            ZDOID target;
            if (!Eligible(data) || data.GetOwner() != peer.m_uid ||
                data.OwnerRevision != revision || !Watched(data) ||
                !watching.TryGetValue(id, out owned) ||
                !owned.Acknowledged || !ReadTarget(data, out target) ||
                target.IsNone())
                return;
            if (ObberioMobHandoff.Waiting(data) ||
                Obberio.Pending(id, Time.realtimeSinceStartupAsDouble))
            {
                owned.AttackReady = true;
                return;
            }
            if (!owned.AttackRejected)
                return;
            owned.AttackReady = owned.AttackRejected = false;
            ProcessTargetEvent(data, target);
        }

        /// <summary>
        /// Forces a fresh report for a loaded mob: removing the AI's stored report defeats
        /// Observe's duplicate check, and the event scheduler then triggers Observe. It does
        /// nothing when the mob is not instantiated here.
        /// </summary>
        private static void QueueBootstrap(ZDO data)
        {
            ZNetView view = data != null && ZNetScene.instance
                ? ZNetScene.instance.FindInstance(data)
                : null;
            BaseAI ai = view ? view.GetComponent<BaseAI>() : null;
            if (!ai) return;
            reports.Remove(ai);
            ObberioTargetEvents.Schedule(ai);
        }

        /// <summary>
        /// True once two of OBBERIO's candidate peers have the mob in their active area. It returns
        /// as soon as the second is found, so no more than two are counted.
        /// </summary>
        private static bool TwoCandidates(ZDO data)
        {
            int eligible = 0;
            Vector3 position = data.GetPosition();
            foreach (ZNetPeer peer in Obberio.Candidates)
                if (Candidate(peer, position) && ++eligible >= 2)
                    return true;
            return false;
        }

        /// <summary>
        /// Server-default ownership needs the install-time option, the installed feature, a
        /// dedicated server and OBBERIO reporting server-side simulation. Any of these turning
        /// false turns the default paths off at once.
        /// </summary>
        private static bool ServerDefaults
        {
            get
            {
                return serverDefaultsConfigured && Enabled && Obberio != null &&
                    ZNet.instance && ZNet.instance.IsDedicated() && Obberio.Simulation();
            }
        }

        /// <summary>
        /// True when some ready peer other than the server, with a finite reference position, has
        /// the position in its active area. Peer uid 0 is skipped.
        /// </summary>
        private static bool AnyLoadingPeer(Vector3 position)
        {
            long session = ZDOMan.GetSessionID();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.m_uid != 0 && peer.m_uid != session &&
                    peer.IsReady() && Finite(peer.GetRefPos()) &&
                    ZNetScene.InActiveArea(position, peer.GetRefPos()))
                    return true;
            return false;
        }

        /// <summary>
        /// Postfix on ZNetScene.AddInstance in server-default mode. It tracks every loaded
        /// non-player, non-boss, non-friendly creature in defaultLoaded. It also creates an Initial
        /// lease for a mob this server created that it still owns at revision 0, provided the mob
        /// is persistent, not distant, alive, has AI and sync components, is not yet leased, has a
        /// client nearby and passes the collision check.
        /// </summary>
        private static void DefaultLoadedPostfix(ZDO zdo, ZNetView nview)
        {
            if (!ServerDefaults || zdo == null || !nview || !nview.IsValid() ||
                !ReferenceEquals(nview.GetZDO(), zdo)) return;
            try
            {
                Character creature = nview.GetComponent<Character>();
                if (!creature || creature is Player || creature.IsBoss() ||
                    FriendlyCreatures.IsFriendly(creature)) return;
                EnsureWorld();
                defaultLoaded[zdo.m_uid] = zdo;
                // Requiring a ZDO created by this server and revision 0 restricts the lease to
                // mobs whose ownership has never changed since creation.
                if (Active && zdo.m_uid.UserID == ZDOMan.GetSessionID() &&
                    zdo.OwnerRevision == 0 &&
                    zdo.GetOwner() == ZDOMan.GetSessionID() && Eligible(zdo) &&
                    zdo.Persistent && nview.m_persistent &&
                    !nview.m_distant &&
                    zdo.GetFloat(ZDOVars.s_health, 1f) > 0f &&
                    nview.GetComponent<BaseAI>() &&
                    nview.GetComponent<ZSyncTransform>() &&
                    ReferenceEquals(world.GetZDO(zdo.m_uid), zdo) &&
                    !managed.ContainsKey(zdo.m_uid) &&
                    AnyLoadingPeer(zdo.GetPosition()) &&
                    (ServerCollisionReady == null ||
                        ServerCollisionReady(zdo.GetPosition()))) RememberInitial(zdo);
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Prefix on ZNetView.ResetZDO and OnDestroy. It drops an Initial lease for the unloading
        /// ZDO, and for tracked default mobs also the lease, watch and received target. The
        /// reference checks keep a different ZDO object with the same id untouched.
        /// </summary>
        private static void DefaultUnloadedPrefix(ZNetView __instance)
        {
            if ((defaultLoaded.Count == 0 && managed.Count == 0) ||
                ReferenceEquals(__instance, null)) return;
            try
            {
                ZDO unloaded = __instance.GetZDO();
                Lease lease;
                if (unloaded != null &&
                    managed.TryGetValue(unloaded.m_uid, out lease) &&
                    lease.Initial && ReferenceEquals(lease.Data, unloaded))
                    managed.Remove(unloaded.m_uid);
                ZDO tracked;
                if (unloaded == null ||
                    !defaultLoaded.TryGetValue(unloaded.m_uid, out tracked) ||
                    !ReferenceEquals(tracked, unloaded)) return;
                defaultLoaded.Remove(unloaded.m_uid);
                managed.Remove(unloaded.m_uid);
                RemoveWatch(unloaded.m_uid);
                receivedTargets.Remove(unloaded.m_uid);
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Scene shutdown: forgets loaded-mob tracking and drops Initial leases, which only make
        /// sense for instantiated mobs; permanent leases stay.
        /// </summary>
        private static void ClearDefaultLoaded()
        {
            defaultLoaded.Clear();
            scratch.Clear();
            foreach (KeyValuePair<ZDOID, Lease> lease in managed)
                if (lease.Value.Initial)
                    scratch.Add(lease.Key);
            foreach (ZDOID id in scratch)
                managed.Remove(id);
            scratch.Clear();
        }

        /// <summary>
        /// Server-default pass over tracked loaded mobs. Entries no longer instantiated with the
        /// same ZDO lose their tracking, lease, watch and report; the rest get their watch
        /// refreshed and, when acknowledged and the pass budget allows, a transfer attempt.
        /// </summary>
        private static void ProcessDefaults()
        {
            scratch.Clear();
            foreach (ZDOID id in defaultLoaded.Keys)
                scratch.Add(id);
            foreach (ZDOID id in scratch)
            {
                ZDO tracked;
                if (!defaultLoaded.TryGetValue(id, out tracked))
                    continue;
                ZNetView current = ReferenceEquals(
                    world.GetZDO(id), tracked) && tracked.IsValid() &&
                    ZNetScene.instance
                    ? ZNetScene.instance.FindInstance(tracked)
                    : null;
                if (!current || !current.IsValid() ||
                    !ReferenceEquals(current.GetZDO(), tracked))
                {
                    defaultLoaded.Remove(id);
                    managed.Remove(id);
                    RemoveWatch(id);
                    receivedTargets.Remove(id);
                    continue;
                }
                Watch owned;
                if (MarkWatch(tracked) && passMoves < 16 &&
                    watching.TryGetValue(id, out owned) &&
                    owned.Acknowledged &&
                    Obberio.TryTransfer(
                        tracked,
                        Time.realtimeSinceStartupAsDouble))
                    continue;
            }
            scratch.Clear();
        }

        /// <summary>
        /// Creates or refreshes the server's watch for a mob and returns whether it is watched.
        /// Requirements: eligible, and either server-leased or owned by a participating peer that
        /// has it in range; plus a loaded character in default mode, or two nearby candidates
        /// otherwise. Failing mobs lose any watch. A watch whose ZDO, owner or revision changed is
        /// replaced with a fresh, unacknowledged one.
        /// </summary>
        private static bool MarkWatch(ZDO data)
        {
            long owner = data.GetOwner();
            bool lease = owner == ZDOMan.GetSessionID() && managed.ContainsKey(data.m_uid);
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            if (!Eligible(data) ||
                (!lease && (!Participating(peer) ||
                    !Candidate(peer, data.GetPosition()))) ||
                (ServerDefaults
                    ? !LoadedCharacter(data)
                    : !TwoCandidates(data)))
            {
                RemoveWatch(data.m_uid);
                return false;
            }
            Watch owned;
            if (!watching.TryGetValue(data.m_uid, out owned) ||
                !ReferenceEquals(owned.Data, data) ||
                owned.Owner != owner ||
                owned.Revision != data.OwnerRevision)
            {
                RemoveWatch(data.m_uid);
                owned = new Watch
                {
                    Data = data,
                    Owner = owner,
                    Revision = data.OwnerRevision
                };
                watching[data.m_uid] = owned;
            }
            owned.Pass = pass;
            // Until acknowledged, each pass repeats the request: server-owned mobs are
            // bootstrapped locally, and others get a watch RPC to their owner.
            if (!owned.Acknowledged)
            {
                if (owner == ZDOMan.GetSessionID())
                    QueueBootstrap(data);
                else
                {
                    ZNetPeer ownerPeer = ZNet.instance.GetPeer(owner);
                    // The peer is non-null here, because a non-leased owner had to pass
                    // Participating.
                    ownerPeer.m_rpc.Invoke(
                        "TooManyLags_AI_Watch", data.m_uid, owner,
                        (long)data.OwnerRevision);
                }
            }
            return true;
        }

        /// <summary>
        /// Client helper giving the destination for a source-side handoff: no target goes to the
        /// server when default ownership is configured (else 0, meaning none), and a player target
        /// goes to whichever peer owns that player's ZDO. 0 is returned when the server peer or the
        /// target ZDO is unavailable.
        /// </summary>
        internal static long SourceDestination(ZDO data, ZDOID target)
        {
            ZNetPeer server = ZNet.instance
                ? ZNet.instance.GetServerPeer()
                : null;
            if (server == null) return 0L;
            if (target.IsNone())
                return serverDefaultsConfigured ? server.m_uid : 0L;
            ZDO tracked = world == null
                ? null
                : world.GetZDO(target);
            return tracked == null || !tracked.IsValid()
                ? 0L
                : tracked.GetOwner();
        }

        /// <summary>
        /// Client commit of a source-side handoff for a ZDO it owns: it sends the ZDO, then
        /// transfers it through MobFlightHandoff. The observer batch captured before the transfer
        /// is committed in finally, even if the transfer throws.
        /// </summary>
        internal static void SourceCommit(
            ZRpc rpc, ZDOID id, long destination)
        {
            ZDO data = ZDOMan.instance == null
                ? null
                : ZDOMan.instance.GetZDO(id);
            if (data == null || !data.IsOwner()) return;
            object observerBatch = MobHandoffVisual.CaptureSource(
                data, destination);
            try
            {
                ZDOMan.instance.ForceSendZDO(id);
                MobFlightHandoff.Transfer(data, destination);
            }
            finally
            {
                MobHandoffVisual.CommitObserver(observerBatch);
            }
            GC.KeepAlive(rpc);
        }

        /// <summary>
        /// Client precheck for a source-side handoff. It requires confirmation, ownership, a
        /// checkpoint-capable server, a watched and not busy loaded AI, and an AI target that
        /// matches the proposed one. With no target, only the server is a valid destination; with a
        /// player target, the player's owner or the server.
        /// </summary>
        internal static bool SourceLocalReady(
            ZDO data, ZDOID target, long destination)
        {
            if (!Enabled || !serverConfirmed || !ZNet.instance ||
                ZNet.instance.IsDedicated() || !Eligible(data) ||
                !data.IsOwner()) return false;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (!HandoffServer(server) ||
                !MobCombatState.CanCheckpoint(server)) return false;
            Character creature = LoadedCharacter(data);
            BaseAI ai = creature
                ? creature.GetComponent<BaseAI>()
                : null;
            if (!creature || !Watching(ai) ||
                ObberioTargetBoundary.Busy(creature)) return false;
            Player player = ai.GetTargetCreature() as Player;
            if (target.IsNone())
                return !player && destination == server.m_uid;
            if (!player || player.IsDead() ||
                player.GetZDOID() != target) return false;
            ZDO playerZdo = world.GetZDO(target);
            return playerZdo != null && playerZdo.IsValid() &&
                (destination == playerZdo.GetOwner() ||
                 destination == server.m_uid);
        }

        /// <summary>
        /// Server bookkeeping once a source-side handoff has landed at the destination. It clears
        /// OBBERIO's pending, owned and streak state and the stale report, opens a lease returning
        /// to the source when the server is the destination, refreshes the watch and, for a client
        /// destination, sends it the native publication.
        /// </summary>
        internal static void SourceAccepted(
            ZDO data, long source, ZDOID target, long destination)
        {
            if (!Active || data == null || !data.IsValid() ||
                data.GetOwner() != destination) return;
            Obberio.ClearPending(data.m_uid);
            Obberio.ClearOwned(data.m_uid);
            Obberio.ClearStreak(data.m_uid);
            receivedTargets.Remove(data.m_uid);
            if (destination == ZDOMan.GetSessionID())
                managed[data.m_uid] = new Lease
                {
                    Data = data,
                    ReturnPeer = source,
                    SourceOwner = source,
                    SourceRevision = data.OwnerRevision - 1u,
                    Requested = Time.realtimeSinceStartupAsDouble,
                    Pass = pass
                };
            else managed.Remove(data.m_uid);
            MarkWatch(data);
            ZNetPeer newOwner = destination == ZDOMan.GetSessionID()
                ? null : ZNet.instance.GetPeer(destination);
            if (newOwner != null && newOwner.IsReady())
                MobNativePublication.Send(data, newOwner);
            GC.KeepAlive(target);
        }

        /// <summary>
        /// Drops a watch and its source-handoff state. The received report is kept only for a
        /// server-owned leased mob, whose report comes from the server's own AI. The server tells a
        /// remote owner to stop with owner 0, echoing the watch's revision.
        /// </summary>
        private static void RemoveWatch(ZDOID id)
        {
            MobSourceHandoff.Forget(id);
            Watch owned;
            if (!watching.TryGetValue(id, out owned))
                return;
            watching.Remove(id);
            if (!managed.ContainsKey(id) ||
                owned.Data == null ||
                owned.Data.GetOwner() != ZDOMan.GetSessionID())
                receivedTargets.Remove(id);
            if (ZNet.instance && ZNet.instance.IsDedicated() &&
                owned.Owner != ZDOMan.GetSessionID())
            {
                ZNetPeer peer = ZNet.instance.GetPeer(owned.Owner);
                if (peer != null && peer.IsReady() &&
                    peer.m_rpc != null)
                    peer.m_rpc.Invoke(
                        "TooManyLags_AI_Watch", id, 0L,
                        (long)owned.Revision);
            }
        }

        /// <summary>
        /// Prefix on OBBERIO's balance call on the dedicated server. When the policy is inactive it
        /// releases leases and watches and prunes forwards. Otherwise, when OBBERIO's next pass
        /// time has come, it starts a new pass: it resets the move budget and per-owner counts,
        /// increments pass, enables marking, and settles replicated handoffs. __state tells the
        /// postfix whether a pass started.
        /// </summary>
        private static void BalancePrefix(out bool __state)
        {
            __state = false;
            if (!Enabled || !ZNet.instance || !ZNet.instance.IsDedicated()) return;
            collecting = false;
            try
            {
                EnsureWorld();
                if (!Active)
                {
                    ReleaseManaged();
                    ClearWatches();
                    PruneForwarded();
                    return;
                }
                // Between passes the balance call still runs, but nothing is marked or re-checked
                // until NextPass is reached.
                __state = Time.realtimeSinceStartupAsDouble >= Obberio.NextPass();
                if (__state)
                {
                    passMoves = 0;
                    pass++;
                    Obberio.PerOwner.Clear();
                    collecting = true;
                }
                if (__state)
                    ObberioMobHandoff.AfterReplication();
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// After a pass: processes defaults, re-checks every watch OBBERIO did not touch this pass
        /// (keeping it if the ZDO is unchanged, else dropping it), prunes forwards, then walks the
        /// leases, within the 16-move budget, handling each server-held mob not yet handled in this
        /// pass.
        /// </summary>
        private static void BalancePostfix(bool __state)
        {
            collecting = false;
            if (!__state || !Active) return;
            try
            {
                if (ServerDefaults) ProcessDefaults();
                scratch.Clear();
                foreach (ZDOID id in watching.Keys)
                    scratch.Add(id);
                foreach (ZDOID id in scratch)
                {
                    Watch owned;
                    if (!watching.TryGetValue(id, out owned) ||
                        owned.Pass == pass)
                        continue;
                    ZDO data = world.GetZDO(id);
                    if (ReferenceEquals(data, owned.Data) && data.IsValid())
                        MarkWatch(data);
                    else
                        RemoveWatch(id);
                }
                scratch.Clear();
                PruneForwarded();
                scratch.Clear();
                foreach (ZDOID id in managed.Keys)
                    scratch.Add(id);
                foreach (ZDOID id in scratch)
                {
                    Lease lease;
                    if (!managed.TryGetValue(id, out lease))
                        continue;
                    ZDO data = world.GetZDO(id);
                    // An Initial lease whose ownership is still unchanged: released if no client
                    // is near, left alone while not instantiated, otherwise made permanent and
                    // watched.
                    if (lease.Initial && ReferenceEquals(data, lease.Data) && data.IsValid() &&
                        ServerDefaults && Eligible(data) &&
                        data.GetOwner() == ZDOMan.GetSessionID() &&
                        data.OwnerRevision == lease.SourceRevision)
                    {
                        if (!AnyLoadingPeer(data.GetPosition()))
                        {
                            managed.Remove(id);
                            data.SetOwner(0);
                            Obberio.ClearOwned(id);
                            continue;
                        }
                        if (!ZNetScene.instance.FindInstance(data))
                            continue;
                        lease.Initial = false;
                        if (MarkWatch(data))
                            QueueBootstrap(data);
                    }
                    // A lease whose ZDO was replaced, became ineligible or is not loaded as a live
                    // AI character is dropped, along with its report unless the mob is still
                    // watched.
                    if (!ReferenceEquals(data, lease.Data) ||
                        !Eligible(data) || !LoadedCharacter(data))
                    {
                        managed.Remove(id);
                        if (!watching.ContainsKey(id))
                            receivedTargets.Remove(id);
                        continue;
                    }
                    // Ownership already left the server: the lease is kept for five seconds after
                    // the request in case the transfer bounces, then dropped.
                    if (data.GetOwner() != ZDOMan.GetSessionID())
                    {
                        if (Time.realtimeSinceStartupAsDouble - lease.Requested >= 5)
                        {
                            managed.Remove(id);
                            if (!watching.ContainsKey(id))
                                receivedTargets.Remove(id);
                        }
                        continue;
                    }
                    // lease.Pass equals pass when Handle already ran for this mob through
                    // TryPrefix in this pass.
                    if (passMoves >= 16 || lease.Pass == pass)
                        continue;
                    bool result = false;
                    Handle(data, Time.realtimeSinceStartupAsDouble, ref result);
                    if (result)
                        passMoves++;
                }
                scratch.Clear();
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Removes every watch through RemoveWatch, so remote owners are told to stop, then clears
        /// reports and the event and retry state.
        /// </summary>
        private static void ClearWatches()
        {
            if (watching.Count == 0 && receivedTargets.Count == 0)
                return;
            scratch.Clear();
            foreach (ZDOID id in watching.Keys)
                scratch.Add(id);
            foreach (ZDOID id in scratch)
                RemoveWatch(id);
            scratch.Clear();
            receivedTargets.Clear();
            ObberioTargetEvents.Reset();
            ObberioAttackRetry.Reset();
        }

        /// <summary>
        /// Stores the server's own loaded AI target as the received report for a server-owned mob,
        /// with current owner and revision, and records it for the boss policy. This gives leased
        /// mobs a report without any client RPC.
        /// </summary>
        private static void CaptureLeaseTarget(ZDO data)
        {
            Character mob = LoadedCharacter(data);
            BaseAI ai = mob ? mob.GetComponent<BaseAI>() : null;
            ZNetView view = ai ? aiView(ai) : null;
            if (!view || !view.IsOwner() ||
                !ReferenceEquals(view.GetZDO(), data))
                return;
            Character target = ai.GetTargetCreature();
            ZDOID id = target && target is Player && !target.IsDead()
                ? target.GetZDOID()
                : ZDOID.None;
            Report report;
            if (!receivedTargets.TryGetValue(data.m_uid, out report))
                receivedTargets[data.m_uid] = report = new Report();
            report.Data = data;
            report.Owner = data.GetOwner();
            report.Revision = data.OwnerRevision;
            report.Target = id;
            ObberioBossPolicy.Record(data, id);
        }

        /// <summary>
        /// Drops forwards that expired, whose ZDO was replaced or whose owner changed, and moves
        /// forwardExpiry to the earliest remaining Until (MaxValue when none remain). Until the
        /// current forwardExpiry is reached it returns without scanning.
        /// </summary>
        private static void PruneForwarded()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (forwarded.Count == 0 || now < forwardExpiry) return;
            scratch.Clear();
            foreach (ZDOID id in forwarded.Keys)
                scratch.Add(id);
            forwardExpiry = double.MaxValue;
            foreach (ZDOID id in scratch)
            {
                Forward owned = forwarded[id];
                if (now >= owned.Until ||
                    !ReferenceEquals(world.GetZDO(id), owned.Data) ||
                    owned.Data.GetOwner() != owned.Owner)
                    forwarded.Remove(id);
                else forwardExpiry = Math.Min(forwardExpiry, owned.Until);
            }
            scratch.Clear();
        }
        /// <summary>
        /// Prefix on OBBERIO's TryHandOff, with __0 the mob, __1 the time and __result the handoff
        /// outcome. During a new pass it marks the mob. It then blocks while a handoff is in
        /// flight, the watch is unacknowledged or the pass budget is spent. Otherwise Handle
        /// decides whether the original runs or its result is supplied. An exception disables the
        /// feature and lets the original run.
        /// </summary>
        private static bool TryPrefix(ZDO __0, double __1, ref bool __result)
        {
            if (!Active)
                return true;
            try
            {
                if (__0 == null)
                    return true;
                if (collecting && __0 != null && __0.IsValid())
                    MarkWatch(__0);
                if (ObberioMobHandoff.Waiting(__0) ||
                    MobSourceHandoff.Waiting(__0))
                {
                    __result = false;
                    return false;
                }
                Watch owned;
                if (watching.TryGetValue(__0.m_uid, out owned) &&
                    Watched(__0) && !owned.Acknowledged)
                {
                    __result = false;
                    return false;
                }
                if (passMoves >= 16)
                {
                    __result = false;
                    return false;
                }
                return Handle(__0, __1, ref __result);
            }
            catch (Exception error)
            {
                Fail(error);
                return true;
            }
        }
        /// <summary>
        /// Counts each successful handoff toward the 16-per-pass limit, whether the original ran or
        /// Handle supplied the result.
        /// </summary>
        private static void TryPostfix(bool __result)
        {
            if (Enabled && __result)
                passMoves++;
        }

        /// <summary>
        /// Chooses an owner for one mob. Returning true lets OBBERIO's original logic run;
        /// returning false skips it, with result saying whether a request was made. Mobs not
        /// governed by this policy go back to OBBERIO. Otherwise the mob moves toward the peer
        /// owning its target player, to the server for high-ping or boss cases, to the server or
        /// back from it when targetless in default mode, or is released to owner 0 when no
        /// candidate is left.
        /// </summary>
        private static bool Handle(ZDO data, double now, ref bool result)
        {
            result = false;
            if (!Eligible(data))
            {
                if (data != null)
                {
                    managed.Remove(data.m_uid);
                    if (!watching.ContainsKey(data.m_uid))
                        receivedTargets.Remove(data.m_uid);
                }
                return false;
            }
            long owner = data.GetOwner();
            long session = ZDOMan.GetSessionID();
            Lease lease;
            bool current = managed.TryGetValue(data.m_uid, out lease) &&
                ReferenceEquals(lease.Data, data);
            if (current)
                lease.Pass = pass;
            // A server-owned mob without a current lease is not this policy's, so OBBERIO decides.
            if (owner == session && !current)
                return true;
            // A leased mob without a current watch has no client report, so the server reads its
            // own AI's target.
            if (owner == session && current && !Watched(data))
                CaptureLeaseTarget(data);
            if (owner != session &&
                !Candidate(ZNet.instance.GetPeer(owner), data.GetPosition()))
                return true;
            if (!ShouldOverride(data.m_uid))
                return true;
            long target;
            // A player target that is not on any ready peer blocks the move this time.
            if (!TryTargetPeer(data.m_uid, out target))
                return false;
            ZNetPeer targetPeer = target == 0 ? null : ZNet.instance.GetPeer(target);
            // The target player's peer does not have the mob in its active area: the server hands
            // it to the lowest-RTT candidate, or releases it when none exists and it is not kept
            // by the default rules.
            if (targetPeer != null && !Candidate(targetPeer, data.GetPosition()))
            {
                if (owner == session)
                {
                    ZNetPeer nearby = BestCandidate(data.GetPosition());
                    if (nearby != null)
                        result = Request(data, nearby.m_uid, now);
                    else if (!ServerDefaults ||
                        ObberioBossPolicy.IsBoss(data) ||
                        !AnyLoadingPeer(data.GetPosition()))
                    {
                        managed.Remove(data.m_uid);
                        receivedTargets.Remove(data.m_uid);
                        data.SetOwner(0);
                        Obberio.ClearOwned(data.m_uid);
                    }
                }
                return false;
            }
            // Boss policy wants server ownership: the server requests it, with a lease that
            // returns the mob to the target player's peer.
            if (targetPeer != null && ObberioBossPolicy.WantsServer(data))
            {
                if (owner == session || !ServerReady(data))
                    return false;
                result = Request(data, session, now);
                if (result)
                    managed[data.m_uid] = new Lease
                    {
                        Data = data,
                        ReturnPeer = targetPeer.m_uid,
                        SourceOwner = owner,
                        SourceRevision = data.OwnerRevision,
                        Requested = now,
                        Pass = pass
                    };
                return false;
            }
            // No player target: in default mode non-boss mobs go to the server (up to six requests
            // per owner per pass), and server-held ones are released once no client is near.
            if (targetPeer == null)
            {
                if (ServerDefaults && !ObberioBossPolicy.IsBoss(data))
                {
                    if (owner == session)
                    {
                        if (!AnyLoadingPeer(data.GetPosition()))
                        {
                            managed.Remove(data.m_uid);
                            RemoveWatch(data.m_uid);
                            receivedTargets.Remove(data.m_uid);
                            data.SetOwner(0);
                            Obberio.ClearOwned(data.m_uid);
                        }
                        return false;
                    }
                    int ownerCount;
                    if (Obberio.Pending(data.m_uid, now) ||
                        (Obberio.PerOwner.TryGetValue(owner, out ownerCount) &&
                         ownerCount >= 6) || !ServerReady(data))
                        return false;
                    result = Request(data, session, now);
                    if (result)
                        managed[data.m_uid] = new Lease
                        {
                            Data = data,
                            ReturnPeer = owner,
                            SourceOwner = owner,
                            SourceRevision = data.OwnerRevision,
                            Requested = now,
                            Pass = pass
                        };
                    return false;
                }
                // Without default mode a client-owned targetless mob is OBBERIO's; a server-held
                // one goes back to its lease's return peer, then to the best candidate, else it is
                // released. The earlier early return guarantees a lease exists here.
                if (owner != session)
                    return true;
                ZNetPeer returnPeer = ZNet.instance.GetPeer(lease.ReturnPeer);
                if (!Candidate(returnPeer, data.GetPosition()))
                    returnPeer = BestCandidate(data.GetPosition());
                if (returnPeer != null)
                    result = Request(data, returnPeer.m_uid, now);
                else
                {
                    managed.Remove(data.m_uid);
                    receivedTargets.Remove(data.m_uid);
                    data.SetOwner(0);
                    Obberio.ClearOwned(data.m_uid);
                }
                return false;
            }
            // With a high-ping target, another player nearby and server simulation, the server
            // takes the mob under a lease that returns it to the target's peer.
            bool high = HighPing(targetPeer, data.GetPosition());
            bool nearbyPlayer = high && OtherPlayerNearby(targetPeer, data);
            if (high && nearbyPlayer && Obberio.Simulation())
            {
                if (owner == session)
                    return false;
                if (!ServerReady(data))
                    return false;
                result = Request(data, session, now);
                if (result)
                    managed[data.m_uid] = new Lease
                    {
                        Data = data,
                        ReturnPeer = targetPeer.m_uid,
                        SourceOwner = owner,
                        SourceRevision = data.OwnerRevision,
                        Requested = now,
                        Pass = pass
                    };
                return false;
            }
            // Default case: the mob follows its target player's peer.
            if (owner != targetPeer.m_uid)
                result = Request(data, targetPeer.m_uid, now);
            return false;
        }

        /// <summary>
        /// Decides whether the target peer's measured RTT is too high. With ServerFallbackPingMs
        /// 200, an RTT of 250 is high. With 0, it must exceed the best other nearby candidate by
        /// 250: best 40 and target 300 gives 300 &gt; 290, high. With no measured RTT, or no other
        /// measured candidate in that mode, the result is false.
        /// </summary>
        private static bool HighPing(ZNetPeer target, Vector3 position)
        {
            if (!Obberio.TryMeasuredRtt(target, out float targetRtt))
                return false;
            if (maximumPing.Value > 0)
                return targetRtt > maximumPing.Value;
            float bestOther = float.MaxValue;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (!ReferenceEquals(peer, target) &&
                    Candidate(peer, position) &&
                    Obberio.TryMeasuredRtt(peer, out float rtt))
                    bestOther = Math.Min(bestOther, rtt);
            return bestOther < float.MaxValue && targetRtt > bestOther + 250f;
        }

        /// <summary>
        /// True when another candidate peer with the mob in range, whose reference zone is within
        /// one zone of the mob's on both axes, has a live player ZDO it owns within
        /// ServerFallbackRadius. With a radius of 6 that is a squared distance of 36 or less.
        /// </summary>
        private static bool OtherPlayerNearby(ZNetPeer target, ZDO data)
        {
            Vector3 point = data.GetPosition();
            Vector2s sector = data.GetSector();
            foreach (ZNetPeer peer in Obberio.Candidates)
                if (!ReferenceEquals(peer, target) &&
                    Candidate(peer, point) && !peer.m_characterID.IsNone())
                {
                    Vector2s playerSector = ZoneSystem.GetZone(peer.GetRefPos());
                    if (Math.Abs(sector.x - playerSector.x) > 1 ||
                        Math.Abs(sector.y - playerSector.y) > 1)
                        continue;
                    ZDO player = world.GetZDO(peer.m_characterID);
                    if (player == null || !player.IsValid() ||
                        player.GetOwner() != peer.m_uid ||
                        player.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                        continue;
                    Vector3 position = player.GetPosition();
                    if (!Finite(position))
                        continue;
                    if ((position - point).sqrMagnitude <=
                        nearbyRadius.Value * nearbyRadius.Value)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// A peer can own a mob at a position only when it is ready, OBBERIO-matched, has a finite
        /// non-zero reference position and has the position in its active area. The zero check
        /// excludes peers that have not reported a position.
        /// </summary>
        internal static bool Candidate(ZNetPeer peer, Vector3 position)
        {
            return peer != null && peer.IsReady() &&
                Finite(peer.GetRefPos()) &&
                peer.GetRefPos() != Vector3.zero &&
                Obberio.Matched(peer) &&
                ZNetScene.InActiveArea(position, peer.GetRefPos());
        }

        /// <summary>
        /// Returns the candidate peer with the lowest OBBERIO RTT for the position, or null when
        /// none qualify.
        /// </summary>
        private static ZNetPeer BestCandidate(Vector3 position)
        {
            ZNetPeer best = null;
            float lowest = float.MaxValue;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (Candidate(peer, position) &&
                    Obberio.Rtt(peer) < lowest)
                {
                    best = peer;
                    lowest = Obberio.Rtt(peer);
                }
            return best;
        }

        /// <summary>
        /// Mobs eligible for the policy: a valid ZDO with a real id, an owner, a finite position,
        /// not tamed, not used by anyone, not possessed and not friendly.
        /// </summary>
        private static bool Eligible(ZDO data)
        {
            return data != null && data.IsValid() && !data.m_uid.IsNone() &&
                data.GetOwner() != 0 && Finite(data.GetPosition()) &&
                !data.GetBool(ZDOVars.s_tamed) &&
                data.GetLong(ZDOVars.s_user) == 0 &&
                !Obberio.Possessed(data) && !IsFriendlyCreature(data);
        }

        /// <summary>
        /// Clears both faction caches and the scene binding; CreatureActor rebuilds them lazily.
        /// </summary>
        private static void ResetFactions()
        {
            prefabFactionActors.Clear();
            prefabFactionNext = 0;
            factionScene = null;
            liveFactionActors =
                new ConditionalWeakTable<ZNetView, FactionActor>();
        }

        /// <summary>
        /// Friendly when the bridge excludes the ZDO's prefab or FriendlyCreatures classifies its
        /// Character actor.
        /// </summary>
        private static bool IsFriendlyCreature(ZDO data)
        {
            return Obberio != null && data != null &&
                Obberio.ExcludedPrefab(data.GetPrefab()) ||
                FriendlyCreatures.IsFriendly(CreatureActor(data));
        }

        /// <summary>
        /// Finds a Character to classify a ZDO: the instantiated one when the scene holds this
        /// exact ZDO, otherwise the prefab's Character from a bounded cache. Both caches are tied
        /// to the current scene object.
        /// </summary>
        internal static Character CreatureActor(ZDO data)
        {
            if (data == null)
                return null;
            ZNetScene scene = ZNetScene.instance;
            if (!scene)
            {
                if (!ReferenceEquals(factionScene, null))
                    ResetFactions();
                return null;
            }
            if (!ReferenceEquals(factionScene, scene))
            {
                ResetFactions();
                factionScene = scene;
            }
            ZNetView view = scene.FindInstance(data);
            if (view && view.IsValid() && ReferenceEquals(view.GetZDO(), data))
            {
                FactionActor actor =
                    liveFactionActors.GetOrCreateValue(view);
                if (!actor.Actor)
                    actor.Actor = view.GetComponent<Character>();
                if (actor.Actor)
                    return actor.Actor;
            }
            int prefab = data.GetPrefab();
            Character cached;
            bool hadCached = prefabFactionActors.TryGetValue(
                prefab, out cached);
            // A stored null means the prefab has no Character and is returned as such; a cached
            // Unity object that was destroyed falls through and is looked up again.
            if (hadCached &&
                (ReferenceEquals(cached, null) ||
                    cached))
                return cached;
            GameObject prefabObject = scene.GetPrefab(prefab);
            if (!prefabObject)
                return null;
            cached = prefabObject.GetComponent<Character>();
            // Eviction example: when the cache holds 1024 prefabs and prefabFactionNext is 0, the
            // prefab recorded in slot 0 is removed, the new one takes slot 0 and the index moves
            // to 1. A refresh of an existing key leaves the ring unchanged.
            if (!hadCached)
            {
                if (prefabFactionActors.Count == PrefabFactionLimit)
                    prefabFactionActors.Remove(
                        prefabFactionOrder[prefabFactionNext]);
                prefabFactionOrder[prefabFactionNext] = prefab;
                prefabFactionNext = (prefabFactionNext + 1) %
                    PrefabFactionLimit;
            }
            prefabFactionActors[prefab] = cached;
            return cached;
        }

        /// <summary>
        /// Returns the mob's Character only when it is fully live here: an instantiated,
        /// non-distant, active root object holding this ZDO, a non-player, non-friendly creature
        /// that is enabled, alive, untamed, not attached or riding, with enabled AI without rider
        /// and an enabled position-syncing ZSyncTransform. Every other case returns null.
        /// </summary>
        private static Character LoadedCharacter(ZDO data)
        {
            ZNetView view = ZNetScene.instance
                ? ZNetScene.instance.FindInstance(data)
                : null;
            if (!view || !view.IsValid() || view.m_distant ||
                !view.gameObject.activeInHierarchy ||
                view.transform.parent != null ||
                !ReferenceEquals(view.GetZDO(), data))
                return null;
            Character creature = view.GetComponent<Character>();
            if (!creature || creature is Player ||
                FriendlyCreatures.IsFriendly(creature) ||
                !creature.isActiveAndEnabled ||
                creature.IsDead() || creature.IsTamed() ||
                creature.IsAttached() || creature.IsRiding())
                return null;
            BaseAI ai = view.GetComponent<BaseAI>();
            ZSyncTransform sync = view.GetComponent<ZSyncTransform>();
            if (!ai || !ai.isActiveAndEnabled ||
                ai.HaveRider() || !sync || !sync.isActiveAndEnabled ||
                !sync.m_syncPosition)
                return null;
            return creature;
        }

        /// <summary>
        /// Server-side readiness for taking a mob: it is loaded as a live character, both its ZDO
        /// and transform positions are finite, and it is still eligible.
        /// </summary>
        private static bool ServerReady(ZDO data)
        {
            Character creature = LoadedCharacter(data);
            Vector3 position = data.GetPosition();
            return creature && Finite(position) && Finite(creature.transform.position) &&
                data.IsValid() && data.GetPosition() == position &&
                Eligible(data);
        }

        /// <summary>
        /// Rejects NaN or infinite coordinates before they reach range and distance checks.
        /// </summary>
        private static bool Finite(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsNaN(point.y) &&
                !float.IsNaN(point.z) && !float.IsInfinity(point.x) &&
                !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
        }

        /// <summary>
        /// Starts a transfer of a mob to a target peer and returns whether it started. Budgets:
        /// none to 0 or the current owner, at most 16 per pass and 6 per source owner, and none
        /// while pending or waiting. From the server it sends the ZDO, sets the owner and records a
        /// five-second forward; from a client owner it asks that owner with OBBERIO_HandOff. Either
        /// way the per-owner count and pending mark are updated.
        /// </summary>
        private static bool Request(ZDO data, long target, double now)
        {
            int ownerCount;
            long source = data.GetOwner();
            long session = ZDOMan.GetSessionID();
            if (target == 0 || target == source || passMoves >= 16 ||
                Obberio.Pending(data.m_uid, now) ||
                MobSourceHandoff.Waiting(data) ||
                (Obberio.PerOwner.TryGetValue(source, out ownerCount) &&
                ownerCount >= 6))
                return false;
            if (target == session && ServerCollisionReady != null &&
                !ServerCollisionReady(data.GetPosition()))
                return false;
            // A server-owned mob still attacking is not moved; its attack end is armed to retry.
            if (source == session)
            {
                Character creature = LoadedCharacter(data);
                if (!creature)
                    return false;
                if (ObberioTargetBoundary.Busy(creature))
                {
                    RememberAttack(data, creature);
                    return false;
                }
                if (creature.IsStaggering() ||
                    !ServerReady(data) ||
                    !Candidate(ZNet.instance.GetPeer(target), data.GetPosition()))
                    return false;
                world.ForceSendZDO(data.m_uid);
                if (FlightTransfer != null)
                    FlightTransfer(data, target);
                else
                    data.SetOwner(target);
                managed.Remove(data.m_uid);
                receivedTargets.Remove(data.m_uid);
                Obberio.ClearOwned(data.m_uid);
                forwarded[data.m_uid] = new Forward
                {
                    Data = data,
                    Owner = target,
                    Until = now + 5d
                };
                // Example: with forwardExpiry at now + 2, a new forward at now + 5 leaves it; with
                // no earlier forward it becomes now + 5.
                if (forwarded.Count == 1 || forwardExpiry > now + 5d)
                    forwardExpiry = now + 5d;
            }
            else
            {
                ZNetPeer sourcePeer = ZNet.instance.GetPeer(source);
                if (!Candidate(sourcePeer, data.GetPosition()))
                    return false;
                ObberioMobHandoff.Send(
                    sourcePeer.m_rpc, "OBBERIO_HandOff", data.m_uid, target);
            }
            // ownerCount is 0 when the owner had no entry, so the first request stores 1.
            Obberio.PerOwner[source] = ownerCount + 1;
            Obberio.MarkPending(data.m_uid, target, now);
            Obberio.ClearStreak(data.m_uid);
            return true;
        }

        /// <summary>
        /// Replacement for the SetOwner writes inside ZDOMan.ReleaseNearbyZDOS. It drops the write
        /// while a source handoff is waiting. It keeps server ownership of a live lease and blocks
        /// reassignment while a fresh transfer is still in flight. An unowned mob qualifying for
        /// default ownership goes to the server with an Initial lease. All other writes pass
        /// through unchanged.
        /// </summary>
        private static void NativeSetOwner(ZDO data, long owner)
        {
            if (MobSourceHandoff.Waiting(data))
                return;
            Lease lease;
            if (Enabled && managed.Count != 0 &&
                ReferenceEquals(world, ZDOMan.instance) &&
                ReferenceEquals(network, ZNet.instance) &&
                managed.TryGetValue(data.m_uid, out lease) &&
                ReferenceEquals(lease.Data, data) && Active &&
                Eligible(data))
            {
                // An Initial lease is kept only while its ownership is unchanged, defaults are on
                // and a client is near; otherwise it is dropped and the native write proceeds.
                if (lease.Initial &&
                    (data.GetOwner() != ZDOMan.GetSessionID() ||
                     data.OwnerRevision != lease.SourceRevision ||
                     !ServerDefaults || !AnyLoadingPeer(data.GetPosition())))
                    managed.Remove(data.m_uid);
                else if (data.GetOwner() == ZDOMan.GetSessionID())
                    return;
                // During the first five seconds of a pending request, or while a handoff is
                // waiting, the source owner keeps the mob, so the native write does not race the
                // transfer.
                if (data.GetOwner() == lease.SourceOwner &&
                    data.OwnerRevision == lease.SourceRevision &&
                    (ObberioMobHandoff.Waiting(data) ||
                     (Time.realtimeSinceStartupAsDouble - lease.Requested < 5 &&
                      Obberio.Pending(data.m_uid, Time.realtimeSinceStartupAsDouble))) &&
                    Candidate(ZNet.instance.GetPeer(lease.SourceOwner),
                        data.GetPosition()) && ShouldOverride(data.m_uid))
                    return;
            }
            // Native writes that would give an unowned mob to a peer go to the server instead when
            // InitialDefault accepts it.
            bool defaultOwner = InitialDefault(data, owner);
            if (defaultOwner) owner = ZDOMan.GetSessionID();
            data.SetOwner(owner);
            if (defaultOwner && data.GetOwner() == owner)
                RememberInitial(data);
        }

        /// <summary>
        /// Records a server-default ownership as an Initial lease with the current owner and
        /// revision, no return peer, and the current time and pass.
        /// </summary>
        private static void RememberInitial(ZDO data)
        {
            managed[data.m_uid] = new Lease
            {
                Data = data,
                SourceOwner = data.GetOwner(),
                SourceRevision = data.OwnerRevision,
                Requested = Time.realtimeSinceStartupAsDouble,
                Pass = pass,
                Initial = true
            };
        }

        /// <summary>
        /// Gives a newly loaded mob server ownership under an Initial lease when default mode
        /// accepts it; an exception disables the feature.
        /// </summary>
        internal static void InitialMobLoad(ZDO data)
        {
            if (!ServerDefaults || !Active) return;
            try
            {
                if (!InitialDefault(data, ZDOMan.GetSessionID()))
                    return;
                data.SetOwner(ZDOMan.GetSessionID());
                if (data.GetOwner() == ZDOMan.GetSessionID())
                    RememberInitial(data);
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Default ownership applies only to an unowned, persistent, valid, untamed, unused,
        /// living, finite, non-possessed, non-excluded mob. Its revision must be below 65535, it
        /// must be the world's object for its id, and its actor must be a non-boss, non-friendly AI
        /// creature with sync. The view must be persistent and not distant, with a client near and
        /// the collision check passing.
        /// </summary>
        private static bool InitialDefault(
            ZDO data, long nativeOwner)
        {
            if (!ServerDefaults || !Active || nativeOwner == 0 ||
                data == null || !data.IsValid() || data.GetOwner() != 0 ||
                !data.Persistent || data.m_uid.IsNone() ||
                data.OwnerRevision == ushort.MaxValue ||
                data.GetBool(ZDOVars.s_tamed) ||
                data.GetLong(ZDOVars.s_user) != 0 ||
                data.GetFloat(ZDOVars.s_health, 1f) <= 0 ||
                !Finite(data.GetPosition()) || !ZNetScene.instance ||
                Obberio.Possessed(data) || Obberio.ExcludedPrefab(data.GetPrefab()))
                return false;
            EnsureWorld();
            if (!ReferenceEquals(world.GetZDO(data.m_uid), data))
                return false;
            Character creature = CreatureActor(data);
            if (!creature || creature is Player || creature.IsBoss() ||
                FriendlyCreatures.IsFriendly(creature) ||
                !creature.GetComponent<BaseAI>() ||
                !creature.GetComponent<ZSyncTransform>())
                return false;
            ZNetView view = creature.GetComponent<ZNetView>();
            return view && view.m_persistent && !view.m_distant &&
                AnyLoadingPeer(data.GetPosition()) &&
                (ServerCollisionReady == null ||
                    ServerCollisionReady(data.GetPosition()));
        }

        /// <summary>
        /// Rewritten s_lastHitBy lookup in the veto: an overridden mob reports no local hit and
        /// value 0; other mobs use the dictionary as before.
        /// </summary>
        private static bool LocalHit(Dictionary<ZDOID, double> hits, ZDOID id, out double value)
        {
            if (ShouldOverride(id))
            {
                value = 0;
                return false;
            }
            return hits.TryGetValue(id, out value);
        }

        /// <summary>
        /// Rewritten hold check in the veto: OBBERIO holds are ignored for mobs this policy
        /// overrides.
        /// </summary>
        private static bool NativeHeld(ZDO data)
        {
            return !ShouldOverride(data.m_uid) && Obberio.Held(data);
        }

        /// <summary>
        /// Rewritten attack check in the veto: overridden mobs use the boundary's busy state, and
        /// other mobs use InAttack as before.
        /// </summary>
        private static bool NativeAttack(Character actor)
        {
            ZNetView view = actor
                ? actor.GetComponent<ZNetView>()
                : null;
            return !view || !view.IsValid() ||
                !ShouldOverride(view.GetZDO().m_uid)
                ? actor.InAttack()
                : ObberioTargetBoundary.Busy(actor);
        }

        /// <summary>
        /// Rewritten stagger check, returning the original result; it gives the veto rewrite its
        /// fourth expected site unchanged.
        /// </summary>
        private static bool NativeStagger(Character actor)
        {
            return actor.IsStaggering();
        }

        /// <summary>
        /// Prefix on OBBERIO's handoff-result handler, with __0 the reply channel, __1 the mob, __2
        /// success and __3 the reason. For an "attacking" failure from the mob's current owner on
        /// an overridden mob with a player target and a pending transfer, it stores now + 6 in
        /// __state for the postfix.
        /// </summary>
        private static void ResultPrefix(ZRpc __0, ZDOID __1, bool __2, string __3, out double __state)
        {
            __state = 0;
            if (ObberioMobHandoff.Completing) return;
            if (__2 || __3 != "attacking" || __0 == null ||
                !Enabled || Obberio == null || ZDOMan.instance == null ||
                !ZNet.instance || !ZNet.instance.IsDedicated() ||
                !ReferenceEquals(world, ZDOMan.instance) ||
                !ReferenceEquals(network, ZNet.instance))
                return;
            try
            {
                if (!Active) return;
                ZDO data = world.GetZDO(__1);
                ZDOID target;
                if (!Eligible(data) || !ShouldOverride(__1) ||
                    !ReadTarget(data, out target) || target.IsNone())
                    return;
                ZNetPeer owner = network.GetPeer(data.GetOwner());
                if (owner == null || !ReferenceEquals(owner.m_rpc, __0))
                    return;
                double now = Time.realtimeSinceStartupAsDouble;
                if (Obberio.Pending(__1, now))
                    __state = now + 6;
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// After such a rejection, it removes a cooldown ending between the prefix time + 6 and the
        /// current time + 6. That window matches only a six-second cooldown written during this
        /// call; an older or longer cooldown stays. It then records the rejection for the retry
        /// rendezvous.
        /// </summary>
        private static void ResultPostfix(ZDOID __1, double __state)
        {
            if (__state <= 0 || !Enabled || Obberio == null ||
                !ReferenceEquals(world, ZDOMan.instance) ||
                !ReferenceEquals(network, ZNet.instance))
                return;
            double cooldown;
            double now = Time.realtimeSinceStartupAsDouble;
            if (Obberio.Cooldowns.TryGetValue(__1, out cooldown) &&
                cooldown >= __state && cooldown <= now + 6)
                Obberio.Cooldowns.Remove(__1);
            HandoffAttackRejected(__1);
        }

        /// <summary>
        /// Marks a watched, overridden mob's transfer as rejected for attacking. If the owner
        /// already reported the attack ended, both flags clear and the decision runs again.
        /// ReceiveAttackReady handles the opposite arrival order.
        /// </summary>
        internal static void HandoffAttackRejected(ZDOID id)
        {
            try
            {
                Watch owned;
                ZDO data = world.GetZDO(id);
                ZDOID target;
                if (!Watched(data) || !watching.TryGetValue(id, out owned) ||
                    !ShouldOverride(id) || !ReadTarget(data, out target) ||
                    target.IsNone()) return;
                owned.AttackRejected = true;
                if (owned.AttackReady)
                {
                    owned.AttackReady = owned.AttackRejected = false;
                    ProcessTargetEvent(data, target);
                }
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Postfix on OBBERIO's veto, with __0 the mob, __1 a peer id and __result the refusal
        /// reason or null. It adds "friendly creature" refusals and arms retries for "attacking"
        /// ones. On a confirmed client owning a watched mob it refuses while the boundary reports
        /// an attack, while the reported target is stale, and for any peer other than the server or
        /// the owner of the AI's current target player.
        /// </summary>
        private static void VetoPostfix(ZDO __0, long __1, ref string __result)
        {
            if (__result == null && Enabled && IsFriendlyCreature(__0))
            {
                __result = "friendly creature";
                return;
            }
            if (__result == "attacking")
            {
                try { RememberAttack(__0, null); }
                catch (Exception error) { Fail(error); }
                return;
            }
            if (__result != null || !Enabled || !ZNet.instance ||
                ZNet.instance.IsDedicated() || !serverConfirmed ||
                !ReferenceEquals(world, ZDOMan.instance) ||
                !ReferenceEquals(network, ZNet.instance) ||
                __0 == null || !Watched(__0) ||
                __0.GetOwner() != ZDOMan.GetSessionID())
                return;
            try
            {
                if (!Eligible(__0)) return;
                Character creature = LoadedCharacter(__0);
                if (ObberioTargetBoundary.Busy(creature))
                {
                    __result = "attacking";
                    RememberAttack(__0, creature);
                }
                else if (ReadTarget(__0, out ZDOID observed) &&
                    ObberioMobHandoff.StaleTarget(__0, observed))
                    __result = "AI target changed";
                else
                {
                    ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
                    // Handing to the server is never refused here.
                    if (serverPeer != null && serverPeer.m_server &&
                        serverPeer.IsReady() && __1 == serverPeer.m_uid)
                        return;
                    ZNetView view = ZNetScene.instance
                        ? ZNetScene.instance.FindInstance(__0)
                        : null;
                    BaseAI ai = view
                        ? view.GetComponent<BaseAI>()
                        : null;
                    if (!Watching(ai))
                        return;
                    Player target = ai.GetTargetCreature() as Player;
                    if (!target || target.IsDead())
                        return;
                    ZNetView playerView = target.GetComponent<ZNetView>();
                    ZDO playerData = playerView && playerView.IsValid()
                        ? playerView.GetZDO()
                        : null;
                    if (playerData == null || !playerData.IsValid() ||
                        !ReferenceEquals(
                            world.GetZDO(playerData.m_uid), playerData))
                        return;
                    long current = playerData.GetOwner();
                    // A target player owned by 0 gives no refusal, since it names no owner to
                    // compare.
                    if (current != 0 && __1 != current)
                        __result = "AI target changed";
                }
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Prefix on Character.RPC_Damage on the server. For a non-friendly mob it just forwarded,
        /// no longer owns, and whose forward is still current, it relays the hit to the new owner
        /// and skips local handling. A stale forward is dropped and handled normally. __runOriginal
        /// false is kept false so an earlier skip stands.
        /// </summary>
        private static bool DamagePrefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal)
                return false;
            if (!Enabled || forwarded.Count == 0 || !ZNet.instance ||
                !ZNet.instance.IsDedicated() ||
                !__instance || hit == null)
                return true;
            try
            {
                if (FriendlyCreatures.IsFriendly(__instance))
                    return true;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || view.IsOwner())
                    return true;
                ZDO data = view.GetZDO();
                Forward owned;
                if (!forwarded.TryGetValue(data.m_uid, out owned))
                    return true;
                if (!ReferenceEquals(world, ZDOMan.instance) ||
                    !ReferenceEquals(network, ZNet.instance) ||
                    !ReferenceEquals(owned.Data, data) ||
                    data.GetOwner() != owned.Owner ||
                    Time.realtimeSinceStartupAsDouble > owned.Until)
                {
                    forwarded.Remove(data.m_uid);
                    return true;
                }
                ZNetPeer peer = ZNet.instance.GetPeer(owned.Owner);
                if (peer == null || !peer.IsReady() || !Obberio.Matched(peer))
                    return true;
                // The relay goes only to a ready, OBBERIO-matched owner; otherwise the hit is
                // handled locally.
                view.InvokeRPC(owned.Owner, "RPC_Damage", hit);
                return false;
            }
            catch (Exception error)
            {
                Fail(error);
                return true;
            }
        }

        /// <summary>
        /// Transpiler for OBBERIO's TryHandOff. It copies the IL, remembering the last static field
        /// loaded, and turns the TryGetValue call on the s_lastHitBy dictionary into a call to the
        /// bridge's TargetReader. It accepts exactly one such site, or none when there is exactly
        /// one CombatReason(ZDO, double) call, and throws otherwise. The result then goes through
        /// the handoff send rewrite.
        /// </summary>
        internal static List<CodeInstruction> RewriteTarget(
            IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> result = new List<CodeInstruction>();
            FieldInfo table = null;
            int compatibilitySites = 0;
            int reasonSites = 0;
            foreach (CodeInstruction item in source)
            {
                CodeInstruction copy = new CodeInstruction(item);
                // Tracks the most recent static field load, so a later TryGetValue can be tied to
                // the dictionary it was called on.
                if (copy.opcode == OpCodes.Ldsfld)
                    table = copy.operand as FieldInfo;
                MethodInfo method = copy.operand as MethodInfo;
                if (method != null && method.IsStatic &&
                    method.DeclaringType == Obberio.TryHandOff.DeclaringType &&
                    method.Name == "CombatReason" &&
                    method.ReturnType == typeof(string))
                {
                    ParameterInfo[] ps = method.GetParameters();
                    if (ps.Length == 2 && ps[0].ParameterType == typeof(ZDO) &&
                        ps[1].ParameterType == typeof(double)) reasonSites++;
                }
                if (table != null && table.Name == "s_lastHitBy" &&
                    method != null && method.Name == "TryGetValue" &&
                    method.DeclaringType == table.FieldType)
                {
                    // Rewritten as a static call with the same stack shape: the dictionary, key
                    // and out slot become TargetReader's arguments.
                    copy.opcode = OpCodes.Call;
                    copy.operand = Obberio.TargetReader;
                    compatibilitySites++;
                }
                result.Add(copy);
            }
            if (compatibilitySites != 1 &&
                (compatibilitySites != 0 || reasonSites != 1))
                throw new NotSupportedException(
                    "OBBERIO combat target read changed.");
            return ObberioMobHandoff.RewriteSend(result);
        }

        /// <summary>
        /// Transpiler for OBBERIO's veto. It replaces the dictionary TryGetValue, Held, InAttack
        /// and IsStaggering calls with LocalHit, NativeHeld, NativeAttack and NativeStagger, and
        /// requires exactly one site of each, throwing otherwise. The boss policy then applies its
        /// own rewrite.
        /// </summary>
        internal static List<CodeInstruction> RewriteVeto(
            IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> result = new List<CodeInstruction>();
            int hit = 0;
            int held = 0;
            int attack = 0;
            int stagger = 0;
            MethodInfo tryGet = AccessTools.Method(
                typeof(Dictionary<ZDOID, double>), "TryGetValue");
            MethodInfo inAttack = AccessTools.Method(typeof(Character), "InAttack");
            MethodInfo isStaggering = AccessTools.Method(
                typeof(Character), "IsStaggering");
            foreach (CodeInstruction item in source)
            {
                CodeInstruction copy = new CodeInstruction(item);
                if (tryGet.Equals(copy.operand))
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(
                        typeof(ObberioCombatOwnership), "LocalHit");
                    hit++;
                }
                else if (Obberio.Held.Method.Equals(copy.operand))
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(
                        typeof(ObberioCombatOwnership), "NativeHeld");
                    held++;
                }
                else if (inAttack.Equals(copy.operand))
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(
                        typeof(ObberioCombatOwnership), "NativeAttack");
                    attack++;
                }
                else if (isStaggering.Equals(copy.operand))
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(
                        typeof(ObberioCombatOwnership), "NativeStagger");
                    stagger++;
                }
                result.Add(copy);
            }
            if (hit != 1 || held != 1 || attack != 1 || stagger != 1)
                throw new NotSupportedException("OBBERIO combat-veto contract changed.");
            return ObberioBossPolicy.RewriteVeto(result);
        }

        /// <summary>
        /// Transpiler for ZDOMan.ReleaseNearbyZDOS: both SetOwner(long) calls become
        /// NativeSetOwner(ZDO, long), which takes the same stack arguments. Any count other than
        /// two throws.
        /// </summary>
        internal static List<CodeInstruction> RewriteNativeOwner(
            IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> result = new List<CodeInstruction>();
            int sites = 0;
            MethodInfo setOwner = AccessTools.Method(typeof(ZDO), "SetOwner", new[] { typeof(long) });
            foreach (CodeInstruction item in source)
            {
                CodeInstruction copy = new CodeInstruction(item);
                if (setOwner.Equals(copy.operand))
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(
                        typeof(ObberioCombatOwnership), "NativeSetOwner");
                    sites++;
                }
                result.Add(copy);
            }
            if (sites != 2)
                throw new NotSupportedException("Native ownership writes changed.");
            return result;
        }

        /// <summary>
        /// A target report: the ZDO object, owner and owner revision it was made under, the
        /// reported target, and the highest boundary token applied (0 for plain RPC reports).
        /// </summary>
        private sealed class Report
        {
            internal ZDO Data;
            internal long Owner;
            internal uint Revision;
            internal long BoundaryToken;
            internal ZDOID Target;
        }

        /// <summary>
        /// Server lease: the held ZDO object, the peer to return it to, the owner and revision it
        /// was taken from, the request time for the five-second timeout, the pass it was last
        /// handled in, and whether it came from default ownership.
        /// </summary>
        private sealed class Lease
        {
            internal ZDO Data;
            internal long ReturnPeer;
            internal long SourceOwner;
            internal uint SourceRevision;
            internal double Requested;
            internal uint Pass;
            internal bool Initial;
        }

        /// <summary>
        /// Forwarding record for a mob the server gave away: the ZDO object, its new owner and the
        /// time until which damage is relayed.
        /// </summary>
        private sealed class Forward
        {
            internal ZDO Data;
            internal long Owner;
            internal double Until;
        }

        /// <summary>
        /// Watch state for a mob under one ownership: ZDO, owner, revision, last pass it was marked
        /// in, whether the owner has reported, and the two flags of the attack-retry rendezvous.
        /// </summary>
        private sealed class Watch
        {
            internal ZDO Data;
            internal long Owner;
            internal uint Revision;
            internal uint Pass;
            internal bool Acknowledged;
            internal bool AttackRejected;
            internal bool AttackReady;
        }
        /// <summary>
        /// Cached Character for a live ZNetView, held in a weak table keyed by the view.
        /// </summary>
        private sealed class FactionActor
        {
            internal Character Actor;
        }

        /// <summary>
        /// Ownership (ZDO, owner, revision) under which CompletedAi last scheduled a report for an
        /// AI.
        /// </summary>
        private sealed class AiPass
        {
            internal ZDO Data;
            internal long Owner;
            internal uint Revision;
        }
    }
}
