// Stand-in for PUP FPS: ServerZoneStreamBlock, its dedicated-server block on scene streaming: ZNetScene creates and
// removes no objects while combined collision is being prepared.
using System.Runtime.CompilerServices;
using PupFps;
using UnityEngine;

public class ServerZoneStreamBlock : MonoBehaviour
{
    private bool initialized;
    private InstanceCombiner combiner;

    private void Start() { Initialize(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Initialize()
    {
        if (initialized) return;
        initialized = true;
        combiner = GetComponent<InstanceCombiner>();
    }

    private void Update()
    {
        if (initialized && combiner && ZNetScene.instance) ZNetScene.instance.enabled = !combiner.Busy;
    }
}
