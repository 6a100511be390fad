using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TerraChat.Chat
{
    public sealed class ChatTab
    {
        public List<string> Lines { get; } = new List<string>();
        public ChatTab(string id, string title, int channel) { Id = id; Title = title; Channel = channel; }
        public string Id { get; }
        public string Title { get; internal set; }
        public string Label { get; internal set; }
        public bool Discord { get; internal set; }
        public int Channel { get; }
        public bool Unread { get; internal set; }
    }

    /// <summary>
    /// Pure chat data: independent conversation streams and deterministic traffic formatting.
    /// </summary>
    public sealed class ChatState
    {
        public const string LocalTab = "local";
        public const string PmTab = "pm";
        public const int MaxLines = 200;
        private const string PmColor = "#e6a8ff";
        private const string SystemColor = "#c8c8c8";
        private const string NameColor = "orange";
        private const string DiscordColor = "#8ea1e1";
        private static readonly string[] ChannelColors = { "#9fd3ff", "#b5ff9f", "#ffc89f", "#e0e0a0" };
        private static readonly Regex WebAddress = new Regex(
            @"(https?://|www\.)\S+|\b[a-z0-9-]+(\.[a-z0-9-]+)*\.(com|net|org|io|gg|is|co|me|xyz|ru|tv|info|biz|app|dev|link|site|online|top|shop|store|club|live|fun|uk|de|eu|us|ly|to|cc|pw|tk|ml|ga|cf|gq)\b(/\S*)?",
            RegexOptions.IgnoreCase);
        private readonly List<ChatTab> tabs = new List<ChatTab>();
        private readonly HashSet<int> muted = new HashSet<int>();

        public ChatState()
        {
            tabs.Add(new ChatTab(LocalTab, "Local", 0));
            SetChannels(new[] { Tuple.Create(1, "Global #1"), Tuple.Create(2, "Global #2"), Tuple.Create(3, "Global #3") });
            tabs.Add(new ChatTab(PmTab, "PM", 0));
            ActiveTabId = LocalTab;
        }

        public int Version { get; private set; }
        public string ActiveTabId { get; private set; }
        public string LastPmPartner { get; private set; }
        public DateTime LastMessageUtc { get; private set; }
        public string DiscordLinked { get; private set; }
        public ChatTab DiscordTab { get { return tabs.FirstOrDefault(t => t.Discord); } }
        public string PendingLinkCode { get; private set; }
        public void SetDiscordLinked(string name)
        {
            DiscordLinked = string.IsNullOrEmpty(name) ? null : name;
            if (DiscordLinked != null) PendingLinkCode = null;
            Changed();
        }
        public void SetPendingLinkCode(string command)
        {
            PendingLinkCode = string.IsNullOrEmpty(command) ? null : command;
            Changed();
        }
        public IEnumerable<ChatTab> VisibleTabs { get { return tabs.Where(t => t.Channel == 0 || !muted.Contains(t.Channel)); } }
        public ChatTab ActiveTab { get { return tabs.First(t => t.Id == ActiveTabId); } }
        public IEnumerable<int> MutedChannels { get { return muted.OrderBy(c => c); } }

        public ChatTab Tab(string id) { return tabs.FirstOrDefault(t => t.Id == id); }
        public ChatTab ChannelTab(int channel) { return tabs.FirstOrDefault(t => t.Channel == channel && channel != 0); }

        public void SetChannels(IEnumerable<Tuple<int, string>> channels)
        {
            foreach (Tuple<int, string> channel in channels)
            {
                ChatTab existing = ChannelTab(channel.Item1);
                if (existing != null) existing.Title = channel.Item2;
                else
                {
                    int pmIndex = tabs.FindIndex(t => t.Id == PmTab);
                    ChatTab tab = new ChatTab("g" + channel.Item1, channel.Item2, channel.Item1);
                    if (pmIndex >= 0) tabs.Insert(pmIndex, tab);
                    else tabs.Add(tab);
                }
            }
            Changed();
        }

        public void SetChannelInfo(int channel, string label, bool discord)
        {
            ChatTab tab = ChannelTab(channel);
            if (tab == null) return;
            tab.Label = string.IsNullOrEmpty(label) ? null : label;
            tab.Discord = discord;
            Changed();
        }

        public void Select(string tabId)
        {
            ChatTab tab = Tab(tabId);
            if (tab == null || (tab.Channel != 0 && muted.Contains(tab.Channel))) return;
            ActiveTabId = tabId;
            tab.Unread = false;
            Changed();
        }

        public bool IsMuted(int channel) { return muted.Contains(channel); }

        public void SetMuted(int channel, bool value)
        {
            if (ChannelTab(channel) == null) return;
            if (value) muted.Add(channel); else muted.Remove(channel);
            if (value && ActiveTab.Channel == channel) ActiveTabId = LocalTab;
            Changed();
        }

        public void SetMutedFromConfig(string text)
        {
            muted.Clear();
            foreach (string part in (text ?? string.Empty).Split(','))
                if (int.TryParse(part.Trim(), out int channel)) muted.Add(channel);
            Changed();
        }

        public string MutedToConfig() { return string.Join(",", MutedChannels.Select(c => c.ToString()).ToArray()); }

        public void AddLocal(string formatted) { Append(Tab(LocalTab), formatted); }

        public void AddChannelMessage(int channel, string from, string text, bool fromDiscord = false)
        {
            if (muted.Contains(channel)) return;
            ChatTab tab = ChannelTab(channel);
            if (tab == null) return;
            string color = ChannelColors[Math.Max(0, channel - 1) % ChannelColors.Length];
            string prefix = fromDiscord
                ? "<color=" + DiscordColor + ">[D] " + Clean(from) + "</color>"
                : "<color=" + NameColor + ">" + NameLink(from) + "</color>";
            Append(tab, prefix + ": <color=" + color + ">" + Clean(text) + "</color>");
        }

        public void AddPrivateMessage(string from, string to, string text, string myName,
            bool fromHistory = false)
        {
            bool outgoing = string.Equals(from, myName, StringComparison.OrdinalIgnoreCase);
            LastPmPartner = outgoing ? to : from;
            string dir = outgoing ? "To " + NameLink(to) : "From " + NameLink(from);
            Append(Tab(PmTab), "<color=" + PmColor + ">[" + dir + "]</color> "
                + WebLinks(Clean(text)), !fromHistory);
        }

        public void AddPmNotice(string text)
        {
            Append(Tab(PmTab), "<color=" + PmColor + ">[TerraChat]</color> " + WebLinks(Clean(text)));
        }

        public void LoadPmHistory(IEnumerable<PmEntry> entries)
        {
            ChatTab tab = Tab(PmTab);
            tab.Lines.Clear(); tab.Unread = false; LastPmPartner = null;
            foreach (PmEntry entry in entries)
                AddPrivateMessage(entry.From, entry.To, entry.Text, entry.Outgoing ? entry.From : null, true);
            Changed();
        }

        public void AddSystem(string text, string tabId = null)
        {
            ChatTab tab = tabId != null ? Tab(tabId) : null;
            if (tab == null) tab = ActiveTab;
            Append(tab, "<color=" + SystemColor + ">" + Clean(text) + "</color>", markUnread: false);
        }

        /// <summary>Turns web addresses in an already cleaned line into underlined "url:" links
        /// carrying the exact address.</summary>
        public static string WebLinks(string cleaned)
        {
            return WebAddress.Replace(cleaned, match =>
            {
                string url = match.Value.Replace("\"", "");
                return "<link=\"url:" + url + "\"><color=#7fc8ff><u>" + url + "</u></color></link>";
            });
        }

        public static string NameLink(string name)
        {
            string safe = Clean(name).Replace("\"", "");
            return "<link=\"pm:" + safe + "\"><u>" + safe + "</u></link>";
        }

        public static string Clean(string text) { return (text ?? string.Empty).Replace('<', ' ').Replace('>', ' '); }

        private void Append(ChatTab tab, string line, bool markUnread = true)
        {
            if (tab == null) return;
            tab.Lines.Add(line);
            if (tab.Lines.Count > MaxLines) tab.Lines.RemoveRange(0, tab.Lines.Count - MaxLines);
            if (markUnread && tab.Id != ActiveTabId) tab.Unread = true;
            LastMessageUtc = DateTime.UtcNow;
            Changed();
        }

        private void Changed() { Version++; }
    }

    public sealed class ChatCommand
    {
        public ChatCommandKind Kind;
        public int Channel;
        public string Target;
        public string Text;
        public string AdminCommand;
        public double Minutes;
        public static ChatCommand Error(string text) { return new ChatCommand { Kind = ChatCommandKind.Error, Text = text }; }
    }
}
