/*
 * Runs the chat model with no game or network. CommandParser turns typed text, the active tab and
 * the reply partner into a ChatCommand. ChatState holds tabs, mutes, unread marks and capped line
 * lists. Ranks reads loose JSON into ranks, titles and badge markup, InfoText turns a window frame
 * into rich text, and PmHistory keeps each partner's messages as one JSON object per line. Each
 * test builds its own ChatState or temporary folder, so no state is shared between tests.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TerraChat.Chat;
using Xunit;

namespace TerraChat.Tests
{
    // The rules the plugin rests on: parsing, the chat model, ranks, info boxes and PM history.
    public class ModelTests
    {
        /// <summary>
        /// Each row is input, active tab id, reply partner and the expected command as flat text.
        /// Blank input and bare commands give None. A quoted name may hold spaces. /r needs a known
        /// partner, and the pm tab needs one for plain text. In /tc mute, 2 or 3 mutes a channel
        /// but 12 becomes an admin mute with 0 minutes. Minutes parse 1.5 but reject 1,5. !info and
        /// !admin go to channel 1 from pm or to the tab's own channel, while !infos and //x stay
        /// local.
        /// </summary>
        [Theory]
        [InlineData("  ", "local", null, "None")]
        [InlineData("/G3 hi", "local", null, "Channel 3 hi")]
        [InlineData("/g1", "local", null, "None")]
        [InlineData("/pm \"Big Bob\" hi there", "local", null, "PrivateMessage Big Bob hi there")]
        [InlineData("/pm \"\" hi", "local", null, "PrivateMessage \"\" hi")]
        [InlineData("/pm Bob", "local", null, "Error Usage: /pm Name text")]
        [InlineData("/r", "local", "Bob", "None")]
        [InlineData("/r hi", "local", null, "Error Nobody to reply to yet. Use /pm Name text.")]
        [InlineData("hi", "pm", null, "Error Start a conversation with /pm Name text.")]
        [InlineData("hi", "pm", "Bob", "PrivateMessage Bob hi")]
        [InlineData("/rank \"Big Bob\" extra", "local", null, "Rank Big Bob")]
        [InlineData("/tc", "local", null, "Help")]
        [InlineData("/tc HELP", "local", null, "Help")]
        [InlineData("/tc mute 2", "local", null, "MuteChannel 2")]
        [InlineData("/tc unmute 3", "local", null, "UnmuteChannel 3")]
        [InlineData("/tc mute 12", "local", null, "Admin mute 12 0")]
        [InlineData("/tc ban Bob 1.5", "local", null, "Admin ban Bob 1.5")]
        [InlineData("/tc mute Bob 1,5", "local", null, "Error Minutes must be a number.")]
        [InlineData("/tc kick", "local", null, "Error Usage: /tc kick Name")]
        [InlineData("/tc name Discord", "local", null, "UseName discord")]
        [InlineData("/tc name", "local", null, "Error Usage: /tc name discord | /tc name valheim = chat under your Discord or Valheim name (needs /tc link).")]
        [InlineData("/tc zzz", "local", null, "Error Unknown /tc command. Try /tc help.")]
        [InlineData("!info rules", "pm", null, "Channel 1 !info rules")]
        [InlineData("!admin", "g3", null, "Channel 3 !admin")]
        [InlineData("!infos", "local", null, "Local !infos")]
        [InlineData("//x", "g2", null, "Local //x")]
        [InlineData("hi", "g2", null, "Channel 2 hi")]
        public void Parse(string input, string tab, string partner, string expected)
        {
            ChatCommand c = CommandParser.Parse(input, new ChatState().Tab(tab), partner);
            // Flattens Kind, AdminCommand, the channel only when positive, Target, Text and, for
            // Admin only, Minutes in invariant culture, then drops nulls. For example, "Channel 3
            // hi" means channel 3 and text hi with no target.
            string[] parts = { c.Kind.ToString(), c.AdminCommand, c.Channel > 0 ? c.Channel.ToString() : null, c.Target, c.Text, c.Kind == ChatCommandKind.Admin ? c.Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) : null };
            Assert.Equal(expected, string.Join(" ", parts.Where(p => p != null)));
        }

        /// <summary>
        /// Joins visible tab ids in display order, so a whole layout is compared as one string.
        /// </summary>
        private static string Tabs(ChatState s) { return string.Join(",", s.VisibleTabs.Select(t => t.Id)); }

        [Fact]
        public void TabsKeepChannelsBeforePmAndMutesMoveTheActiveTab()
        {
            ChatState s = new ChatState();
            // Channels arrive out of order with gaps, yet tabs run local, g1 to g4 in number, then
            // pm; g2 and g3 appear without names.
            s.SetChannels(new[] { Tuple.Create(4, "Heim"), Tuple.Create(1, "One") });
            Assert.Equal("local,g1,g2,g3,g4,pm", Tabs(s));
            Assert.Equal("One", s.Tab("g1").Title);
            s.Select("g2");
            // Muting the selected g2 sends the selection to local; muting 9, which has no tab,
            // changes no visible tab.
            s.SetMuted(2, true);
            s.SetMuted(9, true);
            Assert.Equal("local", s.ActiveTabId);
            Assert.False(s.Show("g2"));
            // Messages for a muted channel are dropped, not stored.
            s.AddChannelMessage(2, "Bob", "lost");
            Assert.Empty(s.Tab("g2").Lines);
            Assert.Equal("local,g1,g3,g4,pm", Tabs(s));
            s.Select("g4");
            // The config list replaces the mute set, trimming spaces and skipping x, so 9 is gone
            // and the output is sorted. Because g4 is now muted, the active tab falls back to
            // local.
            s.SetMutedFromConfig("4, 2,x");
            Assert.Equal("2,4", s.MutedToConfig());
            Assert.Equal("local", s.ActiveTabId);
        }

        [Fact]
        public void UnreadMarksAndTheLineCap()
        {
            ChatState s = new ChatState();
            s.AddSystem("note", "g1");
            // Neither the system note nor this PM with its trailing true marks its tab unread.
            s.AddPrivateMessage("Bob", "Me", "old", "Me", true);
            Assert.False(s.Tab("g1").Unread || s.Tab("pm").Unread);
            // Writes MaxLines + 1 lines, so n0 and the earlier note fall off and n1 becomes the
            // oldest line.
            for (int i = 0; i <= ChatState.MaxLines; i++)
                s.AddChannelMessage(1, "Bob", "n" + i);
            Assert.True(s.Tab("g1").Unread);
            Assert.Equal(ChatState.MaxLines, s.Tab("g1").Lines.Count);
            Assert.Contains("n1<", s.Tab("g1").Lines[0]);
            s.Show("g1");
            Assert.False(s.Tab("g1").Unread);
            // With the third argument false the label is plain. With it true, the second argument
            // picks plain bold over the coloured form, and the fourth is put before the title.
            Assert.Equal("<b><color=#FFD479>x Heim</color></b>|<b>Heim</b>|Heim", ChatState.TabLabel("Heim", false, true, "x") + "|" + ChatState.TabLabel("Heim", true, true) + "|" + ChatState.TabLabel("Heim", false, false));
        }

        [Fact]
        public void WelcomeDefaultShowsDiscordTabOnlyOnce()
        {
            ChatState picked = new ChatState(), muted = new ChatState(), fresh = new ChatState();
            foreach (ChatState s in new[] { picked, muted, fresh })
            {
                s.SetChannels(new[] { Tuple.Create(4, "Heim") });
                // Gives all three states the same channel 4 info; only their earlier tab choices
                // differ.
                s.SetChannelInfo(4, "", true);
            }
            picked.Select("g1");
            muted.SetMuted(4, true);
            foreach (ChatState s in new[] { picked, muted, fresh })
                s.ApplyWelcomeDefault();
            // Only the untouched state jumps to g4. An earlier Select keeps g1, and a muted g4
            // leaves local.
            Assert.Equal("g1|local|g4", picked.ActiveTabId + "|" + muted.ActiveTabId + "|" + fresh.ActiveTabId);
            // Once the user has shown a tab, a later ApplyWelcomeDefault no longer moves to g4,
            // and g4 is left with a null label.
            fresh.Show("local");
            fresh.ApplyWelcomeDefault();
            Assert.Equal("local", fresh.ActiveTabId);
            Assert.Null(fresh.Tab("g4").Label);
        }

        [Fact]
        public void AnnouncementsSkipPmAndPmAnnouncementsMarkIt()
        {
            ChatState s = new ChatState();
            s.SetMuted(3, true);
            // Announcements reach channel tabs, even the muted g3, but never pm, and do not set g1
            // unread.
            s.AddAnnouncement("Restart");
            Assert.Empty(s.Tab("pm").Lines);
            Assert.Single(s.Tab("g3").Lines);
            Assert.False(s.Tab("g1").Unread);
            // A PM announcement with a null first argument still lands in pm as coloured bold text
            // and marks pm unread.
            s.AddPmAnnouncement(null, "Event");
            Assert.Equal("<color=#FFB040><b>Event</b></color>", s.Tab("pm").Lines.Single());
            Assert.True(s.Tab("pm").Unread);
        }

        [Fact]
        public void CleanAndLinkMarkup()
        {
            ChatState s = new ChatState();
            // Angle brackets become spaces, so markup in user text can't style the chat.
            Assert.Equal(" b x /b ", ChatState.Clean("<b>x</b>"));
            // The quote character is dropped from the name, so it can't end the link attribute
            // early.
            Assert.Equal("<link=\"pm:Bob\"><u>Bob</u></link>", ChatState.NameLink("Bo\"b"));
            Assert.Equal("see <link=\"url:www.x.com/a\"><color=#7fc8ff><u>www.x.com/a</u></color></link> or x.zz", ChatState.WebLinks("see www.x.com/a or x.zz"));
            // The sender "me" differs from the own name "Me" only in case. The line still renders
            // as sent, [To Bob], with the text cleaned, and Bob becomes the reply partner.
            s.AddPrivateMessage("me", "Bob", "<i>", "Me");
            Assert.Equal("Bob", s.LastPmPartner);
            Assert.Equal("<color=#e6a8ff>[To <link=\"pm:Bob\"><u>Bob</u></link>]</color>  i ", s.Tab("pm").Lines.Single());
            s.SetChannels(new[] { Tuple.Create(5, "Five") });
            // The true flag adds the [D] prefix and its colours, and rank 1 adds one sprite before
            // the name.
            s.AddChannelMessage(5, "Eir", "hi", true, 1);
            Assert.Equal("<sprite=0> <color=#8ea1e1>[D] Eir</color>: <color=#9fd3ff>hi</color>", s.Tab("g5").Lines.Single());
        }

        [Fact]
        public void BadgesAndTheirRendering()
        {
            // Tier 0 shows nothing, 3 shows three stars, 4 a diamond and 6 a diamond with 3.
            Assert.Equal("|★★★|◆|◆3", string.Join("|", new[] { 0, 3, 4, 6 }.Select(Ranks.BadgeText)));
            // Markup repeats sprite 0 for low tiers and uses sprite 1 from tier 4, with a coloured
            // number above it. Each badge ends in a space, and -1 gives an empty string.
            Assert.Equal("|<sprite=0><sprite=0> |<sprite=1> |<sprite=1><color=#7fe8ff>3</color> ", string.Join("|", new[] { -1, 2, 4, 6 }.Select(Ranks.BadgeMarkup)));
            string line = "Hi " + Ranks.BadgeMarkup(2) + "Bob and" + Ranks.BadgeMarkup(6).TrimEnd();
            // In Text mode sprite 0 becomes a coloured star and sprite 1 a literal "<>" inside
            // noparse. Hidden removes badges with their trailing space, and Sprites leaves the
            // line unchanged.
            Assert.Equal("Hi <color=#ffd479>**</color> Bob and<color=#7fe8ff><noparse><></noparse>3</color>", Ranks.RenderBadges(line, Ranks.BadgeMode.Text));
            Assert.Equal("Hi Bob and", Ranks.RenderBadges(line, Ranks.BadgeMode.Hidden));
            Assert.Equal(line, Ranks.RenderBadges(line, Ranks.BadgeMode.Sprites));
        }

        [Fact]
        public void RanksReadLooseNumbersAndPenalties()
        {
            // Numeric strings are read; negatives, junk and null all read as 0.
            Assert.Equal("3|0|0|0", string.Join("|", new JToken[] { "3", -2, "x", null }.Select(Ranks.ReadRank)));
            // Numbers may come as strings. A single penalty object counts as one penalty and is
            // also listed with its end time and words left.
            RankInfo r = Ranks.ParseRank(JObject.Parse("{'tier':'2','words':'40','penalty':{'endsAt':9,'wordsLeft':'5'}}"));
            Assert.Equal("2 40 ★★ 1 9 5", string.Join(" ", r.Tier, r.Words, r.Badge, r.Penalty, r.Penalties[0].EndsAt, r.Penalties[0].WordsLeft));
            // A penalties list wins over a zero count, and true counts as one. An entry without
            // wordsLeft reads -1.
            Assert.Equal(2, Ranks.ParseRank(JObject.Parse("{'penalty':0,'penalties':[{},{}]}")).Penalty);
            Assert.Equal(1, Ranks.ParseRank(JObject.Parse("{'penalty':true}")).Penalty);
            Assert.Equal(-1, Ranks.ParseRank(JObject.Parse("{'penalties':[{}]}")).Penalties[0].WordsLeft);
        }

        [Fact]
        public void PeopleFallBackToPlayers()
        {
            // A string rank is parsed and a missing rank is 0. AppOnly is set only when via lists
            // app alone, and the entry without a name is dropped.
            var people = Ranks.ParsePeople(JObject.Parse("{'people':[{'name':'A','rank':'2','via':['app','game']},{'name':'B','via':['app']},{'rank':1}],'players':['C']}"));
            Assert.Equal("A2False B0True", string.Join(" ", people.Select(p => p.Name + p.Rank + p.AppOnly)));
            // Once a people array exists, even empty, players is ignored. Without it, players may
            // be strings or objects with a name, and nameless ones are dropped.
            Assert.Empty(Ranks.ParsePeople(JObject.Parse("{'people':[],'players':['C']}")));
            Assert.Equal("C D", string.Join(" ", Ranks.ParsePeople(JObject.Parse("{'players':['C',{'name':'D'},{}]}")).Select(p => p.Name)));
        }

        [Fact]
        public void TitlesCardsAndChangeLines()
        {
            var tiers = Ranks.ParseTiers(JArray.Parse("[{'tier':1,'title':'Thrall'},{'tier':2,'title':''}]"));
            // A tier with a title uses it, while an empty title or a tier missing from the table
            // takes a built-in name. Tier 6 gets a numeral suffix and 0 gives an empty title.
            Assert.Equal("Thrall|Huskarl|Jarl|Einherjar|Einherjar III|", string.Join("|", new[] { 1, 2, 3, 4, 6, 0 }.Select(t => Ranks.TitleFor(t, tiers))));
            // A penalty replaces the tier with No Rank plus the penalty line; a named rank shows
            // name, badge and title.
            Assert.Equal(new[] { "<color=#c8c8c8>No Rank</color>", Ranks.PenaltyLine(true) }, Ranks.RankCard(new RankInfo { Penalty = 1 }, tiers));
            Assert.Equal(new[] { "Bo: <sprite=0> <color=#ffd479>Thrall</color>" }, Ranks.RankCard(new RankInfo { Name = "Bo", Tier = 1 }, tiers));
            Assert.Contains("your rank", Ranks.PenaltyLine(true));
            Assert.Contains("this rank", Ranks.PenaltyLine(false));
            // Reasons up, down and restored each give their own line, and a rank change with no
            // reason gives null.
            Assert.Equal("<color=#ffd479>You reached Jarl <sprite=0><sprite=0><sprite=0>!</color>", Ranks.RankChangeLine(new RankInfo { Tier = 3, Reason = "up" }, tiers));
            Assert.EndsWith("for a while: No Rank.</color>", Ranks.RankChangeLine(new RankInfo { Reason = "down" }, tiers));
            Assert.Equal("<color=#ffd479>Your rank is restored: Thrall <sprite=0>.</color>", Ranks.RankChangeLine(new RankInfo { Tier = 1, Reason = "restored" }, tiers));
            Assert.Null(Ranks.RankChangeLine(new RankInfo { Tier = 1 }, tiers));
        }

        [Fact]
        public void InfoTextFramesAndHeadings()
        {
            // A null frame or one with no lines gives no panel, whatever its title.
            Assert.Null(InfoText.FromFrame(null));
            Assert.Null(InfoText.FromFrame(JObject.Parse("{'title':'T','lines':[]}")));
            InfoText info = InfoText.FromFrame(JObject.Parse("{'lines':['Rules','1. <b>kind</b>  ','-x','!y',null,'More']}"));
            Assert.Equal("TerraChat", info.Title);
            // Rules and More become headings, and the null entry becomes an empty line followed by
            // a half-size spacer. The numbered line is cleaned of tags and loses trailing spaces.
            Assert.Equal("<b><color=#FFD479>Rules</color></b>\n1.  b kind /b\n-x\n!y\n\n<size=50%> </size>\n<b><color=#FFD479>More</color></b>", info.ToRichText());
        }

        [Fact]
        public void PmHistoryFilesTornLinesAndTrim()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            PmHistory history = new PmHistory(folder);
            // Dots and spaces in a partner name become underscores, and hyphens stay; a null
            // partner uses unknown.jsonl.
            Assert.Equal(Path.Combine(folder, "A_B_c-d.jsonl") + "|" + Path.Combine(folder, "unknown.jsonl"), history.FileFor("A.B c-d") + "|" + history.FileFor(null));
            string file = history.FileFor("k");
            string pad = new string('x', 300);
            // Writes 1000 padded lines, about 320 bytes each, plus a torn last line that is not
            // valid JSON.
            File.WriteAllLines(file, Enumerable.Range(0, 1000).Select(i => "{\"from\":\"B\",\"text\":\"" + i + pad + "\"}").Concat(new[] { "{\"torn" }));
            // Load caps at MaxEntries and skips the unreadable line.
            Assert.Equal(PmHistory.MaxEntries, history.Load("k").Count);
            history.Append("k", new PmEntry { Ts = 5, From = "Me", To = "B", Text = "last", Outgoing = true });
            string[] lines = File.ReadAllLines(file);
            // Appending to this large file trims it to MaxEntries lines, keeping the newest, with
            // the new entry written last.
            Assert.Equal(PmHistory.MaxEntries, lines.Length);
            // Entries are written with the short key names ts, from, to, text and out.
            Assert.Equal("{\"ts\":5,\"from\":\"Me\",\"to\":\"B\",\"text\":\"last\",\"out\":true}", lines.Last());
            Assert.StartsWith("{\"from\":\"B\",\"text\":\"502x", lines[0]);
            Assert.True(history.Load("k").Last().Outgoing);
        }

        [Fact]
        public void PmHistoryKeepsSmallFilesWhole()
        {
            PmHistory history = new PmHistory(Directory.CreateTempSubdirectory().FullName);
            File.WriteAllLines(history.FileFor("k"), Enumerable.Range(0, 1200).Select(i => "{}"));
            history.Append("k", new PmEntry { Text = "x" });
            // The file holds 1200 tiny lines, more than the large file above kept, yet nothing is
            // trimmed. So an append leaves a file this small whole.
            Assert.Equal(1201, File.ReadAllLines(history.FileFor("k")).Length);
        }
    }
}
