/*
 * Finds which players are near each other on a cell grid and which zone cells around them count as
 * shared. Each RegionPeer holds a player's uid with a reference cell and a character cell, each
 * with a validity flag. Update compares the new list with the previous one in order and rebuilds
 * only on a change. Two players are shared when any valid pair of their cells lies within 4 cells
 * on both axes. An invalid reference cell marks the set uncertain, which makes every player shared
 * and Contains true for any cell.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TooManyLags.PlayerSimulation
{
    internal struct RegionPeer : IEquatable<RegionPeer>
    {
        internal long Uid;
        internal Cell Reference, Character;
        internal bool ReferenceValid, CharacterValid;
        internal RegionPeer(long uid, Cell reference, bool referenceValid, Cell character, bool characterValid)
        { Uid = uid; Reference = reference; ReferenceValid = referenceValid; Character = character; CharacterValid = characterValid; }
        public bool Equals(RegionPeer other)
        {
            return Uid == other.Uid && ReferenceValid == other.ReferenceValid && CharacterValid == other.CharacterValid &&
                Reference.Equals(other.Reference) && Character.Equals(other.Character);
        }
        public override bool Equals(object other) { return other is RegionPeer && Equals((RegionPeer)other); }
        /// <summary>
        /// Hashes on Uid alone; equal values always have equal uids, so this agrees with Equals.
        /// </summary>
        public override int GetHashCode() { return Uid.GetHashCode(); }
    }

    internal sealed class RegionContentionGate
    {
        readonly List<RegionPeer> previous = new List<RegionPeer>();
        readonly HashSet<long> shared = new HashSet<long>();
        readonly HashSet<Cell> zones = new HashSet<Cell>();
        bool uncertain;

        internal int SharedPlayers { get { return shared.Count; } }
        internal HashSet<Cell> ZoneKeys { get { return zones; } }
        internal int CachedZones { get { return zones.Count; } }
        internal int CachedPeers { get { return previous.Count; } }
        internal bool Shared(long uid) { return shared.Contains(uid); }
        /// <summary>
        /// Maps a fine cell to its zone with Cell.Zone and the given size; while uncertain, every
        /// cell counts.
        /// </summary>
        internal bool Contains(Cell fine, float size) { return uncertain || zones.Contains(Cell.Zone(fine, size)); }
        /// <summary>
        /// Calls to Count are removed unless the TML_TEST_METRICS symbol is defined.
        /// </summary>
        [System.Diagnostics.Conditional("TML_TEST_METRICS")]
        static void Count(ref int counter, int amount) { counter += amount; }
        internal int Rebuilds, PairTests;

        internal bool Update(List<RegionPeer> peers)
        {
            // The comparison is by position, so the same players in a new order still trigger a
            // rebuild.
            bool changed = peers.Count != previous.Count;
            if (!changed) for (int i = 0; i < peers.Count; i++) if (!peers[i].Equals(previous[i])) { changed = true; break; }
            if (!changed) return false;
            previous.Clear(); previous.AddRange(peers);
            shared.Clear(); zones.Clear(); uncertain = false;
            foreach (RegionPeer peer in peers)
                if (!peer.ReferenceValid) uncertain = true;
            // Tests each unordered pair once: n players give n(n-1)/2 tests, for example 6 for 4
            // players.
            for (int first = 0; first < peers.Count; first++)
                for (int second = first + 1; second < peers.Count; second++)
                {
                    RegionPeer left = peers[first], right = peers[second];
                    // Compares reference to reference, each side's character to the other's
                    // reference, and character to character. A cell that is not valid is skipped.
                    if (uncertain || Near(left.Reference, right.Reference) ||
                        (left.CharacterValid && Near(left.Character, right.Reference)) ||
                        (right.CharacterValid && Near(left.Reference, right.Character)) ||
                        (left.CharacterValid && right.CharacterValid && Near(left.Character, right.Character)))
                    { shared.Add(left.Uid); shared.Add(right.Uid); }
                }
            // Uncertainty also marks a lone player as shared, which the pair loop never does.
            if (uncertain) foreach (RegionPeer peer in peers) shared.Add(peer.Uid);
            foreach (RegionPeer peer in peers)
            {
                if (!Shared(peer.Uid)) continue;
                if (peer.ReferenceValid) Add(peer.Reference);
                // The character cell is added only if it is a different cell or the reference is
                // invalid.
                if (peer.CharacterValid && (!peer.ReferenceValid || !peer.Character.Equals(peer.Reference))) Add(peer.Character);
            }
            return true;
        }
        /// <summary>
        /// Near means a Chebyshev distance of at most 4: (0,0) and (4,-3) are near, but (0,0) and
        /// (5,0) are not.
        /// </summary>
        static bool Near(Cell a, Cell b) { return Math.Abs(a.X - b.X) <= 4 && Math.Abs(a.Z - b.Z) <= 4; }
        /// <summary>
        /// Adds the 5×5 block of cells within 2 of the center, 25 cells in all.
        /// </summary>
        void Add(Cell center)
        {
            for (int x = -2; x <= 2; x++) for (int z = -2; z <= 2; z++)
                zones.Add(new Cell(center.X + x, center.Z + z));
        }
        internal void Clear() { previous.Clear(); shared.Clear(); zones.Clear(); uncertain = false; }
    }
}
