/*
 * Decides which player, or the server, should own each authority cell from a per-frame list of
 * peer positions and headings. A heading index picks a precomputed footprint of offsets tagged
 * Inner, Forward or Outer. Update diffs each peer's old and new footprint into per-cell Policy
 * counters, re-evaluates the touched cells, and commits a candidate once its tier-dependent
 * deadline passes. Each Update rebuilds Changes and Accelerations, while policies, pending
 * deadlines, peer snapshots and remembered owners persist across calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TooManyLags {
  // Peer point in authority-cell coordinates. Yaw is an optional directional
  // orientation and NaN when the caller has no meaningful heading.
  // Coverage is an exact discrete heading; angle code supplies fallbacks only
  // when a caller has no exact occupancy state.
  internal struct GridPeer {
    /// <summary>
    /// Update uses a Coverage from 0 to CoverageCount-1 directly as the footprint index; any other
    /// value makes it derive a heading from Yaw.
    /// </summary>
    internal long Uid; internal Cell Cell; internal float Yaw; internal int Coverage;
    internal GridPeer(long uid, Cell cell, float yaw = 0f, int coverage = -1) { Uid = uid; Cell = cell; Yaw = yaw; Coverage = coverage; }
    internal static GridPeer Covered(long uid, Cell cell, int coverage) { return new GridPeer(uid, cell, float.NaN, coverage); }
  }

  // Bounded-neighborhood authority policy. A cell covered by exactly one
  // player is requested for that player; a cell covered by several players
  // falls back to the server. Ownership moves after a tier-dependent delay.
  // The dictionary stores only covered or still-owned cells.
  internal sealed class AuthorityGrid {
    /// <summary>
    /// Uids is the XOR of every covering uid, so with Count 1 it equals the sole coverer: covering
    /// 5 and 9 gives 12, and removing 9 leaves 12^9 = 5. FastCount and ForwardCount count Inner and
    /// Forward requests, and First plus Others hold one request per coverer.
    /// </summary>
    private sealed class Policy { internal long Candidate, Owner, Uids; internal int Count, FastCount, ForwardCount; internal float Since, Wait, Deadline, CooldownUntil; internal bool Deferred; internal Request First; internal List<Request> Others; }
    private sealed class PeerState { internal Cell Cell; internal float Yaw; internal int Heading; internal bool Refreshed; }
    private struct Offset { internal Cell Cell; internal FieldTier Tier; internal Offset(int x, int z, FieldTier tier) { Cell = new Cell(x, z); Tier = tier; } }
    private struct Request { internal long Uid; internal float Since; internal FieldTier Tier; internal Request(long uid, float since, FieldTier tier) { Uid = uid; Since = since; Tier = tier; } }
    private readonly long server;
    private readonly Dictionary<Cell, Policy> policies = new Dictionary<Cell, Policy>();
    private readonly Stack<Policy> reusable = new Stack<Policy>();
    private readonly Dictionary<long, PeerState> previous = new Dictionary<long, PeerState>();
    /// <summary>
    /// Maps a cell to the player uid whose ownership Evaluate restores without waiting once that
    /// uid is the sole candidate again.
    /// </summary>
    private readonly Dictionary<Cell, long> remembered = new Dictionary<Cell, long>();
    private readonly HashSet<long> seen = new HashSet<long>();
    private readonly List<long> departed = new List<long>();
    private readonly HashSet<Cell> dirty = new HashSet<Cell>();
    private readonly HashSet<Cell> pending = new HashSet<Cell>();
    private readonly List<Cell> due = new List<Cell>();
    internal readonly List<Cell> Changes = new List<Cell>();
    /// <summary>
    /// Indexed by coverage: 0-7 single sectors, 8-15 two adjacent sectors, 16-23 three, 24-55
    /// turning masks; maskTypes holds the same offsets keyed for relative lookups.
    /// </summary>
    private readonly Offset[][] footprints = new Offset[CoverageCount][];
    private readonly Dictionary<Cell, FieldTier>[] maskTypes = new Dictionary<Cell, FieldTier>[CoverageCount];
    internal readonly HashSet<Cell> Accelerations = new HashSet<Cell>();
    internal int Rebuilds, NeighborReads, PlayerUpdates, TimerVisits, PolicyAllocations, PriorityReads;
    private readonly bool directional, discardVacant;
    /// <summary>
    /// nextDue is the earliest pending deadline, or positive infinity when nothing waits, so Update
    /// can skip the deadline sweep until then.
    /// </summary>
    private float innerDelay, outerDelay, forwardDelay, overlapCooldown, nextDue = float.PositiveInfinity;
    private int deferredCells;
    /// <summary>
    /// Lower means more urgent: 0 for any Inner request, 1 for Forward, 2 for outer-only or
    /// non-directional coverage, 3 for uncovered or unknown cells.
    /// </summary>
    internal int WorkPriority(Cell cell) { Policy policy; if (!policies.TryGetValue(cell, out policy) || policy.Count == 0) return 3; if (!directional) return 2; if (policy.FastCount != 0) return 0; return policy.ForwardCount != 0 ? 1 : 2; }
    [Conditional("TML_TEST_METRICS")] private static void Count(ref int counter, int amount) { counter += amount; }
    /// <summary>
    /// A non-finite yaw gives -1, and overlap is clamped to 0-45 degrees, with a non-finite overlap
    /// becoming 30. A yaw near a sector gives 0-7, and inside the overlap band before the next
    /// sector it gives 8+sector. With overlap 30 the band spans offsets 7.5 to 37.5, so yaw 100
    /// (offset 10) gives 10 and yaw 50 (offset 5) gives 1.
    /// </summary>
    internal static int HeadingCoverage(float yaw, float overlapDegrees = 30f) {
      if (float.IsNaN(yaw) || float.IsInfinity(yaw)) return -1; yaw %= 360f; if (yaw < 0f) yaw += 360f;
      int cardinal = (int)(yaw / 45f); float offset = yaw - cardinal * 45f;
      if (float.IsNaN(overlapDegrees) || float.IsInfinity(overlapDegrees)) overlapDegrees = 30f;
      overlapDegrees = Math.Max(0f, Math.Min(45f, overlapDegrees));
      if (overlapDegrees == 0f) return offset < 22.5f ? cardinal : cardinal + 1 & 7;
      float lower = (45f - overlapDegrees) * .5f, upper = (45f + overlapDegrees) * .5f;
      return offset < lower ? cardinal : (offset <= upper ? 8 + cardinal : cardinal + 1 & 7);
    }
    /// <summary>
    /// Builds all footprints once. Forward cells exist only for a directional grid that asks for
    /// forward with a 5x5 or 7x7 pattern. A non-directional grid points indexes 8-55 at the base
    /// masks, because Update then always picks heading 0.
    /// </summary>
    internal AuthorityGrid(long server, float delay, GridCoveragePattern pattern = GridCoveragePattern.Square3x3, bool directional = false, float innerDelay = 0f, float outerDelay = 3f, bool discardVacant = false, bool forward = false, float forwardDelay = .2f, float overlapCooldown = 0f, bool fullRear = false) {
      this.server = server; Delay = delay; this.directional = directional; this.discardVacant = discardVacant;
      this.innerDelay = SafeDelay(innerDelay, 0f); this.outerDelay = SafeDelay(outerDelay, 3f); this.forwardDelay = SafeDelay(forwardDelay, .2f); this.overlapCooldown = SafeDelay(overlapCooldown, 1f);
      int radius = pattern == GridCoveragePattern.Rounded7x7 ? 3 : pattern == GridCoveragePattern.Rounded5x5 ? 2 : 1;
      forward = directional && forward && radius > 1;
      // First build a base eight masks: one-cell radius or rounded-corner circle.
      int[] right = { 0, 1, 1, 1, 0, -1, -1, -1 }; int[] forwardSign = { 1, 1, 0, -1, -1, -1, 0, 1 };
      // Headings 0-7 are the eight compass sectors.
      for (int heading = 0; heading < 8; heading++) {
        List<Offset> footprint = new List<Offset>((radius + 1) * (radius + 1) * 5);
        for (int rightStep = -radius; rightStep <= radius; rightStep++) for (int forwardStep = -radius; forwardStep <= radius; forwardStep++) {
          // right and forwardSign rotate the step into heading-relative axes; for heading 0,
          // alongRight equals forwardStep and alongForward equals -rightStep.
          int alongRight = rightStep * right[heading] + forwardStep * forwardSign[heading], alongForward = -rightStep * forwardSign[heading] + forwardStep * right[heading];
          bool diagonal = right[heading] != 0 && forwardSign[heading] != 0;
          // Fast cells lie two steps out along alongRight. Straight headings take the three cells
          // with alongRight 2 and |alongForward| at most 1, and diagonal headings take three cells
          // near the diagonal.
          bool fast = forward && (diagonal ? (rightStep == 2 * right[heading] && (forwardStep == forwardSign[heading] || forwardStep == 2 * forwardSign[heading])) || (rightStep == right[heading] && forwardStep == 2 * forwardSign[heading]) : alongRight == 2 && Math.Abs(alongForward) <= 1);
          // Rounded patterns keep offsets whose squared distance is at most radius*(radius+1). For
          // radius 2 the limit is 6, so (2,1) at 5 stays and corner (2,2) at 8 goes, leaving 21 of
          // 25. Fast cells bypass this cut.
          if (radius != 1 && rightStep * rightStep + forwardStep * forwardStep > radius * (radius + 1) && !fast) continue;
          // Without fullRear, directional masks drop every cell with alongRight below -1, plus the
          // three cells at alongRight -1 nearest the axis.
          if (directional && !fullRear && alongRight < 0 && (alongRight < -1 || Math.Abs(alongForward) <= 1)) continue;
          bool inner = false;
          if (directional) {
            if (fullRear) inner = Math.Abs(rightStep) <= 1 && Math.Abs(forwardStep) <= 1;
            else if (right[heading] == 0 || forwardSign[heading] == 0) inner = alongRight >= 0 && alongRight <= 1 && Math.Abs(alongForward) <= 1;
            else inner = (rightStep == 0 && forwardStep == 0) || (alongRight == 0 && Math.Abs(rightStep) == 1 && Math.Abs(forwardStep) == 1) || rightStep == right[heading] && forwardStep == forwardSign[heading] || rightStep == right[heading] && forwardStep == 0 || (rightStep == 0 && forwardStep == forwardSign[heading]);
          }
          footprint.Add(new Offset(rightStep, forwardStep, inner ? FieldTier.Inner : fast ? FieldTier.Forward : FieldTier.Outer));
        }
        footprints[heading] = footprint.ToArray(); var mask = new Dictionary<Cell, FieldTier>(footprint.Count);
        foreach (Offset covered in footprint) mask.Add(covered.Cell, covered.Tier); maskTypes[heading] = mask;
      }
      FieldTier existing; List<Offset> merged;
      for (int steps = 2; steps <= 3; steps++) for (int step = 0; step < 8; step++) {
        // With steps 2, headings 8-15 merge sector step+1 into sector step; with steps 3, headings
        // 16-23 merge sector step+2 into the 8-15 mask, matching HeadingCoverage's 8+sector band.
        int heading = (steps - 1) * 8 + step, previousHeading = (steps - 2) * 8 + step;
        if (!directional) { footprints[heading] = footprints[step]; maskTypes[heading] = maskTypes[step]; continue; }
        // Wider masks merge the previous width with the next sector's footprint; inner cells win.
        var forwardMask = new Dictionary<Cell, FieldTier>(maskTypes[previousHeading]);
        // An incoming cell is added when new and overwrites only when it is Inner; otherwise the
        // tier already in the mask stays.
        foreach (Offset covered in footprints[(step + steps - 1) & 7]) if (!forwardMask.TryGetValue(covered.Cell, out existing) || covered.Tier == FieldTier.Inner || existing == FieldTier.Forward && covered.Tier == FieldTier.Forward) forwardMask[covered.Cell] = covered.Tier;
        merged = new List<Offset>(forwardMask.Count);
        foreach (var covered in forwardMask) merged.Add(new Offset(covered.Key.X, covered.Key.Z, covered.Value));
        footprints[heading] = merged.ToArray(); maskTypes[heading] = forwardMask;
      }
      // Turning masks add a neighbouring sector's footprint as outer cells.
      for (int step = 0; step < 16; step++) for (int rear = 0; rear < 2; rear++) {
        // Turning masks occupy 24-39 (rear 0) and 40-55 (rear 1); step 0-15 picks the one- or
        // two-sector base mask.
        int heading = 24 + rear * 16 + step;
        if (!directional) { footprints[heading] = footprints[step]; maskTypes[heading] = maskTypes[step]; continue; }
        int cardinal = step & 7;
        // Rear 0 adds the sector after the base mask's last sector (cardinal+1 for steps below 8,
        // cardinal+2 above); rear 1 adds the sector before the cardinal.
        int current = rear == 0 ? cardinal + (step < 8 ? 1 : 2) & 7 : cardinal + 7 & 7;
        var rearMask = new Dictionary<Cell, FieldTier>(maskTypes[step]);
        foreach (Offset covered in footprints[current]) if (!rearMask.ContainsKey(covered.Cell)) rearMask.Add(covered.Cell, FieldTier.Outer);
        merged = new List<Offset>(rearMask.Count);
        foreach (var covered in rearMask) merged.Add(new Offset(covered.Key.X, covered.Key.Z, covered.Value));
        footprints[heading] = merged.ToArray(); maskTypes[heading] = rearMask;
      }
    }
    private static float SafeDelay(float value, float fallback) { return !float.IsNaN(value) && !float.IsInfinity(value) ? Math.Max(0f, Math.Min(30f, value)) : fallback; }
    internal void ConfigureDelays(float full, float inner, float forward, float outer) { Delay = SafeDelay(full, 2f); innerDelay = SafeDelay(inner, 0f); forwardDelay = SafeDelay(forward, .2f); outerDelay = SafeDelay(outer, 3f); }
    internal void ConfigureOverlapCooldown(float seconds) { overlapCooldown = SafeDelay(seconds, 1f); }
    private static float Yaw(float value, float fallback) { if (float.IsNaN(value) || float.IsInfinity(value)) return fallback; value %= 360f; return value < 0f ? value + 360f : value; }
    internal long Owner(Cell cell) { Policy policy; return policies.TryGetValue(cell, out policy) ? policy.Owner : 0L; }
    internal long Candidate(Cell cell) { Policy policy; return policies.TryGetValue(cell, out policy) ? policy.Candidate : 0L; }
    internal bool Covered(Cell cell) { Policy policy; return policies.TryGetValue(cell, out policy) && policy.Count != 0; }
    /// <summary>
    /// Picks the shortest tier delay among current requests. With defaults inner 0, forward .2 and
    /// outer 3: Forward alone gives .2, Forward plus Outer .2, Outer alone 3, Inner plus Outer 0.
    /// Non-directional grids always use Delay.
    /// </summary>
    private float FieldWait(Policy policy) { if (!directional) return Delay; if (policy.ForwardCount != 0) { float wait = forwardDelay; if (policy.FastCount != 0) wait = Math.Min(wait, innerDelay); if (policy.Count > policy.FastCount + policy.ForwardCount) wait = Math.Min(wait, outerDelay); return wait; } if (policy.FastCount == 0) return outerDelay; return policy.FastCount == policy.Count ? innerDelay : Math.Min(innerDelay, outerDelay); }
    internal float Wait(Cell cell) { Policy policy; return policies.TryGetValue(cell, out policy) ? FieldWait(policy) : directional ? outerDelay : Delay; }
    internal float Remaining(Cell cell, float now) { Policy policy; return policies.TryGetValue(cell, out policy) && policy.Owner != policy.Candidate ? Math.Max(0f, policy.Deadline - now) : 0f; }
    // Remembered owners regain a cell immediately once they are its candidate again.
    internal bool IsRemembered(Cell cell, long uid) { long owner; return uid != 0 && uid != server && remembered.TryGetValue(cell, out owner) && owner == uid; }
    internal void Remember(Cell cell, long uid) { if (uid != 0 && uid != server && Owner(cell) == uid && Candidate(cell) == uid) remembered[cell] = uid; }
    internal void Forget(Cell cell) { remembered.Remove(cell); }
    internal int RememberedCells { get { return remembered.Count; } }

    /// <summary>
    /// Applies or withdraws one contribution for each offset of the peer's current footprint, so
    /// state.Cell and Heading must already hold the footprint being added or withdrawn.
    /// </summary>
    private void Contribute(long uid, PeerState peer, bool add, float now) {
      foreach (Offset offset in footprints[peer.Heading]) { Contribution(uid, new Cell(peer.Cell.X + offset.Cell.X, peer.Cell.Z + offset.Cell.Z), offset.Tier, add, now); }
    }
    private void Contribution(long uid, Cell cell, FieldTier tier, bool add, float now) {
      Policy policy; if (!policies.TryGetValue(cell, out policy)) { policy = reusable.Count != 0 ? reusable.Pop() : new Policy(); policies.Add(cell, policy); }
      policy.Count += add ? 1 : -1; policy.Uids ^= uid; if (tier == FieldTier.Inner) policy.FastCount += add ? 1 : -1; else if (tier == FieldTier.Forward) policy.ForwardCount += add ? 1 : -1;
      if (add) {
        Request request = new Request(uid, now, tier);
        if (policy.Count == 1) policy.First = request;
        else { if (policy.Others == null) policy.Others = new List<Request>(1); policy.Others.Add(request); }
        // Another player's request clears a remembered owner for this cell.
        long forgotten; if (remembered.Count != 0 && remembered.TryGetValue(cell, out forgotten) && forgotten != uid) remembered.Remove(cell);
      } else if (policy.First.Uid == uid) {
        if (policy.Others != null && policy.Others.Count != 0) { int last = policy.Others.Count - 1; policy.First = policy.Others[last]; policy.Others.RemoveAt(last); }
        else policy.First = default(Request);
      } else if (policy.Others != null) for (int i = 0; i < policy.Others.Count; i++) if (policy.Others[i].Uid == uid) { policy.Others.RemoveAt(i); break; }
      // Every changed contribution can affect candidate and deadline.
      dirty.Add(cell); if (add && Renewed != null) Renewed(cell);
    }
    /// <summary>
    /// Moves one coverer's request between tier counters without touching Count or Uids; Request is
    /// a struct, so the list entry is copied, edited and written back.
    /// </summary>
    private void Reclassify(long uid, Cell cell, FieldTier before, FieldTier after) {
      Policy policy = policies[cell];
      if (before == FieldTier.Inner) policy.FastCount--; else if (before == FieldTier.Forward) policy.ForwardCount--;
      if (after == FieldTier.Inner) policy.FastCount++; else if (after == FieldTier.Forward) policy.ForwardCount++;
      if (policy.First.Uid == uid) policy.First.Tier = after;
      else if (policy.Others != null) for (int i = 0; i < policy.Others.Count; i++) if (policy.Others[i].Uid == uid) { Request request = policy.Others[i]; request.Tier = after; policy.Others[i] = request; break; }
      dirty.Add(cell);
    }
    /// <summary>
    /// Diffs a moving peer's footprints. Offsets in both keep their request and start time and are
    /// re-tiered only when needed, old-only offsets are withdrawn, and new-only ones are added.
    /// Membership is tested by converting each absolute cell to the other position's relative
    /// offset.
    /// </summary>
    private void MoveContribution(long uid, PeerState old, Cell next, int heading, float now) {
      Cell cell; FieldTier tier;
      // A kept deferred cell is marked dirty so its deferral is reconsidered now that the peer has
      // moved.
      foreach (Offset offset in footprints[old.Heading]) { cell = new Cell(old.Cell.X + offset.Cell.X, old.Cell.Z + offset.Cell.Z); if (maskTypes[heading].TryGetValue(new Cell(cell.X - next.X, cell.Z - next.Z), out tier)) { if (Renewed != null) Renewed(cell); if (tier != offset.Tier) Reclassify(uid, cell, offset.Tier, tier); else if (deferredCells != 0 && policies[cell].Deferred) dirty.Add(cell); } else Contribution(uid, cell, offset.Tier, false, now); }
      foreach (Offset offset in footprints[heading]) { cell = new Cell(next.X + offset.Cell.X, next.Z + offset.Cell.Z); if (!maskTypes[old.Heading].ContainsKey(new Cell(cell.X - old.Cell.X, cell.Z - old.Cell.Z))) Contribution(uid, cell, offset.Tier, true, now); }
    }
    /// <summary>
    /// Applies the candidate as owner. A directional server takeover of a cell covered by several
    /// players starts the overlap cooldown and marks the policy deferred.
    /// </summary>
    private void Commit(Cell cell, Policy policy) {
      pending.Remove(cell); if (policy.Owner != policy.Candidate) { policy.Owner = policy.Candidate; Changes.Add(cell);
        if (directional && policy.Owner == server && policy.Count > 1 && overlapCooldown > 0f) { policy.CooldownUntil = lastTime + overlapCooldown; SetDeferred(policy, true); } }
      // Vacant, unowned cells leave the dictionary; a bounded pool keeps
      // their objects for reuse.
      if (policy.Count == 0 && policy.Owner == 0 && policies.Remove(cell) && discardVacant && reusable.Count < 1024) {
        policy.Candidate = policy.Owner = policy.Uids = 0L; policy.Count = policy.FastCount = policy.ForwardCount = 0;
        policy.Since = policy.Wait = policy.Deadline = policy.CooldownUntil = 0f; policy.First = default(Request);
        if (policy.Others != null) policy.Others.Clear(); reusable.Push(policy);
      }
    }
    /// <summary>
    /// Recomputes candidate and deadline for one dirty cell and either commits at once or queues
    /// the cell in pending.
    /// </summary>
    private void Evaluate(Cell cell, float now) {
      Policy policy = policies[cell];
      // With discardVacant, an uncovered cell is released at once: candidate 0 is committed and
      // the policy leaves the dictionary.
      if (discardVacant && policy.Count == 0) { SetDeferred(policy, false); policy.Candidate = 0L; Commit(cell, policy); return; }
      // During an overlap cooldown a covered cell keeps the server as candidate until
      // CooldownUntil; once the cooldown passes or the cell empties, the cooldown is cleared and
      // normal evaluation continues.
      if (policy.CooldownUntil != 0f) { if (policy.Count != 0 && now < policy.CooldownUntil) { policy.Candidate = server; policy.Deadline = policy.CooldownUntil; pending.Add(cell); nextDue = Math.Min(nextDue, policy.Deadline); return; } policy.CooldownUntil = 0f; }
      PeerState state;
      // When one non-Inner coverer remains, the candidate was the server or the cell was already
      // deferred, and that peer did not move in this Update, the current owner is kept and the
      // cell stays out of pending until the peer moves.
      if (directional && discardVacant && policy.Count == 1 && policy.First.Tier != FieldTier.Inner && (policy.Deferred || policy.Candidate == server) && previous.TryGetValue(policy.Uids, out state) && !state.Refreshed) { SetDeferred(policy, true); policy.Candidate = policy.Owner; policy.Wait = FieldWait(policy); pending.Remove(cell); return; }
      SetDeferred(policy, false);
      long candidate = policy.Count > 1 ? server : policy.Count == 1 ? policy.Uids : 0L;
      // Since restarts on a new candidate, except when a pending handoff to a player turns into a
      // server candidate; the original start then stands, so contention does not lengthen the
      // wait.
      if (policy.Candidate != candidate) { bool transfer = policy.Owner != policy.Candidate && policy.Candidate != 0L && candidate == server; if (!transfer) policy.Since = now; policy.Candidate = candidate; }
      // Pacing may accelerate, never reset. This preserves a nearly expired
      // fast deadline while a slower outer request keeps arriving.
      float wait = FieldWait(policy);
      if (wait < policy.Wait && policy.Candidate != 0L) Accelerations.Add(cell);
      policy.Wait = wait; if (candidate == server && remembered.Count != 0) Forget(cell);
      // Candidates that already own the cell or are remembered for it commit without waiting.
      if (policy.Owner == candidate || (remembered.Count != 0 && IsRemembered(cell, candidate))) { Commit(cell, policy); return; }
      // This deadline stands only for uncovered cells; with coverers it is replaced by the
      // earliest per-request deadline.
      policy.Deadline = policy.Since + wait;
      if (policy.Count != 0) { policy.Deadline = RequestDeadline(policy.First, policy.Since, now); if (policy.Others != null) foreach (Request request in policy.Others) policy.Deadline = Math.Min(policy.Deadline, RequestDeadline(request, policy.Since, now)); }
      if (now >= policy.Deadline) Commit(cell, policy);
      else { pending.Add(cell); nextDue = Math.Min(nextDue, policy.Deadline); }
    }
    /// <summary>
    /// Each request counts from its own start, clamped between the policy's Since and now, plus its
    /// tier delay. With Since 10, an outer request from 12 at delay 3 gives 15 and an inner request
    /// from 11 at delay 0 gives 11, so a check at 13 commits.
    /// </summary>
    private float RequestDeadline(Request request, float since, float now) { return Math.Max(Math.Min(request.Since, now), since) + (directional ? request.Tier == FieldTier.Inner ? innerDelay : request.Tier == FieldTier.Forward ? forwardDelay : outerDelay : Delay); }

    private void SetDeferred(Policy policy, bool value) { if (policy.Deferred == value) return; policy.Deferred = value; deferredCells += value ? 1 : -1; }
    /// <summary>
    /// Call once per frame with the full peer list; known peers missing from the list are treated
    /// as departed and their coverage is withdrawn.
    /// </summary>
    internal void Update(List<GridPeer> peers, float now) {
      Changes.Clear(); Accelerations.Clear(); dirty.Clear(); seen.Clear(); departed.Clear();
      bool frameReset = now < lastTime; lastTime = now;
      if (frameReset) {
        // A clock that moves backward restarts live deadlines, request ages
        // and cooldowns from the new time instead of treating them as expired.
        nextDue = float.PositiveInfinity;
        foreach (Cell cell in pending) { Policy policy = policies[cell]; policy.Since = now; policy.Deadline = now + policy.Wait; policy.First.Since = now; if (policy.Others != null) for (int j = 0; j < policy.Others.Count; j++) { Request request = policy.Others[j]; request.Since = now; policy.Others[j] = request; } nextDue = Math.Min(nextDue, policy.Deadline); }
        foreach (Policy policy in policies.Values) if (policy.CooldownUntil != 0f) policy.CooldownUntil = now + overlapCooldown;
      }
      bool changed = false;
      foreach (GridPeer peer in peers) {
        // Uid 0, the server uid and repeated uids are skipped, so only the first entry for a uid
        // counts.
        if (peer.Uid == 0 || peer.Uid == server || !seen.Add(peer.Uid)) continue;
        PeerState state; bool known = previous.TryGetValue(peer.Uid, out state);
        if (known) state.Refreshed = false;
        float yaw = Yaw(peer.Yaw, known ? state.Yaw : 0f);
        // Explicit Coverage wins. Otherwise a non-finite yaw keeps a known peer's heading, and a
        // finite yaw rounds to the nearest of eight sectors: yaw 350 gives (int)(372.5/45) = 8,
        // which wraps to 0.
        int heading = !directional ? 0 : peer.Coverage >= 0 && peer.Coverage < CoverageCount ? peer.Coverage : known && (float.IsNaN(peer.Yaw) || float.IsInfinity(peer.Yaw)) ? state.Heading : ((int)((yaw + 22.5f) / 45f)) & 7;
        if (known && state.Cell.Equals(peer.Cell) && state.Heading == heading) continue;
        if (known) MoveContribution(peer.Uid, state, peer.Cell, heading, now);
        else { state = new PeerState(); previous.Add(peer.Uid, state); }
        // New peers are added only after Cell and Heading are stored, since Contribute reads them.
        state.Cell = peer.Cell; state.Yaw = yaw; state.Heading = heading; state.Refreshed = true; if (!known) Contribute(peer.Uid, state, true, now);
        changed = true;
      }
      // Departed uids are gathered first because previous cannot be changed while it is being
      // enumerated.
      foreach (KeyValuePair<long, PeerState> old in previous) if (!seen.Contains(old.Key)) departed.Add(old.Key);
      foreach (long uid in departed) { Contribute(uid, previous[uid], false, now); previous.Remove(uid); changed = true; }
      // Dirty cells are evaluated only after all adds and removals, so each sees its final
      // coverage.
      if (changed) foreach (Cell cell in dirty) Evaluate(cell, now);

      if (pending.Count == 0) { nextDue = float.PositiveInfinity; return; }
      if (now < nextDue) return;
      // Commit and Evaluate remove entries from pending, so the sweep walks a copy.
      due.Clear(); foreach (Cell cell in pending) due.Add(cell);
      nextDue = float.PositiveInfinity;
      // Expired cells still under a cooldown are re-evaluated, which clears the cooldown and
      // evaluates them normally, while other expired cells commit their candidate. Deadlines not
      // yet reached rebuild nextDue.
      foreach (Cell cell in due) { Policy policy; if (!policies.TryGetValue(cell, out policy)) continue; if (now >= policy.Deadline) { if (policy.CooldownUntil != 0f) Evaluate(cell, now); else Commit(cell, policy); } else nextDue = Math.Min(nextDue, policy.Deadline); }
      due.Clear();
    }
    internal bool Directional { get { return directional; } }
    internal bool HasPeers { get { return previous.Count != 0; } }
    internal int CachedCells { get { return policies.Count; } }
    internal int ReusablePolicies { get { return reusable.Count; } }
    internal int DeferredCells { get { return deferredCells; } }
    /// <summary>
    /// Invoked for each cell a peer newly covers, or keeps covering while it moves.
    /// </summary>
    internal System.Action<Cell> Renewed;
    private float lastTime;
    internal float Delay;
    internal const int CoverageCount = 56;
  }
}
