/*
 * Runs the chat mod inside the game. Awake binds config, makes sure a valid token exists, loads
 * muted channels, prepares PM history storage and applies Harmony patches. Each frame, Update
 * connects to the relay once a local player exists and online mode is on, loads the current
 * character's PM history, and feeds up to 50 received frames into HandleRelayMessage, which
 * updates the shared ChatState, ranks and connected name. It also builds or rebuilds the window.
 * Submit works in the other direction: it turns typed input into local chat, state changes, or
 * relay frames, and sends relay frames only while the relay reports Online.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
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
    public const string PluginVersion = "1.4.1";
    public const string CreatorCredit = "Created by DALSALIX";
    public const int ProtocolVersion = 1;
    public const string DefaultServerUrl = "wss://chat.relay.example";
    /// <summary>
    /// Allows 3 to 24 letters, digits, spaces, underscores or hyphens; ResolveName falls back to a
    /// generated name when the cleaned profile name fails this.
    /// </summary>
    private static readonly Regex NamePattern = new Regex("^[A-Za-z0-9 _-]{3,24}$");

    internal static ManualLogSource Log { get; private set; }
    internal static TerraChatPlugin Instance { get; private set; }

    internal ConfigEntry<bool> Enabled;
    internal ConfigEntry<bool> StayOnline;
    internal ConfigEntry<string> ServerUrl;
    internal ConfigEntry<string> Token;
    internal ConfigEntry<string> MutedChannels;
    internal ConfigEntry<float> WindowX;
    internal ConfigEntry<float> WindowY;
    internal ConfigEntry<float> WindowWidth;
    internal ConfigEntry<float> WindowHeight;
    internal ConfigEntry<float> FontSize;
    internal ConfigEntry<float> IdleOpacity;
    internal ConfigEntry<float> BackgroundOpacity;
    internal ConfigEntry<bool> ShowBadges;
    internal ConfigEntry<bool> ShowRankNotices;
    /// <summary>
    /// The single ChatState that every relay handler and command in this class writes into.
    /// </summary>
    internal readonly ChatState State = new ChatState();
    internal RelayClient Relay;
    internal string ConnectedName = string.Empty;
    internal RankInfo MyRank;
    internal List<RankTier> RankTiers = new List<RankTier>();
    /// <summary>
    /// Set when welcome carries a rank or tiers, or when any rank frame arrives; the rank command
    /// is refused while it is false.
    /// </summary>
    internal bool RanksSupported;
    internal bool UseDiscordName;
    private readonly SteamTicket steamTicket = new SteamTicket();
    /// <summary>
    /// Holds the requested name mode between sending the name frame and receiving "renamed";
    /// welcome clears it.
    /// </summary>
    private string pendingNameUse;
    private PmHistory pmHistory;
    /// <summary>
    /// Makes sure the ticket is requested once per connect attempt, while later Connect calls only
    /// poll it.
    /// </summary>
    private bool waitingForTicket;
    /// <summary>
    /// Profile filename whose PM history was last loaded; SavePm writes nothing while it is empty.
    /// </summary>
    private string characterKey;
    private ChatWindow window;
    /// <summary>
    /// Info frame held until a window and a local player both exist.
    /// </summary>
    private InfoText pendingInfo;

    private void Awake()
    {
      Instance = this;
      Log = Logger;
      Enabled = Config.Bind("General", "Enabled", true, "Use the TerraChat window instead of Valheim's chat box.");
      StayOnline = Config.Bind("General", "Online", true, "Connect to TerraChat. Off = offline mode (Local chat only); toggle by clicking Online/Offline in the window.");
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
      ShowBadges = Config.Bind("Ranks", "ShowBadges", true, "Show rank badges (stars and diamonds) before player names.");
      ShowRankNotices = Config.Bind("Ranks", "ShowRankNotices", true, "Show a line in chat when your own rank goes up, down or is restored.");
      Config.Bind("Terramods", "ShareInModPacks", false, "Terramods mod packs leave this file out while this is false. Keep it false: the file holds your secret chat token.");
      // Any token that is not exactly 32 lowercase hex digits, including the empty default, is
      // replaced, so ResolveName can always take its first four characters.
      if (!Regex.IsMatch(Token.Value ?? string.Empty, "^[0-9a-f]{32}$"))
        Token.Value = NewToken();
      // Parses the stored list, such as "2,3", into state before any relay frame arrives.
      State.SetMutedFromConfig(MutedChannels.Value);
      Relay = new RelayClient(line => Log.LogWarning(line));
      pmHistory = new PmHistory(Path.Combine(Paths.ConfigPath, PluginName, "pm-history"));
      // Applies every Harmony patch found in this assembly.
      new Harmony(PluginGuid).PatchAll(typeof(TerraChatPlugin).Assembly);
      Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
    }

    private void Update()
    {
      // When disabled, nothing runs: no connection, frames stay queued in the relay, and no window
      // is made.
      if (!Enabled.Value)
        return;
      // Runs every frame while the relay is not running; Connect returns early while the ticket is
      // pending, so one attempt can span several frames.
      if (Player.m_localPlayer != null && !Relay.Running && StayOnline.Value)
        Connect();
      // Called every frame, but it only reloads when the profile filename changes.
      if (Player.m_localPlayer != null)
        LoadCharacterHistory();
      JObject frame;
      // Caps handling at 50 frames per game frame so a burst cannot stall one frame; the rest wait
      // in the relay for the next Update.
      for (int i = 0; i < 50 && Relay.TryReceive(out frame); i++)
        HandleRelayMessage(frame);
      // An invalid window is disposed and dropped so the next check can build a fresh one.
      if (window != null && !window.IsValid)
      {
        window.Dispose();
        window = null;
      }
      if (window == null && global::Chat.instance != null && Player.m_localPlayer != null)
        window = ChatWindow.TryCreate(this);
      if (window != null)
      {
        if (pendingInfo != null && Player.m_localPlayer != null)
        {
          window.ShowInfo(pendingInfo);
          // Cleared after showing, so the same info is shown once.
          pendingInfo = null;
        }
        window.Tick();
      }
    }

    /// <summary>
    /// Stores the raw text in chat state and shows a cleaned copy centred on the HUD when the HUD
    /// exists; empty text is ignored.
    /// </summary>
    private void ShowAnnouncement(string text)
    {
      if (string.IsNullOrEmpty(text))
        return;
      State.AddAnnouncement(text);
      if (MessageHud.instance != null)
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ChatState.Clean(text));
    }

    private void OnDestroy()
    {
      if (Relay != null)
        Relay.Stop();
      steamTicket.Dispose();
    }

    /// <summary>
    /// True when a window exists and either its chat or its info panel is active.
    /// </summary>
    internal bool WindowActive { get { return window != null && (window.Active || window.InfoActive); } }
    internal bool HasWindow { get { return window != null; } }
    internal bool InfoActive { get { return window != null && window.InfoActive; } }

    /// <summary>
    /// Name is resolved first. An empty URL, or one containing "example.com", stops the relay and
    /// returns, so no connection is made. Otherwise a Steam ticket is requested once and polled
    /// until ready, then the hello frame starts the relay.
    /// </summary>
    private void Connect()
    {
      string name = ResolveName();
      if (string.IsNullOrEmpty(ServerUrl.Value) || ServerUrl.Value.Contains("example.com"))
      {
        Relay.Stop();
        return;
      }
      if (!waitingForTicket)
      {
        steamTicket.Request();
        waitingForTicket = true;
      }
      steamTicket.Tick();
      // Still pending: return and let the next Update call poll again, with waitingForTicket
      // preventing a second request.
      if (steamTicket.Pending)
        return;
      waitingForTicket = false;
      // A missing ticket does not block connecting; the hello frame simply lacks the "steam"
      // field.
      if (steamTicket.Ticket == null)
        Log.LogWarning("TerraChat could not get a Steam ticket; the server will only accept an already verified player.");
      // Set before the server replies; welcome may replace it with the server's version.
      ConnectedName = name;
      var hello = new JObject
      {
        ["t"] = "hello",
        ["v"] = ProtocolVersion,
        ["name"] = name,
        ["token"] = Token.Value,
        ["mod"] = PluginVersion,
        ["client"] = "game",
        ["caps"] = new JArray("window")
      };
      if (steamTicket.Ticket != null)
        hello["steam"] = steamTicket.Ticket;
      Relay.Start(ServerUrl.Value, hello);
    }

    /// <summary>
    /// Strips disallowed characters and trims, so "Ragnar!!" becomes "Ragnar" and passes. A name
    /// left empty or too short becomes "Viking" plus the first four token digits, for example token
    /// "3fa9…" gives "Viking3fa9".
    /// </summary>
    private string ResolveName()
    {
      string name = string.Empty;
      if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
      {
        name = Regex.Replace(Game.instance.GetPlayerProfile().GetName() ?? string.Empty, "[^A-Za-z0-9 _-]", "").Trim();
      }

      if (!NamePattern.IsMatch(name))
        name = "Viking" + Token.Value.Substring(0, 4);
      return name;
    }

    private void HandleRelayMessage(JObject m)
    {
      // Dispatches on the frame type; unknown types are ignored.
      switch ((string)m["t"])
      {
        case "welcome":
          // Keeps the local name when the server sends none.
          ConnectedName = (string)m["name"] ?? ConnectedName;
          var welcomeChannels = m["channels"] as JArray;
          if (welcomeChannels != null)
          {
            // First pass sets id and name pairs; the second adds each channel's label and whether
            // it is bridged to Discord.
            State.SetChannels(welcomeChannels.Select(c => Tuple.Create((int)c["id"], (string)c["name"])));
            foreach (var c in welcomeChannels)
              State.SetChannelInfo((int)c["id"], (string)c["label"], (string)c["bridge"] == "discord");
          }
          State.SetDiscordLinked((string)m["discordLinked"]);
          // Runs after channels and link status are already in state.
          State.ApplyWelcomeDefault();
          UseDiscordName = (bool?)m["useDiscordName"] ?? false;
          // Drops any name request from an earlier connection so a later renamed frame cannot
          // apply it.
          pendingNameUse = null;
          MyRank = Ranks.ParseRank(m["rank"] as JObject);
          RankTiers = Ranks.ParseTiers(m["rankTiers"] as JArray);
          // Ranks count as supported if either an own rank or any tier came with welcome.
          RanksSupported = MyRank != null || RankTiers.Count > 0;
          State.AddSystem("TerraChat connected as " + ConnectedName + ".", "local");
          Log.LogInfo("TerraChat connected as " + ConnectedName + ".");
          string role = (string)m["role"];
          // Only admin and mod roles get the extra line, each with its own help text.
          if (role == "admin" || role == "mod")
            State.AddSystem("You are a TerraChat " + (role == "admin" ? "admin. " + CommandParser.AdminHelp : "moderator. " + CommandParser.ModeratorHelp), "local");
          string motd = (string)m["motd"];
          if (!string.IsNullOrEmpty(motd))
            State.AddSystem(motd, "local");
          break;
        case "msg":
          // Channel messages flagged as announcements are dropped here.
          if ((bool?)m["announce"] ?? false)
            break;
          State.AddChannelMessage((int)m["ch"], (string)m["from"], (string)m["text"], (string)m["src"] == "discord", Ranks.ReadRank(m["rank"]), (string)m["src"] == "app");
          break;
        case "pm":
          // Announced PMs go to AddPmAnnouncement and are not saved; ordinary PMs are added to
          // state and appended to history.
          if ((bool?)m["announce"] ?? false)
            State.AddPmAnnouncement((string)m["from"], (string)m["text"]);
          else
          {
            State.AddPrivateMessage((string)m["from"], (string)m["to"], (string)m["text"], ConnectedName, false, Ranks.ReadRank(m["rank"]), (string)m["src"] == "app");
            SavePm(m);
          }
          break;
        case "who":
          State.AddRich(Ranks.WhoLine(Ranks.ParsePeople(m)));
          break;
        case "rank":
          HandleRank(Ranks.ParseRank(m));
          break;
        case "renamed":
          string newName = (string)m["name"];
          // A renamed frame without a name changes nothing.
          if (string.IsNullOrEmpty(newName))
            break;
          ConnectedName = newName;
          // Applies the outstanding request only: "discord" turns on the Discord name, anything
          // else turns it off.
          if (pendingNameUse != null)
          {
            UseDiscordName = pendingNameUse == "discord";
            pendingNameUse = null;
          }
          State.AddSystem("Your TerraChat name is now " + newName + ".");
          break;
        case "link":
          // Builds "!link <code>" and copies it to the clipboard. The notice goes to the Discord
          // tab when one exists, otherwise to a null target.
          string command = "!link " + (string)m["code"];
          GUIUtility.systemCopyBuffer = command;
          State.SetPendingLinkCode(command);
          State.AddSystem("Link your Discord profile: " + command + " is copied. In Discord, open the channel linked to this tab, paste it (Ctrl+V) and send it within " + (int?)m["minutes"] + " minutes. You only do this once.", State.DiscordTab != null ? State.DiscordTab.Id : null);
          break;
        case "discord":
          State.AddPmNotice("Join our Discord: " + (string)m["invite"] + "  (click the link to copy it)");
          State.Show("pm");
          break;
        case "linked":
          // A name in m["discord"] means (re)linked; no name means unlinked.
          string discordLinked = (string)m["discord"];
          State.SetDiscordLinked(discordLinked);
          State.AddSystem(discordLinked != null ? "Linked to Discord as " + discordLinked + ". Your messages in Discord now show your Discord name and picture." : "Discord link removed.", State.DiscordTab != null ? State.DiscordTab.Id : null);
          break;
        case "system":
          // "announce" goes to the centre HUD, "warn" becomes a warning, and any other level is a
          // plain system line.
          string sysLevel = (string)m["level"];
          if (sysLevel == "announce")
            ShowAnnouncement((string)m["text"]);
          else if (sysLevel == "warn")
            State.AddWarning((string)m["text"]);
          else
            State.AddSystem((string)m["text"]);
          break;
        case "window":
          // Stored here; Update shows it once the window and player exist.
          pendingInfo = InfoText.FromFrame(m);
          break;
        case "error":
          State.AddSystem("TerraChat: " + (string)m["text"]);
          Log.LogWarning("TerraChat server error " + (string)m["code"] + ": " + (string)m["text"]);
          break;
      }
    }

    /// <summary>
    /// A rank is the player's own when it has no name or matches ConnectedName ignoring case. For
    /// the player's own rank, a change line replaces the card and is shown only if rank notices are
    /// on. Other players' ranks, or the player's own rank with no change line, print the full card.
    /// </summary>
    private void HandleRank(RankInfo info)
    {
      RanksSupported = true;
      bool own = string.IsNullOrEmpty(info.Name)
        || string.Equals(info.Name, ConnectedName, StringComparison.OrdinalIgnoreCase);
      if (own)
        MyRank = info;
      string change = own ? Ranks.RankChangeLine(info, RankTiers) : null;
      if (change != null)
      {
        if (ShowRankNotices.Value)
          State.AddRich(change);
        return;
      }
      foreach (string line in Ranks.RankCard(info, RankTiers))
        State.AddRich(line);
    }

    /// <summary>
    /// Keys history by the profile filename and reloads only when it changes. characterKey is
    /// updated before reading, so a failed read is logged once, not retried every frame.
    /// </summary>
    private void LoadCharacterHistory()
    {
      PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
      string key = profile != null ? profile.m_filename : null;
      if (string.IsNullOrEmpty(key) || key == characterKey)
        return;
      characterKey = key;
      try { State.LoadPmHistory(pmHistory.Load(key)); }
      catch (Exception ex) { Log.LogWarning("TerraChat could not read PM history: " + ex.Message); }
    }

    /// <summary>
    /// Saves nothing before a character is known. The timestamp comes from the frame, otherwise
    /// current Unix seconds. A PM counts as outgoing when the sender matches ConnectedName ignoring
    /// case.
    /// </summary>
    private void SavePm(JObject m)
    {
      if (string.IsNullOrEmpty(characterKey))
        return;
      try
      {
        string from = (string)m["from"];
        pmHistory.Append(characterKey, new PmEntry
        {
          Ts = (long?)m["ts"] ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
          From = from,
          To = (string)m["to"],
          Text = (string)m["text"],
          Outgoing = string.Equals(from, ConnectedName, StringComparison.OrdinalIgnoreCase)
        });
      }
      catch (Exception ex) { Log.LogWarning("TerraChat could not save PM history: " + ex.Message); }
    }

    /// <summary>
    /// Parses input against the active tab and last PM partner. The first switch handles commands
    /// that need no relay; everything else requires the relay status to be exactly "Online".
    /// </summary>
    internal void Submit(string input)
    {
      ChatCommand command = CommandParser.Parse(input, State.ActiveTab, State.LastPmPartner);
      switch (command.Kind)
      {
        case ChatCommandKind.None: return;
        case ChatCommandKind.Local: SendLocal(command.Text); return;
        case ChatCommandKind.Help:
          State.AddSystem(CommandParser.HelpText);
          return;
        case ChatCommandKind.Error:
          State.AddSystem(command.Text);
          return;
        case ChatCommandKind.MuteChannel:
        case ChatCommandKind.UnmuteChannel:
          SetChannelMuted(command.Channel, command.Kind == ChatCommandKind.MuteChannel);
          return;
      }
      if (Relay.Status != "Online")
      {
        // Picks the reason: offline mode chosen by the player, relay stopped, or still
        // reconnecting.
        State.AddSystem(!StayOnline.Value ? "You are offline. Click Offline in the title bar to go online." : Relay.Status == "Stopped" ? "TerraChat is stopped (see the message above)." : "TerraChat is offline; trying to reconnect.");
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
        case ChatCommandKind.Rank:
          if (!RanksSupported)
          {
            State.AddSystem("This TerraChat server has no ranks yet.");
            break;
          }
          JObject rank = new JObject { ["t"] = "rank" };
          // The name field is sent only when a target was given.
          if (!string.IsNullOrEmpty(command.Target))
            rank["name"] = command.Target;
          Relay.Send(rank);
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
        case ChatCommandKind.UseName:
          // The name mode requires a Discord link for "discord" and is skipped when it already
          // matches. Otherwise the request is recorded so the renamed reply can apply it.
          bool discord = command.Text == "discord";
          if (discord && State.DiscordLinked == null)
          {
            State.AddSystem("Link your Discord profile first with /tc link, then use /tc name discord.");
            break;
          }
          if (discord == UseDiscordName)
          {
            State.AddSystem("You already chat under your " + (discord ? "Discord" : "Valheim") + " name (" + ConnectedName + ").");
            break;
          }
          pendingNameUse = command.Text;
          Relay.Send(CommandParser.NameFrame(command.Text));
          break;
        case ChatCommandKind.Admin:
          JObject adminMessage = new JObject { ["t"] = "admin", ["cmd"] = command.AdminCommand, ["target"] = command.Target };
          // Minutes are sent only when positive.
          if (command.Minutes > 0)
            adminMessage["minutes"] = command.Minutes;
          Relay.Send(adminMessage);
          break;
      }
    }

    /// <summary>
    /// Persists the choice. Going online connects at once when a player exists, otherwise Update
    /// connects later. Going offline stops the relay, and Update will not reconnect while
    /// StayOnline is false.
    /// </summary>
    internal void SetOnline(bool online)
    {
      StayOnline.Value = online;
      if (online)
      {
        State.AddSystem("Going online...");
        if (Player.m_localPlayer != null && !Relay.Running)
          Connect();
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

    /// <summary>
    /// Unknown channels only produce a message. Known ones update state and write the mute list
    /// back to config so it survives restarts.
    /// </summary>
    internal void SetChannelMuted(int channel, bool muted)
    {
      if (State.ChannelTab(channel) == null)
      {
        State.AddSystem("No channel " + channel + ".");
        return;
      }
      State.SetMuted(channel, muted);
      MutedChannels.Value = State.MutedToConfig();
    }

    /// <summary>
    /// Puts the text into the game's own chat input and submits it, so local chat uses the game's
    /// normal path; it does nothing without a chat instance or input field.
    /// </summary>
    private static void SendLocal(string text)
    {
      global::Chat chat = global::Chat.instance;
      if (chat == null || chat.m_input == null)
        return;
      chat.m_input.text = text;
      chat.SendInput();
    }

    /// <summary>
    /// Makes 16 random bytes, each written as two lowercase hex digits, giving 32 characters that
    /// match Awake's token pattern.
    /// </summary>
    private static string NewToken()
    {
      byte[] bytes = new byte[16];
      using (RandomNumberGenerator random = RandomNumberGenerator.Create())
        random.GetBytes(bytes);
      StringBuilder builder = new StringBuilder(32);
      foreach (byte value in bytes)
        builder.Append(value.ToString("x2"));
      return builder.ToString();
    }
  }
}
