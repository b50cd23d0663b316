/*
 * Assigns each grid cell an owning peer uid: every peer covers a footprint of cells around its own
 * cell, shaped by its heading, and a cell passes to a new owner only after a delay that depends on
 * the tier in which peers cover it. The constructor precomputes the 56 footprints. Update compares
 * each peer's cell and heading with the previous call and adjusts per-cell policies through
 * Contribution, MoveContribution and Reclassify, which mark cells dirty. Evaluate then lets
 * Resolve pick a candidate, and FieldWait and RequestDeadline set a deadline. Commit promotes the
 * candidate to owner once that deadline passes and records the cell in Changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TooManyLags.PlayerSimulation
{
internal sealed class AuthorityGrid
{
    /// <summary>
    /// Footprint count: 8 single headings, 8 two-heading overlaps, 8 three-heading spans, then 32
    /// variants that add a neighbouring heading's cells on one side.
    /// </summary>
    internal const int CoverageCount = 56;
    #region Profiling counters
    internal int Rebuilds, NeighborReads, PlayerUpdates, TimerVisits, PolicyAllocations, PriorityReads;
    /// <summary>
    /// Calls to Count are compiled only when TML_TEST_METRICS is defined; otherwise the call and
    /// its arguments are dropped.
    /// </summary>
    [Conditional("TML_TEST_METRICS")] private static void Count(ref int counter, int amount) { counter += amount; }
    #endregion

    /// <summary>
    /// One peer's claim on a cell. Since is the Update time at which the peer began covering the
    /// cell, and Tier selects the delay RequestDeadline adds to it.
    /// </summary>
    private struct Request
    {
        internal long Uid; internal float Since; internal FieldTier Tier;

        internal Request(long uid, float since, FieldTier tier)
        {
            Uid = uid;
            Since = since;
            Tier = tier;
        }
    }

    /// <summary>
    /// Per-cell state. Owner is the committed uid and Candidate the uid waiting to take over, with
    /// zero meaning nobody. Uids is the XOR of all contributing uids, so with Count of one it
    /// equals the sole uid. FastCount and ForwardCount count Inner and Forward contributors, and
    /// the remainder are Outer.
    /// </summary>
    private sealed class Policy
    {
        internal long Candidate, Owner, Uids;
        internal int Count, FastCount, ForwardCount;
        /// <summary>
        /// Set when the last evaluation saw more than one contributor; Evaluate uses it to defer a
        /// cell that drops to a single non-Inner contributor.
        /// </summary>
        internal bool Shared;
        /// <summary>
        /// Since starts the current handover wait, Wait is the delay from the previous evaluation
        /// (compared with the new one to detect accelerations), and Deadline is when the candidate
        /// may become owner.
        /// </summary>
        internal float Since, Wait, Deadline;
        /// <summary>
        /// True while Evaluate holds the cell at its current owner; counted in deferredCells.
        /// </summary>
        internal bool Deferred;
        internal Request First;
        internal List<Request> Others;
    }

    /// <summary>
    /// Last known placement of a peer. Refreshed is cleared for each listed known peer at the start
    /// of its Update step and set again only when its cell or heading changed, so a peer standing
    /// still keeps it false.
    /// </summary>
    private sealed class PeerState
    {
        internal Cell Cell;
        internal float Yaw;
        internal int Heading;
        internal bool Refreshed;
    }

    /// <summary>
    /// A footprint entry: offset from the peer's cell plus the tier in which the peer covers that
    /// cell.
    /// </summary>
    private struct Offset
    {
        internal Cell Cell;
        internal FieldTier Tier;

        internal Offset(int x, int z, FieldTier tier)
        {
            Cell = new Cell(x, z);
            Tier = tier;
        }
    }

    private readonly long server;
    internal System.Action<Cell> Renewed;
    /// <summary>
    /// directional enables heading-shaped footprints and tiered delays; without it every footprint
    /// holds the same cells, all Outer, and Delay applies everywhere. discardVacant releases
    /// uncovered cells at once and pools their policies.
    /// </summary>
    private readonly bool directional, discardVacant;
    private float innerDelay, outerDelay, forwardDelay;
    internal float Delay;
    /// <summary>
    /// Optional per-uid latency; when null, any cell claimed by two or more peers resolves to the
    /// server uid.
    /// </summary>
    private readonly System.Func<long, float> latency;
    /// <summary>
    /// How much worse the current candidate's latency may be than the best contributor's before
    /// Resolve switches away from it.
    /// </summary>
    private readonly float margin;
    /// <summary>
    /// Time passed to the previous Update, used only to detect the clock going backwards.
    /// </summary>
    private float lastTime;
    private bool ranksDirty;
    /// <summary>
    /// Number of policies with Deferred set, so MoveContribution can skip the lookup when none are
    /// deferred.
    /// </summary>
    private int deferredCells;
    private readonly Dictionary<Cell, Policy> policies = new Dictionary<Cell, Policy>();
    private readonly Stack<Policy> reusable = new Stack<Policy>();
    private readonly Dictionary<long, PeerState> previous = new Dictionary<long, PeerState>();
    /// <summary>
    /// Cells pinned through Remember; a candidate pinned to its cell is committed without waiting.
    /// </summary>
    private readonly Dictionary<Cell, long> remembered = new Dictionary<Cell, long>();
    /// <summary>
    /// Uids handled in the current Update; repeats after the first entry are ignored.
    /// </summary>
    private readonly HashSet<long> seen = new HashSet<long>();
    /// <summary>
    /// Collected first because previous cannot be changed while it is enumerated.
    /// </summary>
    private readonly List<long> departed = new List<long>();
    /// <summary>
    /// dirty holds cells touched in this Update that need Evaluate; pending holds cells whose
    /// candidate waits for a deadline across Updates.
    /// </summary>
    private readonly HashSet<Cell> dirty = new HashSet<Cell>(), pending = new HashSet<Cell>();
    private readonly List<Cell> due = new List<Cell>();
    /// <summary>
    /// Earliest deadline among pending cells, or infinity when none; Update skips the pending scan
    /// until this time is reached.
    /// </summary>
    private float nextDue = float.PositiveInfinity;
    /// <summary>
    /// Cells whose Owner changed during the last Update.
    /// </summary>
    internal readonly List<Cell> Changes = new List<Cell>();
    /// <summary>
    /// footprints and maskTypes hold the same entries per coverage index: the array for iteration,
    /// the dictionary for finding an offset's tier.
    /// </summary>
    private readonly Offset[][] footprints = new Offset[CoverageCount][];
    private readonly Dictionary<Cell, FieldTier>[] maskTypes = new Dictionary<Cell, FieldTier>[CoverageCount];
    /// <summary>
    /// Cells whose wait shrank during the last Update while a candidate was set.
    /// </summary>
    internal readonly HashSet<Cell> Accelerations = new HashSet<Cell>();

    internal AuthorityGrid(long server, float delay, GridCoveragePattern pattern = GridCoveragePattern.Square3x3,
        bool directional = false, float innerDelay = 0f, float outerDelay = 3f,
        bool discardVacant = false, bool forward = false, float forwardDelay = 0.2f,
        System.Func<long, float> latency = null, float margin = 30f,
        bool fullRear = false)
    {
        this.latency = latency;
        this.margin = margin;
        this.server = server;
        Delay = delay;
        this.directional = directional;
        this.discardVacant = discardVacant;
        this.innerDelay = SafeDelay(innerDelay, 0f);
        this.outerDelay = SafeDelay(outerDelay, 3f);
        this.forwardDelay = SafeDelay(forwardDelay, 0.2f);
        // Rounded7x7 gives radius 3, Rounded5x5 radius 2, and every other pattern radius 1.
        int radius = pattern == GridCoveragePattern.Rounded7x7 ? 3 : pattern == GridCoveragePattern.Rounded5x5 ? 2 : 1;
        // Forward cells exist only on directional grids with a radius above 1.
        forward = directional && forward && radius > 1;
        // Heading h is the unit step (dx[h], dz[h]): h=0 is (0,1) and each step turns 45 degrees
        // toward +x, so h=2 is (1,0).
        int[] dx = { 0, 1, 1, 1, 0, -1, -1, -1 }, dz = { 1, 1, 0, -1, -1, -1, 0, 1 };
        for (int h = 0; h < 8; h++)
        {
            var cells = new List<Offset>(37);
            for (int a = -radius; a <= radius; a++)
            {
                for (int s = -radius; s <= radius; s++)
                {
                    // u is the offset's component along the heading and r its sideways component;
                    // for h=0, u equals s and r equals -a.
                    int u = a * dx[h] + s * dz[h], r = -a * dz[h] + s * dx[h];
                    bool diagonal = dx[h] != 0 && dz[h] != 0;
                    // Forward tier covers, for a cardinal heading, the three cells two steps
                    // ahead, and for a diagonal such as h=1, the cells (2,1), (2,2) and (1,2).
                    bool forwardCell = forward && (diagonal
                        ? (a == 2 * dx[h] && (s == dz[h] || s == 2 * dz[h])) || (a == dx[h] && s == 2 * dz[h])
                        : u == 2 && Math.Abs(r) <= 1);
                    // Rounded patterns drop cells with a*a+s*s above radius*(radius+1). For radius
                    // 2 the limit is 6, which cuts the four corners (value 8) and leaves 21 cells;
                    // for radius 3 the limit 12 leaves 37. Forward cells survive the cut, so (2,2)
                    // stays for h=1.
                    if (radius != 1 && a * a + s * s > radius * (radius + 1) && !forwardCell) continue;
                    // Directional footprints drop cells behind the peer unless they are one step
                    // back and more than one step sideways; fullRear keeps the whole rear.
                    if (directional && !fullRear && u < 0 && !(u >= -1 && Math.Abs(r) > 1)) continue;
                    bool coreCell = false;
                    // Inner cells: with fullRear, the 3x3 block around the peer; for h=0, the six
                    // cells with s of 0 or 1 and |a| at most 1; for h=1, the centre plus (1,0),
                    // (0,1), (1,1), (1,-1) and (-1,1).
                    if (directional)
                    {
                        if (fullRear) coreCell = Math.Abs(a) <= 1 && Math.Abs(s) <= 1;
                        else if ((dx[h] == 0) || (dz[h] == 0)) coreCell = u >= 0 && u <= 1 && !(Math.Abs(r) > 1);
                        else coreCell = a == 0 && s == 0 || (u == 0 && Math.Abs(a) == 1 && Math.Abs(s) == 1) ||
                            a == dx[h] && s == dz[h] || (a == dx[h] && s == 0) || (a == 0 && s == dz[h]);
                    }
                    // Inner takes precedence over Forward, and all remaining cells are Outer.
                    cells.Add(new Offset(a, s, coreCell ? FieldTier.Inner : forwardCell ? FieldTier.Forward : FieldTier.Outer));
                }
            }
            footprints[h] = cells.ToArray();
            var types = new Dictionary<Cell, FieldTier>(cells.Count);
            foreach (var cell in cells) types.Add(cell.Cell, cell.Tier);
            maskTypes[h] = types;
        }
        // Indices 8-15 merge heading part with heading part+1, and 16-23 merge index 8+part with
        // heading part+2, spanning three adjacent headings.
        for (int h = 2; h < 4; h++) for (int part = 0; part < 8; part++)
        {
            int destination = (h - 1) * 8 + part, parent = (h - 2) * 8 + part;
            if (!directional)
            {
                footprints[destination] = footprints[part];
                maskTypes[destination] = maskTypes[part];
                continue;
            }
            var union = new Dictionary<Cell, FieldTier>(maskTypes[parent]);
            // Where cells overlap, the stronger tier wins: Inner over anything, Forward over
            // Outer.
            foreach (var child in footprints[(part + h - 1) & 7]) if (!union.TryGetValue(child.Cell, out FieldTier tier) || child.Tier == FieldTier.Inner ||
                tier == FieldTier.Outer && child.Tier == FieldTier.Forward) union[child.Cell] = child.Tier;
            var cells = new List<Offset>(union.Count);
            foreach (var pair in union) cells.Add(new Offset(pair.Key.X, pair.Key.Z, pair.Value));
            footprints[destination] = cells.ToArray();
            maskTypes[destination] = union;
        }
        // Indices 24-39 extend index a with the heading after its span (a+1 for single headings,
        // a+2 for pairs), and 40-55 extend it with the heading before. Added cells become Inner
        // and existing cells keep their tier. For example, 34 is index 10 (headings 2 and 3) plus
        // heading 4.
        for (int a = 0; a < 16; a++) for (int side = 0; side < 2; side++)
        {
            int destination = 24 + side * 16 + a;
            if (!directional)
            {
                footprints[destination] = footprints[a];
                maskTypes[destination] = maskTypes[a];
                continue;
            }
            int heading = a & 7, neighbor = side == 0 ? (heading + (a < 8 ? 1 : 2)) & 7 : (heading + 7) & 7;
            var union = new Dictionary<Cell, FieldTier>(maskTypes[a]);
            foreach (var added in footprints[neighbor]) if (!union.ContainsKey(added.Cell)) union.Add(added.Cell, FieldTier.Inner);
            var cells = new List<Offset>(union.Count);
            foreach (var pair in union) cells.Add(new Offset(pair.Key.X, pair.Key.Z, pair.Value));
            footprints[destination] = cells.ToArray();
            maskTypes[destination] = union;
        }
    }

    /// <summary>
    /// Maps yaw in degrees to a coverage index, taking heading h as 45*h degrees. Within begin
    /// degrees past heading band it returns band, beyond end it returns band+1, and in between it
    /// returns the pair index 8+band. With the default 30 degrees, begin is 7.5 and end is 37.5, so
    /// yaw 100 gives band 2, local 10, index 10; yaw 130 gives local 40, index 3.
    /// </summary>
    internal static int HeadingCoverage(float yaw, float overlapDegrees = 30f)
    {
        if (float.IsNaN(yaw) || float.IsInfinity(yaw)) return -1;
        yaw %= 360f; if (yaw < 0f) yaw += 360f;
        int band = (int)(yaw / 45f); float local = yaw - band * 45f;
        if (float.IsNaN(overlapDegrees) || float.IsInfinity(overlapDegrees)) overlapDegrees = 30f;
        overlapDegrees = Math.Max(0f, Math.Min(45f, overlapDegrees));
        // With no overlap the nearer heading wins, split at 22.5 degrees, which matches Update's
        // own rounding.
        if (overlapDegrees == 0f) return local < 22.5f ? band : (band + 1) & 7;
        float begin = (45f - overlapDegrees) * 0.5f, end = (45f + overlapDegrees) * 0.5f;
        if (local < begin) return band;
        if (local <= end) return 8 + band;
        return (band + 1) & 7;
    }

    /// <summary>
    /// Stored deadlines are not recomputed; new delays take effect as cells are re-evaluated.
    /// </summary>
    internal void ConfigureDelays(float full, float inner, float forward, float outer)
    {
        Delay = SafeDelay(full, 2f); innerDelay = SafeDelay(inner, 0f);
        forwardDelay = SafeDelay(forward, 0.2f); outerDelay = SafeDelay(outer, 3f);
    }

    internal long Owner(Cell cell) { Policy policy; return policies.TryGetValue(cell, out policy) ? policy.Owner : 0L; }

    internal long Candidate(Cell cell) { Policy policy; return policies.TryGetValue(cell, out policy) ? policy.Candidate : 0L; }
    /// <summary>
    /// Returns 3 for uncovered cells, 0 when any peer covers the cell as Inner, 1 when at least one
    /// covers it as Forward, and otherwise 2; covered cells on non-directional grids always get 2.
    /// </summary>
    internal int WorkPriority(Cell cell)
    {
        Policy policy; if (!policies.TryGetValue(cell, out policy) || policy.Count == 0) return 3;
        return directional ? policy.FastCount != 0 ? 0 : policy.ForwardCount != 0 ? 1 : 2 : 2;
    }
    /// <summary>
    /// Uncovered cells report the wait of a fresh Outer-only cell.
    /// </summary>
    internal float Wait(Cell cell) { Policy policy; return policies.TryGetValue(cell, out policy) ? FieldWait(policy) : directional ? outerDelay : Delay; }
    /// <summary>
    /// Time left before a pending handover commits; zero once owner equals candidate.
    /// </summary>
    internal float Remaining(Cell cell, float now) { Policy policy; return policies.TryGetValue(cell, out policy) && policy.Owner != policy.Candidate ? Math.Max(0f, policy.Deadline - now) : 0f; }

    internal bool IsRemembered(Cell cell, long uid) { long remembered; return uid != 0L && uid != server && this.remembered.TryGetValue(cell, out remembered) && remembered == uid; }
    /// <summary>
    /// Pins only a uid that is already both owner and candidate. The pin is dropped when another
    /// uid starts covering the cell or when an evaluation finds the cell shared.
    /// </summary>
    internal void Remember(Cell cell, long uid)
    {
        if (uid == 0L || uid == server || Owner(cell) != uid || Candidate(cell) != uid) return;
        remembered[cell] = uid;
    }
    internal void Forget(Cell cell) { remembered.Remove(cell); }
    internal int RememberedCells { get { return remembered.Count; } }

    /// <summary>
    /// Returns the smallest delay among the tiers present. With the defaults, one Forward and one
    /// Outer contributor give min(0.2, 3) = 0.2, and only Outer contributors give 3.
    /// </summary>
    private float FieldWait(Policy policy)
    {
        if (!directional) return Delay;
        if (policy.ForwardCount != 0) { float wait = forwardDelay; if (policy.FastCount != 0) wait = Math.Min(wait, innerDelay); if (policy.Count > policy.FastCount + policy.ForwardCount) wait = Math.Min(wait, outerDelay); return wait; }
        if (policy.FastCount == 0) return outerDelay;
        if (policy.FastCount != policy.Count) return Math.Min(innerDelay, outerDelay);
        return innerDelay;
    }

    /// <summary>
    /// Adds or removes a peer's whole footprint at its stored cell and heading; used for new and
    /// departed peers.
    /// </summary>
    private void Contribute(long uid, PeerState peer, bool add, float now)
    {
        foreach (var offset in footprints[peer.Heading])
        {
            Contribution(uid, new Cell(peer.Cell.X + offset.Cell.X, peer.Cell.Z + offset.Cell.Z), offset.Tier, add, now);
        }
    }

    /// <summary>
    /// The counts and the XOR in Uids require each uid to contribute to a cell at most once.
    /// Footprint offsets are distinct, so one peer reaches each cell once.
    /// </summary>
    private void Contribution(long uid, Cell cell, FieldTier tier, bool add, float now)
    {
        Policy policy;
        if (!policies.TryGetValue(cell, out policy))
        {
            policy = reusable.Count == 0 ? new Policy() : reusable.Pop();
            policies.Add(cell, policy);
        }
        policy.Count += add ? 1 : -1;
        // XOR toggles the uid in or out, so after a removal Uids is the XOR of the remaining
        // contributors.
        policy.Uids ^= uid;
        if (tier == FieldTier.Inner) policy.FastCount += add ? 1 : -1;
        else if (tier == FieldTier.Forward) policy.ForwardCount += add ? 1 : -1;
        if (add)
        {
            var r = new Request(uid, now, tier);
            if (policy.Count == 1) policy.First = r;
            else
            {
                if (policy.Others == null) policy.Others = new List<Request>(1);
                policy.Others.Add(r);
            }
            long remembered;
            // A different uid arriving ends any pin on the cell.
            if (this.remembered.Count != 0 && this.remembered.TryGetValue(cell, out remembered) && remembered != uid)
                this.remembered.Remove(cell);
        }
        else if (policy.First.Uid == uid)
        {
            // Removing First promotes the last entry of Others, so First stays occupied while
            // Count is above zero.
            if (policy.Others != null && policy.Others.Count != 0)
            {
                int last = policy.Others.Count - 1;
                policy.First = policy.Others[last];
                policy.Others.RemoveAt(last);
            }
            else policy.First = default(Request);
        }
        else if (policy.Others != null)
            for (int a = 0; a < policy.Others.Count; a++) if (policy.Others[a].Uid == uid) { policy.Others.RemoveAt(a); break; }
        // Every add or removal schedules the cell for Evaluate; Renewed fires only for adds.
        dirty.Add(cell);
        if (add && Renewed != null) Renewed(cell);
    }

    /// <summary>
    /// Changes a request's tier without touching its Since, so an upgrade from Outer to Inner
    /// shortens its deadline rather than restarting the wait.
    /// </summary>
    private void Reclassify(long uid, Cell cell, FieldTier before, FieldTier after)
    {
        var policy = policies[cell];
        if (before == FieldTier.Inner) policy.FastCount--; else if (before == FieldTier.Forward) policy.ForwardCount--;
        if (after == FieldTier.Inner) policy.FastCount++; else if (after == FieldTier.Forward) policy.ForwardCount++;
        if (policy.First.Uid == uid) policy.First.Tier = after;
        else if (policy.Others != null) for (int a = 0; a < policy.Others.Count; a++) if (policy.Others[a].Uid == uid)
        {
            // Request is a struct, so the list entry is copied, changed and written back.
            var other = policy.Others[a];
            other.Tier = after;
            policy.Others[a] = other;
            break;
        }
        dirty.Add(cell);
    }

    /// <summary>
    /// Compares the old footprint with the new one instead of removing and re-adding, so cells
    /// covered in both keep their request and Since. For example, a peer with heading 0 moving from
    /// (0,0) to (1,0) keeps cell (1,1), because (1,1) minus (1,0) is (0,1) and the mask contains
    /// (0,1).
    /// </summary>
    private void MoveContribution(long uid, PeerState old, Cell next, int heading, float now)
    {
        foreach (var offset in footprints[old.Heading])
        {
            var source = new Cell(old.Cell.X + offset.Cell.X, old.Cell.Z + offset.Cell.Z);
            var delta = new Cell(source.X - next.X, source.Z - next.Z);
            FieldTier after;
            if (maskTypes[heading].TryGetValue(delta, out after))
            {
                if (Renewed != null) Renewed(source);
                if (after != offset.Tier) Reclassify(uid, source, offset.Tier, after);
                else if (deferredCells != 0 && policies[source].Deferred) dirty.Add(source);
            }
            else Contribution(uid, source, offset.Tier, false, now);
        }
        foreach (var offset in footprints[heading])
        {
            var target = new Cell(next.X + offset.Cell.X, next.Z + offset.Cell.Z);
            var delta = new Cell(target.X - old.Cell.X, target.Z - old.Cell.Z);
            if (!maskTypes[old.Heading].ContainsKey(delta)) Contribution(uid, target, offset.Tier, true, now);
        }
    }

    /// <summary>
    /// Empty cells with no owner are dropped from policies. Only with discardVacant are they reset
    /// and pooled, and the pool holds at most 1024 policies.
    /// </summary>
    private void Commit(Cell cell, Policy policy)
    {
        pending.Remove(cell);
        if (policy.Owner != policy.Candidate) { policy.Owner = policy.Candidate; Changes.Add(cell); }
        if (policy.Count == 0 && policy.Owner == 0L && policies.Remove(cell) && discardVacant && reusable.Count < 1024)
        {
            policy.Candidate = policy.Owner = policy.Uids = 0L; policy.Count = policy.FastCount = policy.ForwardCount = 0;
            policy.Since = policy.Wait = policy.Deadline = 0f; policy.First = default(Request);
            if (policy.Others != null) policy.Others.Clear(); reusable.Push(policy);
        }
    }

    private void Evaluate(Cell cell, float now)
    {
        var policy = policies[cell];
        if (discardVacant && policy.Count == 0) // Nobody covers this cell
        {
            // Released immediately, without waiting for a deadline.
            SetDeferred(policy, false); policy.Candidate = 0L; Commit(cell, policy); return;
        }
        // A cell now covered only by one peer in a non-Inner tier, and previously shared or
        // deferred, stays with its owner until that peer changes cell or heading. Uids is that
        // peer's uid because Count is one. The cell leaves pending, so no deadline fires
        // meanwhile.
        if (directional && discardVacant && policy.Count == 1 && policy.First.Tier != FieldTier.Inner)
        {
            PeerState peer;
            if ((policy.Deferred || policy.Shared) && previous.TryGetValue(policy.Uids, out peer) && !peer.Refreshed)
            { SetDeferred(policy, true); policy.Candidate = policy.Owner; policy.Wait = FieldWait(policy); pending.Remove(cell); return; }
        }
        SetDeferred(policy, false);
        long candidate = Resolve(policy);
        policy.Shared = policy.Count > 1;
        if (policy.Candidate != candidate)
        {
            // If an earlier handover in a shared cell is still pending, Since is kept so that
            // competing candidates do not restart the wait; otherwise the wait starts now.
            bool overlapping = policy.Owner != policy.Candidate && policy.Candidate != 0L && policy.Count > 1;
            if (!overlapping) policy.Since = now;
            policy.Candidate = candidate;
        }
        float wait = FieldWait(policy);
        // A shorter wait than before, with a candidate to hand over to, is reported through
        // Accelerations.
        if (wait < policy.Wait && policy.Candidate != 0L) Accelerations.Add(cell);
        policy.Wait = wait;
        if (policy.Count > 1 && remembered.Count != 0) Forget(cell);
        // A candidate that already owns the cell, or is pinned to it, is committed without
        // waiting.
        if (policy.Owner == candidate || remembered.Count != 0 && IsRemembered(cell, candidate)) { Commit(cell, policy); return; }
        // With no contributors the deadline is Since plus the field wait; otherwise it is the
        // earliest request deadline.
        policy.Deadline = policy.Since + wait;
        if (policy.Count != 0)
        {
            policy.Deadline = RequestDeadline(policy.First, policy.Since, now);
            if (policy.Others != null) foreach (var other in policy.Others) policy.Deadline = Math.Min(policy.Deadline, RequestDeadline(other, policy.Since, now));
        }
        if (now >= policy.Deadline) Commit(cell, policy);
        else { pending.Add(cell); nextDue = Math.Min(nextDue, policy.Deadline); }
    }

    /// <summary>
    /// The request time is clamped to no later than now and no earlier than the handover start,
    /// then the tier delay is added. With the defaults and Since 10, an Inner request from 8 gives
    /// 10 + 0 = 10, and an Outer request from 12 at time 12 gives 15; the cell takes 10.
    /// </summary>
    private float RequestDeadline(Request request, float since, float now) =>
        Math.Max(Math.Min(request.Since, now), since) + (directional ? request.Tier == FieldTier.Inner ? innerDelay : request.Tier == FieldTier.Forward ? forwardDelay : outerDelay : Delay);

    private void SetDeferred(Policy policy, bool value)
    {
        if (policy.Deferred == value) return;
        policy.Deferred = value; deferredCells += value ? 1 : -1;
    }

    /// <summary>
    /// Zero contributors give 0, one gives its uid, and several give the server when no latency
    /// function is set. Otherwise the current candidate stays if it still contributes and is within
    /// margin: latency 80 against a best of 60 with margin 30 stays, because 80 &lt;= 90.
    /// </summary>
    private long Resolve(Policy policy)
    {
        if (policy.Count == 0) return 0L;
        if (policy.Count == 1) return policy.Uids;
        if (latency == null) return server;
        // Ties go to the lower uid; the margin protects the current owner from measurement jitter.
        long best = policy.First.Uid;
        float bestLatency = latency(best);
        bool current = policy.First.Uid == policy.Candidate;
        if (policy.Others != null) foreach (var other in policy.Others)
        {
            float next = latency(other.Uid);
            if (next < bestLatency || (next == bestLatency && other.Uid < best)) { best = other.Uid; bestLatency = next; }
            current |= other.Uid == policy.Candidate;
        }
        return current && latency(policy.Candidate) <= bestLatency + margin ? policy.Candidate : best;
    }

    /// <summary>
    /// Policies with Count zero can remain while their release is pending, so they are filtered
    /// out.
    /// </summary>
    internal IEnumerable<Cell> CoveredCells
    {
        get
        {
            foreach (var pair in policies) if (pair.Value.Count != 0) yield return pair.Key;
        }
    }

    /// <summary>
    /// The next Update re-evaluates every cell with more than one contributor, because Resolve
    /// depends on latency.
    /// </summary>
    internal void RanksChanged() { ranksDirty = true; }

    /// <summary>
    /// Expects the full peer list each call: any peer missing from it is treated as departed and
    /// its coverage removed. Changes and Accelerations describe only this call.
    /// </summary>
    internal void Update(List<GridPeer> peers, float now)
    {
        Changes.Clear(); Accelerations.Clear();
        dirty.Clear(); seen.Clear(); departed.Clear();
        bool rewound = now < lastTime;
        lastTime = now;
        if (rewound)
        {
            // A clock rewind invalidates stored times. Rebase the pending intervals and
            // rebuild the next checkpoint.
            nextDue = float.PositiveInfinity;
            foreach (var cell in pending)
            {
                var policy = policies[cell]; policy.Since = now; policy.Deadline = now + policy.Wait;
                policy.First.Since = now; if (policy.Others != null) for (int i = 0; i < policy.Others.Count; i++) { var request = policy.Others[i]; request.Since = now; policy.Others[i] = request; }
                nextDue = Math.Min(nextDue, policy.Deadline);
            }
        }
        foreach (var peer in peers)
        {
            // Uid 0 and the server never contribute.
            if (peer.Uid == 0L || peer.Uid == server || !seen.Add(peer.Uid)) continue;
            PeerState last; bool known = previous.TryGetValue(peer.Uid, out last);
            if (known) last.Refreshed = false;
            // A non-finite yaw falls back to the last yaw, or to 0 for a new peer.
            float yaw = Yaw(peer.Yaw, known ? last.Yaw : 0f);
            // Heading order: 0 on non-directional grids, else the peer's valid Coverage index,
            // else the previous heading if the yaw is unusable, else the nearest of 8 headings.
            // For example, yaw 350 gives (350 + 22.5) / 45 = 8, masked to 0.
            int heading = !directional ? 0 : peer.Coverage >= 0 && peer.Coverage < CoverageCount ? peer.Coverage :
                known && (float.IsNaN(peer.Yaw) || float.IsInfinity(peer.Yaw)) ? last.Heading : (int)((yaw + 22.5f) / 45f) & 7;
            // An unchanged peer is skipped, and its Refreshed flag stays false.
            if (known && last.Cell.Equals(peer.Cell) && last.Heading == heading) continue;
            // Must run before last is overwritten, because MoveContribution reads the old cell and
            // heading.
            if (known) MoveContribution(peer.Uid, last, peer.Cell, heading, now);
            else { last = new PeerState(); previous.Add(peer.Uid, last); }
            last.Cell = peer.Cell; last.Yaw = yaw; last.Heading = heading; last.Refreshed = true;
            if (!known) Contribute(peer.Uid, last, true, now);
        }
        foreach (var pair in previous) if (!seen.Contains(pair.Key)) departed.Add(pair.Key);
        foreach (long uid in departed) { Contribute(uid, previous[uid], false, now); previous.Remove(uid); }
        if (ranksDirty)
        {
            // Only shared cells are re-evaluated, since single-contributor cells do not depend on
            // latency.
            foreach (var pair in policies) if (pair.Value.Count > 1) dirty.Add(pair.Key);
            ranksDirty = false;
        }
        foreach (var cell in dirty) Evaluate(cell, now);
        if (pending.Count == 0) { nextDue = float.PositiveInfinity; return; }
        // No pending deadline falls before nextDue, so the scan is skipped.
        if (now < nextDue) return;
        // Copied because Commit removes cells from pending; nextDue is rebuilt from the cells not
        // yet due.
        due.Clear(); foreach (var cell in pending) due.Add(cell);
        nextDue = float.PositiveInfinity;
        foreach (var cell in due)
        {
            Policy policy;
            if (!policies.TryGetValue(cell, out policy)) continue;
            if (now >= policy.Deadline) Commit(cell, policy); else nextDue = Math.Min(nextDue, policy.Deadline);
        }
        due.Clear();
    }

    internal bool Directional { get { return directional; } }
    internal bool HasPeers { get { return previous.Count != 0; } }
    internal int CachedCells { get { return policies.Count; } }
    internal int ReusablePolicies { get { return reusable.Count; } }
    internal int DeferredCells { get { return deferredCells; } }

    /// <summary>
    /// Clamps the delay to [0, 30]; NaN or infinity gives the fallback.
    /// </summary>
    private static float SafeDelay(float value, float fallback) { return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(0f, Math.Min(30f, value)); }

    /// <summary>
    /// Folds yaw into [0, 360), and uses the fallback for non-finite input.
    /// </summary>
    private static float Yaw(float value, float fallback)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
        value %= 360f; return value < 0f ? value + 360f : value;
    }
}
}
