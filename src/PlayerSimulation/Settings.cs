/*
 * Reads the add-on's options from a BepInEx ConfigFile, using a fallback when no matching entry is
 * found. Number also replaces NaN, infinite or negative floats with the fallback. Categories
 * collects each Kinds flag, apart from None and Incinerators, whose boolean entry in the
 * object-category section is true or missing.
 */
using System;
using BepInEx.Configuration;

namespace TooManyLags.PlayerSimulation
{
    internal sealed class Settings
    {
        internal readonly bool Directional, Keep;
        internal bool Mobs;
        internal readonly float CellSize;
        internal int HighPing;
        internal float Interval, Inner, Forward, Outer, Full, MobRadius;
        /// <summary>
        /// Fixed values that are not read from the config.
        /// </summary>
        internal readonly float PingInterval = 2f, Margin = 30f;
        internal readonly GridCoveragePattern Pattern;
        internal readonly Kinds Categories;

        internal Settings(ConfigFile config, bool mobs)
        {
            CellSize = Read(config, "04 - Grid Settings", "GridCellSizeMeters", 4f);
            string patternName = Read(config, "04 - Grid Settings", "GridCoveragePattern", "Rounded7x7");
            // Any name other than Rounded7x7 or Rounded5x5 selects Square3x3.
            Pattern = patternName == "Rounded7x7" ? GridCoveragePattern.Rounded7x7 :
                patternName == "Rounded5x5" ? GridCoveragePattern.Rounded5x5 : GridCoveragePattern.Square3x3;
            // A 4 m cell size with the square pattern makes the constructor throw.
            if (CellSize == 4f && Pattern == GridCoveragePattern.Square3x3)
                throw new ArgumentException("4-metre cells require a rounded grid.");
            Interval = Number(config, "04 - Grid Settings", "MovementRotationCheckIntervalSeconds", 0.1f);
            Keep = Read(config, "01 - Simulation Settings", "KeepOwnershipOnCellExit", true);
            Directional = Read(config, "05 - Directional Grid Mode", "DirectionalGridMode", true);
            Inner = Number(config, "05 - Directional Grid Mode", "InnerTransitionDelaySeconds", 0f);
            Forward = Number(config, "05 - Directional Grid Mode", "ForwardTransitionDelaySeconds", 0.2f);
            Outer = Number(config, "05 - Directional Grid Mode", "OuterTransitionDelaySeconds", 3f);
            Full = Number(config, "06 - Full Grid Mode", "TransitionDelaySeconds", 2f);
            Mobs = mobs;
            // Read directly rather than through Number, so no range check applies.
            HighPing = Read(config, "03 - AI Mob Ownership", "ServerFallbackPingMs", 200);
            MobRadius = Number(config, "03 - AI Mob Ownership", "ServerFallbackRadius", 6f);
            Kinds allowed = Kinds.None;
            foreach (Kinds kind in Enum.GetValues(typeof(Kinds)))
                if (kind != Kinds.None && kind != Kinds.Incinerators && Read(config, "10 - Object Categories", kind.ToString(), true)) allowed |= kind;
            Categories = allowed;
        }

        static T Read<T>(ConfigFile config, string section, string key, T fallback)
        {
            // Falls back when no entry of type T exists under this section and key.
            return config.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<T> entry) ? entry.Value : fallback;
        }
        static float Number(ConfigFile config, string section, string key, float fallback)
        {
            float value = Read(config, section, key, fallback);
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? fallback : value;
        }
    }
}
