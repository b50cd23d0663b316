/*
 * Carries out ownership handoffs of objects between peers. Request stores a Job per object id
 * holding a HandoffTransaction. Tick then sends Prepare to the target and Commit to the source,
 * resending them until Receive or Observe shows completion. It cancels the job if the object
 * vanishes, an endpoint becomes unavailable or the desired owner changes. When a side is not
 * network Capable, its step is done locally: a native target counts as prepared at once, and for a
 * native source the owner is set directly. After completion with at least one capable side, a
 * Receipt lasts 12 seconds, so late forwards are still accepted and an ActivationCheck repeats
 * until the target reports activation.
 */
using System;
using System.Collections.Generic;
#nullable disable
namespace TooManyLags.PlayerSimulation;

internal sealed class Handoffs
{
    private readonly AuthorityController controller;
    private long sequence;
    private sealed class Job
    {
        internal ZDO Data;
        internal Kinds Kind;
        internal ZDOID MobTarget;
        internal HandoffTransaction State;
        internal float LastSend;
        internal float CommitAt;
        internal bool Activated, NativeSource, NativeTarget;
    }
    private readonly Dictionary<ZDOID, Job> jobs = new();
    private readonly List<Job> scratch = new();
    private sealed class Receipt
    {
        internal long Source, Target;
        internal ushort Revision;
        internal Kinds Kind;
        internal float Until, Next;
        internal Job Job;
        internal bool Activated;
    }
    private readonly Dictionary<ZDOID, Receipt> receipts = new();
    private readonly List<ZDOID> expired = new();
    /// <summary>
    /// The earliest time Tick must scan receipts; infinity means no scan is due.
    /// </summary>
    private float nextReceipt = float.PositiveInfinity;
    internal Handoffs(AuthorityController controller) => this.controller = controller;

    internal bool Pending(ZDOID id) => jobs.ContainsKey(id);
    /// <summary>
    /// True while a job is in Commit, or while an unexpired receipt is still waiting for
    /// activation.
    /// </summary>
    internal bool Committing(ZDOID id) => jobs.TryGetValue(id, out var job)
            && job.State.Phase == HandoffPhase.Commit
        || receipts.TryGetValue(id, out var receipt) && !receipt.Activated
            && UnityEngine.Time.unscaledTime < receipt.Until;
    /// <summary>
    /// A forward matches an in-flight job when its revision is one past the job's recorded revision
    /// (job revision 5 accepts 6). It matches a receipt only when the revision is exactly equal.
    /// The method is then checked against the kind.
    /// </summary>
    internal bool AcceptsForward(ZDOID id, long source, long target, ushort revision, int method)
    {
        Kinds kind;
        if (jobs.TryGetValue(id, out var job) && job.State.Source == source
            && job.State.Target == target && job.State.Revision + 1 == revision)
            kind = job.Kind;
        else if (receipts.TryGetValue(id, out var receipt)
            && receipt.Until >= UnityEngine.Time.unscaledTime
            && receipt.Source == source && receipt.Target == target
            && receipt.Revision == revision) kind = receipt.Kind;
        else return false;
        return kind != Kinds.NativeMob ? ObjectCatalog.OwnerRequest(kind, method)
            : method == "RPC_Damage".GetStableHashCode();
    }

    /// <summary>
    /// Refuses when the controller is inactive, the object is invalid or unowned, the target is 0
    /// or already the owner, OwnerRevision is ushort.MaxValue, or a commit is in progress.
    /// </summary>
    internal bool Request(ZDO data, long target, Kinds kind, ZDOID mobTarget)
    {
        if (!controller.Active || data == null || !data.IsValid() || target == 0
            || target == data.GetOwner() || data.GetOwner() == 0
            || data.OwnerRevision == ushort.MaxValue || Committing(data.m_uid)) return false;
        if (kind == Kinds.NativeMob && (!Plugin.Network.MobCapable(target)
            || !Plugin.Network.MobCapable(data.GetOwner()))) return false;
        bool nativeSource = !Plugin.Network.Capable(data.GetOwner());
        bool nativeTarget = !Plugin.Network.Capable(target);
        // If either side is native, NativeMob is refused and the controller must judge the
        // transfer safe.
        if ((nativeSource || nativeTarget)
            && (kind == Kinds.NativeMob || !controller.NativeTransferSafe(data))) return false;
        // A repeat request for the same target and mob target keeps the existing job and may wake
        // a blocked native source. Because Commit returned above, the Cancel here always removes
        // the job, so Add below cannot hit a duplicate key.
        if (jobs.TryGetValue(data.m_uid, out var existing))
        {
            if (existing.State.Phase == HandoffPhase.Commit) return false;
            if (existing.State.Target == target && existing.MobTarget == mobTarget)
            {
                if (existing.NativeSource && NativeOwnership.Idle(data))
                    existing.State.Wake(UnityEngine.Time.unscaledTime);
                // Keep the owner, lease and target already negotiated by the queue.
                return true;
            }
            Cancel(data.m_uid);
        }
        // New jobs are capped at 4096, and both endpoints must be available at the object's
        // position.
        if (jobs.Count >= 4096 || RequestRouter.Saturated
            || !controller.Available(data.GetOwner(), data.GetPosition())
            || !controller.Available(target, data.GetPosition())) return false;
        // sequence is incremented before use, so each job gets a distinct number starting at 1. A
        // native target's job counts as activated from the start.
        var job = new Job {
            Data = data, Kind = kind, MobTarget = mobTarget, NativeSource = nativeSource,
            NativeTarget = nativeTarget, Activated = nativeTarget,
            State = new HandoffTransaction(sequence += 1, data.GetOwner(), target,
                data.OwnerRevision, UnityEngine.Time.unscaledTime)
        };
        jobs.Add(data.m_uid, job);
        ZDOMan.instance.ForceSendZDO(target, data.m_uid);
        return true;
    }

    internal void Tick(float now)
    {
        // Receipts are scanned only when one is due, not on every Tick.
        if (now >= nextReceipt)
        {
            nextReceipt = float.PositiveInfinity; expired.Clear();
            foreach (var pair in receipts)
            {
                var receipt = pair.Value;
                // Expired ids are collected and removed after the loop, because the dictionary
                // cannot change while it is enumerated.
                if (now >= receipt.Until) { expired.Add(pair.Key); continue; }
                // An unactivated receipt pushes the object and an ActivationCheck to the target
                // again every 2 seconds.
                if (!receipt.Activated && now >= receipt.Next)
                {
                    receipt.Next = now + 2;
                    var receiptJob = receipt.Job;
                    ZDOMan.instance.ForceSendZDO(receipt.Target, receiptJob.Data.m_uid);
                    Plugin.Network.Send(receipt.Target, Message.ActivationCheck,
                        p => Write(p, receiptJob));
                }
                // An activated receipt is next due at expiry; otherwise it is due at the earlier
                // of expiry and its next resend.
                nextReceipt = Math.Min(nextReceipt, receipt.Activated ? receipt.Until
                    : Math.Min(receipt.Until, receipt.Next));
            }
            foreach (var id in expired) receipts.Remove(id); expired.Clear();
        }
        if (jobs.Count == 0) return;
        // Jobs are copied because Cancel and Finish remove entries during the loop; the check
        // below skips jobs already removed earlier in this pass.
        scratch.Clear(); foreach (var job in jobs.Values) scratch.Add(job);
        foreach (var job in scratch)
        {
            if (!jobs.ContainsKey(job.Data.m_uid)) continue;
            var state = job.State;
            // The object was destroyed or replaced by another instance under the same id.
            if (!job.Data.IsValid()
                || !ReferenceEquals(ZDOMan.instance.GetZDO(job.Data.m_uid), job.Data))
            { Cancel(job.Data.m_uid); continue; }
            if (state.Observe(job.Data.GetOwner(), job.Data.OwnerRevision))
            { Finish(job); continue; }
            // A source first treated as native is now Capable, so the job is dropped and the
            // controller is woken to plan again.
            if (job.NativeSource && Plugin.Network.Capable(state.Source))
            { Cancel(job.Data.m_uid, true); controller.Wake(job.Data.m_uid); continue; }
            // A commit that has made no progress for 12 seconds since CommitAt is force-cancelled.
            if (state.Phase == HandoffPhase.Commit && now - job.CommitAt > 12f)
            { Cancel(job.Data.m_uid, true); controller.Wake(job.Data.m_uid); continue; }
            if (!controller.Available(state.Source, job.Data.GetPosition())
                || !controller.Available(state.Target, job.Data.GetPosition()))
            { Cancel(job.Data.m_uid); continue; }
            // After Commit starts, a change in the desired owner no longer cancels the job.
            if (state.Phase != HandoffPhase.Commit
                && controller.Desired(job.Data, job.Kind, job.MobTarget) != state.Target)
            { Cancel(job.Data.m_uid); continue; }
            if (now < state.Next) continue;
            if (state.Phase == HandoffPhase.Blocked) state.Wake(now);
            // A native target sends no Prepared reply, so it is treated as ready at once and the
            // commit timer starts.
            if (state.Phase == HandoffPhase.Prepare && job.NativeTarget)
            { state.Prepared(true, now); job.CommitAt = now; }
            // For a native source, this side sets the owner itself, but only while the source and
            // revision still match. An unsafe transfer is force-cancelled, and a busy object
            // blocks the job. No message is sent in this branch.
            if (state.Phase == HandoffPhase.Commit && job.NativeSource)
            {
                if (state.MatchesSource(job.Data.GetOwner(), job.Data.OwnerRevision))
                {
                    if (!controller.NativeTransferSafe(job.Data)) Cancel(job.Data.m_uid, true);
                    else if (!NativeOwnership.Idle(job.Data)) state.Block(now);
                    else
                    {
                        job.Data.SetOwner(state.Target);
                        ZDOMan.instance.ForceSendZDO(state.Source, job.Data.m_uid);
                        ZDOMan.instance.ForceSendZDO(state.Target, job.Data.m_uid);
                        Observe(job.Data);
                    }
                }
                continue;
            }
            if (state.Phase != HandoffPhase.Prepare && state.Phase != HandoffPhase.Commit)
                continue;
            var message = state.Phase == HandoffPhase.Prepare ? Message.Prepare : Message.Commit;
            long destination = state.Phase == HandoffPhase.Prepare ? state.Target : state.Source;
            // Prepare goes to the target and is repeated every 0.5 seconds; Commit goes to the
            // source every 2 seconds.
            state.Next = now + (message == Message.Prepare ? .5f : 2);
            job.LastSend = now;
            Plugin.Network.Send(destination, message, p => Write(p, job));
        }
        scratch.Clear();
    }

    /// <summary>
    /// Fields are written as token, id, source, target, revision, kind, mob target; a reader must
    /// take them in this order.
    /// </summary>
    private static void Write(ZPackage p, Job job)
    {
        p.Write(job.State.Token); p.Write(job.Data.m_uid); p.Write(job.State.Source);
        p.Write(job.State.Target); p.Write(job.State.Revision); p.Write((int)job.Kind);
        p.Write(job.MobTarget);
    }

    internal void Receive(long sender, Message message, ZPackage packet)
    {
        long token = packet.ReadLong(); var id = packet.ReadZDOID();
        // Activation matches a receipt by token, sender and exact revision. Otherwise it matches a
        // pending job whose revision is one past, which then finishes as already activated.
        if (message == Message.Activated)
        {
            var revision = packet.ReadUShort();
            if (receipts.TryGetValue(id, out var receipt) && receipt.Job.State.Token == token
                && receipt.Target == sender && receipt.Revision == revision)
            { receipt.Activated = true; controller.Wake(id); return; }
            if (jobs.TryGetValue(id, out var pending) && pending.State.Token == token
                && pending.State.Target == sender && pending.State.Revision + 1 == revision)
                pending.Activated = true;
            return;
        }
        // Any message that matches neither the job's id nor its token is ignored.
        if (!jobs.TryGetValue(id, out var job) || job.State.Token != token) return;
        var state = job.State;
        float now = UnityEngine.Time.unscaledTime;
        // A ready reply starts the commit timer used by the 12 second timeout.
        if (message == Message.Prepared && sender == state.Target)
        { bool ready = packet.ReadBool(); state.Prepared(ready, now);
            if (ready) job.CommitAt = now; return; }
        if (message == Message.Wake && sender == state.Source)
        { state.Wake(now); return; }
        // A Result counts only when it comes from the source during Commit.
        if (message != Message.Result || sender != state.Source || state.Phase != HandoffPhase.Commit)
            return;
        // Result 1 waits another 2 seconds and re-checks ownership, and 2 blocks the job. Result 3
        // for a non-mob kind finishes if ownership already moved, leaves the job alone if the
        // owner is neither party, and otherwise is rejected. Any other value force-cancels; for
        // loose items, 4 reports PickupBlocked without waking.
        int result = packet.ReadInt();
        if (result == 1) { state.Next = now + 2; Observe(job.Data); return; }
        if (result == 3 && job.Kind != Kinds.NativeMob)
        {
            if (state.Observe(job.Data.GetOwner(), job.Data.OwnerRevision))
            { Finish(job); return; }
            if (!state.MatchesSource(job.Data.GetOwner(), job.Data.OwnerRevision)) return;
            // A source crash can win recovery before the target's explicit answer.
            Cancel(id, true); controller.Rejected(id); return;
        }
        if (result == 2) { state.Block(now); return; }
        Cancel(id, true);
        if (result == 4 && job.Kind == Kinds.LooseItems) { controller.PickupBlocked(id); return; }
        if (result == 3) controller.Rejected(id);
        controller.Wake(id);
    }

    internal void Observe(ZDO data)
    {
        if (data == null || !jobs.TryGetValue(data.m_uid, out var job)) return;
        if (job.State.Observe(data.GetOwner(), data.OwnerRevision)) Finish(job);
    }

    /// <summary>
    /// A receipt is kept only after a Complete phase with at least one capable side. It records the
    /// object's current revision, and nextReceipt is set to now so the next Tick processes it.
    /// </summary>
    private void Finish(Job job)
    {
        if (job.State.Phase == HandoffPhase.Complete && (!job.NativeSource || !job.NativeTarget))
        { receipts[job.Data.m_uid] = new Receipt { Source = job.State.Source,
            Target = job.State.Target, Revision = job.Data.OwnerRevision, Kind = job.Kind,
            Until = UnityEngine.Time.unscaledTime + 12f, Job = job, Activated = job.Activated };
            nextReceipt = UnityEngine.Time.unscaledTime; }
        jobs.Remove(job.Data.m_uid);
        controller.Wake(job.Data.m_uid);
    }
    /// <summary>
    /// Drops both job and receipt without telling either peer.
    /// </summary>
    internal void Forget(ZDOID id)
    {
        jobs.Remove(id);
        receipts.Remove(id);
    }
    /// <summary>
    /// Receipts are untouched here. A non-forced cancel is ignored during the first 12 seconds of
    /// Commit, measured from Started; otherwise both peers are sent Cancel with the token.
    /// </summary>
    internal void Cancel(ZDOID id, bool force = false)
    {
        if (!jobs.TryGetValue(id, out var job)) return;
        // The target may have received and applied this exact O(1) verdict;
        // never erase that receipt by guessing from a quiet source connection.
        if (!force && job.State.Phase == HandoffPhase.Commit
            && UnityEngine.Time.unscaledTime - job.State.Started < 12) return;
        jobs.Remove(id);
        // Keep the persisted receipt if one endpoint has gone away. Its expiry,
        // or a newer revision for the same durable ZDO, is the only way to
        // supersede an exact possibly-committed verdict.
        Plugin.Network.Send(job.State.Target, Message.Cancel,
            p => { p.Write(job.State.Token); p.Write(id); });
        Plugin.Network.Send(job.State.Source, Message.Cancel,
            p => { p.Write(job.State.Token); p.Write(id); });
    }
    internal void Clear()
    {
        jobs.Clear();
        scratch.Clear();
        receipts.Clear();
        expired.Clear();
        nextReceipt = float.PositiveInfinity;
    }
}
