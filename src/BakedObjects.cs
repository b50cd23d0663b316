/*
 * Reports a ZDO as baked when either of two hashed boolean flags is set on it, one for multiplayer
 * and one for solo.
 */
using System;

namespace TooManyLags;

internal static class BakedObjects
{
    private static readonly Int32 multiplayer =
        StringExtensionMethods.GetStableHashCode("PUP_SAFE_Baked_multiplayer");
    private static readonly Int32 solo =
        StringExtensionMethods.GetStableHashCode("PUP_SAFE_Baked_solo");

    internal static bool IsBaked(ZDO data)
    {
        return data.GetBool(multiplayer, false) ||
            data.GetBool(solo, false);
    }
}
