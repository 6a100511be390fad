using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TerraChat.Chat
{
    // The pure chat model: tabs and their scrollback. No Unity, no network, so it is
    // unit-testable. Each line is a ready-to-draw rich-text string.
    public sealed class ChatTab
    {
        public string Id { get; }
        public string Title { get; internal set; }
        // Set from the backend's channel info: an optional custom label, and whether this
        // is the Discord-linked channel.
        public string Label { get; internal set; }
        public bool Discord { get; internal set; }
        public int Channel { get; }
        /// <summary>
        /// Capped at MaxLines by Append; the oldest lines go first.
        /// </summary>
        public List<string> Lines { get; } = new List<string>();
        public bool Unread { get; internal set; }

        public ChatTab(string id, string title, int channel)
        {
            Id = id;
            Title = title;
            Channel = channel;
        }
    }

    public sealed class ChatState
    {
        public const string LocalTab = "local";
        public const string PmTab = "pm";
        public const int MaxLines = 200;

        // Server announcements get a consistent loud colour, in bold.
        public const string AnnounceColor = "#FFB040";
        // Client-generated warnings use a flashier red-orange.
        public const string WarnColor = "#FF8A5C";
        public const string UnreadColor = "#FFD479";
        private const string PmColor = "#e6a8ff";
        private const string SystemColor = "#c8c8c8";
        private const string NameColor = "orange";
        private const string DiscordColor = "#8ea1e1";
        // Channel text colours by number; cycles past four. Names stay orange.
        private static readonly string[] ChannelColors = { "#9fd3ff", "#b5ff9f", "#ffc89f", "#e0e0a0" };

        private readonly List<ChatTab> tabs = new List<ChatTab>();
        /// <summary>
        /// Channel numbers. Local and PM use channel 0, which ChannelTab never returns, so they
        /// cannot be muted.
        /// </summary>
        private readonly HashSet<int> muted = new HashSet<int>();

        public ChatState()
        {
            tabs.Add(new ChatTab(LocalTab, "Local", 0));
            // The PM tab does not exist yet, so these append after Local, giving Local, g1, g2,
            // g3, PM.
            SetChannels(new[]
            {
                Tuple.Create(1, "Global #1"),
                Tuple.Create(2, "Global #2"),
                Tuple.Create(3, "Global #3")
            });
            // Added last, so later SetChannels calls insert new channels before it.
            tabs.Add(new ChatTab(PmTab, "PM", 0));
            ActiveTabId = LocalTab;
        }

        // Bumps on every change, so the renderer rebuilds only when something happened.
        public int Version { get; private set; }
        public string ActiveTabId { get; private set; }
        public string LastPmPartner { get; private set; }
        public DateTime LastMessageUtc { get; private set; }
        // Our linked Discord username, or null.
        public string DiscordLinked { get; private set; }
        /// <summary>
        /// The first tab marked Discord, or null when the backend marked none.
        /// </summary>
        public ChatTab DiscordTab { get { return tabs.FirstOrDefault(t => t.Discord); } }
        // The link command waiting to be sent, or null; cleared once the link is made.
        public string PendingLinkCode { get; private set; }

        public void SetDiscordLinked(string name)
        {
            DiscordLinked = string.IsNullOrEmpty(name) ? null : name;
            // Linking clears the pending code; unlinking leaves it.
            if (DiscordLinked != null)
                PendingLinkCode = null;
            Changed();
        }
        public void SetPendingLinkCode(string command) { PendingLinkCode = string.IsNullOrEmpty(command) ? null : command; Changed(); }

        /// <summary>
        /// Channel-0 tabs (Local, PM) are always visible.
        /// </summary>
        public IEnumerable<ChatTab> VisibleTabs { get { return tabs.Where(t => t.Channel == 0 || !muted.Contains(t.Channel)); } }
        /// <summary>
        /// Tabs are never removed and ActiveTabId only takes existing ids, so First always finds
        /// one.
        /// </summary>
        public ChatTab ActiveTab { get { return tabs.First(t => t.Id == ActiveTabId); } }
        // Muted channels, lowest first.
        public IEnumerable<int> MutedChannels { get { return muted.OrderBy(c => c); } }

        public ChatTab Tab(string id) { return tabs.FirstOrDefault(t => t.Id == id); }
        /// <summary>
        /// Channel 0 is excluded, so Local and PM are never returned here.
        /// </summary>
        public ChatTab ChannelTab(int channel) { return tabs.FirstOrDefault(t => t.Channel == channel && channel != 0); }

        // Existing channels are renamed, new ones are added; the names are what the
        // backend says they are. Adds slot in before the PM tab.
        public void SetChannels(IEnumerable<Tuple<int, string>> channels)
        {
            foreach (var channel in channels)
            {
                var tab = ChannelTab(channel.Item1);
                if (tab != null)
                    tab.Title = channel.Item2;
                else
                {
                    var pm = tabs.FindIndex(t => t.Id == PmTab);
                    // The id is "g" plus the number, e.g. channel 4 becomes "g4".
                    var newTab = new ChatTab("g" + channel.Item1, channel.Item2, channel.Item1);
                    if (pm >= 0)
                        tabs.Insert(pm, newTab);
                    else
                        tabs.Add(newTab);
                }
            }
            Changed();
        }

        // A channel may carry a custom label and be marked as the Discord-linked one;
        // an empty label clears it.
        public void SetChannelInfo(int channel, string label, bool discord)
        {
            var tab = ChannelTab(channel);
            if (tab == null)
                return;
            tab.Label = string.IsNullOrEmpty(label) ? null : label;
            tab.Discord = discord;
            Changed();
        }

        public void Select(string tabId)
        {
            // Only a tab that was actually shown counts as the player's choice, which blocks the
            // welcome default.
            if (Show(tabId))
                PlayerPickedTab = true;
        }
        public bool Show(string tabId)
        {
            var tab = Tab(tabId);
            // A muted channel's tab cannot become active.
            if (tab == null || (tab.Channel != 0 && muted.Contains(tab.Channel)))
                return false;
            ActiveTabId = tabId;
            tab.Unread = false;
            Changed();
            return true;
        }
        public bool PlayerPickedTab { get; private set; }
        private bool welcomed;

        // Once per session: shows Discord's tab unless the player already picked a tab
        // or has muted it. Later calls never steal focus again.
        public void ApplyWelcomeDefault()
        {
            if (welcomed)
                return;
            // Set before the checks, so this runs once even if no Discord tab exists yet.
            welcomed = true;
            var discord = DiscordTab;
            if (PlayerPickedTab || discord == null || muted.Contains(discord.Channel))
                return;
            Show(discord.Id);
        }

        public bool IsMuted(int channel) { return muted.Contains(channel); }

        public void SetMuted(int channel, bool value)
        {
            // Channels without a tab are ignored here, unlike SetMutedFromConfig, which keeps any
            // number.
            if (ChannelTab(channel) == null)
                return;
            if (value)
                muted.Add(channel);
            else
                muted.Remove(channel);
            // Muting the open tab falls back to Local, so ActiveTab never points at a hidden tab.
            if (value && ActiveTab.Channel == channel)
                ActiveTabId = LocalTab;
            Changed();
        }

        // Muted channels as stored in the config: comma-separated numbers.
        public void SetMutedFromConfig(string text)
        {
            muted.Clear();
            // "2, 4,x" gives {2, 4}. Null or empty unmutes everything.
            foreach (var part in (text ?? string.Empty).Split(','))
            {
                int channel;
                if (int.TryParse(part.Trim(), out channel))
                    muted.Add(channel);
            }
            // As in SetMuted, a muted open tab falls back to Local.
            if (ActiveTab.Channel != 0 && muted.Contains(ActiveTab.Channel))
                ActiveTabId = LocalTab;
            Changed();
        }

        public string MutedToConfig()
        {
            // Sorted, e.g. {4, 2} gives "2,4".
            return string.Join(",", MutedChannels.Select(c => c.ToString()).ToArray());
        }

        public void AddLocal(string formatted) { Append(Tab(LocalTab), formatted, true); }

        public void AddChannelMessage(int channel, string from, string text, bool fromDiscord = false, int rank = 0, bool fromApp = false)
        {
            // Muted channels never reach the tab.
            if (muted.Contains(channel))
                return;
            var tab = ChannelTab(channel);
            if (tab == null)
                return;
            // Channel 1 gets the first colour and channel 5 wraps back to it. Channel 0 or below
            // also gets the first.
            var color = ChannelColors[Math.Max(0, channel - 1) % ChannelColors.Length];
            var author = fromDiscord
                ? Ranks.BadgeMarkup(rank) + "<color=" + DiscordColor + ">[D] " + Clean(from) + "</color>"
                : Ranks.BadgeMarkup(rank) + "<color=" + NameColor + ">" + NameLink(from) + "</color>" +
                  (fromApp ? " <color=#a0a8b0><size=80%>(Privebexs)</size></color>" : "");
            Append(tab, author + ": <color=" + color + ">" + Clean(text) + "</color>");
        }
        public void AddPrivateMessage(string from, string to, string text, string myName,
            bool fromHistory = false, int rank = 0, bool fromApp = false)
        {
            // Case-insensitive. Passing a null myName makes every line incoming unless from is
            // also null.
            var outgoing = string.Equals(from, myName, StringComparison.OrdinalIgnoreCase);
            // Tracks the latest message in either direction; /r replies to it.
            LastPmPartner = outgoing ? to : from;
            var author = outgoing
                ? "To " + NameLink(to)
                : "From " + Ranks.BadgeMarkup(rank) + NameLink(from) +
                  (fromApp ? " <color=#a0a8b0><size=80%>(Privebexs)</size></color>" : "");
            // History lines do not mark the tab unread.
            Append(Tab(PmTab), "<color=" + PmColor + ">[" + author + "]</color> " + WebLinks(Clean(text)), !fromHistory);
        }

        public void AddPmNotice(string text) { Append(Tab(PmTab), "<color=" + PmColor + ">[TerraChat]</color> " + WebLinks(Clean(text)), true); }

        public void LoadPmHistory(IEnumerable<PmEntry> entries)
        {
            var tab = Tab(PmTab);
            // History replaces the PM tab's lines and resets the reply partner.
            tab.Lines.Clear();
            tab.Unread = false;
            LastPmPartner = null;
            foreach (var entry in entries)
                AddPrivateMessage(entry.From, entry.To, entry.Text, entry.Outgoing ? entry.From : null, true);
            Changed();
        }

        public void AddSystem(string text, string tabId = null)
        {
            // An unknown or null tabId falls back to the active tab.
            var tab = tabId != null ? Tab(tabId) : null;
            if (tab == null)
                tab = ActiveTab;
            Append(tab, "<color=" + SystemColor + ">" + Clean(text) + "</color>", false);
        }

        // A server-wide announcement: loud, consistent colour, shown in every tab but PM
        // without marking any of them unread.
        public void AddAnnouncement(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var line = "<color=" + AnnounceColor + "><b>" + Clean(text) + "</b></color>";
            // This includes muted channel tabs, since Append does not check mutes.
            foreach (var tab in tabs)
            {
                if (tab.Id == PmTab)
                    continue;
                Append(tab, line, false);
            }
        }

        // An announcement shown once in the PM tab, prefixed with its sender if given.
        public void AddPmAnnouncement(string from, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var prefix = string.IsNullOrEmpty(from) ? string.Empty : Clean(from) + ": ";
            // Unlike AddAnnouncement, this marks the PM tab unread.
            Append(Tab(PmTab), "<color=" + AnnounceColor + "><b>" + prefix + Clean(text) + "</b></color>");
        }

        // A client-generated warning (e.g. a blocked action) in red-orange, confined to Local.
        public void AddWarning(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            Append(Tab(LocalTab), "<color=" + WarnColor + ">" + Clean(text) + "</color>", true);
        }
        public void AddRich(string markup, string tabId = null)
        {
            var tab = tabId != null ? Tab(tabId) : null;
            if (tab == null)
                tab = ActiveTab;
            Append(tab, markup ?? string.Empty, false);
        }

        // Tab button label: bold when active; a coloured dot followed by the name when unread.
        public const string UnreadDot = "●";
        public static string TabLabel(string name, bool selected, bool unread)
        {
            return TabLabel(name, selected, unread, UnreadDot);
        }

        public static string TabLabel(string name, bool selected, bool unread, string dot)
        {
            // Selected wins over unread.
            if (selected)
                return "<b>" + name + "</b>";
            return unread ? "<b><color=" + UnreadColor + ">" + dot + " " + name + "</color></b>" : name;
        }

        // Turns recognised web addresses into url: links drawn blue and underlined.
        // Runs on text Clean() has already escaped, so the tags pass through untouched.
        private static readonly Regex WebAddress = new Regex(
            @"(https?://|www\.)\S+" +
            @"|\b[a-z0-9-]+(\.[a-z0-9-]+)*\." +
            @"(com|net|org|io|gg|is|co|me|xyz|ru|tv|info|biz|app|dev|link|site|online|top|shop|store|club|live|fun|uk|de|eu|us|ly|to|cc|pw|tk|ml|ga|cf|gq)\b" +
            @"(/\S*)?", RegexOptions.IgnoreCase);

        /// <summary>
        /// Input must already be Clean'd. Quotes are stripped so a URL cannot close the link
        /// attribute.
        /// </summary>
        public static string WebLinks(string cleaned)
        {
            return WebAddress.Replace(cleaned, m => {
                var url = m.Value.Replace("\"", "");
                return "<link=\"url:" + url + "\"><color=#7fc8ff><u>" + url + "</u></color></link>";
            });
        }

        // A player's name as an underlined pm: link.
        public static string NameLink(string name)
        {
            // Quotes are stripped so a name cannot end the link attribute early.
            var safe = Clean(name).Replace("\"", "");
            return "<link=\"pm:" + safe + "\"><u>" + safe + "</u></link>";
        }

        // Rich text is Valheim's subset: never let player text open a tag.
        public static string Clean(string text) { return (text ?? string.Empty).Replace('<', ' ').Replace('>', ' '); }

        private void Append(ChatTab tab, string line, bool markUnread = true)
        {
            if (tab == null)
                return;
            tab.Lines.Add(line);
            // A 201st line removes the oldest, keeping exactly 200.
            if (tab.Lines.Count > MaxLines)
                tab.Lines.RemoveRange(0, tab.Lines.Count - MaxLines);
            // Automatic messages keep history fresh but never mark a tab unread.
            if (markUnread && tab.Id != ActiveTabId)
                tab.Unread = true;
            // Every append updates this, including system and announcement lines.
            LastMessageUtc = DateTime.UtcNow;
            Changed();
        }

        private void Changed() { Version++; }
    }
}
