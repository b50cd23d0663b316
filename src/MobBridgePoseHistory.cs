/*
 * Keeps the last 64 timestamped root positions and rotations in a ring buffer and interpolates a
 * pose for any queried time. Add appends in time order and overwrites the oldest entry when full.
 * Sample finds the bracketing pair by binary search and clamps to the ends.
 */
using System;
using UnityEngine;

namespace TooManyLags
{
    internal sealed class MobBridgePoseHistory
    {
        private const int Capacity = 64;
        private readonly float[] times = new float[Capacity];
        private readonly Vector3[] positions = new Vector3[Capacity];
        private readonly Quaternion[] rotations = new Quaternion[Capacity];
        private int count;
        /// <summary>
        /// start is the ring index of the oldest entry; Index maps logical positions 0..count-1
        /// onto the arrays.
        /// </summary>
        private int start;

        internal int Count => count;

        internal void Add(float time, Vector3 position, Quaternion rotation)
        {
            if (!MobBridgeTimeline.Finite(time) || time < 0f) return;
            // Times older than the newest entry are dropped, so stored times never decrease; an
            // equal time is still kept.
            if (count != 0 && time < times[Index(count - 1)]) return;
            int index;
            if (count < Capacity)
            {
                index = Index(count);
                ++count;
            }
            else
            {
                // When full, the new entry takes the oldest slot and start advances, so that slot
                // becomes the newest.
                index = start;
                start = (start + 1) % Capacity;
            }
            times[index] = time;
            positions[index] = position;
            rotations[index] = rotation;
        }

        internal void Sample(
            float time,
            out Vector3 position,
            out Quaternion rotation)
        {
            // An empty history yields the zero vector and the identity rotation.
            if (count == 0)
            {
                position = default(Vector3);
                rotation = Quaternion.identity;
                return;
            }
            if (count == 1 || time <= times[Index(0)])
            {
                position = positions[Index(0)];
                rotation = rotations[Index(0)];
                return;
            }
            // Finds the first entry at or after time; the search can start at 1 because time is
            // already past the oldest entry.
            int low = 1;
            int high = count;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (times[Index(middle)] < time) low = middle + 1;
                else high = middle;
            }
            if (low < count)
            {
                int right = Index(low), left = Index(low - 1);
                float span = times[right] - times[left];
                // Example: entries at 1 s and 3 s sampled at 2 s give amount 0.5. Entries closer
                // than 0.00001 s take the later one.
                float amount = span <= 0.00001f ? 1f :
                    Math.Max(0f, Math.Min(1f, (time - times[left]) / span));
                position = positions[left] * (1f - amount) + positions[right] * amount;
                rotation = Quaternion.Slerp(rotations[left], rotations[right], amount);
                return;
            }
            // Times past the newest entry hold the newest pose.
            int last = Index(count - 1);
            position = positions[last];
            rotation = rotations[last];
        }

        private int Index(int offset)
        {
            return (start + offset) % Capacity;
        }
    }
}
