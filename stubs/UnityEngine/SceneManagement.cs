// Stand-in for UnityEngine.SceneManagement: scenes are records holding the GameObjects moved into them; unloading destroys those (only what TooManyLags uses).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps loaded scenes as handle-keyed object lists; scene names and physics modes go unused.
    /// </summary>
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;

        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;

        public bool IsValid() { return handle != 0 && SceneManager.IsLoaded(handle); }

        public bool isLoaded { get { return IsValid(); } }

        public PhysicsScene GetPhysicsScene() { return new PhysicsScene { handle = handle }; }
    }

    public static class SceneManager
    {
        private static readonly Dictionary<int, SceneRecord> scenes = new Dictionary<int, SceneRecord>();
        private static int nextHandle;

        private sealed class SceneRecord
        {
            internal readonly List<GameObject> objects = new List<GameObject>();
        }

        internal static bool IsLoaded(int handle) { lock (scenes) return scenes.ContainsKey(handle); }

        internal static GameObject[] Objects(int handle) { lock (scenes) return scenes.TryGetValue(handle, out SceneRecord s) ? s.objects.ToArray() : new GameObject[0]; }

        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            lock (scenes)
            {
                int handle = ++nextHandle;
                scenes[handle] = new SceneRecord();
                return new Scene { handle = handle };
            }
        }

        /// <summary>
        /// Unity accepts only root objects here; this stub has no such check.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            lock (scenes)
            {
                if (scenes.TryGetValue(go.scene.handle, out SceneRecord from)) from.objects.Remove(go);
                if (scenes.TryGetValue(scene.handle, out SceneRecord to)) to.objects.Add(go);
            }
            go.scene = scene;
        }

        /// <summary>
        /// The scene is no longer loaded when this returns; Unity unloads it over later frames.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneRecord record;
            lock (scenes)
            {
                if (!scenes.TryGetValue(scene.handle, out record)) return null;
                scenes.Remove(scene.handle);
            }
            foreach (GameObject go in record.objects) Object.Destroy(go);
            return new AsyncOperation();
        }
    }
}
