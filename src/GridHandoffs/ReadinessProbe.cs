/*
 * Tracks one readiness request: a query is allowed at most every half second and takes a token
 * from a shared sequence, and only a response or loss carrying that same token changes the state.
 */
namespace TooManyLags.GridHandoffs
{
    internal struct ReadinessProbe
    {
        internal long Token;
        internal float Next;
        internal bool Ready;
        internal bool Query(float now, ref long sequence)
        {
            if (Ready || now < Next) return false;
            if (Token == 0) Token = ++sequence;
            Next = now + .5f;
            return true;
        }
        internal bool Response(long token, bool available, float now)
        {
            if (Token == 0 || Token != token) return false;
            Ready = available;
            Next = now + .5f;
            // A negative answer drops the token, so the next query draws a new one.
            if (!available) Token = 0;
            return true;
        }
        internal bool Lost(long token)
        {
            if (Token == 0 || Token != token) return false;
            Invalidate();
            return true;
        }
        internal void Invalidate() { Ready = false; Token = 0; Next = 0; }
    }
}
