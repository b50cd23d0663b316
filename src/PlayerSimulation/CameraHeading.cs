/*
 * Gets a player's heading for a peer through the shared TooManyLags.CameraHeading reader, or from
 * the stored rotation's yaw when unavailable.
 */
#nullable disable
namespace TooManyLags.PlayerSimulation;

// Game adaptation for the platform-neutral heading codec.

internal static class CameraHeading
{
    internal static int Read(ZDO player, long peer, bool available, CameraWake wake)
    {
        if (!available) return TooManyLags.CameraHeading.Coverage(player.GetRotation().eulerAngles.y);
        return TooManyLags.CameraHeading.Read(player, peer, wake);
    }
}
