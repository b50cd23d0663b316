/*
 * Keeps visual-only effect objects on a non-player character following that character's presented
 * pose rather than its native transforms. Each instance, built for one character, collects effects
 * that already exist (status effects, the continuous swim/slide/flight arrays, child particles,
 * lights, audio and renderers outside the model) and, through Harmony patches on EffectList.Create
 * and ZNetScene.AddInstance, effects made later. Each effect becomes a MobBridgeEffectAttachment
 * under an anchor per source transform, and Update moves those anchors. A player-loop step placed
 * before Unity's particle and constraint updates retries late networked effects, and around
 * ZSyncTransform and continuous-effect updates bound attachments switch into native mode and back.
 * PrepareSession must run first; EndSession disposes every instance, removes the loop step and
 * unpatches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace TooManyLags
{
    internal sealed class MobBridgeEffects : IDisposable
    {
        /// <summary>
        /// Called from AfterSync after each patched ZSyncTransform call that did not throw, after
        /// AfterOwnerSync; it fires for every ZSyncTransform, bound to an effect or not.
        /// </summary>
        internal static Action<ZSyncTransform> OwnershipSynced;
        /// <summary>
        /// Called from AfterSync before OwnershipSynced, under the same conditions.
        /// </summary>
        internal static Action<ZSyncTransform> AfterOwnerSync;
        private static Harmony hooks;
        /// <summary>
        /// One instance per actor ZDOID; Dictionary.Add in the constructor throws if the actor
        /// already has one.
        /// </summary>
        private static readonly Dictionary<ZDOID, MobBridgeEffects> active = new Dictionary<ZDOID, MobBridgeEffects>();
        /// <summary>
        /// Same instances keyed by the actor's root transform, so the continuous-effect hooks can
        /// look up an owner from the transform argument alone.
        /// </summary>
        private static readonly Dictionary<Transform, MobBridgeEffects> roots = new Dictionary<Transform, MobBridgeEffects>();
        /// <summary>
        /// Status-effect ZDOIDs listed at construction, mapped to the listing instance, so Added
        /// can bind the object when its ZDO appears later; a later instance listing the same id
        /// takes it over.
        /// </summary>
        private static readonly Dictionary<ZDOID, MobBridgeEffects> knownFx = new Dictionary<ZDOID, MobBridgeEffects>();
        /// <summary>
        /// Shared by all instances: an effect transform is bound to at most one attachment
        /// anywhere, which Add enforces.
        /// </summary>
        private static readonly Dictionary<Transform, MobBridgeEffectAttachment> bindings = new Dictionary<Transform, MobBridgeEffectAttachment>();
        /// <summary>
        /// Lets the ZSyncTransform patches find the attachment of a synced effect; effectSync is
        /// the reverse map used to unregister it.
        /// </summary>
        private static readonly Dictionary<ZSyncTransform, MobBridgeEffectAttachment> syncBindings = new Dictionary<ZSyncTransform, MobBridgeEffectAttachment>();
        private static readonly Dictionary<Transform, ZSyncTransform> effectSync = new Dictionary<Transform, ZSyncTransform>();
        /// <summary>
        /// Networked effects whose ZDO names an active actor but which could not be bound yet;
        /// BeforeParticles retries them every frame.
        /// </summary>
        private static readonly HashSet<ZNetView> pending = new HashSet<ZNetView>();
        /// <summary>
        /// Scratch lists reused each frame, so pending is only edited after it has been walked.
        /// </summary>
        private static readonly List<ZNetView> pendingDone = new List<ZNetView>();
        private static readonly List<ZNetView> pendingSnapshot = new List<ZNetView>();
        /// <summary>
        /// Ownership epochs per character ZDO, set by Expect; while one is live, OnCreated writes
        /// parent data onto new effect ZDOs.
        /// </summary>
        private static readonly Dictionary<ZDOID, Epoch> expected = new Dictionary<ZDOID, Epoch>();
        /// <summary>
        /// Reads private game fields through FieldReader delegates made once for the whole session.
        /// </summary>
        private static readonly Func<StatusEffect, GameObject[]> statusFx = FieldReader.Create<StatusEffect, GameObject[]>(AccessTools.Field(typeof(StatusEffect), "m_startEffectInstances"));
        private static readonly Func<ZSyncTransform, ZNetView> syncView = FieldReader.Create<ZSyncTransform, ZNetView>(AccessTools.Field(typeof(ZSyncTransform), "m_nview"));
        private static readonly Func<Character, GameObject[]>[] continuousFx = ContinuousAccessors();
        /// <summary>
        /// ZDO keys for the parent actor id, bone path and offsets written onto effect ZDOs by
        /// OnCreated and read back by Discover.
        /// </summary>
        private static readonly int parentUser = "tml_fx_parent_user".GetStableHashCode();
        private static readonly int parentId = "tml_fx_parent_id".GetStableHashCode();
        private static readonly int parentPath = "tml_fx_parent_path".GetStableHashCode();
        private static readonly int offsetPosition = "tml_fx_position".GetStableHashCode();
        private static readonly int offsetRotation = "tml_fx_rotation".GetStableHashCode();
        private static readonly int offsetScale = "tml_fx_scale".GetStableHashCode();
        /// <summary>
        /// One anchor per source transform, shared by all effects of this instance on that source.
        /// </summary>
        private readonly List<Anchor> anchors = new List<Anchor>();
        private readonly List<MobBridgeEffectAttachment> effects = new List<MobBridgeEffectAttachment>();
        /// <summary>
        /// Status ZDOIDs this instance registered in knownFx, kept so Dispose can remove only its
        /// own entries.
        /// </summary>
        private readonly List<ZDOID> referencedFx = new List<ZDOID>();
        private readonly Character actor;
        private readonly Transform actorRoot;
        private readonly Transform visual;
        private readonly ZDOID id;
        private bool disposed;
        /// <summary>
        /// Counts attachments ever added by this instance; removals do not lower it.
        /// </summary>
        internal int Attached { get; private set; }

        internal static void PrepareSession()
        {
            // Runs once per session; if patching fails, hooks stays null and a later call tries
            // again.
            if (hooks != null)
                return;
            Harmony h = new Harmony("example.toomanylags.fgnaddon.mobbridge.effects");
            try
            {
                // EffectList.Create gets a postfix, AddInstance a postfix, SetupContinuousEffect a
                // prefix and finalizer pair; the finalizers still run when the original method
                // throws.
                h.Patch(AccessTools.Method(typeof(EffectList), "Create", null),
                    postfix: new HarmonyMethod(typeof(MobBridgeEffects), "Created"));
                h.Patch(AccessTools.Method(typeof(ZNetScene), "AddInstance",
                        new[] { typeof(ZDO), typeof(ZNetView) }),
                    postfix: new HarmonyMethod(typeof(MobBridgeEffects), "Added"));
                h.Patch(AccessTools.Method(typeof(Character), "SetupContinuousEffect", null),
                    prefix: new HarmonyMethod(typeof(MobBridgeEffects), "BeforeContinuous"),
                    finalizer: new HarmonyMethod(typeof(MobBridgeEffects), "AfterContinuous"));
                // CustomFixedUpdate gets BeforeSync, which acts only on effects not owned locally;
                // CustomLateUpdate and SyncNow get BeforeOwnerSync, which acts only on owned ones.
                string[] syncMethods = { "CustomFixedUpdate", "CustomLateUpdate", "SyncNow" };
                for (int i = 0; i < syncMethods.Length; i++)
                {
                    string name = syncMethods[i];
                    h.Patch(AccessTools.Method(typeof(ZSyncTransform), name, null),
                        prefix: new HarmonyMethod(typeof(MobBridgeEffects),
                            name == "CustomFixedUpdate" ? "BeforeSync" : "BeforeOwnerSync"),
                        finalizer: new HarmonyMethod(typeof(MobBridgeEffects), "AfterSync"));
                }
                hooks = h;
            }
            catch
            {
                // Removes every patch made through h so far before rethrowing, leaving the game
                // methods unpatched.
                h.UnpatchSelf();
                throw;
            }
        }

        internal static void Expect(ZDO data, uint revision, uint token)
        {
            if (data == null)
                return;
            // A newer Expect for the same ZDO replaces the earlier epoch.
            expected[data.m_uid] = new Epoch { Data = data, Revision = revision, Token = token };
        }

        internal static void Finished(ZDOID id, uint revision, uint token, byte stage)
        {
            // Only stage 2 ends an epoch; other stages leave it in place.
            if (stage != 2)
                return;
            // Revision and token must both match, so a completion from an earlier epoch cannot
            // clear a newer one for the same ZDO.
            if (expected.TryGetValue(id, out Epoch value) && value.Revision == revision && value.Token == token)
                expected.Remove(id);
        }

        internal static void Cancel(ZDOID id)
        {
            expected.Remove(id);
        }

        /// <summary>
        /// True only while the stored ZDO is valid, owned locally and its OwnerRevision is exactly
        /// one past the recorded revision; with revision 7 the epoch holds only while OwnerRevision
        /// is 8.
        /// </summary>
        private static bool Expected(ZDO data)
        {
            if (data == null || !expected.TryGetValue(data.m_uid, out Epoch value))
                return false;
            if (value.Data.IsValid() && value.Data.IsOwner() && value.Data.OwnerRevision == value.Revision + 1U)
                return true;
            // Any other state drops the entry, so later calls return false without checking again.
            expected.Remove(data.m_uid);
            return false;
        }

        internal MobBridgeEffects(Character actor, ZDOID[] statusReferences)
        {
            this.actor = actor;
            actorRoot = actor.transform;
            visual = actor.GetVisual().transform;
            id = actor.GetZDOID();
            // Installs the player-loop step before registering; if no insertion point exists this
            // throws and nothing is registered.
            InstallLoop();
            active.Add(id, this);
            roots.Add(actorRoot, this);
            // Any failure during the scan disposes the half-built instance, unregistering it and
            // its attachments, then rethrows.
            try
            {
                if (statusReferences != null)
                {
                    for (int i = 0; i < statusReferences.Length; i++)
                    {
                        if (statusReferences[i].IsNone())
                            continue;
                        // Registered even when the object does not exist yet, so Added can bind it
                        // when its ZDO arrives.
                        knownFx[statusReferences[i]] = this;
                        referencedFx.Add(statusReferences[i]);
                        GameObject instance = ZNetScene.instance
                            ? ZNetScene.instance.FindInstance(statusReferences[i])
                            : null;
                        if (instance)
                            Existing(instance, actor.transform);
                    }
                }
                // Start-effect instances of current status effects, read from a private
                // StatusEffect field.
                foreach (StatusEffect status in actor.GetSEMan().GetStatusEffects())
                {
                    GameObject[] values = statusFx(status);
                    if (values == null)
                        continue;
                    for (int i = 0; i < values.Length; i++)
                        Existing(values[i], actor.transform);
                }
                // Continuous swim, slide and flight effects are not created through EffectList
                // or status effects.
                foreach (Func<Character, GameObject[]> accessor in continuousFx)
                {
                    GameObject[] values = accessor(actor);
                    if (values == null)
                        continue;
                    for (int i = 0; i < values.Length; i++)
                        Existing(values[i], actor.transform);
                }
                // Sweeps of the actor's children, each passed with its own parent as the source;
                // Existing and Add reject anything already bound, covered or not visual-only.
                ParticleSystem[] particles = actor.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                    Existing(particles[i].gameObject, particles[i].transform.parent);
                Light[] lights = actor.GetComponentsInChildren<Light>(true);
                for (int i = 0; i < lights.Length; i++)
                    Existing(lights[i].gameObject, lights[i].transform.parent);
                AudioSource[] audio = actor.GetComponentsInChildren<AudioSource>(true);
                for (int i = 0; i < audio.Length; i++)
                    Existing(audio[i].gameObject, audio[i].transform.parent);
                Renderer[] renderers = actor.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                    if (!renderers[i].transform.IsChildOf(visual))
                        Existing(renderers[i].gameObject, renderers[i].transform.parent);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Accepts only a live object with no Character, Projectile, Aoe or ItemDrop, no collider
        /// or rigidbody anywhere beneath it, and at least one renderer, light or audio source.
        /// </summary>
        private static bool VisualOnly(GameObject item)
        {
            return item &&
                   !item.GetComponent<Character>() &&
                   !item.GetComponent<Projectile>() &&
                   !item.GetComponent<Aoe>() &&
                   !item.GetComponent<ItemDrop>() &&
                   item.GetComponentsInChildren<Collider>(true).Length == 0 &&
                   item.GetComponentsInChildren<Rigidbody>(true).Length == 0 &&
                   (item.GetComponentInChildren<Renderer>(true) ||
                    item.GetComponentInChildren<Light>(true) ||
                    item.GetComponentInChildren<AudioSource>(true));
        }

        /// <summary>
        /// One delegate per private continuous-effect array on Character, in swim, slide, flight
        /// order.
        /// </summary>
        private static Func<Character, GameObject[]>[] ContinuousAccessors()
        {
            List<Func<Character, GameObject[]>> result = new List<Func<Character, GameObject[]>>();
            string[] names = { "m_waterEffects_instances", "m_slideEffects_instances", "m_flyingEffects_instances" };
            foreach (string name in names)
                result.Add(FieldReader.Create<Character, GameObject[]>(AccessTools.Field(typeof(Character), name)));
            return result.ToArray();
        }

        private void Existing(GameObject item, Transform source)
        {
            // Skips destroyed objects and the actor or its visual themselves.
            if (!item || item == actor.gameObject || item == visual.gameObject)
                return;
            // When the object lies inside a networked child of the actor, the whole networked
            // object is bound instead, so its ZSyncTransform and parent data belong to one
            // attachment.
            ZNetView parentView = item.GetComponentInParent<ZNetView>();
            if (parentView && parentView.gameObject != actor.gameObject &&
                parentView.transform.IsChildOf(actor.transform))
                item = parentView.gameObject;
            if (!item || Covered(item.transform))
                return;
            // An object carrying a stored bone path is first bound through Discover with the
            // stored offsets; if that succeeded nothing more is done.
            ZNetView chainedView = item.GetComponent<ZNetView>();
            if (chainedView && chainedView.IsValid() &&
                chainedView.GetZDO().GetString(parentPath, "").Length != 0)
            {
                Discover(chainedView.GetZDO(), chainedView);
                if (Covered(item.transform))
                    return;
            }
            // Source choice: the first constraint source under the actor, then the object's own
            // parent if that is under the actor (this overrides the constraint), and the actor
            // root otherwise.
            ParentConstraint constraint = item.GetComponent<ParentConstraint>();
            if (constraint)
            {
                for (int i = 0; i < constraint.sourceCount; i++)
                {
                    ConstraintSource candidate = constraint.GetSource(i);
                    Transform candidateSource = candidate.sourceTransform;
                    if (candidateSource && candidateSource.IsChildOf(actor.transform))
                    {
                        source = candidateSource;
                        break;
                    }
                }
            }
            if (item.transform.parent && item.transform.parent.IsChildOf(actor.transform))
                source = item.transform.parent;
            if (!source || !source.IsChildOf(actor.transform))
                source = actor.transform;
            // Offsets are the object's current pose in the source's space; with the source at
            // world (0,1,0), unrotated and unit scale, and the object at (0,2,0), the position
            // offset is (0,1,0).
            Vector3 position = source.InverseTransformPoint(item.transform.position);
            Quaternion rotation = Quaternion.Inverse(source.rotation) * item.transform.rotation;
            // A single-source constraint aimed at the chosen source supplies its configured
            // offsets instead of the measured pose.
            if (constraint && constraint.sourceCount == 1)
            {
                ConstraintSource single = constraint.GetSource(0);
                if (single.sourceTransform == source)
                {
                    position = constraint.GetTranslationOffset(0);
                    rotation = Quaternion.Euler(constraint.GetRotationOffset(0));
                }
            }
            Add(item, source, position, rotation,
                Divide(item.transform.lossyScale, source.lossyScale));
        }

        /// <summary>
        /// True when the transform is the root of, or lies under, a live attachment of this
        /// instance; bindings held by other instances are caught in Add.
        /// </summary>
        private bool Covered(Transform item)
        {
            foreach (MobBridgeEffectAttachment active in effects)
                if (active.Alive && (item == active.Root || item.IsChildOf(active.Root)))
                    return true;
            return false;
        }

        private Anchor GetAnchor(Transform source)
        {
            foreach (Anchor existing in anchors)
                if (existing.Source == source)
                    return existing;
            // The anchor has no mesh, collider, light or special tag.
            Transform value = new GameObject("TooManyLags_EffectAnchor").transform;
            value.SetParent(source, false);
            value.SetPositionAndRotation(source.position, source.rotation);
            value.localScale = Vector3.one;
            Anchor result = new Anchor { Source = source, Value = value };
            anchors.Add(result);
            return result;
        }

        private void Add(GameObject item, Transform source, Vector3 position,
            Quaternion rotation, Vector3 scale)
        {
            // Rejects adds after disposal, a missing source, non-visual objects, and objects
            // already covered here or bound by any instance.
            if (disposed || !source || !VisualOnly(item) || Covered(item.transform) ||
                bindings.ContainsKey(item.transform))
                return;
            MobBridgeEffectAttachment attachment = new MobBridgeEffectAttachment(item.transform, source,
                GetAnchor(source).Value, position, rotation, scale);
            effects.Add(attachment);
            bindings.Add(item.transform, attachment);
            Attached++;
            // Only a ZSyncTransform on the effect's root object is registered for the sync
            // patches.
            ZSyncTransform sync = item.GetComponent<ZSyncTransform>();
            if (sync)
            {
                syncBindings.Add(sync, attachment);
                effectSync.Add(item.transform, sync);
            }
        }

        internal void Update(Vector3 position, Quaternion rotation, MobBridgeAnimation animation)
        {
            if (disposed)
                return;
            Quaternion invertedRoot = Quaternion.Inverse(actorRoot.rotation);
            // Walks backwards so RemoveAt does not skip the entry after a removed one; dead
            // attachments are unregistered before they are disposed.
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                if (!effects[i].Alive)
                {
                    Forget(effects[i]);
                    effects[i].Dispose();
                    effects.RemoveAt(i);
                }
            }
            foreach (Anchor anchor in anchors)
            {
                // Anchors whose source or anchor object was destroyed are skipped but stay in the
                // list until Dispose.
                if (!anchor.Source || !anchor.Value)
                    continue;
                // The anchor mirrors whether its source is active in the hierarchy, so effects
                // under a hidden bone hide too.
                bool active = anchor.Source.gameObject.activeInHierarchy;
                if (anchor.Value.gameObject.activeSelf != active)
                    anchor.Value.gameObject.SetActive(active);
                Vector3 nextPosition;
                Quaternion nextRotation;
                Vector3 sourceScale;
                // Without an animated pose, the source's offset from the actor root is carried
                // into the given frame: root at (10,0,0) unrotated, source at (10,1,0), position
                // (0,0,5) and identity rotation give (0,1,5).
                if (!animation.TryPose(anchor.Source, out nextPosition, out nextRotation,
                        out sourceScale))
                {
                    nextPosition = position + rotation * (invertedRoot *
                        (anchor.Source.position - actorRoot.position));
                    nextRotation = rotation * invertedRoot * anchor.Source.rotation;
                    sourceScale = anchor.Source.lossyScale;
                }
                // Writes only when the value changed, avoiding transform updates for anchors that
                // did not move.
                if (!anchor.Value.position.Equals(nextPosition) ||
                    !anchor.Value.rotation.Equals(nextRotation))
                    anchor.Value.SetPositionAndRotation(nextPosition, nextRotation);
                // The anchor is a child of the source, so its local scale is the wanted world
                // scale divided by the source's; in the fallback case this is (1,1,1) on each
                // nonzero axis.
                Vector3 localScale = Divide(sourceScale, anchor.Source.lossyScale);
                if (!anchor.Value.localScale.Equals(localScale))
                    anchor.Value.localScale = localScale;
            }
        }

        /// <summary>
        /// Per axis, with a zero divisor giving 0 instead of infinity or NaN: (2,4,0) divided by
        /// (1,2,0) gives (2,2,0).
        /// </summary>
        private static Vector3 Divide(Vector3 value, Vector3 by)
        {
            return new Vector3(by.x == 0f ? 0f : value.x / by.x,
                by.y == 0f ? 0f : value.y / by.y,
                by.z == 0f ? 0f : value.z / by.z);
        }

        /// <summary>
        /// Builds a slash-separated name path from below root down to child, usable with
        /// Transform.Find; root, Armature, Head gives "Armature/Head", and root itself gives ".".
        /// </summary>
        private static string Path(Transform root, Transform child)
        {
            if (root == child)
                return ".";
            string result = child.name;
            // If child is not under root, the loop climbs to the top of the hierarchy.
            for (Transform parent = child.parent; parent && parent != root; parent = parent.parent)
                result = parent.name + "/" + result;
            return result;
        }

        /// <summary>
        /// Harmony postfix on EffectList.Create: __2 and __4 are its third and fifth arguments and
        /// __result the created objects.
        /// </summary>
        private static void Created(EffectList __instance, Transform __2, int __4,
            GameObject[] __result)
        {
            // Any failure is logged and swallowed, so the effects stay as the game created them.
            try { OnCreated(__instance, __2, __4, __result); }
            catch (Exception e)
            {
                Plugin.Warn("Attached FX presentation retained native effect: " +
                    e.GetBaseException().Message);
            }
        }

        private static void OnCreated(EffectList list, Transform parent,
            int variant, GameObject[] objects)
        {
            // Returns at once when no instance and no ownership epoch exist, and for empty
            // results.
            if ((active.Count == 0 && expected.Count == 0) || !parent || objects == null ||
                objects.Length == 0)
                return;
            Character character = parent.GetComponentInParent<Character>();
            // Player characters are never handled.
            if (!character || character is Player)
                return;
            ZNetView view = character.GetComponent<ZNetView>();
            ZDO ownerData = view && view.IsValid() ? view.GetZDO() : null;
            MobBridgeEffects owner = null;
            if (ownerData != null)
                active.TryGetValue(ownerData.m_uid, out owner);
            // A live epoch means this character's ownership is changing; parent data is then
            // written so other peers can bind the new effects.
            bool transfer = Expected(ownerData);
            if (owner == null && !transfer)
                return;
            // The created objects are taken to follow the enabled, variant-matching entries of
            // m_effectPrefabs in order, so actualIndex advances for every such entry, bound or
            // not, and the walk ends when the objects run out.
            int actualIndex = 0;
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                // An entry is skipped only when both the requested variant and the entry's variant
                // are zero or more and differ.
                if (!data.m_enabled || variant >= 0 && data.m_variant >= 0 &&
                    data.m_variant != variant)
                    continue;
                if (actualIndex >= objects.Length)
                    return;
                GameObject item = objects[actualIndex++];
                // Only attach or follow entries are bound; others still used up their slot in
                // objects above.
                if (!VisualOnly(item) || (!data.m_attach && !data.m_follow))
                    continue;
                Transform source = string.IsNullOrEmpty(data.m_childTransform)
                    ? parent : Utils.FindChild(parent, data.m_childTransform);
                if (!source)
                    source = parent;
                // Sources outside the character's hierarchy are ignored.
                if (!source.IsChildOf(character.transform))
                    continue;
                Vector3 position = source.InverseTransformPoint(item.transform.position);
                Quaternion rotation = Quaternion.Inverse(source.rotation) * item.transform.rotation;
                Vector3 scale = Divide(item.transform.lossyScale, source.lossyScale);
                ParentConstraint constraint = item.GetComponent<ParentConstraint>();
                if (data.m_follow && constraint && constraint.sourceCount == 1)
                {
                    position = constraint.GetTranslationOffset(0);
                    rotation = Quaternion.Euler(constraint.GetRotationOffset(0));
                }
                ZNetView itemView = item.GetComponent<ZNetView>();
                // Parent data is written only on effect ZDOs owned locally; the parent id is
                // stored as a long and cast back to uint when read.
                if (transfer && itemView && itemView.IsValid() && itemView.IsOwner())
                {
                    ZDO itemData = itemView.GetZDO();
                    itemData.Set(parentUser, ownerData.m_uid.UserID);
                    itemData.Set(parentId, (long)ownerData.m_uid.ID);
                    itemData.Set(offsetPosition, position);
                    itemData.Set(offsetRotation, rotation);
                    itemData.Set(offsetScale, scale);
                    itemData.Set(parentPath, Path(character.transform, source));
                }
                // With only a transfer pending there is no local instance, and only the ZDO data
                // is written.
                if (owner != null)
                    owner.Add(item, source, position, rotation, scale);
            }
        }

        // ZDO creation can occur after Instantiate finishes. This receiver uses the
        // stored ZDO/path data rather than the source EffectList instance.
        private static void Added(ZDO __0, ZNetView __1)
        {
            // Postfix on ZNetScene.AddInstance, which can run after the object was instantiated;
            // failures are logged and leave the object as it is.
            if (active.Count == 0)
                return;
            try
            {
                if (__0 != null && __1)
                {
                    MobBridgeEffects fromStatus;
                    // An object listed as a status effect at construction is now bound to the
                    // instance that listed it.
                    if (knownFx.TryGetValue(__0.m_uid, out fromStatus))
                        fromStatus.Existing(__1.gameObject, fromStatus.actor.transform);
                }
                Discover(__0, __1);
                if (__0 == null || !__1 || bindings.ContainsKey(__1.transform))
                    return;
                // Without stored parent ids the object's owner ZDO ids stand in; it is queued only
                // when they name an active actor and the object is visual-only.
                long user = __0.GetLong(parentUser, __0.GetLong(ZDOVars.s_ownerZDOUserId, 0L));
                uint owner = (uint)__0.GetLong(parentId, __0.GetLong(ZDOVars.s_ownerZDOId, 0L));
                if (active.ContainsKey(new ZDOID(user, owner)) && VisualOnly(__1.gameObject))
                    pending.Add(__1);
            }
            catch (Exception e)
            {
                Plugin.Warn("Late attached FX retained native presentation: " +
                    e.GetBaseException().Message);
            }
        }

        private static void Discover(ZDO data, ZNetView view)
        {
            // Returns without binding for invalid ZDOs, and for empty paths or paths over 1024
            // characters.
            if (data == null || !view || !data.IsValid())
                return;
            string path = data.GetString(parentPath, "");
            if (path.Length == 0 || path.Length > 1024)
                return;
            MobBridgeEffects owner;
            // The owner comes from the stored parent ids; an actor with no active instance leaves
            // the object unbound.
            if (!active.TryGetValue(new ZDOID(
                    data.GetLong(parentUser, 0), (uint)data.GetLong(parentId, 0)), out owner))
                return;
            // "." means the actor root; any other path is resolved below the actor, and missing
            // offsets default to zero, identity and unit scale.
            Transform source = path == "." ? owner.actor.transform : owner.actor.transform.Find(path);
            // When the path no longer resolves nothing is bound, so a pending object keeps being
            // retried.
            if (source)
                owner.Add(view.gameObject, source,
                    data.GetVec3(offsetPosition, Vector3.zero),
                    data.GetQuaternion(offsetRotation, Quaternion.identity),
                    data.GetVec3(offsetScale, Vector3.one));
        }

        private static void BeforeSync(ZSyncTransform __instance,
            out MobBridgeEffectAttachment __state)
        {
            // Harmony prefix; the out state reaches AfterSync as __state.
            BeginSync(__instance, false, out __state);
        }

        private static void BeforeOwnerSync(ZSyncTransform __instance,
            out MobBridgeEffectAttachment __state)
        {
            BeginSync(__instance, true, out __state);
        }

        /// <summary>
        /// Sets state only for a bound effect whose view ownership equals ownerOnly, then lets the
        /// native sync move the object by calling EnterNative.
        /// </summary>
        private static void BeginSync(ZSyncTransform sync, bool ownerOnly,
            out MobBridgeEffectAttachment state)
        {
            state = null;
            if (active.Count == 0 || !syncBindings.TryGetValue(sync, out state))
                return;
            try
            {
                ZNetView view = syncView(sync);
                if (!view || !view.IsValid() || view.IsOwner() != ownerOnly)
                {
                    state = null;
                    return;
                }
                state.EnterNative();
            }
            catch (Exception e)
            {
                // A failed entry disposes the attachment and clears state, so AfterSync does
                // nothing for it.
                if (state != null)
                {
                    state.Dispose();
                    state = null;
                }
                Plugin.Warn("FX network sync retains native pose: " +
                    e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Harmony finalizer: runs whether or not the native sync threw, and returning __exception
        /// rethrows that same exception.
        /// </summary>
        private static Exception AfterSync(ZSyncTransform __instance,
            MobBridgeEffectAttachment __state, Exception __exception)
        {
            // Restores the effect pose after native sync; ExitNative is passed false here.
            try { if (__state != null) __state.ExitNative(false); }
            catch (Exception e)
            {
                // Unity may already have reparented/freed the presentation object.
                if (__state != null)
                    __state.Dispose();
                Plugin.Warn("FX presentation restore failed: " + e.GetBaseException().Message);
            }
            // Both callbacks run only when the native sync completed without an exception, and
            // each failure is logged separately.
            if (__exception == null && AfterOwnerSync != null)
            {
                try { AfterOwnerSync(__instance); }
                catch (Exception e)
                {
                    Plugin.Warn("Owner checkpoint pose reapply failed: " +
                        e.GetBaseException().Message);
                }
            }
            if (__exception == null && OwnershipSynced != null)
            {
                try { OwnershipSynced(__instance); }
                catch (Exception e)
                {
                    Plugin.Warn("Ownership presentation retained native sync: " +
                        e.GetBaseException().Message);
                }
            }
            return __exception;
        }

        // Swim/slide/flight effects are continuous. Bind the exact returned array
        // only for the native update.
        private static void BeforeContinuous(Transform __0, GameObject[] __4,
            out NativeFxScope __state)
        {
            // Acts only for an actor root with an instance; __0 and __4 are the first and fifth
            // arguments of SetupContinuousEffect.
            __state = null;
            if (active.Count == 0 || __4 == null || !roots.ContainsKey(__0))
                return;
            try
            {
                for (int i = 0; i < __4.Length; i++)
                {
                    MobBridgeEffectAttachment item;
                    if (__4[i] && bindings.TryGetValue(__4[i].transform, out item) && item.Alive)
                    {
                        // A pooled scope is taken only once at least one live bound attachment
                        // appears in the array.
                        if (__state == null)
                            __state = NativeFxScope.Take();
                        __state.Values.Add(item);
                        item.EnterNative();
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the finalizer logic runs at once with the error, so attachments
                // already entered exit with false and the scope is released.
                AfterContinuous(__0, null, __state, e);
                __state = null;
                Plugin.Warn("Continuous FX retained native update: " + e.GetBaseException().Message);
            }
        }

        private static Exception AfterContinuous(Transform __0, GameObject[] __4,
            NativeFxScope __state, Exception __exception)
        {
            if (__state != null)
            {
                foreach (MobBridgeEffectAttachment attachment in __state.Values)
                {
                    // ExitNative gets true only when the native update succeeded.
                    try { attachment.ExitNative(__exception == null); }
                    catch (Exception e)
                    {
                        attachment.Dispose();
                        Plugin.Warn("Continuous FX retains native pose: " + e.GetBaseException().Message);
                    }
                }
                __state.Release();
            }
            MobBridgeEffects owner;
            // After a successful update the same array is scanned again, binding objects the
            // native call just created.
            if (__exception == null && active.Count != 0 && __0 && __4 != null &&
                roots.TryGetValue(__0, out owner))
            {
                try
                {
                    for (int i = 0; i < __4.Length; i++)
                        owner.Existing(__4[i], __0);
                }
                catch (Exception e)
                {
                    Plugin.Warn("New continuous FX retained native presentation: " +
                        e.GetBaseException().Message);
                }
            }
            return __exception;
        }

        // Runs before Unity's particle and constraint updates so that the anchors
        // are current when particle systems simulate.
        private static void BeforeParticles()
        {
            // Runs inside the player loop each frame, before Unity's particle and constraint
            // updates.
            if (active.Count == 0)
                return;
            try
            {
                pendingDone.Clear();
                pendingSnapshot.Clear();
                // Works on a copy so pending is only edited after the walk; destroyed, invalid and
                // now-bound views are dropped.
                pendingSnapshot.AddRange(pending);
                foreach (ZNetView candidate in pendingSnapshot)
                {
                    if (!candidate || !candidate.IsValid())
                    {
                        pendingDone.Add(candidate);
                        continue;
                    }
                    Discover(candidate.GetZDO(), candidate);
                    if (bindings.ContainsKey(candidate.transform))
                        pendingDone.Add(candidate);
                }
                foreach (ZNetView done in pendingDone)
                    pending.Remove(done);
                pendingDone.Clear();
                pendingSnapshot.Clear();
                MobBridgeVisual.PrepareEffectAnchors();
            }
            catch (Exception e)
            {
                Plugin.Warn("Mob effect presentation stopped: " + e.GetBaseException().Message);
                // Any failure here disposes every instance, so effects fall back to native
                // behaviour.
                EndBindings();
            }
        }

        /// <summary>
        /// Pooled holder for the attachments entered during one continuous-effect update; spare is
        /// a singly linked free list.
        /// </summary>
        private sealed class NativeFxScope
        {
            internal readonly List<MobBridgeEffectAttachment> Values =
                new List<MobBridgeEffectAttachment>();
            private NativeFxScope next;
            private static NativeFxScope spare;
            private static int retained;

            internal static NativeFxScope Take()
            {
                if (spare == null)
                    return new NativeFxScope();
                NativeFxScope result = spare;
                spare = result.next;
                result.next = null;
                retained--;
                return result;
            }

            internal void Release()
            {
                Values.Clear();
                const int maxRetained = 8;
                // At most 8 scopes are kept; further released scopes are left to the garbage
                // collector.
                if (retained >= maxRetained)
                    return;
                next = spare;
                spare = this;
                retained++;
            }

            internal static void Clear()
            {
                // Drops the whole free list at session end.
                spare = null;
                retained = 0;
            }
        }

        /// <summary>
        /// Ownership epoch recorded by Expect and checked by Expected and Finished.
        /// </summary>
        private sealed class Epoch
        {
            internal ZDO Data;
            internal uint Revision;
            internal uint Token;
        }

        /// <summary>
        /// Pairs a source transform with the anchor object created under it.
        /// </summary>
        private sealed class Anchor
        {
            internal Transform Source;
            internal Transform Value;
        }

        private static void InstallLoop()
        {
            // At most once per session; loopInstalled is set only after the new loop has been
            // applied.
            if (loopInstalled)
                return;
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            if (!Insert(ref loop))
                throw new NotSupportedException("Native particle/constraint update boundary unavailable.");
            PlayerLoop.SetPlayerLoop(loop);
            loopInstalled = true;
        }

        /// <summary>
        /// Depth-first: returns true without change if the step is already at this level, otherwise
        /// inserts it just before the first particle-begin or constraint update found; [A,
        /// ParticleBegin, B] becomes [A, Anchor, ParticleBegin, B].
        /// </summary>
        private static bool Insert(ref PlayerLoopSystem loop)
        {
            PlayerLoopSystem[] subsystems = loop.subSystemList;
            if (subsystems == null)
                return false;
            foreach (PlayerLoopSystem subsystem in subsystems)
                if (subsystem.type == typeof(ParticleAnchorUpdate))
                    return true;
            for (int i = 0; i < subsystems.Length; i++)
            {
                Type type = subsystems[i].type;
                if (type == typeof(PreLateUpdate.ParticleSystemBeginUpdateAll) ||
                    type == typeof(PreLateUpdate.ConstraintManagerUpdate))
                {
                    PlayerLoopSystem[] next = new PlayerLoopSystem[subsystems.Length + 1];
                    Array.Copy(subsystems, 0, next, 0, i);
                    Array.Copy(subsystems, i, next, i + 1, subsystems.Length - i);
                    next[i] = new PlayerLoopSystem
                    {
                        type = typeof(ParticleAnchorUpdate),
                        updateDelegate = BeforeParticles
                    };
                    loop.subSystemList = next;
                    return true;
                }
                // PlayerLoopSystem is a struct, so the child is changed in place in the array and
                // the array is assigned back to the parent.
                if (Insert(ref subsystems[i]))
                {
                    loop.subSystemList = subsystems;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Marker type used only to identify the inserted loop entry.
        /// </summary>
        private sealed class ParticleAnchorUpdate { private ParticleAnchorUpdate() {} }

        private static bool loopInstalled;

        /// <summary>
        /// Rebuilds each level without marker entries; children are copied because foreach
        /// variables cannot be passed by ref.
        /// </summary>
        private static void RemoveLoop(ref PlayerLoopSystem loop)
        {
            if (loop.subSystemList == null)
                return;
            List<PlayerLoopSystem> retained = new List<PlayerLoopSystem>();
            foreach (PlayerLoopSystem child in loop.subSystemList)
            {
                if (child.type == typeof(ParticleAnchorUpdate))
                    continue;
                PlayerLoopSystem copy = child;
                RemoveLoop(ref copy);
                retained.Add(copy);
            }
            loop.subSystemList = retained.ToArray();
        }

        public void Dispose()
        {
            // Idempotent; a disposed instance cannot be reused, since Add and Update return early.
            if (disposed)
                return;
            disposed = true;
            active.Remove(id);
            roots.Remove(actorRoot);
            foreach (ZDOID reference in referencedFx)
            {
                MobBridgeEffects owner;
                // Removes a knownFx entry only if it still points here, leaving entries a later
                // instance took over.
                if (knownFx.TryGetValue(reference, out owner) &&
                    ReferenceEquals(owner, this))
                    knownFx.Remove(reference);
            }
            foreach (MobBridgeEffectAttachment item in effects)
            {
                // Each attachment is unregistered from the shared maps before it is disposed.
                Forget(item);
                item.Dispose();
            }
            foreach (Anchor anchor in anchors)
                if (anchor.Value)
                    UnityEngine.Object.Destroy(anchor.Value.gameObject);
            effects.Clear();
            anchors.Clear();
            referencedFx.Clear();
            // Pending views are kept while any other instance may still claim them.
            if (active.Count == 0)
                pending.Clear();
        }

        /// <summary>
        /// Removes the attachment from all three shared maps.
        /// </summary>
        private static void Forget(MobBridgeEffectAttachment item)
        {
            ZSyncTransform sync;
            if (effectSync.TryGetValue(item.Root, out sync))
            {
                syncBindings.Remove(sync);
                effectSync.Remove(item.Root);
            }
            bindings.Remove(item.Root);
        }

        private static void EndBindings()
        {
            // Works on a copy because Dispose removes each instance from active during the loop.
            List<MobBridgeEffects> owners = new List<MobBridgeEffects>(active.Values);
            foreach (MobBridgeEffects item in owners)
                item.Dispose();
        }

        internal static void EndSession()
        {
            // Instances are disposed before the loop step and patches are removed; a repeated call
            // finds nothing left to undo.
            EndBindings();
            expected.Clear();
            NativeFxScope.Clear();
            pending.Clear();
            pendingDone.Clear();
            pendingSnapshot.Clear();
            if (loopInstalled)
            {
                PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
                RemoveLoop(ref loop);
                PlayerLoop.SetPlayerLoop(loop);
                loopInstalled = false;
            }
            if (hooks != null)
            {
                hooks.UnpatchSelf();
                hooks = null;
            }
        }
    }
}
