namespace TooManyLags.Example;

using System.Globalization;

using UnityEngine;

// Mobs as the game builds them (a root with the body, hit collider and AI, a visual child with the Animator and renderer),
// and where a client draws a mob when that is not where its ZDO is.
public sealed partial class Host {
    // The Animator parameters of Valheim's monster controllers that the game and the handoff read and write.
    private static readonly (string Name, AnimatorControllerParameterType Type)[] MobParameters = {
        ("forward_speed", AnimatorControllerParameterType.Float), ("sideway_speed", AnimatorControllerParameterType.Float),
        ("turn_speed", AnimatorControllerParameterType.Float), ("onGround", AnimatorControllerParameterType.Bool),
        ("flying", AnimatorControllerParameterType.Bool), ("inWater", AnimatorControllerParameterType.Bool),
    };

    // A character prefab: body, hit collider, transform and animation sync, the character (and its AI), an eye and the visual child.
    private GameObject CharacterTemplate(string prefab, bool persistent, ZDO.ObjectType type, params System.Type[] character) {
        var components = new System.Collections.Generic.List<System.Type> { typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZSyncTransform), typeof(ZSyncAnimation) };
        components.AddRange(character);
        var template = Template(prefab, persistent, type, components.ToArray());
        var collider = template.GetComponent<CapsuleCollider>();
        collider.center = new Vector3(0f, 0.9f, 0f);
        collider.height = 1.8f;
        collider.radius = 0.4f;
        var visual = new GameObject("Visual");
        visual.transform.SetParent(template.transform, false);
        var animator = visual.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController { name = prefab + "_controller" };
        animator.avatar = new Avatar { name = prefab + "_avatar" };
        animator.parameters = System.Array.ConvertAll(MobParameters,
            parameter => new AnimatorControllerParameter { nameHash = Animator.StringToHash(parameter.Name), type = parameter.Type });
        visual.AddComponent<SkinnedMeshRenderer>();
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(template.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        template.GetComponent<Character>().m_eye = eye.transform;
        return template;
    }

    // " shown at (x, y, z)" when this client's camera drew the mob's visual away from the mob itself (which follows its ZDO, or its
    // own simulation on the owner) in the last frame: a handoff's replay or blend is being shown.
    private string Shown(ZDO zdo) {
        var go = camera ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
        var character = go ? go.GetComponent<Character>() : null;
        var visual = character ? character.GetVisual() : null;
        var renderer = visual ? visual.GetComponent<Renderer>() : null;
        if (!renderer || !camera.GetComponent<Camera>().TryGetDrawnPosition(renderer, out var drawn, out var mob) || (drawn - mob).magnitude < 0.05f) {
            return "";
        }
        return string.Format(CultureInfo.InvariantCulture, " shown at ({0:0.0}, {1:0.0}, {2:0.0})", drawn.x, drawn.y, drawn.z);
    }

    // " nameplate at (x, y, z)" when this client's enemy hud stood the mob's nameplate elsewhere than over the mob itself in the last frame.
    private static string Nameplate(ZDO zdo) {
        var go = EnemyHud.instance ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
        var character = go ? go.GetComponent<Character>() : null;
        if (!character || !EnemyHud.instance.TryGetNameplate(character, out var plate)
                || new Vector3(plate.x - go.transform.position.x, 0f, plate.z - go.transform.position.z).magnitude < 0.05f) {
            return "";
        }
        return string.Format(CultureInfo.InvariantCulture, " nameplate at ({0:0.0}, {1:0.0}, {2:0.0})", plate.x, plate.y, plate.z);
    }
}
