// Stand-in for UnityEngine rendering, audio and effect components: markers and the camera callbacks only (only what TooManyLags uses).
// Drawing a frame records where each active renderer stood; nothing is rasterized.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        private readonly Dictionary<Renderer, (Vector3, Vector3)> drawn = new Dictionary<Renderer, (Vector3, Vector3)>();

        // Where the last frame drew the renderer, and its parent then (world positions between onPreRender and onPostRender).
        public bool TryGetDrawnPosition(Renderer renderer, out Vector3 position, out Vector3 parent)
        {
            bool found = drawn.TryGetValue(renderer, out (Vector3, Vector3) seen);
            (position, parent) = seen;
            return found;
        }

        internal void Render(IEnumerable<GameObject> scene)
        {
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            drawn.Clear();
            foreach (GameObject go in scene)
                if (go && go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is Renderer renderer)
                            drawn[renderer] = (renderer.transform.position, renderer.transform.parent ? renderer.transform.parent.position : renderer.transform.position);
            onPostRender?.Invoke(this);
        }
    }

    public class Renderer : Component { }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool forceMatrixRecalculationPerRender { get; set; }
    }

    public class Light : Behaviour { }

    public class AudioSource : Behaviour { }

    public class ParticleSystem : Component { }
}
