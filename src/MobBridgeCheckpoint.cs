/*
 * Snapshots a mob's AI state, source pose and timing into a size-capped binary package, validates
 * such a package on receipt, and replays its state onto a local mob. Capture writes a fixed header
 * followed by the MobBridgeFieldCodec fields. Decode reads and checks the header and keeps the
 * whole packet as Payload; Apply skips the header again and hands the rest to the codec. The
 * header reads in Decode and Apply must keep the order and types of the writes in Capture.
 */
using System;
using UnityEngine;

namespace TooManyLags
{
    internal sealed class MobBridgeCheckpoint
    {
        /// <summary>
        /// Decode rejects any packet whose first byte differs from this value, so a change to the
        /// layout needs a new value.
        /// </summary>
        private const byte Version = 5;
        /// <summary>
        /// Caps both the encoded package and any received package at 16 KiB.
        /// </summary>
        private const int MaxBytes = 16 * 1024;
        internal readonly ZDOID Target;
        internal readonly uint Seed;
        internal readonly uint Schema;
        internal readonly float Latency;
        internal readonly float FirstArrival;
        internal readonly float RecordingWindow;
        internal readonly float Horizon;
        internal readonly float PhysicsStep;
        internal readonly float SourceTime;
        internal readonly Vector3 Origin;
        internal readonly Quaternion Rotation;
        internal readonly Vector3 Velocity;
        internal readonly byte[] Payload;

        private MobBridgeCheckpoint(ZDOID target, uint seed, uint schema, float latency,
            float sourceTime, Vector3 origin, Quaternion rotation, Vector3 velocity,
            byte[] payload, float first, float recording, float horizon, float physicsStep)
        {
            Target = target; Seed = seed; Schema = schema; Latency = latency;
            SourceTime = sourceTime; Origin = origin; Rotation = rotation;
            Velocity = velocity; Payload = payload;
            FirstArrival = first; RecordingWindow = recording;
            Horizon = horizon; PhysicsStep = physicsStep;
        }

        /// <summary>
        /// Throws when the actor has no valid network view or the target is missing or dead.
        /// Latency is clamped to at least 0.001, both in the package and in the returned object.
        /// </summary>
        internal static MobBridgeCheckpoint Capture(NativeMobPreviewAudit.NativeSteeringPlan plan,
            MonsterAI ai, Humanoid actor, Character target, uint seed, float latency,
            MobBridgeTiming timing = null)
        {
            ZNetView view = actor.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || target == null || target.IsDead())
                throw new NotSupportedException("Bridge checkpoint target/view unavailable.");
            ZPackage package = new ZPackage();
            package.Write(Version);
            package.Write(target.GetZDOID());
            package.Write(seed);
            package.Write(MobBridgeFieldCodec.Hash(plan));
            package.Write(Mathf.Max(0.001f, latency));
            // Without timing, first arrival, recording window and horizon all equal latency, and
            // the physics step is Time.fixedDeltaTime.
            float recording = timing == null ? latency : timing.RecordingWindow;
            float first = timing == null ? latency : timing.FirstArrival;
            float horizon = timing == null ? latency : timing.Horizon;
            float physicsStep = timing == null ? Time.fixedDeltaTime : timing.PhysicsStep;
            package.Write(first); package.Write(recording);
            package.Write(horizon); package.Write(physicsStep);
            float gameTime = Time.time;
            Vector3 origin = actor.transform.position;
            Quaternion rotation = actor.transform.rotation;
            Vector3 velocity = actor.GetVelocity();
            package.Write(gameTime); package.Write(origin);
            package.Write(rotation); package.Write(velocity);
            MobBridgeFieldCodec.Write(package, plan, ai, actor, gameTime);
            byte[] payload = package.GetArray();
            if (payload.Length > MaxBytes)
                throw new NotSupportedException("Bridge checkpoint exceeds size limit.");
            return new MobBridgeCheckpoint(target.GetZDOID(), seed,
                MobBridgeFieldCodec.Hash(plan), Mathf.Max(0.001f, latency), gameTime,
                origin, rotation, velocity, payload, first, recording, horizon, physicsStep);
        }

        internal static MobBridgeCheckpoint Decode(ZPackage packet)
        {
            // Packets under 12 bytes or over MaxBytes are refused before anything is read.
            if (packet == null || packet.Size() > MaxBytes || packet.Size() < 12)
                throw new InvalidOperationException("Invalid bridge checkpoint.");
            if (packet.ReadByte() != Version)
                throw new InvalidOperationException("Unsupported bridge checkpoint version.");
            ZDOID target = packet.ReadZDOID(); uint seed = packet.ReadUInt(); uint schema = packet.ReadUInt();
            float latency = packet.ReadSingle();
            float first = packet.ReadSingle(), recording = packet.ReadSingle();
            float horizon = packet.ReadSingle();
            float physicsStep = packet.ReadSingle();
            float sourceTime = packet.ReadSingle();
            Vector3 origin = packet.ReadVector3(); Quaternion rotation = packet.ReadQuaternion();
            Vector3 velocity = packet.ReadVector3();
            if (!MobBridgeTimeline.Finite(latency) || latency <= 0f)
                throw new InvalidOperationException("Invalid bridge latency.");
            // First arrival may not precede latency, and the horizon must lie between about 0.1
            // and 1.5 times the recording window; a 0.5 s window allows roughly 0.05 to 0.75 s.
            if (!MobBridgeTiming.Positive(first) || first < latency ||
                !MobBridgeTiming.Positive(recording) || !MobBridgeTiming.Positive(horizon) ||
                !MobBridgeTiming.Positive(physicsStep) ||
                horizon < recording * 0.099999f || horizon > recording * 1.500001f)
                throw new InvalidOperationException("Invalid bridge recording timing.");
            if (!MobBridgeTimeline.Finite(sourceTime) || sourceTime < 0f)
                throw new InvalidOperationException("Invalid bridge game time.");
            if (!Finite(origin) || !Finite(rotation) || !Finite(velocity))
                throw new InvalidOperationException("Invalid bridge source pose.");
            // At least one byte must follow the header for the field codec.
            if (packet.GetPos() >= packet.Size())
                throw new InvalidOperationException("Truncated bridge checkpoint.");
            // Payload keeps the whole packet, header included, which is why Apply reads past the
            // header again.
            return new MobBridgeCheckpoint(target, seed, schema, latency, sourceTime,
                origin, rotation, velocity, packet.GetArray(), first, recording, horizon, physicsStep);
        }

        /// <summary>
        /// Refuses state recorded for a different field schema or a different target, then decodes
        /// the fields against the captured source time.
        /// </summary>
        internal void Apply(NativeMobPreviewAudit.NativeSteeringPlan plan, MonsterAI ai,
            Humanoid actor, Character target)
        {
            if (MobBridgeFieldCodec.Hash(plan) != Schema)
                throw new InvalidOperationException("Bridge state schema mismatch.");
            if (target == null || target.GetZDOID() != Target)
                throw new InvalidOperationException("Bridge target changed.");
            // Reads and discards the header in the order Capture wrote it: version, target, seed,
            // schema, six floats, origin, rotation and velocity.
            ZPackage package = new ZPackage(Payload);
            package.ReadByte(); package.ReadZDOID(); package.ReadUInt(); package.ReadUInt();
            package.ReadSingle(); package.ReadSingle(); package.ReadSingle(); package.ReadSingle();
            package.ReadSingle(); package.ReadSingle(); package.ReadVector3();
            package.ReadQuaternion(); package.ReadVector3();
            MobBridgeFieldCodec.Read(package, plan, ai, actor, target, SourceTime);
            // The codec must consume every remaining byte; leftover data is treated as a mismatch.
            if (package.GetPos() != package.Size())
                throw new InvalidOperationException("Trailing bridge state.");
        }

        /// <summary>
        /// Also rejects near-zero quaternions: the squared length must exceed 0.0001, so the length
        /// must be above 0.01.
        /// </summary>
        private static bool Finite(Quaternion value)
        {
            float length = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
            return MobBridgeTimeline.Finite(length) && length > 0.0001f;
        }

        private static bool Finite(Vector3 value)
        {
            return MobBridgeTimeline.Finite(value.x) && MobBridgeTimeline.Finite(value.y) &&
                MobBridgeTimeline.Finite(value.z);
        }
    }
}
