/*
 * Turns rank frames into RankInfo, RankTier and OnlinePerson objects and renders them as TMP
 * rich-text lines for the rank card, rank-change notices and the /who roster. Numbers are read
 * loosely through ReadRank and ReadLong, which accept integers, floats or numeric strings.
 * BadgeMarkup stores badges as sprite markup, and RenderBadges later rewrites or strips that
 * markup per BadgeMode, so its regexes must match exactly what BadgeMarkup emits. Titles come from
 * the server's tier list first and a built-in ladder second, and names pass through
 * ChatState.Clean before being embedded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TerraChat.Chat
{
    // Rank data: a Nordic ladder shown as a badge in the message prefix and
    // on the /who and /rank cards.
    public sealed class RankInfo
    {
        public int Tier;
        public string Badge, Title;
        public long Words, Next;
        /// <summary>
        /// After ParseRank, Penalty is never less than the number of entries in Penalties.
        /// </summary>
        public int Streak, Penalty;
        public string Reason;    // up / down / restored
        public string Name;      // set on a targeted rank reply
        /// <summary>
        /// Starts as an empty list so ParseRank can add entries without a null check.
        /// </summary>
        public List<RankPenalty> Penalties = new List<RankPenalty>();
    }

    /// <summary>A mute or ban incident still aging off.</summary>
    public sealed class RankPenalty
    {
        public long EndsAt;
        /// <summary>
        /// ParseRank sets this to -1 when "wordsLeft" is absent.
        /// </summary>
        public long WordsLeft;
    }

    /// <summary>One rung of the ladder.</summary>
    public sealed class RankTier
    {
        public int Tier;
        public long Words;
        public string Badge, Title;
    }

    /// <summary>A player on the /who or /rank roster.</summary>
    public sealed class OnlinePerson
    {
        public string Name;
        public int Rank;
        /// <summary>
        /// True only when "via" lists "app" and not "game". Rows built from the name-only fallback
        /// leave this false and Rank at 0.
        /// </summary>
        public bool AppOnly;
    }

    public static class Ranks
    {
        public const string GoldColor = "#ffd479";
        public const string CyanColor = "#7fe8ff";
        public const string AppTagMarkup = " <color=#a0a8b0><size=80%>(Jalvoria)</size></color>";
        public const string NoRank = "No Rank";
        const string GreyColor = "#c8c8c8";

        /// <summary>
        /// Sprites is 0, the default value; RenderBadges returns text untouched in that mode.
        /// </summary>
        public enum BadgeMode
        {
            Sprites = 0,
            Text = 1,
            Hidden = 2,
        }

        /// <summary>Plain badge text: tiers one to three as stars, higher
        /// tiers as "◆", "◆2", "◆3"...</summary>
        public static string BadgeText(int rank)
        {
            // Rank 2 gives "★★". Rank 4 gives "◆", and rank 6 gives "◆3", because the suffix is
            // rank minus three and is left off at 4.
            if (rank <= 0) return string.Empty;
            if (rank <= 3) return new string('★', rank);
            return rank == 4 ? "◆" : "◆" + (rank - 3).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>TMP sprite badge for chat lines and roster rows.</summary>
        public static string BadgeMarkup(int rank)
        {
            if (rank <= 0) return string.Empty;
            // Rank 2 gives two "<sprite=0>" tags and rank 6 gives "<sprite=1>" plus a cyan "3".
            // Both end with a space, which StoredBadgeWithSpace relies on in Hidden mode.
            if (rank <= 3) return string.Concat(Enumerable.Repeat("<sprite=0>", rank)) + " ";
            return "<sprite=1>" + (rank == 4 ? "" : "<color=" + CyanColor + ">" + (rank - 3).ToString(CultureInfo.InvariantCulture) + "</color>") + " ";
        }

        /// <summary>Restyles stored sprite badges for this client.</summary>
        public static string RenderBadges(string text, BadgeMode mode)
        {
            // Returns early for empty text, for Sprites mode, or when the text holds no sprite
            // tag.
            if (string.IsNullOrEmpty(text) || mode == BadgeMode.Sprites || text.IndexOf("<sprite=", StringComparison.Ordinal) < 0)
                return text;
            if (mode == BadgeMode.Hidden)
            {
                // The patterns run in a set order: badge with a trailing space, then badge with a
                // leading space, then a bare badge. This way "<sprite=0> Bob" becomes "Bob" with
                // no stray space; running the bare pattern first would leave the space behind.
                return StoredBadge.Replace(StoredBadgeLeadingSpace.Replace(
                    StoredBadgeWithSpace.Replace(text, string.Empty), string.Empty), string.Empty);
            }
            return StoredBadge.Replace(text, delegate(Match m)
            {
                if (m.Groups[1].Success)
                    return "<color=" + GoldColor + ">" + new string('*', m.Groups[1].Value.Length / "<sprite=0>".Length) + "</color>";
                // For the diamond sprite, noparse shows a literal "<>" in cyan, followed by the
                // tier digits when present: sprite 1 with a cyan 3 renders as "<>3".
                return "<color=" + CyanColor + "><noparse><></noparse>" + (m.Groups[2].Success ? m.Groups[2].Value : "") + "</color>";
            });
        }

        /// <summary>
        /// The patterns build in CyanColor, so they follow that constant. Any other change to the
        /// shape BadgeMarkup emits must be mirrored in all three patterns.
        /// </summary>
        static readonly Regex StoredBadge = new Regex(
            @"((?:<sprite=0>){1,3})|<sprite=1>(?:<color=" + CyanColor + @">(\d+)</color>)?");
        static readonly Regex StoredBadgeWithSpace = new Regex(
            @"(?:(?:<sprite=0>){1,3}|<sprite=1>(?:<color=" + CyanColor + @">\d+</color>)?) ");
        static readonly Regex StoredBadgeLeadingSpace = new Regex(
            @" (?:(?:<sprite=0>){1,3}|<sprite=1>(?:<color=" + CyanColor + @">\d+</color>)?)");

        public static int ReadRank(JToken token)
        {
            // Null gives 0. Numbers are cast and clamped at 0, strings are parsed with the
            // invariant culture, and anything unparsable also gives 0.
            if (token == null || token.Type == JTokenType.Null) return 0;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
                return Math.Max(0, (int)token);
            int n;
            return int.TryParse((string)token, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? Math.Max(0, n) : 0;
        }

        // Any number may come off the wire as a string, so fields that
        // belong with a rank read loosely too.
        static long ReadLong(JToken token, long fallback = 0)
        {
            // Unlike ReadRank, there is no clamping: negative values pass through. The fallback
            // lets a caller pick a sentinel, such as -1 for WordsLeft.
            if (token == null || token.Type == JTokenType.Null) return fallback;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return (long)token;
            long n;
            return long.TryParse((string)token, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : fallback;
        }

        public static RankInfo ParseRank(JObject o)
        {
            if (o == null) return null;
            RankInfo r = new RankInfo {
                Tier = ReadRank(o["tier"]), Badge = (string)o["badge"], Title = (string)o["title"],
                Words = ReadLong(o["words"]), Next = ReadLong(o["next"]), Streak = (int)ReadLong(o["streak"]),
                Reason = (string)o["reason"], Name = (string)o["name"]
            };
            // "penalty" may be a number, a boolean or an object. An object counts as one penalty,
            // and its incident is added after any entries from the "penalties" array.
            JToken pen = o["penalty"];
            JArray penalties = o["penalties"] as JArray;
            if (penalties != null)
                foreach (JObject p in penalties.OfType<JObject>())
                    r.Penalties.Add(new RankPenalty { EndsAt = ReadLong(p["endsAt"]), WordsLeft = ReadLong(p["wordsLeft"], -1) });
            if (pen != null && (pen.Type == JTokenType.Integer || pen.Type == JTokenType.Float)) r.Penalty = (int)pen;
            else if (pen != null && pen.Type == JTokenType.Boolean) r.Penalty = (bool)pen ? 1 : 0;
            else if (pen is JObject) { r.Penalty = 1; r.Penalties.Add(new RankPenalty { EndsAt = ReadLong(pen["endsAt"]), WordsLeft = ReadLong(pen["wordsLeft"], -1) }); }
            // A "penalty" of 0 alongside two listed incidents yields a Penalty of 2.
            if (r.Penalty < r.Penalties.Count) r.Penalty = r.Penalties.Count;
            // When the server sends no badge, the plain-text form is derived from the tier.
            if (string.IsNullOrEmpty(r.Badge)) r.Badge = BadgeText(r.Tier);
            return r;
        }

        public static List<RankTier> ParseTiers(JArray array)
        {
            List<RankTier> result = new List<RankTier>();
            if (array == null) return result;
            // Entries that are not objects are skipped; the order is kept as sent.
            foreach (JObject a in array.OfType<JObject>())
                result.Add(new RankTier {
                    Tier = ReadRank(a["tier"]), Words = ReadLong(a["words"]),
                    Badge = (string)a["badge"], Title = (string)a["title"]
                });
            return result;
        }

        public static List<OnlinePerson> ParsePeople(JObject message)
        {
            List<OnlinePerson> result = new List<OnlinePerson>();
            if (message == null) return result;
            JArray people = message["people"] as JArray;
            // If a "people" array is present, even an empty one, the "players" fallback is never
            // read.
            if (people != null)
            {
                foreach (JObject p in people.OfType<JObject>())
                {
                    string name = (string)p["name"];
                    if (string.IsNullOrEmpty(name)) continue;
                    JArray via = p["via"] as JArray;
                    string[] sources = via == null ? new string[0] : via.Select(v => (string)v).ToArray();
                    result.Add(new OnlinePerson { Name = name, Rank = ReadRank(p["rank"]), AppOnly = sources.Contains("app") && !sources.Contains("game") });
                }
                return result;
            }
            // Each entry here may be a bare string or an object carrying "name".
            JArray names = message["players"] as JArray;   // name-only fallback
            if (names != null)
                foreach (JToken n in names)
                {
                    string name = n.Type == JTokenType.String ? (string)n : (string)n["name"];
                    if (!string.IsNullOrEmpty(name)) result.Add(new OnlinePerson { Name = name });
                }
            return result;
        }

        static RankTier FindTier(List<RankTier> tiers, int tier)
        {
            // If several tiers share a number, the first one wins.
            return tiers == null ? null : tiers.FirstOrDefault(t => t.Tier == tier);
        }

        // The server's tier titles win, the local names are the fallback
        public static string TitleFor(int tier, List<RankTier> tiers)
        {
            // With no server title, tier 4 gives "Einherjar", tier 5 gives "Einherjar II" and tier
            // 7 gives "Einherjar IV". Tiers below 1 give an empty string.
            RankTier wire = FindTier(tiers, tier);
            if (wire != null && !string.IsNullOrEmpty(wire.Title)) return wire.Title;
            if (tier == 1) return "Karl";
            if (tier == 2) return "Huskarl";
            if (tier == 3) return "Jarl";
            if (tier < 4) return string.Empty;
            return "Einherjar" + (tier > 4 ? " " + Roman(tier - 3) : "");
        }

        static string Roman(int n)
        {
            // These are standard subtractive numerals: 4 gives "IV" and 9 gives "IX", while 0 or
            // less gives an empty string.
            int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] symbols = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
                while (n >= values[i]) { sb.Append(symbols[i]); n -= values[i]; }
            return sb.ToString();
        }

        /// <summary>/rank card lines.</summary>
        public static string[] RankCard(RankInfo info, List<RankTier> tiers)
        {
            List<string> lines = new List<string>();
            // info must not be null. An empty Name marks our own rank: the line gets no name
            // prefix, and the penalty line says "your".
            bool own = string.IsNullOrEmpty(info.Name);
            string prefix = own ? "" : ChatState.Clean(info.Name) + ": ";
            string title = !string.IsNullOrEmpty(info.Title) ? info.Title : TitleFor(info.Tier, tiers);
            // Tier 0 or below shows a grey "No Rank" instead of a badge and title.
            string tag = info.Tier > 0 ? BadgeMarkup(info.Tier) + "<color=" + GoldColor + ">" + ChatState.Clean(title) + "</color>" : "<color=" + GreyColor + ">" + NoRank + "</color>";
            lines.Add(prefix + tag);
            if (info.Penalty > 0)
                lines.Add(PenaltyLine(own));
            return lines.ToArray();
        }

        /// <summary>The line shown when our rank goes up, down or is restored.</summary>
        public static string RankChangeLine(RankInfo info, List<RankTier> tiers)
        {
            // TrimEnd drops BadgeMarkup's trailing space so the closing "!" or "." sits right
            // after the badge.
            string title = ChatState.Clean(!string.IsNullOrEmpty(info.Title) ? info.Title : TitleFor(info.Tier, tiers));
            if (info.Reason == "up") return "<color=" + GoldColor + ">You reached " + title + " " + BadgeMarkup(info.Tier).TrimEnd() + "!</color>";
            if (info.Reason == "down") return "<color=" + GreyColor + ">A mute or ban has cost your rank one step for a while: " + (info.Tier > 0 ? title + " " + BadgeMarkup(info.Tier).TrimEnd() : NoRank) + ".</color>";
            if (info.Reason == "restored") return "<color=" + GoldColor + ">Your rank is restored: " + (info.Tier > 0 ? title + " " + BadgeMarkup(info.Tier).TrimEnd() : NoRank) + ".</color>";
            // Any other Reason, including null, gives null and no line.
            return null;
        }

        public static string PenaltyLine(bool own)
        {
            // Shared by RankCard; own selects "your", otherwise "this".
            return "<color=" + GreyColor + ">A mute or ban has cost " + (own ? "your" : "this") + " rank one step for a while.</color>";
        }

        /// <summary>The /who roster line, comma separated with app only tags.</summary>
        public static string WhoLine(List<OnlinePerson> people)
        {
            // people must not be null. The count is the list length, entries are joined by grey
            // commas, and each entry is badge, cleaned grey name and, for app-only people, the app
            // tag.
            return "<color=" + GreyColor + ">Online (" + people.Count + "):</color> " + string.Join("<color=" + GreyColor + ">,</color> ",
                people.Select(p => BadgeMarkup(p.Rank) + "<color=" + GreyColor + ">" + ChatState.Clean(p.Name) + "</color>" + (p.AppOnly ? AppTagMarkup : "")).ToArray());
        }
    }
}
