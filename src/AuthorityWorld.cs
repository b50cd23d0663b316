/*
 * Keeps authority nodes grouped into per-cell buckets and holds them in a pending set, each with a
 * NotBefore time, until the AuthorityGrid owner of their cell can be applied to them. Add, Move,
 * Changed, Received and RenewRequest queue nodes. Tick updates the grid from peers, requeues the
 * nodes of cells whose ownership changed, then drains due nodes in four priority lanes through
 * node.Apply. With keepOnExit, each bucket counts nodes not yet confirmed for its target owner; at
 * zero the grid remembers that owner, so later unchanged reports for the cell can be skipped.
 */
using System;

namespace TooManyLags;

internal sealed class AuthorityWorld
{
    /// <summary>
    /// Holds the nodes of one cell; Target is the owner they are being confirmed for, or zero when
    /// there is nothing to confirm.
    /// </summary>
    internal sealed class ObjectBucket
    {
        internal readonly System.Collections.Generic.HashSet<AuthorityNode> Nodes =
            new System.Collections.Generic.HashSet<AuthorityNode>();
        /// <summary>
        /// Zero whenever keepOnExit is off or the cell's owner is this server, so confirmation
        /// counting only runs for other owners.
        /// </summary>
        internal long Target;
        /// <summary>
        /// Counts nodes whose ConfirmedFieldOwner differs from Target. For example, three nodes in
        /// a cell owned by peer 5 give 3; each Applied result through Confirm lowers it, and at 0
        /// Certify remembers peer 5.
        /// </summary>
        internal int Unconfirmed;
        /// <summary>
        /// PriorityCached and Priority form a one-pass cache, filled by BatchPriority and reset by
        /// ClearPriorityBatch.
        /// </summary>
        internal bool PriorityCached;
        internal int Priority;
    }

    internal readonly AuthorityGrid Grid;
    internal System.Action PriorityLaneCompleted;
    private readonly bool keepOnExit;
    private readonly long server;
    private readonly System.Collections.Generic.Dictionary<Cell, ObjectBucket> buckets =
        new System.Collections.Generic.Dictionary<Cell, ObjectBucket>();
    private readonly System.Collections.Generic.HashSet<AuthorityNode> pending =
        new System.Collections.Generic.HashSet<AuthorityNode>();
    private readonly
        System.Collections.Generic.List<ObjectBucket> priorityBuckets =
        new System.Collections.Generic.List<ObjectBucket>();
    /// <summary>
    /// One list per priority lane, drained in index order; BatchPriority's result indexes this
    /// array, so it must lie between 0 and 3.
    /// </summary>
    private readonly System.Collections.Generic.List<AuthorityNode>[] work =
        new[]
        {
            new System.Collections.Generic.List<AuthorityNode>(),
            new System.Collections.Generic.List<AuthorityNode>(),
            new System.Collections.Generic.List<AuthorityNode>(),
            new System.Collections.Generic.List<AuthorityNode>()
        };
    /// <summary>
    /// Last Tick time, used to notice the clock running backwards.
    /// </summary>
    private float lastTime;

    internal AuthorityWorld(
        long server,
        float delay,
        GridCoveragePattern pattern =
            GridCoveragePattern.Square3x3,
        bool keepOnExit = true,
        bool directional = false,
        float innerDelay = 0f,
        float outerDelay = 3f,
        bool forward = false,
        float forwardDelay = .2f,
        float overlapCooldown = 0f)
    {
        Grid = new AuthorityGrid(
            server,
            delay,
            pattern,
            directional,
            innerDelay,
            outerDelay,
            keepOnExit,
            forward,
            forwardDelay,
            overlapCooldown,
            !keepOnExit);
        this.keepOnExit = keepOnExit;
        this.server = server;
    }

    /// <summary>
    /// A node already in its bucket leaves early, so it is neither counted nor queued twice. With
    /// schedule false the node is indexed but marked unmanaged and not added to pending.
    /// </summary>
    internal void Add(AuthorityNode node, float now, bool schedule = true)
    {
        node.Removed = false;
        var bucket = Bucket(node.Cell);
        if (!bucket.Nodes.Add(node))
            return;
        node.IndexedBucket = bucket;
        node.ConfirmedFieldOwner = 0;
        if (bucket.Target != 0) ++bucket.Unconfirmed;
        // Forgetting the remembered owner makes Tick process the next ownership report for this
        // cell instead of skipping it.
        if (keepOnExit) Grid.Forget(node.Cell);
        if (schedule)
            Queue(node, now);
        else
            node.Managed = false;
    }

    internal void Remove(AuthorityNode node)
    {
        Detach(node);
        node.Removed = true;
        node.Managed = false;
        pending.Remove(node);
    }

    /// <summary>
    /// Moving a removed node, or moving to the same cell, does nothing. Otherwise the node counts
    /// as unconfirmed in its new bucket and waits Grid.Wait(next) before it is applied.
    /// </summary>
    internal void Move(
        AuthorityNode node,
        Cell next,
        float now,
        bool schedule = true)
    {
        if (node.Removed || node.Cell.Equals(next)) return;
        Detach(node);
        node.Cell = next;
        var bucket = Bucket(next);
        bucket.Nodes.Add(node);
        node.IndexedBucket = bucket;
        node.ConfirmedFieldOwner = 0;
        if (bucket.Target != 0) ++bucket.Unconfirmed;
        if (keepOnExit) Grid.Forget(next);
        if (schedule)
            Queue(node, now + Grid.Wait(next));
        else
        {
            // Without scheduling the node also leaves pending, so a wait set for its old cell
            // cannot fire.
            pending.Remove(node);
            node.Managed = false;
        }
    }

    internal void Changed(
        AuthorityNode node,
        float now,
        bool schedule = true)
    {
        if (node.Removed) return;
        Invalidate(node);
        if (schedule)
            Queue(node, now + Grid.Wait(node.Cell));
        else
        {
            pending.Remove(node);
            node.Managed = false;
        }
    }

    /// <summary>
    /// Math.Max keeps any later NotBefore already set, so received data never pulls a node ahead of
    /// its wait.
    /// </summary>
    internal void Received(AuthorityNode node, float now)
    {
        if (node.Removed) return;
        Invalidate(node);
        Queue(node, Math.Max(now, node.NotBefore));
    }

    /// <summary>
    /// Unlike Received, this requeues for immediate application whatever NotBefore was before.
    /// </summary>
    internal void RenewRequest(AuthorityNode node, float now)
    {
        if (node.Removed) return;
        Invalidate(node);
        Queue(node, now);
    }

    internal void Tick(System.Collections.Generic.List<GridPeer> peers, float now)
    {
        // With no peers, no cached cells and nothing pending, the grid's change sets are cleared
        // without an update, so they cannot leak into a later tick.
        if (peers.Count == 0 && !Grid.HasPeers && Grid.CachedCells == 0 &&
            pending.Count == 0)
        {
            Grid.Changes.Clear();
            Grid.Accelerations.Clear();
            return;
        }
        // When time has gone backwards, every pending wait restarts from now, so no node sits
        // behind a NotBefore that lies in the future.
        if (now < lastTime)
            foreach (var node in pending)
                node.NotBefore = now + Grid.Wait(node.Cell);
        lastTime = now;
        Grid.Update(peers, now);
        foreach (var cell in Grid.Changes)
        {
            // With keepOnExit, a cell that has no owner keeps its previous target.
            if (keepOnExit && Grid.Owner(cell) == 0) continue;
            if (!buckets.TryGetValue(cell, out var bucket)) continue;
            var owner = Grid.Owner(cell);
            // Skips a report that only repeats an owner already remembered and fully confirmed for
            // this bucket.
            if (keepOnExit && Grid.IsRemembered(cell, owner) &&
                bucket.Target == owner && bucket.Unconfirmed == 0)
                continue;
            bucket.Target = keepOnExit && owner != server ? owner : 0;
            // Every node's confirmation is reset below, so all of them count as unconfirmed again.
            bucket.Unconfirmed = bucket.Target == 0 ? 0 : bucket.Nodes.Count;
            bool directionalRetry = false;
            float directionalWait = 0f;
            foreach (var node in bucket.Nodes)
            {
                node.ConfirmedFieldOwner = 0;
                // A node waiting for its field timer is released at once, because the owner it was
                // waiting on has changed.
                if (node.WaitingForFieldTimer)
                {
                    node.WaitingForFieldTimer = false;
                    node.NotBefore = now;
                }
                // Nodes not yet pending become due now. Already-pending nodes in directional mode
                // are only brought forward to now plus the cell's wait, which is computed once per
                // cell.
                if (pending.Add(node))
                    node.NotBefore = now;
                else if (Grid.Directional)
                {
                    if (!directionalRetry)
                    {
                        directionalWait = Grid.Wait(cell);
                        directionalRetry = true;
                    }
                    node.NotBefore = Math.Min(
                        node.NotBefore,
                        now + directionalWait);
                }
            }
        }
        if (pending.Count == 0) return;
        // Cleared before and, in finally, after filling the lanes, so cached bucket priorities
        // last exactly one sorting pass.
        ClearPriorityBatch();
        try
        {
            foreach (var node in pending)
                work[BatchPriority(node)].Add(node);
        }
        finally
        {
            ClearPriorityBatch();
        }
        try
        {
            foreach (var lane in work)
            {
                foreach (var node in lane)
                {
                    // Skips nodes that were removed, or taken out of pending, after the lanes were
                    // filled.
                    if (node.Removed || !pending.Contains(node)) continue;
                    // An accelerated cell can shorten a node's remaining wait to the cell's
                    // current Wait, but never lengthens it.
                    if (Grid.Accelerations.Count != 0 &&
                        Grid.Accelerations.Contains(node.Cell))
                        node.NotBefore = Math.Min(
                            node.NotBefore,
                            now + Grid.Wait(node.Cell));
                    if (now < node.NotBefore) continue;
                    // A Pending result keeps the node queued and any other result removes it.
                    // Dropped also unmanages it, and Applied under keepOnExit confirms the target.
                    var result = node.Apply(Grid.Owner(node.Cell));
                    if (result != ApplyResult.Pending) pending.Remove(node);
                    if (result == ApplyResult.Dropped) node.Managed = false;
                    else if (result == ApplyResult.Applied &&
                        keepOnExit && !node.Removed)
                        Confirm(node);
                }
                // Fires once after each non-empty lane, even when none of that lane's nodes was
                // due.
                if (lane.Count != 0 && PriorityLaneCompleted != null)
                    PriorityLaneCompleted();
            }
        }
        finally
        {
            // Lanes are emptied even if Apply throws, so stale nodes never reach the next tick.
            foreach (var lane in work) lane.Clear();
        }
    }

    /// <summary>
    /// Dismiss also withdraws confirmation and unmanages the node; Suspend below only takes it out
    /// of pending and leaves its bucket state intact.
    /// </summary>
    internal void Dismiss(AuthorityNode node)
    {
        Invalidate(node);
        pending.Remove(node);
        node.Managed = false;
    }

    internal void Suspend(AuthorityNode node)
    {
        pending.Remove(node);
    }

    /// <summary>
    /// The wait ends when Grid.Remaining for the cell elapses, or earlier if Tick sees the cell's
    /// owner change.
    /// </summary>
    internal void WaitForFieldTimer(AuthorityNode node, float now)
    {
        node.WaitingForFieldTimer = true;
        node.NotBefore = now + Grid.Remaining(node.Cell, now);
    }

    /// <summary>
    /// Lone or unindexed nodes ask the grid directly. Shared buckets ask once per pass and are
    /// registered, so ClearPriorityBatch can reset them.
    /// </summary>
    internal int BatchPriority(AuthorityNode node)
    {
        var bucket = node.IndexedBucket;
        if (bucket == null || bucket.Nodes.Count == 1)
            return Grid.WorkPriority(node.Cell);
        if (!bucket.PriorityCached)
        {
            bucket.Priority = Grid.WorkPriority(node.Cell);
            bucket.PriorityCached = true;
            priorityBuckets.Add(bucket);
        }
        return bucket.Priority;
    }

    internal void ClearPriorityBatch()
    {
        foreach (var bucket in priorityBuckets)
            bucket.PriorityCached = false;
        priorityBuckets.Clear();
    }

    private void Queue(AuthorityNode node, float at)
    {
        node.WaitingForFieldTimer = false;
        node.NotBefore = at;
        pending.Add(node);
    }

    /// <summary>
    /// Forgets the remembered owner so Tick reprocesses the cell. If the node had confirmed the
    /// bucket's current target, that confirmation is withdrawn and the bucket counts the node
    /// again.
    /// </summary>
    private void Invalidate(AuthorityNode node)
    {
        if (!keepOnExit) return;
        Grid.Forget(node.Cell);
        if (!buckets.TryGetValue(node.Cell, out var bucket) ||
            bucket.Target == 0 || node.ConfirmedFieldOwner != bucket.Target)
            return;
        node.ConfirmedFieldOwner = 0;
        ++bucket.Unconfirmed;
    }

    /// <summary>
    /// Confirms only when the bucket has a target that the node has not yet confirmed and can
    /// remember; this may complete the bucket through Certify.
    /// </summary>
    private void Confirm(AuthorityNode node)
    {
        if (!buckets.TryGetValue(node.Cell, out var bucket) ||
            bucket.Target == 0 || node.ConfirmedFieldOwner == bucket.Target ||
            !node.CanRemember(bucket.Target))
            return;
        node.ConfirmedFieldOwner = bucket.Target;
        --bucket.Unconfirmed;
        Certify(node.Cell, bucket);
    }

    private void Certify(Cell cell, ObjectBucket bucket)
    {
        if (keepOnExit && bucket.Target != 0 && bucket.Unconfirmed == 0)
            Grid.Remember(cell, bucket.Target);
    }

    /// <summary>
    /// When an unconfirmed node leaves, the count drops, which may let the remaining nodes certify
    /// the owner. A bucket left empty is deleted and its cell forgotten.
    /// </summary>
    private void Detach(AuthorityNode node)
    {
        if (!buckets.TryGetValue(node.Cell, out var bucket) ||
            !bucket.Nodes.Remove(node)) return;
        node.IndexedBucket = null;
        var unconfirmed = bucket.Target != 0 &&
            node.ConfirmedFieldOwner != bucket.Target;
        if (unconfirmed) --bucket.Unconfirmed;
        node.ConfirmedFieldOwner = 0;
        if (bucket.Nodes.Count == 0)
        {
            buckets.Remove(node.Cell);
            Grid.Forget(node.Cell);
        }
        else if (unconfirmed)
            Certify(node.Cell, bucket);
    }

    /// <summary>
    /// A new bucket takes its target from the grid's current owner, or zero for this server or
    /// without keepOnExit.
    /// </summary>
    private ObjectBucket Bucket(Cell cell)
    {
        if (!buckets.TryGetValue(cell, out var bucket))
        {
            var owner = Grid.Owner(cell);
            bucket = new ObjectBucket
            {
                Target = keepOnExit && owner != server ? owner : 0
            };
            buckets.Add(cell, bucket);
        }
        return bucket;
    }

    internal int BucketCount => buckets.Count;
    internal int PendingCount => pending.Count;
    /// <summary>
    /// Calls to Count are removed at compile time unless TML_TEST_METRICS is defined.
    /// </summary>
    [System.Diagnostics.Conditional("TML_TEST_METRICS")]
    private static void Count(ref int counter, int amount)
    {
        counter += amount;
    }
    internal int Attempts;
    internal int SkippedCells;
}
