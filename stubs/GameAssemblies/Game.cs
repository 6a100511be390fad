// Stand-in for the game's own classes (assembly_valheim), in the global namespace: the chat and
// its terminal, the player, the game and its profile, the centre message, the camera's cursor
// capture and the input helpers. Chat.Update, Chat.HasFocus, Terminal.AddString and
// GameCamera.UpdateMouseCapture are real methods for the plugin's Harmony patches to act on.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    protected static Dictionary<KeyCode, List<string>> m_binds = new Dictionary<KeyCode, List<string>>();
    protected bool m_focused;
    public TMP_Text m_output;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        if (m_output) m_output.text += (m_output.text.Length > 0 ? "\n" : "") + text;
    }

    // "bind KEY command" binds a key; anything else is echoed into the chat.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = text.TrimStart('/').Split(new[] { ' ' }, 3);
        KeyCode key;
        if (words[0] == "bind" && words.Length == 3 && Enum.TryParse(words[1], true, out key))
        {
            if (!m_binds.ContainsKey(key)) m_binds[key] = new List<string>();
            m_binds[key].Add(words[2]);
            return;
        }
        AddString(text);
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    public RectTransform m_chatWindow;
    public TMP_InputField m_input;
    public bool m_wasFocused;

    private void Awake() { instance = this; }

    // The game's own chat box: Return opens the input, Return again sends it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_chatWindow.gameObject.SetActive(true);
        if (!ZInput.GetKeyDown(KeyCode.Return, true)) return;
        if (m_focused)
        {
            SendInput();
            return;
        }
        m_input.gameObject.SetActive(true);
        m_input.ActivateInputField();
        m_focused = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasFocus() { return m_focused; }

    public void SendInput()
    {
        string text = m_input.text;
        m_input.text = string.Empty;
        m_input.DeactivateInputField();
        m_input.gameObject.SetActive(false);
        m_focused = false;
        if (string.IsNullOrEmpty(text)) return;
        if (text.StartsWith("/")) TryRunCommand(text);
        else AddString(Game.instance.GetPlayerProfile().GetName() + ": " + text);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class PlayerProfile
{
    public string m_filename;
    private readonly string name;
    public PlayerProfile(string filename, string name) { m_filename = filename; this.name = name; }
    public string GetName() { return name; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;
    private void Awake() { instance = this; }
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public TMP_Text m_messageCenterText;
    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.Center && m_messageCenterText) m_messageCenterText.text = text;
    }
}

public class GameCamera : MonoBehaviour
{
    private void Update() { UpdateMouseCapture(); }

    // In the world, the camera holds the cursor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.visible = false;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState;
    public static bool visible;
    public static void Show() { visible = true; }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }
}

// The stand-in world has no console, text prompt or map pin editor, so none of them is ever open.
public class Console : MonoBehaviour
{
    public static bool IsVisible() { return false; }
}

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() { return false; }
}

public class Minimap : MonoBehaviour
{
    public static bool InTextInput() { return false; }
}
