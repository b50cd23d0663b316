/*
 * Moves the live status effects of a non-player character from one network owner to another and
 * keeps their spawned side objects consistent. Capture serializes each effect as a template name
 * hash, a schema fingerprint, its plain-value fields and the network ids of its start-effect
 * objects, harpoon attacker and line, and demister ball. Decode rebuilds clones from the object
 * database, and Restore installs them into the new owner's status manager. Ids that are not
 * spawned yet are parked as deferred bindings, which spawn and destroy hooks retry. Relinquish
 * hands owned objects to the destination, and Shadow swaps decoded effects into a manager
 * temporarily. Public entry points call Initialize and Context first, and all per-world state is
 * dropped when the ZDOMan instance changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TooManyLags
{
    /// <summary>
    /// Every member is static, so all callers share one set of caches, accessors and per-world
    /// tracking tables; no member takes a lock.
    /// </summary>
    internal static class MobStatusState
    {
        /// <summary>
        /// Written as the first payload byte by Capture; Decode rejects any payload whose first
        /// byte differs.
        /// </summary>
        private const int Version = 1;
        /// <summary>
        /// 16 KiB cap. Capture checks it after each effect is written, and Decode rejects a larger
        /// payload before reading any of it.
        /// </summary>
        private const int Budget = 16 * 1024;
        /// <summary>
        /// Must fit the single count byte written by Capture; both Capture and Decode reject more
        /// than 64 effects.
        /// </summary>
        private const int MaxEffects = 64;
        /// <summary>
        /// Checked separately against the value list and the reference list of each schema; the
        /// ushort value indexes written to the wire stay well inside this bound.
        /// </summary>
        private const int MaxFields = 256;
        /// <summary>
        /// Limit on start-effect instance slots per effect. On the wire the count byte holds length
        /// plus one, so the largest accepted count byte is 33.
        /// </summary>
        private const int MaxReferences = 32;
        /// <summary>
        /// One shared ceiling for three tables: total deferred bindings after a Restore, cleanup
        /// tombstones, and the queue of recent destructions.
        /// </summary>
        private const int ReferenceLimit = 2048;
        /// <summary>
        /// Schemas by exact runtime type, built once and reused. Describe refuses to add a 129th
        /// type.
        /// </summary>
        private static readonly Dictionary<Type, Schema> schemas = new();
        /// <summary>
        /// Pending reference bindings for restored effects whose objects had not spawned yet. Keys
        /// compare by object identity through EffectIdentity, so any equality override on the
        /// effect type does not affect lookups.
        /// </summary>
        private static readonly Dictionary<StatusEffect, Binding> deferred = new(new EffectIdentity());
        /// <summary>
        /// Network ids of effect objects that must be destroyed as soon as they appear locally,
        /// with the prefab seen for each so a reused id is not destroyed by mistake.
        /// </summary>
        private static readonly Dictionary<ZDOID, Tombstone> cleanup = new();
        /// <summary>
        /// Ids destroyed recently, mapped to the realtime at which they expire; it always holds the
        /// same ids as the deaths queue.
        /// </summary>
        private static readonly Dictionary<ZDOID, double> destroyed = new();
        /// <summary>
        /// Same entries as destroyed, in insertion order. Every expiry is insertion time plus ten
        /// seconds, so the front always expires first and PruneDeaths only pops from the front.
        /// </summary>
        private static readonly Queue<Death> deaths = new();
        /// <summary>
        /// Reusable key list that lets the refresh methods remove entries from deferred while
        /// walking a copy of its keys.
        /// </summary>
        private static readonly List<StatusEffect> scratch = new();
        /// <summary>
        /// Cached, name-sorted instance fields of each struct type that Write and Read walk field
        /// by field.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> structs = new();
        /// <summary>
        /// Compiled accessors for private fields of the status manager: the active name-hash set,
        /// the pending removal list, and the current and previous attribute masks. Initialize
        /// assigns them.
        /// </summary>
        private static Func<SEMan, HashSet<int>> hashes;
        private static Func<SEMan, List<StatusEffect>> removals;
        private static Func<SEMan, int> attributesRead;
        private static Func<SEMan, int> previousAttributesRead;
        private static Action<SEMan, int> attributes;
        private static Action<SEMan, int> previousAttributes;
        /// <summary>
        /// Object-typed accessors for the reference fields that Adapted exempts from the template
        /// check; they are carried as network ids instead of object references.
        /// </summary>
        private static Field startFx;
        private static Field harpoonAttacker;
        private static Field harpoonLine;
        private static Field demisterBall;
        private static Field finderBeacon;
        /// <summary>
        /// Calls StatusEffect.UpdateStatusEffect non-virtually, so an override in a derived effect
        /// type is bypassed.
        /// </summary>
        private static Action<StatusEffect, float> baseTick;
        private static Func<StatusEffect, float> statusTimeRead;
        private static Action<StatusEffect, float> statusTimeWrite;
        private static Func<SE_Harpooned, bool> harpoonBroken;
        /// <summary>
        /// Non-null only after every patch succeeded; Initialize uses it as its done flag.
        /// </summary>
        private static Harmony hooks;
        /// <summary>
        /// The ZDOMan instance that deferred, cleanup and destroyed belong to; Context compares it
        /// on each entry.
        /// </summary>
        private static ZDOMan world;
        /// <summary>
        /// Reentrancy guard shared by RefreshReferences and RefreshDestroyed. Resolve can claim
        /// ownership or trigger spawns that re-enter the hooks.
        /// </summary>
        private static bool refreshing;
        /// <summary>
        /// Limits the full-queue warning in Destroyed to once per world.
        /// </summary>
        private static bool deathCapacityReported;

        /// <summary>
        /// Runs once. Every private field is resolved through Required, which throws
        /// NotSupportedException if its name or type no longer matches, before any patch is
        /// applied. If a patch throws, the patches this instance applied are removed and the
        /// exception is rethrown. hooks then stays null, so the next call repeats the whole setup.
        /// </summary>
        internal static void Initialize()
        {
            if (hooks != null)
            {
                return;
            }

            hashes = FieldReader.Create<SEMan, HashSet<int>>(Required(typeof(SEMan), "m_statusEffectsHashSet", typeof(HashSet<int>)));
            removals = FieldReader.Create<SEMan, List<StatusEffect>>(Required(typeof(SEMan), "m_removeStatusEffects", typeof(List<StatusEffect>)));
            attributesRead = FieldReader.Create<SEMan, int>(Required(typeof(SEMan), "m_statusEffectAttributes", typeof(int)));
            previousAttributesRead = FieldReader.Create<SEMan, int>(Required(typeof(SEMan), "m_statusEffectAttributesOld", typeof(int)));
            attributes = Setter<SEMan, int>(Required(typeof(SEMan), "m_statusEffectAttributes", typeof(int)));
            previousAttributes = Setter<SEMan, int>(Required(typeof(SEMan), "m_statusEffectAttributesOld", typeof(int)));
            startFx = Access(Required(typeof(StatusEffect), "m_startEffectInstances", typeof(GameObject[])));
            harpoonAttacker = Access(Required(typeof(SE_Harpooned), "m_attacker", typeof(Character)));
            harpoonLine = Access(Required(typeof(SE_Harpooned), "m_line", typeof(LineConnect)));
            harpoonBroken = FieldReader.Create<SE_Harpooned, bool>(Required(typeof(SE_Harpooned), "m_broken", typeof(bool)));
            demisterBall = Access(Required(typeof(SE_Demister), "m_ballInstance", typeof(GameObject)));
            // Unlike the other fields, the beacon type is not checked here; Access still throws if
            // the field is missing.
            finderBeacon = Access(AccessTools.Field(typeof(SE_Finder), "m_beacon"));
            FieldInfo statusTime = Required(typeof(StatusEffect), "m_time", typeof(float));
            statusTimeRead = FieldReader.Create<StatusEffect, float>(statusTime);
            statusTimeWrite = Setter<StatusEffect, float>(statusTime);
            // A DynamicMethod with a plain call opcode, not callvirt, is the only way to invoke
            // the base UpdateStatusEffect on an SE_Demister without reaching its override.
            // BeforeDemister relies on that. The trailing true skips visibility checks.
            MethodInfo native = AccessTools.Method(typeof(StatusEffect), "UpdateStatusEffect");
            DynamicMethod tick = new("TooManyLagsStatusBaseTick", typeof(void), new[] { typeof(StatusEffect), typeof(float) }, typeof(MobStatusState).Module, true);
            ILGenerator emitter = tick.GetILGenerator();
            emitter.Emit(OpCodes.Ldarg_0);
            emitter.Emit(OpCodes.Ldarg_1);
            emitter.Emit(OpCodes.Call, native);
            emitter.Emit(OpCodes.Ret);
            baseTick = (Action<StatusEffect, float>)tick.CreateDelegate(typeof(Action<StatusEffect, float>));

            Harmony created = new("sample.toomanylags.fgnaddon.mobstatusstate");
            try
            {
                // Both teardown paths, the generic start-effect removal and the demister-specific
                // one, route to Removing. An effect with a pending binding then queues its
                // unspawned objects for cleanup.
                created.Patch(
                    AccessTools.Method(typeof(StatusEffect), "RemoveStartEffects"),
                    prefix: Hook(nameof(Removing)));
                created.Patch(
                    AccessTools.Method(typeof(SE_Demister), "RemoveEffects"),
                    prefix: Hook(nameof(Removing)));
                created.Patch(
                    AccessTools.Method(typeof(SE_Demister), "UpdateStatusEffect"),
                    prefix: Hook(nameof(BeforeDemister)));
                created.Patch(
                    AccessTools.Method(typeof(SE_Harpooned), "IsDone"),
                    prefix: Hook(nameof(BeforeHarpoonDone)));
                // Spawn and destroy postfixes drive deferred resolution. The explicit parameter
                // arrays pick the overloads whose arguments Added and Destroyed read positionally
                // as __0 and __1.
                created.Patch(
                    AccessTools.Method(typeof(ZNetScene), "AddInstance", new[] { typeof(ZDO), typeof(ZNetView) }),
                    postfix: Hook(nameof(Added)));
                created.Patch(
                    AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO", new[] { typeof(ZDOID) }),
                    postfix: Hook(nameof(Destroyed)));
                // Assigned only after every patch succeeded, so a partly applied setup is never
                // mistaken for a finished one.
                hooks = created;
            }
            catch
            {
                created.UnpatchSelf();
                throw;
            }
        }

        /// <summary>
        /// The name must be a static method of this class with parameters Harmony can bind:
        /// __instance, __result and positional __0/__1 names.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(MobStatusState), name);
        }

        /// <summary>
        /// Removes the patches and clears per-world state. Cached schemas, struct field lists and
        /// compiled accessors are kept, so a later Initialize only rebuilds the accessors and
        /// re-patches.
        /// </summary>
        internal static void Stop()
        {
            hooks?.UnpatchSelf();
            hooks = null;
            Reset();
        }

        /// <summary>
        /// Clears all runtime tracking but not the type caches; the next Context call adopts
        /// whatever world is current.
        /// </summary>
        internal static void Reset()
        {
            deferred.Clear();
            cleanup.Clear();
            destroyed.Clear();
            deaths.Clear();
            scratch.Clear();
            world = null;
            refreshing = false;
            deathCapacityReported = false;
        }

        /// <summary>
        /// A different ZDOMan instance means a new or closed world. Bindings, tombstones and
        /// destruction records from the old world would point at meaningless ids, so they are
        /// dropped before anything else runs.
        /// </summary>
        private static void Context()
        {
            if (!ReferenceEquals(world, ZDOMan.instance))
            {
                deferred.Clear();
                cleanup.Clear();
                destroyed.Clear();
                deaths.Clear();
                deathCapacityReported = false;
                world = ZDOMan.instance;
            }
        }

        /// <summary>
        /// Returns the field only when it exists with exactly the expected type. A derived or
        /// convertible type is rejected too, because the compiled accessors assume the exact
        /// layout.
        /// </summary>
        private static FieldInfo Required(Type type, string name, Type expected)
        {
            FieldInfo result = AccessTools.Field(type, name);
            if (result == null || result.FieldType != expected)
            {
                throw new NotSupportedException("Native status field changed: " + type.Name + "." + name);
            }

            return result;
        }

        /// <summary>
        /// Emits a two-argument stfld stub, so private fields can be written without reflection on
        /// each call. T must be the field's declaring class or derive from it.
        /// </summary>
        private static Action<T, V> Setter<T, V>(FieldInfo field)
        {
            DynamicMethod method = new("TooManyLagsStatusSet_" + field.Name, typeof(void), new[] { typeof(T), typeof(V) }, typeof(MobStatusState).Module, true);
            ILGenerator emitter = method.GetILGenerator();
            emitter.Emit(OpCodes.Ldarg_0);
            emitter.Emit(OpCodes.Ldarg_1);
            emitter.Emit(OpCodes.Stfld, field);
            emitter.Emit(OpCodes.Ret);
            return (Action<T, V>)method.CreateDelegate(typeof(Action<T, V>));
        }

        /// <summary>
        /// Builds a boxed getter and setter pair that work on plain objects. Castclass makes a
        /// wrong target type throw InvalidCastException, and value-typed fields are boxed on get
        /// and unboxed on set, so Decode can assign values of any field type through one signature.
        /// </summary>
        private static Field Access(FieldInfo field)
        {
            if (field == null)
            {
                throw new NotSupportedException("Native status reference field absent.");
            }

            DynamicMethod get = new("TooManyLagsStatusGet_" + field.Name, typeof(object), new[] { typeof(object) }, typeof(MobStatusState).Module, true);
            ILGenerator emitter = get.GetILGenerator();
            emitter.Emit(OpCodes.Ldarg_0);
            emitter.Emit(OpCodes.Castclass, field.DeclaringType);
            emitter.Emit(OpCodes.Ldfld, field);
            if (field.FieldType.IsValueType)
            {
                emitter.Emit(OpCodes.Box, field.FieldType);
            }

            emitter.Emit(OpCodes.Ret);

            DynamicMethod set = new("TooManyLagsStatusWrite_" + field.Name, typeof(void), new[] { typeof(object), typeof(object) }, typeof(MobStatusState).Module, true);
            emitter = set.GetILGenerator();
            emitter.Emit(OpCodes.Ldarg_0);
            emitter.Emit(OpCodes.Castclass, field.DeclaringType);
            emitter.Emit(OpCodes.Ldarg_1);
            emitter.Emit(field.FieldType.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass, field.FieldType);
            emitter.Emit(OpCodes.Stfld, field);
            emitter.Emit(OpCodes.Ret);
            return new Field
            {
                Info = field,
                Get = (Func<object, object>)get.CreateDelegate(typeof(Func<object, object>)),
                Set = (Action<object, object>)set.CreateDelegate(typeof(Action<object, object>))
            };
        }

        /// <summary>
        /// True when Write and Read can round-trip the type: enums, primitives other than IntPtr
        /// and UIntPtr, string, decimal, and structs whose fields all qualify, nested at most four
        /// levels. A struct of three floats qualifies; a struct holding a class reference does not,
        /// so its field becomes a reference.
        /// </summary>
        private static bool ValueType(Type type, int depth)
        {
            if (type.IsEnum || type.IsPrimitive || type == typeof(string) || type == typeof(decimal))
            {
                return type != typeof(IntPtr) && type != typeof(UIntPtr);
            }

            // A class type, or a struct reached at depth 4, ends the recursion as not
            // serializable.
            if (!type.IsValueType || depth >= 4)
            {
                return false;
            }

            foreach (FieldInfo item in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!ValueType(item.FieldType, depth + 1))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Full field identity: declaring type, name and field type. Describe sorts and hashes by
        /// it, and Capture uses it in error messages.
        /// </summary>
        private static string Key(FieldInfo field)
        {
            return field.DeclaringType.FullName + "/" + field.Name + ":" + field.FieldType.FullName;
        }

        /// <summary>
        /// Collects the instance fields of the type and of every base class that is still a
        /// StatusEffect, including private ones. They are sorted ordinally by Key, so each field's
        /// position in Values is its wire index. A hash over the type name and every field key
        /// becomes the fingerprint that Decode compares across peers.
        /// </summary>
        private static Schema Describe(Type type)
        {
            if (schemas.TryGetValue(type, out Schema schema))
            {
                return schema;
            }

            // The cap is checked before any work is done. A type that fails the MaxFields check is
            // never cached, so each later call rebuilds it and throws again.
            if (schemas.Count >= 128)
            {
                throw new NotSupportedException("Status type schema limit reached.");
            }

            schema = new Schema { Type = type };
            List<FieldInfo> fields = new();
            // DeclaredOnly on each level, walking up the base types, gathers private fields of
            // base classes that a single flattened query would miss.
            for (Type current = type; current != null && typeof(StatusEffect).IsAssignableFrom(current); current = current.BaseType)
            {
                fields.AddRange(current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }

            // Ordinal comparison keeps the order independent of culture and of the order
            // reflection returns fields in, so both peers give each field the same index.
            fields.Sort((a, b) => string.CompareOrdinal(Key(a), Key(b)));
            // Thirty-two-bit FNV-1a: each UTF-16 char is xored into the hash, which is then
            // multiplied by the prime, wrapping through unchecked. The type name is hashed first
            // and each field key after it, in sorted order.
            uint hash = 2166136261;
            foreach (char item in type.FullName)
            {
                hash = unchecked((hash ^ item) * 16777619);
            }

            foreach (FieldInfo field in fields)
            {
                if (field.IsStatic)
                {
                    continue;
                }

                foreach (char item in Key(field))
                {
                    hash = unchecked((hash ^ item) * 16777619);
                }

                // Plain data is serialized. Everything else goes to References, which Capture
                // requires to be either adapted or identical to the template's value.
                if (ValueType(field.FieldType, 0))
                {
                    schema.Values.Add(Access(field));
                }
                else
                {
                    schema.References.Add(Access(field));
                }
            }

            if (schema.Values.Count > MaxFields || schema.References.Count > MaxFields)
            {
                throw new NotSupportedException("Status field schema exceeds bounded capacity.");
            }

            schema.Fingerprint = hash;
            schemas[type] = schema;
            return schema;
        }

        /// <summary>
        /// Fetches the database prototype for the effect's name hash. The exact runtime type must
        /// match, because Capture compares reference fields through the prototype and Decode clones
        /// it to rebuild the effect.
        /// </summary>
        private static StatusEffect Template(StatusEffect effect)
        {
            if (!ObjectDB.instance)
            {
                throw new InvalidOperationException("Status template database is not ready.");
            }

            StatusEffect template = ObjectDB.instance.GetStatusEffect(effect.NameHash());
            if (!template || template.GetType() != effect.GetType())
            {
                throw new NotSupportedException("Status template/type unavailable: " + effect.GetType().FullName);
            }

            return template;
        }

        /// <summary>
        /// The reference fields that hold per-instance runtime objects and are carried by network
        /// id or rebuilt: start-effect instances, the owning character, harpoon attacker and line,
        /// demister ball and finder beacon. The character field is matched by name and declaring
        /// type because no accessor is built for it.
        /// </summary>
        private static bool Adapted(Field field)
        {
            return field.Info == startFx.Info ||
                field.Info.Name == "m_character" && field.Info.DeclaringType == typeof(StatusEffect) ||
                field.Info == harpoonAttacker.Info ||
                field.Info == harpoonLine.Info ||
                field.Info == demisterBall.Info ||
                field.Info == finderBeacon.Info;
        }

        /// <summary>
        /// Missing or destroyed Unity objects map to ZDOID.None. A component is resolved through
        /// its parents to a ZNetView, a GameObject only through itself. A live object without a
        /// valid view throws, because the receiving peer could not find it by id.
        /// </summary>
        private static ZDOID NetworkId(UnityEngine.Object value)
        {
            if (!value)
            {
                return ZDOID.None;
            }

            Component component = value as Component;
            GameObject objectValue = value as GameObject;
            ZNetView view = component ? component.GetComponentInParent<ZNetView>() : objectValue ? objectValue.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid())
            {
                throw new NotSupportedException("Runtime status reference has no network root: " + value.GetType().Name);
            }

            return view.GetZDO().m_uid;
        }

        /// <summary>
        /// Returns the snapshot of this effect's deferred binding, so ids of objects that never
        /// spawned can still be written out. The binding counts while Current holds. With a nonzero
        /// destination it also counts right after the hand-off: the owner is that destination and
        /// OwnerRevision is exactly one above the value recorded by Restore, for example 7 at
        /// Restore and 8 now.
        /// </summary>
        private static Snapshot Stored(StatusEffect effect, long committedDestination)
        {
            // The Count test skips the hash lookup in the common case where nothing is deferred.
            if (deferred.Count == 0 || !deferred.TryGetValue(effect, out Binding binding))
            {
                return null;
            }

            if (Current(binding))
            {
                return binding.State;
            }

            if (committedDestination != 0 && binding.Actor && ReferenceEquals(binding.Actor.GetSEMan(), binding.Manager) &&
                binding.Data.IsValid() && binding.Data.GetOwner() == committedDestination &&
                binding.Data.OwnerRevision == binding.Revision + 1u && Contains(binding.Manager, effect))
            {
                return binding.State;
            }

            return null;
        }

        /// <summary>
        /// A live object reports its own id. A null or destroyed one falls back to the id still
        /// pending in the snapshot, so a re-capture keeps references that have not spawned yet.
        /// </summary>
        private static ZDOID ExistingId(UnityEngine.Object value, ZDOID pending)
        {
            return value ? NetworkId(value) : pending;
        }

        /// <summary>
        /// Maps the start-effect array to ids slot by slot. A null array yields the pending Fx
        /// array, which may itself be null. With live [objA, null] and pending Fx [idX, idY], the
        /// result is [id of objA, idY].
        /// </summary>
        private static ZDOID[] EffectIds(StatusEffect effect, Snapshot pending)
        {
            GameObject[] value = (GameObject[])startFx.Get(effect);
            if (value == null)
            {
                return pending?.Fx;
            }

            if (value.Length > MaxReferences)
            {
                throw new NotSupportedException("Status FX reference count exceeded.");
            }

            ZDOID[] result = new ZDOID[value.Length];
            for (int index = 0; index < result.Length; index++)
            {
                result[index] = ExistingId(value[index], pending != null && pending.Fx != null && index < pending.Fx.Length ? pending.Fx[index] : ZDOID.None);
            }

            return result;
        }

        /// <summary>
        /// Payload layout: version byte, effect count byte, then for each effect its int name hash,
        /// uint fingerprint, ushort value count, an (ushort index, value) pair per value field, the
        /// FX id list, and the attacker, line and ball ids. No effects yields null rather than a
        /// header-only payload. Players, more than 64 effects, missing templates, non-adapted
        /// references that differ from the template, non-finite numbers and oversized output all
        /// throw.
        /// </summary>
        internal static byte[] Capture(Character actor)
        {
            Initialize();
            Context();
            if (!actor || actor is Player || actor.GetSEMan() == null)
            {
                throw new InvalidOperationException("Mob status manager unavailable.");
            }

            List<StatusEffect> effects = actor.GetSEMan().GetStatusEffects();
            if (effects.Count == 0)
            {
                return null;
            }

            if (effects.Count > MaxEffects)
            {
                throw new NotSupportedException("Active status count exceeds checkpoint capacity.");
            }

            using MemoryStream stream = new();
            using BinaryWriter writer = new(stream);
            writer.Write((byte)Version);
            writer.Write((byte)effects.Count);
            foreach (StatusEffect effect in effects)
            {
                if (!effect)
                {
                    throw new InvalidOperationException("Null active status effect.");
                }

                Schema schema = Describe(effect.GetType());
                StatusEffect template = Template(effect);
                foreach (Field field in schema.References)
                {
                    // A non-adapted reference that differs from the prototype's would be lost,
                    // because Decode starts from a clone of the prototype. Capture refuses rather
                    // than send a lossy checkpoint.
                    if (!Adapted(field) && !ReferenceEquals(field.Get(effect), field.Get(template)))
                    {
                        throw new NotSupportedException("Unsupported mutable status reference: " + Key(field.Info));
                    }
                }

                writer.Write(effect.NameHash());
                writer.Write(schema.Fingerprint);
                // Every value field is written with consecutive indexes 0..n-1, although Decode
                // also accepts sparse indexes that rise strictly.
                writer.Write((ushort)schema.Values.Count);
                for (int index = 0; index < schema.Values.Count; index++)
                {
                    Field field = schema.Values[index];
                    writer.Write((ushort)index);
                    Write(writer, field.Info.FieldType, field.Get(effect));
                }

                // Destination 0 means only a binding that is still Current supplies pending ids
                // here.
                Snapshot pending = Stored(effect, 0);
                WriteIds(writer, EffectIds(effect, pending));
                // Effects of other types always write ZDOID.None in these slots; Decode rejects a
                // non-None id on a type that cannot use it.
                WriteId(writer, effect is SE_Harpooned ? ExistingId((Character)harpoonAttacker.Get(effect), pending == null ? ZDOID.None : pending.Attacker) : ZDOID.None);
                WriteId(writer, effect is SE_Harpooned ? ExistingId((LineConnect)harpoonLine.Get(effect), pending == null ? ZDOID.None : pending.Line) : ZDOID.None);
                WriteId(writer, effect is SE_Demister ? ExistingId((GameObject)demisterBall.Get(effect), pending == null ? ZDOID.None : pending.Ball) : ZDOID.None);
                // Checked after each effect including the header bytes, so capture stops at the
                // first effect that pushes the stream past 16 KiB.
                if (stream.Length > Budget)
                {
                    throw new NotSupportedException("Status checkpoint exceeds 16 KiB.");
                }
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Decodes the payload into fresh clones bound to the actor without touching its status
        /// manager. The non-None FX ids of all effects are gathered into VisualFxIds. An unusable
        /// actor, a null payload or zero decoded effects yields null, while malformed data still
        /// throws from Decode.
        /// </summary>
        internal static Shadow CreateShadow(Character actor, byte[] payload)
        {
            Initialize();
            Context();
            if (!actor || actor is Player || actor.GetSEMan() == null)
            {
                return null;
            }

            List<Snapshot> stored = Decode(payload);
            if (stored.Count == 0)
            {
                return null;
            }

            List<StatusEffect> effects = new(stored.Count);
            foreach (Snapshot snapshot in stored)
            {
                effects.Add(snapshot.Effect);
            }

            Shadow shadow = new(actor, effects);
            List<ZDOID> ids = new();
            foreach (Snapshot snapshot in stored)
            {
                if (snapshot.Fx != null)
                {
                    foreach (ZDOID id in snapshot.Fx)
                    {
                        if (!id.IsNone())
                        {
                            ids.Add(id);
                        }
                    }
                }
            }

            shadow.VisualFxIds = ids.ToArray();
            return shadow;
        }

        /// <summary>
        /// Mirror of Read. Enums go out as their underlying integer, char as UInt16, float and
        /// double only when finite, and strings as a presence flag plus BinaryWriter's
        /// length-prefixed form, capped at 1024 chars. Structs recurse through StructFields in name
        /// order.
        /// </summary>
        private static void Write(BinaryWriter writer, Type type, object value)
        {
            if (type.IsEnum)
            {
                Write(writer, Enum.GetUnderlyingType(type), Convert.ChangeType(value, Enum.GetUnderlyingType(type)));
                return;
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    writer.Write((bool)value);
                    return;
                case TypeCode.Byte:
                    writer.Write((byte)value);
                    return;
                case TypeCode.SByte:
                    writer.Write((sbyte)value);
                    return;
                case TypeCode.Int16:
                    writer.Write((short)value);
                    return;
                case TypeCode.UInt16:
                    writer.Write((ushort)value);
                    return;
                case TypeCode.Int32:
                    writer.Write((int)value);
                    return;
                case TypeCode.UInt32:
                    writer.Write((uint)value);
                    return;
                case TypeCode.Int64:
                    writer.Write((long)value);
                    return;
                case TypeCode.UInt64:
                    writer.Write((ulong)value);
                    return;
                case TypeCode.Char:
                    writer.Write((ushort)(char)value);
                    return;
                case TypeCode.Single:
                    if (float.IsNaN((float)value) || float.IsInfinity((float)value))
                    {
                        throw new NotSupportedException("Non-finite status field.");
                    }

                    writer.Write((float)value);
                    return;
                case TypeCode.Double:
                    if (double.IsNaN((double)value) || double.IsInfinity((double)value))
                    {
                        throw new NotSupportedException("Non-finite status field.");
                    }

                    writer.Write((double)value);
                    return;
                case TypeCode.Decimal:
                    writer.Write((decimal)value);
                    return;
                case TypeCode.String:
                    writer.Write(value != null);
                    if (value != null)
                    {
                        string text = (string)value;
                        if (text.Length > 1024)
                        {
                            throw new NotSupportedException("Status string too long.");
                        }
                        writer.Write(text);
                    }

                    return;
                // Reached by struct types that ValueType admitted, and by any other non-primitive
                // type code. Each field is written in sorted name order, so nested structs flatten
                // deterministically.
                default:
                    foreach (FieldInfo item in StructFields(type))
                    {
                        Write(writer, item.FieldType, item.GetValue(value));
                    }

                    return;
            }
        }

        /// <summary>
        /// Instance fields, public and private, sorted ordinally by name. Writer and reader then
        /// agree on order even if reflection returns the fields differently.
        /// </summary>
        private static FieldInfo[] StructFields(Type type)
        {
            if (structs.TryGetValue(type, out FieldInfo[] fields))
            {
                return fields;
            }

            fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Array.Sort(fields, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            structs[type] = fields;
            return fields;
        }

        /// <summary>
        /// Mirrors Write exactly, type by type. Non-finite floats and strings longer than 1024
        /// chars throw InvalidDataException here, where Write throws NotSupportedException.
        /// </summary>
        private static object Read(BinaryReader reader, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.ToObject(type, Read(reader, Enum.GetUnderlyingType(type)));
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return reader.ReadBoolean();
                case TypeCode.Byte:
                    return reader.ReadByte();
                case TypeCode.SByte:
                    return reader.ReadSByte();
                case TypeCode.Int16:
                    return reader.ReadInt16();
                case TypeCode.UInt16:
                    return reader.ReadUInt16();
                case TypeCode.Int32:
                    return reader.ReadInt32();
                case TypeCode.UInt32:
                    return reader.ReadUInt32();
                case TypeCode.Int64:
                    return reader.ReadInt64();
                case TypeCode.UInt64:
                    return reader.ReadUInt64();
                case TypeCode.Char:
                    // Chars round-trip through UInt16, as Write encodes them.
                    return (char)reader.ReadUInt16();
                case TypeCode.Single:
                    float floatValue = reader.ReadSingle();
                    if (float.IsNaN(floatValue) || float.IsInfinity(floatValue))
                    {
                        throw new InvalidDataException("Non-finite status field.");
                    }

                    return floatValue;
                case TypeCode.Double:
                    double doubleValue = reader.ReadDouble();
                    if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
                    {
                        throw new InvalidDataException("Non-finite status field.");
                    }

                    return doubleValue;
                case TypeCode.Decimal:
                    return reader.ReadDecimal();
                case TypeCode.String:
                    if (!reader.ReadBoolean())
                    {
                        return null;
                    }

                    // The length is checked only after BinaryReader has read the string. The 16
                    // KiB payload cap already bounds how much it can read.
                    string text = reader.ReadString();
                    if (text.Length > 1024)
                    {
                        throw new InvalidDataException("Status string too long.");
                    }

                    return text;
                // Activator creates a boxed default struct. SetValue writes into that box, so the
                // filled box is returned without being copied back.
                default:
                    object result = Activator.CreateInstance(type);
                    foreach (FieldInfo item in StructFields(type))
                    {
                        item.SetValue(result, Read(reader, item.FieldType));
                    }

                    return result;
            }
        }

        /// <summary>
        /// Twelve bytes per id: the 64-bit user id, then the 32-bit id, in the order ReadId reads
        /// them.
        /// </summary>
        private static void WriteId(BinaryWriter writer, ZDOID id)
        {
            writer.Write(id.UserID);
            writer.Write(id.ID);
        }

        private static ZDOID ReadId(BinaryReader reader)
        {
            return new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
        }

        /// <summary>
        /// The count byte holds length plus one, so 0 can stand for a null array. Null writes 0, an
        /// empty array writes 1, and three ids write 4 followed by 36 bytes.
        /// </summary>
        private static void WriteIds(BinaryWriter writer, ZDOID[] ids)
        {
            writer.Write(ids == null ? (byte)0 : (byte)(ids.Length + 1));
            if (ids != null)
            {
                foreach (ZDOID id in ids)
                {
                    WriteId(writer, id);
                }
            }
        }

        /// <summary>
        /// A count byte of 0 is null. Any other value is decremented before the limit test, so 33
        /// gives 32 ids and 34 throws.
        /// </summary>
        private static ZDOID[] ReadIds(BinaryReader reader)
        {
            int count = reader.ReadByte();
            if (count == 0)
            {
                return null;
            }

            if (--count > MaxReferences)
            {
                throw new InvalidDataException("Too many status FX.");
            }

            ZDOID[] result = new ZDOID[count];
            for (int index = 0; index < count; index++)
            {
                result[index] = ReadId(reader);
            }

            return result;
        }

        /// <summary>
        /// Validates everything before returning: total size, version, effect count, a database
        /// template for each name hash with no repeats, matching schema fingerprints, field
        /// indexes, ids that only appear on effect types that use them, and no trailing bytes.
        /// Effects are clones of their templates, so value fields absent from the payload keep
        /// template values.
        /// </summary>
        private static List<Snapshot> Decode(byte[] payload)
        {
            List<Snapshot> result = new();
            if (payload == null)
            {
                return result;
            }

            if (payload.Length > Budget)
            {
                throw new InvalidDataException("Status payload exceeds 16 KiB.");
            }

            using MemoryStream stream = new(payload, false);
            using BinaryReader reader = new(stream);
            if (reader.ReadByte() != Version)
            {
                throw new InvalidDataException("Unsupported status checkpoint.");
            }

            int count = reader.ReadByte();
            if (count > MaxEffects)
            {
                throw new InvalidDataException("Too many statuses.");
            }

            // Duplicate name hashes are rejected. The manager's hash set keeps one entry per name,
            // so two effects with the same name could not be tracked apart.
            HashSet<int> templates = new();
            for (int i = 0; i < count; i++)
            {
                int nameHash = reader.ReadInt32();
                uint fingerprint = reader.ReadUInt32();
                // With no object database every lookup yields null, which is reported as a missing
                // template.
                StatusEffect template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
                if (!template || !templates.Add(nameHash))
                {
                    throw new InvalidDataException("Missing or duplicate status template: " + nameHash);
                }

                Schema schema = Describe(template.GetType());
                // Differing fingerprints mean the peers would assign different fields to the same
                // wire index, so the payload is refused.
                if (schema.Fingerprint != fingerprint)
                {
                    throw new NotSupportedException("Status schema differs between peers: " + template.GetType().FullName);
                }

                StatusEffect effect = template.Clone();
                int values = reader.ReadUInt16();
                if (values > schema.Values.Count)
                {
                    throw new InvalidDataException("Invalid status field count.");
                }

                // Indexes must rise strictly, so each field is set at most once: 0, 2, 5 passes,
                // while 2, 2 or 3, 1 throws.
                int previous = -1;
                for (int index = 0; index < values; index++)
                {
                    int valueIndex = reader.ReadUInt16();
                    if (valueIndex <= previous || valueIndex >= schema.Values.Count)
                    {
                        throw new InvalidDataException("Invalid status field order.");
                    }

                    previous = valueIndex;
                    Field field = schema.Values[valueIndex];
                    field.Set(effect, Read(reader, field.Info.FieldType));
                }

                Snapshot snapshot = new()
                {
                    Effect = effect,
                    Schema = schema,
                    Fx = ReadIds(reader),
                    Attacker = ReadId(reader),
                    Line = ReadId(reader),
                    Ball = ReadId(reader)
                };
                // Attacker and line ids are only allowed on harpoon effects and a ball id only on
                // demister effects. && binds tighter than ||, so each pair is tested on its own.
                if (effect is not SE_Harpooned && (!snapshot.Attacker.IsNone() || !snapshot.Line.IsNone()) ||
                    effect is not SE_Demister && !snapshot.Ball.IsNone())
                {
                    throw new InvalidDataException("Unexpected status reference adapter.");
                }

                // Clones start with the template's runtime references. These are cleared so
                // nothing points at the template's character or objects until Restore or Resolve
                // binds them.
                effect.m_character = null;
                startFx.Set(effect, null);
                if (effect is SE_Harpooned)
                {
                    harpoonAttacker.Set(effect, null);
                    harpoonLine.Set(effect, null);
                }

                if (effect is SE_Demister)
                {
                    demisterBall.Set(effect, null);
                }

                if (effect is SE_Finder)
                {
                    finderBeacon.Set(effect, null);
                }

                result.Add(snapshot);
            }

            // Bytes left after the last effect mean a malformed or mismatched payload.
            if (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                throw new InvalidDataException("Trailing status checkpoint bytes.");
            }

            return result;
        }

        /// <summary>
        /// Replaces the actor's effects with the decoded ones. The payload is decoded and capacity
        /// and ownership are checked before any state changes, so a bad payload leaves the manager
        /// untouched. A null payload decodes to nothing but still clears the existing effects. The
        /// actor's ZDO must already be owned locally, because its OwnerRevision is what keeps each
        /// binding valid.
        /// </summary>
        internal static void Restore(Character actor, byte[] payload)
        {
            Initialize();
            Context();
            if (!actor || actor is Player || actor.GetSEMan() == null)
            {
                throw new InvalidOperationException("Mob status destination unavailable.");
            }

            List<Snapshot> stored = Decode(payload);
            SEMan manager = actor.GetSEMan();
            if (deferred.Count + stored.Count > ReferenceLimit)
            {
                throw new InvalidOperationException("Deferred status reference capacity reached.");
            }

            List<StatusEffect> incoming = new();
            int attributeMask = 0;
            ZNetView netView = actor.GetComponent<ZNetView>();
            ZDO data = netView && netView.IsValid() ? netView.GetZDO() : null;
            if (data == null || !data.IsOwner())
            {
                throw new InvalidOperationException("Status restore requires the new native owner.");
            }

            foreach (Snapshot snapshot in stored)
            {
                snapshot.Effect.m_character = actor;
                // The mask is ORed from each incoming effect's attributes; effects with attributes
                // 1 and 4 give 5.
                attributeMask |= (int)snapshot.Effect.m_attributes;
                incoming.Add(snapshot.Effect);
            }

            // Must run before Detach. RetireLocalFx reads the old effects' start-effect arrays and
            // deferred bindings, and Detach clears both.
            RetireLocalFx(manager, stored);
            Detach(manager);
            // The manager's own list and hash set are edited in place, bypassing its add path, so
            // no start effects are spawned again for objects that already exist in the world.
            List<StatusEffect> effects = manager.GetStatusEffects();
            effects.AddRange(incoming);
            HashSet<int> addedHashes = hashes(manager);
            foreach (StatusEffect effect in incoming)
            {
                addedHashes.Add(effect.NameHash());
            }

            attributes(manager, attributeMask);
            // The previous mask is set to -1, as Detach and Shadow.Enter also do.
            previousAttributes(manager, -1);

            foreach (Snapshot snapshot in stored)
            {
                // The OwnerRevision recorded here is what Current compares against. Any later
                // ownership change makes the binding stale.
                Binding binding = new() { Actor = actor, Manager = manager, State = snapshot, Data = data, Revision = data.OwnerRevision };
                // Objects that are already spawned are bound at once; any binding still waiting on
                // an id is parked for the spawn and destroy hooks.
                if (!Resolve(binding))
                {
                    deferred[snapshot.Effect] = binding;
                }
            }
        }

        /// <summary>
        /// None ids are skipped, so the preserved set only ever holds real ids.
        /// </summary>
        private static void AddReference(HashSet<ZDOID> ids, ZDOID id)
        {
            if (!id.IsNone())
            {
                ids.Add(id);
            }
        }

        /// <summary>
        /// Destroys the objects of the effects being replaced, except ids the incoming snapshots
        /// still reference: FX, ball and line. Attackers are characters the effect does not own, so
        /// they are not preserved or destroyed. Live objects are destroyed first, then the ids a
        /// deferred binding was still waiting for. The preserved set also records what was
        /// destroyed, so no id is destroyed twice.
        /// </summary>
        private static void RetireLocalFx(SEMan manager, List<Snapshot> incoming)
        {
            if (manager.GetStatusEffects().Count == 0)
            {
                return;
            }

            HashSet<ZDOID> preserved = new();
            foreach (Snapshot snapshot in incoming)
            {
                if (snapshot.Fx != null)
                {
                    foreach (ZDOID id in snapshot.Fx)
                    {
                        AddReference(preserved, id);
                    }
                }

                AddReference(preserved, snapshot.Ball);
                AddReference(preserved, snapshot.Line);
            }

            foreach (StatusEffect effect in manager.GetStatusEffects())
            {
                deferred.TryGetValue(effect, out Binding binding);
                Snapshot local = binding?.State;
                GameObject[] active = (GameObject[])startFx.Get(effect);
                if (active != null)
                {
                    foreach (GameObject item in active)
                    {
                        RetireObject(item, preserved);
                    }
                }

                if (effect is SE_Demister)
                {
                    RetireObject((GameObject)demisterBall.Get(effect), preserved);
                }

                if (effect is SE_Harpooned)
                {
                    RetireObject((LineConnect)harpoonLine.Get(effect), preserved);
                }

                if (local != null)
                {
                    if (local.Fx != null)
                    {
                        foreach (ZDOID id in local.Fx)
                        {
                            RetireId(id, preserved);
                        }
                    }

                    RetireId(local.Ball, preserved);
                    RetireId(local.Line, preserved);
                }
            }
        }

        /// <summary>
        /// A networked object is destroyed only when its view is valid, owned locally and its id
        /// not yet in preserved. The Add call both tests and records that. An object without any
        /// ZNetView is purely local and is destroyed directly.
        /// </summary>
        private static void RetireObject(UnityEngine.Object value, HashSet<ZDOID> preserved)
        {
            if (!value)
            {
                return;
            }

            Component component = value as Component;
            GameObject game = component ? component.gameObject : value as GameObject;
            ZNetView view = component ? component.GetComponentInParent<ZNetView>() : game ? game.GetComponent<ZNetView>() : null;
            if (view)
            {
                if (view.IsValid() && view.IsOwner() && preserved.Add(view.GetZDO().m_uid))
                {
                    view.Destroy();
                }
            }
            else if (game)
            {
                UnityEngine.Object.Destroy(game);
            }
        }

        /// <summary>
        /// Handles ids that never spawned locally. Only a valid ZDO owned locally is destroyed, and
        /// the id is then recorded as handled.
        /// </summary>
        private static void RetireId(ZDOID id, HashSet<ZDOID> preserved)
        {
            if (id.IsNone() || world == null || preserved.Contains(id))
            {
                return;
            }

            ZDO zdo = world.GetZDO(id);
            if (zdo != null && zdo.IsValid() && zdo.IsOwner() && preserved.Add(id))
            {
                world.DestroyZDO(zdo);
            }
        }

        /// <summary>
        /// Empties the manager and unhooks each old effect: its deferred binding is dropped and its
        /// character, start-effect array, harpoon references and demister ball are nulled, so a
        /// detached effect object does not keep pointing at the actor or at FX. Then the list, hash
        /// set, removal list and attribute masks are reset.
        /// </summary>
        private static void Detach(SEMan manager)
        {
            foreach (StatusEffect effect in manager.GetStatusEffects())
            {
                deferred.Remove(effect);
                startFx.Set(effect, null);
                effect.m_character = null;
                if (effect is SE_Harpooned)
                {
                    harpoonAttacker.Set(effect, null);
                    harpoonLine.Set(effect, null);
                }

                if (effect is SE_Demister)
                {
                    demisterBall.Set(effect, null);
                }
            }

            manager.GetStatusEffects().Clear();
            hashes(manager).Clear();
            removals(manager).Clear();
            attributes(manager, 0);
            previousAttributes(manager, -1);
        }

        /// <summary>
        /// Runs on the old owner before the hand-off. Each owned FX, ball and line ZDO is
        /// reassigned to the destination, then the manager is detached. Stored with the destination
        /// also lets ids from a binding that has just been handed over be transferred even though
        /// they never spawned here. An unusable actor returns before Initialize runs.
        /// </summary>
        internal static void Relinquish(Character actor, byte[] payload, long destination)
        {
            if (!actor || actor is Player || actor.GetSEMan() == null)
            {
                return;
            }

            Initialize();
            Context();
            foreach (StatusEffect effect in actor.GetSEMan().GetStatusEffects())
            {
                Snapshot local = Stored(effect, destination);
                ZDOID[] ids = EffectIds(effect, local);
                if (ids != null)
                {
                    foreach (ZDOID id in ids)
                    {
                        TransferReference(id, destination);
                    }
                }

                if (effect is SE_Demister)
                {
                    TransferReference(ExistingId((GameObject)demisterBall.Get(effect), local == null ? ZDOID.None : local.Ball), destination);
                }

                if (effect is SE_Harpooned)
                {
                    TransferReference(ExistingId((LineConnect)harpoonLine.Get(effect), local == null ? ZDOID.None : local.Line), destination);
                }
            }

            Detach(actor.GetSEMan());
            GC.KeepAlive(payload);
        }

        /// <summary>
        /// Only a ZDO owned locally is reassigned; anything owned elsewhere or missing is left as
        /// it is.
        /// </summary>
        private static void TransferReference(ZDOID id, long destination)
        {
            ZDO zdo = !id.IsNone() && world != null ? world.GetZDO(id) : null;
            if (zdo != null && zdo.IsValid() && zdo.IsOwner())
            {
                zdo.SetOwner(destination);
            }
        }

        /// <summary>
        /// Null for ZDOID.None, when no scene exists, or when the id has no spawned instance here.
        /// </summary>
        private static GameObject Find(ZDOID id)
        {
            return !id.IsNone() && ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        }

        /// <summary>
        /// Binds the snapshot's ids to live objects and reports whether every id that is still
        /// wanted has been found. Ids destroyed within the last ten seconds become None first, so
        /// they stop blocking. With Fx [a, b], where only a is spawned, the array becomes [objA,
        /// null] and false is returned; a call after b spawns returns true. FX, line and ball are
        /// claimed through Adopt, while the attacker is only looked up.
        /// </summary>
        private static bool Resolve(Binding binding)
        {
            Snapshot state = binding.State;
            bool done = true;
            if (state.Fx != null)
            {
                GameObject[] result = (GameObject[])startFx.Get(state.Effect);
                // The existing array is reused when its length matches, so slots filled on an
                // earlier pass stay in place.
                if (result == null || result.Length != state.Fx.Length)
                {
                    result = new GameObject[state.Fx.Length];
                }

                for (int index = 0; index < result.Length; index++)
                {
                    if (Dead(state.Fx[index]))
                    {
                        state.Fx[index] = ZDOID.None;
                    }

                    result[index] = Adopt(state.Fx[index]);
                    if (!state.Fx[index].IsNone() && !result[index])
                    {
                        done = false;
                    }
                }

                startFx.Set(state.Effect, result);
            }

            if (state.Effect is SE_Harpooned)
            {
                if (Dead(state.Attacker))
                {
                    state.Attacker = ZDOID.None;
                }

                if (Dead(state.Line))
                {
                    state.Line = ZDOID.None;
                }

                GameObject attacker = Find(state.Attacker);
                GameObject line = Adopt(state.Line);
                harpoonAttacker.Set(state.Effect, attacker ? attacker.GetComponent<Character>() : null);
                harpoonLine.Set(state.Effect, line ? line.GetComponent<LineConnect>() : null);
                if (!state.Attacker.IsNone() && !attacker || !state.Line.IsNone() && !line)
                {
                    done = false;
                }
            }

            if (state.Effect is SE_Demister)
            {
                if (Dead(state.Ball))
                {
                    state.Ball = ZDOID.None;
                }

                GameObject ball = Adopt(state.Ball);
                demisterBall.Set(state.Effect, ball);
                if (!state.Ball.IsNone() && !ball)
                {
                    done = false;
                }
            }

            return done;
        }

        /// <summary>
        /// A binding stays valid only while the actor exists, still uses the same manager, its ZDO
        /// is valid and owned locally at the revision recorded by Restore, and the effect is still
        /// in the manager's list. Any ownership change or removal makes it stale.
        /// </summary>
        private static bool Current(Binding binding)
        {
            if (!binding.Actor || !ReferenceEquals(binding.Actor.GetSEMan(), binding.Manager) ||
                !binding.Data.IsValid() || !binding.Data.IsOwner() || binding.Data.OwnerRevision != binding.Revision)
            {
                return false;
            }

            return Contains(binding.Manager, binding.State.Effect);
        }

        /// <summary>
        /// Linear identity scan. Equality overrides are ignored, so only the exact effect instance
        /// matches.
        /// </summary>
        private static bool Contains(SEMan manager, StatusEffect expected)
        {
            foreach (StatusEffect effect in manager.GetStatusEffects())
            {
                if (ReferenceEquals(effect, expected))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Claims ownership of a remote-owned effect object, so the mob's new owner also controls
        /// its FX, line and ball.
        /// </summary>
        private static GameObject Adopt(ZDOID id)
        {
            GameObject value = Find(id);
            ZNetView netView = value ? value.GetComponent<ZNetView>() : null;
            if (netView && netView.IsValid() && !netView.IsOwner())
            {
                netView.ClaimOwnership();
            }

            return value;
        }

        /// <summary>
        /// Retries every deferred binding: stale ones are dropped and fully resolved ones removed.
        /// Keys are copied into scratch first because the loop removes entries from deferred. The
        /// guard makes nested calls, such as spawns triggered while resolving, return at once. The
        /// guard is cleared in finally, so a throw does not leave refreshing stuck.
        /// </summary>
        internal static void RefreshReferences()
        {
            if (refreshing || deferred.Count == 0)
            {
                return;
            }

            Context();
            if (world == null)
            {
                return;
            }

            try
            {
                refreshing = true;
                scratch.Clear();
                foreach (StatusEffect effect in deferred.Keys)
                {
                    scratch.Add(effect);
                }

                foreach (StatusEffect effect in scratch)
                {
                    if (deferred.TryGetValue(effect, out Binding binding))
                    {
                        if (!Current(binding))
                        {
                            deferred.Remove(effect);
                        }
                        else if (Resolve(binding))
                        {
                            deferred.Remove(effect);
                        }
                    }
                }
            }
            finally
            {
                scratch.Clear();
                refreshing = false;
            }
        }

        /// <summary>
        /// Prefix on effect teardown. Once a deferred effect is being removed its binding is
        /// dropped. If the binding was still current, each id that has not spawned yet is queued
        /// for cleanup, because the object would otherwise appear later with nothing left to remove
        /// it. A None id in Fx finds nothing and MarkCleanup ignores it.
        /// </summary>
        private static void Removing(StatusEffect __instance)
        {
            if (!deferred.TryGetValue(__instance, out Binding binding))
            {
                return;
            }

            deferred.Remove(__instance);
            if (!Current(binding))
            {
                return;
            }

            Snapshot state = binding.State;
            if (state.Fx != null)
            {
                foreach (ZDOID id in state.Fx)
                {
                    if (!Find(id))
                    {
                        MarkCleanup(id);
                    }
                }
            }

            if (!state.Ball.IsNone() && !Find(state.Ball))
            {
                MarkCleanup(state.Ball);
            }

            if (!state.Line.IsNone() && !Find(state.Line))
            {
                MarkCleanup(state.Line);
            }
        }

        /// <summary>
        /// Queues an id to be destroyed on sight. None, no world, recently destroyed ids and ZDOs
        /// that exist but are invalid are skipped. The prefab is recorded when the ZDO is known,
        /// otherwise Clean learns it on first sight. Past 2048 tombstones new ids are refused with
        /// a warning. Clean runs at once in case the object has already spawned.
        /// </summary>
        private static void MarkCleanup(ZDOID id)
        {
            if (id.IsNone() || world == null || Dead(id))
            {
                return;
            }

            ZDO zdo = world.GetZDO(id);
            if (zdo != null && !zdo.IsValid())
            {
                return;
            }

            if (cleanup.Count >= ReferenceLimit && !cleanup.ContainsKey(id))
            {
                Plugin.Warn("Deferred status FX cleanup capacity exceeded.");
                return;
            }

            cleanup[id] = new Tombstone { Prefab = zdo == null ? 0 : zdo.GetPrefab(), Known = zdo != null };
            Clean(id);
        }

        /// <summary>
        /// Waits while no ZDO exists. An invalid ZDO, or one whose prefab differs from the recorded
        /// one, means the id now names something else, so the tombstone is dropped. The object is
        /// destroyed only once its spawned view wraps exactly this ZDO; ownership is claimed first.
        /// </summary>
        private static void Clean(ZDOID id)
        {
            if (!cleanup.TryGetValue(id, out Tombstone tombstone))
            {
                return;
            }

            ZDO zdo = world.GetZDO(id);
            if (zdo == null)
            {
                return;
            }

            if (!zdo.IsValid() || tombstone.Known && zdo.GetPrefab() != tombstone.Prefab)
            {
                cleanup.Remove(id);
                return;
            }

            if (!tombstone.Known)
            {
                tombstone.Known = true;
                tombstone.Prefab = zdo.GetPrefab();
            }

            GameObject value = Find(id);
            ZNetView netView = value ? value.GetComponent<ZNetView>() : null;
            if (!netView || !netView.IsValid() || !ReferenceEquals(netView.GetZDO(), zdo))
            {
                return;
            }

            cleanup.Remove(id);
            netView.ClaimOwnership();
            netView.Destroy();
        }

        /// <summary>
        /// Postfix on scene instance creation, with parameters bound by position. It returns at
        /// once when nothing is pending. A tracked spawned id is cleaned, then every deferred
        /// binding is retried, since the new object may be one they wait for. Failures are logged,
        /// not thrown into the spawn path.
        /// </summary>
        private static void Added(ZDO __0, ZNetView __1)
        {
            if (deferred.Count == 0 && cleanup.Count == 0)
            {
                return;
            }

            try
            {
                Context();
                if (__0 != null && cleanup.ContainsKey(__0.m_uid))
                {
                    Clean(__0.m_uid);
                }

                RefreshReferences();
            }
            catch (Exception err)
            {
                Plugin.Warn("Status reference restore failed: " + err.GetBaseException().Message);
            }

            GC.KeepAlive(__1);
        }

        /// <summary>
        /// Pops expired entries from the front of the queue and drops them from the map. The queue
        /// is in expiry order, so the first unexpired entry ends the loop.
        /// </summary>
        private static void PruneDeaths(double now)
        {
            while (deaths.Count != 0 && deaths.Peek().Until <= now)
            {
                Death old = deaths.Dequeue();
                destroyed.Remove(old.Id);
            }
        }

        /// <summary>
        /// Pruning happens lazily here and in Destroyed, so a lookup never reports an expired
        /// record as dead.
        /// </summary>
        private static bool Dead(ZDOID id)
        {
            if (id.IsNone() || destroyed.Count == 0)
            {
                return false;
            }

            PruneDeaths(Time.realtimeSinceStartupAsDouble);
            return destroyed.ContainsKey(id);
        }

        /// <summary>
        /// The attacker counts here, unlike in RetireLocalFx, because its destruction also changes
        /// what Resolve can bind.
        /// </summary>
        private static bool References(Snapshot state, ZDOID id)
        {
            if (state.Attacker == id || state.Line == id || state.Ball == id)
            {
                return true;
            }

            if (state.Fx != null)
            {
                foreach (ZDOID item in state.Fx)
                {
                    if (item == id)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Like RefreshReferences, but only bindings that mention the destroyed id are retried.
        /// Resolve then finds it dead, clears it and may finish the binding.
        /// </summary>
        private static void RefreshDestroyed(ZDOID id)
        {
            if (refreshing || deferred.Count == 0)
            {
                return;
            }

            try
            {
                refreshing = true;
                scratch.Clear();
                foreach (KeyValuePair<StatusEffect, Binding> item in deferred)
                {
                    if (References(item.Value.State, id))
                    {
                        scratch.Add(item.Key);
                    }
                }

                foreach (StatusEffect effect in scratch)
                {
                    if (deferred.TryGetValue(effect, out Binding binding))
                    {
                        if (!Current(binding) || Resolve(binding))
                        {
                            deferred.Remove(effect);
                        }
                    }
                }
            }
            finally
            {
                scratch.Clear();
                refreshing = false;
            }
        }

        /// <summary>
        /// Postfix on ZDO destruction for the current world's manager only. Each id is remembered
        /// for ten seconds, so Resolve and MarkCleanup stop waiting for it. A pending tombstone is
        /// dropped and bindings that referenced the id are refreshed. Errors are logged, not
        /// propagated.
        /// </summary>
        private static void Destroyed(ZDOMan __instance, ZDOID __0)
        {
            try
            {
                if (__0.IsNone())
                {
                    return;
                }

                Context();
                if (!ReferenceEquals(world, __instance))
                {
                    return;
                }

                double now = Time.realtimeSinceStartupAsDouble;
                PruneDeaths(now);
                // A repeated destruction does not extend the existing expiry.
                if (!destroyed.ContainsKey(__0))
                {
                    // A full queue evicts its oldest record to make room and warns once per world.
                    if (deaths.Count >= ReferenceLimit)
                    {
                        Death old = deaths.Dequeue();
                        destroyed.Remove(old.Id);
                        if (!deathCapacityReported)
                        {
                            deathCapacityReported = true;
                            Plugin.Warn("Recent status reference deletion capacity exceeded.");
                        }
                    }

                    // Destroyed at realtime 100.0, the id is treated as dead until 110.0;
                    // PruneDeaths removes it once now reaches 110.0, since it tests <=.
                    double until = now + 10.0;
                    destroyed.Add(__0, until);
                    deaths.Enqueue(new Death { Id = __0, Until = until });
                }

                cleanup.Remove(__0);
                RefreshDestroyed(__0);
            }
            catch (Exception err)
            {
                Plugin.Warn("Status reference deletion handling failed: " + err.GetBaseException().Message);
            }
        }

        /// <summary>
        /// While the demister ball is still pending but not spawned, only the base StatusEffect
        /// update runs through baseTick, and returning false skips SE_Demister's own update. In
        /// every other case the original method runs.
        /// </summary>
        private static bool BeforeDemister(SE_Demister __instance, float dt)
        {
            if (deferred.Count != 0 && deferred.TryGetValue(__instance, out Binding binding) && !binding.State.Ball.IsNone() && !Find(binding.State.Ball))
            {
                baseTick(__instance, dt);
                return false;
            }

            return true;
        }

        /// <summary>
        /// While a harpoon's attacker id is pending but not spawned and the line is not broken,
        /// IsDone depends only on lifetime. With m_ttl 10 and duration 12 it is done; with m_ttl 0
        /// it is never done this way. Returning false skips the original check.
        /// </summary>
        private static bool BeforeHarpoonDone(SE_Harpooned __instance, ref bool __result)
        {
            if (deferred.Count != 0 && !harpoonBroken(__instance) && deferred.TryGetValue(__instance, out Binding binding) && !binding.State.Attacker.IsNone() && !Find(binding.State.Attacker))
            {
                __result = __instance.m_ttl > 0 && __instance.GetDuration() > __instance.m_ttl;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A field paired with its compiled object-typed getter and setter, built by Access.
        /// </summary>
        private sealed class Field
        {
            internal FieldInfo Info;
            internal Func<object, object> Get;
            internal Action<object, object> Set;
        }

        /// <summary>
        /// A type's serializable fields in wire-index order and its remaining reference fields,
        /// plus the fingerprint of that layout.
        /// </summary>
        private sealed class Schema
        {
            internal Type Type;
            internal uint Fingerprint;
            internal readonly List<Field> Values = new();
            internal readonly List<Field> References = new();
        }

        /// <summary>
        /// One decoded effect with the ids of its runtime objects. Fx is null when the source had
        /// no start-effect array, and slots are None where no object existed. Resolve overwrites
        /// ids with None once they are known to be destroyed.
        /// </summary>
        private sealed class Snapshot
        {
            internal StatusEffect Effect;
            internal Schema Schema;
            internal ZDOID[] Fx;
            internal ZDOID Attacker;
            internal ZDOID Line;
            internal ZDOID Ball;
        }

        /// <summary>
        /// Ties a restored effect to the actor, manager and ZDO it was installed into. Revision is
        /// the ZDO's OwnerRevision at Restore time, which Current and Stored compare against.
        /// </summary>
        private sealed class Binding
        {
            internal Character Actor;
            internal SEMan Manager;
            internal Snapshot State;
            internal ZDO Data;
            internal uint Revision;
        }

        /// <summary>
        /// Holds decoded effects for an actor without committing them. Enter swaps them into the
        /// manager and saves its list, name hashes and attribute masks; Exit puts those back. The
        /// active flag makes repeated Enter or Exit calls do nothing. The effect list passed in is
        /// kept, not copied.
        /// </summary>
        internal sealed class Shadow
        {
            private readonly Character actor;
            private readonly SEMan manager;
            private readonly List<StatusEffect> effects;
            private readonly List<StatusEffect> saved = new();
            private readonly List<int> savedHashes = new();
            private bool active;
            private int attributesValue;
            private int savedAttributes;
            private int savedPreviousAttributes;

            /// <summary>
            /// Filled by CreateShadow with the non-None FX ids of the decoded effects.
            /// </summary>
            internal ZDOID[] VisualFxIds = new ZDOID[0];
            internal int Count => effects.Count;

            /// <summary>
            /// Binds each effect to the actor and ORs their attribute flags, so effects with
            /// attributes 1 and 4 give a mask of 5.
            /// </summary>
            internal Shadow(Character actor, List<StatusEffect> effects)
            {
                this.actor = actor;
                manager = actor.GetSEMan();
                this.effects = effects;
                foreach (StatusEffect effect in effects)
                {
                    effect.m_character = actor;
                    attributesValue |= (int)effect.m_attributes;
                }
            }

            /// <summary>
            /// Saves the manager's current list, hash set and both masks, then replaces the list
            /// and hashes with the shadow effects. The previous mask is set to -1 and the flag
            /// marks the shadow installed.
            /// </summary>
            internal void Enter()
            {
                if (active)
                {
                    return;
                }

                List<StatusEffect> current = manager.GetStatusEffects();
                HashSet<int> currentHashes = MobStatusState.hashes(manager);
                saved.Clear();
                savedHashes.Clear();
                saved.AddRange(current);
                foreach (int item in currentHashes)
                {
                    savedHashes.Add(item);
                }

                savedAttributes = attributesRead(manager);
                savedPreviousAttributes = previousAttributesRead(manager);
                current.Clear();
                currentHashes.Clear();
                foreach (StatusEffect effect in effects)
                {
                    current.Add(effect);
                    currentHashes.Add(effect.NameHash());
                }

                attributes(manager, attributesValue);
                previousAttributes(manager, -1);
                active = true;
            }

            /// <summary>
            /// Restores exactly what Enter saved, including the previous attribute mask.
            /// </summary>
            internal void Exit()
            {
                if (!active)
                {
                    return;
                }

                List<StatusEffect> current = manager.GetStatusEffects();
                HashSet<int> currentHashes = MobStatusState.hashes(manager);
                current.Clear();
                currentHashes.Clear();
                current.AddRange(saved);
                foreach (int item in savedHashes)
                {
                    currentHashes.Add(item);
                }

                attributes(manager, savedAttributes);
                previousAttributes(manager, savedPreviousAttributes);
                active = false;
            }

            /// <summary>
            /// While installed, adopts whatever the manager's list now holds as the shadow's
            /// effects and recomputes the mask from them. It throws when the shadow is not entered,
            /// because the manager would then hold the real effects.
            /// </summary>
            internal void RetainCurrent()
            {
                if (!active)
                {
                    throw new InvalidOperationException("Status shadow is not installed.");
                }

                effects.Clear();
                effects.AddRange(manager.GetStatusEffects());
                attributesValue = 0;
                foreach (StatusEffect effect in effects)
                {
                    attributesValue |= (int)effect.m_attributes;
                }
            }

            /// <summary>
            /// Ages the shadow effects without installing them. Each effect's time grows by dt and
            /// is clamped at 0, so time 0.2 with dt -0.5 becomes 0. An effect is dropped once m_ttl
            /// is positive and GetDuration exceeds it, and the mask is rebuilt from the survivors
            /// for the next Enter. The loop runs backwards so RemoveAt does not skip an element.
            /// </summary>
            internal void Advance(float dt)
            {
                if (effects.Count == 0)
                {
                    return;
                }

                int value = 0;
                for (int index = effects.Count - 1; index >= 0; index--)
                {
                    StatusEffect effect = effects[index];
                    statusTimeWrite(effect, Math.Max(0f, statusTimeRead(effect) + dt));
                    if (effect.m_ttl > 0 && effect.GetDuration() > effect.m_ttl)
                    {
                        effects.RemoveAt(index);
                    }
                    else
                    {
                        value |= (int)effect.m_attributes;
                    }
                }

                attributesValue = value;
            }

            /// <summary>
            /// Installs the shadow only for the native speed calculation and removes it in finally,
            /// even if that call throws. If the shadow was already entered, this call still ends
            /// with it removed.
            /// </summary>
            internal void ApplySpeedMods(ref float speed, Vector3 direction)
            {
                Enter();
                try
                {
                    manager.ApplyStatusEffectSpeedMods(ref speed, direction);
                }
                finally
                {
                    Exit();
                }
            }
        }

        /// <summary>
        /// Cleanup record for an id. Known is false until a ZDO has been seen, and Prefab is only
        /// compared once Known is true.
        /// </summary>
        private sealed class Tombstone
        {
            internal int Prefab;
            internal bool Known;
        }

        /// <summary>
        /// Identity comparer for the deferred map: reference equality and the runtime identity
        /// hash, ignoring any Equals or GetHashCode override.
        /// </summary>
        private sealed class EffectIdentity : IEqualityComparer<StatusEffect>
        {
            public bool Equals(StatusEffect a, StatusEffect b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(StatusEffect value)
            {
                return RuntimeHelpers.GetHashCode(value);
            }
        }

        /// <summary>
        /// One destruction record: the destroyed id and the realtime at which it stops counting as
        /// dead.
        /// </summary>
        private struct Death
        {
            internal ZDOID Id;
            internal double Until;
        }
    }
}
