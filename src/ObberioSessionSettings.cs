/*
 * Forces boolean settings of another loaded assembly for the current session, using reflection. It
 * binds fresh ConfigEntry<bool> objects in a second ConfigFile that does not save, and swaps them
 * into that assembly's static fields. Apply does this for both client and dedicated-server
 * sessions. On a dedicated server it also clears the static ownership gates, starts or stops
 * simulation through ObberioSimulationStartup, and can call a Refresh hook. ApplyClient wraps
 * Apply and returns a handle that restores the earlier entries. When automatic is false nothing is
 * written, and ValidateManual only checks that the current settings already match.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace TooManyLags {
    internal static class ObberioSessionSettings {
        /// <summary>
        /// Every target here is a static field, property or method, public or not, so every lookup
        /// uses these flags.
        /// </summary>
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Returns null in manual mode. Otherwise it records the fields that client-mode Apply will
        /// replace, calls Apply, then records what each field holds afterwards, so that disposing
        /// the result undoes the swap.
        /// </summary>
        internal static IDisposable ApplyClient(Assembly assembly, ConfigFile original, bool enableAI, bool automatic = true) {
            if (!automatic) { ValidateManual(assembly, false, enableAI, false); return null; }
            Type type = assembly.GetType("FiresGhettoNetworkMod.FiresGhettoNetworkMod", true);
            List<FieldInfo> fields = new List<FieldInfo> {
                Field(type, "ConfigEnableServerOwnership", typeof(ConfigEntry<bool>)),
                Field(type, "ConfigEnableServerOwnershipSelective", typeof(ConfigEntry<bool>))
            };
            // The creature entry is captured only when enableAI is true, which matches Apply's
            // list, so Previous and Applied stay index-aligned with Fields.
            if (enableAI) fields.Add(Field(assembly.GetType("FiresGhettoNetworkMod.CreatureOwnership", true), "ConfigEnabled", typeof(ConfigEntry<bool>)));
            ClientOverrides overrides = new ClientOverrides { Fields = fields.ToArray(), Previous = new object[fields.Count], Applied = new object[fields.Count] };
            for (int i = 0; i < fields.Count; ++i) overrides.Previous[i] = fields[i].GetValue(null);
            try {
                // Passing dedicated false means Apply only swaps the configuration entries and
                // returns false.
                Apply(assembly, original, false, enableAI, false, false, true);
            } catch {
                // If Apply threw before writing, each Applied value equals its Previous value, so
                // Dispose writes back the same object it found.
                for (int i = 0; i < fields.Count; ++i) overrides.Applied[i] = fields[i].GetValue(null);
                overrides.Dispose();
                throw;
            }
            for (int i = 0; i < fields.Count; ++i) overrides.Applied[i] = fields[i].GetValue(null);
            return overrides;
        }

        /// <summary>
        /// Fields, Previous and Applied are parallel arrays. A field is restored only if it still
        /// holds, by reference, the object recorded as applied, so a later replacement made
        /// elsewhere is kept. Clearing Fields makes a second Dispose a no-op.
        /// </summary>
        private sealed class ClientOverrides : IDisposable {
            internal FieldInfo[] Fields;
            internal object[] Previous;
            internal object[] Applied;
            public void Dispose() {
                if (Fields == null) return;
                for (int i = 0; i < Fields.Length; ++i)
                    if (object.ReferenceEquals(Fields[i].GetValue(null), Applied[i])) Fields[i].SetValue(null, Previous[i]);
                Fields = null;
            }
        }

        /// <summary>
        /// Returns true only on a dedicated server when simulation was inactive and noSimulation is
        /// false, so this call started it. Every other path returns false or throws. All lookups
        /// and guards run before the first field write.
        /// </summary>
        internal static bool Apply(Assembly assembly, ConfigFile original, bool dedicated, bool enableAI, bool sceneConflict,
            bool noSimulation = false, bool automatic = true) {
            if (!automatic) {
                ValidateManual(assembly, dedicated, enableAI, noSimulation);
                return false;
            }
            Type obberio = assembly.GetType("FiresGhettoNetworkMod.FiresGhettoNetworkMod", true);
            List<FieldInfo> fields = new List<FieldInfo>(5);
            List<bool> values = new List<bool>(5);
            // Both ownership entries are forced off in every mode. The creature entry is forced on
            // only with enableAI.
            Add(fields, values, obberio, "ConfigEnableServerOwnership", false);
            Add(fields, values, obberio, "ConfigEnableServerOwnershipSelective", false);
            Type creatures = assembly.GetType("FiresGhettoNetworkMod.CreatureOwnership", true);
            if (enableAI) Add(fields, values, creatures, "ConfigEnabled", true);

            FieldInfo active = null;
            FieldInfo creaturesGate = null;
            FieldInfo shipsGate = null;
            MethodInfo initialize = null;
            MethodInfo notify = null;
            bool wasActive = false;
            // Only the dedicated path adds the authority and router entries and looks up the gate
            // fields, startup method and hook that the code after the swap needs.
            if (dedicated) {
                Type client = assembly.GetType("FiresGhettoNetworkMod.ServerClientUtils", true);
                if (!ReadBool(client, "IsDedicatedServerDetected")) throw new NotSupportedException("OBBERIO did not detect a dedicated server; simulation settings were not overridden.");
                Type community = assembly.GetType("FiresGhettoNetworkMod.ValheimCommunityPatchCompat", true);
                Method(community, "Detect").Invoke(null, null);
                // Simulation is refused when the caller reports a scene conflict or the community
                // patch says it schedules scene objects, unless simulation is being turned off.
                if (!noSimulation && (sceneConflict || ReadBool(community, "SchedulesSceneObjects")))
                    throw new NotSupportedException("OBBERIO Server-Side Simulation conflicts with the installed scene scheduler; its safety block remains active.");
                Add(fields, values, obberio, "ConfigEnableServerAuthority", !noSimulation);
                Add(fields, values, assembly.GetType("FiresGhettoNetworkMod.StationRouter", true), "ConfigEnabled", true);
                active = Field(assembly.GetType("FiresGhettoNetworkMod.ServerAuthorityPatches", true), "SimulationActive", typeof(bool));
                creaturesGate = Field(creatures, "ServerOwnsCreatures", typeof(bool));
                shipsGate = Field(assembly.GetType("FiresGhettoNetworkMod.HelmOwnership", true), "ServerOwnsShips", typeof(bool));
                initialize = Method(obberio, "ApplyServerSideSimulationPatches");
                wasActive = (bool)active.GetValue(null);
                // The hook is looked up only when the simulation state will change. That happens
                // when it is active and noSimulation is true (stop), or inactive and noSimulation
                // is false (start). The gate type is optional, so notify can stay null.
                Type gate = wasActive == noSimulation
                    ? assembly.GetType("FiresGhettoNetworkMod.ZSyncHookGate", false) : null;
                if (gate != null) {
                    notify = gate.GetMethod("Refresh", Static, null, new[] { typeof(string) }, null);
                    if (notify == null || notify.ReturnType != typeof(void))
                        throw new NotSupportedException("OBBERIO transform-sync startup contract changed.");
                }
                // Validation runs here so that a failure throws before anything is removed or
                // swapped.
                if (noSimulation) ObberioSimulationStartup.Validate(initialize);
            }

            // SaveOnConfigSet is false, so the forced values are not written to the config file on
            // disk. The swapped entries still report the forced values in memory.
            ConfigFile settings = new ConfigFile(original.ConfigFilePath, false) { SaveOnConfigSet = false };
            ConfigEntry<bool>[] replacements = new ConfigEntry<bool>[fields.Count];
            for (int i = 0; i < fields.Count; ++i) {
                ConfigEntry<bool> entry = (ConfigEntry<bool>)fields[i].GetValue(null);
                // A null entry means the target has not bound this setting yet, so there is
                // nothing to copy.
                if (entry == null) throw new NotSupportedException("OBBERIO configuration is not initialized: " + fields[i].Name);
                // The replacement copies the original's definition, default and description, then
                // has its Value overwritten with the forced value.
                replacements[i] = settings.Bind(entry.Definition, (bool)entry.DefaultValue, entry.Description);
                replacements[i].Value = values[i];
            }

            if (dedicated) {
                // The simulation startup is removed before the entries are swapped.
                if (noSimulation) ObberioSimulationStartup.Remove(assembly);
            }
            for (int i = 0; i < fields.Count; ++i) fields[i].SetValue(null, replacements[i]);
            // Client sessions stop here, after the entries have been swapped.
            if (!dedicated) return false;
            // Server ownership of creatures and ships is cleared on every dedicated path.
            creaturesGate.SetValue(null, false);
            shipsGate.SetValue(null, false);
            // Stop path: hooks are unsynchronised and the active flag is cleared. The hook is
            // notified only if simulation had been running.
            if (noSimulation) {
                ObberioSimulationStartup.SynchronizeHooks(assembly, false);
                active.SetValue(null, false);
                if (wasActive && notify != null) notify.Invoke(null, new object[] { "TooManyLags Server-Side Simulation stopped" });
                return false;
            }
            // Start path: the patches are applied before hooks are synchronised and the flag is
            // set, then the hook is notified if it was found.
            if (!wasActive) {
                initialize.Invoke(null, null);
                ObberioSimulationStartup.SynchronizeHooks(assembly, true);
                active.SetValue(null, true);
                if (notify != null) notify.Invoke(null, new object[] { "TooManyLags Server-Side Simulation started" });
                return true;
            }
            // Simulation is already running, so the hooks are only resynchronised. The method
            // returns false because nothing new was started.
            ObberioSimulationStartup.SynchronizeHooks(assembly, true);
            return false;
        }

        /// <summary>
        /// Checks that the live values already equal what automatic mode expects, and throws
        /// NotSupportedException naming the mismatch otherwise. The creature entry is expected to
        /// be true unless this is a dedicated server with noSimulation set. For example, dedicated
        /// true with noSimulation true expects false.
        /// </summary>
        private static void ValidateManual(Assembly assembly, bool dedicated, bool enableAI, bool noSimulation) {
            Type obberio = assembly.GetType("FiresGhettoNetworkMod.FiresGhettoNetworkMod", true);
            RequireConfig(obberio, "ConfigEnableServerOwnership", false);
            RequireConfig(obberio, "ConfigEnableServerOwnershipSelective", false);
            Type creatures = assembly.GetType("FiresGhettoNetworkMod.CreatureOwnership", true);
            if (enableAI) RequireConfig(creatures, "ConfigEnabled", !dedicated || !noSimulation);
            if (!dedicated) return;
            if (!ReadBool(assembly.GetType("FiresGhettoNetworkMod.ServerClientUtils", true), "IsDedicatedServerDetected"))
                throw new NotSupportedException("FiresGhettoNetworking must detect a dedicated server.");
            RequireConfig(obberio, "ConfigEnableServerAuthority", !noSimulation);
            RequireConfig(assembly.GetType("FiresGhettoNetworkMod.StationRouter", true), "ConfigEnabled", true);
            bool active = (bool)Field(assembly.GetType("FiresGhettoNetworkMod.ServerAuthorityPatches", true),
                "SimulationActive", typeof(bool)).GetValue(null);
            // The running state must agree with the mode. For example, noSimulation false requires
            // SimulationActive to be true.
            if (active != !noSimulation)
                throw new NotSupportedException("Automatic FiresGhettoNetworking setup is disabled. Configure Server-Side Simulation to match NoServerSideSimulation and restart the server.");
            // Both server ownership gates must already be false, because manual mode never clears
            // them.
            if ((bool)Field(creatures, "ServerOwnsCreatures", typeof(bool)).GetValue(null) ||
                (bool)Field(assembly.GetType("FiresGhettoNetworkMod.HelmOwnership", true), "ServerOwnsShips", typeof(bool)).GetValue(null))
                throw new NotSupportedException("Automatic FiresGhettoNetworking setup is disabled. Disable both OBBERIO server ZDO ownership options and restart.");
        }

        /// <summary>
        /// A missing entry counts as a mismatch. The message names type.field when no entry exists,
        /// and otherwise the entry's key.
        /// </summary>
        private static void RequireConfig(Type type, string name, bool expected) {
            ConfigEntry<bool> entry = (ConfigEntry<bool>)Field(type, name, typeof(ConfigEntry<bool>)).GetValue(null);
            if (entry == null || entry.Value != expected)
                throw new NotSupportedException("Automatic FiresGhettoNetworking setup is disabled. Set OBBERIO '" +
                    (entry == null ? type.Name + "." + name : entry.Definition.Key) + "' to " + expected +
                    " for this TML mode and restart.");
        }

        /// <summary>
        /// Swaps the creature entry for an unsaved replacement holding enabled. No restore handle
        /// is returned, and manual mode does nothing.
        /// </summary>
        internal static void CreatureBalancing(Assembly assembly, ConfigFile original, bool enabled, bool automatic = true) {
            if (!automatic) return;
            FieldInfo field = Field(assembly.GetType("FiresGhettoNetworkMod.CreatureOwnership", true), "ConfigEnabled", typeof(ConfigEntry<bool>));
            ConfigEntry<bool> entry = (ConfigEntry<bool>)field.GetValue(null);
            ConfigFile settings = new ConfigFile(original.ConfigFilePath, false) { SaveOnConfigSet = false };
            ConfigEntry<bool> replacement = settings.Bind(entry.Definition, (bool)entry.DefaultValue, entry.Description);
            replacement.Value = enabled;
            field.SetValue(null, replacement);
        }

        /// <summary>
        /// Adding to both lists in one call keeps fields and values index-aligned.
        /// </summary>
        private static void Add(List<FieldInfo> fields, List<bool> values, Type type, string name, bool value) {
            fields.Add(Field(type, name, typeof(ConfigEntry<bool>))); values.Add(value);
        }
        /// <summary>
        /// Rejects a field that is missing, has the wrong type, or is readonly or const, because
        /// callers later write to it with SetValue.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type expected) {
            FieldInfo field = type.GetField(name, Static);
            if (field == null || field.FieldType != expected || field.IsInitOnly || field.IsLiteral)
                throw new NotSupportedException("OBBERIO session configuration contract changed: " + type.Name + "." + name);
            return field;
        }
        /// <summary>
        /// Accepts only a parameterless static method returning void, because callers invoke it
        /// with null arguments and ignore any result.
        /// </summary>
        private static MethodInfo Method(Type type, string name) {
            MethodInfo method = type.GetMethod(name, Static, null, Type.EmptyTypes, null);
            if (method == null || method.ReturnType != typeof(void))
                throw new NotSupportedException("OBBERIO startup contract changed: " + type.Name + "." + name);
            return method;
        }
        /// <summary>
        /// Requires a static, non-indexed bool property with a getter, which may be non-public,
        /// before reading it.
        /// </summary>
        private static bool ReadBool(Type type, string name) {
            PropertyInfo property = type.GetProperty(name, Static);
            if (property == null || property.PropertyType != typeof(bool) || property.GetIndexParameters().Length != 0 ||
                property.GetGetMethod(true) == null)
                throw new NotSupportedException("OBBERIO startup guard changed: " + type.Name + "." + name);
            return (bool)property.GetValue(null, null);
        }
    }
}
