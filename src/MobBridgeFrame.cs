/*
 * Holds the latest accepted pose and attack sample for one bridged mob, plus a pose history that
 * gets one entry for each accepted sample. Observe accepts a sample only if it is valid and not
 * older than the stored one, then overwrites the stored state; Valid and the Finite helpers define
 * what counts as usable data.
 */
using UnityEngine;

namespace TooManyLags
{
    internal sealed class MobBridgeFrame
    {
        /// <summary>
        /// -1 means nothing observed yet, which turns off the backward-time check in Observe.
        /// </summary>
        internal long Tick = -1;
        internal float Simulation;
        internal float AiSimulation;
        internal float SampleTime;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Velocity;
        internal float AttackTime = -1f;
        internal string Attack = "";
        internal bool AttackActive;
        internal bool AttackActiveObserved;
        internal readonly MobBridgePoseHistory History = new MobBridgePoseHistory();

        internal bool Observe(long tick, float simulation, float sampleTime, Vector3 position, Quaternion rotation, Vector3 velocity, float attackTime, string attack, float aiSimulation = -1f, bool attackActive = false)
        {
            if (aiSimulation < 0f) { aiSimulation = simulation; }
            // Rejects an older tick. On the same tick it accepts only a flip of AttackActive, or a
            // sample whose simulation and sample times both advance while the AI time stays the
            // same. Once anything is stored, no time may go backwards.
            if (tick < Tick || (tick == Tick && attackActive == AttackActive && (simulation <= Simulation || sampleTime <= SampleTime || aiSimulation != AiSimulation)) || (Tick >= 0L && (simulation < Simulation || aiSimulation < AiSimulation || sampleTime < SampleTime)) || !Valid(simulation, sampleTime, position, rotation, velocity, attackTime, attack, aiSimulation)) { return false; }
            Tick = tick;
            Simulation = simulation;
            AiSimulation = aiSimulation;
            SampleTime = sampleTime;
            Position = position;
            Rotation = rotation;
            Velocity = velocity;
            AttackActive = attackActive;
            AttackActiveObserved = true;
            // The attack name is kept only when its time is not older, so a late sample cannot
            // roll back a newer attack.
            if (attackTime >= AttackTime) { AttackTime = attackTime; Attack = attack; }
            History.Add(simulation, position, rotation);
            return true;
        }

        internal static bool Valid(float simulation, float sampleTime, Vector3 position, Quaternion rotation, Vector3 velocity, float attackTime, string attack, float aiSimulation = -1f)
        {
            if (aiSimulation < 0f) { aiSimulation = simulation; }
            // attackTime runs from -1 (none) up to simulation plus a tiny tolerance, and attack
            // names are limited to 256 characters.
            return MobBridgeTimeline.Finite(aiSimulation) && aiSimulation >= 0f && MobBridgeTimeline.Finite(simulation) && simulation >= 0f && MobBridgeTimeline.Finite(sampleTime) && sampleTime >= 0f && Finite(position) && Finite(velocity) && Finite(rotation) && MobBridgeTimeline.Finite(attackTime) && attackTime >= -1f && attackTime <= simulation + 0.00001f && attack != null && attack.Length <= 256;
        }

        internal static bool Finite(Vector3 value)
        {
            return MobBridgeTimeline.Finite(value.x) && MobBridgeTimeline.Finite(value.y) && MobBridgeTimeline.Finite(value.z);
        }

        private static bool Finite(Quaternion value)
        {
            float l = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
            // Checks the squared length, so any rotation shorter than 0.01 is rejected as
            // degenerate.
            return MobBridgeTimeline.Finite(l) && l > 0.0001f;
        }
    }
}
