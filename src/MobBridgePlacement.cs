/*
 * Works out where a character's capsule collider can go: Resolve pulls the start pose out of
 * overlaps, then sweeps the capsule toward the desired position, sliding along blocking surfaces,
 * and finally depenetrates the end pose. Shape turns a root position and rotation into the
 * capsule's world endpoints and radius and stores them in a, b and radius. It must run before each
 * overlap or cast query, because the queries read those fields. The layer mask and pass count are
 * fixed at construction.
 */
using System;
using UnityEngine;

namespace TooManyLags
{
    internal sealed class MobBridgePlacement
    {
        private readonly Character actor;
        private readonly CapsuleCollider capsule;
        /// <summary>
        /// Capsule pose relative to the actor's root, captured once so Shape can place the capsule
        /// for any candidate root pose.
        /// </summary>
        private readonly Vector3 localPosition;
        private readonly Quaternion localRotation;
        /// <summary>
        /// Bit mask of the layers that the chosen layer collides with, according to the collision
        /// matrix.
        /// </summary>
        private readonly int mask;
        private readonly int iterations;
        private Vector3 a;
        private Vector3 b;
        private float radius;
        /// <summary>
        /// Reusable query buffers, doubled whenever a query fills one.
        /// </summary>
        private Collider[] overlaps = new Collider[16];
        private RaycastHit[] hits = new RaycastHit[16];

        internal MobBridgePlacement(Character actor, int physicsLayer = -1)
        {
            this.actor = actor;
            capsule = actor.GetCollider();
            localPosition = actor.transform.InverseTransformPoint(capsule.transform.position);
            localRotation = Quaternion.Inverse(actor.transform.rotation) *
                capsule.transform.rotation;
            // Bit i is set for each layer i that the chosen layer does not ignore; a physicsLayer
            // of -1 uses the actor's own layer.
            int included = 0;
            int layer = physicsLayer >= 0 ? physicsLayer : actor.gameObject.layer;
            for (int i = 0; i < 32; i++)
                if (!Physics.GetIgnoreLayerCollision(layer, i)) included |= 1 << i;
            mask = included;
            Rigidbody body = actor.GetComponent<Rigidbody>();
            // Pass limit for both separation and sweeping: the rigidbody's solver iterations (at
            // least 1), or 6 when there is no rigidbody.
            iterations = body ? Math.Max(1, body.solverIterations) : 6;
        }

        /// <summary>
        /// Triggers, destroyed colliders and the actor's own hierarchy never block. For a collider
        /// owned by another character, the check uses the collider from
        /// MobBridgeHit.NativeCollider, and the pair must not be set to ignore collisions.
        /// </summary>
        private bool Blocks(Collider other)
        {
            if (!other || other.isTrigger ||
                other.transform.IsChildOf(actor.transform)) return false;
            Character owner;
            if (MobBridgeHit.TryOwner(other, out owner))
            {
                if (ReferenceEquals(owner, actor)) return false;
                other = MobBridgeHit.NativeCollider(owner, other);
            }
            return other && !Physics.GetIgnoreCollision(capsule, other);
        }

        /// <summary>
        /// Radius scales by the larger cross-axis scale, and each endpoint sits half the scaled
        /// height minus the radius from the center, never less than zero. For example, a Y-axis
        /// capsule with radius 0.5, height 2 and lossy scale (2,3,2) gets radius 1 and endpoints 2
        /// units above and below its center.
        /// </summary>
        private Vector3 Shape(Vector3 position, Quaternion rotation)
        {
            Vector3 scale = capsule.transform.lossyScale;
            Vector3 absolute = new Vector3(
                Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z));
            Vector3 axis = capsule.direction == 0 ? Vector3.right :
                capsule.direction == 2 ? Vector3.forward : Vector3.up;
            float along = capsule.direction == 0 ? absolute.x :
                capsule.direction == 2 ? absolute.z : absolute.y;
            float across = capsule.direction == 0
                ? Math.Max(absolute.y, absolute.z)
                : capsule.direction == 2
                    ? Math.Max(absolute.x, absolute.y)
                    : Math.Max(absolute.x, absolute.z);
            radius = capsule.radius * across;
            // root is where the capsule's own transform would sit for this actor pose; Separate
            // passes it to ComputePenetration.
            Vector3 root = position + rotation *
                Vector3.Scale(localPosition, actor.transform.lossyScale);
            Quaternion worldRotation = rotation * localRotation;
            Vector3 center = root + worldRotation *
                Vector3.Scale(capsule.center, scale);
            Vector3 offset = worldRotation * axis *
                Math.Max(0f, capsule.height * along * 0.5f - radius);
            a = center + offset;
            b = center - offset;
            return root;
        }

        /// <summary>
        /// Pushes the capsule out along each penetration vector and reshapes after every push, so
        /// later colliders are tested against the moved capsule. It stops after a pass with no push
        /// or after the pass limit, so the result may still overlap.
        /// </summary>
        private Vector3 Separate(Vector3 position, Quaternion rotation)
        {
            for (int pass = 0; pass < iterations; pass++)
            {
                Vector3 root = Shape(position, rotation);
                int count;
                while (true)
                {
                    count = Physics.OverlapCapsuleNonAlloc(a, b, radius, overlaps,
                        mask, QueryTriggerInteraction.Ignore);
                    // A full buffer may mean results were dropped, so the buffer is doubled and
                    // the query repeated.
                    if (count < overlaps.Length) break;
                    Array.Resize(ref overlaps, checked(overlaps.Length * 2));
                }
                bool moved = false;
                for (int i = 0; i < count; i++)
                {
                    Collider other = overlaps[i];
                    // Clears the slot so the buffer holds no collider references between calls.
                    overlaps[i] = null;
                    if (!Blocks(other)) continue;
                    Vector3 direction;
                    float distance;
                    Vector3 otherPosition = other.transform.position;
                    Quaternion otherRotation = other.transform.rotation;
                    bool separated = Physics.ComputePenetration(
                        capsule, root, rotation * localRotation,
                        other, otherPosition, otherRotation,
                        out direction, out distance);
                    if (!separated || distance <= 0f) continue;
                    position += direction * distance;
                    moved = true;
                    root = Shape(position, rotation);
                }
                if (!moved) break;
            }
            return position;
        }

        internal Vector3 Resolve(Vector3 from, Vector3 desired, Quaternion rotation)
        {
            // An unchanged target returns at once, with no depenetration.
            if (desired.Equals(from)) return from;
            Vector3 checkpoint = Separate(from, rotation);
            Vector3 remaining = desired - checkpoint;
            // Sweeps reach one contact offset past the remaining distance and stop that far short
            // of a hit, which keeps a small gap.
            float contact = Math.Max(0f, capsule.contactOffset);
            for (int pass = 0; pass < iterations; pass++)
            {
                float distance = remaining.magnitude;
                if (distance <= 0f) break;
                Vector3 direction = remaining / distance;
                Shape(checkpoint, rotation);
                int count;
                while (true)
                {
                    count = Physics.CapsuleCastNonAlloc(a, b, radius, direction, hits,
                        distance + contact, mask, QueryTriggerInteraction.Ignore);
                    if (count < hits.Length) break;
                    Array.Resize(ref hits, checked(hits.Length * 2));
                }
                float first = float.PositiveInfinity;
                Vector3 normal = Vector3.zero;
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = hits[i];
                    // Keeps the nearest blocking hit whose normal faces against the motion;
                    // surfaces the capsule is moving away from are ignored.
                    if (!Blocks(hit.collider) ||
                        Vector3.Dot(direction, hit.normal) >= 0f ||
                        hit.distance >= first) continue;
                    first = hit.distance;
                    normal = hit.normal;
                }
                if (float.IsPositiveInfinity(first))
                {
                    // A clear first pass lands exactly on desired; later passes finish the
                    // projected slide, which can end away from desired.
                    checkpoint = pass == 0 ? desired : checkpoint + remaining;
                    break;
                }
                float advance = Math.Max(0f, Math.Min(distance, first - contact));
                checkpoint += direction * advance;
                // Example: remaining (3,0,0) against a wall at distance 1 with normal (-1,0,0) and
                // contact 0.01 advances 0.99. The leftover (2.01,0,0) projects to zero, so the
                // next pass stops.
                remaining = Vector3.ProjectOnPlane(remaining - direction * advance, normal);
            }
            return Separate(checkpoint, rotation);
        }
    }
}
