/*
 * Implements the tml_config console command and the server-to-client sync of camera timing
 * settings. CompatibilityBridge binds by reflection to the obberio plugin's static configuration
 * and state fields, and reports whether that plugin runs in the one mode this plugin works with.
 * ConfigCommands parses a "list" or "<Key> [value]" command against the ConfigFile, checks
 * cross-setting rules, saves, and calls back to reapply settings that apply live. ConfigConsole
 * runs commands locally or forwards them to the server peer with a ticket, registers per-peer RPC
 * handlers in Connect, and negotiates which camera-settings message version each side uses. Reset
 * clears all of ConfigConsole's static state.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TooManyLags {
    /// <summary>
    /// Construction either binds every required field or throws NotSupportedException, so a built
    /// bridge never holds a null required entry or reader. The HelmOwnership type is looked up with
    /// throwOnError false, so serverShips and helm stay null when it is absent.
    /// </summary>
    internal sealed class CompatibilityBridge {
        /// <summary>
        /// Static public and non-public, so private static fields are found; instance fields never
        /// match.
        /// </summary>
        private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
        private readonly BepInEx.BaseUnityPlugin obberio;
        private readonly ConfigEntry<bool> sss;
        private readonly ConfigEntry<bool> broad;
        private readonly ConfigEntry<bool> selective;
        private readonly ConfigEntry<bool> inserts;
        private readonly Func<bool> simulation, serverShips;
        private readonly Func<ConfigEntry<bool>> helm;
        internal readonly System.Reflection.Assembly Assembly;
        /// <summary>
        /// Refreshed only as a side effect of Enabled(), so it holds the value from the last
        /// Enabled() call.
        /// </summary>
        internal bool ShipsOwnedExternally { get; private set; }
        internal CompatibilityBridge(BepInEx.BaseUnityPlugin obberio) {
            this.obberio = obberio;
            Assembly = obberio.GetType().Assembly;
            var metadata = Attribute.GetCustomAttribute(obberio.GetType(), typeof(BepInEx.BepInPlugin)) as BepInEx.BepInPlugin;
            // Binding is refused unless the plugin's BepInPlugin attribute carries exactly this
            // GUID, so fields are only read from the expected plugin.
            if (metadata == null || metadata.GUID != "com.Fire.FiresGhettoNetworkMod") throw new NotSupportedException("OBBERIO plugin identity changed.");
            sss = Config(obberio.GetType(), "ConfigEnableServerAuthority");
            broad = Config(obberio.GetType(), "ConfigEnableServerOwnership");
            selective = Config(obberio.GetType(), "ConfigEnableServerOwnershipSelective");
            // GetType with throwOnError true throws TypeLoadException rather than
            // NotSupportedException when the type is missing.
            simulation = Read<bool>(Assembly.GetType("FiresGhettoNetworkMod.ServerAuthorityPatches", true), "SimulationActive");
            inserts = Config(Assembly.GetType("FiresGhettoNetworkMod.StationRouter", true), "ConfigEnabled");
            var ownership = Assembly.GetType("FiresGhettoNetworkMod.HelmOwnership", false);
            if (ownership != null) {
                serverShips = Read<bool>(ownership, "ServerOwnsShips");
                helm = Read<ConfigEntry<bool>>(ownership, "ConfigEnabled");
            }
        }
        /// <summary>
        /// Requires a live, active and enabled plugin object, server authority on, simulation
        /// running, both ownership modes off and the station router on. Example: everything set but
        /// simulation() false gives false. ShipsOwnedExternally is true only when ServerOwnsShips
        /// reads true and the helm entry exists and is true.
        /// </summary>
        internal bool Enabled() {
            var value = helm == null ? null : helm();
            ShipsOwnedExternally = serverShips != null && serverShips() && value != null && value.Value;
            return obberio && obberio.isActiveAndEnabled && sss.Value && simulation() &&
                !broad.Value && !selective.Value && inserts.Value;
        }
        /// <summary>
        /// Checks the same four settings as Enabled() but skips the plugin liveness and simulation
        /// checks, so it reports whether the configuration alone is right.
        /// </summary>
        internal bool Configured() {
            return sss.Value && !broad.Value && !selective.Value && inserts.Value;
        }
        internal string State() {
            return "SSS=" + sss.Value + "; simulation=" + simulation() + "; broad=" + broad.Value +
                "; selective=" + selective.Value + "; stationRouter=" + inserts.Value;
        }
        /// <summary>
        /// The field type must be exactly ConfigEntry&lt;bool&gt;; a field of any other declared
        /// type is rejected. GetValue(null) reads it as a static field.
        /// </summary>
        private static ConfigEntry<bool> Config(Type type, string name) {
            var field = type.GetField(name, Flags);
            if (field == null || field.FieldType != typeof(ConfigEntry<bool>))
                throw new NotSupportedException("OBBERIO configuration contract changed: " + name);
            var value = (ConfigEntry<bool>)field.GetValue(null);
            if (value == null) throw new NotSupportedException("OBBERIO configuration is not initialized: " + name);
            return value;
        }
        /// <summary>
        /// Emits a two-instruction method that loads the static field and returns it, so each call
        /// of the delegate reads the field's current value rather than a snapshot. skipVisibility
        /// true lets it read non-public fields.
        /// </summary>
        private static Func<T> Read<T>(Type type, string name) {
            var field = type.GetField(name, Flags);
            if (field == null || field.FieldType != typeof(T))
                throw new NotSupportedException("OBBERIO state contract changed: " + name);
            var method = new System.Reflection.Emit.DynamicMethod("BotanicObberio_" + name, typeof(T), Type.EmptyTypes,
                typeof(CompatibilityBridge).Module, true);
            var il = method.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Ldsfld, field);
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            return (Func<T>)method.CreateDelegate(typeof(Func<T>));
        }
    }

    internal sealed class ConfigCommands {
        private readonly ConfigFile config;
        private readonly Action<string> apply;
        /// <summary>
        /// Values of restart-only settings as they were at construction, treated as the session's
        /// active values; Pending compares saved values against them. Live keys are left out
        /// because they take effect at once.
        /// </summary>
        private readonly Dictionary<string, object> active = new Dictionary<string, object>(StringComparer.Ordinal);
        internal ConfigCommands(ConfigFile config, Action<string> apply) {
            this.config = config;
            this.apply = apply;
            // Live uses case-sensitive keys, so an entry is left out only when its key matches a
            // live key exactly.
            foreach (var item in config) if (!Live(item.Key.Key)) active.Add(item.Key.Key, item.Value.BoxedValue);
        }
        /// <summary>
        /// Matches case-insensitively; every other key counts as server-scoped.
        /// </summary>
        internal static bool Local(string key) {
            return string.Equals(key, "EnableLogs", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "EnablePupCompatibility", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Equal to serverSimulation &amp;&amp; (interactives || statics). Example: (true, false,
        /// true) gives true; (true, false, false) gives false; (false, true, true) gives false.
        /// </summary>
        internal static bool CanReturnOnExit(bool serverSimulation, bool defaultInteractives, bool defaultStatics) {
            if (!serverSimulation) return false;
            if (!defaultInteractives) return defaultStatics;
            return true;
        }
        /// <summary>
        /// Settings listed here are reapplied by the apply callback right after saving; all others
        /// wait for a restart. Matching is case-sensitive.
        /// </summary>
        internal static bool Live(string key) {
            switch (key) {
            case "EnableLogs":
            case "CameraHeadingCheckIntervalSeconds":
            case "CameraDirectionOverlapDegrees":
            case "CameraRotationPredictionSeconds":
            case "MovementRotationCheckIntervalSeconds":
            case "InnerTransitionDelaySeconds":
            case "ForwardTransitionDelaySeconds":
            case "OuterTransitionDelaySeconds":
            case "ServerOverlapCooldownSeconds":
            case "TransitionDelaySeconds":
            case "ServerFallbackPingMs":
            case "ServerFallbackRadius": return true;
            default: return false;
            }
        }
        /// <summary>
        /// Returns a reply text for every input and throws nothing itself. A value is stored only
        /// after it parses, passes AcceptableValues and both cross-setting checks, and differs from
        /// the current value.
        /// </summary>
        internal string Execute(string command, bool server) {
            if (command == null || command.Length > 256) return "Invalid config command.";
            // Splits on spaces only and drops empty parts, so "  list  " is still a list command,
            // and a value containing spaces gives three parts and the usage text.
            var parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1 && string.Equals(parts[0], "list", StringComparison.OrdinalIgnoreCase)) {
                var builder = new StringBuilder(server ? "SERVER settings (live/restart):" : "LOCAL settings (live/restart):");
                // The server lists server-scoped settings and a client lists the local ones.
                foreach (var item in config) if (server != Local(item.Key.Key)) builder.Append('\n').Append(Display(item.Value));
                return builder.ToString();
            }
            // Zero parts (an empty or all-space command) or more than two both land here.
            if (parts.Length < 1 || parts.Length > 2) return "Usage: tml_config list | <Key> [value].";
            ConfigEntryBase entry = null;
            // The key is matched case-insensitively and the first match wins; key then takes the
            // entry's own spelling, which Live and the cross checks compare exactly.
            foreach (var item in config) if (string.Equals(item.Key.Key, parts[0], StringComparison.OrdinalIgnoreCase)) { entry = item.Value; break; }
            if (entry == null) return "Unknown setting. Use tml_config list.";
            var key = entry.Definition.Key;
            if (server == Local(key)) return "Wrong setting scope. Logging and PUP compatibility are local; camera timing and ownership settings belong on the server.";
            if (parts.Length == 1) return Display(entry) + "\n" + entry.Description.Description;
            object value;
            // && binds tighter than ||, so AcceptableValues is checked only when parsing succeeded
            // and a range is defined.
            if (!Parse(entry.SettingType, parts[1], out value) ||
                entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value))
                return "Invalid value for " + key + ".\n" + entry.Description.Description + "\n" +
                    (entry.Description.AcceptableValues == null ? "" : entry.Description.AcceptableValues.ToDescriptionString());
            // The cross checks test the proposed value against the other settings' saved values,
            // so a conflict is rejected before anything is written.
            if (InvalidGrid(key, value)) return "Invalid grid combination: 4-metre cells require Rounded5x5 or Rounded7x7. Change the other setting first.";
            if (InvalidReturn(key, value)) return "Invalid ownership combination: KeepOwnershipOnCellExit=false requires Server-Side Simulation and server-default ownership for interactive or static objects. Enable a server default or keep ownership on exit.";
            bool reload = Live(key);
            // An unchanged value writes nothing, but a restart still pending from an earlier
            // change is reported.
            if (Equals(entry.BoxedValue, value))
                return key + " is already " + Value(value) + "." + (Pending(entry) ? RestartNotice(key) : "");
            var previous = entry.BoxedValue;
            var saveOnSet = config.SaveOnConfigSet;
            // Turns off save-on-set so the assignment below does not save on its own and one
            // explicit Save writes the file; the finally block restores the caller's setting on
            // every path.
            config.SaveOnConfigSet = false;
            try {
                entry.BoxedValue = value;
                config.Save();
                if (reload) apply(key);
                var result = (server ? "SERVER: " : "LOCAL: ") + key + " = " + Value(value);
                // Live keys report the change as applied; other keys report either a pending
                // restart or that the saved value equals the session's active value.
                return reload ? result + " (saved and applied; existing handoffs remain protected)." :
                    result + (Pending(entry) ? " (saved)." + RestartNotice(key) : " (saved; matches the current session, no restart pending).");
            } catch (Exception exception) {
                entry.BoxedValue = previous;
                try {
                    if (reload) apply(key);
                    config.Save();
                } catch (Exception) {}
                return "Change failed: " + exception.GetBaseException().Message;
            } finally {
                config.SaveOnConfigSet = saveOnSet;
            }
        }
        /// <summary>
        /// False for live keys and any key absent from the snapshot, since only snapshot keys can
        /// be pending.
        /// </summary>
        private bool Pending(ConfigEntryBase entry) {
            object active;
            return this.active.TryGetValue(entry.Definition.Key, out active) && !Equals(active, entry.BoxedValue);
        }
        /// <summary>
        /// Example: a restart-only setting saved as 8 while 4 is active shows "Key = 8 [restart
        /// pending; active: 4]".
        /// </summary>
        private string Display(ConfigEntryBase entry) {
            var key = entry.Definition.Key;
            var text = key + " = " + Value(entry.BoxedValue);
            if (Pending(entry)) return text + " [restart pending; active: " + Value(active[key]) + "]";
            return text + (Live(key) ? " [live]" : " [restart]");
        }
        private static string RestartNotice(string key) {
            if (string.Equals(key, "EnablePupCompatibility", StringComparison.OrdinalIgnoreCase))
                return " Takes effect after restarting this game/server; the current guards are unchanged.";
            return " Takes effect after server restart; the current session is unchanged.";
        }
        /// <summary>
        /// Combines the proposed value with the saved value of the other setting. Example: pattern
        /// saved as Square3x3 and a command setting GridCellSizeMeters to 4 gives size 4 and that
        /// pattern, so it is rejected. When either entry is absent its default (0 or null) keeps
        /// the result false.
        /// </summary>
        private bool InvalidGrid(string key, object value) {
            if (key != "GridCellSizeMeters" && key != "GridCoveragePattern") return false;
            float size = 0;
            string pattern = null;
            foreach (var item in config) {
                // Convert.ToSingle accepts any numeric boxed value, so an int setting is converted
                // too.
                if (item.Key.Key == "GridCellSizeMeters")
                    size = Convert.ToSingle(key == item.Key.Key ? value : item.Value.BoxedValue, CultureInfo.InvariantCulture);
                else if (item.Key.Key == "GridCoveragePattern")
                    pattern = (string)(key == item.Key.Key ? value : item.Value.BoxedValue);
            }
            // This size and pattern pair is the only combination rejected here.
            return size == 4 && pattern == "Square3x3";
        }
        /// <summary>
        /// Invariant culture keeps the decimal point as '.' in replies, matching what Parse
        /// accepts.
        /// </summary>
        private static string Value(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Example: turning KeepOwnershipOnCellExit off with NoServerSideSimulation false and
        /// static buildings server-owned passes; with NoServerSideSimulation true it fails. A
        /// missing entry keeps its default, so with no KeepOwnershipOnCellExit entry the result is
        /// always false.
        /// </summary>
        private bool InvalidReturn(string key, object value) {
            if (key != "KeepOwnershipOnCellExit" && key != "NoServerSideSimulation" &&
                key != "ServerOwnedInteractivesByDefault" && key != "ServerOwnedStaticBuildingsByDefault") return false;
            bool keep = true, noServer = false, interactives = false, statics = false;
            foreach (var item in config) {
                var current = item.Key.Key == key ? value : item.Value.BoxedValue;
                switch (item.Key.Key) {
                case "KeepOwnershipOnCellExit": keep = (bool)current; break;
                case "NoServerSideSimulation": noServer = (bool)current; break;
                case "ServerOwnedInteractivesByDefault": interactives = (bool)current; break;
                case "ServerOwnedStaticBuildingsByDefault": statics = (bool)current; break;
                }
            }
            return !keep && !CanReturnOnExit(!noServer, interactives, statics);
        }
        /// <summary>
        /// Handles bool, string, int and float settings; any other setting type yields false.
        /// bool.TryParse ignores case.
        /// </summary>
        private static bool Parse(Type type, string text, out object value) {
            value = null;
            bool boolean;
            if (type == typeof(bool) && bool.TryParse(text, out boolean)) value = boolean;
            else if (type == typeof(string)) value = text;
            else {
                int integer;
                if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer)) value = integer;
                else {
                    float single;
                    // Commas become dots, so "0,25" parses as 0.25, but "1,000.5" becomes
                    // "1.000.5" and fails. NaN and infinities are refused even though they parse.
                    if (type == typeof(float) && float.TryParse(text.Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out single) &&
                        !float.IsNaN(single) && !float.IsInfinity(single)) value = single;
                }
            }
            return value != null;
        }
    }

    internal static class ConfigConsole {
        /// <summary>
        /// RPC names carry a version suffix; each message version has its own name and handler.
        /// </summary>
        private const string RequestRpc = "TooManyLags_Config_1";
        private const string ReplyRpc = "TooManyLags_ConfigReply_1";
        private const string CameraRpc = "TooManyLags_CameraInterval_1";
        private const string CameraSettingsRpc = "TooManyLags_CameraSettings_2";
        private const string LegacyCameraPredictionRpc = "TooManyLags_CameraSettings_3";
        private const string CameraPredictionRpc = "TooManyLags_CameraSettings_4";
        private const string CameraRequestRpc = "TooManyLags_CameraRequest_1";
        private static bool registered;
        /// <summary>
        /// Server side: client RPCs that asked for protocol 2 or higher. predictivePeers holds
        /// those that asked for 4, which are also in cameraPeers.
        /// </summary>
        private static readonly HashSet<ZRpc> cameraPeers = new HashSet<ZRpc>();
        private static readonly HashSet<ZRpc> predictivePeers = new HashSet<ZRpc>();
        /// <summary>
        /// Weak, so a pending request does not keep the requesting console alive.
        /// </summary>
        private static WeakReference terminal;
        /// <summary>
        /// The ZNet instance the request went out on; a reply arriving on another instance is
        /// ignored.
        /// </summary>
        private static ZNet network;
        /// <summary>
        /// Id of the latest forwarded request; a new request overwrites it, so only the newest
        /// reply is shown.
        /// </summary>
        private static int ticket;
        private static double until;
        /// <summary>
        /// Client side: the ZNet instance whose server delivered protocol 2 or higher camera
        /// settings.
        /// </summary>
        private static ZNet cameraNetwork;
        private static ZRpc cameraRequestedRpc;
        private static ZNet cameraRequestedNetwork;
        private static double cameraRetryAt;
        /// <summary>
        /// cameraProtocol is the highest settings version applied on the client: 2, 3 or 4, or 0
        /// before any.
        /// </summary>
        private static int cameraRequests, cameraProtocol;
        /// <summary>
        /// Becomes false as soon as ZNet.instance is replaced, for example by a new connection.
        /// </summary>
        internal static bool CameraConfigured {
            get { return ZNet.instance && ReferenceEquals(cameraNetwork, ZNet.instance); }
        }
        /// <summary>
        /// The flag keeps the command from being registered twice.
        /// </summary>
        internal static void Register() {
            if (registered) return;
            new Terminal.ConsoleCommand("tml_config",
                "tml_config list | <Key> [value]. Server settings require admin; logging is local. Restart settings are saved for the next restart.",
                Run, false, false, false, false, false, false, null, false, false, false);
            registered = true;
        }
        private static void Run(Terminal.ConsoleEventArgs args) {
            if (args == null || !args.Context) return;
            if (args.Args.Length < 2) {
                args.Context.AddString("tml_config list | <Key> [value]. EnableLogs applies locally. Camera timing and ownership settings require server admin rights.");
                return;
            }
            var text = string.Join(" ", args.Args, 1, args.Args.Length - 1);
            // Routing uses only the first argument, so "list" is not local and goes down the
            // server path.
            if (ConfigCommands.Local(args.Args[1])) {
                Print(args.Context, Plugin.ConfigCommand(text, false));
                return;
            }
            // A dedicated server runs server-scoped commands directly with server scope.
            if (ZNet.instance && ZNet.instance.IsDedicated()) {
                Print(args.Context, Plugin.ConfigCommand(text, true));
                return;
            }
            var peer = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
            if (peer == null || !peer.IsReady() || peer.m_rpc == null) {
                args.Context.AddString("Connect to a dedicated server running this TooManyLags version first.");
                return;
            }
            // Mirrors the server's 256-character limit so an oversize command fails here instead
            // of being dropped silently.
            if (text.Length > 256) { args.Context.AddString("Config command too long."); return; }
            // Wraps to 1, never 0 or negative, because the server drops ids of zero or less.
            ticket = ticket == int.MaxValue ? 1 : ticket + 1;
            terminal = new WeakReference(args.Context);
            network = ZNet.instance;
            // The reply must arrive within 10 seconds of real time.
            until = Time.realtimeSinceStartupAsDouble + 10;
            try {
                peer.m_rpc.Invoke(RequestRpc, new object[] { text, ticket });
            } catch (Exception exception) {
                args.Context.AddString("Config request failed: " + exception.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Each handler is a closure over this peer and the rate-limit locals below, so limits are
        /// per connection. Every handler checks that the sending RPC is still this peer's current
        /// one.
        /// </summary>
        internal static void Connect(ZNetPeer peer) {
            if (peer == null || peer.m_rpc == null) return;
            ServerSession.Connect(peer);
            if (ZNet.instance && ZNet.instance.IsDedicated()) {
                // Drops saved RPCs that no current peer uses.
                cameraPeers.RemoveWhere(DisconnectedCameraPeer);
                predictivePeers.RemoveWhere(DisconnectedCameraPeer);
            }
            // A client reaching a server starts camera negotiation over, so settings from an
            // earlier connection no longer count.
            if (peer.m_server && ZNet.instance && !ZNet.instance.IsDedicated()) {
                cameraNetwork = null; cameraProtocol = 0;
            }
            // Starting at -100 lets the first request of each kind pass at once.
            double window = -100, nextCameraRequest = -100, nextOwnerStatus = -100;
            int requests = 0;
            // Server handler: one request per second per peer. Protocol 2 or higher gets the
            // two-value message, 4 gets the prediction message, and 1 or 3 fall back as SendCamera
            // picks.
            peer.m_rpc.Register<int>(CameraRequestRpc, delegate (ZRpc rpc, int protocol) {
                var live = ZNet.instance;
                if (protocol < 1 || protocol > 4 || !live || !live.IsDedicated() || !peer.IsReady() ||
                    !ReferenceEquals(live.GetPeer(peer.m_uid), peer) ||
                    !ReferenceEquals(rpc, peer.m_rpc)) return;
                double now = Time.realtimeSinceStartupAsDouble;
                if (now < nextCameraRequest) return;
                nextCameraRequest = now + 1;
                if (protocol >= 2) cameraPeers.Add(rpc);
                if (protocol == 4) predictivePeers.Add(rpc);
                GridHandoffs.Protocol.Offer(peer);
                SendCamera(peer, Plugin.CameraInterval());
            });
            // Server handler for forwarded commands.
            peer.m_rpc.Register<string, int>(RequestRpc, delegate (ZRpc rpc, string command, int id) {
                var live = ZNet.instance;
                if (!live || !live.IsDedicated() || !peer.IsReady() || !ReferenceEquals(live.GetPeer(peer.m_uid), peer) ||
                    !ReferenceEquals(rpc, peer.m_rpc)) return;
                double now = Time.realtimeSinceStartupAsDouble;
                // Fixed one-second window: if it opens at t=10.0, four requests pass and the fifth
                // is dropped until t>=11.0. The counter rises before the other checks, so
                // malformed requests use up the quota too.
                if (now - window >= 1) { window = now; requests = 0; }
                if (++requests > 4 || id <= 0 || command == null || command.Length > 256) return;
                string reply;
                // Admin rights are checked against the peer's socket host name.
                if (peer.m_socket == null || !live.IsAdmin(peer.m_socket.GetHostName()))
                    reply = "Server configuration requires admin rights (adminlist.txt).";
                else if (string.Equals(command, "owner_status", StringComparison.OrdinalIgnoreCase) ||
                        command.StartsWith("owner_status ", StringComparison.OrdinalIgnoreCase)) {
                    if (now < nextOwnerStatus) reply = "Owner status is limited to one snapshot every two seconds.";
                    else {
                        nextOwnerStatus = now + 2;
                        // "owner_status" is 12 characters, so "owner_status 42" passes "42" and
                        // the bare keyword passes null.
                        reply = Plugin.OwnerStatus(peer.m_uid,
                            command.Length > 12 ? command.Substring(12).Trim() : null);
                    }
                } else reply = Plugin.ConfigCommand(command, true);
                // A failed reply send is dropped; the client's request then just expires.
                try { rpc.Invoke(ReplyRpc, new object[] { reply, id }); } catch (Exception) {}
            });
            // Client handler: accepted only from the current server peer on the same ZNet
            // instance, with the matching ticket, before the deadline and at most 6000 characters.
            peer.m_rpc.Register<string, int>(ReplyRpc, delegate (ZRpc rpc, string reply, int id) {
                if (!ZNet.instance || ZNet.instance.IsDedicated() || !peer.m_server ||
                    !ReferenceEquals(network, ZNet.instance) ||
                    !ReferenceEquals(ZNet.instance.GetServerPeer(), peer) ||
                    !ReferenceEquals(rpc, peer.m_rpc) || id != ticket || terminal == null ||
                    Time.realtimeSinceStartupAsDouble > until || reply == null || reply.Length > 6000) return;
                var context = terminal.Target as Terminal;
                // Clearing terminal consumes the request, so a repeated reply with the same ticket
                // is ignored.
                terminal = null;
                network = null;
                // Unity's bool check skips a console that has been destroyed.
                if (context) Print(context, reply);
            });
            peer.m_rpc.Register<float>(CameraRpc, delegate (ZRpc rpc, float interval) {
                // Legacy one-interval update; never replaces a protocol-2 profile.
                if (cameraProtocol >= 2 || !ZNet.instance || ZNet.instance.IsDedicated() || !peer.m_server || !peer.IsReady() || !ReferenceEquals(ZNet.instance.GetServerPeer(), peer) ||
                    !ReferenceEquals(rpc, peer.m_rpc) || float.IsNaN(interval) || float.IsInfinity(interval) ||
                    interval < 0.05f || interval > 5f) return;
                Plugin.ApplyCameraInterval(interval);
            });
            // Applies with prediction 0 and records protocol 2; once 3 or 4 is set, this frame is
            // ignored.
            peer.m_rpc.Register<float, float>(CameraSettingsRpc, delegate (ZRpc rpc, float interval, float overlap) {
                if (cameraProtocol >= 3 || !ZNet.instance || ZNet.instance.IsDedicated() || !peer.m_server || !peer.IsReady() ||
                    !ReferenceEquals(ZNet.instance.GetServerPeer(), peer) || !ReferenceEquals(rpc, peer.m_rpc) ||
                    float.IsNaN(interval) || float.IsInfinity(interval) || interval < 0.05f || interval > 5f ||
                    float.IsNaN(overlap) || float.IsInfinity(overlap) || overlap < 0 || overlap > 45f) return;
                Plugin.ApplyCameraSettings(interval, overlap, 0f);
                cameraNetwork = ZNet.instance; cameraProtocol = 2;
            });
            // Highest version, so it is never ignored for protocol reasons and always sets
            // protocol 4.
            peer.m_rpc.Register<float, float, float>(CameraPredictionRpc,
                delegate (ZRpc rpc, float interval, float overlap, float prediction) {
                    if (!ZNet.instance || ZNet.instance.IsDedicated() || !peer.m_server || !peer.IsReady() ||
                        !ReferenceEquals(ZNet.instance.GetServerPeer(), peer) || !ReferenceEquals(rpc, peer.m_rpc) ||
                        float.IsNaN(interval) || float.IsInfinity(interval) || interval < 0.05f || interval > 5f ||
                        float.IsNaN(overlap) || float.IsInfinity(overlap) || overlap < 0 || overlap > 45f ||
                        float.IsNaN(prediction) || float.IsInfinity(prediction) || prediction < 0 || prediction > .5f) return;
                    // Example: after a protocol 4 frame, later protocol 2 or 3 frames are ignored,
                    // so prediction is not reset to 0.
                    Plugin.ApplyCameraSettings(interval, overlap, prediction);
                    cameraNetwork = ZNet.instance; cameraProtocol = 4;
                });
            peer.m_rpc.Register<float, float, float>(LegacyCameraPredictionRpc,
                delegate (ZRpc rpc, float interval, float overlap, float prediction) {
                    // Its otherwise identical zero-prediction frame must not downgrade protocol 4.
                    if (cameraProtocol >= 4 || !ZNet.instance || ZNet.instance.IsDedicated() || !peer.m_server || !peer.IsReady() ||
                        !ReferenceEquals(ZNet.instance.GetServerPeer(), peer) || !ReferenceEquals(rpc, peer.m_rpc) ||
                        float.IsNaN(interval) || float.IsInfinity(interval) || interval < 0.05f || interval > 5f ||
                        float.IsNaN(overlap) || float.IsInfinity(overlap) || overlap < 0 || overlap > 45f ||
                        float.IsNaN(prediction) || float.IsInfinity(prediction) || prediction < 0 || prediction > .5f) return;
                    // The prediction argument is range-checked but 0 is applied.
                    Plugin.ApplyCameraSettings(interval, overlap, 0f);
                    cameraNetwork = ZNet.instance; cameraProtocol = 3;
                });
        }
        /// <summary>
        /// Server side: the first ready peer using this RPC gets its session marked ready and its
        /// camera settings.
        /// </summary>
        internal static void Ready(ZRpc rpc) {
            if (!ZNet.instance || !ZNet.instance.IsDedicated()) return;
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer != null && peer.IsReady() && ReferenceEquals(peer.m_rpc, rpc)) {
                    ServerSession.Ready(peer);
                    SendCamera(peer, Plugin.CameraInterval());
                    break;
                }
        }
        /// <summary>
        /// Each ready peer gets the message version it negotiated, with the current overlap and
        /// prediction where included.
        /// </summary>
        internal static void BroadcastCamera(float interval) {
            if (!ZNet.instance || !ZNet.instance.IsDedicated()) return;
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer != null && peer.IsReady()) SendCamera(peer, interval);
        }
        /// <summary>
        /// Client side, meant to be called repeatedly: nothing is sent once settings have arrived
        /// or within 2 seconds of the last request.
        /// </summary>
        internal static void RequestCamera() {
            if (CameraConfigured) return;
            var live = ZNet.instance;
            if (!live || live.IsDedicated()) return;
            var peer = live.GetServerPeer();
            if (peer == null || !peer.IsReady() || peer.m_rpc == null) return;
            // A new ZNet instance or server RPC counts as a new connection and resets the retry
            // state.
            if (!ReferenceEquals(cameraRequestedNetwork, live) || !ReferenceEquals(cameraRequestedRpc, peer.m_rpc)) {
                cameraRequestedNetwork = live; cameraRequestedRpc = peer.m_rpc;
                cameraRetryAt = double.NegativeInfinity; cameraRequests = 0;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < cameraRetryAt) return;
            cameraRetryAt = now + 2;
            // The first request for a connection asks for protocol 4; each retry asks for 2.
            int protocol = cameraRequests == 0 ? 4 : 2;
            if (cameraRequests == 0) cameraRequests = 1;
            try { peer.m_rpc.Invoke(CameraRequestRpc, new object[] { protocol }); }
            catch (Exception) {}
        }
        /// <summary>
        /// Clears the negotiated state so the next request asks for protocol 4 again.
        /// </summary>
        internal static void RefreshCamera() {
            cameraNetwork = null; cameraProtocol = cameraRequests = 0;
            cameraRequestedRpc = null; cameraRequestedNetwork = null;
            RequestCamera();
        }
        private static void SendCamera(ZNetPeer peer, float interval) {
            try {
                if (peer.m_rpc == null) return;
                // Predictive peers are checked first because they are also in cameraPeers; peers
                // in neither set get the one-value message.
                if (predictivePeers.Contains(peer.m_rpc))
                    peer.m_rpc.Invoke(CameraPredictionRpc,
                        new object[] { interval, Plugin.CameraOverlap(), Plugin.CameraPredictionSeconds() });
                else if (cameraPeers.Contains(peer.m_rpc)) peer.m_rpc.Invoke(CameraSettingsRpc, new object[] { interval, Plugin.CameraOverlap() });
                else peer.m_rpc.Invoke(CameraRpc, new object[] { interval });
            } catch (Exception) {}
        }
        private static void Print(Terminal context, string lines) {
            // Trailing '\r' is removed so "\r\n" line endings print cleanly.
            foreach (var line in lines.Split('\n')) context.AddString(line.TrimEnd('\r'));
        }
        /// <summary>
        /// Reads ZNet.instance without a null check; its caller in Connect checks the instance
        /// first.
        /// </summary>
        private static bool DisconnectedCameraPeer(ZRpc saved) {
            foreach (var current in ZNet.instance.GetPeers()) if (current != null && ReferenceEquals(current.m_rpc, saved)) return false;
            return true;
        }
        /// <summary>
        /// Clears server and client state alike, including both peer sets and any pending config
        /// request.
        /// </summary>
        internal static void Reset() {
            ServerSession.Reset();
            terminal = null; network = null; cameraNetwork = null;
            until = 0; cameraRequestedRpc = null; cameraRequestedNetwork = null;
            cameraRetryAt = 0; cameraProtocol = cameraRequests = 0;
            cameraPeers.Clear(); predictivePeers.Clear();
        }
    }
}
