namespace TooManyLags.Example;

using System.Globalization;

using UnityEngine;

// `look <degrees>`: the player turns and its camera with it, as the mouse does in the game (0 = north/+z, 90 = east/+x).
public sealed partial class Host {
    private static readonly int CameraCoverage = "botanic.toomanylags.fgnaddon.cameraCoverageConfigured".GetStableHashCode();

    // The player's heading and the camera coverage its client published (-1: none; 0-7 one of eight directions, higher: between two).
    private static string Heading(ZDO zdo) {
        return string.Format(CultureInfo.InvariantCulture, " heading={0:0} camera={1}", zdo.GetRotation().eulerAngles.y, zdo.GetInt(CameraCoverage, -1));
    }

    private void Look(string[] args) {
        if (!player) {
            Terminal.AddString("There is no local player here (the dedicated server has none).");
            return;
        }
        if (args.Length != 2 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float degrees)) {
            Terminal.AddString("Usage: look <degrees>");
            return;
        }
        var rotation = Quaternion.Euler(new Vector3(0f, degrees, 0f));
        player.transform.rotation = rotation;
        player.GetComponent<ZNetView>().GetZDO().SetRotation(rotation);
        camera.transform.rotation = rotation;
        Terminal.AddString(string.Format(CultureInfo.InvariantCulture, "Looking at {0:0} degrees.", rotation.eulerAngles.y));
    }
}
