namespace TooManyLags.GridHandoffs
{
    // Per-peer bounded client capability. Counter packets need not arrive.
    internal sealed class CapabilityGreeting
    {
        bool offered, started, confirmed;
        double next, until, last;
        internal bool Sent { get { return started; } }
        internal bool Welcome(bool? acknowledgement)
        {
            // A null acknowledgement counts as confirmed only after sending started.
            if (!confirmed && !(acknowledgement ?? Sent))
            {
                offered = true;
                return false;
            }

            confirmed = true;
            return true;
        }
        internal bool Waiting(double now) { return offered && !confirmed && (!started || now < until); }
        internal bool Due(double now)
        {
            if (!offered || confirmed) return false;
            // A clock running backwards restarts the 30-second window.
            if (!started || now < last) { started = true; next = now; until = now + 30.0; }
            last = now;
            // Due every 2 seconds within the window: started at 100, due at 100, 102, ..., 128.
            if (now >= until || now < next) return false;
            next = now + 2.0;
            return true;
        }
    }

    internal sealed class CommitFence
    {
        long decided;
        internal bool Begin(long token)
        {
            // Only positive, strictly rising tokens begin; repeats are refused.
            if (token <= decided || token <= 0L) return false;
            decided = token;
            return true;
        }
        // A completed claim proves that no older async reconciliation may
        // replay its value, even if this fence instance did not begin it.
        internal void Settle(long token) { if (token > decided) decided = token; }
        internal bool Decided(long token) { return token > 0L && token <= decided; }
    }
}
