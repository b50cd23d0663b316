/*
 * Accepts a hit unless it names the native collider; hits with no collider or on the proxy always
 * pass.
 */
using UnityEngine;

namespace TooManyLags
{
    internal static class MobBridgeHitFilter
    {
        internal static bool Accepts(HitData hit, Collider native, Collider proxy)
        {
            if (hit == null || !hit.m_hitCollider) { return true; }
            if (object.ReferenceEquals(hit.m_hitCollider, proxy)) { return true; }
            return !object.ReferenceEquals(hit.m_hitCollider, native);
        }
    }
}
