/*
 * Builds the chat window in code once the game's chat sits under a canvas, then keeps it in step
 * with the plugin's chat state on each Tick. Tick reads this frame's Escape, Return, Tab and mouse
 * presses to open, submit, close or cycle tabs, then calls Refresh. Refresh updates the relay
 * state and idle fade on every call. It rewrites tab labels and message text only when the state's
 * Version or the badge setting changed. Tab buttons are destroyed and rebuilt only when the list
 * of visible tab ids changes. Every row is anchored to the window's top at a fixed height, and the
 * lines row gets whatever height the configured window height leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TerraChat.Chat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TerraChat.UI
{
    /// <summary>
    /// The chat window, built in code under the game chat's canvas: a title bar with the relay
    /// state, one button per visible tab, the active tab's lines, an input line and an info panel.
    /// </summary>
    internal sealed class ChatWindow
    {
        /// <summary>
        /// Heights in canvas units of the fixed rows stacked from the top; e.g. a window 300 high
        /// leaves 300 - 24 - 24 - 28 = 224 for the lines row.
        /// </summary>
        private const float TitleHeight = 24f;
        private const float TabHeight = 24f;
        private const float InputHeight = 28f;
        /// <summary>
        /// Width of the relay-state label at the right of the title bar; the name label is narrowed
        /// by the same amount so the two never overlap.
        /// </summary>
        private const float StateWidth = 100f;
        // A window with no new line for this long, and nothing open or hovered, fades to IdleOpacity.
        private const double IdleSeconds = 5;

        private readonly TerraChatPlugin plugin;
        private readonly global::Chat chat;
        private readonly RectTransform rect;
        private readonly CanvasGroup group;
        private readonly WindowPointer pointer;
        private readonly TMP_Text status;
        private readonly RectTransform tabRow;
        /// <summary>
        /// Index-aligned with the visible tab list that BuildTabs last built: label i belongs to
        /// visible tab i, which Refresh's loop relies on.
        /// </summary>
        private readonly List<TMP_Text> tabLabels = new List<TMP_Text>();
        private readonly TMP_Text messages;
        private readonly TMP_InputField input;
        private readonly GameObject info;
        private readonly TMP_Text infoTitle;
        private readonly TMP_Text infoBody;
        private readonly TMP_FontAsset font;
        private readonly TMP_FontAsset runes;
        /// <summary>
        /// What Refresh last drew: the comma-joined visible tab ids, the state Version and the
        /// badge setting. shownVersion starts at -1, so the first Refresh draws unless Version is
        /// also -1 and badges are off.
        /// </summary>
        private string shownTabs;
        private int shownVersion = -1;
        private bool shownBadges;

        /// <summary>
        /// True while the input line is open; only Open and Close set it.
        /// </summary>
        internal bool Active { get; private set; }
        /// <summary>
        /// Unity's bool conversion makes this false once the panel object has been destroyed, not
        /// only while it is hidden.
        /// </summary>
        internal bool InfoActive { get { return info && info.activeSelf; } }
        /// <summary>
        /// Goes false once either the window's root or the game's Chat has been destroyed.
        /// </summary>
        internal bool IsValid { get { return rect && chat; } }

        /// <summary>
        /// Returns null and builds nothing while Chat.instance, its chat window or a Canvas above
        /// it is missing.
        /// </summary>
        internal static ChatWindow TryCreate(TerraChatPlugin plugin)
        {
            global::Chat chat = global::Chat.instance;
            // Waits until the game's chat window sits under a canvas.
            Canvas canvas = chat && chat.m_chatWindow ? chat.m_chatWindow.GetComponentInParent<Canvas>() : null;
            return canvas ? new ChatWindow(plugin, chat, canvas) : null;
        }

        private ChatWindow(TerraChatPlugin plugin, global::Chat chat, Canvas canvas)
        {
            this.plugin = plugin;
            this.chat = chat;
            // The chat's own font, or null when the chat has no output text. When runes is set, it
            // is used for tab labels and makes Refresh pass an extra character to TabLabel.
            font = chat.m_output ? chat.m_output.font : null;
            runes = RuneFont.Get(font);
            // The size is read only once, here; later changes to these settings don't resize the
            // rows built below, though BuildTabs reads WindowWidth again.
            float width = plugin.WindowWidth.Value, height = plugin.WindowHeight.Value;

            rect = NewUi(TerraChatPlugin.PluginName, canvas.transform);
            // Anchors and pivot sit at the parent's bottom-left, so anchoredPosition is the
            // window's bottom-left corner, the same point that WindowX and WindowY store.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 0f);
            rect.sizeDelta = new Vector2(width, height);
            // -1 places the window in the bottom-right corner of the screen.
            rect.anchoredPosition = new Vector2(plugin.WindowX.Value < 0f ? Screen.width - width : plugin.WindowX.Value,
                plugin.WindowY.Value < 0f ? 0f : plugin.WindowY.Value);
            // The CanvasGroup lets Refresh fade the window and all its children through one alpha.
            group = rect.gameObject.AddComponent<CanvasGroup>();
            rect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, plugin.BackgroundOpacity.Value);
            // Tick reads its LastPressFrame and Refresh its Over to tell presses and hovers on the
            // window from those elsewhere.
            pointer = rect.gameObject.AddComponent<WindowPointer>();

            RectTransform title = Row("Title", rect, 0f, TitleHeight);
            DragHandle drag = title.gameObject.AddComponent<DragHandle>();
            // Each drag delta moves the window at once, while Finished writes the position to the
            // config only when the drag ends, once per drag.
            drag.Dragged = delta => rect.anchoredPosition += delta;
            drag.Finished = () =>
            {
                plugin.WindowX.Value = rect.anchoredPosition.x;
                plugin.WindowY.Value = rect.anchoredPosition.y;
            };
            // The name fills the bar left of the state, so a press on the state toggles and one elsewhere drags.
            Place(NewText("Name", title, font, 16f, TextAlignmentOptions.Left), new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0f, 0.5f), new Vector2(-StateWidth, 0f))
                .text = TerraChatPlugin.PluginName;
            status = Place(NewText("State", title, font, 16f, TextAlignmentOptions.Right), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(StateWidth, 0f));
            // The click only flips StayOnline through SetOnline; the label's text changes on the
            // next Refresh.
            status.gameObject.AddComponent<Button>().onClick.AddListener(() => plugin.SetOnline(!plugin.StayOnline.Value));

            tabRow = Row("Tabs", rect, TitleHeight, TabHeight);
            // The newest line is the bottom one; the row cuts the oldest off at its top.
            RectTransform lines = Row("Lines", rect, TitleHeight + TabHeight, height - TitleHeight - TabHeight - InputHeight);
            // Clips the lines to their row, so bottom-aligned text taller than the row shows only
            // its newest part.
            lines.gameObject.AddComponent<RectMask2D>();
            messages = NewText("Messages", lines, font, plugin.FontSize.Value, TextAlignmentOptions.BottomLeft);
            // Clicks on <link> ids in the message text go to OnLink.
            messages.gameObject.AddComponent<NameLinkClick>().Clicked = OnLink;

            RectTransform inputRow = Row("Input", rect, height - InputHeight, InputHeight);
            input = inputRow.gameObject.AddComponent<TMP_InputField>();
            input.textComponent = NewText("Text", inputRow, font, plugin.FontSize.Value, TextAlignmentOptions.Left);
            // The input line starts hidden; only Open shows it.
            inputRow.gameObject.SetActive(false);

            // The panel is created last, so it draws over the tabs, lines and input below the
            // title bar, and a click anywhere on it hides it.
            RectTransform panel = Row("Info", rect, TitleHeight, height - TitleHeight);
            info = panel.gameObject;
            info.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.95f);
            info.AddComponent<Button>().onClick.AddListener(() => info.SetActive(false));
            // The title is pinned to the panel's top at TitleHeight. The body spans the panel
            // minus that height, pivoted at the bottom so that it ends at the panel's bottom edge.
            infoTitle = Place(NewText("Title", panel, font, plugin.FontSize.Value + 2f, TextAlignmentOptions.Left),
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, TitleHeight));
            infoBody = Place(NewText("Body", panel, font, plugin.FontSize.Value, TextAlignmentOptions.TopLeft),
                new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0.5f, 0f), new Vector2(0f, -TitleHeight));
            info.SetActive(false);
        }

        /// <summary>
        /// Handles at most one of Escape, Return and Tab per call, in that order of priority, then
        /// the outside-press check, then Refresh.
        /// </summary>
        internal void Tick()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape hides the panel and closes the input line even when it is not open;
                // closing a closed line just empties it again.
                info.SetActive(false);
                Close();
            }
            else if (Input.GetKeyDown(KeyCode.Return))
            {
                // The first Return opens an empty line. A second Return reads the text before
                // Close empties it and then hands it to Submit, so Submit runs with the line
                // already closed.
                if (!Active)
                    Open(string.Empty);
                else
                {
                    string text = input.text;
                    Close();
                    plugin.Submit(text);
                }
            }
            else if (Active && Input.GetKeyDown(KeyCode.Tab))
            {
                // Moves to the next visible tab and wraps. With tabs A, B, C and B active, (1 + 1)
                // % 3 = 2 picks C; if the active tab is not visible, FindIndex gives -1 and (−1 +
                // 1) picks the first.
                List<ChatTab> tabs = plugin.State.VisibleTabs.ToList();
                int index = tabs.FindIndex(t => t.Id == plugin.State.ActiveTabId);
                plugin.State.Select(tabs[(index + 1) % tabs.Count].Id);
            }
            // A press anywhere outside the window closes the input line.
            if (Active && Input.GetMouseButtonDown(0) && pointer.LastPressFrame != Time.frameCount)
                Close();
            // Runs after the input handling, so a tab switch or a close shows in the same call.
            Refresh();
        }

        /// <summary>
        /// The panel stays shown until a click on it or Escape hides it.
        /// </summary>
        internal void ShowInfo(InfoText text)
        {
            infoTitle.text = text.Title;
            infoBody.text = text.ToRichText();
            info.SetActive(true);
        }

        internal void Dispose()
        {
            // Destroying the root takes every child built here with it; Unity removes it at the
            // end of the frame.
            if (rect)
                UnityEngine.Object.Destroy(rect.gameObject);
        }

        /// <summary>
        /// The state text and fade are updated on every call; the costly tab and message rebuild
        /// runs only when Version or ShowBadges differ from what was last drawn.
        /// </summary>
        private void Refresh()
        {
            string state = plugin.StayOnline.Value ? plugin.Relay.Status : "Offline";
            // The text is assigned only when it changed, so an unchanged label isn't re-laid out
            // each frame.
            if (status.text != state)
                status.text = state;
            // Idle needs all four: input closed, panel hidden, pointer off the window, and more
            // than IdleSeconds since the last message. A message 6 s ago with nothing open gives
            // IdleOpacity.
            bool idle = !Active && !InfoActive && !pointer.Over && (DateTime.UtcNow - plugin.State.LastMessageUtc).TotalSeconds > IdleSeconds;
            group.alpha = idle ? plugin.IdleOpacity.Value : 1f;
            bool badges = plugin.ShowBadges.Value;
            if (plugin.State.Version == shownVersion && badges == shownBadges)
                return;
            shownVersion = plugin.State.Version;
            shownBadges = badges;
            List<ChatTab> visible = plugin.State.VisibleTabs.ToList();
            string ids = string.Join(",", visible.Select(t => t.Id).ToArray());
            // Buttons are rebuilt only when the id list changes, e.g. "a,b" to "a,b,c"; a new
            // title or unread count only rewrites the labels in the loop below.
            if (ids != shownTabs)
                BuildTabs(visible, ids);
            for (int i = 0; i < visible.Count; i++)
            {
                ChatTab tab = visible[i];
                string name = string.IsNullOrEmpty(tab.Label) ? tab.Title : tab.Label;
                bool selected = tab.Id == plugin.State.ActiveTabId;
                tabLabels[i].text = runes
                    ? ChatState.TabLabel(name, selected, tab.Unread, RuneFont.Probe.Substring(0, 1))
                    : ChatState.TabLabel(name, selected, tab.Unread);
            }
            Ranks.BadgeMode mode = badges ? Ranks.BadgeMode.Text : Ranks.BadgeMode.Hidden;
            // Every line of the active tab is rendered again on each rebuild and joined with
            // newlines, showing badges as text or hiding them as ShowBadges says.
            messages.text = string.Join("\n", plugin.State.ActiveTab.Lines.Select(l => Ranks.RenderBadges(l, mode)).ToArray());
        }

        /// <summary>
        /// Gives each visible tab an equal share of WindowWidth, left to right. A window 400 wide
        /// with 4 tabs gets labels 100 wide at x 0, 100, 200 and 300.
        /// </summary>
        private void BuildTabs(List<ChatTab> visible, string ids)
        {
            // Destroy is deferred, so the old buttons stay until the frame ends, beside the new
            // ones added below.
            for (int i = tabRow.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(tabRow.GetChild(i).gameObject);
            // Emptied so that the labels added below line up with visible by index.
            tabLabels.Clear();
            float width = plugin.WindowWidth.Value / visible.Count;
            for (int i = 0; i < visible.Count; i++)
            {
                // A fresh id per pass, so each button's listener selects its own tab and not the
                // last one.
                string id = visible[i].Id;
                // Tab labels use the rune font when there is one, and the chat font otherwise.
                TMP_Text label = Place(NewText("Tab " + id, tabRow, runes ? runes : font, 15f, TextAlignmentOptions.Center),
                    new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(width, 0f));
                ((RectTransform)label.transform).anchoredPosition = new Vector2(i * width, 0f);
                label.gameObject.AddComponent<Button>().onClick.AddListener(() => plugin.State.Select(id));
                tabLabels.Add(label);
            }
            // Stored last, so Refresh compares against the list these buttons were built for.
            shownTabs = ids;
        }

        /// <summary>
        /// Shows the input line with the given text already in it and focused; OnLink uses this to
        /// prefill a command.
        /// </summary>
        private void Open(string text)
        {
            input.gameObject.SetActive(true);
            input.text = text;
            input.ActivateInputField();
            Active = true;
        }

        private void Close()
        {
            // The text is emptied here, so Tick must read it before calling Close.
            input.text = string.Empty;
            input.DeactivateInputField();
            input.gameObject.SetActive(false);
            Active = false;
        }

        /// <summary>
        /// "pm:NAME" opens the input line with a private-message command, and "url:ADDR" copies
        /// ADDR to the system clipboard and posts a system line; any other id is ignored.
        /// </summary>
        private void OnLink(string id)
        {
            if (id.StartsWith("pm:", StringComparison.Ordinal))
            {
                // Quoted when it has a space, as CommandParser.ReadName reads it.
                string name = id.Substring(3);
                // A name with a space is quoted, e.g. "pm:Red Wolf" gives /pm "Red Wolf " with a
                // trailing space, ready for the message.
                Open("/pm " + (name.IndexOf(' ') >= 0 ? "\"" + name + "\"" : name) + " ");
            }
            else if (id.StartsWith("url:", StringComparison.Ordinal))
            {
                GUIUtility.systemCopyBuffer = id.Substring(4);
                plugin.State.AddSystem("Copied " + id.Substring(4) + " to the clipboard.");
            }
        }

        private static RectTransform NewUi(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // With false, the child keeps its local layout values rather than its world position.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        // A full-width row at the given distance from the top of its parent.
        private static RectTransform Row(string name, Transform parent, float top, float height)
        {
            RectTransform row = NewUi(name, parent);
            // The anchors span the parent's top edge and the pivot is its top-right corner. So
            // sizeDelta.x 0 means full width and a y of -top moves the row down from the top.
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = row.pivot = new Vector2(1f, 1f);
            row.anchoredPosition = new Vector2(0f, -top);
            row.sizeDelta = new Vector2(0f, height);
            return row;
        }

        // A text filling its parent; it takes presses over its whole rect.
        private static TMP_Text NewText(string name, Transform parent, TMP_FontAsset face, float size, TextAlignmentOptions alignment)
        {
            // Every text starts out filling its parent; callers reshape it afterwards with Place.
            TextMeshProUGUI text = NewUi(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = face;
            text.fontSize = size;
            text.alignment = alignment;
            return Place(text, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0f, 0f));
        }

        // Anchors a text between two points of its parent, given as fractions of it, and sizes it past them.
        private static TMP_Text Place(TMP_Text text, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size)
        {
            RectTransform place = (RectTransform)text.transform;
            place.anchorMin = anchorMin;
            place.anchorMax = anchorMax;
            place.pivot = pivot;
            place.sizeDelta = size;
            return text;
        }
    }
}
