// Stand-in for Valheim's ZDOExtraData registry of session-only ZDO keys (only what TooManyLags uses).
using System.Collections.Generic;

public static class ZDOExtraData
{
    private static readonly HashSet<int> s_sessionHashes = new HashSet<int>();

    // Marks a ZDO key as session-only: its values are not meant to outlive the session.
    public static void AddSessionHash(int hash) { s_sessionHashes.Add(hash); }
}
