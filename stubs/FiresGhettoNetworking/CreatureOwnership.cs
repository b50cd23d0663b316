// Stand-in for FiresGhettoNetworking: CreatureOwnership (hands hostile creatures to the player fighting them).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FiresGhettoNetworkMod
{
    internal static class CreatureOwnership
    {
        public struct HitStamp
        {
            public long Peer;
            public double At;
        }

        private struct Request
        {
            public long Target;
            public double At;
        }

        private const double PassInterval = 2.0;
        private const double HitMemory = 10.0;
        private const double AttackingWindow = 2.0;
        private const double HoldSeconds = 3.0;
        private const double PendingTimeout = 5.0;
        private const double RefusalCooldown = 6.0;
        private const int MaxPerOwner = 6;
        private const int PassesBeforeMove = 2;

        internal static ConfigEntry<bool> ConfigEnabled;
        // The server keeps creature ownership itself (no balancing).
        internal static bool ServerOwnsCreatures;

        private static readonly int s_damageHash = "RPC_Damage".GetStableHashCode();
        private static readonly int s_possessedHash = "valcast_possessed".GetStableHashCode();
        // Server: last peer that hit each creature. Owner: when the local player last hit a creature it owns.
        internal static readonly Dictionary<ZDOID, HitStamp> s_lastHitBy = new Dictionary<ZDOID, HitStamp>();
        internal static readonly Dictionary<ZDOID, double> s_hitTimes = new Dictionary<ZDOID, double>();
        // Owner: creatures just received are held by their new owner until the time stored here.
        internal static readonly Dictionary<ZDOID, double> s_holds = new Dictionary<ZDOID, double>();
        // Server: unanswered hand-off requests, refused creatures (until time), creatures FGN has moved.
        private static readonly Dictionary<ZDOID, Request> s_pending = new Dictionary<ZDOID, Request>();
        internal static readonly Dictionary<ZDOID, double> s_cooldowns = new Dictionary<ZDOID, double>();
        internal static readonly HashSet<ZDOID> s_owned = new HashSet<ZDOID>();
        // Server, per balance pass: hand-offs requested per current owner, peers taking part, creatures seen,
        // and for how many consecutive passes each creature wanted to move.
        internal static readonly Dictionary<long, int> s_perOwner = new Dictionary<long, int>();
        internal static readonly List<ZNetPeer> s_candidates = new List<ZNetPeer>();
        internal static readonly HashSet<ZDOID> s_visited = new HashSet<ZDOID>();
        internal static readonly Dictionary<ZDOID, int> s_streaks = new Dictionary<ZDOID, int>();
        private static readonly HashSet<ZDOID> s_wanted = new HashSet<ZDOID>();
        private static readonly List<ZDOID> s_stale = new List<ZDOID>();
        internal static readonly HashSet<int> s_creaturePrefabs = new HashSet<int>();
        private static readonly HashSet<int> s_otherPrefabs = new HashSet<int>();
        private static readonly HashSet<int> s_excluded = new HashSet<int>();
        private static readonly List<ZDO> s_sector = new List<ZDO>();
        internal static double s_nextPass;

        // excluded: prefab names (comma separated) that are never moved, e.g. friendly creatures.
        internal static void Configure(ConfigEntry<bool> enabled, ConfigEntry<string> excluded)
        {
            ConfigEnabled = enabled;
            s_excluded.Clear();
            foreach (string name in excluded.Value.Split(','))
                if (name.Trim().Length > 0) s_excluded.Add(name.Trim().GetStableHashCode());
        }

        // Records RPC_Damage calls that pass through this peer (routed on the server, or handled by the owner).
        internal static void NoteRoutedRpc(ZRoutedRpc.RoutedRPCData data)
        {
            if (data.m_methodHash != s_damageHash || data.m_targetZDO.IsNone() || !ZNet.instance || ZDOMan.instance == null) return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (ZNet.instance.IsServer() && data.m_senderPeerID != ZDOMan.GetSessionID())
                s_lastHitBy[data.m_targetZDO] = new HitStamp { Peer = data.m_senderPeerID, At = now };
            ZDO zdo = ZDOMan.instance.GetZDO(data.m_targetZDO);
            if (zdo != null && zdo.IsOwner() && data.m_senderPeerID == ZDOMan.GetSessionID())
                s_hitTimes[data.m_targetZDO] = now;
        }

        internal static void Hold(ZDOID id)
        {
            s_holds[id] = Time.realtimeSinceStartupAsDouble + HoldSeconds;
        }

        // A creature its owner has just received stays with that owner for a moment (combat hold).
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Held(ZDO zdo)
        {
            double until;
            return s_holds.TryGetValue(zdo.m_uid, out until) && until > Time.realtimeSinceStartupAsDouble;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Possessed(ZDO zdo)
        {
            return zdo.GetBool(s_possessedHash, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ExcludedPrefab(int prefabHash)
        {
            return s_excluded.Contains(prefabHash);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Pending(ZDOID id, double now)
        {
            Request request;
            return s_pending.TryGetValue(id, out request) && now - request.At < PendingTimeout;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void MarkPending(ZDOID id, long target, double now)
        {
            s_pending[id] = new Request { Target = target, At = now };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClearPending(ZDOID id)
        {
            s_pending.Remove(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClearOwned(ZDOID id)
        {
            s_owned.Remove(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClearStreak(ZDOID id)
        {
            s_streaks.Remove(id);
        }

        // Periodic server pass (run from the plugin's Update while ConfigEnabled): a creature in the active area
        // of two or more FGN peers for PassesBeforeMove consecutive passes goes to the player that last hit it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Balance()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < s_nextPass || ServerOwnsCreatures || !ZNet.instance || ZDOMan.instance == null || !ZNetScene.instance) return;
            s_nextPass = now + PassInterval;
            s_perOwner.Clear();
            s_visited.Clear();
            s_wanted.Clear();
            s_candidates.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && ObberioVersionGate.IsMatched(peer)) s_candidates.Add(peer);
            if (s_candidates.Count >= 2)
                foreach (ZNetPeer peer in s_candidates)
                {
                    s_sector.Clear();
                    ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(peer.GetRefPos()),
                        new SimulationDistance(ZoneSystem.instance ? ZoneSystem.instance.m_activeArea : 2, 0, false), s_sector);
                    foreach (ZDO zdo in s_sector)
                    {
                        if (!s_visited.Add(zdo.m_uid) || !IsCreature(zdo) || !Contested(zdo)) continue;
                        s_wanted.Add(zdo.m_uid);
                        int streak;
                        s_streaks.TryGetValue(zdo.m_uid, out streak);
                        s_streaks[zdo.m_uid] = ++streak;
                        if (streak >= PassesBeforeMove && TryHandOff(zdo, now)) ClearStreak(zdo.m_uid);
                    }
                }
            s_stale.Clear();
            foreach (ZDOID id in s_streaks.Keys) if (!s_wanted.Contains(id)) s_stale.Add(id);
            foreach (ZDOID id in s_stale) s_streaks.Remove(id);
        }

        private static bool IsCreature(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            if (s_creaturePrefabs.Contains(prefab)) return true;
            if (s_otherPrefabs.Contains(prefab)) return false;
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            bool creature = go && go.GetComponent<Character>() && !go.GetComponent<Player>();
            (creature ? s_creaturePrefabs : s_otherPrefabs).Add(prefab);
            return creature;
        }

        private static bool Contested(ZDO zdo)
        {
            int near = 0;
            foreach (ZNetPeer peer in s_candidates)
                if (ZNetScene.InActiveArea(zdo.GetPosition(), peer.GetRefPos())) near++;
            return near >= 2;
        }

        // Server: asks the creature's current owner to hand it to the candidate that last hit it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryHandOff(ZDO zdo, double now)
        {
            ZDOID id = zdo.m_uid;
            double until;
            if (Pending(id, now) || (s_cooldowns.TryGetValue(id, out until) && until > now) || Possessed(zdo) ||
                ExcludedPrefab(zdo.GetPrefab()) || zdo.GetBool(ZDOVars.s_tamed, false)) return false;
            long owner = zdo.GetOwner();
            int sent;
            s_perOwner.TryGetValue(owner, out sent);
            if (sent >= MaxPerOwner) return false;
            HitStamp hit;
            if (!s_lastHitBy.TryGetValue(id, out hit) || now - hit.At > HitMemory || hit.Peer == owner) return false;
            ZNetPeer target = ZNet.instance.GetPeer(hit.Peer);
            ZNetPeer current = ZNet.instance.GetPeer(owner);
            if (target == null || !s_candidates.Contains(target) || current == null || !ObberioVersionGate.IsMatched(current)) return false;
            current.m_rpc.Invoke("OBBERIO_HandOff", new object[] { id, hit.Peer });
            MarkPending(id, hit.Peer, now);
            s_perOwner[owner] = sent + 1;
            return true;
        }

        // Owner: why the object must stay with this peer, or null when it may go to newOwner.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string Veto(ZDO zdo, long newOwner)
        {
            if (zdo.GetBool(ZDOVars.s_tamed, false)) return "tamed";
            double at;
            if (s_hitTimes.TryGetValue(zdo.m_uid, out at) && Time.realtimeSinceStartupAsDouble - at < AttackingWindow) return "attacking";
            if (Held(zdo)) return "attacking";
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
            Character character = view ? view.GetComponent<Character>() : null;
            if (!character) return null;
            if (character.InAttack() || character.IsStaggering()) return "attacking";
            if (character.IsBoss()) return "boss";
            return null;
        }

        // Owner side of "OBBERIO_HandOff": hand the object over unless vetoed, and reply once with the result.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnHandOff(ZRpc rpc, ZDOID id, long newOwner)
        {
            ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            string reason = zdo == null || !zdo.IsOwner() ? "not owner" : Veto(zdo, newOwner);
            if (reason == null) zdo.SetOwner(newOwner);
            rpc.Invoke("OBBERIO_HandOffResult", new object[] { id, reason == null, reason ?? "" });
        }

        // Server side of "OBBERIO_HandOffResult": the request is answered; a refused creature cools down.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnResult(ZRpc rpc, ZDOID id, bool accepted, string reason)
        {
            ClearPending(id);
            if (accepted) s_owned.Add(id);
            else s_cooldowns[id] = Time.realtimeSinceStartupAsDouble + RefusalCooldown;
        }

        internal static void Register(ZRpc rpc)
        {
            rpc.Register<ZDOID, long>("OBBERIO_HandOff", OnHandOff);
            rpc.Register<ZDOID, bool, string>("OBBERIO_HandOffResult", OnResult);
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
        internal static class RoutePatch
        {
            private static void Prefix(ZRoutedRpc.RoutedRPCData __0, bool __runOriginal)
            {
                if (__runOriginal) NoteRoutedRpc(__0);
            }
        }
    }
}
