// Stand-in for Valheim's TextInput dialog and its text receivers Sign and TeleportWorld (only what TooManyLags uses).
using System.Runtime.CompilerServices;
using UnityEngine;

// An object whose text the TextInput dialog edits.
public interface TextReceiver
{
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    private TextReceiver m_queuedSign;
    private int m_charLimit;

    public static TextInput instance { get; private set; }

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The dialog is open and waits for the player's text.
    public static bool IsVisible() { return instance && instance.gameObject.activeSelf; }

    // Opens the dialog for the sign; the entered text goes to it through setText.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        // The topic argument is ignored here; Valheim shows it as the dialog's heading.
        m_queuedSign = sign;
        m_charLimit = charLimit;
        gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setText(string text)
    {
        if (m_queuedSign == null) return;
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        m_queuedSign.SetText(text);
        m_queuedSign = null;
        Hide();
    }

    public void Hide() { gameObject.SetActive(false); }
}

public class Sign : MonoBehaviour, Interactable, TextReceiver
{
    private static readonly int s_text = "text".GetStableHashCode();
    public int m_characterLimit = 50;

    // Opens the text dialog for this sign.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !PrivateArea.CheckAccess(transform.position)) return false;
        TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    public void SetText(string text)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!PrivateArea.CheckAccess(transform.position)) return;
        view.ClaimOwnership();
        view.GetZDO().Set(s_text, text);
    }
}

public class TeleportWorld : MonoBehaviour, Interactable, TextReceiver
{
    private static readonly int s_tag = "tag".GetStableHashCode();

    // Opens the text dialog for the portal's tag.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !PrivateArea.CheckAccess(transform.position)) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public void SetText(string text)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!PrivateArea.CheckAccess(transform.position)) return;
        view.ClaimOwnership();
        view.GetZDO().Set(s_tag, text);
    }
}
