/*
 * Publishes the local player's camera facing as a coverage code on the player's ZDO, and reads
 * that code back for players. CameraPublisher samples on a cadence after GameCamera.LateUpdate,
 * turns the camera's forward vector into a code through CameraPrediction, and writes it under
 * CameraHeading.Key only when it changes. CameraHeading.Read uses the published code when the
 * player's owner is the peer asked about and otherwise falls back to the rotation's yaw.
 * CameraWake records each such read, so a later change in the published code can be detected.
 */
using System;
using UnityEngine;

namespace TooManyLags;

internal static class CameraHeading
{
    /// <summary>
    /// Hashed once; CameraPublisher writes under this key, and CameraHeading and CameraWake read
    /// it.
    /// </summary>
    internal static readonly Int32 Key =
        StringExtensionMethods.GetStableHashCode(
            "botanic.toomanylags.fgnaddon.cameraCoverageConfigured");
    private static float overlap = 30f;
    private static float prediction;
    internal static float Overlap => overlap;
    internal static float Prediction => prediction;

    /// <summary>
    /// Non-finite inputs fall back to 30 degrees and no prediction; other values are clamped to
    /// 0–45 degrees and 0–0.5 seconds.
    /// </summary>
    internal static void Configure(float degrees, float seconds = 0f)
    {
        overlap = float.IsNaN(degrees) || float.IsInfinity(degrees) ? 30f :
            Math.Max(0f, Math.Min(45f, degrees));
        prediction = float.IsNaN(seconds) ||
            float.IsInfinity(seconds) ? 0f :
            Math.Max(0f, Math.Min(.5f, seconds));
    }

    internal static int Coverage(float yaw)
    {
        return AuthorityGrid.HeadingCoverage(yaw, overlap);
    }

    /// <summary>
    /// Atan2(x, z) gives a yaw in degrees with 0 along +z. A near-zero or non-finite vector has no
    /// heading and returns -1.
    /// </summary>
    internal static int Coverage(float x, float z)
    {
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) ||
            float.IsInfinity(z) || x * x + z * z < 1e-6f)
            return -1;
        return Coverage((float)(Math.Atan2(x, z) * 180 / Math.PI));
    }

    internal static int Read(
        ZDO player,
        long peer,
        CameraWake wake = null)
    {
        // Only a value published by the peer that owns the player counts, and only then is it
        // tracked for wake detection.
        var owned = player.GetOwner() == peer;
        var stale = owned ? player.GetInt(Key, -1) : -1;
        if (wake != null)
        {
            if (owned) wake.Track(player.m_uid, peer, stale);
        }
        // Out-of-range stored values, including the -1 written without a camera, fall back to the
        // rotation's yaw.
        return stale >= 0 && stale < AuthorityGrid.CoverageCount ? stale :
            Coverage(player.GetRotation().eulerAngles.y);
    }
}

/// <summary>
/// Remembers, for each player ZDO, the owning peer and the coverage value last read.
/// </summary>
internal sealed class CameraWake
{
    private struct Stamp
    {
        internal long Peer;
        internal int Coverage;
    }

    private readonly
        System.Collections.Generic.Dictionary<ZDOID, Stamp>
        players =
        new System.Collections.Generic.Dictionary<ZDOID, Stamp>();

    /// <summary>
    /// Folds every out-of-range code to -1, so different invalid values compare equal.
    /// </summary>
    private static int Valid(int value)
    {
        return value < 0 || value >= AuthorityGrid.CoverageCount ? -1 : value;
    }
    internal void Clear()
    {
        players.Clear();
    }
    internal void Track(ZDOID id, long peer, int coverage)
    {
        players[id] = new Stamp
        {
            Peer = peer,
            Coverage = Valid(coverage)
        };
    }
    /// <summary>
    /// Reports a change only for a tracked ZDO that is still valid, still owned by the recorded
    /// peer and still the instance held by the ZDO manager. The new value then becomes the stamp,
    /// so each change is reported once.
    /// </summary>
    internal bool Changed(ZDO data)
    {
        if (data == null || !players.TryGetValue(data.m_uid, out var stamp) ||
            data.GetOwner() != stamp.Peer || !data.IsValid() ||
            ZDOMan.instance == null ||
            !ReferenceEquals(ZDOMan.instance.GetZDO(data.m_uid), data))
            return false;
        var coverage = Valid(data.GetInt(CameraHeading.Key, -1));
        if (coverage == stamp.Coverage) return false;
        stamp.Coverage = coverage;
        players[data.m_uid] = stamp;
        return true;
    }
    internal int Count => players.Count;
}

/// <summary>
/// Widens the current coverage code by one neighbouring sector when the camera is turning fast
/// enough to reach it within the prediction time, and holds that sector briefly.
/// </summary>
internal sealed class CameraPrediction
{
    private int held = -1;
    private bool sampled;
    private float previousYaw;
    private float previousTime;
    private float previousOverlap;
    private float previousSeconds;
    private float heldUntil;

    internal void Reset()
    {
        sampled = false;
        held = -1;
        heldUntil = 0f;
    }

    /// <summary>
    /// A forward vector with no usable horizontal heading clears all history.
    /// </summary>
    internal int Sample(
        float x,
        float z,
        float now,
        float overlap,
        float seconds)
    {
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) ||
            float.IsInfinity(z) || x * x + z * z < 1e-6f)
        {
            Reset();
            return -1;
        }
        return Sample(
            (float)(Math.Atan2(x, z) * 180 / Math.PI),
            now,
            overlap,
            seconds);
    }

    internal int Sample(
        float yaw,
        float now,
        float overlap,
        float seconds)
    {
        var actual = AuthorityGrid.HeadingCoverage(yaw, overlap);
        // A heading with no coverage, a non-finite time or no prediction time returns the plain
        // code and forgets history.
        if (actual < 0 || float.IsNaN(now) || float.IsInfinity(now) ||
            float.IsNaN(seconds) || float.IsInfinity(seconds) ||
            seconds <= 0f)
        {
            Reset();
            return actual;
        }
        seconds = Math.Min(.5f, seconds);
        overlap = float.IsNaN(overlap) || float.IsInfinity(overlap) ? 30f :
            Math.Max(0f, Math.Min(45f, overlap));
        yaw %= 360f;
        var elapsed = now - previousTime;
        // The first sample, a gap outside (0, 0.5] seconds or changed settings give no usable turn
        // rate, so only the new history is recorded.
        var reset = !sampled || elapsed <= 0f || elapsed > .5f ||
            overlap != previousOverlap || seconds != previousSeconds;
        // Wraps the change into -180..180, so crossing 0 counts as a small turn; 350 to 10 gives
        // +20.
        var delta = yaw - previousYaw;
        if (delta > 180f) delta -= 360f;
        else if (delta < -180f) delta += 360f;
        previousYaw = yaw;
        previousTime = now;
        previousOverlap = overlap;
        previousSeconds = seconds;
        sampled = true;
        if (reset)
        {
            held = -1;
            return actual;
        }
        int added = -1;
        if (Math.Abs(delta) > .001f &&
            Math.Abs(delta) < 179.999f)
        {
            // Codes 8 and above span two sectors, so the sector just past the span in the turn's
            // direction is inner+2 rather than inner+1; a negative turn takes the sector before,
            // inner+7.
            var inner = actual < 8 ? actual : actual - 8;
            var next = delta > 0f
                ? (inner + (actual < 8 ? 1 : 2)) & 7
                : (inner + 7) & 7;
            // Turning 10 degrees in 0.05 s with 0.2 s of prediction gives 200 degrees per second
            // and a 40-degree range; the range is capped at 45.
            var range = Math.Min(45f, Math.Abs(delta / elapsed * seconds));
            var target = AuthorityGrid.HeadingCoverage(
                yaw + (delta > 0f ? range : -range),
                overlap);
            // The neighbour is added only when the heading projected that far already covers it.
            if ((Bits(target) & (1 << next)) != 0)
                added = next;
        }
        // A held sector is released once the actual code covers it or its hold ends. A new sector
        // replaces it only when nothing is held, and each hold lasts at most 0.1 s.
        if (held >= 0 &&
            (Join(actual, held) == actual || now >= heldUntil))
            held = -1;
        if (added >= 0 && (held < 0 || held == added))
        {
            held = added;
            heldUntil = now + Math.Min(seconds, .1f);
        }
        return held >= 0 ? Join(actual, held) : actual;
    }

    /// <summary>
    /// Below 24, a code marks coverage/8 + 1 sectors starting at coverage &amp; 7, so code 10
    /// covers sectors 2 and 3, giving 12. From 24, a base code gets the sector after it (below 40)
    /// or the sector before it (from 40), so 41 gives base 1 plus sector 0, which is 3.
    /// </summary>
    internal static int Bits(int coverage)
    {
        if (coverage < 0 || coverage >= AuthorityGrid.CoverageCount) return 0;
        if (coverage >= 24)
        {
            var code = (coverage - 24) & 15;
            var bits = Bits(code);
            var inner = code & 7;
            var predicted = coverage < 40
                ? (inner + (code < 8 ? 1 : 2)) & 7
                : (inner + 7) & 7;
            return bits | (1 << predicted);
        }
        var first = coverage & 7;
        var length = coverage / 8 + 1;
        var result = 0;
        for (var i = 0; i < length; ++i)
            result |= 1 << ((first + i) & 7);
        return result;
    }

    /// <summary>
    /// Only codes below 16 can be widened by a sector 0–7. A sector just after the span gives 24 +
    /// actual, one just before gives 40 + actual, and anything else leaves actual; with actual 3,
    /// extra 4 gives 27 and extra 2 gives 43.
    /// </summary>
    internal static int Join(int actual, int extra)
    {
        if (actual < 0 || actual >= 16 || extra < 0 || extra >= 8)
            return actual;
        var inner = actual & 7;
        if ((Bits(actual) & (1 << extra)) != 0) return actual;
        if (extra == ((inner + 7) & 7)) return 40 + actual;
        if (extra == ((inner + (actual < 8 ? 1 : 2)) & 7))
            return 24 + actual;
        return actual;
    }
}

/// <summary>
/// Samples only on its cadence, and only on a connected, non-dedicated, non-single-player client
/// whose local player ZDO is owned and registered; anything else resets it.
/// </summary>
internal sealed class CameraPublisher
{
    private readonly OwnershipCadence cadence;
    private ZDO previous;
    private ZNet network;
    private ZDOMan world;
    private Vector3 previousPosition;
    private readonly CameraPrediction prediction =
        new CameraPrediction();

    internal CameraPublisher(float interval)
    {
        cadence = new OwnershipCadence(interval, .05f);
    }

    internal void Configure(float interval)
    {
        cadence.Configure(interval, .05f);
    }

    internal void Sample(float now)
    {
        if (!cadence.Due(now)) return;
        var local = ZNet.instance;
        if (!local || local.IsDedicated() || ZNet.IsSinglePlayer ||
            ZDOMan.instance == null)
        {
            Reset();
            return;
        }
        var player = Player.m_localPlayer;
        if (!player || local.GetServerPeer() == null)
        {
            Reset();
            return;
        }
        var view = player.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner())
        {
            Reset();
            return;
        }
        var data = view.GetZDO();
        if (data == null || !data.IsValid() || data.m_uid.IsNone() ||
            !ReferenceEquals(ZDOMan.instance.GetZDO(data.m_uid), data))
        {
            Reset();
            return;
        }
        // A new player ZDO, network or ZDO manager discards prediction history and forces a fresh
        // write.
        var replaced = !ReferenceEquals(previous, data) ||
            !ReferenceEquals(network, local) ||
            !ReferenceEquals(world, ZDOMan.instance);
        if (replaced) prediction.Reset();
        if (CameraHeading.Prediction > 0f)
        {
            var current = data.GetPosition();
            var dx = current.x - previousPosition.x;
            var dy = current.y - previousPosition.y;
            var dz = current.z - previousPosition.z;
            // A jump of more than 16 units on any axis between samples resets prediction.
            if (dx > 16f || dx < -16f || dy > 16f || dy < -16f ||
                dz > 16f || dz < -16f)
                prediction.Reset();
            previousPosition = current;
        }
        var camera = GameCamera.instance;
        var coverage = -1;
        // With no camera, or in free fly, the published code is -1.
        if (camera && !GameCamera.InFreeFly())
        {
            var forward = camera.transform.forward;
            coverage = prediction.Sample(
                forward.x,
                forward.z,
                now,
                CameraHeading.Overlap,
                CameraHeading.Prediction);
        }
        else prediction.Reset();
        if (replaced) ZDOExtraData.AddSessionHash(CameraHeading.Key);
        // The value is written and force-sent only when it differs, or after a replacement.
        if (replaced || data.GetInt(CameraHeading.Key, -1) != coverage)
        {
            data.Set(CameraHeading.Key, coverage);
            ZDOMan.instance.ForceSendZDO(data.m_uid);
        }
        previous = data;
        network = local;
        world = ZDOMan.instance;
    }

    /// <summary>
    /// With closeTerminal, publishes -1 on the last ZDO, but only while that ZDO is tied to the
    /// same network and ZDO manager, owned by this session, still registered and not already
    /// holding -1.
    /// </summary>
    internal void Reset(bool closeTerminal = false)
    {
        if (closeTerminal && previous != null &&
            ReferenceEquals(network, ZNet.instance) &&
            ReferenceEquals(world, ZDOMan.instance) &&
            previous.IsValid() &&
            previous.GetOwner() == ZDOMan.GetSessionID() &&
            ReferenceEquals(world.GetZDO(previous.m_uid), previous) &&
            previous.GetInt(CameraHeading.Key, -1) != -1)
        {
            previous.Set(CameraHeading.Key, -1);
            world.ForceSendZDO(previous.m_uid);
        }
        prediction.Reset();
        previous = null;
        network = null;
        world = null;
    }
}

[HarmonyLib.HarmonyPatch(
    typeof(GameCamera),
    "LateUpdate")]
internal static class CameraSamplePatch
{
    /// <summary>
    /// Last priority runs this postfix after the other LateUpdate postfixes.
    /// </summary>
    [HarmonyLib.HarmonyPriority(
        HarmonyLib.Priority.Last)]
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix()
    {
        ConfigConsole.RequestCamera();
        Plugin.SampleCamera();
    }
}

[HarmonyLib.HarmonyPatch(
    typeof(GameCamera),
    "OnDestroy")]
internal static class CameraLossPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(GameCamera __instance)
    {
        // Only the loss of the current camera instance invalidates the camera.
        if (GameCamera.instance == __instance)
            Plugin.InvalidateCamera();
    }
}
