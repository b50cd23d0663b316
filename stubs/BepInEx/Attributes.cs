// Stand-in for BepInEx's plugin attributes: BepInPlugin, BepInDependency and BepInIncompatibility.
namespace BepInEx;

using System;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.Parse(Version);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute {
    [Flags]
    public enum DependencyFlags {
        HardDependency = 1,
        SoftDependency = 2
    }

    /// <summary>
    /// Only this form exists here; BepInEx also has a constructor taking a minimum dependency
    /// version.
    /// </summary>
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInIncompatibility : Attribute {
    public BepInIncompatibility(string IncompatibilityGUID) {
        this.IncompatibilityGUID = IncompatibilityGUID;
    }

    public string IncompatibilityGUID { get; }
}
