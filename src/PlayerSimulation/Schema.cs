using UnityEngine;

// Scopes imported by LocalAgent.cs; they declare no members.
internal static class Functions { }

namespace TooManyLags
{
    internal static class GameplayDomains { }
}

namespace TooManyLags.PlayerSimulation
{
    internal static class Schema { }

    // Packet kinds of "TooManyLags_OBBERIO_PlayerSimulation_1", sent as int.
    internal enum Message
    {
        Hello,
        Welcome,
        Policy,
        Prepare,
        Prepared,
        Commit,
        Cancel,
        ActivationCheck,
        Activated,
        Wake,
        Result,
        Forward,
        Target
    }

    // A player taking part in the grid: session id, character ZDO and reference position.
    internal struct PlayerPeer
    {
        internal long Uid;
        internal ZDO Character;
        internal Vector3 Reference;
        internal bool Local;
    }
}
