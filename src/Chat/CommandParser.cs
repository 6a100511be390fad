/*
 * Turns one line of chat input into a ChatCommand value. Parse routes slash commands by their
 * lowercased first word, and sends plain text to Local, the last PM partner or the active tab's
 * channel, depending on which tab is open. The /tc sub-commands go through TerraChatCommand, and
 * moderation forms go through Admin. ReadName and FirstWord do all the word splitting, so /pm,
 * /rank and moderation targets follow the same quoting rules. Nothing here keeps state: the caller
 * passes in the active tab and the last PM partner, and bad input comes back as an Error command
 * carrying the message to show.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TerraChat.Chat
{
    // What typing an input box means, parsed without touching Unity so it is unit-testable.
    public sealed class ChatCommand
    {
        /// <summary>
        /// Tells the caller which other fields were filled: Channel for channel and mute kinds,
        /// Target for PM, Rank and Admin, and Text for messages, errors and UseName.
        /// </summary>
        public ChatCommandKind Kind;
        public int Channel;
        public string Target;
        public string Text;
        // Moderation: backend command name, target player, and minutes for timed ones.
        public string AdminCommand;
        /// <summary>
        /// Zero when no minutes were typed, so "/tc ban Bob" and "/tc ban Bob 0" produce the same
        /// command.
        /// </summary>
        public double Minutes;

        public static ChatCommand Error(string text) { return new ChatCommand { Kind = ChatCommandKind.Error, Text = text }; }
    }

    public static class CommandParser
    {
        public const string HelpText =
            "TerraChat: Enter opens chat, Tab switches tabs. " +
            "/g1 /g2 /g3 text = global channel, /g4 text = Heim (linked to Discord), /pm Name text (\"quoted name\" if it has spaces), /r text = reply, " +
            "/who = online players, /rank [Name] = rank badge and title, /discord = our Discord invite, /tc mute 2 | /tc unmute 2 = mute a channel, " +
            "/tc link | /tc unlink = Discord profile, /tc name discord | /tc name valheim = chat under your Discord or Valheim name (needs /tc link), /tc help, !info = chat rules. " +
            "Other / commands go to Valheim chat.";

        // Ranked players are pointed to the server's !admin command.
        public const string ModeratorHelp = "Type !admin for your commands.";
        public const string AdminHelp = "Type !admin for your commands.";
        // Where server info commands typed outside a channel tab are sent.
        public const int ServerCommandChannel = 1;

        public const string NameUsage = "/tc name discord | /tc name valheim = chat under your Discord or Valheim name (needs /tc link)";

        /// <summary>
        /// Matches whole words only, ignoring case: "!INFO rules" counts, but "!informal" does not.
        /// </summary>
        public static bool IsServerCommand(string text)
        {
            return StartsWithWord(text, "!info") || StartsWithWord(text, "!admin");
        }

        private static bool StartsWithWord(string text, string word)
        {
            return text != null && text.StartsWith(word, StringComparison.OrdinalIgnoreCase)
                && (text.Length == word.Length || char.IsWhiteSpace(text[word.Length]));
        }

        // A frame asking the relay to chat under the Discord or the Valheim name.
        public static JObject NameFrame(string use)
        {
            return new JObject { ["t"] = "name", ["use"] = use };
        }

        public static ChatCommand Parse(string input, ChatTab activeTab, string lastPmPartner)
        {
            var trimmed = (input ?? string.Empty).Trim();
            if (trimmed.Length == 0)
                return new ChatCommand { Kind = ChatCommandKind.None };
            if (trimmed[0] == '/')
            {
                string rest;
                // Splits at the first space, so "/G2 hello there" gives "/g2" with rest "hello
                // there".
                string command = FirstWord(trimmed, out rest).ToLowerInvariant();
                switch (command)
                {
                    case "/g1": case "/g2": case "/g3": case "/g4":
                        // Takes the digit after "/g", so "/g4" becomes channel 4. An empty message
                        // yields None rather than an error.
                        return Channel(int.Parse(command.Substring(2), CultureInfo.InvariantCulture), rest);
                    case "/pm":
                        return PrivateMessage(rest);
                    case "/r":
                        if (string.IsNullOrEmpty(lastPmPartner))
                            return ChatCommand.Error("Nobody to reply to yet. Use /pm Name text.");
                        // Reuses the partner the caller passed in. An empty reply text is dropped
                        // as None.
                        return Pm(lastPmPartner, rest);
                    case "/who":
                        return new ChatCommand { Kind = ChatCommandKind.Who };
                    case "/rank":
                        // The name is optional. A bare /rank gives an empty Target, and any text
                        // after the name is discarded.
                        return new ChatCommand { Kind = ChatCommandKind.Rank, Target = ReadName(rest, out _) };
                    case "/discord":
                        return new ChatCommand { Kind = ChatCommandKind.DiscordInvite };
                    case "/tc":
                        return TerraChatCommand(rest);
                    default:
                        // Unknown, "//..." and everything Valheim understands.
                        return new ChatCommand { Kind = ChatCommandKind.Local, Text = trimmed };
                }
            }
            // !info and !admin typed outside a channel tab go to the server's command channel.
            if (IsServerCommand(trimmed))
            {
                // The PM tab also has channel 0, so !info typed there goes to ServerCommandChannel
                // instead of becoming a private message. In a global tab it falls through to that
                // tab's own channel.
                if (activeTab == null || activeTab.Channel == 0)
                    return Channel(ServerCommandChannel, trimmed);
            }
            if (activeTab == null || activeTab.Id == ChatState.LocalTab)
                return new ChatCommand { Kind = ChatCommandKind.Local, Text = trimmed };
            if (activeTab.Id == ChatState.PmTab)
            {
                // Plain text in the PM tab always goes to the last partner, so without one there
                // is nobody to address.
                if (string.IsNullOrEmpty(lastPmPartner))
                    return ChatCommand.Error("Start a conversation with /pm Name text.");
                return Pm(lastPmPartner, trimmed);
            }
            return Channel(activeTab.Channel, trimmed);
        }

        private static ChatCommand TerraChatCommand(string rest)
        {
            string argument;
            string sub = FirstWord(rest, out argument).ToLowerInvariant();
            switch (sub)
            {
                case "help":
                case "":
                    return new ChatCommand { Kind = ChatCommandKind.Help };
                case "mute":
                case "unmute":
                    // Only a single digit counts as a channel. "/tc mute 2" mutes channel 2 ('2' -
                    // '0' is 2), while "/tc mute 12" or "/tc mute Bob 10" falls through to the
                    // moderation command with "12" or "Bob" as the target.
                    if (argument.Length == 1 && char.IsDigit(argument[0]))
                        return new ChatCommand
                        {
                            Kind = sub == "mute" ? ChatCommandKind.MuteChannel : ChatCommandKind.UnmuteChannel,
                            Channel = argument[0] - '0'
                        };
                    return Admin(sub, argument);
                case "link":
                    return new ChatCommand { Kind = ChatCommandKind.LinkDiscord };
                case "unlink":
                    return new ChatCommand { Kind = ChatCommandKind.UnlinkDiscord };
                case "name":
                    // Case and surrounding spaces don't matter, but any extra word after discord
                    // or valheim makes it a usage error.
                    var use = argument.Trim().ToLowerInvariant();
                    if (use == "discord" || use == "valheim")
                        return new ChatCommand { Kind = ChatCommandKind.UseName, Text = use };
                    return ChatCommand.Error("Usage: " + NameUsage + ".");
                case "kick":
                case "mod":
                case "ban":
                case "unmod":
                case "unban":
                    return Admin(sub, argument);
                default:
                    return ChatCommand.Error("Unknown /tc command. Try /tc help.");
            }
        }

        private static ChatCommand Admin(string command, string args)
        {
            string rest;
            string target = ReadName(args, out rest);
            // Only mute and ban show the optional minutes in the usage hint.
            if (target.Length == 0)
                return ChatCommand.Error("Usage: /tc " + command + " Name" + (command == "mute" || command == "ban" ? " [minutes]" : ""));
            double minutes = 0;
            // Everything after the name must parse as one invariant-culture number. "Bob 1.5"
            // gives 1.5 minutes, while "Bob 1,5" or "Bob 10 spam" is rejected.
            if (rest.Length > 0 && !double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out minutes))
                return ChatCommand.Error("Minutes must be a number.");
            return new ChatCommand { Kind = ChatCommandKind.Admin, AdminCommand = command, Target = target, Minutes = minutes };
        }

        private static ChatCommand PrivateMessage(string rest)
        {
            string text;
            string target = ReadName(rest, out text);
            // Both a name and a message are required here, unlike /r, where an empty text is
            // silently dropped.
            if (target.Length == 0 || text.Length == 0)
                return ChatCommand.Error("Usage: /pm Name text");
            return Pm(target, text);
        }

        private static ChatCommand Pm(string target, string text)
        {
            // An empty text yields None, so nothing is sent and no error is shown.
            return text.Length == 0
                ? new ChatCommand { Kind = ChatCommandKind.None }
                : new ChatCommand { Kind = ChatCommandKind.PrivateMessage, Target = target, Text = text };
        }

        private static ChatCommand Channel(int channel, string text)
        {
            return text.Length == 0
                ? new ChatCommand { Kind = ChatCommandKind.None }
                : new ChatCommand { Kind = ChatCommandKind.Channel, Channel = channel, Text = text };
        }

        // First word, or everything between double quotes for names with spaces.
        public static string ReadName(string text, out string rest)
        {
            text = (text ?? string.Empty).TrimStart();
            // A quoted name needs a closing quote and at least one character inside. "\"Big Bob\"
            // hi" gives "Big Bob" with rest "hi", while an empty pair or a missing closing quote
            // falls back to FirstWord, quotes included.
            if (text.StartsWith("\"", StringComparison.Ordinal))
            {
                var end = text.IndexOf('"', 1);
                if (end > 1)
                {
                    rest = text.Substring(end + 1).Trim();
                    return text.Substring(1, end - 1).Trim();
                }
            }
            return FirstWord(text, out rest);
        }

        private static string FirstWord(string text, out string rest)
        {
            text = (text ?? string.Empty).TrimStart();
            // Only the space character separates words. A tab inside the text stays part of the
            // first word.
            var space = text.IndexOf(' ');
            if (space < 0)
            {
                rest = string.Empty;
                return text;
            }
            rest = text.Substring(space + 1).Trim();
            return text.Substring(0, space);
        }
    }
}
