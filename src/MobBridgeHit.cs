/*
 * Replaces a character's colliders with hitbox-layer proxies that can be placed at a pose other
 * than the character's real one. Create clones each collider owned by the actor onto its own
 * inactive GameObject with a kinematic Rigidbody and registers the clone in a static map. It then
 * disables the originals and places the proxies through Follow. Hit handling uses TryOwner,
 * NativeCollider, Accepts and HitsFakePose to map proxy hits back to the actor and to drop hits on
 * the disabled originals. RestorePhysics re-enables the originals and hides the proxies; Dispose
 * does that, then destroys the proxies and removes them from the map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TooManyLags
{
    internal sealed class MobBridgeHit
    {
        /// <summary>
        /// Shared across all instances; a proxy stays mapped to its owner until Dispose removes it.
        /// </summary>
        private static readonly Dictionary<Collider, Shape> owners = new Dictionary<Collider, Shape>();
        private readonly List<Shape> shapes = new List<Shape>();
        private readonly Character actor;
        private readonly CapsuleCollider native;
        private readonly Transform visual;
        private bool disposed;
        /// <summary>
        /// Set once physics is handed back; after that Follow does nothing and Accepts lets every
        /// hit through.
        /// </summary>
        private bool restored;

        private MobBridgeHit(Character actor)
        {
            this.actor = actor;
            native = actor.GetCollider();
            visual = actor.GetVisual().transform;
        }

        internal static MobBridgeHit Create(Character actor, Vector3 position, Quaternion rotation)
        {
            // Returns null when the actor, its main collider or its visual is missing, or when the
            // hitbox layer does not exist.
            if (!actor || !actor.GetCollider() || !actor.GetVisual()) { return null; }
            int layer = LayerMask.NameToLayer("hitbox");
            if (layer < 0) { return null; }
            var result = new MobBridgeHit(actor);
            try
            {
                foreach (Collider native in actor.GetComponentsInChildren<Collider>(true))
                {
                    // Skips colliders that belong to a nested Character or to another network
                    // object under the actor.
                    if (native.GetComponentInParent<Character>() != actor) { continue; }
                    ZNetView owner = native.GetComponentInParent<ZNetView>();
                    if (owner && owner != actor.GetComponent<ZNetView>()) { continue; }
                    GameObject root = new GameObject("TooManyLags_BridgeHitbox");
                    // Enabled records the original state so RestorePhysics can put it back.
                    Shape s = new Shape { Owner = actor, Native = native, Root = root, Enabled = native.enabled };
                    result.shapes.Add(s);
                    // The root starts inactive; Follow activates it to match the original.
                    root.SetActive(false);
                    root.layer = layer;
                    // The root has no parent, so the world scale of the original is applied to it
                    // directly.
                    root.transform.localScale = native.transform.lossyScale;
                    Collider copy = Copy(native, root);
                    s.Proxy = copy;
                    copy.sharedMaterial = native.sharedMaterial;
                    copy.contactOffset = native.contactOffset;
                    copy.isTrigger = native.isTrigger;
                    copy.enabled = s.Enabled;
                    Rigidbody body = root.AddComponent<Rigidbody>();
                    body.isKinematic = true;
                    body.useGravity = false;
                    s.Body = body;
                    owners.Add(copy, s);
                }
                // An actor with no usable colliders yields null.
                if (result.shapes.Count == 0) { result.Dispose(); return null; }
                // Originals are disabled only after every proxy exists, so a failure inside the
                // loop leaves them untouched.
                foreach (Shape s in result.shapes) { s.Native.enabled = false; }
                result.Follow(position, rotation);
                return result;
            }
            catch
            {
                // Dispose removes proxies that were already registered before the exception is
                // rethrown.
                result.Dispose();
                throw;
            }
        }

        private static Collider Copy(Collider source, GameObject root)
        {
            if (source is CapsuleCollider c) { CapsuleCollider p = root.AddComponent<CapsuleCollider>(); p.center = c.center; p.radius = c.radius; p.height = c.height; p.direction = c.direction; return p; }
            if (source is SphereCollider s) { SphereCollider p = root.AddComponent<SphereCollider>(); p.center = s.center; p.radius = s.radius; return p; }
            if (source is BoxCollider b) { BoxCollider p = root.AddComponent<BoxCollider>(); p.center = b.center; p.size = b.size; return p; }
            if (source is MeshCollider m) { MeshCollider p = root.AddComponent<MeshCollider>(); p.cookingOptions = m.cookingOptions; p.convex = m.convex; p.sharedMesh = m.sharedMesh; return p; }
            // Any other collider type throws, and Create then cleans up everything built so far.
            throw new System.NotSupportedException("Unsupported mob hitbox shape: " + source.GetType().Name);
        }

        internal static bool TryOwner(Collider collider, out Character owner)
        {
            Shape s;
            if (collider != null && owners.TryGetValue(collider, out s)) { owner = s.Owner; return true; }
            owner = null;
            return false;
        }

        internal static Collider NativeCollider(Character actor, Collider collider)
        {
            Shape s;
            // Maps a proxy back to its original only for the same actor; any other collider is
            // returned unchanged.
            return collider != null && owners.TryGetValue(collider, out s) && object.ReferenceEquals(s.Owner, actor) ? s.Native : collider;
        }

        internal void Follow(Vector3 position, Quaternion rotation, MobBridgeAnimation animation = null)
        {
            if (!Alive || restored) { return; }
            // Parts that are not animated keep their offset from the actor's current transform.
            // Example: actor at the origin and unrotated, collider at (0,1,0), target (5,0,0) with
            // identity rotation puts the proxy at (5,1,0).
            Quaternion currentInverse = Quaternion.Inverse(actor.transform.rotation);
            foreach (Shape s in shapes)
            {
                if (!s.Native || !s.Proxy) { if (s.Root) { s.Root.SetActive(false); } continue; }
                Transform source = s.Native.transform;
                bool animated = source.IsChildOf(visual);
                Vector3 localPosition;
                Quaternion localRotation;
                Vector3 localScale;
                // Animated parts use the animation's pose when one is available, otherwise their
                // current world pose.
                if (!animated || animation == null || !animation.TryPose(source, out localPosition, out localRotation, out localScale))
                {
                    localPosition = animated ? source.position : position + rotation * (currentInverse * (source.position - actor.transform.position));
                    localRotation = animated ? source.rotation : rotation * currentInverse * source.rotation;
                    localScale = source.lossyScale;
                }
                // Transform values are written only on the first placement or when they change.
                if (!s.Positioned || !localScale.Equals(s.Scale)) { s.Root.transform.localScale = localScale; }
                if (!s.Positioned || !localPosition.Equals(s.Position)) { s.Body.position = localPosition; }
                if (!s.Positioned || !localRotation.Equals(s.Rotation)) { s.Body.rotation = localRotation; }
                s.Position = localPosition;
                s.Rotation = localRotation;
                s.Scale = localScale;
                s.Positioned = true;
                // A proxy is active only while its original's object is active in the hierarchy.
                bool active = s.Native.gameObject.activeInHierarchy;
                if (s.Root.activeSelf != active) { s.Root.SetActive(active); }
            }
        }

        internal void RestorePhysics()
        {
            if (restored) { return; }
            restored = true;
            foreach (Shape s in shapes)
            {
                if (s.Root) { s.Root.SetActive(false); }
                if (s.Native) { s.Native.enabled = s.Enabled; }
            }
        }

        internal bool Accepts(HitData hit)
        {
            // After restore, or for hits without a collider, nothing is filtered.
            if (restored || hit == null || !hit.m_hitCollider) { return true; }
            foreach (Shape s in shapes)
            {
                if (object.ReferenceEquals(hit.m_hitCollider, s.Proxy)) { return true; }
                // A hit on a disabled original is rejected; proxies and unrelated colliders pass.
                if (object.ReferenceEquals(hit.m_hitCollider, s.Native)) { return false; }
            }
            return true;
        }

        internal bool HitsFakePose(HitData hit)
        {
            Character owner;
            // True only before restore and when the hit collider is one of this actor's own
            // proxies.
            return !restored && hit != null && TryOwner(hit.m_hitCollider, out owner) && object.ReferenceEquals(owner, actor);
        }

        internal Vector3 TopPoint(Vector3 position, Quaternion rotation, Quaternion visualLocalRotation)
        {
            // Uses the main capsule's center and height, not the proxies.
            return MobBridgePresentationPoint.TopPoint(position, rotation, visualLocalRotation, native.center, native.height, actor.transform.lossyScale);
        }

        internal bool Alive { get { return !disposed && shapes.Count > 0 && actor; } }
        internal int Count { get { return shapes.Count; } }

        internal void Dispose()
        {
            if (disposed) { return; }
            disposed = true;
            RestorePhysics();
            foreach (Shape s in shapes)
            {
                // ReferenceEquals skips Unity's destroyed-object check, so a proxy that was
                // already destroyed is still removed from the map.
                if (!object.ReferenceEquals(s.Proxy, null)) { owners.Remove(s.Proxy); }
                if (s.Root) { Object.Destroy(s.Root); }
            }
            shapes.Clear();
        }

        private sealed class Shape
        {
            internal Character Owner;
            internal Collider Native;
            internal Collider Proxy;
            internal GameObject Root;
            internal Rigidbody Body;
            internal bool Enabled;
            internal bool Positioned;
            internal Vector3 Position;
            internal Vector3 Scale;
            internal Quaternion Rotation;
        }
    }
}
