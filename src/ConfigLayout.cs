/*
 * Keeps a BepInEx configuration file in a fixed, ordered layout taken from an embedded template,
 * and carries existing values across renamed keys and sections. Prepare reads the current file and
 * maps its values onto the template's keys. It backs up an unmarked older file once, writes the
 * rendered layout with saving-on-set switched off, and reloads the config so later bindings see
 * the rewritten text. While that ConfigFile is the managed one, Save and BeforeSave rebuild the
 * whole file from the template, the values already in the file and each entry's serialized value.
 * Finish writes once more and restores the saving flag, Reset drops the managed state, and every
 * write goes through a temporary file and is skipped when the text is unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace TooManyLags
{
    /// <summary>
    /// The static fields tie the calls together, so Prepare must run first. Finish and BeforeSave
    /// do nothing unless they get the same ConfigFile instance that Prepare stored.
    /// </summary>
    internal static class ConfigLayout
    {
        /// <summary>
        /// Written as the first line of every rendered file. A non-empty file that does not contain
        /// this text anywhere is treated as an older layout to migrate.
        /// </summary>
        private const string Marker = "## Configuration layout: 2";
        /// <summary>
        /// The ConfigFile that Prepare took over. Finish and BeforeSave compare against it by
        /// reference, and Reset clears it.
        /// </summary>
        private static ConfigFile managed;
        private static string version;
        /// <summary>
        /// The SaveOnConfigSet value found before Prepare switched it off, put back by Finish or
        /// Reset.
        /// </summary>
        private static bool autoSave;

        /// <summary>
        /// Serves two roles. Schema parses it for each key's section and default, and Render emits
        /// it line by line, swapping in stored values on setting lines while keeping every comment,
        /// blank line and header as written. Each key must appear only once across all sections,
        /// because Schema adds keys with Dictionary.Add, which throws on a duplicate.
        /// </summary>
        private const string Template =
            "## Settings file was created by plugin TooManyLags - FiresGhettoNetworking Addon v@VERSION@\r\n" +
            "## Plugin GUID: ledgerwood.toomanylags.fgnaddon\r\n" +
            "\r\n" +
            "\r\n" +
            "[00 - General]\r\n" +
            "\r\n" +
            "## Server only; restart required. true (default): automatically apply the required FiresGhettoNetworking session settings and start/stop its Server-Side Simulation for an easy quick start.\r\n" +
            "## false: configure FiresGhettoNetworking on the server and clients yourself for the TML features you use. TML ownership patches and handoff safeguards remain active. Clients follow this server setting.\r\n" +
            "AutoConfigureFiresGhettoNetworking = true\r\n" +
            "\r\n" +
            "\r\n" +
            "## Enable TooManyLags for this server session. Clients follow the server; their local value is ignored.\r\n" +
            "Enabled = true\r\n" +
            "\r\n" +
            "\r\n" +
            "[01 - Simulation Settings]\r\n" +
            "##Simulation settings and exit retention only distribute CPU load between server and clients. They do not affect perceived latency\r\n" +
            "## Server only; restart required. Server defaults and static simulation require Server-Side Simulation.\r\n" +
            "\r\n" +
            "\r\n" +
            "## Recommended for dedicated servers with a weak or already overloaded CPU. true: disable FiresGhettoNetworking Server-Side Simulation and keep simulation on players; shared fields prefer the player with lower latency. Functionality is limited: no server ownership, and server-owned building/default/refill options are ignored. false: Server-Side Simulation mode.\r\n" +
            "NoServerSideSimulation = false\r\n" +
            "\r\n" +
            "\r\n" +
            "## true: server default for managed interactions/idle tamed animals, shifts some CPU load from the client to the server; false: vanilla default.\r\n" +
            "ServerOwnedInteractivesByDefault = false\r\n" +
            "\r\n" +
            "\r\n" +
            "## true: server default for eligible non-interactive buildings and fixed world objects. PhysicsObjects separately controls movable props and sources of physical successors;\r\n" +
            "## false: vanilla default. UseGridForStaticBuildings lets nearby clients share their simulation.\r\n" +
            "ServerOwnedStaticBuildingsByDefault = false\r\n" +
            "\r\n" +
            "\r\n" +
            "## true: include eligible static buildings and fixed world objects in the grid, independently of ServerOwnedStaticBuildingsByDefault. That setting selects the default outside player fields. PhysicsObjects uses interactive rules instead. Overlaps use the server; empty fields follow KeepOwnershipOnCellExit. Requires Server-Side Simulation.\r\n" +
            "UseGridForStaticBuildings = false\r\n" +
            "\r\n" +
            "\r\n" +
            "## true: keep vacated fields, gradually sharing CPU load between clients/server.\r\n" +
            "## false: exit cells return to server defaults; requires Server-Side Simulation and an interactive/static server default. false also keeps the full directional footprint. Native region release still applies.\r\n" +
            "## Ownership transfers use bandwidth. false can substantially increase traffic through extra server returns and later player claims, especially while moving through dense areas.\r\n" +
            "KeepOwnershipOnCellExit = true\r\n" +
            "\r\n" +
            "\r\n" +
            "\r\n" +
            "[02 - Default Ownership and Overrides]\r\n" +
            "\r\n" +
            "## Keep enabled refill stations server-owned, even inside player fields: smelters, cooking/fire stations, fermenters, shield generators and turrets. false: grid rules with 1 second of protection, renewed by each observed refill. Ignored with NoServerSideSimulation=true.\r\n" +
            "ServerOwnedRefillStations = false\r\n" +
            "\r\n" +
            "\r\n" +
            "## Give idle tamed animals a server default outside player fields, even when the interactive default is off. Fixed mob spawners also default to the server and stay outside the grid; ambient spawning stays native. Hostile Mobs without a player target use guarded server handoffs (requires EnableAIOwnership); player targets keep normal target ownership. Friendly magic summons, bosses and active riding/following stay excluded. Requires Server-Side Simulation; can increase server CPU usage.\r\n" +
            "ServerOwnedMobsByDefault = false\r\n" +
            "\r\n" +
            "\r\n" +
            "\r\n" +
            "[03 - AI Mob Ownership]\r\n" +
            "\r\n" +
            "##  Enable target-based Hostile Mob ownership. Clients follow the server; their local value is ignored. Attacks block transfers until attack end.\r\n" +
            "EnableAIOwnership = true\r\n" +
            "\r\n" +
            "\r\n" +
            "## Server only; restart required. Continue native enemy simulation locally during ownership handoffs, replay the recording more slowly, then blend into the new owner's simulation at matching progress. Nearby compatible observers can share the recording. Hitboxes, nameplates and attached effects follow the displayed enemy. Preview attacks are visual only. Timing adapts to latency and owner simulation speed; late updates can require waiting. Update server and all clients together. false: native presentation.\r\n" +
            "EnableMobHandoffVisualBridge = true\r\n" +
            "\r\n" +
            "\r\n" +
            "## Server only; restart required. On a boss player-target change, use server ownership if at least two living players are within BossPlayerRadius. Otherwise bosses follow normal Hostile Mob target rules. Requires EnableAIOwnership and Server-Side Simulation for server ownership.\r\n" +
            "BossAlwaysServerOwned = true\r\n" +
            "\r\n" +
            "\r\n" +
            "## Player distance from the boss in metres for BossAlwaysServerOwned. Evaluated on player-target acquisition, change or loss, not movement.\r\n" +
            "# Default value: 30\r\n" +
            "# Acceptable value range: From 1 to 100\r\n" +
            "BossPlayerRadius = 30\r\n" +
            "\r\n" +
            "\r\n" +
            "## live console supported. Target ping limit in milliseconds for server fallback with Server-Side Simulation, or a lower-latency nearby player with NoServerSideSimulation=true. Requires another eligible FiresGhettoNetworking player within ServerFallbackRadius. 0: target ping must exceed the best other candidate by 250 ms.\r\n" +
            "# Default value: 200\r\n" +
            "# Acceptable value range: From 0 to 2000\r\n" +
            "ServerFallbackPingMs = 200\r\n" +
            "\r\n" +
            "\r\n" +
            "## Server only; live console supported. Distance in metres to another eligible FiresGhettoNetworking player for high-ping fallback. With Server-Side Simulation the server takes over; otherwise a lower-latency nearby player. The candidate must have the mob in its active area.\r\n" +
            "# Default value: 6\r\n" +
            "# Acceptable value range: From 1 to 100\r\n" +
            "ServerFallbackRadius = 6\r\n" +
            "\r\n" +
            "\r\n" +
            "\r\n" +
            "[04 - Grid Settings]\r\n" +
            "##Defaults should work well.\r\n" +
            "\r\n" +
            "## Larger grids are recommended for poor connections: they give handoffs more lead time, covering more objects. Cell size in metres: 4, 6.4, 8 or 16; 4 requires a rounded grid. Does not change vanilla/PUP loading distances.\r\n" +
            "# Default value: 4\r\n" +
            "# Acceptable values: 4, 6.4, 8, 16\r\n" +
            "GridCellSizeMeters = 4\r\n" +
            "\r\n" +
            "\r\n" +
            "## Base shape: Square3x3 is square; Rounded5x5/Rounded7x7 are rounded. With KeepOwnershipOnCellExit=true, directional mode omits central and far rear fields; false keeps the complete shape. Overlaps use the server, or a lower-latency player with NoServerSideSimulation=true.\r\n" +
            "# Default value: Rounded7x7\r\n" +
            "# Acceptable values: Rounded5x5, Square3x3, Rounded7x7\r\n" +
            "GridCoveragePattern = Rounded7x7\r\n" +
            "\r\n" +
            "\r\n" +
            "## live console supported. Check interval in seconds for movement and fallback heading. Received camera-coverage changes request an immediate pass. Only changed coverage requests fields; existing timers/handoffs also progress while standing.\r\n" +
            "# Default value: 0.1\r\n" +
            "# Acceptable value range: From 0.05 to 5\r\n" +
            "MovementRotationCheckIntervalSeconds = 0.1\r\n" +
            "\r\n" +
            "\r\n" +
            "\r\n" +
            "[05 - Directional Grid Mode]\r\n" +
            "\r\n" +
            "## true: camera-directed grid with the timers below and the overlap angle in section 07. false: full grid from section 06. Missing camera data uses character heading. Stationary players still count.\r\n" +
            "DirectionalGridMode = true\r\n" +
            "\r\n" +
            "\r\n" +
            "## live console supported. Red: six inner fields with KeepOwnershipOnCellExit=true; a full 3x3 centre with false. Delay in seconds for new requests; 0 allowed. Handoff protection remains active.\r\n" +
            "# Default value: 0\r\n" +
            "# Acceptable value range: From 0 to 30\r\n" +
            "InnerTransitionDelaySeconds = 0\r\n" +
            "\r\n" +
            "\r\n" +
            "## live console supported. Orange: one extra three-cell row ahead of red. Active only with 4-metre cells and Rounded5x5/Rounded7x7. Delay in seconds for new requests; 0 allowed. The farthest 7x7 row stays yellow.\r\n" +
            "# Default value: 0.2\r\n" +
            "# Acceptable value range: From 0 to 30\r\n" +
            "ForwardTransitionDelaySeconds = 0.2\r\n" +
            "\r\n" +
            "\r\n" +
            "## live console supported. Yellow: remaining active fields. Delay in seconds for new requests. With KeepOwnershipOnCellExit=true, white rear fields make no request; false covers the full shape. Overlaps use the earliest still-valid request deadline.\r\n" +
            "# Default value: 3\r\n" +
            "# Acceptable value range: From 0 to 30\r\n" +
            "OuterTransitionDelaySeconds = 3\r\n" +
            "\r\n" +
            "\r\n" +
            "## live console supported. After a directional-grid overlap assigns a field to the server, ignore new grid ownership decisions for this many seconds. Expiry alone causes no transfer; the next movement/heading update can request the field again. 0 disables. Empty fields/native release and usage protection remain unchanged. Ignored without Server-Side Simulation. New cooldowns use the updated value.\r\n" +
            "# Default value: 1\r\n" +
            "# Acceptable value range: From 0 to 30\r\n" +
            "ServerOverlapCooldownSeconds = 1\r\n" +
            "\r\n" +
            "\r\n" +
            "\r\n" +
            "[06 - Full Grid Mode]\r\n" +
            "\r\n" +
            "## live console supported. Only with DirectionalGridMode=false: one delay in seconds for new full-grid requests. Active use and safe handoffs may require more time.\r\n" +
            "# Default value: 2\r\n" +
            "# Acceptable value range: From 1 to 30\r\n" +
            "TransitionDelaySeconds = 2\r\n" +
            "\r\n" +
            "\r\n" +
            "\r\n" +
            "[07 - Camera Heading]\r\n" +
            "\r\n" +
            "## live console supported. Camera check interval in seconds, sent to all clients. Client value is ignored. 0.05 allows up to 20 checks per second; only coverage changes are sent. Server grid timing is in section 04.\r\n" +
            "# Default value: 0.05\r\n" +
            "# Acceptable value range: From 0.05 to 5\r\n" +
            "CameraHeadingCheckIntervalSeconds = 0.05\r\n" +
            "\r\n" +
            "\r\n" +
            "## live console supported. Base angular overlap of adjacent directions, sent to clients. 0: one base direction; 30: default; 45: two. Rotation prediction can add one direction. Character-heading fallback uses the same angle.\r\n" +
            "# Default value: 30\r\n" +
            "# Acceptable value range: From 0 to 45\r\n" +
            "CameraDirectionOverlapDegrees = 30\r\n" +
            "\r\n" +
            "\r\n" +
            "## live console supported. Predict camera rotation this many seconds ahead. Adds at most one adjacent direction; new fields use the inner/red delay. Keeps current coverage and handoff protection. 0 disables. Requires updated clients; character fallback is unchanged.\r\n" +
            "# Default value: 0.1\r\n" +
            "# Acceptable value range: From 0 to 0.5\r\n" +
            "CameraRotationPredictionSeconds = 0.1\r\n" +
            "\r\n" +
            "\r\n" +
            "\r\n" +
            "[08 - PUP FPS Compatibility]\r\n" +
            "\r\n" +
            "## Local to this server/client; restart required. Built-in PUP FPS collision, building-stability and FiresGhettoNetworking handoff safeguards. Automatically inactive without the required mods or when a separate LedgerwoodPupPatch supplies the guards. Inactive mode installs no guard hooks and does no runtime work. AI ownership remains controlled by section 03.\r\n" +
            "EnablePupCompatibility = true\r\n" +
            "\r\n" +
            "\r\n" +
            "\r\n" +
            "[09 - Logs]\r\n" +
            "\r\n" +
            "## Local to this server/client. Live console: tml_config EnableLogs true/false. Enables on-demand status commands, without continuous informational logging. Off skips optional diagnostic work; real errors and warnings are always reported.\r\n" +
            "EnableLogs = false\r\n" +
            "\r\n" +
            "\r\n" +
            "\r\n" +
            "[10 - Object Categories]\r\n" +
            "\r\n" +
            "## All categories below: server only; restart required. true: managed by TooManyLags; false: vanilla/FiresGhettoNetworking. Open inventories, refilling, riding, following and other active use remain protected.\r\n" +
            "\r\n" +
            "## Doors and gates.\r\n" +
            "Doors = true\r\n" +
            "\r\n" +
            "## Seats and barber stations.\r\n" +
            "Seats = true\r\n" +
            "\r\n" +
            "## Beds.\r\n" +
            "Beds = true\r\n" +
            "\r\n" +
            "## Crafting stations and upgrades.\r\n" +
            "Workstations = true\r\n" +
            "\r\n" +
            "## Smelters, kilns, windmills and similar stations.\r\n" +
            "Smelters = true\r\n" +
            "\r\n" +
            "## Cooking stations.\r\n" +
            "CookingStations = true\r\n" +
            "\r\n" +
            "## Fireplaces and refillable light sources.\r\n" +
            "Fireplaces = true\r\n" +
            "\r\n" +
            "## Beehives.\r\n" +
            "Beehives = true\r\n" +
            "\r\n" +
            "## Sap collectors.\r\n" +
            "SapCollectors = true\r\n" +
            "\r\n" +
            "## Wards.\r\n" +
            "Wards = true\r\n" +
            "\r\n" +
            "## Cartography tables.\r\n" +
            "MapTables = true\r\n" +
            "\r\n" +
            "## Wisp fountains.\r\n" +
            "Wisplights = true\r\n" +
            "\r\n" +
            "## Idle tamed animals; friendly magic summons excluded.\r\n" +
            "TamedAnimals = true\r\n" +
            "\r\n" +
            "## Public chests and inventories.\r\n" +
            "Containers = true\r\n" +
            "\r\n" +
            "## Item and armour stands.\r\n" +
            "ItemStands = true\r\n" +
            "\r\n" +
            "## Signs.\r\n" +
            "Signs = true\r\n" +
            "\r\n" +
            "## Portals.\r\n" +
            "Portals = true\r\n" +
            "\r\n" +
            "## Fermenters.\r\n" +
            "Fermenters = true\r\n" +
            "\r\n" +
            "## Incinerators; guarded clients required. Burning/open inventories discard automatic transfers; new covering player activity retries.\r\n" +
            "Incinerators = true\r\n" +
            "\r\n" +
            "## Traps and turrets.\r\n" +
            "Defenses = true\r\n" +
            "\r\n" +
            "## Shield generators.\r\n" +
            "ShieldGenerators = true\r\n" +
            "\r\n" +
            "## Pickable objects and feasts; excludes loose item drops.\r\n" +
            "Pickables = true\r\n" +
            "\r\n" +
            "## Loose item drops, including eggs. Uses the interactive default at native initial owner assignment. false keeps native ownership. Native pickup takes priority over automatic grid transfers.\r\n" +
            "LooseItems = true\r\n" +
            "\r\n" +
            "## Networked world physics props and sources of physical successors (trees/logs), excluding projectiles, visual debris and ordinary loot. Bodies change grid owner only while sleeping; vacant-cell server returns bypass sleep. Native spawns retain creator ownership. Requires Server-Side Simulation and updated clients.\r\n" +
            "PhysicsObjects = true\r\n" +
            "\r\n" +
            "## Offering altars.\r\n" +
            "Offerings = true\r\n" +
            "\r\n" +
            "## Idle carts and vehicle controls; FiresGhettoNetworking-simulated ships excluded.\r\n" +
            "Vehicles = true\r\n" +
            "\r\n" +
            "## Other compatible modded interactables.\r\n" +
            "OtherInteractables = true\r\n" +
            "\r\n" +
            "## Existing network roots of dungeon entrances and Vegvisir; server default only, local objects without a ZDO have no owner.\r\n" +
            "WorldMarkers = true";

        /// <summary>
        /// True after Prepare found a non-empty file that lacks Marker. It is false for a missing
        /// or empty file and is set back to false by Reset.
        /// </summary>
        internal static bool Migrated { get; private set; }

        /// <summary>
        /// Must run before settings are bound, because Reload makes the ConfigFile reread the
        /// rewritten text. Values are read from the old text before anything is written, so a
        /// missing file renders with template defaults. Saving-on-set stays off afterwards until
        /// Finish or Reset restores the stored flag.
        /// </summary>
        internal static void Prepare(
            ConfigFile config,
            string pluginVersion)
        {
            managed = config;
            version = pluginVersion;
            autoSave = config.SaveOnConfigSet;
            // A missing file is read as empty text, which yields no values and leaves Migrated
            // false.
            var original = File.Exists(config.ConfigFilePath) ?
                File.ReadAllText(config.ConfigFilePath) : "";
            var schema = Schema();
            var values = ReadValues(original, schema);
            // Example: an existing file with settings but no Marker line sets Migrated, while a
            // file this class already rendered starts with Marker and does not.
            Migrated = original.Length != 0 && !original.Contains(Marker);
            if (Migrated) {
                // The backup is written only when none exists, so a later migration never
                // overwrites the first pre-layout copy. It is written as UTF-8 without a byte
                // order mark.
                var backup = config.ConfigFilePath + ".pre-layout.bak";
                if (!File.Exists(backup))
                    File.WriteAllText(
                        backup,
                        original,
                        new UTF8Encoding(false));
            }
            // Switched off before writing so that values set while settings are being bound do not
            // each trigger a save of the file; Finish writes once instead.
            config.SaveOnConfigSet = false;
            Write(config.ConfigFilePath,
                Render(values, null));
            // Reload makes the ConfigFile read the rendered text, so entries bound afterwards pick
            // up migrated values under their current key names.
            config.Reload();
        }

        /// <summary>
        /// Does nothing for a ConfigFile other than the one Prepare stored. For that one it renders
        /// the file with all current entry values, then restores the original SaveOnConfigSet. The
        /// managed reference stays set, so BeforeSave keeps taking over saves until Reset.
        /// </summary>
        internal static void Finish(ConfigFile config)
        {
            if (!ReferenceEquals(managed, config))
                return;
            Save(config);
            config.SaveOnConfigSet = autoSave;
        }

        /// <summary>
        /// Returns true and does nothing for any other ConfigFile. For the managed one it writes
        /// the file through Save and returns false, telling the caller that the file has already
        /// been written.
        /// </summary>
        internal static bool BeforeSave(ConfigFile __instance)
        {
            if (!ReferenceEquals(managed, __instance))
                return true;
            Save(__instance);
            return false;
        }

        /// <summary>
        /// Values come in three layers: template defaults, kept by leaving a line untouched in
        /// Render; then values already in the file; then each bound entry's serialized value, which
        /// wins. Keys that are in the file and the template but that no entry binds therefore
        /// survive a save.
        /// </summary>
        internal static void Save(ConfigFile config)
        {
            var extra = new List<Option>();
            var schema = Schema();
            var values = ReadValues(File.Exists(config.ConfigFilePath) ?
                File.ReadAllText(config.ConfigFilePath) : "", schema);
            foreach (var entry in config) {
                var serialized = entry.Value.GetSerializedValue();
                // Matching is by key name alone. An entry whose key appears in the template
                // replaces that template line whatever section the entry itself declares.
                if (schema.ContainsKey(entry.Key.Key)) {
                    values[entry.Key.Key] = serialized;
                } else {
                    // Entries with keys the template lacks are kept as extras so they are not
                    // lost. Their section is stored but Render does not write it.
                    extra.Add(new Option {
                        Section = entry.Key.Section,
                        Key = entry.Key.Key,
                        Value = serialized
                    });
                }
            }
            Write(config.ConfigFilePath,
                Render(values, extra));
        }

        /// <summary>
        /// Restores the saving flag on the managed file, if there is one, and forgets that file so
        /// a later Prepare starts fresh. With nothing managed it only clears the fields.
        /// </summary>
        internal static void Reset()
        {
            if (managed != null)
                managed.SaveOnConfigSet = autoSave;
            managed = null;
            version = null;
            Migrated = false;
        }

        /// <summary>
        /// Rebuilt from Template on every call. Section is the text between the brackets of the
        /// last header seen, for example "03 - AI Mob Ownership", and each Option's Value is the
        /// template default. Setting skips lines starting with '#', so the "# Default value" notes
        /// add no keys.
        /// </summary>
        private static Dictionary<string, Option> Schema()
        {
            var result = new Dictionary<string, Option>(StringComparer.Ordinal);
            var section = "";
            foreach (var line in Lines(Template)) {
                var trimmed = line.Trim();
                // A trimmed line that both starts with '[' and ends with ']' is a header;
                // everything after it belongs to that section until the next header.
                if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                    trimmed.EndsWith("]", StringComparison.Ordinal)) {
                    section = trimmed.Substring(1, trimmed.Length - 2);
                } else if (Setting(trimmed, out var key, out var value)) {
                    result.Add(key, new Option {
                        Section = section,
                        Key = key,
                        Value = value
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Returns only keys known to the schema, each mapped to the raw text after '='; values are
        /// neither validated nor converted. Unknown keys are dropped. When a key appears more than
        /// once, a score picks which line wins.
        /// </summary>
        private static Dictionary<string, string> ReadValues(
            string text,
            Dictionary<string, Option> schema)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var scores = new Dictionary<string, int>(StringComparer.Ordinal);
            // Lines before any header get an empty section, which matches no template section.
            var section = "";
            foreach (var line in Lines(text)) {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                    trimmed.EndsWith("]", StringComparison.Ordinal)) {
                    section = trimmed.Substring(1, trimmed.Length - 2);
                } else if (Setting(trimmed, out var key, out var value)) {
                    var original = key;
                    // This old name is mapped without condition. The three names below are mapped
                    // only when the name read is not already a current key.
                    if (key == "ServerOwnedStaticBuildings")
                        key = "ServerOwnedStaticBuildingsByDefault";
                    if (!schema.ContainsKey(key)) {
                        if (key == "HighTargetPingMs")
                            key = "ServerFallbackPingMs";
                        else if (key == "NearbyAlternativeOwnerRadiusMeters")
                            key = "ServerFallbackRadius";
                        else if (key == "OverlapOwnershipCooldownSeconds")
                            key = "ServerOverlapCooldownSeconds";
                    }
                    if (!schema.TryGetValue(key, out var option))
                        continue;
                    // The score is 20 when the line sits in the key's template section, 30 for
                    // Enabled above any header, and 10 otherwise, plus 1 when the line used the
                    // current name rather than an old one. Example: in [03 - AI Mob Ownership],
                    // HighTargetPingMs = 150 scores 20 and ServerFallbackPingMs = 250 scores 21,
                    // so 250 is kept in either order.
                    var score = (section == option.Section ? 20
                        : section.Length == 0 && key == "Enabled" ? 30 : 10)
                        + (key == original ? 1 : 0);
                    // Using <= lets a later line replace an earlier one with the same score, so
                    // the last of two equally scored duplicates wins.
                    if (!scores.TryGetValue(key, out var old) ||
                        old <= score) {
                        scores[key] = score;
                        result[key] = value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Emits Marker, then the template with the version filled in. A setting line whose key has
        /// a value becomes "key = value"; a key without a value keeps the template's default line
        /// as written.
        /// </summary>
        private static string Render(
            Dictionary<string, string> values,
            List<Option> extra)
        {
            var builder = new StringBuilder();
            builder.AppendLine(Marker);
            bool wroteExtra = false;
            foreach (var original in Lines(Template
                .Replace("@VERSION@", version ?? ""))) {
                var line = original;
                // Extras are inserted once, just before the object-categories header. The flag is
                // set even when there are no extras, so the check runs only at the first match.
                if (!wroteExtra && line.Trim() == "[10 - Object Categories]") {
                    // Prepare passes null and Save may pass an empty list; in both cases no
                    // additional section header is written.
                    if (extra != null && extra.Count != 0) {
                        builder.AppendLine(
                            "[09 - Additional Settings]");
                        // Only key and value are written, so when the file is read back each extra
                        // belongs to the inserted section rather than to its original one.
                        foreach (var option in extra)
                            builder.AppendLine(option.Key
                                + " = " + option.Value);
                        builder.AppendLine();
                    }
                    wroteExtra = true;
                }
                // The output uses the template's key spelling and a single space on each side of
                // '='. Any other spacing found in the old file is dropped.
                if (Setting(line.Trim(),
                    out var key, out _) &&
                    values.TryGetValue(key, out var value))
                    line = key + " = " + value;
                // AppendLine ends each line with Environment.NewLine, whatever line endings the
                // template or the old file used.
                builder.AppendLine(line);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Accepts a trimmed line of the form key = value and splits at the first '=', so the value
        /// may itself contain '='. It returns false for empty lines, comments starting with '#' or
        /// ';', section headers, lines with no '=' or starting with '=', and a key that trims to
        /// nothing. Example: "BossPlayerRadius = 30" gives key BossPlayerRadius and value 30.
        /// </summary>
        private static bool Setting(
            string line,
            out string key,
            out string value)
        {
            // The outputs are set to null first, so a false result never leaves earlier values in
            // the caller's variables.
            key = value = null;
            if (line.Length == 0 || line[0] == '#' || line[0] == ';' ||
                line[0] == '[')
                return false;
            var index = line.IndexOf('=');
            if (index <= 0)
                return false;
            key = line.Substring(0, index).Trim();
            value = line.Substring(index + 1).Trim();
            return key.Length != 0;
        }

        /// <summary>
        /// Splits lazily with StringReader.ReadLine, which accepts \r\n, \n or \r endings and drops
        /// the terminators. An empty string yields no lines.
        /// </summary>
        private static IEnumerable<string> Lines(string text)
        {
            using (var reader = new StringReader(text)) {
                string line;
                while ((line = reader.ReadLine()) != null)
                    yield return line;
            }
        }

        /// <summary>
        /// Skips the write when the file already holds exactly this text, so repeated saves of
        /// unchanged settings leave it untouched. Otherwise the text goes to a uniquely named
        /// temporary file beside the target, and that file then replaces or becomes the target. The
        /// target is never left half-written by this method.
        /// </summary>
        private static void Write(string path, string text)
        {
            if (File.Exists(path) && File.ReadAllText(path) == text)
                return;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // The "N" format gives 32 hex digits without hyphens, so each call gets a new
            // temporary name in the same directory.
            var temporary = path + ".layout-" +
                Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllText(
                    temporary,
                    text,
                    new UTF8Encoding(false));
                // File.Replace needs an existing destination, and the null argument means no
                // backup copy is kept. For a new file, Move is used instead.
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
            } finally {
                // Removes the temporary file if Replace or Move did not consume it, for example
                // after an exception. Any exception still propagates to the caller.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }

        /// <summary>
        /// Used both for schema entries, where Value is the template default, and for extras in
        /// Save, where Value is an entry's serialized value.
        /// </summary>
        private sealed class Option
        {
            internal string Section;
            internal string Key;
            internal string Value;
        }
    }
}
