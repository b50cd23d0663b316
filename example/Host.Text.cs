namespace TooManyLags.Example;

using UnityEngine;

// Writing on a sign or a portal as the game does: the player interacts, the TextInput dialog opens (TooManyLags may hold it
// until the server has made this player the owner), and the player's text goes in through TextInput.setText.
public sealed partial class Host {
    private static readonly int SignText = "text".GetStableHashCode();
    private static readonly int PortalTag = "tag".GetStableHashCode();
    private GameObject textInput;
    private ZNetView textTarget;
    private string typedText;

    private void WriteText(ZNetView view, string text) {
        if (!textInput) {
            textInput = new GameObject("TextInput");
            textInput.AddComponent<TextInput>();
            textInput.SetActive(false);
        }
        textTarget = view;
        typedText = text;
        bool used = view.GetComponent<Sign>() ? view.GetComponent<Sign>().Interact(player, false, false)
            : view.GetComponent<TeleportWorld>().Interact(player, false, false);
        Terminal.AddString(!used ? "No access to " + view.GetZDO().m_uid + "."
            : TextInput.IsVisible() ? "Writing '" + text + "' on " + view.GetZDO().m_uid + "."
            : "The text dialog of " + view.GetZDO().m_uid + " waits for the server.");
        TypeText();
    }

    // The text of a sign or the tag of a portal, as `objects` shows it.
    private static string Text(ZDO zdo) {
        var go = ZNetScene.instance.FindInstance(zdo.m_uid);
        int key = !go ? 0 : go.GetComponent<Sign>() ? SignText : go.GetComponent<TeleportWorld>() ? PortalTag : 0;
        return key == 0 ? "" : " text='" + zdo.GetString(key) + "'";
    }

    // Once the dialog is open, the player types the text and confirms it.
    private void TypeText() {
        if (typedText == null || !TextInput.IsVisible()) {
            return;
        }
        string text = typedText;
        typedText = null;
        TextInput.instance.setText(text);
        if (textTarget && textTarget.IsValid()) {
            var zdo = textTarget.GetZDO();
            Terminal.AddString(zdo.m_uid + " now reads '" + zdo.GetString(textTarget.GetComponent<Sign>() ? SignText : PortalTag) + "'; owner=" + OwnerName(zdo.GetOwner()) + ".");
        }
    }
}
