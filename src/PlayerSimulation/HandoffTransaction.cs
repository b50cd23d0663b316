namespace TooManyLags.PlayerSimulation
{
    //// Prepare is the initial phase of a new transaction.
    internal enum HandoffPhase { Prepare, Commit, Complete, Obsolete, Blocked }
    /// <summary>
    /// Tracks one ownership move from Source to Target, pinned to the owner revision seen when it
    /// was created. Next is the earliest time the driver acts on it again.
    /// </summary>
    internal sealed class HandoffTransaction
    {
        internal readonly long Token, Source, Target;
        internal readonly ushort Revision;
        internal HandoffPhase Phase;
        internal float Next, Started;
        /// <summary>
        /// The revision must stay below ushort.MaxValue because commit is recognised as Revision +
        /// 1. At 65535 the sum would be 65536, which no ushort revision can ever equal.
        /// </summary>
        internal HandoffTransaction(long token, long source, long target, ushort revision, float now)
        {
            //// Invalid input creates invalid authority; reject it at the type boundary.
            if (token <= 0 || source == 0 || target == 0 || source == target || revision == ushort.MaxValue) throw new System.ArgumentException("Invalid handoff identity.");
            Token = token; Source = source; Target = target; Revision = revision; Started = Next = now;
        }
        internal bool Observe(long owner, ushort revision)
        {
            //// Only the exact next target revision proves commit; known intermediate states keep waiting, anything else is obsolete.
            if (owner == Target && revision == Revision + 1) { Phase = HandoffPhase.Complete; return true; }
            // These three pairs are the states expected while the move is still under way, so they
            // keep waiting. The pairs are: source at the old revision, target at the old revision,
            // and source at the next revision.
            if (owner == Source && revision == Revision || owner == Target && revision == Revision || owner == Source && revision == Revision + 1) return false;
            Phase = HandoffPhase.Obsolete; return true;
        }
        internal bool MatchesSource(long owner, ushort revision) { return owner == Source && revision == Revision; }
        internal void Prepared(bool ready, float now)
        {
            //// Prepare may repeat; any other phase ignores it.
            if (Phase != HandoffPhase.Prepare) return;
            if (ready) Phase = HandoffPhase.Commit;
            // A ready answer lets the commit go out on the next tick. Not ready retries Prepare
            // after 0.5 s.
            Next = now + (ready ? 0f : .5f);
        }
        internal void Block(float now)
        {
            //// Blocking is only valid from the commit phase.
            if (Phase != HandoffPhase.Commit) return;
            // A blocked handoff is left alone for 5 s before the driver wakes it back to Prepare.
            Phase = HandoffPhase.Blocked; Next = now + 5f;
        }
        internal void Wake(float now)
        {
            //// Resume returns a blocked handoff to prepare.
            if (Phase != HandoffPhase.Blocked) return;
            Phase = HandoffPhase.Prepare; Next = now;
        }
    }
}
