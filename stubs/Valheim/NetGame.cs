// Stand-in for Valheim's Game, GameCamera, MonoUpdaters, MessageHud and Utils singletons/helpers (only what TooManyLags and the net core use).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class GameCamera : MonoBehaviour
{
    public bool m_freeFly;

    public static GameCamera instance { get; private set; }

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The camera is the local reference point for zones and object creation.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (ZNet.instance) ZNet.instance.SetReferencePosition(transform.position);
    }

    public static bool InFreeFly() { return instance && instance.m_freeFly; }
}

// Drives the custom per-frame updates of the sync components.
public class MonoUpdaters : MonoBehaviour
{
    public static int UpdateCount { get; private set; }

    private void Update()
    {
        UpdateCount++;
        // Like the game's WearNTearUpdater: every active building piece checks its wear.
        foreach (WearNTear piece in WearNTear.GetAllInstances().ToArray()) if (piece && piece.isActiveAndEnabled) piece.UpdateWear();
    }

    private void FixedUpdate()
    {
        foreach (ZSyncTransform sync in ZSyncTransform.s_instances.ToArray()) if (sync && sync.isActiveAndEnabled) sync.CustomFixedUpdate(Time.fixedDeltaTime);
        foreach (BaseAI ai in BaseAI.GetAllInstances().ToArray()) if (ai && ai.isActiveAndEnabled) ai.CustomFixedUpdate(Time.fixedDeltaTime);
        foreach (Character character in Character.GetAllCharacters().ToArray()) if (character && character.isActiveAndEnabled) character.CustomFixedUpdate(Time.fixedDeltaTime);
    }

    private void LateUpdate()
    {
        foreach (ZSyncTransform sync in ZSyncTransform.s_instances.ToArray()) if (sync && sync.isActiveAndEnabled) sync.CustomLateUpdate(Time.deltaTime);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public static class Utils
{
    // Depth-first search of the hierarchy below aParent for a transform with this name.
    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found) return found;
        }
        return null;
    }
}
