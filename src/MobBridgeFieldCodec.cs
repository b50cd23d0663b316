/*
 * Copies a fixed, sorted set of mob AI and character fields into a ZPackage and applies them back
 * through reflection on the receiving side. Fields builds the field list for one
 * NativeSteeringPlan, caches it and computes an FNV-1a schema hash. Write and Read both walk that
 * same array, so sender and receiver must resolve the same fields in the same order. Target and
 * fire-area references travel only as markers and are rebuilt locally, and timestamp fields travel
 * as ages so they survive different clocks. Weapon state from MobBridgeWeaponState is appended
 * after the fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using NativeMobPreviewAudit;
using UnityEngine;

namespace TooManyLags
{
    internal static class MobBridgeFieldCodec
    {
        /// <summary>
        /// Single-entry cache keyed by plan reference: asking for a different plan rebuilds the
        /// list and overwrites all three cached fields.
        /// </summary>
        private static NativeSteeringPlan cachedPlan;
        private static FieldInfo[] cachedFields;
        private static uint cachedHash;

        internal static FieldInfo[] Fields(NativeSteeringPlan plan)
        {
            // The cached array is reused only for the very same plan instance; a different but
            // equal-looking plan still rebuilds.
            if (object.ReferenceEquals(plan, cachedPlan) && cachedFields != null) { return cachedFields; }
            List<FieldInfo> fs = new List<FieldInfo>();
            fs.AddRange(plan.AiFields);
            fs.AddRange(plan.ControlFields);
            // These Character movement fields are always added, and a missing one throws rather
            // than quietly shrinking the schema.
            string[] needed = { "m_currentVel", "m_currentTurnVel", "m_currentTurnVelChange", "currentRotSpeedFactor", "m_rootMotion" };
            foreach (string name in needed)
            {
                FieldInfo f = AccessTools.Field(typeof(Character), name);
                if (f == null) { throw new NotSupportedException("Missing bridge character state: " + name); }
                // These five are skipped when the plan already listed them, so they are not sent
                // twice.
                if (!fs.Contains(f)) { fs.Add(f); }
            }
            // An ordinal sort by declaring type and then field name makes the order independent of
            // how reflection returned the fields, which keeps Write and Read aligned.
            fs.Sort(delegate(FieldInfo a, FieldInfo b)
            {
                int byType = StringComparer.Ordinal.Compare(a.DeclaringType.FullName, b.DeclaringType.FullName);
                return byType == 0 ? StringComparer.Ordinal.Compare(a.Name, b.Name) : byType;
            });
            foreach (FieldInfo f in fs)
            {
                // Every field is checked up front, so an unsupported type fails while the schema
                // is built instead of part-way through a packet.
                if (!Supported(f.FieldType))
                {
                    throw new NotSupportedException("Unsupported bridge state: " + f.DeclaringType.Name + "." + f.Name + " (" + f.FieldType.FullName + ")");
                }
            }
            // 32-bit FNV-1a over entries of the form
            // DeclaringType.FullName.Name:FieldType.FullName; gives a fingerprint that changes
            // when any field, name, type or position differs.
            uint h = 2166136261;
            foreach (FieldInfo f in fs)
            {
                Mix(ref h, f.DeclaringType.FullName);
                Mix(ref h, ".");
                Mix(ref h, f.Name);
                Mix(ref h, ":");
                Mix(ref h, f.FieldType.FullName);
                Mix(ref h, ";");
            }
            cachedPlan = plan;
            cachedFields = fs.ToArray();
            cachedHash = h;
            return cachedFields;
        }

        internal static uint Hash(NativeSteeringPlan plan)
        {
            // Called only so the cache belongs to this plan before the hash is read.
            Fields(plan);
            return cachedHash;
        }

        internal static void Write(ZPackage packet, NativeSteeringPlan plan, MonsterAI ai, Humanoid actor, float sourceTime)
        {
            FieldInfo[] fs = Fields(plan);
            // The field count leads the payload; Read compares it with its own list length as a
            // cheap schema check.
            packet.Write((short)fs.Length);
            foreach (FieldInfo f in fs)
            {
                object owner = Owner(f, ai, actor);
                object value = f.GetValue(owner);
                // The target creature is never sent: an empty ZDOID marks the slot and the reader
                // puts its own destination target there.
                if (f.Name == "m_targetCreature") { packet.Write(default(ZDOID)); continue; }
                // Static target and fire area references are reduced to a presence flag.
                if (f.Name == "m_targetStatic") { packet.Write(value != null); continue; }
                if (f.Name == "m_nearFireArea") { packet.Write(value != null); continue; }
                WriteField(packet, f, value, sourceTime);
            }
            // Weapon state follows the last field and must be read in the same position.
            MobBridgeWeaponState.Write(packet, actor, sourceTime);
        }

        internal static void Read(ZPackage packet, NativeSteeringPlan plan, MonsterAI ai, Humanoid actor, Character destinationTarget, float sourceTime)
        {
            FieldInfo[] fs = Fields(plan);
            short count = packet.ReadShort();
            // A different count means the two sides built different schemas; throwing stops every
            // later read from being misaligned.
            if (count != fs.Length) { throw new InvalidOperationException("Bridge state schema count changed."); }
            foreach (FieldInfo f in fs)
            {
                object owner = Owner(f, ai, actor);
                if (f.Name == "m_targetCreature")
                {
                    ZDOID id = packet.ReadZDOID();
                    // Write always sends an empty id here, so any other value means the stream
                    // does not match this schema.
                    if (!id.IsNone()) { throw new InvalidOperationException("Bridge target header mismatch."); }
                    f.SetValue(owner, destinationTarget);
                    continue;
                }
                if (f.Name == "m_targetStatic")
                {
                    // A present static target cannot be rebuilt, so only the empty case is
                    // accepted.
                    if (packet.ReadBool()) { throw new NotSupportedException("Static-target bridge state is unsupported."); }
                    f.SetValue(owner, null); continue;
                }
                if (f.Name == "m_nearFireArea")
                {
                    bool exists = packet.ReadBool();
                    // The fire area is looked up again locally, within radius 3 of the actor's
                    // current position, so it can be null even when the sender had one.
                    f.SetValue(owner, exists ? EffectArea.IsPointInsideArea(actor.transform.position, EffectArea.Type.Fire, 3f) : null); continue;
                }
                f.SetValue(owner, ReadField(packet, f, sourceTime));
            }
            MobBridgeWeaponState.Read(packet, actor, Time.time);
        }

        private static void WriteField(ZPackage packet, FieldInfo field, object value, float sourceTime)
        {
            // Timestamp fields are sent as ages relative to sourceTime. Example: stamp 100 with
            // sourceTime 103 sends age 3, and a receiver at Time.time 50 restores 47.
            if (!AbsoluteClock(field.Name)) { WriteValue(packet, value, field.FieldType); return; }
            float stamp = (float)value;
            // Zero, negative or non-finite stamps count as unset and are sent unchanged with
            // exists false.
            bool exists = stamp > 0f && Finite(stamp);
            packet.Write(exists);
            packet.Write(exists ? sourceTime - stamp : stamp);
        }

        private static object ReadField(ZPackage packet, FieldInfo field, float sourceTime)
        {
            if (!AbsoluteClock(field.Name)) { return ReadValue(packet, field.FieldType); }
            bool exists = packet.ReadBool();
            float age = packet.ReadSingle();
            // Raw unset values are checked too, so a stamp that was NaN or infinite fails here.
            if (!Finite(age)) { throw new InvalidOperationException("Invalid bridge clock state."); }
            return exists ? Time.time - age : age;
        }

        private static bool AbsoluteClock(string name)
        {
            // Fields holding Time.time-based stamps, matched by name only, whatever their
            // declaring type.
            return name == "m_lastDespawnInDayCheck" || name == "m_lastEventCreatureCheck" || name == "m_lastMoveToWaterUpdate" || name == "m_patrolPointUpdateTime" || name == "m_fleeTargetUpdateTime" || name == "m_nearFireTime" || name == "aroundPointUpdateTime" || name == "m_lastFindPathTime" || name == "m_lastFlee";
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static object Owner(FieldInfo field, MonsterAI ai, Humanoid actor)
        {
            // Fields declared on MonsterAI or BaseAI are read from the AI; all others, including
            // the added Character fields, are read from the actor.
            return field.DeclaringType == typeof(MonsterAI) || field.DeclaringType == typeof(BaseAI) ? (object)ai : actor;
        }

        private static bool Supported(Type type)
        {
            // Character, StaticTarget and EffectArea pass this check, but WriteValue has no case
            // for them, so only the three specially named fields of those types can be sent.
            return type == typeof(bool) || type == typeof(float) || type == typeof(Vector3) || type == typeof(Quaternion) || type == typeof(string) || type == typeof(List<Vector3>) || type == typeof(Character) || type == typeof(StaticTarget) || type == typeof(EffectArea);
        }

        private static void WriteValue(ZPackage packet, object value, Type type)
        {
            if (type == typeof(bool)) { packet.Write((bool)value); return; }
            if (type == typeof(float)) { packet.Write((float)value); return; }
            if (type == typeof(Vector3)) { packet.Write((Vector3)value); return; }
            // A Quaternion is sent as x, y, z, w floats, the same order ReadValue passes to the
            // constructor.
            if (type == typeof(Quaternion)) { Quaternion x = (Quaternion)value; packet.Write(x.x); packet.Write(x.y); packet.Write(x.z); packet.Write(x.w); return; }
            // A null string is sent as empty and therefore reads back as empty, not null.
            if (type == typeof(string)) { packet.Write((string)value ?? ""); return; }
            if (type == typeof(List<Vector3>))
            {
                List<Vector3> pts = (List<Vector3>)value ?? new List<Vector3>();
                // Paths are capped at 256 points on both sides, and a null list is sent as empty.
                if (pts.Count > 256) { throw new NotSupportedException("Bridge path exceeds 256 points."); }
                packet.Write((short)pts.Count);
                foreach (Vector3 p in pts) { packet.Write(p); }
                return;
            }
            throw new NotSupportedException("Unsupported bridge value: " + type.FullName);
        }

        private static object ReadValue(ZPackage packet, Type type)
        {
            if (type == typeof(bool)) { return packet.ReadBool(); }
            if (type == typeof(float)) { return packet.ReadSingle(); }
            if (type == typeof(Vector3)) { return packet.ReadVector3(); }
            if (type == typeof(Quaternion)) { return new Quaternion(packet.ReadSingle(), packet.ReadSingle(), packet.ReadSingle(), packet.ReadSingle()); }
            if (type == typeof(string)) { return packet.ReadString(); }
            if (type == typeof(List<Vector3>))
            {
                short count = packet.ReadShort();
                if (count < 0 || count > 256) { throw new InvalidOperationException("Invalid bridge path length."); }
                List<Vector3> values = new List<Vector3>(count);
                for (int i = 0; i < count; i++) { values.Add(packet.ReadVector3()); }
                return values;
            }
            throw new NotSupportedException("Unsupported bridge value: " + type.FullName);
        }

        private static void Mix(ref uint hash, string value)
        {
            // Null adds nothing to the hash.
            if (value == null) { return; }
            for (int i = 0; i < value.Length; i++)
            {
                hash ^= value[i];
                hash *= 16777619u;
            }
        }
    }
}
