/*
 * Holds a fixed batch of 16 random samples taken from Unity's shared stream without advancing it.
 * The samples can round-trip through a float array, and TryTake hands them out in order until they
 * run out.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TooManyLags
{
    internal sealed class NativeRandomLedger
    {
        internal const int Capacity = 16;
        private readonly float[] values;
        private int index;
        private NativeRandomLedger(float[] samples)
        {
            values = new float[Capacity];
            // Input shorter than Capacity leaves the remaining slots at zero; longer input is cut
            // off at 16.
            for (int count = Math.Min(Capacity, samples == null ? 0 : samples.Length), item = 0; item < count; item++)
            {
                float sample = samples[item];
                // NaN, infinities and values outside [0, 1) become 0.5; Random.value can return
                // 1.0, which also maps to 0.5.
                values[item] = !float.IsNaN(sample) && !float.IsInfinity(sample) && sample >= 0f && sample < 1f ? sample : 0.5f;
            }
        }
        internal static NativeRandomLedger Capture()
        {
            float[] samples = new float[Capacity];
            // Restoring the state keeps the sampling from perturbing the shared random stream.
            Random.State witnessState = Random.state;
            try
            {
                for (int item = 0; item < Capacity; item++)
                {
                    samples[item] = Random.value;
                }
            }
            finally
            {
                Random.state = witnessState;
            }
            return new NativeRandomLedger(samples);
        }
        internal static NativeRandomLedger Decode(float[] samples)
        {
            // Any length other than 16 yields null, and the take position is not encoded, so a
            // decoded ledger starts from its first sample.
            return samples != null && samples.Length == Capacity ? new NativeRandomLedger(samples) : null;
        }
        internal float[] Encode()
        {
            float[] encoded = new float[Capacity];
            // Returns a copy, so callers cannot change the stored samples.
            Array.Copy(values, encoded, Capacity);
            return encoded;
        }
        internal bool TryTake(out float value)
        {
            // After 16 takes every call fails with 0, and nothing resets the position.
            if (index >= Capacity)
            {
                value = 0f;
                return false;
            }
            value = values[index++];
            return true;
        }
    }
}
