/*
 * Builds a private copy of the physics world around a character so its movement can be replayed
 * without touching the live scene. The constructor creates a scene with its own 3D physics and
 * copies each nearby solid collider into it. Observe reads the live poses and enabled states into
 * each Shape, Refresh places the copies, and Simulate steps only this scene. Dispose destroys the
 * copies and unloads the scene. MobBridgeNativeContact forwards collision callbacks from that
 * scene to a recorder.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TooManyLags
{
    sealed class MobBridgeNativeWorld : IDisposable
    {
        readonly Scene scene;
        readonly PhysicsScene physics;
        readonly GameObject environment;
        /// <summary>
        /// Shapes in insertion order, for the per-frame loops; copied maps each live collider to
        /// its Shape, so a collider is cloned at most once.
        /// </summary>
        readonly List<Shape> shapes = new List<Shape>();
        readonly Dictionary<Collider,Shape> copied = new Dictionary<Collider,Shape>();
        /// <summary>
        /// Shared counter that keeps every recording scene name unique.
        /// </summary>
        static int sequence;

        internal MobBridgeNativeWorld(Character source, Vector3 origin, float seconds, MobBridgeCost cost)
        {
            // LocalPhysicsMode.Physics3D gives the scene its own physics world, which only
            // Simulate steps.
            scene = SceneManager.CreateScene("TooManyLags_MobRecording_" + ++sequence,
                new CreateSceneParameters(LocalPhysicsMode.Physics3D));
            physics = scene.GetPhysicsScene();
            if (!physics.IsValid()) throw new NotSupportedException("Private native physics scene unavailable.");
            environment=new GameObject("RecordingEnvironment");
            SceneManager.MoveGameObjectToScene(environment,scene);
            try
            {
                // The copy radius covers the farthest the character could travel in the recording
                // plus its own size. With speed 8, seconds 2, height 2, scale y 1 and radius 0.5
                // it comes to 16 + 2 + 0.5 = 18.5.
                float speed=Mathf.Max(source.m_runSpeed,source.m_flyFastSpeed,source.GetVelocity().magnitude);
                CapsuleCollider c=source.GetCollider();
                float radius=speed*seconds+c.height*Mathf.Abs(source.transform.lossyScale.y)+c.radius;
                int mask=LayerMask.GetMask("Default","static_solid","Default_small","piece",
                    "terrain","character","character_net","character_ghost","hitbox","character_noenv","vehicle");
                foreach(Collider item in Physics.OverlapSphere(origin,radius,mask,QueryTriggerInteraction.Ignore))
                {
                    // The recorded character's own colliders are skipped, whether they sit under
                    // its transform or TryOwner maps them back to it.
                    if(!item||item.isTrigger||item.transform.IsChildOf(source.transform))continue;
                    Character owner;
                    if(MobBridgeHit.TryOwner(item,out owner)&&ReferenceEquals(owner,source))continue;
                    Copy(item);
                }
            }
            catch{Dispose();throw;}
        }

        internal void AddRoot(GameObject root){SceneManager.MoveGameObjectToScene(root,scene);}

        void Copy(Collider source)
        {
            if(!source||copied.ContainsKey(source))return;
            var go=new GameObject("Recording_"+source.name);
            // The object stays inactive while components are added and configured, and is
            // activated only once the Shape is registered.
            go.SetActive(false);
            go.layer=source.gameObject.layer;
            go.transform.SetParent(environment.transform,false);
            go.transform.SetPositionAndRotation(source.transform.position,source.transform.rotation);
            // lossyScale becomes localScale because the copy's parent is an unscaled holder, so
            // the world size matches the source.
            go.transform.localScale=source.transform.lossyScale;
            Collider c;
            if(source is BoxCollider box)
            {
                var o=go.AddComponent<BoxCollider>();
                o.center=box.center;o.size=box.size;c=o;
            }
            else if(source is SphereCollider sphere)
            {
                var o=go.AddComponent<SphereCollider>();
                o.center=sphere.center;o.radius=sphere.radius;c=o;
            }
            else if(source is CapsuleCollider capsule)
            {
                var o=go.AddComponent<CapsuleCollider>();
                o.center=capsule.center;o.radius=capsule.radius;o.height=capsule.height;
                o.direction=capsule.direction;c=o;
            }
            else if(source is MeshCollider mesh)
            {
                var o=go.AddComponent<MeshCollider>();
                o.cookingOptions=mesh.cookingOptions;o.convex=mesh.convex;o.sharedMesh=mesh.sharedMesh;c=o;
            }
            else if(source is TerrainCollider terrain)
            {
                var o=go.AddComponent<TerrainCollider>();
                o.terrainData=terrain.terrainData;c=o;
            }
            else
            {
                // The empty object is removed before throwing, so no shapeless clone is left under
                // the environment.
                UnityEngine.Object.Destroy(go);
                throw new NotSupportedException("Unsupported native recording collider: "+source.GetType().Name);
            }
            c.sharedMaterial=source.sharedMaterial;
            c.contactOffset=source.contactOffset;
            Rigidbody body=null;
            if(source.attachedRigidbody)
            {
                body=go.AddComponent<Rigidbody>();
                // A kinematic body without gravity lets Refresh move the copy with MovePosition
                // and MoveRotation instead of letting physics drive it.
                body.isKinematic=true;
                body.useGravity=false;
                body.mass=source.attachedRigidbody.mass;
            }
            bool enabled=source.enabled&&source.gameObject.activeInHierarchy;
            c.enabled=enabled;
            // Applied pose starts at the copy pose, so Refresh skips it until the pose it computes
            // differs.
            Shape s=new Shape{Source=source,Copy=c,SourceTransform=source.transform,Body=body,
                Position=source.transform.position,Rotation=source.transform.rotation,
                AppliedPosition=source.transform.position,AppliedRotation=source.transform.rotation,
                Enabled=enabled,Material=source.sharedMaterial};
            shapes.Add(s);copied.Add(source,s);go.SetActive(true);
        }

        internal void Observe(Character target)
        {
            // The target's collider is copied here if it is new, so it is in the world even if it
            // was outside the initial sphere.
            Collider c=target?target.GetCollider():null;
            if(c&&c.enabled)Copy(c);
            Transform parent=target?target.transform:null;
            Vector3 turnOrigin=parent?parent.position:Vector3.zero;
            Quaternion unturn=parent?Quaternion.Inverse(parent.rotation):Quaternion.identity;
            foreach(Shape s in shapes)
            {
                // A destroyed source disables its copy for good, because every later pass takes
                // this branch again.
                if(!s.Source)
                {
                    if(s.Copy&&s.Enabled)s.Copy.enabled=false;
                    s.Enabled=false;continue;
                }
                s.Position=s.SourceTransform.position;s.Rotation=s.SourceTransform.rotation;
                // IsChildOf also matches the parent itself, so the target's own collider counts as
                // a target shape.
                s.Target=parent&&s.SourceTransform.IsChildOf(parent);
                if(s.Target)
                {
                    // The offset is kept in the target's unrotated frame, so Refresh can rebuild
                    // it from any later target pose.
                    s.TargetOffset=unturn*(s.Position-turnOrigin);
                    s.TargetTurn=unturn*s.Rotation;
                }
                bool enabled=s.Source.enabled&&s.Source.gameObject.activeInHierarchy;
                if(s.Enabled!=enabled){s.Copy.enabled=enabled;s.Enabled=enabled;}
            }
        }

        internal void Refresh(Vector3 targetPosition,Quaternion targetRotation)
        {
            foreach(Shape s in shapes)
            {
                if(!s.Copy||!s.Enabled)continue;
                // Target shapes follow the supplied pose, and others keep the pose read by
                // Observe. A target at (10,0,0) with no rotation and offset (0,1,0) puts the copy
                // at (10,1,0).
                Vector3 p=s.Target?targetPosition+targetRotation*s.TargetOffset:s.Position;
                Quaternion q=s.Target?targetRotation*s.TargetTurn:s.Rotation;
                // An unchanged pose is skipped, so static shapes cost no transform writes.
                if(p.Equals(s.AppliedPosition)&&q.Equals(s.AppliedRotation))continue;
                if(s.Body)
                {
                    s.Body.MovePosition(p);
                    s.Body.MoveRotation(q);
                }
                else s.Copy.transform.SetPositionAndRotation(p,q);
                s.AppliedPosition=p;s.AppliedRotation=q;
            }
        }

        internal void Simulate(float dt){physics.Simulate(dt);}

        internal Collider Mirror(Collider source)
        {
            if(!source)return null;
            Shape s;
            if(copied.TryGetValue(source,out s))return s.Copy;
            Copy(source);
            // Copy throws on an unsupported type, so reaching this lookup means the clone exists.
            return copied.TryGetValue(source,out s)?s.Copy:null;
        }

        public void Dispose()
        {
            foreach(Shape s in shapes)
                if(s.Copy&&s.Copy.sharedMaterial&&s.Copy.sharedMaterial!=s.Material)
                    UnityEngine.Object.Destroy(s.Copy.sharedMaterial);
            if(environment){environment.SetActive(false);UnityEngine.Object.Destroy(environment);}
            shapes.Clear();copied.Clear();
            // Unloading is asynchronous; the scene may stay loaded briefly after Dispose returns.
            if(scene.IsValid()&&scene.isLoaded)SceneManager.UnloadSceneAsync(scene);
        }

        sealed class Shape
        {
            internal Collider Source,Copy;
            internal Transform SourceTransform;
            internal Rigidbody Body;
            internal Vector3 Position,TargetOffset,AppliedPosition;
            internal Quaternion Rotation,TargetTurn,AppliedRotation;
            internal bool Target,Enabled;
            internal PhysicsMaterial Material;
        }
    }

    /// <summary>
    /// Component for the recording scene that forwards collision enter and stay events to its
    /// Recorder whenever one is assigned.
    /// </summary>
    sealed class MobBridgeNativeContact : MonoBehaviour
    {
        internal MobBridgeNativeActor Recorder;
        void OnCollisionEnter(Collision value){if(Recorder!=null)Recorder.Contact(value);}
        void OnCollisionStay(Collision value){if(Recorder!=null)Recorder.Contact(value);}
    }
}
