// Stand-in for the engine's player loop: the host calls Tick once per frame to run Unity magic methods, PlayerLoop systems and posted callbacks.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<GameObject> gameObjects = new List<GameObject>();

        internal static void Register(MonoBehaviour behaviour) { lock (behaviours) behaviours.Add(behaviour); }
        internal static void Unregister(MonoBehaviour behaviour) { lock (behaviours) behaviours.Remove(behaviour); }
        internal static void Register(GameObject gameObject) { lock (gameObjects) gameObjects.Add(gameObject); }
        internal static void Unregister(GameObject gameObject) { lock (gameObjects) gameObjects.Remove(gameObject); }

        public static void Tick(float deltaTime)
        {
            if (SynchronizationContext.Current == null) UnitySynchronizationContext.InitializeSynchronizationContext();
            // Time and unscaledTime both grow by the given deltaTime, and realtimeSinceStartup is
            // advanced by it rather than read from a clock, unlike Unity, where Time.time is
            // scaled by Time.timeScale and the realtime values follow the wall clock.
            Time.deltaTime = deltaTime;
            Time.smoothDeltaTime = Time.frameCount == 0 ? deltaTime : Time.smoothDeltaTime * 0.8f + deltaTime * 0.2f;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.fixedTime += deltaTime;
            Time.realtimeSinceStartupAsDouble += deltaTime;
            Time.realtimeSinceStartup = (float)Time.realtimeSinceStartupAsDouble;
            Time.frameCount++;

            foreach (MonoBehaviour b in Live())
            {
                if (b.started || !IsRunning(b)) continue;
                b.started = true;
                MagicMethods.Call(b, "Start");
            }
            // FixedUpdate and one physics step of Time.fixedDeltaTime run exactly once per Tick
            // whatever deltaTime is, unlike Unity, which runs them zero or more times per frame to
            // keep pace with fixedDeltaTime.
            Run("FixedUpdate");
            lock (gameObjects) PhysicsStep.Run(gameObjects.ToArray(), 0, Time.fixedDeltaTime);
            Run("Update");
            RunSystem(LowLevel.PlayerLoop.Current);
            Run("LateUpdate");
            Render();
            UnitySynchronizationContext.ExecutePending();
        }

        // Each enabled camera draws the frame after LateUpdate.
        private static void Render()
        {
            GameObject[] all;
            lock (gameObjects) all = gameObjects.ToArray();
            foreach (GameObject g in all)
            {
                Camera camera = g ? g.GetComponent<Camera>() : null;
                if (camera && camera.isActiveAndEnabled) camera.Render(all);
            }
        }

        // Destroys every live GameObject so that OnDestroy runs.
        public static void Shutdown()
        {
            GameObject[] all;
            lock (gameObjects) all = gameObjects.ToArray();
            foreach (GameObject g in all) if (g && g.transform.parent == null) Object.Destroy(g);
            foreach (GameObject g in all) if (g) Object.Destroy(g);
        }

        private static MonoBehaviour[] Live() { lock (behaviours) return behaviours.ToArray(); }

        private static bool IsRunning(MonoBehaviour b) { return b && b.isActiveAndEnabled; }

        private static void Run(string method)
        {
            foreach (MonoBehaviour b in Live())
                if (b.started && IsRunning(b)) MagicMethods.Call(b, method);
        }

        private static void RunSystem(LowLevel.PlayerLoopSystem system)
        {
            if (system.updateDelegate != null)
            {
                try { system.updateDelegate(); }
                catch (Exception e) { Console.Error.WriteLine(e); }
            }
            if (system.subSystemList == null) return;
            foreach (LowLevel.PlayerLoopSystem child in system.subSystemList) RunSystem(child);
        }
    }

    public sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private static readonly Queue<(SendOrPostCallback, object, ManualResetEventSlim)> pending = new Queue<(SendOrPostCallback, object, ManualResetEventSlim)>();
        private readonly int mainThread = Environment.CurrentManagedThreadId;

        private UnitySynchronizationContext() { }

        // Installs the context as SynchronizationContext.Current on the calling (main) thread.
        public static void InitializeSynchronizationContext()
        {
            SetSynchronizationContext(new UnitySynchronizationContext());
        }

        public override SynchronizationContext CreateCopy() { return this; }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (pending) pending.Enqueue((d, state, null));
        }

        // Runs immediately on the main thread; other threads wait until the loop has run the callback.
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == mainThread)
            {
                d(state);
                return;
            }
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                lock (pending) pending.Enqueue((d, state, done));
                done.Wait();
            }
        }

        // Runs the callbacks queued before this call; callbacks they post wait for the next frame.
        internal static void ExecutePending()
        {
            int count;
            lock (pending) count = pending.Count;
            for (int i = 0; i < count; i++)
            {
                (SendOrPostCallback callback, object state, ManualResetEventSlim done) item;
                lock (pending)
                {
                    item = pending.Dequeue();
                }
                try { item.callback(item.state); }
                catch (Exception e) { Console.Error.WriteLine(e); }
                finally { item.done?.Set(); }
            }
        }
    }
}
