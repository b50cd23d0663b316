/*
 * Reparents an effect transform under a presentation anchor and points the effect's parent
 * constraints at that anchor instead of the original source. EnterNative and ExitNative bracket
 * sections that need the effect back in its native place. These calls nest through a depth
 * counter, and only the outermost pair restores and reapplies the attachment. Dispose puts back
 * the native parent, local pose and constraint sources.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;

namespace TooManyLags
{
    internal sealed class MobBridgeEffectAttachment : IDisposable
    {
        /// <summary>
        /// One constraint source slot that named the original source, stored in its native form and
        /// in its form pointing at the anchor.
        /// </summary>
        private sealed class Constraint
        {
            internal ParentConstraint Value;
            internal int Index;
            internal ConstraintSource Native;
            internal ConstraintSource Presented;
        }

        private readonly Transform root;
        private readonly Transform source;
        private readonly Transform anchor;
        private readonly List<Constraint> constraints = new List<Constraint>();
        private Transform nativeParent;
        private Vector3 nativePosition;
        private Vector3 nativeScale;
        private Vector3 shownPosition;
        private Vector3 shownScale;
        private Quaternion nativeRotation, shownRotation;
        private int depth;
        private bool disposed;
        private bool attached;
        internal Transform Root { get { return root; } }
        internal Transform Source { get { return source; } }
        /// <summary>
        /// Unity's overloaded comparison makes destroyed transforms count as null. Outside native
        /// sections, an attached effect stays alive only while it is still parented to the anchor.
        /// </summary>
        internal bool Alive
        {
            get
            {
                return !disposed && root != null && source != null && anchor != null &&
                    (!attached || depth > 0 || root.parent == anchor);
            }
        }

        internal MobBridgeEffectAttachment(Transform effect, Transform originalSource,
            Transform presentationAnchor, Vector3 localPosition, Quaternion localRotation,
            Vector3 localScale)
        {
            root = effect; source = originalSource; anchor = presentationAnchor;
            CaptureNative();
            shownPosition = localPosition; shownRotation = localRotation;
            shownScale = localScale;
            // Inactive children are searched too, and only slots whose transform is the original
            // source are recorded.
            foreach (ParentConstraint value in effect.GetComponentsInChildren<ParentConstraint>(true))
                for (int i = 0; i < value.sourceCount; i++)
                {
                    ConstraintSource record = value.GetSource(i);
                    if (record.sourceTransform != source) continue;
                    ConstraintSource presented = record;
                    presented.sourceTransform = anchor;
                    constraints.Add(new Constraint { Value = value, Index = i,
                        Native = record, Presented = presented });
                }
            try { Attach(); }
            catch { Dispose(); throw; }
        }

        private void CaptureNative()
        {
            nativeParent = root.parent; nativePosition = root.localPosition;
            nativeRotation = root.localRotation; nativeScale = root.localScale;
        }

        private void RestoreConstraints()
        {
            // Only slots that still point at the anchor are reset, so sources that other code has
            // changed are left alone.
            foreach (Constraint constraint in constraints)
                if (constraint.Value != null && constraint.Index < constraint.Value.sourceCount &&
                    constraint.Value.GetSource(constraint.Index).sourceTransform == anchor)
                {
                    ConstraintSource native = constraint.Native;
                    // A destroyed source transform is written back as a plain null reference.
                    if (!native.sourceTransform) native.sourceTransform = null;
                    constraint.Value.SetSource(constraint.Index, native);
                }
        }

        private void RestoreNative()
        {
            RestoreConstraints();
            if (!root) return;
            // If the native parent existed but has since been destroyed, the effect is unparented
            // and keeps its world pose. Otherwise the parent and local pose are restored, and a
            // null parent means the scene root.
            if (!ReferenceEquals(nativeParent, null) && !nativeParent)
                root.SetParent(null, true);
            else
            {
                root.SetParent(nativeParent ?? null, false);
                root.localPosition = nativePosition; root.localRotation = nativeRotation;
                root.localScale = nativeScale;
            }
        }

        private void Attach()
        {
            if (disposed || !root || !source || !anchor) return;
            root.SetParent(anchor, false); attached = true;
            root.localPosition = shownPosition; root.localRotation = shownRotation;
            root.localScale = shownScale;
            foreach (Constraint constraint in constraints)
                if (constraint.Value != null && constraint.Index < constraint.Value.sourceCount &&
                    constraint.Value.GetSource(constraint.Index).sourceTransform == source)
                    constraint.Value.SetSource(constraint.Index, constraint.Presented);
        }

        internal void EnterNative()
        {
            // Only the first entry saves the current anchored pose and restores the native
            // placement; nested entries just raise depth. When the attachment is not alive, depth
            // stays unchanged.
            if (!Alive || depth++ > 0) return;
            shownPosition = root.localPosition; shownRotation = root.localRotation;
            shownScale = root.localScale;
            RestoreNative();
        }

        internal void ExitNative(bool updateAttachment = false)
        {
            if (depth <= 0 || --depth != 0 || disposed || !root || !source || !anchor) return;
            Transform native = nativeParent;
            // The native pose is read again, so moves made during the section become the new
            // native pose. If the parent itself changed, the attachment disposes itself instead of
            // reattaching.
            CaptureNative();
            if (nativeParent != native) { Dispose(); return; }
            if (updateAttachment)
            {
                // Recomputes the shown offset as the effect's pose in the source's space, so it
                // keeps its placement relative to the source once moved under the anchor; scale is
                // kept as it was.
                shownPosition = source.InverseTransformPoint(root.position);
                shownRotation = Quaternion.Inverse(source.rotation) * root.rotation;
            }
            Attach();
        }
        public void Dispose()
        {
            if (disposed) return;
            // Inside a native section, or once the effect is no longer under the anchor, only the
            // constraint sources are reset and the transform stays where it is.
            if (depth == 0 && root && root.parent == anchor) RestoreNative();
            else RestoreConstraints();
            disposed = true; constraints.Clear();
        }
    }
}
