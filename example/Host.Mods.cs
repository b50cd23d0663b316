namespace TooManyLags.Example;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using UnityEngine;

// The other mods a host can load beside FiresGhettoNetworking and TooManyLags (`--mods`), and the building pieces.
public sealed partial class Host {
    private static readonly Dictionary<string, Assembly> ModAssemblies = new Dictionary<string, Assembly> {
        ["pup"] = typeof(PupFps.InstanceCombiner).Assembly,
        ["communitypatch"] = typeof(ValheimCommunityPatch.CommunityPatchPlugin).Assembly,
        ["botanicpup"] = typeof(BotanicPupPatch.BotanicPupPatchPlugin).Assembly,
    };

    // Names from ModNames; the next host that starts loads them.
    public static string[] Mods { get; set; } = Array.Empty<string>();

    public static string ModNames => string.Join(", ", ModAssemblies.Keys);

    private static IEnumerable<Assembly> ModsToLoad() {
        return Mods.Select(mod => ModAssemblies.TryGetValue(mod, out var assembly) ? assembly
            : throw new ArgumentException("Unknown mod '" + mod + "'; mods: " + ModNames + "."));
    }

    // A building piece: one box collider of this size that stands on its base.
    private GameObject Piece(string prefab, Vector3 size) {
        var template = Template(prefab, true, ZDO.ObjectType.Default, typeof(BoxCollider), typeof(WearNTear));
        var box = template.GetComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        return template;
    }

    // A new piece goes on top of the highest building piece under its footprint, as the game snaps it; else on the ground.
    private static float PieceTop(Vector3 point, GameObject template) {
        var half = template.GetComponent<BoxCollider>().size / 2f;
        float top = 0f;
        foreach (var piece in WearNTear.GetAllInstances().Where(piece => piece.isActiveAndEnabled)) {
            foreach (var collider in piece.GetComponentsInChildren<Collider>(false)) {
                var bounds = collider.bounds;
                var high = bounds.center + bounds.extents;
                if (point.x + half.x > bounds.min.x && point.x - half.x < high.x && point.z + half.z > bounds.min.z && point.z - half.z < high.z) {
                    top = Mathf.Max(top, high.y);
                }
            }
        }
        return top;
    }
}
