// Stand-in for UnityEngine.LowLevel.PlayerLoop and the UnityEngine.PlayerLoop marker types: the loop is a stored tree that EngineLoop.Tick walks (only what TooManyLags uses).
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        // Default loop: a root holding PreLateUpdate, which holds ParticleSystemBeginUpdateAll and ConstraintManagerUpdate.
        private static PlayerLoopSystem current = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                new PlayerLoopSystem
                {
                    type = typeof(UnityEngine.PlayerLoop.PreLateUpdate),
                    subSystemList = new[]
                    {
                        new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate.ParticleSystemBeginUpdateAll) },
                        new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate.ConstraintManagerUpdate) }
                    }
                }
            }
        };

        // Like the engine, hands out and keeps copies, so editing a returned tree changes nothing until SetPlayerLoop.
        public static PlayerLoopSystem GetCurrentPlayerLoop() { return Copy(current); }

        public static void SetPlayerLoop(PlayerLoopSystem loop) { current = Copy(loop); }

        internal static PlayerLoopSystem Current { get { return current; } }

        private static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            if (system.subSystemList != null)
            {
                PlayerLoopSystem[] list = new PlayerLoopSystem[system.subSystemList.Length];
                for (int i = 0; i < list.Length; i++) list[i] = Copy(system.subSystemList[i]);
                system.subSystemList = list;
            }
            return system;
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct PreLateUpdate
    {
        public struct ParticleSystemBeginUpdateAll { }

        public struct ConstraintManagerUpdate { }
    }
}
