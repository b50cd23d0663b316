/*
 * Pure pose helpers: one places model and collider-top points from a root transform, and others
 * fade an offset out of a displayed pose toward the native one as progress goes from 0 to 1.
 */
using System;
using UnityEngine;

namespace TooManyLags
{
    internal static class MobBridgePresentationPoint
    {
        internal static Vector3 ModelPosition(Vector3 root, Quaternion rotation,
            Vector3 local, Vector3 scale)
        {
            return root + rotation * new Vector3(
                local.x * scale.x, local.y * scale.y, local.z * scale.z);
        }

        /// <summary>
        /// The center is scaled per axis but the half height is not, and the up axis is turned by
        /// the root rotation and then the visual local rotation.
        /// </summary>
        internal static Vector3 TopPoint(Vector3 root, Quaternion rootRotation,
            Quaternion visualLocalRotation, Vector3 colliderCenter,
            float colliderHeight, Vector3 lossyScale)
        {
            Vector3 scaledCenter = new Vector3(
                colliderCenter.x * lossyScale.x,
                colliderCenter.y * lossyScale.y,
                colliderCenter.z * lossyScale.z);
            return root + rootRotation * scaledCenter +
                rootRotation * visualLocalRotation * Vector3.up *
                    (colliderHeight * 0.5f);
        }

        /// <summary>
        /// Smoothstep of progress clamped to 0..1; input failing MobBridgeTimeline.Finite counts as
        /// finished (1). For example, 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        internal static float OwnerGainWeight(float progress)
        {
            float value = MobBridgeTimeline.Finite(progress)
                ? Math.Max(0f, Math.Min(1f, progress))
                : 1f;
            return value * value * (3f - 2f * value);
        }

        internal static Vector3 OwnerGainPosition(
            Vector3 native, Vector3 offset, float progress)
        {
            // The full offset applies at progress 0 and none at 1.
            return native + offset * (1f - OwnerGainWeight(progress));
        }

        internal static Quaternion OwnerGainRotation(
            Quaternion native, Quaternion offset, float progress)
        {
            // The partial offset is multiplied on the left, so it is applied after native, in
            // world space.
            return Quaternion.Slerp(
                Quaternion.identity, offset, 1f - OwnerGainWeight(progress)) *
                native;
        }
    }
}
