/*
 * Works out which peers are close enough to share a region and caches the zones around them.
 * Update rebuilds only when the peer list differs from the last call, marks each pair within four
 * cells on both axes as shared, and stores a 5x5 block around each shared peer's cells. Shared,
 * Contains and ContainsZone read those sets, and the zone queries answer yes everywhere while any
 * peer lacks a valid reference.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;

namespace TooManyLags
{
    /// <summary>
    /// Snapshot of one peer's reference and character cells with validity flags; Equals compares
    /// every field, while the hash uses only Uid, which stays consistent because equal values share
    /// a Uid.
    /// </summary>
    internal struct RegionPeer : IEquatable<RegionPeer>
    {
        internal long Uid;
        internal Cell Reference;
        internal Cell Character;
        internal bool ReferenceValid;
        internal bool CharacterValid;

        internal RegionPeer(long uid, Cell reference, bool referenceValid, Cell character, bool characterValid)
        {
            Uid = uid;
            Reference = reference;
            ReferenceValid = referenceValid;
            Character = character;
            CharacterValid = characterValid;
        }

        public bool Equals(RegionPeer other)
        {
            return Uid == other.Uid
                && ReferenceValid == other.ReferenceValid
                && CharacterValid == other.CharacterValid
                && Reference.Equals(other.Reference)
                && Character.Equals(other.Character);
        }

        public override bool Equals(object other)
        {
            return other is RegionPeer && Equals((RegionPeer)other);
        }

        public override int GetHashCode()
        {
            return Uid.GetHashCode();
        }
    }

    internal sealed class RegionContentionGate
    {
        private readonly List<RegionPeer> previous = new List<RegionPeer>();
        private readonly HashSet<long> shared = new HashSet<long>();
        private readonly HashSet<Cell> zones = new HashSet<Cell>();
        /// <summary>
        /// Set during Update when any peer has no valid reference cell; it makes every peer shared
        /// and every zone query true.
        /// </summary>
        private bool uncertain;

        internal int Rebuilds;
        internal int PairTests;

        /// <summary>
        /// The compiler drops calls to this method, arguments included, unless TML_TEST_METRICS is
        /// defined.
        /// </summary>
        [Conditional("TML_TEST_METRICS")]
        private static void Count(ref int counter, int amount)
        {
            counter += amount;
        }

        internal int SharedPlayers { get { return shared.Count; } }
        internal int CachedZones { get { return zones.Count; } }
        internal int CachedPeers { get { return previous.Count; } }

        internal bool Shared(long uid)
        {
            return shared.Contains(uid);
        }

        internal bool Contains(Cell fine, float size)
        {
            return uncertain || zones.Contains(Cell.Zone(fine, size));
        }

        internal bool ContainsZone(Cell zone)
        {
            return uncertain || zones.Contains(zone);
        }

        /// <summary>
        /// Compares element by element in order, so the same peers in a new order still trigger a
        /// rebuild; returns false with the caches untouched when nothing changed, true after
        /// rebuilding. After Clear, an empty list counts as unchanged and returns false.
        /// </summary>
        internal bool Update(List<RegionPeer> peers)
        {
            bool unchanged = peers.Count == previous.Count;
            if (unchanged)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    if (!peers[i].Equals(previous[i]))
                    {
                        unchanged = false;
                        break;
                    }
                }
            }
            if (unchanged) return false;

            previous.Clear();
            previous.AddRange(peers);
            shared.Clear();
            zones.Clear();
            uncertain = false;

            foreach (RegionPeer peer in peers)
            {
                if (!peer.ReferenceValid) uncertain = true;
            }

            // Each unordered pair is tested once: reference to reference, each character to the
            // other's reference, and character to character. References at (0,0) and (4,-4) are
            // near; (0,0) and (5,0) share only if a character cell bridges the gap.
            for (int first = 0; first < peers.Count; first++)
            {
                for (int second = first + 1; second < peers.Count; second++)
                {
                    RegionPeer one = peers[first];
                    RegionPeer two = peers[second];
                    if (uncertain
                        || Near(one.Reference, two.Reference)
                        || (one.CharacterValid && Near(one.Character, two.Reference))
                        || (two.CharacterValid && Near(one.Reference, two.Character))
                        || (one.CharacterValid && two.CharacterValid
                            && Near(one.Character, two.Character)))
                    {
                        shared.Add(one.Uid);
                        shared.Add(two.Uid);
                    }
                }
            }
            if (uncertain)
            {
                // An unknown reference may share with any peer.
                foreach (RegionPeer peer in peers) shared.Add(peer.Uid);
            }

            // Only shared peers contribute zones; a character cell equal to the valid reference is
            // skipped so the same block is not added twice.
            foreach (RegionPeer peer in peers)
            {
                if (!Shared(peer.Uid)) continue;
                if (peer.ReferenceValid) Add(peer.Reference);
                if (peer.CharacterValid && !(peer.ReferenceValid && peer.Character.Equals(peer.Reference)))
                    Add(peer.Character);
            }
            return true;
        }

        private static bool Near(Cell a, Cell b)
        {
            return Math.Abs(a.X - b.X) <= 4 && Math.Abs(a.Z - b.Z) <= 4;
        }

        /// <summary>
        /// Adds the 25 cells within two steps of the centre on each axis.
        /// </summary>
        private void Add(Cell center)
        {
            for (int dx = -2; dx <= 2; dx++)
            {
                for (int dz = -2; dz <= 2; dz++)
                    zones.Add(new Cell(center.X + dx, center.Z + dz));
            }
        }

        internal void Clear()
        {
            previous.Clear();
            shared.Clear();
            zones.Clear();
            uncertain = false;
        }
    }
}
