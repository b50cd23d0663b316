// Stand-in for PUP FPS: bodies near combined cells are held (kinematic) until the collision under them is ready.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PupFps
{
    public partial class InstanceCombiner
    {
        internal sealed class ZoneBodyGuard : MonoBehaviour
        {
            internal InstanceCombiner owner;
            // The coverage revision and cell of the last step; -1 steps again.
            internal int coverage = -1;
            internal bool held;
            private Vector2Int cell;

            // Holds the body while the collision around it is not ready; true when it is.
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Step()
            {
                Vector2Int now = CellOf(transform.position);
                if (coverage == owner.collisionCoverageRevision && now.Equals(cell)) return !held;
                coverage = owner.collisionCoverageRevision;
                cell = now;
                held = !owner.IsZoneReplacementReady(transform.position, BodyRadius);
                Rigidbody body = GetComponent<Rigidbody>();
                if (body) body.isKinematic = held;
                return !held;
            }

            // A dedicated server builds the collision around this body before any other.
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void PrepareDedicatedCollision()
            {
                owner.PrepareExactCollision(transform.position, BodyRadius);
                owner.PrioritizeCollision(transform.position, BodyRadius);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal ZoneBodyGuard AttachZoneBodyGuard(GameObject body)
        {
            ZoneBodyGuard guard = body.GetComponent<ZoneBodyGuard>() ?? body.AddComponent<ZoneBodyGuard>();
            guard.owner = this;
            return guard;
        }

        // The owner of a mob asks for the collision around it; false while the mob is held.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool PrepareMobCollision(Character character)
        {
            ZoneBodyGuard guard = character.GetComponent<ZoneBodyGuard>();
            if (!guard) return true;
            PrepareExactCollision(character.transform.position, BodyRadius);
            guard.coverage = -1;
            return guard.Step();
        }

        // Mobs near combined cells get a guard; the ones this peer owns ask for their collision each frame.
        private void GuardBodies()
        {
            activeBodyCollisionCells.Clear();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!character || character is Player || !character.isActiveAndEnabled) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) continue;
                bool near = false;
                foreach (Vector2Int cell in CellsNear(character.transform.position, BodyRadius))
                    near |= records.ContainsKey(cell) || zoneTransitions.Contains(cell);
                ZoneBodyGuard guard = character.GetComponent<ZoneBodyGuard>();
                if (!near && !guard) continue;
                if (!guard) guard = AttachZoneBodyGuard(character.gameObject);
                if (view.IsOwner()) PrepareMobCollision(character);
                if (near) activeBodyCollisionCells.Add(CellOf(character.transform.position));
            }
        }
    }
}
