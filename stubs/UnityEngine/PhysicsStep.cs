// Stand-in for the physics engine's step: each non-kinematic body moves by its velocity. There is no gravity, ground,
// contact or collision; the engine loop steps the main scene each frame, a scene with local physics steps on Simulate.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PhysicsStep
    {
        internal static void Run(IEnumerable<GameObject> objects, int scene, float step)
        {
            foreach (GameObject go in objects)
            {
                Transform root = go ? go.transform : null;
                while (root && root.parent) root = root.parent;
                if (!go || !go.activeInHierarchy || root.gameObject.scene.handle != scene) continue;
                foreach (Component c in go.components.ToArray())
                    if (c is Rigidbody body && !body.isKinematic) body.position += body.linearVelocity * step;
            }
        }
    }
}
