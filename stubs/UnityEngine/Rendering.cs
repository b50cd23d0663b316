// Stand-in for UnityEngine rendering, audio and effect components: markers and the camera callbacks only (only what TooManyLags uses).
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;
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
