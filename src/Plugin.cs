/*
 * Bootstraps the plugin. It binds every config entry on each machine. On a batch-mode server with
 * the networking plugin loaded, it applies that plugin's session settings, starts the grid
 * protocol, and builds the AuthorityController together with its Harmony patches. Clients stay
 * idle until ApplyServerSession delivers the server's choices. Start runs after every Awake,
 * registers live config commands, and starts mob ownership through InitializeOwnership when Awake
 * left the mod enabled; clients reach the same method through ApplyServerSession with client set
 * to true. The static instance field lets most internal static members reach this object, and they
 * fall back to a no-op or a default once it is gone.
 */
namespace TooManyLags;

using System;
using System.Reflection;
using System.Reflection.Emit;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

using HarmonyLib;

using UnityEngine;

using TooManyLags.GridHandoffs;
using TooManyLags.PlayerSimulation;
using TooManyLags.TextEditing;

/// <summary>
/// BepInEx refuses to load this plugin next to either incompatible id and requires the networking
/// plugin. It also orders loading after the three soft dependencies when they are installed, so
/// their PluginInfos entries and instances already exist when Awake looks them up.
/// </summary>
[BepInPlugin(Id, "TooManyLags - FiresGhettoNetworking Addon", Version)]
[BepInIncompatibility("botanic.server.authority")]
[BepInIncompatibility("botanic.server.buildings")]
[BepInDependency("com.Fire.FiresGhettoNetworkMod", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("MidnightsFX.ValheimCommunityPatch", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.pup.instancecombiner.safe", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("botanic.pup.patch", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Used as the Harmony id prefix. The main, config, layout and camera Harmony instances each
    /// append their own suffix, so UnpatchSelf on one of them leaves the others' patches in place.
    /// </summary>
    internal const string Id = "botanic.toomanylags.fgnaddon";
    internal const string Version = "2.0.0";
    /// <summary>
    /// Chainloader key of the hard-dependency networking plugin, whose assembly and Config are
    /// passed to most of the Obberio helpers below.
    /// </summary>
    internal const string ObberioId = "com.Fire.FiresGhettoNetworkMod";
    internal const string PupId = "com.pup.instancecombiner.safe";
    /// <summary>
    /// Singleton reference used by the internal static members. It is cleared in OnDestroy only
    /// when it still points at this object.
    /// </summary>
    private static Plugin? instance;
    /// <summary>
    /// Non-null only on a server where Awake got through every early exit and built the grid.
    /// OwnerStatus and ApplyLiveSetting test it before use.
    /// </summary>
    internal static AuthorityController? Controller;
    /// <summary>
    /// Mirrors the EnableLogs entry. It is set in Awake and again by the live EnableLogs command,
    /// and OwnerStatus refuses to answer while it is false.
    /// </summary>
    internal static bool Diagnostics;

    /// <summary>
    /// Holds either the bulk server patches created in Awake (id Id) or the client camera patches
    /// (id Id + ".camera"); Cleanup unpatches whichever is stored.
    /// </summary>
    private Harmony? harmony;
    /// <summary>
    /// Config console patches live under their own id, so Cleanup and session teardown never remove
    /// live configuration. Only OnDestroy unpatches them.
    /// </summary>
    private Harmony? configHarmony;
    /// <summary>
    /// Patch on ConfigFile.Save, created before any entry is bound and kept until OnDestroy.
    /// </summary>
    private Harmony? layoutHarmony;
    private ConfigCommands? commands;
    private bool logs;
    private bool enabledMod;
    private CameraPublisher? camera;
    private PluginInfo? networkPlugin;
    /// <summary>
    /// True when NoServerSideSimulation is set on the server, or when the server announced that
    /// mode to a client through ApplyServerSession.
    /// </summary>
    private bool playerSimulation;
    private bool autoConfigureObberio;
    private bool gridProtocol;
    private bool configuredAI;
    private bool mobVisualBridge;
    /// <summary>
    /// Client-only latch. The first ApplyServerSession call sets it, so later calls are ignored
    /// until ClearClientSession resets it.
    /// </summary>
    private bool sessionStarted;
    /// <summary>
    /// Disposable returned by ObberioSessionSettings.ApplyClient. It is disposed once in
    /// ClearClientSession.
    /// </summary>
    private IDisposable? clientOverrides;
    private IDisposable? communityPatchCompatibility;
    /// <summary>
    /// On clients, the MobPolicyHandoff from InitializeOwnership is kept here instead of being
    /// committed, and it is disposed when the client session is cleared.
    /// </summary>
    private MobPolicyHandoff? clientTakeover;
    private TooManyLags.PupCompatibility.Plugin? pupCompatibility;

    /// <summary>
    /// Must run before the first Config.Bind. Patching ConfigFile.Save hooks every ConfigFile in
    /// the process, not only this plugin's, and BeforeSave runs as a prefix ahead of each save.
    /// </summary>
    private void PrepareConfiguration() {
        ConfigLayout.Prepare(Config, Version);
        this.layoutHarmony = new Harmony(Id + ".configlayout");
        this.layoutHarmony.Patch(AccessTools.Method(typeof(ConfigFile), "Save"),
            new HarmonyMethod(typeof(ConfigLayout), nameof(ConfigLayout.BeforeSave)));
    }

    /// <summary>
    /// Every entry is bound on every machine before any early exit, so clients and inactive servers
    /// still get a complete config file. The early exits are: networking plugin missing, not batch
    /// mode (clients) or Enabled=false, session settings failing, player-simulation mode, a missing
    /// grid protocol, and no managed categories.
    /// </summary>
    private void Awake() {
        PrepareConfiguration();
        // Set after PrepareConfiguration and before the binds, so static callbacks that run during
        // the rest of Awake can already see the instance.
        instance = this;
        bool automaticObberio = Config.Bind("00 - General", "AutoConfigureFiresGhettoNetworking", true,
            "Server only; restart required. true (default): automatically apply the required FiresGhettoNetworking session settings and start/stop its Server-Side Simulation for an easy quick start. false: no automatic setup; configure FiresGhettoNetworking on the server and clients yourself for the TML features you use. TML ownership patches and handoff safeguards remain active. Clients follow this server setting.").Value;
        bool serverInteractives = Config.Bind("01 - Simulation Settings", "ServerOwnedInteractivesByDefault", false,
            "Server only; restart required. Simulation settings and exit retention only distribute CPU load between server and clients. They do not affect perceived latency. true: server default for managed interactions/idle tamed animals; false: vanilla default. Requires Server-Side Simulation.").Value;
        bool serverStructures = Config.Bind("01 - Simulation Settings", "ServerOwnedStaticBuildingsByDefault", false,
            "Server only; restart required. true: server default for eligible non-interactive buildings and fixed world objects; false: vanilla default. PhysicsObjects separately controls movable world props and sources of physical successors. UseGridForStaticBuildings lets nearby clients share static simulation. Requires Server-Side Simulation.").Value;
        bool staticCells = Config.Bind("01 - Simulation Settings", "UseGridForStaticBuildings", false,
            "Server only; restart required. Include eligible non-interactive buildings and fixed world objects in the grid, independently of ServerOwnedStaticBuildingsByDefault. That setting selects the default outside player fields; empty fields follow KeepOwnershipOnCellExit. PhysicsObjects uses interactive rules instead. PUP FPS clusters stay excluded; PUP FPS is optional. Requires Server-Side Simulation.").Value;
        bool pluginEnabled = Config.Bind("00 - General", "Enabled", true,
            "Server only; restart required. Enable TooManyLags for this server session. Clients follow the server; their local value is ignored. Handoff safeguards are always active with Server-Side Simulation. Later sections contain tuned defaults; adjust only when needed.").Value;
        bool configuredAI = Config.Bind("03 - AI Mob Ownership", "EnableAIOwnership", true,
            "Server only; restart required. Enable target-based Hostile Mob ownership. Clients follow the server; their local value is ignored. Attacks block transfers until attack end.").Value;
        bool visualBridge = Config.Bind("03 - AI Mob Ownership", "EnableMobHandoffVisualBridge", true,
            "Server only; restart required. Continue native enemy simulation locally during ownership handoffs, replay the recording more slowly, then blend into the new owner's simulation at matching progress. Nearby compatible observers can share the recording. Hitboxes, nameplates and attached effects follow the displayed enemy. Preview attacks are visual only. Timing adapts to latency and owner simulation speed; late updates can require waiting. Update server and all clients together. false: native presentation.").Value;
        bool noServerSimulation = Config.Bind("01 - Simulation Settings", "NoServerSideSimulation", false,
            "Server only; restart required. Recommended for dedicated servers with a weak or already overloaded CPU. true: disable FiresGhettoNetworking Server-Side Simulation and keep simulation on players; shared fields prefer the player with lower latency. Functionality is limited: no server ownership, and server-owned building/default/refill options are ignored. false: full Server-Side Simulation mode.").Value;
        logs = Config.Bind("09 - Logs", "EnableLogs", false,
            "Local to this server/client. Live console: tml_config EnableLogs true/false. Enables on-demand status commands, without continuous informational logging. Off skips optional diagnostic work; real errors and warnings are always reported.").Value;
        Diagnostics = logs;
        bool pupCompatibility = Config.Bind("08 - PUP FPS Compatibility", "EnablePupCompatibility", true,
            "Local to this server/client; restart required. Built-in PUP FPS collision, building-stability and FiresGhettoNetworking handoff safeguards. Automatically inactive without the required mods or when a separate BotanicPupPatch supplies the guards. Inactive mode installs no guard hooks and does no runtime work. AI ownership remains controlled by section 03.").Value;
        bool refillStations = Config.Bind("02 - Default Ownership and Overrides", "ServerOwnedRefillStations", false,
            "Server only; restart required. Keep enabled refill stations server-owned, even inside player fields: smelters, cooking/fire stations, fermenters, shield generators and turrets. false: grid rules with 1 second of protection, renewed by each observed refill. Ignored with NoServerSideSimulation=true.").Value;
        bool serverMobs = Config.Bind("02 - Default Ownership and Overrides", "ServerOwnedMobsByDefault", false,
            "Server only; restart required. Give idle tamed animals a server default outside player fields, even when the interactive default is off. Fixed mob spawners also default to the server and stay outside the grid; ambient spawning stays native. Hostile Mobs without a player target use guarded server handoffs (requires EnableAIOwnership); player targets keep normal target ownership. Friendly magic summons, bosses and active riding/following stay excluded. Requires Server-Side Simulation; can increase server CPU usage.").Value;
        float cell = Config.Bind<float>("04 - Grid Settings", "GridCellSizeMeters", 4f, new ConfigDescription(
            "Server only; restart required. Defaults should work well. Larger grids are recommended for poor connections: they give handoffs more lead time, covering more objects. Cell size in metres: 4, 6.4, 8 or 16; 4 requires a rounded grid. Does not change vanilla/PUP loading distances.",
            new AcceptableValueList<float>(4f, 6.4f, 8f, 16f))).Value;
        ConfigEntry<string> coverageEntry = Config.Bind("04 - Grid Settings", "GridCoveragePattern", "Rounded7x7", new ConfigDescription(
            "Server only; restart required. Base shape: Square3x3 is square; Rounded5x5/Rounded7x7 are rounded. With KeepOwnershipOnCellExit=true, directional mode omits central and far rear fields; false keeps the complete shape. Overlaps use the server, or a lower-latency player with NoServerSideSimulation=true.",
            new AcceptableValueList<string>("Rounded5x5", "Square3x3", "Rounded7x7")));
        string pattern = coverageEntry.Value;
        // A 4-metre cell with the square pattern is rewritten and saved as Rounded5x5. For
        // example, cell=4 and "Square3x3" becomes "Rounded5x5", while cell=8 and "Square3x3" stays
        // square.
        if (cell == 4f && pattern == "Square3x3") {
            pattern = "Rounded5x5";
            coverageEntry.Value = pattern;
        }
        // Only the two rounded names are matched explicitly; any other string becomes Square3x3.
        var coveragePattern = pattern == "Rounded7x7" ? GridCoveragePattern.Rounded7x7
            : pattern == "Rounded5x5" ? GridCoveragePattern.Rounded5x5 : GridCoveragePattern.Square3x3;
        bool useDirectionalGrid = Config.Bind("05 - Directional Grid Mode", "DirectionalGridMode", true,
            "Server only; restart required. true: camera-directed grid with the timers below and the overlap angle in section 07. false: full grid from section 06. Missing camera data uses character heading. Stationary players still count.").Value;
        float innerDelay = Config.Bind("05 - Directional Grid Mode", "InnerTransitionDelaySeconds", 0f, new ConfigDescription(
            "Server only; live console supported. Red: six inner fields with KeepOwnershipOnCellExit=true; a full 3x3 centre with false. Delay in seconds for new requests; 0 allowed. Handoff protection remains active.",
            new AcceptableValueRange<float>(0f, 30f))).Value;
        float forwardDelay = Config.Bind("05 - Directional Grid Mode", "ForwardTransitionDelaySeconds", 0.2f, new ConfigDescription(
            "Server only; live console supported. Orange: one extra three-cell row ahead of red. Active only with 4-metre cells and Rounded5x5/Rounded7x7. Delay in seconds for new requests; 0 allowed. The farthest 7x7 row stays yellow.",
            new AcceptableValueRange<float>(0f, 30f))).Value;
        float outerDelay = Config.Bind("05 - Directional Grid Mode", "OuterTransitionDelaySeconds", 3f, new ConfigDescription(
            "Server only; live console supported. Yellow: remaining active fields. Delay in seconds for new requests. With KeepOwnershipOnCellExit=true, white rear fields make no request; false covers the full shape. Overlaps use the earliest still-valid request deadline.",
            new AcceptableValueRange<float>(0f, 30f))).Value;
        float overlapCooldown = Config.Bind("05 - Directional Grid Mode", "ServerOverlapCooldownSeconds", 1f,
            new ConfigDescription("Server only; live console supported. After a directional-grid overlap assigns a field to the server, ignore new grid ownership decisions for this many seconds. Expiry alone causes no transfer; the next movement/heading update can request the field again. 0 disables. Empty fields/native release and usage protection remain unchanged. Ignored without Server-Side Simulation. New cooldowns use the updated value.",
                new AcceptableValueRange<float>(0f, 30f))).Value;
        // The acceptable range starts at 1, unlike the other delays, which start at 0. The NaN and
        // infinity check below falls back to the 2-second default.
        float fullDelay = Config.Bind("06 - Full Grid Mode", "TransitionDelaySeconds", 2f, new ConfigDescription(
            "Server only; live console supported. Only with DirectionalGridMode=false: one delay in seconds for new full-grid requests. Active use and safe handoffs may require more time.",
            new AcceptableValueRange<float>(1f, 30f))).Value;
        if (float.IsNaN(fullDelay) || float.IsInfinity(fullDelay)) {
            fullDelay = 2f;
        }
        // A non-finite interval falls back to 0.1 seconds, the entry's default.
        float interval = Config.Bind("04 - Grid Settings", "MovementRotationCheckIntervalSeconds", 0.1f, new ConfigDescription(
            "Server only; live console supported. Check interval in seconds for movement and fallback heading. Received camera-coverage changes request an immediate pass. Only changed coverage requests fields; existing timers/handoffs also progress while standing.",
            new AcceptableValueRange<float>(0.05f, 5f))).Value;
        if (float.IsNaN(interval) || float.IsInfinity(interval)) {
            interval = 0.1f;
        }
        // The entry object is kept so that Awake can later force the stored value back to true
        // when returns on exit are impossible.
        ConfigEntry<bool> retainOwnershipEntry = Config.Bind("01 - Simulation Settings", "KeepOwnershipOnCellExit", true,
            "Server only; restart required. true: keep vacated fields, gradually sharing CPU load between clients/server. false: return to server defaults; requires Server-Side Simulation and an interactive/static server default. false also keeps the full directional footprint. Ownership transfers use bandwidth; false can substantially increase traffic through extra server returns and later player claims, especially while moving through dense areas. Native region release still applies.");
        bool retainOwnership = retainOwnershipEntry.Value;
        // Builds a flags mask from one bool entry per Kinds value, each defaulting to true. None
        // and StaticBuildings get no entry; static buildings come from the two separate settings
        // above. If every category entry is false, the mask stays None.
        Kinds categories = Kinds.None;
        foreach (Kinds kind in Enum.GetValues(typeof(Kinds))) {
            if (kind == Kinds.None || kind == Kinds.StaticBuildings) {
                continue;
            }
            if (Config.Bind("10 - Object Categories", kind.ToString(), true, ObjectDescription(kind)).Value) {
                categories |= kind;
            }
        }
        // Bound only so that the entry exists. Its value is read later through CameraInterval,
        // both for the client publisher and for live broadcasts.
        Config.Bind<float>("07 - Camera Heading", "CameraHeadingCheckIntervalSeconds", 0.05f, new ConfigDescription(
            "Server only; live console supported. Camera check interval in seconds, sent to all clients. Client value is ignored. 0.05 allows up to 20 checks per second; only coverage changes are sent. Server grid timing is in section 04.",
            new AcceptableValueRange<float>(0.05f, 5f)));
        float cameraOverlap = Config.Bind("07 - Camera Heading", "CameraDirectionOverlapDegrees", 30f, new ConfigDescription(
            "Server only; live console supported. Base angular overlap of adjacent directions, sent to clients. 0: one base direction; 30: default; 45: two. Rotation prediction can add one direction. Character-heading fallback uses the same angle.",
            new AcceptableValueRange<float>(0f, 45f))).Value;
        float cameraPrediction = Config.Bind("07 - Camera Heading", "CameraRotationPredictionSeconds", 0.1f, new ConfigDescription(
            "Server only; live console supported. Predict camera rotation this many seconds ahead. Adds at most one adjacent direction; new fields use the inner/red delay. Keeps current coverage and handoff protection. 0 disables. Requires updated clients; character fallback is unchanged.",
            new AcceptableValueRange<float>(0f, 0.5f))).Value;
        // Applies the server's camera overlap and prediction immediately. Live changes call the
        // same Configure method again from ApplyLiveSetting.
        CameraHeading.Configure(cameraOverlap, cameraPrediction);
        ConfigLayout.Finish(Config);
        mobVisualBridge = visualBridge;
        autoConfigureObberio = automaticObberio;
        // Null when the plugin under PupId is not loaded. Both PupCompatibility.Plugin.Start and
        // MobCollisionReadiness.Start receive it as is.
        var pupInstance = Chainloader.PluginInfos.TryGetValue(PupId, out var pup) ? pup.Instance : null;
        // A separately loaded BotanicPupPatch supplies these guards itself.
        bool basePatchLoaded = ((Chainloader.PluginInfos.TryGetValue("botanic.pup.patch", out var patchInfo) && patchInfo.Instance)
            || (Chainloader.PluginInfos.TryGetValue("ixvilin.pup.cartguard", out patchInfo) && patchInfo.Instance));
        // Runs before the networking-plugin check, so the local compatibility layer starts even on
        // clients and on servers where the rest of TML stays inactive. Without a live networking
        // instance, it receives a null assembly.
        this.pupCompatibility = TooManyLags.PupCompatibility.Plugin.Start(pupCompatibility,
            pupInstance, Chainloader.PluginInfos.TryGetValue(ObberioId, out var networkInfo) && networkInfo.Instance ? networkInfo.Instance.GetType().Assembly : null, basePatchLoaded);
        this.configuredAI = configuredAI;
        // A missing or destroyed networking plugin leaves enabledMod false. Start then also
        // returns early, because it repeats the same instance check.
        if (!Chainloader.PluginInfos.TryGetValue(ObberioId, out networkPlugin) || !networkPlugin!.Instance) {
            enabledMod = false;
            Logger.LogWarning("TooManyLags inactive: FiresGhettoNetworking is not loaded.");
            return;
        }
        // Clients (not batch mode) and disabled servers stop here with enabledMod still false. A
        // client becomes active only through ApplyServerSession.
        if (!Application.isBatchMode || !pluginEnabled) {
            return;
        }
        MobCollisionReadiness.Start(pupInstance, pupCompatibility);
        enabledMod = true;
        // From here on, playerSimulation selects the mode without server simulation, where the
        // grid controller is never built.
        playerSimulation = noServerSimulation;
        // A return on cell exit needs server simulation plus a server default for interactive or
        // static objects. For example, with NoServerSideSimulation=true and
        // KeepOwnershipOnCellExit=false, the stored value is flipped back to true.
        if (!retainOwnership && !ConfigCommands.CanReturnOnExit(!playerSimulation, serverInteractives, serverStructures)) {
            retainOwnership = true;
            retainOwnershipEntry.Value = true;
            Logger.LogWarning("KeepOwnershipOnCellExit forced to true: cell returns require Server-Side Simulation and server-default ownership for interactive or static objects.");
        }
        try {
            // Scene coordination with the community patch starts only with automatic setup, full
            // server simulation, no "dev.ontrigger.vpo" plugin, and a live community-patch
            // instance.
            bool vpoCombinerLoaded = Chainloader.PluginInfos.ContainsKey("dev.ontrigger.vpo");
            if (autoConfigureObberio && !playerSimulation && !vpoCombinerLoaded && Chainloader.PluginInfos.TryGetValue("MidnightsFX.ValheimCommunityPatch", out var communityPatch) && communityPatch.Instance) {
                communityPatchCompatibility = CommunityPatchSceneCompatibility.Start(
                    networkPlugin!.Instance.GetType().Assembly, communityPatch.Instance.GetType().Assembly);
            }
            // The return value reports whether server simulation was started for this session. It
            // only decides whether the warning below is logged.
            bool serverSimulationStarted = ObberioSessionSettings.Apply(networkPlugin!.Instance.GetType().Assembly,
                    networkPlugin.Instance.Config,
                    Application.isBatchMode, configuredAI, vpoCombinerLoaded,
                    playerSimulation,
                    autoConfigureObberio);
            if (communityPatchCompatibility != null) {
                Logger.LogWarning("TooManyLags coordinated CommunityPatch scene scheduling for this server session. FiresGhettoNetworking manages player areas; CommunityPatch's unload crash guard and unrelated fixes retain their settings.");
            }
            if (serverSimulationStarted) {
                Logger.LogWarning("TooManyLags enabled FiresGhettoNetworking Server-Side Simulation for this session. This can increase server CPU usage; its saved config is unchanged.");
            }
        } catch (Exception error) {
            if (communityPatchCompatibility != null) {
                communityPatchCompatibility.Dispose();
                communityPatchCompatibility = null;
            }
            enabledMod = false;
            Logger.LogWarning("TooManyLags inactive: required OBBERIO session settings could not be applied. " + error.GetBaseException());
            return;
        }
        // The grid protocol is used only with server simulation. If it fails, Protocol.Stop clears
        // any partial start and gridProtocol stays false, which disables the grid branch below.
        if (!playerSimulation) {
            try {
                Protocol.Start(networkPlugin!.Instance.GetType().Assembly);
                gridProtocol = true;
            } catch (Exception error) {
                Protocol.Stop();
                Logger.LogWarning("Interactive ownership inactive: grid handoff safeguards unavailable. " + error.GetBaseException());
            }
        }
        if (playerSimulation) {
            return;
        }
        if (!gridProtocol) {
            return;
        }
        // Nothing to manage: no server-owned or grid static buildings and an empty category mask.
        // The Controller then stays null, and OwnerStatus reports the grid as unavailable.
        if (!serverStructures && !staticCells && categories == Kinds.None) {
            return;
        }
        try {
            var runtimePlugin = networkPlugin!;
            var bridge = new CompatibilityBridge(runtimePlugin.Instance);
            // A bridge that is not configured throws into the catch below. There the object grid
            // is dropped and native ownership is kept.
            if (!bridge.Configured()) {
                throw new NotSupportedException("Required OBBERIO session settings are unavailable. " + bridge.State());
            }
            // Constructed and discarded. Any exception from its constructor lands in the catch
            // below before the Controller or any patch exists.
            _ = new ObberioOwnerHandoff(bridge.Assembly, 1L);

            // Fault and RequestFault are handed over as callbacks, so the controller's failures
            // reach this plugin's logger.
            Controller = new AuthorityController(categories, fullDelay, bridge, Fault,
                serverStructures, RequestFault, interval, serverInteractives, refillStations,
                cell, coveragePattern, retainOwnership, useDirectionalGrid, innerDelay, outerDelay, forwardDelay,
                overlapCooldown, serverMobs, staticCells);
            // Both rewrites work on the original instruction lists of the game methods and run
            // before any patch is applied. If either throws, the catch leaves the game methods
            // unpatched.
            OwnershipTranspiler.Rewrite(PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS")),
                AccessTools.Method(typeof(OwnershipPatch), nameof(OwnershipPatch.Persistent)));
            PickableServerPatch.Rewrite(PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(Pickable), "RPC_Pick")));
            harmony = new Harmony(Id);
            // Patches every [HarmonyPatch] type whose namespace is exactly this one; types in
            // sub-namespaces are not picked up. The three config patches are excluded here because
            // Start applies them under the separate config Harmony id. GainPatch is excluded from
            // this bulk pass as well.
            foreach (var type in typeof(Plugin).Assembly.GetTypes()) {
                if (type.Namespace == typeof(Plugin).Namespace && type != typeof(PhysicsObjects.GainPatch)
                        && type != typeof(ConfigConnectionPatch) && type != typeof(ConfigShutdownPatch)
                        && type != typeof(ConfigReadyPatch)
                        && Attribute.IsDefined(type, typeof(HarmonyPatch))) {
                    harmony.CreateClassProcessor(type).Patch();
                }
            }
            ObberioRpcIntegration.Install(harmony, runtimePlugin.Instance.GetType().Assembly);
        } catch (Exception error) {
            if (Controller != null) {
                Controller.Reset();
            }
            Controller = null;
            Cleanup();
            Logger.LogWarning("TooManyLags object grid inactive; native ownership retained. " + error.GetBaseException());
        }
    }

    /// <summary>
    /// Runs after all plugins' Awake, on both clients and servers, when the networking instance is
    /// alive. Live configuration is set up even when the mod itself is inactive.
    /// </summary>
    private void Start() {
        if (networkPlugin == null || !networkPlugin.Instance) {
            return;
        }
        try {
            commands = new ConfigCommands(Config, ApplyLiveSetting);
            ConfigConsole.Register();
            configHarmony = new Harmony(Id + ".config");
            configHarmony.CreateClassProcessor(typeof(ConfigConnectionPatch)).Patch();
            configHarmony.CreateClassProcessor(typeof(ConfigShutdownPatch)).Patch();
            configHarmony.CreateClassProcessor(typeof(ConfigReadyPatch)).Patch();
        } catch (Exception error) {
            configHarmony?.UnpatchSelf();
            commands = null;
            Logger.LogWarning("Live configuration unavailable: " + error.GetBaseException().Message);
        }
        if (!enabledMod) {
            return;
        }
        // Only a server that passed Awake gets here; clients call InitializeOwnership later from
        // ApplyServerSession.
        InitializeOwnership(Config, configuredAI, false);
    }

    /// <summary>
    /// Stops the mob bridge, source, observer and combat subsystems, and clears the three delegates
    /// that InitializeOwnership pointed at MobCombatState.
    /// </summary>
    private static void StopCombatState() {
        MobBridgeProtocol.Stop();
        MobSourceHandoff.Stop();
        MobObserverHandoff.Stop();
        MobCombatState.Stop();
        MobFlightHandoff.CombatTransfer = null;
        MobFlightHandoff.CombatTransferred = null;
        PlayerSimulation.LocalAgent.CombatForward = null;
    }

    /// <summary>
    /// runtimeConfig is the plugin's own Config on the server and the folded per-session copy on
    /// clients. requested is the effective EnableAIOwnership value, and client selects whether the
    /// mob policy takeover is committed or kept for later disposal.
    /// </summary>
    private void InitializeOwnership(ConfigFile runtimeConfig, bool requested, bool client) {
        PluginInfo network = networkPlugin!;
        MobFlightHandoff.Start(network.Instance.GetType().Assembly);
        MobCombatState.Start(network.Instance.GetType().Assembly);
        if (mobVisualBridge) {
            MobBridgeProtocol.Start();
        }
        // Links flight handoff and late damage to combat state. StopCombatState nulls these links
        // again.
        MobFlightHandoff.CombatTransfer = MobCombatState.BeforeTransfer;
        MobFlightHandoff.CombatTransferred = MobCombatState.CompleteTransfer;
        PlayerSimulation.LocalAgent.CombatForward = MobCombatState.HandlesLateDamage;
        // A failure in text-editing protection is only reported; ownership setup continues without
        // it.
        try {
            Protection.Start();
        } catch (Exception error) {
            Report("Text editing protection unavailable: " + error.GetBaseException().Message);
        }
        MobPolicyHandoff? takeover = null;
        try {
            try {
                // Turns false if the takeover cannot begin. That in turn installs combat ownership
                // disabled and suppresses player-simulation mobs.
                bool useMobs = requested;
                try {
                    // With the patch plugin loaded, its Config and its
                    // BotanicPupPatch.ObberioCombatOwnership type (null if absent) are passed on;
                    // otherwise both arguments are null.
                    bool patchLoaded = Chainloader.PluginInfos.TryGetValue("botanic.pup.patch", out var patch)
                        && patch.Instance;
                    takeover = MobPolicyHandoff.Begin(requested, patchLoaded ? patch!.Instance.Config : null,
                        patchLoaded ? patch!.Instance.GetType().Assembly
                            .GetType("BotanicPupPatch.ObberioCombatOwnership", false) : null,
                        network.Instance.GetType().Assembly, network.Metadata.Version);
                } catch (Exception error) {
                    useMobs = false;
                    Logger.LogWarning("TooManyLags mob takeover unavailable. " + error.GetBaseException().Message);
                }
                // Player-simulation mode always installs combat ownership disabled, because there
                // mobs are handled by PlayerSimulation instead.
                ObberioCombatOwnership.Install(runtimeConfig, network.Instance.GetType().Assembly,
                    network.Metadata.Version, useMobs && !playerSimulation);
                // The source handoff is wired only when combat ownership is enabled. Every hook
                // points into ObberioCombatOwnership, except the final publication, which goes
                // through MobNativePublication.
                if (ObberioCombatOwnership.Enabled) {
                    MobSourceHandoff.CommitLocal = ObberioCombatOwnership.SourceCommit;
                    MobSourceHandoff.ValidateLocal = ObberioCombatOwnership.SourceLocalReady;
                    MobSourceHandoff.ResolveDestination = ObberioCombatOwnership.SourceDestination;
                    MobSourceHandoff.AcceptedServer = ObberioCombatOwnership.SourceAccepted;
                    MobSourceHandoff.PublishFinal = MobNativePublication.Send;
                    // Reset first, so a session without the visual bridge doesn't keep a
                    // measurement from an earlier one. When set, a null peer measures as 0
                    // seconds.
                    MobSourceHandoff.RoundtripSeconds = null;
                    if (mobVisualBridge) {
                        MobSourceHandoff.RoundtripSeconds = peer =>
                            peer == null ? 0f : MobBridgeLatency.Measure(peer,
                                ObberioCombatOwnership.Obberio, 0f);
                    }
                    // Cross-links the two timing sources: the visual layer asks the source handoff
                    // for its latency window, and the source handoff asks the visual layer for its
                    // target timing.
                    MobHandoffVisual.LatencyWindow = MobSourceHandoff.PresentationWindow;
                    MobSourceHandoff.PresentationTiming = MobHandoffVisual.TargetTiming;
                    MobSourceHandoff.Start();
                }
                MobObserverHandoff.Start(mobVisualBridge);
                ObberioCombatStatus.Register();
                if (!string.IsNullOrEmpty(ObberioCombatOwnership.StartupError)) {
                    Logger.LogWarning("TooManyLags AI ownership inactive: " + ObberioCombatOwnership.StartupError);
                }
                // Mobs count as enabled only if the takeover succeeded and either
                // player-simulation mode handles them or combat ownership actually installed.
                bool mobsEnabled = useMobs && (playerSimulation || ObberioCombatOwnership.Enabled);
                bool playerMobs = false;
                // On a player-simulation server with mobs, creature balancing is called with false
                // before initialization. The catch below repeats the call with true if
                // initialization throws.
                if (playerSimulation && !client && mobsEnabled) ObberioSessionSettings.CreatureBalancing(network.Instance.GetType().Assembly, network.Instance.Config, false, autoConfigureObberio);
                try {
                    // The third argument is true only on a player-simulation server; clients and
                    // full-simulation servers pass false.
                    PlayerSimulation.Plugin.Initialize(runtimeConfig, network.Instance.GetType().Assembly, playerSimulation && !client, mobsEnabled);
                    // Player-side mob ownership counts only when the local player-simulation
                    // instance exists and reports MobsEnabled.
                    playerMobs = playerSimulation && mobsEnabled && PlayerSimulation.Plugin.Local != null
                        && PlayerSimulation.Plugin.Local.MobsEnabled;
                } catch (Exception error) {
                    PlayerSimulation.Plugin.Stop();
                    if (playerSimulation && !client && mobsEnabled) ObberioSessionSettings.CreatureBalancing(network.Instance.GetType().Assembly, network.Instance.Config, true, autoConfigureObberio);
                    Logger.LogWarning("Player-simulation ownership mode inactive; native "
                        + "ownership retained. " + error.GetBaseException());
                }
                // The takeover is used only when some mob ownership actually started. A server
                // commits it, and the finally block still disposes it. A client moves it into
                // clientTakeover and nulls the local, so finally skips it.
                if (takeover != null && (ObberioCombatOwnership.Enabled || playerMobs)) {
                    if (client) {
                        clientTakeover = takeover;
                        takeover = null;
                    } else {
                        takeover.Commit();
                    }
                }
            } catch (Exception error) {
                ObberioCombatOwnership.Stop();
                PlayerSimulation.Plugin.Stop();
                Logger.LogWarning("TooManyLags optional ownership mode inactive: " + error.GetBaseException());
            }
        } finally {
            if (takeover != null) {
                try {
                    takeover.Dispose();
                } catch (Exception error) {
                    Logger.LogWarning("Previous mob ownership restore failed; native ownership retained. " + error.GetBaseException());
                }
            }
        }
    }

    /// <summary>
    /// ServerSession.Poll runs on clients before the enabledMod check, so it keeps polling while
    /// the client is still inactive.
    /// </summary>
    private void Update() {
        if (!Application.isBatchMode) {
            ServerSession.Poll();
        }
        if (!enabledMod) {
            return;
        }
        // camera is set only on clients in ApplyServerSession, so only clients send ClientHello,
        // and only when the grid protocol started.
        if (camera != null && gridProtocol) {
            Protocol.ClientHello();
        }
        PlayerSimulation.Plugin.Poll();
        Protection.Poll();
    }

    /// <summary>
    /// Runs every frame even when the mod is inactive. Only the protocol flush is tied to
    /// gridProtocol; the mob bridge and visual ticks run unconditionally.
    /// </summary>
    private void LateUpdate() {
        if (gridProtocol) {
            Protocol.FlushDeferred();
        }
        MobBridgeWarmup.Pump();
        MobBridgeVisual.Tick();
        MobBridgeProtocol.PollRate();
        if (MobBridgeProtocol.HasActive) {
            MobBridgeProtocol.Maintain();
        }
        MobHandoffVisual.Tick();
        MobObserverHandoff.Tick();
    }

    /// <summary>
    /// Calls to this method, together with the evaluation of their arguments, are dropped unless
    /// TML_BRIDGE_DIAGNOSTICS is defined where the call is written; the body is empty either way.
    /// </summary>
    [System.Diagnostics.Conditional("TML_BRIDGE_DIAGNOSTICS")]
    internal static void TestLog(string line) {}

    /// <summary>
    /// Bit 1 means enabled, bit 2 mobs active, bit 4 automatic setup disabled, and bit 16
    /// player-simulation mode. For example, an enabled server with combat ownership, automatic
    /// setup and server simulation yields 1|2 = 3. Without an instance or while disabled, the
    /// result is 0.
    /// </summary>
    internal static int SessionFlags() {
        if (!instance || !instance!.enabledMod) {
            return 0;
        }
        // && binds tighter than ||, so player-simulation mobs count only in that mode with a local
        // instance whose MobsEnabled is set.
        bool mobs = ObberioCombatOwnership.Enabled || instance!.playerSimulation && PlayerSimulation.Plugin.Local != null && PlayerSimulation.Plugin.Local.MobsEnabled;
        return 1 | (mobs ? 2 : 0) | (instance!.autoConfigureObberio ? 0 : 4) | (instance!.playerSimulation ? 16 : 0);
    }

    /// <summary>
    /// Adds bit 8 when the visual bridge is configured. The server in the SessionFlags example
    /// would then report 3|8 = 11.
    /// </summary>
    internal static int VisualSessionFlags() {
        return SessionFlags() | (instance && instance!.enabledMod && instance!.mobVisualBridge ? 8 : 0);
    }

    /// <summary>
    /// Only acts while enabled with a live networking instance. Either the bridge protocol runs and
    /// the handoff visual is stopped, or the bridge stops and the handoff visual restarts with the
    /// enabled flag.
    /// </summary>
    internal static void ApplyVisualSession(bool enabled) {
        if (instance && instance!.enabledMod && instance.networkPlugin != null && instance.networkPlugin.Instance) {
            // Prepare must succeed before the bridge is used; a failed Prepare falls back to the
            // handoff visual even when enabled is true.
            if (enabled && MobBridgeProtocol.Prepare()) {
                MobHandoffVisual.Stop();
                if (!MobBridgeProtocol.Started) {
                    MobBridgeProtocol.Start();
                }
            } else {
                MobBridgeProtocol.Stop();
                MobHandoffVisual.Start(instance!.networkPlugin.Instance.GetType().Assembly, enabled);
            }
            MobObserverHandoff.Start(enabled);
        }
    }

    /// <summary>
    /// Client entry point for the server's session settings. It is ignored on batch-mode servers
    /// and after the first call per session. A disabled session still sets the latch, so it stays
    /// inactive until ClearClientSession.
    /// </summary>
    internal static void ApplyServerSession(bool enabled, bool mobs, bool automaticObberio = true, bool playerSimulation = false) {
        if (!instance || Application.isBatchMode || instance!.sessionStarted) {
            return;
        }
        instance!.sessionStarted = true;
        if (!enabled) {
            return;
        }
        instance.autoConfigureObberio = automaticObberio;
        instance.playerSimulation = playerSimulation;
        var network = instance.networkPlugin!.Instance.GetType().Assembly;
        // The session settings of the networking plugin are applied client-side from the server's
        // mobs and automatic-setup choices. The returned handle is kept for ClearClientSession.
        instance.clientOverrides = ObberioSessionSettings.ApplyClient(network,
            instance.networkPlugin.Instance.Config, mobs, automaticObberio);
        // A second ConfigFile over the same path with SaveOnConfigSet off. The server's
        // EnableAIOwnership value can then be set for this session without writing it to the
        // client's file.
        var folded = new ConfigFile(instance.Config.ConfigFilePath, false) { SaveOnConfigSet = false };
        folded.Bind("03 - AI Mob Ownership", "EnableAIOwnership", true, "").Value = mobs;
        instance.enabledMod = true;
        // A protocol failure is reported, and gridProtocol stays false. That also stops Update
        // from sending ClientHello.
        try {
            Protocol.Start(network);
            instance.gridProtocol = true;
        } catch (Exception error) {
            Protocol.Stop();
            Report("Interactive handoff support unavailable: " + error.GetBaseException().Message);
        }
        try {
            // The publication interval comes from CameraInterval, which clamps to 0.05–5 seconds.
            // Later changes arrive through ApplyCameraInterval.
            instance.camera = new CameraPublisher(CameraInterval());
            instance.harmony = new Harmony(Id + ".camera");
            instance.harmony.CreateClassProcessor(typeof(CameraSamplePatch)).Patch();
            instance.harmony.CreateClassProcessor(typeof(CameraLossPatch)).Patch();
        } catch (Exception error) {
            instance.camera = null;
            instance.Cleanup();
            Report("Camera publication inactive; character heading remains available. " + error.GetBaseException().Message);
        }
        // Runs with client=true, so the mob policy takeover is kept in clientTakeover instead of
        // being committed.
        instance.InitializeOwnership(folded, mobs, true);
        ObberioCombatOwnership.ConnectCurrentServer();

        ConfigConsole.RefreshCamera();
    }

    internal static void ClearClientSession() {
        // Returns when neither the session latch nor enabledMod is set, so a repeated clear does
        // nothing.
        if (!instance || Application.isBatchMode || !instance.sessionStarted && !instance.enabledMod) {
            return;
        }
        // Both flags are cleared first; after this, Update stops polling subsystems and
        // SessionFlags reports 0.
        instance.enabledMod = instance.sessionStarted = false;
        MobFlightHandoff.Stop();
        StopCombatState();
        MobHandoffVisual.Stop();
        Protection.Stop();
        Protocol.Stop();
        instance.gridProtocol = false;
        ObberioCombatOwnership.Stop();
        PlayerSimulation.Plugin.Stop();
        // The camera publisher is reset with its terminal closed before it is dropped, and its
        // patches are removed by Cleanup.
        if (instance.camera != null) {
            instance.camera.Reset(closeTerminal: true);
        }
        instance.camera = null;
        instance.Cleanup();
        // Nulled after unpatching, so the next session creates a fresh camera Harmony instance.
        instance.harmony = null;
        if (instance.clientOverrides != null) {
            instance.clientOverrides.Dispose();
            instance.clientOverrides = null;
        }
        // The field is cleared before Dispose, so a throwing Dispose is only reported and never
        // retried.
        if (instance.clientTakeover != null) {
            var takeover = instance.clientTakeover;
            instance.clientTakeover = null;
            try {
                takeover.Dispose();
            } catch (Exception error) {
                Report("Previous mob policy restore failed: " + error.GetBaseException().Message);
            }
        }
    }

    /// <summary>
    /// Samples with unscaled time, so the publishing rate doesn't depend on the game's time scale.
    /// Nothing happens until the console reports a configured camera.
    /// </summary>
    internal static void SampleCamera() {
        if (ConfigConsole.CameraConfigured && instance && instance!.camera != null) {
            instance.camera.Sample(Time.unscaledTime);
        }
    }

    internal static void ApplyCameraInterval(float interval) {
        if (instance && instance!.camera != null) {
            instance.camera.Configure(interval);
        }
    }

    /// <summary>
    /// Heading settings are applied even without an instance; the interval reaches only an existing
    /// publisher.
    /// </summary>
    internal static void ApplyCameraSettings(float interval, float overlap, float prediction = 0f) {
        CameraHeading.Configure(overlap, prediction);
        ApplyCameraInterval(interval);
    }

    /// <summary>
    /// Without an instance, the default is 0.1 seconds. The value is clamped to 0–0.5, and a
    /// non-finite value gives 0.1, so a stored 0.8 yields 0.5.
    /// </summary>
    internal static float CameraPredictionSeconds() {
        float prediction = instance ? instance!.ConfigValue<float>("07 - Camera Heading", "CameraRotationPredictionSeconds") : 0.1f;
        return !float.IsNaN(prediction) && !float.IsInfinity(prediction) ? Math.Max(0f, Math.Min(0.5f, prediction)) : 0.1f;
    }

    /// <summary>
    /// Falls back to 30 degrees without an instance or for a non-finite value, and otherwise clamps
    /// to 0–45, so 60 becomes 45.
    /// </summary>
    internal static float CameraOverlap() {
        float overlap = instance ? instance!.ConfigValue<float>("07 - Camera Heading", "CameraDirectionOverlapDegrees") : 30f;
        return !float.IsNaN(overlap) && !float.IsInfinity(overlap) ? Math.Max(0f, Math.Min(45f, overlap)) : 30f;
    }

    /// <summary>
    /// Falls back to 0.05 seconds without an instance or for a non-finite value, and otherwise
    /// clamps to 0.05–5, so 0.01 becomes 0.05.
    /// </summary>
    internal static float CameraInterval() {
        float interval = instance ? instance!.ConfigValue<float>("07 - Camera Heading", "CameraHeadingCheckIntervalSeconds")
            : 0.05f;
        return !float.IsNaN(interval) && !float.IsInfinity(interval)
            ? Math.Max(0.05f, Math.Min(5f, interval)) : 0.05f;
    }

    /// <summary>
    /// Resets the publisher with its terminal closed but keeps it, unlike ClearClientSession, which
    /// also drops it.
    /// </summary>
    internal static void InvalidateCamera() {
        if (instance && instance!.camera != null) {
            instance.camera.Reset(closeTerminal: true);
        }
    }

    /// <summary>
    /// Logs nothing when no instance exists.
    /// </summary>
    internal static void Warn(string message) {
        if (instance) {
            instance!.Logger.LogWarning(message);
        }
    }

    internal static void Report(string message) {
        if (instance) {
            instance!.Logger.LogWarning(message);
        }
    }

    /// <summary>
    /// Exceptions from the command are turned into a reply string, so a failing command never
    /// throws to the caller.
    /// </summary>
    internal static string ConfigCommand(string command, bool server) {
        if (!instance || instance!.commands == null) {
            return "TooManyLags live configuration is unavailable on this installation.";
        }
        try {
            return instance.commands.Execute(command, server);
        } catch (Exception error) {
            return "Config request failed: " + error.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Requires EnableLogs and a built grid controller. Each failure is turned into a reply string
    /// instead of an exception.
    /// </summary>
    internal static string OwnerStatus(long peer, string? prefabFilter = null) {
        if (!Diagnostics) {
            return "EnableLogs must be enabled on the server before requesting owner diagnostics.";
        }
        if (Controller == null) {
            return "SERVER owner status: object grid unavailable; check Enabled and NoServerSideSimulation.";
        }
        try {
            return Controller.OwnerStatus(peer, prefabFilter);
        } catch (Exception error) {
            return "SERVER owner status unavailable: " + error.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Throws when no entry of that section, key and type is bound. The callers here name only
    /// entries bound in Awake.
    /// </summary>
    private T ConfigValue<T>(string section, string key) {
        if (!Config.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<T>? entry)) {
            throw new InvalidOperationException("Missing config entry: " + key);
        }
        return entry!.Value;
    }

    /// <summary>
    /// Dispatches on the changed key. Each key listed below updates only its own targets and
    /// returns; any other key falls through and reapplies all four transition delays.
    /// </summary>
    private void ApplyLiveSetting(string key) {
        var player = PlayerSimulation.Plugin.Options;
        // Turning logs on registers combat status and connects every current peer. Turning them
        // off only clears the two flags.
        if (key == "EnableLogs") {
            logs = Diagnostics = ConfigValue<bool>("09 - Logs", key);
            if (logs) {
                ObberioCombatStatus.Register();
                if (ZNet.instance) {
                    foreach (var peer in ZNet.instance.GetPeers()) {
                        ObberioCombatStatus.Connect(peer);
                    }
                }
            }
            return;
        }
        // Only the interval changed, so it is broadcast directly.
        if (key == "CameraHeadingCheckIntervalSeconds") {
            ConfigConsole.BroadcastCamera(ConfigValue<float>("07 - Camera Heading", key));
            return;
        }
        // Either heading setting reconfigures CameraHeading with both clamped values and
        // rebroadcasts the clamped interval.
        if (key == "CameraDirectionOverlapDegrees" || key == "CameraRotationPredictionSeconds") {
            CameraHeading.Configure(CameraOverlap(), CameraPredictionSeconds());
            ConfigConsole.BroadcastCamera(CameraInterval());
            return;
        }
        // The same interval reaches the grid controller, the player-simulation options and the
        // player-simulation controller, each when present.
        if (key == "MovementRotationCheckIntervalSeconds") {
            float value = ConfigValue<float>("04 - Grid Settings", key);
            if (Controller != null) {
                Controller.ConfigureInterval(value);
            }
            if (player != null) {
                player.Interval = value;
            }
            if (PlayerSimulation.Plugin.Controller != null) {
                PlayerSimulation.Plugin.Controller.ConfigureInterval(value);
            }
            return;
        }
        if (key == "ServerFallbackPingMs") {
            if (player != null) {
                player.HighPing = ConfigValue<int>("03 - AI Mob Ownership", key);
            }
            return;
        }
        if (key == "ServerFallbackRadius") {
            if (player != null) {
                player.MobRadius = ConfigValue<float>("03 - AI Mob Ownership", key);
            }
            return;
        }
        if (key == "ServerOverlapCooldownSeconds") {
            if (Controller != null) {
                Controller.ConfigureOverlapCooldown(ConfigValue<float>("05 - Directional Grid Mode", key));
            }
            return;
        }
        // Reached, for example, by InnerTransitionDelaySeconds. All four delays are reread, so the
        // grid controller, player options and player-simulation controller always get a consistent
        // set.
        float full = ConfigValue<float>("06 - Full Grid Mode", "TransitionDelaySeconds");
        float inner = ConfigValue<float>("05 - Directional Grid Mode", "InnerTransitionDelaySeconds");
        float forward = ConfigValue<float>("05 - Directional Grid Mode", "ForwardTransitionDelaySeconds");
        float outer = ConfigValue<float>("05 - Directional Grid Mode", "OuterTransitionDelaySeconds");
        if (Controller != null) {
            Controller.ConfigureDelays(full, inner, forward, outer);
        }
        if (player != null) {
            player.Full = full;
            player.Inner = inner;
            player.Forward = forward;
            player.Outer = outer;
        }
        if (PlayerSimulation.Plugin.Controller != null) {
            PlayerSimulation.Plugin.Controller.ConfigureDelays(full, inner, forward, outer);
        }
    }

    /// <summary>
    /// Any kind without an explicit case gets the generic modded-interactables text.
    /// </summary>
    private static string ObjectDescription(Kinds kind) {
        string description = kind switch {
            Kinds.Doors => "Doors and gates",
            Kinds.Seats => "Seats and barber stations",
            Kinds.Beds => "Beds",
            Kinds.Workstations => "Crafting stations and upgrades",
            Kinds.Smelters => "Smelters, kilns, windmills and similar stations",
            Kinds.CookingStations => "Cooking stations",
            Kinds.Fireplaces => "Fireplaces and refillable light sources",
            Kinds.Beehives => "Beehives",
            Kinds.SapCollectors => "Sap collectors",
            Kinds.Wards => "Wards",
            Kinds.MapTables => "Cartography tables",
            Kinds.Wisplights => "Wisp fountains",
            Kinds.TamedAnimals => "Idle tamed animals; guarded clients required. Attacks, riding/following and friendly magic summons remain protected",
            Kinds.Containers => "Public chests and inventories",
            Kinds.ItemStands => "Item and armour stands",
            Kinds.Signs => "Signs",
            Kinds.Portals => "Portals",
            Kinds.Fermenters => "Fermenters",
            Kinds.Incinerators => "Incinerators; guarded clients required. Burning/open inventories discard automatic transfers; new covering player activity retries",
            Kinds.WorldMarkers => "Existing network roots of dungeon entrances and Vegvisir; server default only, local objects without a ZDO have no owner",
            Kinds.Defenses => "Traps and turrets",
            Kinds.ShieldGenerators => "Shield generators",
            Kinds.Pickables => "Pickable objects and feasts; excludes loose item drops",
            Kinds.LooseItems => "Loose item drops, including eggs. Uses the interactive default at native initial owner assignment. false keeps native ownership. Native pickup takes priority over automatic grid transfers",
            Kinds.PhysicsObjects => "Networked world physics props and destructible sources of physical successors, such as trees/logs. Excludes projectiles, visual debris and ordinary loot. Grid transfers of non-interactable bodies require sleep at the owner; vacant-cell server returns do not. Native spawning retains creator ownership. Server-Side Simulation and updated clients required",
            Kinds.Offerings => "Offering altars",
            Kinds.Vehicles => "Idle carts and vehicle controls; FiresGhettoNetworking-simulated ships excluded",
            _ => "Other compatible modded interactables",
        };
        // The shared scope text for the category section is attached only to the Doors entry;
        // every other category gets only its own line.
        string scope = kind == Kinds.Doors ? "All categories below: server only; restart required. true: managed by TooManyLags; false: vanilla/FiresGhettoNetworking. Open inventories, refilling, riding, following and other active use remain protected.\n" : "";
        return scope + description + ".";
    }

    /// <summary>
    /// Passed to the AuthorityController as its fault callback.
    /// </summary>
    private void Fault(Exception error) {
        Logger.LogWarning("TooManyLags grid inactive; native ownership retained. " + error.GetBaseException());
    }

    /// <summary>
    /// Passed to the AuthorityController as its callback for a failed native request.
    /// </summary>
    private void RequestFault(Exception error) {
        Logger.LogWarning("Native object request failed; not replayed. " + error.GetBaseException());
    }

    /// <summary>
    /// Unpatches only the id stored in harmony, which is the bulk server patches or the client
    /// camera patches; the config and layout patches stay.
    /// </summary>
    private void Cleanup() {
        if (harmony != null) {
            harmony.UnpatchSelf();
        }
    }

    /// <summary>
    /// Tears down every subsystem this plugin may have started, server or client, including the
    /// config and layout patches that Cleanup leaves in place.
    /// </summary>
    private void OnDestroy() {
        MobFlightHandoff.Stop();
        StopCombatState();
        MobHandoffVisual.Stop();
        MobCollisionReadiness.Stop();
        if (communityPatchCompatibility != null) {
            communityPatchCompatibility.Dispose();
            communityPatchCompatibility = null;
        }
        Protection.Stop();
        if (pupCompatibility != null) { pupCompatibility.Dispose(); pupCompatibility = null; }
        Protocol.Stop();
        ConfigConsole.Reset();
        configHarmony?.UnpatchSelf();
        commands = null;
        layoutHarmony?.UnpatchSelf();
        ConfigLayout.Reset();
        ObberioCombatOwnership.Stop();
        ObberioCombatStatus.Reset();
        PlayerSimulation.Plugin.Stop();
        if (Controller != null) {
            Controller.Reset();
        }
        Controller = null;
        if (camera != null) {
            camera.Reset(closeTerminal: true);
        }
        camera = null;
        Cleanup();
        // Another instance that has already replaced the singleton is left untouched.
        if (ReferenceEquals(instance, this)) {
            instance = null;
        }
    }
}
