/*
 * Serializes one observer message to a ZPackage and parses it back with strict validation. Every
 * message starts with the same header: kind, source, destination, revision, token and sequence. A
 * Descriptor then carries the rig and timing setup, and a SampleBatch carries timed root and bone
 * poses delta-coded against the last sample that had bones. RecordingClosed and ControlDemand
 * carry one End time, and ClientMatched and WatcherGone carry nothing more. Encode and DecodeCore
 * must write and read fields in exactly the same order. Decode rebuilds full bone arrays, while
 * DecodeForRelay runs the same checks without keeping bone data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TooManyLags
{
    internal sealed class MobBridgeObserverPacket
    {
        /// <summary>
        /// These limits are enforced by DecodeCore: bones per rig and per sample, samples per
        /// batch, and total package bytes (65536). Encode also enforces the byte limit.
        /// </summary>
        internal const int MaxBones = 1024;
        internal const int MaxFrames = 128;
        internal const int MaxBytes = 64 * 1024;
        /// <summary>
        /// Message kinds, written as the first byte; DecodeCore rejects any value above
        /// WatcherGone.
        /// </summary>
        internal const byte Descriptor = 0;
        internal const byte SampleBatch = 1;
        internal const byte RecordingClosed = 2;
        internal const byte ControlDemand = 3;
        internal const byte ClientMatched = 4;
        internal const byte WatcherGone = 5;

        internal byte Kind;
        /// <summary>
        /// Source, Destination, Revision and Token together identify an epoch, compared by Same.
        /// DecodeCore requires nonzero and distinct peers, a Revision below 65535 and a nonzero
        /// Token.
        /// </summary>
        internal long Source;
        internal long Destination;
        internal uint Revision;
        internal uint Token;
        internal uint Sequence;
        internal int Prefab;
        internal float Window;
        /// <summary>
        /// Zero or less in RecordingWindow, FirstArrival, PhysicsStep or ExpectedMatch means unset,
        /// and the computed properties below substitute a fallback. Encode writes those results, so
        /// a decoded Descriptor always holds concrete values.
        /// </summary>
        internal float RecordingWindow;
        internal float FirstArrival;
        internal float PhysicsStep;
        internal float ExpectedMatch;
        internal float Startup;
        /// <summary>
        /// -1 makes MobBridgePlacement use the actor's own layer; DecodeCore accepts -1 through 31.
        /// </summary>
        internal int PhysicsLayer = -1;
        internal float Rate;
        internal float AiRate;
        internal Vector3 Origin;
        internal Quaternion Rotation;
        internal Vector3 ModelPosition;
        internal Quaternion ModelRotation;
        internal int Bones;
        /// <summary>
        /// One path per bone: index 0 must be empty and the rest nonempty and distinct. It must
        /// hold Bones entries before a Descriptor is encoded, because the reader takes exactly
        /// Bones strings.
        /// </summary>
        internal string[] Paths;
        /// <summary>
        /// Starts empty so a Descriptor can be encoded without assigning effects; decoding allows
        /// at most MaxBones / 4, which is 256.
        /// </summary>
        internal ZDOID[] Effects = new ZDOID[0];
        internal readonly List<Sample> Samples = new List<Sample>();
        /// <summary>
        /// End time, carried only by RecordingClosed and ControlDemand packets.
        /// </summary>
        internal float End;

        internal float RecordingSeconds =>
            RecordingWindow > 0f ? RecordingWindow : Window;
        /// <summary>
        /// With FirstArrival unset, arrival falls back to Window, which still meets the decoder's
        /// FirstArrival &gt;= Window rule.
        /// </summary>
        internal float ExpectedArrival => FirstArrival > 0f ? FirstArrival : Window;

        internal float NativeStep => PhysicsStep > 0f ? PhysicsStep : 0.02f;
        /// <summary>
        /// The fallback is twice the recording length: a 0.5 s Window with no RecordingWindow gives
        /// 1 s.
        /// </summary>
        internal float MatchArrival =>
            ExpectedMatch > 0f ? ExpectedMatch : RecordingSeconds * 2f;

        /// <summary>
        /// True only when all four epoch fields match; Kind and Sequence are not compared.
        /// </summary>
        internal bool Same(
            long source,
            long destination,
            uint revision,
            uint token)
        {
            return Source == source && Destination == destination &&
                Revision == revision && Token == token;
        }

        internal ZPackage Encode()
        {
            ZPackage p = new ZPackage();
            p.Write(Kind);
            p.Write(Source);
            p.Write(Destination);
            p.Write(Revision);
            p.Write(Token);
            p.Write(Sequence);
            // Descriptor timing is written through the fallback properties, so unset raw fields
            // never go on the wire.
            if (Kind == Descriptor)
            {
                p.Write(Prefab);
                p.Write(Window);
                p.Write(RecordingSeconds);
                p.Write(ExpectedArrival);
                p.Write(NativeStep);
                p.Write(MatchArrival);
                p.Write(Startup);
                p.Write(PhysicsLayer);
                p.Write(Rate);
                p.Write(AiRate);
                p.Write(Origin);
                p.Write(Rotation);
                p.Write(ModelPosition);
                p.Write(ModelRotation);
                p.Write(Bones);
                foreach (string path in Paths) p.Write(path);
                p.Write(Effects.Length);
                foreach (ZDOID effect in Effects) p.Write(effect);
            }
            else if (Kind == SampleBatch)
            {
                // Bone data is delta-coded: each bone gets a mask byte (bit 1 position, bit 2
                // rotation, bit 4 scale), and only flagged values follow. When there is no earlier
                // sample with bones, mask 7 is sent with all three values. For example, a bone
                // that only moved writes mask 1 and one Vector3.
                p.Write(Samples.Count);
                // Reference for the deltas: the last sample that had a nonzero bone count.
                Sample previous = null;
                foreach (Sample sample in Samples)
                {
                    p.Write(sample.Time);
                    p.Write(sample.Position);
                    p.Write(sample.Rotation);
                    p.Write(sample.ModelPosition);
                    p.Write(sample.ModelRotation);
                    p.Write(sample.Attack);
                    // A null Positions array is sent as zero bones; Rotations and Scales are
                    // indexed alongside it and must be at least as long.
                    int count = sample.Positions == null ? 0 : sample.Positions.Length;
                    p.Write(count);
                    for (int i = 0; i < count; i++)
                    {
                        byte mask = 0;
                        if (previous == null || !sample.Positions[i].Equals(previous.Positions[i]))
                            mask |= 1;
                        if (previous == null || !sample.Rotations[i].Equals(previous.Rotations[i]))
                            mask |= 2;
                        if (previous == null || !sample.Scales[i].Equals(previous.Scales[i]))
                            mask |= 4;
                        p.Write(mask);
                        if ((mask & 1) != 0) p.Write(sample.Positions[i]);
                        if ((mask & 2) != 0) p.Write(sample.Rotations[i]);
                        if ((mask & 4) != 0) p.Write(sample.Scales[i]);
                    }
                    // Samples without bones do not replace the reference, matching DecodeCore,
                    // which updates its reference only after reading bones.
                    if (count != 0) previous = sample;
                }
            }
            else if (Kind == RecordingClosed || Kind == ControlDemand)
            {
                p.Write(End);
            }
            // Checked after writing, so an oversized package throws here instead of producing
            // bytes that DecodeCore would reject.
            if (p.Size() > MaxBytes)
                throw new InvalidOperationException(
                    "Observer sample batch exceeds transport budget.");
            return p;
        }

        internal static MobBridgeObserverPacket Decode(ZPackage p)
        {
            return DecodeCore(p, true);
        }

        /// <summary>
        /// Checks a packet without rebuilding poses: bone values are read and validated, but
        /// Sample.Positions, Rotations and Scales stay null.
        /// </summary>
        internal static MobBridgeObserverPacket DecodeForRelay(ZPackage p)
        {
            return DecodeCore(p, false);
        }

        private static MobBridgeObserverPacket DecodeCore(ZPackage p, bool materialize)
        {
            // Size is checked first, so oversized input is rejected before any field is read.
            if (p == null || p.Size() > MaxBytes) throw new ArgumentException(
                "Invalid observer packet size.");
            MobBridgeObserverPacket r = new MobBridgeObserverPacket();
            r.Kind = p.ReadByte();
            r.Source = p.ReadLong();
            r.Destination = p.ReadLong();
            r.Revision = p.ReadUInt();
            r.Token = p.ReadUInt();
            r.Sequence = p.ReadUInt();
            // Header rules shared by every kind.
            if (r.Kind > WatcherGone || r.Source == 0L ||
                r.Destination == 0L || r.Source == r.Destination ||
                r.Revision >= 65535U || r.Token == 0U)
                throw new ArgumentException("Invalid observer epoch.");
            if (r.Kind == Descriptor)
            {
                r.Prefab = p.ReadInt();
                r.Window = p.ReadSingle();
                r.RecordingWindow = p.ReadSingle();
                r.FirstArrival = p.ReadSingle();
                r.PhysicsStep = p.ReadSingle();
                r.ExpectedMatch = p.ReadSingle();
                r.Startup = p.ReadSingle();
                r.PhysicsLayer = p.ReadInt();
                r.Rate = p.ReadSingle();
                r.AiRate = p.ReadSingle();
                r.Origin = p.ReadVector3();
                r.Rotation = p.ReadQuaternion();
                r.ModelPosition = p.ReadVector3();
                r.ModelRotation = p.ReadQuaternion();
                r.Bones = p.ReadInt();
                // Rig size is checked before Paths is allocated, which bounds the array to
                // MaxBones entries.
                if (r.Bones < 1 || r.Bones > MaxBones)
                    throw new ArgumentException("Invalid observer rig size.");
                r.Paths = new string[r.Bones];
                HashSet<string> pathNames = new HashSet<string>();
                for (int i = 0; i < r.Bones; i++)
                {
                    string path = p.ReadString();
                    // The HashSet rejects any repeated path. The empty root must come first, and
                    // no later path may be empty.
                    if (path.Length > 4096 || !pathNames.Add(path) ||
                        (i == 0 && path.Length != 0) || (i > 0 && path.Length == 0))
                        throw new ArgumentException("Invalid observer rig path.");
                    r.Paths[i] = path;
                }
                // The effect count is read here but checked with the other descriptor fields;
                // entries are read only after it passes.
                int effects = p.ReadInt();
                // Timing must be ordered Window <= FirstArrival <= ExpectedMatch, and Startup must
                // lie in 0..5. RecordingWindow * Rate must still pass Positive, so a product that
                // rounds to zero is rejected.
                if (!Positive(r.Window) || !Positive(r.RecordingWindow) ||
                    !Positive(r.FirstArrival) || r.FirstArrival < r.Window ||
                    !Positive(r.PhysicsStep) || !Positive(r.ExpectedMatch) ||
                    r.ExpectedMatch < r.FirstArrival ||
                    !MobBridgeTimeline.Finite(r.Startup) ||
                    r.Startup < 0f || r.Startup > 5f ||
                    r.PhysicsLayer < -1 || r.PhysicsLayer > 31 ||
                    !Positive(r.Rate) ||
                    !Positive(r.RecordingWindow * r.Rate) ||
                    !Positive(r.AiRate) ||
                    !Finite(r.Origin) || !Finite(r.Rotation) || !Finite(r.ModelPosition) ||
                    !Finite(r.ModelRotation) || r.Bones < 1 || r.Bones > MaxBones ||
                    effects < 0 || effects > MaxBones / 4)
                    throw new ArgumentException("Invalid observer descriptor.");
                r.Effects = new ZDOID[effects];
                for (int i = 0; i < effects; i++) r.Effects[i] = p.ReadZDOID();
            }
            else if (r.Kind == SampleBatch)
            {
                // A batch carries 1 to 128 samples.
                int count = p.ReadInt();
                if (count < 1 || count > MaxFrames)
                    throw new ArgumentException("Invalid observer sample count.");
                Sample previous = null;
                int previousCount = 0;
                // Starting below zero lets the first sample have time 0, while each later time
                // must be strictly greater than the one before.
                float previousTime = -1f;
                for (int i = 0; i < count; i++)
                {
                    Sample s = new Sample();
                    s.Time = p.ReadSingle();
                    s.Position = p.ReadVector3();
                    s.Rotation = p.ReadQuaternion();
                    s.ModelPosition = p.ReadVector3();
                    s.ModelRotation = p.ReadQuaternion();
                    s.Attack = p.ReadBool();
                    if (!MobBridgeTimeline.Finite(s.Time) || s.Time < 0f ||
                        s.Time <= previousTime || !Finite(s.Position) ||
                        !Finite(s.Rotation) || !Finite(s.ModelPosition) ||
                        !Finite(s.ModelRotation))
                        throw new ArgumentException("Invalid observer sample.");
                    previousTime = s.Time;
                    int bones = p.ReadInt();
                    // A sample may carry 0 bones, or the same count as the last sample that had
                    // bones. For example, counts 20, 0, 20 pass, but 20, 19 fail.
                    if (bones < 0 || bones > MaxBones || previous != null &&
                        bones != 0 && previousCount != bones)
                        throw new ArgumentException("Invalid observer pose size.");
                    if (bones > 0)
                    {
                        if (materialize)
                        {
                            s.Positions = new Vector3[bones];
                            s.Rotations = new Quaternion[bones];
                            s.Scales = new Vector3[bones];
                        }
                        for (int j = 0; j < bones; j++)
                        {
                            byte mask = p.ReadByte();
                            // Masks above 7 are invalid. Without a reference sample, every bone
                            // must be sent in full with mask 7, so a copied value always has a
                            // source.
                            if (mask > 7 || (previous == null && mask != 7))
                                throw new ArgumentException("Invalid observer pose delta.");
                            if (materialize)
                            {
                                // Unflagged channels copy the reference sample's value, rebuilding
                                // a full pose.
                                s.Positions[j] = (mask & 1) != 0
                                    ? p.ReadVector3()
                                    : previous.Positions[j];
                                s.Rotations[j] = (mask & 2) != 0
                                    ? p.ReadQuaternion()
                                    : previous.Rotations[j];
                                s.Scales[j] = (mask & 4) != 0
                                    ? p.ReadVector3()
                                    : previous.Scales[j];
                                // Checked after merging, so copied and newly read values both pass
                                // the Finite checks.
                                if (!Finite(s.Positions[j]) ||
                                    !Finite(s.Rotations[j]) || !Finite(s.Scales[j]))
                                    throw new ArgumentException(
                                        "Invalid observer bone pose.");
                            }
                            else
                            {
                                // Relay mode still reads each flagged value, which keeps the read
                                // position aligned, and validates it, but stores nothing.
                                if ((mask & 1) != 0 && !Finite(p.ReadVector3()) ||
                                    (mask & 2) != 0 && !Finite(p.ReadQuaternion()) ||
                                    (mask & 4) != 0 && !Finite(p.ReadVector3()))
                                    throw new ArgumentException(
                                        "Invalid observer bone pose.");
                            }
                        }
                        // Becomes the reference in both modes, so relay and full decoding accept
                        // the same input.
                        previous = s;
                        previousCount = bones;
                    }
                    r.Samples.Add(s);
                }
            }
            else if (r.Kind == RecordingClosed || r.Kind == ControlDemand)
            {
                r.End = p.ReadSingle();
                if (!MobBridgeTimeline.Finite(r.End) || r.End < 0f)
                    throw new ArgumentException("Invalid observer endpoint.");
            }
            // Unread bytes mean the layout does not match the kind, so the packet is rejected.
            if (p.GetPos() != p.Size())
                throw new ArgumentException("Trailing observer packet data.");
            return r;
        }

        private static bool Positive(float value)
        {
            return MobBridgeTimeline.Finite(value) && value > 0f;
        }

        private static bool Finite(Vector3 value)
        {
            return MobBridgeTimeline.Finite(value.x) &&
                MobBridgeTimeline.Finite(value.y) && MobBridgeTimeline.Finite(value.z);
        }

        private static bool Finite(Quaternion value)
        {
            // Requires the squared length to pass MobBridgeTimeline.Finite and exceed 1e-6.
            // Normalization is not required, but a near-zero quaternion with components of 0.0001
            // each (squared length 4e-8) fails.
            float magnitude = value.x * value.x + value.y * value.y +
                value.z * value.z + value.w * value.w;
            return MobBridgeTimeline.Finite(magnitude) && magnitude > 0.000001f;
        }

        /// <summary>
        /// One timed frame: root and model transforms plus per-bone arrays, which stay null when
        /// the frame has no bones or was decoded for relay.
        /// </summary>
        internal sealed class Sample
        {
            internal float Time;
            internal Vector3 Position;
            internal Vector3 ModelPosition;
            internal Quaternion Rotation;
            internal Quaternion ModelRotation;
            internal bool Attack;
            internal Vector3[] Positions;
            internal Vector3[] Scales;
            internal Quaternion[] Rotations;
        }
    }
}
