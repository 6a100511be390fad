using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TerraChat.Chat;
using TerraChat.Net;
using TerraChat.UI;
using UnityEngine;

namespace TerraChat
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class TerraChatPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dalsalix.terrachat";
        public const string PluginName = "TerraChat";
        public const string PluginVersion = "1.2.3";
        public const string CreatorCredit = "Created by DALSALIX";
        public const int ProtocolVersion = 1;
        public const string DefaultServerUrl = "wss://relay.example";

        internal static ManualLogSource Log { get; private set; } = null!;
        internal static TerraChatPlugin Instance { get; private set; } = null!;
        internal ConfigEntry<bool> Enabled = null!;
        internal ConfigEntry<bool> StayOnline = null!;
        internal ConfigEntry<string> ServerUrl = null!;
        internal ConfigEntry<string> Token = null!;
        internal ConfigEntry<string> MutedChannels = null!;
        internal ConfigEntry<float> WindowX = null!;
        internal ConfigEntry<float> WindowY = null!;
        internal ConfigEntry<float> WindowWidth = null!;
        internal ConfigEntry<float> WindowHeight = null!;
        internal ConfigEntry<float> FontSize = null!;
        internal ConfigEntry<float> IdleOpacity = null!;
        internal ConfigEntry<float> BackgroundOpacity = null!;
        internal readonly ChatState State = new ChatState();
        internal RelayClient Relay = null!;
        private readonly SteamTicket steamTicket = new SteamTicket();
        private PmHistory pmHistory = null!;
        private bool waitingForTicket;
        private string? characterKey;
        internal string ConnectedName = string.Empty;
        private ChatWindow? window;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Use the TerraChat window instead of Valheim's chat box.");
            StayOnline = Config.Bind("General", "Online", true,
                "Connect to TerraChat. Off = offline mode (Local chat only); toggle by clicking Online/Offline in the window.");
            ServerUrl = Config.Bind("General", "ServerUrl", DefaultServerUrl, "TerraChat relay address (wss://...).");
            Token = Config.Bind("General", "Token", string.Empty, "Secret that owns your chat name. Generated automatically; never share it.");
            MutedChannels = Config.Bind("Channels", "Muted", string.Empty, "Muted global channel numbers, e.g. 2,3.");
            WindowX = Config.Bind("Window", "X", -1f, "Window left edge (-1 = bottom-right corner of the screen).");
            WindowY = Config.Bind("Window", "Y", -1f, "Window bottom edge.");
            WindowWidth = Config.Bind("Window", "Width", 520f, "Window width.");
            WindowHeight = Config.Bind("Window", "Height", 260f, "Window height.");
            FontSize = Config.Bind("Window", "FontSize", 16f, "Chat text size.");
            IdleOpacity = Config.Bind("Window", "IdleOpacity", 0.55f, "Window opacity when idle (0.1-1).");
            BackgroundOpacity = Config.Bind("Window", "BackgroundOpacity", 0.8f, "Background opacity (0-1).");

            // A saved secret that is not exactly 32 lowercase hex characters is replaced with a
            // fresh one, so a hand-edited or empty value never reaches the relay. Later code takes
            // the first four characters without a length check and relies on this.
            if (!Regex.IsMatch(Token.Value ?? string.Empty, "^[0-9a-f]{32}$"))
            {
                Token.Value = NewToken();
            }

            State.SetMutedFromConfig(MutedChannels.Value);
            Relay = new RelayClient(line => Log.LogWarning(line));
            pmHistory = new PmHistory(Path.Combine(Paths.ConfigPath, PluginName, "pm-history"));
            new Harmony(PluginGuid).PatchAll(typeof(TerraChatPlugin).Assembly);
            Log.LogInfo("TerraChat " + PluginVersion + " loaded.");
        }

        private void Update()
        {
            if (!Enabled.Value) return;

            // Reconnects are attempted only while a character is in the world and the player has
            // chosen to stay online. Going offline stops the relay, and this check keeps it
            // stopped.
            if (Player.m_localPlayer != null && !Relay.Running && StayOnline.Value)
            {
                Connect();
            }

            if (Player.m_localPlayer != null)
            {
                LoadCharacterHistory();
            }

            // At most 50 relay messages are handled per frame, so a burst cannot stall a single
            // frame. Anything left is picked up on following frames.
            for (var i = 0; i < 50 && Relay.TryReceive(out var message); i++)
            {
                HandleRelayMessage(message);
            }

            // A window whose underlying game objects are gone is disposed and dropped. The block
            // below can then build a new one once the game chat and local player exist again.
            if (window != null && !window.IsValid)
            {
                window.Dispose();
                window = null;
            }

            if (window == null && global::Chat.instance != null && Player.m_localPlayer != null)
            {
                window = ChatWindow.TryCreate(this);
            }

            if (window != null)
            {
                window.Tick();
            }
        }

        private void OnDestroy()
        {
            if (Relay != null)
            {
                Relay.Stop();
            }
            // The ticket is disposed after the relay stops, so no connection is left using it.
            steamTicket.Dispose();
        }

        internal bool WindowActive => window != null && window.Active;

        internal bool HasWindow => window != null;

        private static readonly Regex NamePattern = new Regex("^[A-Za-z0-9 _-]{3,24}$");

        private void Connect()
        {
            var playerName = ResolveName();
            if (string.IsNullOrEmpty(ServerUrl.Value) || ServerUrl.Value.Contains("example.com"))
            {
                // Offline logic: this mod build does not know the relay address.
                Relay.Stop();
                return;
            }

            // The ticket is requested only once per connect attempt. Update calls Connect every
            // frame while the relay is not running, so this flag keeps repeat requests from being
            // issued while the first is still pending.
            if (!waitingForTicket)
            {
                steamTicket.Request();
                waitingForTicket = true;
            }
            steamTicket.Tick();
            // Connect returns early each frame until the ticket settles, so the hello is sent only
            // after a ticket arrives or the request ends without one.
            if (steamTicket.Pending)
            {
                return;
            }
            // Clearing the flag lets the next failed or dropped connection request a new ticket
            // instead of reusing the finished one.
            waitingForTicket = false;
            if (steamTicket.Ticket == null)
            {
                Log.LogWarning("TerraChat could not get a Steam ticket; the server will only accept an already verified player.");
            }

            ConnectedName = playerName;
            var hello = new JObject
            {
                ["t"] = "hello",
                ["v"] = ProtocolVersion,
                ["name"] = playerName,
                ["token"] = Token.Value,
                ["mod"] = PluginVersion
            };
            // The steam field is left out entirely when no ticket was obtained, rather than being
            // sent as null.
            if (steamTicket.Ticket != null)
            {
                hello["steam"] = steamTicket.Ticket;
            }
            Relay.Start(ServerUrl.Value, hello);
        }

        private string ResolveName()
        {
            var profileName = string.Empty;
            if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
            {
                // Characters outside the allowed set are dropped before the pattern test. A name
                // like "Ásgeir!" becomes "sgeir" and still passes, while a name made only of such
                // characters ends up empty and falls back.
                profileName = Regex.Replace(Game.instance.GetPlayerProfile().GetName() ?? string.Empty, "[^A-Za-z0-9 _-]", "")
                    .Trim();
            }

            if (!NamePattern.IsMatch(profileName))
            {
                // Safe to cut four characters because Awake guarantees a 32-character token. A
                // profile name that cleans down to fewer than 3 characters becomes, for example,
                // "Viking" plus the first four hex digits of the token, such as "Viking3fa0".
                profileName = "Viking" + Token.Value.Substring(0, 4);
            }

            return profileName;
        }

        private void HandleRelayMessage(JObject m)
        {
            switch ((string?)m["t"])
            {
                case "welcome":
                    // The relay may assign a different name than the one sent in hello. Keeping
                    // its name means later outgoing-message checks match what the relay echoes.
                    ConnectedName = (string?)m["name"] ?? ConnectedName;
                    if (m["channels"] is JArray channels)
                    {
                        // Each channel entry is cast directly, so an entry missing id or name
                        // throws here and the rest of this welcome is not applied.
                        State.SetChannels(channels.Select(c => Tuple.Create((int)c["id"], (string)c["name"])));
                        foreach (var c in channels)
                        {
                            State.SetChannelInfo((int)c["id"], (string)c["label"], (string)c["bridge"] == "discord");
                        }
                    }

                    State.SetDiscordLinked((string?)m["discordLinked"]);
                    State.AddSystem("TerraChat connected as " + ConnectedName + ".", "local");
                    Log.LogInfo("TerraChat connected as " + ConnectedName + ".");
                    var role = (string?)m["role"];
                    if (role == "admin" || role == "mod")
                    {
                        State.AddSystem("You are a TerraChat " + (role == "admin" ? "admin. Moderation: /tc mute Name [minutes], /tc unmute Name, /tc kick Name, /tc ban Name [minutes], /tc unban Name. Admins: /tc mod Name, /tc unmod Name."
                                                                : "moderator. Moderation: /tc mute Name [minutes], /tc unmute Name, /tc kick Name, /tc ban Name [minutes], /tc unban Name."), "local");
                    }

                    var motd = (string?)m["motd"];
                    if (!string.IsNullOrEmpty(motd)) State.AddSystem(motd!, "local");
                    break;
                case "msg":
                    State.AddChannelMessage((int)m["ch"], (string?)m["from"] ?? string.Empty, (string?)m["text"] ?? string.Empty,
                        (string?)m["src"] == "discord");
                    break;
                case "pm":
                    State.AddPrivateMessage((string?)m["from"] ?? string.Empty, (string?)m["to"] ?? string.Empty,
                        (string?)m["text"] ?? string.Empty, ConnectedName, false);
                    SavePm(m);
                    break;
                case "who":
                    // A missing or non-array players field shows "Online (0): " rather than
                    // failing.
                    var players = (m["players"] as JArray)?.Select(p => (string)p!).ToArray() ?? new string[0];
                    State.AddSystem("Online (" + players.Length + "): " + string.Join(", ", players));
                    break;
                case "link":
                    // The code is copied to the clipboard straight away so it can be pasted into
                    // Discord without retyping.
                    var code = "!link " + (string?)m["code"];
                    GUIUtility.systemCopyBuffer = code;
                    State.SetPendingLinkCode(code);
                    State.AddSystem("Link your Discord profile: " + code + " is copied. In Discord, open the channel linked to this tab, paste it (Ctrl+V) and send it within "
                        + m["minutes"] + " minutes. You only do this once.", State.DiscordTab?.Id);
                    break;
                case "discord":
                    State.AddPmNotice("Join our Discord: " + (string?)m["invite"] + "  (click the link to copy it)");
                    State.Select("pm");
                    break;
                case "linked":
                    var link = (string?)m["discord"];
                    State.SetDiscordLinked(link);
                    State.AddSystem(link != null
                        ? "Linked to Discord as " + link + ". Your messages in Discord now show your Discord name and picture."
                        : "Discord link removed.", State.DiscordTab?.Id);
                    break;
                case "system":
                    State.AddSystem((string?)m["text"] ?? string.Empty);
                    break;
                case "error":
                    State.AddSystem("TerraChat: " + (string?)m["text"]);
                    Log.LogWarning("TerraChat server error " + (string?)m["code"] + ": " + (string?)m["text"]);
                    break;
            }
        }

        private void LoadCharacterHistory()
        {
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            var key = profile != null ? profile.m_filename : null;
            // Stored history is loaded once per character file. Switching characters changes the
            // key and loads that character's history, while the same key skips reloading every
            // frame.
            if (string.IsNullOrEmpty(key) || key == characterKey)
            {
                return;
            }
            characterKey = key;
            try
            {
                State.LoadPmHistory(pmHistory.Load(key!));
            }
            catch (Exception x)
            {
                Log.LogWarning("TerraChat could not read PM history: " + x.Message);
            }
        }

        private void SavePm(JObject m)
        {
            // Private messages that arrive before a character key is known are shown but not
            // written to history.
            if (string.IsNullOrEmpty(characterKey))
            {
                return;
            }
            try
            {
                var from = (string?)m["from"];
                pmHistory.Append(characterKey!, new PmEntry
                {
                    Ts = (long?)m["ts"] ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    From = from!,
                    To = (string?)m["to"],
                    Text = (string?)m["text"]!,
                    Outgoing = string.Equals(from, ConnectedName, StringComparison.OrdinalIgnoreCase)
                });
            }
            catch (Exception x)
            {
                Log.LogWarning("TerraChat could not save PM history: " + x.Message);
            }
        }

        internal void Submit(string input)
        {
            // Parsing uses the active tab and the last PM partner, so plain text goes to the
            // current tab and /r needs no name.
            var command = CommandParser.Parse(input, State.ActiveTab, State.LastPmPartner);
            switch (command.Kind)
            {
                // Commands in this first switch work without the relay: local chat, help, errors
                // and channel muting all return before the online check.
                case ChatCommandKind.None:
                    return;
                case ChatCommandKind.Local:
                    SendLocal(command.Text);
                    return;
                case ChatCommandKind.Help:
                    State.AddSystem("TerraChat: Enter opens chat, Tab switches tabs. /g1 /g2 /g3 text = global channel, /g4 text = Heim (linked to Discord), /pm Name text (\"quoted name\" if it has spaces), /r text = reply, /who = online players, /discord = our Discord invite, /tc mute 2 | /tc unmute 2 = mute a channel, /tc link | /tc unlink = Discord profile, /tc help. Other / commands go to Valheim chat.");
                    return;
                case ChatCommandKind.Error:
                    State.AddSystem(command.Text);
                    return;
                case ChatCommandKind.MuteChannel:
                case ChatCommandKind.UnmuteChannel:
                    SetChannelMuted(command.Channel, command.Kind == ChatCommandKind.MuteChannel);
                    return;
            }

            // Everything below needs a live relay. The message shown depends on whether the player
            // chose offline mode, the relay stopped itself, or it is still reconnecting.
            if (Relay.Status != "Online")
            {
                State.AddSystem(!StayOnline.Value ? "You are offline. Click Offline in the title bar to go online."
                    : Relay.Status == "Stopped" ? "TerraChat is stopped (see the message above)."
                    : "TerraChat is offline; trying to reconnect.");
                return;
            }

            switch (command.Kind)
            {
                case ChatCommandKind.Channel:
                    Relay.Send(new JObject { ["t"] = "say", ["ch"] = command.Channel, ["text"] = command.Text });
                    break;
                case ChatCommandKind.PrivateMessage:
                    Relay.Send(new JObject { ["t"] = "pm", ["to"] = command.Target, ["text"] = command.Text });
                    break;
                case ChatCommandKind.Who:
                    Relay.Send(new JObject { ["t"] = "who" });
                    break;
                case ChatCommandKind.DiscordInvite:
                    RequestDiscordInvite();
                    break;
                case ChatCommandKind.LinkDiscord:
                    RequestDiscordLink();
                    break;
                case ChatCommandKind.UnlinkDiscord:
                    Relay.Send(new JObject { ["t"] = "unlink" });
                    break;
                case ChatCommandKind.Admin:
                    var admin = new JObject { ["t"] = "admin", ["cmd"] = command.AdminCommand, ["target"] = command.Target };
                    // Minutes is sent only when positive. Zero or a negative value leaves the
                    // field out of the admin message.
                    if (command.Minutes > 0) admin["minutes"] = command.Minutes;
                    Relay.Send(admin);
                    break;
            }
        }

        internal void SetOnline(bool online)
        {
            // The choice is saved to config first, so Update keeps honouring it on later frames
            // and after a restart.
            StayOnline.Value = online;
            if (online)
            {
                State.AddSystem("Going online...");
                // Connect is only called here when a character is loaded. Otherwise Update
                // connects once the player enters the world.
                if (Player.m_localPlayer != null && !Relay.Running)
                {
                    Connect();
                }
            }
            else
            {
                Relay.Stop();
                State.AddSystem("You are offline. Click Offline in the title bar to go online again.");
            }
        }

        internal void RequestDiscordLink()
        {
            if (Relay.Status != "Online")
            {
                State.AddSystem("TerraChat is offline; try linking again when it shows Online.");
                return;
            }
            Relay.Send(new JObject { ["t"] = "link" });
        }

        internal void RequestDiscordInvite()
        {
            if (Relay.Status != "Online")
            {
                State.AddSystem("TerraChat is offline; try /discord again when it shows Online.");
                return;
            }
            Relay.Send(new JObject { ["t"] = "discord" });
        }

        internal void SetChannelMuted(int channel, bool muted)
        {
            // Muting a channel number the relay never announced is refused, so config only ever
            // stores known channels.
            if (State.ChannelTab(channel) == null)
            {
                State.AddSystem("No channel " + channel + ".");
                return;
            }

            State.SetMuted(channel, muted);
            // The muted set is written back to config after every change, so it survives restarts.
            MutedChannels.Value = State.MutedToConfig();
        }

        private static void SendLocal(string text)
        {
            var chat = global::Chat.instance;
            if (chat == null || chat.m_input == null)
            {
                return;
            }
            // Local text is sent through the game's own chat input, so the game handles it exactly
            // as if it had been typed there.
            chat.m_input.text = text;
            chat.SendInput();
        }

        /// <summary>
        /// Builds a 128-bit random secret as 32 lowercase hex characters, which is the format Awake
        /// checks for.
        /// </summary>
        private static string NewToken()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            var sb = new StringBuilder(32);
            foreach (var b in bytes)
            {
                // "x2" writes each byte as two lowercase hex digits, so a byte of 10 becomes "0a"
                // and the total length is always 32.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
