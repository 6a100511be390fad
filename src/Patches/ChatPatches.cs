/*
 * Harmony patches that hand chat over to the plugin's window. While the window is active, the
 * game's chat reports focus and the cursor is freed. With a window present, the vanilla chat
 * Update is replaced, keeping its own UI hidden and unfocused while still running key binds. Lines
 * the game adds to chat are copied into the plugin State.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TerraChat.Patches
{
    [HarmonyPatch(typeof(global::Chat), "HasFocus")]
    internal static class ChatHasFocusPatch
    {
        /// <summary>
        /// The result is only forced to true, never false, so the game's own focus answer stands
        /// whenever the window is inactive.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            TerraChatPlugin plugin = TerraChatPlugin.Instance;
            if (plugin != null && plugin.WindowActive) __result = true;
        }
    }

    [HarmonyPatch(typeof(global::Chat), "Update")]
    internal static class ChatUpdatePatch
    {
        private static readonly AccessTools.FieldRef<Terminal, bool> Focused =
            AccessTools.FieldRefAccess<Terminal, bool>("m_focused");
        /// <summary>
        /// m_binds is read with a null target, so this is a static dictionary resolved once when
        /// the patch class initialises.
        /// </summary>
        private static readonly Dictionary<KeyCode, List<string>> Binds =
            (Dictionary<KeyCode, List<string>>)AccessTools.Field(typeof(Terminal), "m_binds").GetValue(null);

        private static bool Prefix(global::Chat __instance)
        {
            TerraChatPlugin plugin = TerraChatPlugin.Instance;
            // Returning true lets the original Update run untouched when the plugin is missing,
            // disabled or has no window.
            if (plugin == null || !plugin.Enabled.Value || !plugin.HasWindow) return true;
            Focused(__instance) = false;
            __instance.m_wasFocused = false;
            if (__instance.m_chatWindow && __instance.m_chatWindow.gameObject.activeSelf)
                __instance.m_chatWindow.gameObject.SetActive(false);
            if (__instance.m_input && __instance.m_input.gameObject.activeSelf)
            {
                __instance.m_input.DeactivateInputField(false);
                __instance.m_input.gameObject.SetActive(false);
            }
            // Binds fire only when no text field of the window, console, text input or minimap is
            // taking keystrokes.
            if (!plugin.WindowActive && Binds != null && !Console.IsVisible()
                && !TextInput.IsVisible() && !Minimap.InTextInput())
            {
                foreach (KeyValuePair<KeyCode, List<string>> pair in Binds)
                {
                    if (!ZInput.GetKeyDown(pair.Key, true)) continue;
                    foreach (string command in pair.Value) __instance.TryRunCommand(command, true, true);
                }
            }
            // Returning false skips the original Update entirely.
            return false;
        }
    }

    [HarmonyPatch(typeof(Terminal), "AddString", new[] { typeof(string) })]
    internal static class TerminalAddStringPatch
    {
        private static void Postfix(Terminal __instance, string text)
        {
            TerraChatPlugin plugin = TerraChatPlugin.Instance;
            // Only the chat terminal is mirrored; other Terminal instances, such as the console,
            // are ignored.
            if (plugin == null || !(__instance is global::Chat)) return;
            plugin.State.AddLocal(text);
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class GameCameraMouseCapturePatch
    {
        private static void Postfix()
        {
            TerraChatPlugin plugin = TerraChatPlugin.Instance;
            if (plugin == null || !plugin.WindowActive) return;
            // Running as a postfix overrides whatever lock state the camera just applied.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}
