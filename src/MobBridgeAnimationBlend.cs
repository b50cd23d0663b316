/*
 * Decides how far native animation should override a recorded bridge pose, and keeps a
 * time-ordered recording of bone and root poses for playback. MobBridgeAnimationHistory takes full
 * bone frames through Add, then root-only frames through AddRoot, until Close seals it.
 * SampleRoot, AttackWeight and Sample each locate the two frames around a time through Interval
 * and blend them linearly, using Slerp for rotations.
 */
using System;
using UnityEngine;

namespace TooManyLags
{
    internal static class MobBridgeAnimationBlend
    {
        /// <summary>
        /// Returns 1 when the native factor is zero and the clamped takeoverWeight when the factor
        /// is full. The factor eases in over the first half horizon of elapsed time, eases out over
        /// the last quarter horizon of sample, and is scaled by the eased attack weight. Example
        /// with horizon 1, elapsed 0.25, sample 0.9, attack 1 and takeover 0.2: input 0.5, output
        /// Smooth(0.4) = 0.352, native 0.176, result 1 - 0.176 * 0.8 = 0.8592.
        /// </summary>
        internal static float NativeWeight(float elapsed, float sample, float horizon, float takeoverWeight, float attackWeight)
        {
            // Guards the divisions by horizon below.
            if (horizon <= 0f) return 1f;
            float input = Smooth(elapsed / (horizon * 0.5f));
            float output = Smooth((horizon - sample) / (horizon * 0.25f));
            float native = input * output * Smooth(attackWeight);
            return 1f - native * (1f - Math.Max(0f, Math.Min(1f, takeoverWeight)));
        }

        /// <summary>
        /// Clamps to [0, 1] and applies 3x² - 2x³, which is flat at both ends and maps 0.5 to 0.5.
        /// </summary>
        private static float Smooth(float value)
        {
            float bounded = Math.Max(0f, Math.Min(1f, value));
            return bounded * bounded * (3f - 2f * bounded);
        }
    }

    internal sealed class MobBridgeAnimationHistory
    {
        private sealed class Frame
        {
            internal float Time;
            internal Vector3[] Positions;
            internal Vector3[] Scales;
            internal Quaternion[] Rotations;
            internal bool Attack;
            internal Vector3 RootPosition;
            internal Quaternion RootRotation;
        }

        private readonly System.Collections.Generic.List<Frame> frames = new System.Collections.Generic.List<Frame>();
        /// <summary>
        /// Scale array of the latest full frame; consecutive frames with equal scales share this
        /// one array instead of each getting a clone.
        /// </summary>
        private Vector3[] lastScales;
        private readonly int count;

        internal bool Closed { get; private set; }
        internal float End { get; private set; }
        internal int Count { get { return frames.Count; } }
        internal float TimeAt(int index) { return frames[index].Time; }

        internal MobBridgeAnimationHistory(int bones)
        {
            if (bones < 1) throw new ArgumentException("Empty animation rig.");
            count = bones;
        }

        internal void Add(float time, Vector3[] positions, Quaternion[] rotations,
            Vector3[] scales, bool attack = false)
        {
            if (Closed || !MobBridgeTimeline.Finite(time) || time < 0f ||
                (frames.Count > 0 && time <= End) || positions.Length != count ||
                rotations.Length != count || scales.Length != count)
                throw new InvalidOperationException("Invalid or sealed animation recording.");
            bool equal = lastScales != null;
            for (int i = 0; equal && i < count; i++) equal = scales[i].Equals(lastScales[i]);
            if (!equal) lastScales = (Vector3[])scales.Clone();
            // Positions and rotations are cloned, so the caller can reuse its buffers; bone 0 also
            // becomes the root pose.
            frames.Add(new Frame { Time = time, Positions = (Vector3[])positions.Clone(),
                Rotations = (Quaternion[])rotations.Clone(), Scales = lastScales,
                Attack = attack, RootPosition = positions[0], RootRotation = rotations[0] });
            End = time;
        }

        internal void AddRoot(float time, Vector3 position, Quaternion rotation)
        {
            // Needs an earlier full frame, so frames[0] always has bone arrays for Sample to fall
            // back on.
            if (Closed || frames.Count == 0 || time <= End || !MobBridgeTimeline.Finite(time))
                throw new InvalidOperationException("Invalid received model pose.");
            frames.Add(new Frame { Time = time, RootPosition = position,
                RootRotation = rotation });
            End = time;
        }

        internal MobBridgeObserverPacket.Sample Export(int index)
        {
            Frame frame = frames[index];
            MobBridgeObserverPacket.Sample result = new MobBridgeObserverPacket.Sample {
                Time = frame.Time, ModelPosition = frame.RootPosition,
                ModelRotation = frame.RootRotation, Attack = frame.Attack
            };
            // Bone arrays are exported only for the first two frames, for attack frames and for
            // their direct neighbours, and they are passed by reference rather than copied.
            if (index < 2 || frame.Attack || (index > 0 && frames[index - 1].Attack) ||
                (index + 1 < frames.Count && frames[index + 1].Attack))
            {
                result.Positions = frame.Positions; result.Rotations = frame.Rotations;
                result.Scales = frame.Scales;
            }
            return result;
        }

        internal void Close() { Closed = true; }

        internal void SampleRoot(float time, out Vector3 position, out Quaternion rotation)
        {
            if (frames.Count == 0) throw new InvalidOperationException("Empty model recording.");
            int lo, hi; float t; Interval(time, out lo, out hi, out t);
            position = frames[lo].RootPosition * (1f - t) + frames[hi].RootPosition * t;
            rotation = Quaternion.Slerp(frames[lo].RootRotation, frames[hi].RootRotation, t);
        }

        internal float AttackWeight(float time)
        {
            if (frames.Count == 0) return 0f;
            int lo, hi; float t;
            Interval(time, out lo, out hi, out t);
            // An attack frame followed by a non-attack frame gives 0.75 at t 0.25.
            return (frames[lo].Attack ? 1f : 0f) * (1f - t) + (frames[hi].Attack ? 1f : 0f) * t;
        }

        /// <summary>
        /// Binary search that keeps frames[lo].Time below time. Times at or before the first frame
        /// give lo = hi = 0 and t 0; with two or more frames, times past End settle on the last
        /// pair with t clamped to 1. Times 0, 0.1, 0.2, 0.3 and time 0.25 give lo 2, hi 3 and t
        /// 0.5.
        /// </summary>
        private void Interval(float time, out int lo, out int hi, out float t)
        {
            lo = 0; hi = frames.Count - 1;
            if (time <= frames[0].Time) { hi = 0; }
            else while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (frames[mid].Time < time) lo = mid; else hi = mid;
            }
            Frame a = frames[lo], b = frames[hi];
            t = b.Time <= a.Time ? 0f :
                Math.Max(0f, Math.Min(1f, (time - a.Time) / (b.Time - a.Time)));
        }

        internal void Sample(float time, Vector3[] positions, Quaternion[] rotations, Vector3[] scales)
        {
            if (frames.Count == 0 || positions.Length != count || rotations.Length != count ||
                scales.Length != count) throw new InvalidOperationException("Invalid animation output.");
            int lo, hi; float t;
            Interval(time, out lo, out hi, out t);
            Frame a = frames[lo], b = frames[hi];
            // Root-only frames have null bone arrays, so those bones come from frames[0].
            Frame ar = a.Positions == null ? frames[0] : a;
            Frame br = b.Positions == null ? frames[0] : b;
            for (int i = 0; i < count; i++)
            {
                positions[i] = ar.Positions[i] * (1f - t) + br.Positions[i] * t;
                rotations[i] = Quaternion.Slerp(ar.Rotations[i], br.Rotations[i], t);
                scales[i] = ar.Scales[i] * (1f - t) + br.Scales[i] * t;
            }
            // Bone 0 follows the interpolated root pose, including poses added through AddRoot.
            positions[0] = a.RootPosition * (1f - t) + b.RootPosition * t;
            rotations[0] = Quaternion.Slerp(a.RootRotation, b.RootRotation, t);
        }
    }
}
