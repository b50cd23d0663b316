/*
 * Decides which peer should own and simulate each hostile mob that a client has reported as
 * targeting a player. ZDO updates reach Changed. When the owner has stamped its own id and current
 * owner revision on the target fields, the update goes through Report, which stores a Record and
 * marks it due. Tick later asks Desired for the preferred owner and, if it differs, passes the mob
 * to controller.Handoffs. The records, the shared `next` wake time and the static prefab
 * classification cache hold all state between these calls.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace TooManyLags.PlayerSimulation
{
    internal sealed class MobPolicy
    {
        /// <summary>
        /// Keys of the three ZDO fields the owning client writes. Changed accepts them only when
        /// the writer equals the current owner and the revision equals OwnerRevision, so stamps
        /// left by an earlier owner are ignored.
        /// </summary>
        internal static readonly KeyValuePair<int, int> TargetKey = ZDO.GetHashZDOID("botanic.toomanylags.fgnaddon.playersimulation.target");
        internal static readonly int WriterKey = "botanic.toomanylags.fgnaddon.playersimulation.targetWriter".GetStableHashCode();
        internal static readonly int RevisionKey = "botanic.toomanylags.fgnaddon.playersimulation.targetRevision".GetStableHashCode();
        /// <summary>
        /// Prefab hash to class: 1 is a non-player character of the Players faction, 2 is a
        /// non-boss character with MonsterAI, 0 is anything else. It is static, so ResetPrefabs
        /// clears it when the world shuts down.
        /// </summary>
        private static readonly Dictionary<int, int> types = new Dictionary<int, int>();
        private readonly AuthorityController controller;
        private readonly Dictionary<ZDOID, Record> records = new Dictionary<ZDOID, Record>();
        /// <summary>
        /// Collects ids to drop during Tick's enumeration, because the dictionary can't be changed
        /// while it is being iterated.
        /// </summary>
        private readonly List<ZDOID> removing = new List<ZDOID>();
        /// <summary>
        /// Earliest time any record is due. PositiveInfinity makes Tick return at once.
        /// </summary>
        private float next = float.PositiveInfinity;
        internal MobPolicy(AuthorityController controller) { this.controller = controller; }
        /// <summary>
        /// Returns 0 without caching while the scene or prefab is missing, so the lookup is tried
        /// again on a later call.
        /// </summary>
        private static int PrefabType(int hash)
        {
            int value; if (types.TryGetValue(hash, out value)) return value;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(hash) : null;
            if (!prefab) return 0;
            var character = prefab.GetComponent<Character>();
            // The friendly test runs first, so a Players-faction character that also has MonsterAI
            // is class 1, not 2.
            value = character && !(character is Player) && character.GetFaction() == Character.Faction.Players ? 1 : character && prefab.GetComponent<MonsterAI>() && !character.IsBoss() ? 2 : 0;
            types.Add(hash, value);
            return value;
        }
        internal static bool FriendlyPrefab(int hash) { return PrefabType(hash) == 1; }
        internal static bool HostilePrefab(int hash) { return hash != 0 && PrefabType(hash) == 2; }
        /// <summary>
        /// Alive, owned, not tamed, not used by anyone, and hostile. A missing health value
        /// defaults to 1 and so counts as alive.
        /// </summary>
        internal static bool Eligible(ZDO data)
        { return data != null && data.IsValid() && data.GetOwner() != 0 && data.GetFloat(ZDOVars.s_health, 1f) > 0f && !data.GetBool(ZDOVars.s_tamed, false) && data.GetLong(ZDOVars.s_user, 0) == 0 && PrefabType(data.GetPrefab()) == 2; }
        /// <summary>
        /// Only the current owner's report for the current owner revision counts, from a capable
        /// peer, and the target must be one of the controller's player characters. An empty target
        /// stops management and cancels any handoff.
        /// </summary>
        internal void Report(long sender, ZDOID id, ushort revision, ZDOID target)
        {
            if (!Plugin.Options.Mobs || ZDOMan.instance == null) return;
            var data = ZDOMan.instance.GetZDO(id);
            if (!Eligible(data) || data.GetOwner() != sender || data.OwnerRevision != revision || !Plugin.Network.MobCapable(sender)) return;
            if (target.IsNone()) { Forget(id); controller.Handoffs.Cancel(id, false); return; }
            bool declared = false;
            for (int i = 0; i < controller.Players.Count; i++) if (controller.Players[i].Character.m_uid == target) { declared = true; break; }
            if (!declared) return;
            Record old;
            // An identical repeated report is dropped so that it doesn't force a new evaluation.
            if (records.TryGetValue(id, out old) && ReferenceEquals(old.Data, data) && old.Target == target && old.Writer == sender && old.Revision == revision) return;
            // Record is a class, so Tick updates its Next in place through the dictionary value.
            records[id] = new Record { Data = data, Target = target, Writer = sender, Revision = revision, Next = Time.unscaledTime };
            next = Time.unscaledTime;
        }
        internal void Changed(ZDO data)
        {
            if (!Plugin.Options.Mobs || data == null || data.GetPrefab() == 0) return;
            if (!Eligible(data)) { if (records.ContainsKey(data.m_uid)) Forget(data.m_uid); return; }
            // The owner or revision moved away from what was recorded, so the mob is woken for a
            // prompt re-evaluation.
            Record record; if (records.TryGetValue(data.m_uid, out record) && (record.Writer != data.GetOwner() || record.Revision != data.OwnerRevision)) Wake(data.m_uid);
            // RevisionKey defaults to -1, which no ushort OwnerRevision can equal, so an unstamped
            // ZDO is never treated as a report.
            if (data.GetLong(WriterKey, 0) == data.GetOwner() && data.GetLong(RevisionKey, -1) == data.OwnerRevision) Report(data.GetOwner(), data.m_uid, data.OwnerRevision, data.GetZDOID(TargetKey));
        }
        /// <summary>
        /// Returns the uid of the peer that should own the mob, or 0 to stop managing it. At least
        /// two capable peers must be available at the mob, counted without any radius limit.
        /// Example, with HighPing 0 (a 250 margin) and a target at 300 ms: a peer at 80 ms gives
        /// 330 ≥ 300, so the target keeps the mob; a peer at 40 ms wins. With Margin 50 and an
        /// owner at 70 ms, the owner is kept, since 70 ≤ 90 and 120 &lt; 300.
        /// </summary>
        internal long Desired(ZDO data, ZDOID target)
        {
            if (!Plugin.Options.Mobs || !Eligible(data) || target.IsNone() || !Plugin.Network.MobCapable(data.GetOwner())) return 0;
            var targeted = default(PlayerPeer);
            int candidates = 0;
            for (int i = 0; i < controller.Players.Count; i++)
            {
                var peer = controller.Players[i];
                if (peer.Character.m_uid == target) targeted = peer;
                if (Plugin.Network.MobCapable(peer.Uid) && controller.Available(peer.Uid, data.GetPosition())) candidates++;
            }
            if (candidates < 2 || targeted.Uid == 0 || !Plugin.Network.MobCapable(targeted.Uid) || !controller.Available(targeted.Uid, data.GetPosition())) return 0;
            float targetLatency = Plugin.Network.Latency(targeted.Uid);
            // A target whose latency is unknown, or is within HighPing, simulates its own
            // attacker.
            if (float.IsInfinity(targetLatency) || Plugin.Options.HighPing > 0 && targetLatency <= Plugin.Options.HighPing) return targeted.Uid;
            long best = targeted.Uid; float bestLatency = targetLatency, ownerLatency = float.PositiveInfinity;
            float radiusSquared = Plugin.Options.MobRadius * Plugin.Options.MobRadius;
            for (int i = 0; i < controller.Players.Count; i++)
            {
                var peer = controller.Players[i];
                if (peer.Uid == targeted.Uid || !Plugin.Network.MobCapable(peer.Uid) || !controller.Available(peer.Uid, data.GetPosition()) || (peer.Character.GetPosition() - data.GetPosition()).sqrMagnitude > radiusSquared) continue;
                float latency = Plugin.Network.Latency(peer.Uid);
                // ownerLatency stays infinite when the owner is the target or is outside the
                // radius, and then the lowest-latency peer wins.
                if (peer.Uid == data.GetOwner()) ownerLatency = latency;
                // Equal latencies go to the lower uid, so the choice is deterministic.
                if (latency < bestLatency || latency == bestLatency && peer.Uid < best) { best = peer.Uid; bestLatency = latency; }
            }
            float required = Plugin.Options.HighPing == 0 ? 250f : Plugin.Options.Margin;
            if (bestLatency + required >= targetLatency) return targeted.Uid;
            return ownerLatency <= bestLatency + Plugin.Options.Margin && ownerLatency + Plugin.Options.Margin < targetLatency ? data.GetOwner() : best;
        }
        internal void Tick(float now)
        {
            // Records that aren't due add their own Next to `next`, so `next` ends as the minimum
            // over all records that remain.
            if (now < next) return;
            next = float.PositiveInfinity;
            removing.Clear();
            foreach (var pair in records)
            {
                var record = pair.Value;
                if (record.Next > now) { next = Math.Min(next, record.Next); continue; }
                // Drops the record when the mob is no longer eligible or ZDOMan now holds a
                // different ZDO object for that id.
                if (!Eligible(record.Data) || !ReferenceEquals(ZDOMan.instance.GetZDO(pair.Key), record.Data)) { removing.Add(pair.Key); continue; }
                long owner = Desired(record.Data, record.Target);
                if (owner == 0) { removing.Add(pair.Key); controller.Handoffs.Cancel(pair.Key, false); continue; }
                if (record.Data.GetOwner() != owner) controller.Handoffs.Request(record.Data, owner, Kinds.None, record.Target);
                bool refresh = false;
                // Polling continues every PingInterval only while the target player isn't the
                // chosen owner or is above HighPing. Otherwise the record sleeps until it is woken
                // or the ranks change.
                for (int i = 0; i < controller.Players.Count; i++) if (controller.Players[i].Character.m_uid == record.Target) refresh = owner != controller.Players[i].Uid || Plugin.Network.Latency(controller.Players[i].Uid) > Plugin.Options.HighPing;
                record.Next = refresh ? now + Plugin.Options.PingInterval : float.PositiveInfinity;
                next = Math.Min(next, record.Next);
            }
            foreach (var id in removing) records.Remove(id);
            removing.Clear();
        }
        internal void RanksChanged() { foreach (var record in records.Values) record.Next = Time.unscaledTime; if (records.Count > 0) next = Time.unscaledTime; }
        internal void Wake(ZDOID id) { Record record; if (records.TryGetValue(id, out record)) { record.Next = Time.unscaledTime; next = record.Next; } }
        /// <summary>
        /// True only for the damage RPC aimed at a tracked mob, compared by stable name hash.
        /// </summary>
        internal bool Managed(ZDOID id, int method) { return records.ContainsKey(id) && method == "RPC_Damage".GetStableHashCode(); }
        internal void Forget(ZDOID id) { records.Remove(id); }
        internal void Clear() { records.Clear(); removing.Clear(); next = float.PositiveInfinity; }
        internal static void ResetPrefabs() { types.Clear(); }
        private sealed class Record { internal ZDO Data; internal ZDOID Target; internal long Writer; internal ushort Revision; internal float Next; }
    }
}
