// Stand-in for BepInEx's Chainloader: the plugin registry and the host side that loads plugins into GameObjects.
namespace BepInEx.Bootstrap;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

public static class Chainloader {
    // Loaded plugins by GUID; tests reset the loader with PluginInfos.Clear().
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    public static void Load(IEnumerable<Assembly> assemblies) {
        Load(assemblies.SelectMany(assembly => assembly.GetTypes()));
    }

    // Loads every concrete BaseUnityPlugin with [BepInPlugin] among the types: dependencies first, each on the
    // "BepInEx_Manager" GameObject created for this call; Awake runs while it is added.
    public static void Load(IEnumerable<Type> types) {
        var found = new SortedDictionary<string, (Type Type, PluginInfo Info)>(StringComparer.Ordinal);
        foreach (var type in types.Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && !type.IsAbstract
                && Attribute.IsDefined(type, typeof(BepInPlugin)))) {
            var info = PluginInfo.Of(type);
            // The first type seen with a GUID wins here, whatever its version; BepInEx instead
            // keeps the highest version and skips the others as older.
            if (!found.TryAdd(info.Metadata.GUID, (type, info))) {
                ManualLogSource.Host.LogWarning("Skipping [" + info + "] because a plugin with the same GUID was found");
            }
        }
        var order = new List<string>();
        var visited = new HashSet<string>();
        foreach (var guid in found.Keys) {
            Visit(guid, found, visited, order);
        }
        GameObject manager = null;
        foreach (var guid in order) {
            var (type, info) = found[guid];
            if (PluginInfos.ContainsKey(guid)) {
                ManualLogSource.Host.LogWarning("Skipping [" + info + "] because a plugin with the same GUID is already loaded");
                continue;
            }
            var missing = info.Dependencies.Where(dependency => (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                && !PluginInfos.ContainsKey(dependency.DependencyGUID)).Select(dependency => dependency.DependencyGUID).ToArray();
            if (missing.Length != 0) {
                ManualLogSource.Host.LogWarning("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                continue;
            }
            var incompatible = info.Incompatibilities.Select(item => item.IncompatibilityGUID).Where(PluginInfos.ContainsKey)
                .Concat(PluginInfos.Values.Where(loaded => loaded.Incompatibilities.Any(item => item.IncompatibilityGUID == guid))
                    .Select(loaded => loaded.Metadata.GUID)).Distinct().ToArray();
            if (incompatible.Length != 0) {
                ManualLogSource.Host.LogWarning("Could not load [" + info + "] because it is incompatible with: " + string.Join(", ", incompatible));
                continue;
            }
            // A new manager object is made for each Load call and is not marked DontDestroyOnLoad;
            // BepInEx keeps one BepInEx_Manager object that survives scene loads.
            manager ??= new GameObject("BepInEx_Manager");
            PluginInfos[guid] = info;
            try {
                info.Instance = (BaseUnityPlugin)AddComponent.MakeGenericMethod(type).Invoke(manager, null);
            } catch (TargetInvocationException error) {
                PluginInfos.Remove(guid);
                ManualLogSource.Host.LogError("Error loading [" + info + "] : " + error.InnerException);
            }
        }
    }

    private static readonly MethodInfo AddComponent = typeof(GameObject).GetMethod("AddComponent", Type.EmptyTypes);

    // Depth-first: a plugin comes after the plugins it depends on (hard or soft) that are in the same batch.
    private static void Visit(string guid, SortedDictionary<string, (Type Type, PluginInfo Info)> found, HashSet<string> visited,
            List<string> order) {
        if (!found.TryGetValue(guid, out var plugin) || !visited.Add(guid)) {
            return;
        }
        foreach (var dependency in plugin.Info.Dependencies) {
            Visit(dependency.DependencyGUID, found, visited, order);
        }
        order.Add(guid);
    }
}
