/*
 * Xunit facts that each build a fresh World inside a using block, so whatever a test sets up ends
 * with that test. Each test drives the plugin from outside: config text passed to the constructor,
 * chat lines and #click, #key, #hover and #drag commands given to Host.Handle, and frames the test
 * sends through Peer. The assertions read the shown text, the saved config, the log and the frames
 * the plugin sent. Results wrapped in Until are the ones the tests treat as arriving later; the
 * other checks are expected right after the call returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using Xunit;

namespace TerraChat.Tests
{
    // One test for each thing the plugin does, through the start's world, keys and clicks.
    public class JobTests
    {
        [Fact]
        public void LoadBindsConfigAndReadsMutes()
        {
            // The config holds a token that is not hex and has channel 2 muted. After one frame
            // the token must be rewritten as 32 lowercase hex characters, and the Global #2 tab
            // must stay hidden while Global #3 shows.
            using (World w = new World("Token = NOT-HEX\n[Channels]\nMuted = 2\n"))
            {
                w.Host.Frame();
                string cfg = File.ReadAllText(w.Cfg);
                // The expected text includes the description line and the default value, so
                // changing either for IdleOpacity fails this assertion.
                Assert.Contains("## Window opacity when idle (0.1-1).\nIdleOpacity = 0.55\n", cfg);
                Assert.Matches("Token = [0-9a-f]{32}\n", cfg);
                Assert.Contains("[Info: TerraChat] TerraChat 1.4.1 loaded.", w.Log);
                Assert.DoesNotContain("Global #2", w.Shown);
                Assert.Contains("Global #3", w.Shown);
            }
        }

        [Fact]
        public void ConnectSendsHelloReconnectsAndStopsOnFatal()
        {
            using (World w = new World())
            {
                // The hello is compared with its steam field removed, because the ticket is not
                // fixed. That field is checked on its own as 128 hex characters.
                JObject hello = w.Connect();
                // The token in the hello must match the one saved in the config file.
                string token = Regex.Match(File.ReadAllText(w.Cfg), "Token = (\\w+)").Groups[1].Value;
                Assert.Equal(new JObject { ["t"] = "hello", ["v"] = 1, ["name"] = "Ragnar", ["token"] = token, ["mod"] = "1.4.1", ["client"] = "game", ["caps"] = new JArray("window") },
                    new JObject(hello.Properties().Where(p => p.Name != "steam")), JToken.EqualityComparer);
                Assert.Matches("^[0-9a-f]{128}$", (string)hello["steam"]);
                // After a plain drop the plugin must connect and send hello again. A name_taken
                // error followed by a drop must instead end in Stopped.
                w.Peer.Drop();
                w.Until(w.Peer.Accept);
                Assert.Equal("hello", (string)w.Peer.Next()["t"]);
                w.Peer.Send("{'t':'error','code':'name_taken','text':'Name taken.'}");
                w.Peer.Drop();
                w.Until(() => w.Shown.Contains("Stopped"));
            }
        }

        [Fact]
        public void WelcomeShowsDiscordTabAndLocalLines()
        {
            using (World w = new World())
            {
                // The welcome gives a new name, a Discord link, the mod role, a motd and a rank.
                // The Heim* tab must show, and with the link present, /tc name discord must be
                // sent to the relay.
                w.Connect("{'name':'Ragnar2','discordLinked':'rag#1','role':'mod','motd':'Be nice','rank':{'tier':1}}");
                Assert.Contains("Heim*", w.Shown);
                // The connected line, motd and moderator note are expected only in the Local tab,
                // so they appear only after Local is clicked.
                Assert.DoesNotContain("connected as", w.Shown);
                Assert.Equal("discord", (string)w.Sent("/tc name discord")["use"]);
                Assert.Equal("rank", (string)w.Sent("/rank")["t"]);
                w.Host.Handle("#click Local");
                w.Until(() => w.Shown.Contains("Be nice"));
                Assert.Contains("TerraChat connected as Ragnar2.", w.Shown);
                Assert.Contains("You are a TerraChat moderator. Type !admin for your commands.", w.Shown);
            }
        }

        [Fact]
        public void ChannelChatSendsSayAndShowsMessages()
        {
            using (World w = new World())
            {
                w.Connect();
                // /g2 picks channel 2 directly. The compact JSON string also fixes the key order
                // as t, ch, text.
                JObject say = w.Sent("/g2 hello all");
                Assert.Equal("{\"t\":\"say\",\"ch\":2,\"text\":\"hello all\"}", say.ToString(Newtonsoft.Json.Formatting.None));
                // Once a tab is clicked, plain text is sent on that tab's channel, 3 here.
                w.Host.Handle("#click Global #3");
                Assert.Equal(3, (int)w.Sent("plain words")["ch"]);
                // Each source renders differently: rank 2 puts ** before the name, src discord
                // adds a [D] prefix, and src app adds a tag in parentheses after the name.
                w.Receive("{'t':'msg','ch':3,'from':'Bob','text':'hi','rank':2}", "** Bob: hi");
                w.Receive("{'t':'msg','ch':3,'from':'Eir','text':'from discord','src':'discord'}", "[D] Eir: from discord");
                w.Receive("{'t':'msg','ch':3,'from':'Ulf','text':'via app','src':'app'}", "Ulf (Privebexs): via app");
                // A msg flagged announce must never show. This is checked only after a later frame
                // has been handled, so the first frame has surely been processed.
                w.Peer.Send("{'t':'msg','ch':3,'from':'X','text':'loud','announce':true}");
                // A message for a channel other than the open tab is expected to show only as a
                // notice naming that tab.
                w.Receive("{'t':'msg','ch':1,'from':'Bob','text':'elsewhere'}", "ᛩ Global #1");
                Assert.DoesNotContain("loud", w.Shown);
            }
        }

        [Fact]
        public void PrivateMessages()
        {
            using (World w = new World())
            {
                w.Connect();
                Assert.Equal("Bob", (string)w.Sent("/pm Bob hello")["to"]);
                // A quoted name may hold spaces, and the rest of the line becomes the text.
                JObject pm = w.Sent("/pm \"Big Bob\" hi there");
                Assert.Equal("Big Bob|hi there", pm["to"] + "|" + pm["text"]);
                w.Receive("{'t':'pm','from':'Bob','to':'Ragnar','text':'yo','ts':1}", "ᛩ PM");
                w.Host.Handle("#click PM");
                w.Until(() => w.Shown.Contains("[From Bob] yo"));
                // /r answers the last sender. Skip(1) drops the t property, leaving to and text in
                // that order.
                Assert.Equal("Bob|back", string.Join("|", w.Sent("/r back").Properties().Skip(1).Select(p => (string)p.Value)));
                // A pm from the player's own name is expected to show as [To Bob].
                w.Receive("{'t':'pm','from':'Ragnar','to':'Bob','text':'back'}", "[To Bob] back");
                // In the PM tab, plain text is sent as a pm to Bob, the current partner.
                Assert.Equal("Bob", (string)w.Sent("plain in pm tab")["to"]);
                // An announce pm has no to field and shows as Name: text rather than in the [From]
                // form.
                w.Receive("{'t':'pm','from':'Staff','text':'Event tonight','announce':true}", "Staff: Event tonight");
                // /pm with a name but no text gives the usage line instead of sending anything.
                w.Host.Handle("/pm Bob");
                w.Until(() => w.Shown.Contains("Usage: /pm Name text"));
            }
        }

        [Fact]
        public void PmHistoryIsSavedAndLoadedPerCharacter()
        {
            // The folder is kept so that a second World can start on the same files.
            string folder;
            using (World w = new World())
            {
                w.Connect();
                // The announce pm is sent first and must not reach the history file. The normal pm
                // must be its only line, stored as JSON with out false.
                w.Peer.Send("{'t':'pm','from':'Staff','text':'not saved','announce':true}");
                w.Peer.Send("{'t':'pm','from':'Bob','to':'Ragnar','text':'saved line','ts':7}");
                folder = w.Folder;
                // The history file is named after the character name in lowercase.
                string file = Path.Combine(folder, "BepInEx", "config", "TerraChat", "pm-history", "ragnar.jsonl");
                w.Until(() => File.Exists(file));
                Assert.Equal("{\"ts\":7,\"from\":\"Bob\",\"to\":\"Ragnar\",\"text\":\"saved line\",\"out\":false}", Assert.Single(File.ReadAllLines(file)));
            }
            // A new World on the same folder, with no connection made, must show the saved pm once
            // the PM tab is opened.
            using (World w = new World(folder: folder))
            {
                w.Host.Frame();
                w.Host.Handle("#click PM");
                w.Until(() => w.Shown.Contains("[From Bob] saved line"));
            }
        }

        [Fact]
        public void WhoShowsRosterWithBadgesAndAppTags()
        {
            using (World w = new World())
            {
                w.Connect();
                Assert.Equal("who", (string)w.Sent("/who")["t"]);
                // The roster line gives a count, then each person. Rank 5 is shown as a badge
                // before Ragnar, and via app adds a tag in parentheses after Ulf.
                w.Receive("{'t':'who','people':[{'name':'Ragnar','rank':5,'via':['game']},{'name':'Ulf','via':['app']}]}", "Online (2): <>2 Ragnar, Ulf (Jalvoria)");
            }
        }

        [Fact]
        public void RankCardChangeLineAndNoRanks()
        {
            using (World w = new World())
            {
                // An empty welcome has no rank tiers, so /rank is expected to answer with the
                // no-ranks line.
                w.Connect("{}");
                w.Host.Handle("/rank");
                w.Until(() => w.Shown.Contains("This TerraChat server has no ranks yet."));
                // A rank frame with reason up becomes a reached line. Penalty 1 adds a second line
                // about the lost step.
                w.Receive("{'t':'rank','tier':2,'title':'Huskarl','reason':'up'}", "You reached Huskarl **!");
                Assert.Equal("Bob", (string)w.Sent("/rank Bob")["name"]);
                w.Receive("{'t':'rank','name':'Bob','tier':1,'penalty':1}", "Bob: * Karl\n| A mute or ban has cost this rank one step for a while.");
            }
        }

        [Fact]
        public void DiscordInviteLinkAndUnlink()
        {
            using (World w = new World())
            {
                w.Connect();
                // /discord asks the relay for the invite. Clicking the shown link copies it, and
                // the log records the copy as [clipboard].
                Assert.Equal("discord", (string)w.Sent("/discord")["t"]);
                w.Receive("{'t':'discord','invite':'https://discord.gg/abc'}", "[TerraChat] Join our Discord: https://discord.gg/abc");
                w.Host.Handle("#click https://discord.gg/abc");
                w.Until(() => w.Log.Contains("[clipboard] https://discord.gg/abc"));
                // A link frame copies !link plus the code to the clipboard. The Heim* tab then
                // shows both the copy hint and the linked Discord name.
                Assert.Equal("link", (string)w.Sent("/tc link")["t"]);
                w.Peer.Send("{'t':'link','code':'123456','minutes':10}");
                w.Until(() => w.Log.Contains("[clipboard] !link 123456"));
                w.Peer.Send("{'t':'linked','discord':'rag#1'}");
                w.Host.Handle("#click Heim*");
                w.Until(() => w.Shown.Contains("Linked to Discord as rag#1."));
                Assert.Contains("!link 123456 is copied", w.Shown);
                Assert.Equal("unlink", (string)w.Sent("/tc unlink")["t"]);
                // A linked frame without a discord field counts as an unlink.
                w.Receive("{'t':'linked'}", "Discord link removed.");
            }
        }

        [Fact]
        public void NameChoice()
        {
            using (World w = new World())
            {
                w.Connect();
                // Before any link, /tc name discord is refused without sending. After the link it
                // is sent, and once the name is the Discord one, a repeat is refused again.
                w.Host.Handle("/tc name discord");
                w.Until(() => w.Shown.Contains("Link your Discord profile first with /tc link, then use /tc name discord."));
                w.Receive("{'t':'linked','discord':'RagD'}", "Linked to Discord as RagD.");
                Assert.Equal("discord", (string)w.Sent("/tc name discord")["use"]);
                w.Receive("{'t':'renamed','name':'RagD'}", "Your TerraChat name is now RagD.");
                w.Host.Handle("/tc name discord");
                w.Until(() => w.Shown.Contains("You already chat under your Discord name (RagD)."));
            }
        }

        [Fact]
        public void ChannelMuteHidesTabAndIsSaved()
        {
            using (World w = new World())
            {
                // No connection is made here. Muting hides the tab and saves Muted = 2 at once.
                // Channel 7 is refused, and unmute empties the Muted value.
                w.Host.Handle("/tc mute 2");
                Assert.DoesNotContain("Global #2", w.Shown);
                Assert.Contains("Muted = 2\n", File.ReadAllText(w.Cfg));
                w.Host.Handle("/tc mute 7");
                w.Until(() => w.Shown.Contains("No channel 7."));
                w.Host.Handle("/tc unmute 2");
                Assert.Contains("Global #2", w.Shown);
                Assert.Contains("Muted = \n", File.ReadAllText(w.Cfg));
            }
        }

        [Fact]
        public void ModerationSendsAdminFrames()
        {
            using (World w = new World())
            {
                // Minutes keeps its fraction, 1.5. Kick without minutes leaves the key out, and a
                // quoted target keeps its space. A missing name or non-number minutes are refused
                // before sending.
                w.Connect("{'role':'admin'}");
                Assert.Equal("{\"t\":\"admin\",\"cmd\":\"mute\",\"target\":\"Bob\",\"minutes\":1.5}", w.Sent("/tc mute Bob 1.5").ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal("{\"t\":\"admin\",\"cmd\":\"kick\",\"target\":\"Big Bob\"}", w.Sent("/tc kick \"Big Bob\"").ToString(Newtonsoft.Json.Formatting.None));
                w.Host.Handle("/tc ban");
                w.Until(() => w.Shown.Contains("Usage: /tc ban Name [minutes]"));
                w.Host.Handle("/tc mute Bob soon");
                w.Until(() => w.Shown.Contains("Minutes must be a number."));
            }
        }

        [Fact]
        public void ServerInfoCommandsAndInfoPanel()
        {
            using (World w = new World())
            {
                w.Connect();
                // Before any tab is clicked, !info is sent as say on channel 4. After Local is
                // clicked, !admin is sent on channel 1.
                Assert.Equal(4, (int)w.Sent("!info")["ch"]);
                w.Host.Handle("#click Local");
                JObject say = w.Sent("!admin");
                Assert.Equal("1|!admin", say["ch"] + "|" + say["text"]);
                // A window frame shows its title and then each line, prefixed with |. Clicking one
                // of those lines must remove the panel's text.
                w.Receive("{'t':'window','title':'Rules','lines':['Be kind','1. No spam']}", "| Rules\n| Be kind\n| 1. No spam");
                w.Host.Handle("#click No spam");
                Assert.DoesNotContain("Be kind", w.Shown);
            }
        }

        [Fact]
        public void ServerNoticesAndErrors()
        {
            using (World w = new World())
            {
                w.Connect();
                // An announce must appear twice in the shown text but only once after switching to
                // PM. A warn only raises a notice for Local. An error shows as TerraChat: text and
                // logs a warning with its code.
                w.Receive("{'t':'system','text':'Plain note'}", "Plain note");
                w.Receive("{'t':'system','level':'announce','text':'Restart soon'}", "Restart soon");
                Assert.Equal(2, Regex.Matches(w.Shown, "Restart soon").Count);
                w.Receive("{'t':'system','level':'warn','text':'Careful'}", "ᛩ Local");
                w.Receive("{'t':'error','code':'x','text':'Oops'}", "TerraChat: Oops");
                Assert.Contains("[Warning: TerraChat] TerraChat server error x: Oops", w.Log);
                w.Host.Handle("#click Local");
                Assert.Contains("Restart soon\n| Careful", w.Shown);
                w.Host.Handle("#click PM");
                Assert.Single(Regex.Matches(w.Shown, "Restart soon"));
            }
        }

        [Fact]
        public void LocalChatGoesThroughTheGameAndHelp()
        {
            using (World w = new World())
            {
                // Without a connection, plain text and unknown slash commands go out as game chat
                // lines. /tc alone shows help, and an unknown subcommand shows a hint.
                w.Host.Handle("hello vikings");
                w.Host.Handle("/wave");
                w.Until(() => w.Shown.Contains("Ragnar: hello vikings\n| /wave"));
                w.Host.Handle("/tc");
                w.Until(() => w.Shown.Contains("TerraChat: Enter opens chat, Tab switches tabs."));
                w.Host.Handle("/tc dance");
                w.Until(() => w.Shown.Contains("Unknown /tc command. Try /tc help."));
            }
        }

        [Fact]
        public void TitleBarStateTogglesOnlineAndOfflineReplies()
        {
            using (World w = new World())
            {
                w.Connect();
                // Clicking Online turns it off and saves Online = false, and sending is then
                // refused with the offline line. Clicking Offline must reconnect, which
                // Peer.Accept waits for.
                w.Host.Handle("#click Online");
                Assert.Contains("Online = false", File.ReadAllText(w.Cfg));
                w.Host.Handle("/g1 hi");
                w.Until(() => w.Shown.Contains("You are offline. Click Offline in the title bar to go online.\n"));
                w.Host.Handle("#click Offline");
                w.Until(w.Peer.Accept);
                Assert.Contains("Going online...", w.Shown);
            }
        }

        [Fact]
        public void WindowPlacementDragLinksKeysAndBadges()
        {
            // Window keys from the config must appear in the window's description line. Hover
            // raises opacity to 1. A drag of 10, -20 moves X to 110 and Y to 30 and saves both,
            // and FontSize 20 must reach the Messages text.
            using (World w = new World("[Window]\nX = 100\nY = 50\nWidth = 400\nHeight = 200\nIdleOpacity = 0.3\nBackgroundOpacity = 0.5\nFontSize = 20\n[Ranks]\nShowBadges = false\n"))
            {
                w.Until(() => w.Shown.Contains("[TerraChat at 100,50 size 400x200 opacity 0.3 background 0.5]"));
                w.Host.Handle("#hover TerraChat");
                Assert.Contains("opacity 1 background", w.Shown);
                w.Host.Handle("#drag TerraChat 10 -20");
                Assert.Contains("[TerraChat at 110,30", w.Shown);
                Assert.Contains("X = 110\n\n## Window bottom edge.\nY = 30\n", File.ReadAllText(w.Cfg));
                Assert.Contains(w.Host.Canvas.GetComponentsInChildren<TMP_Text>(), t => t.fontSize == 20f && t.name == "Messages");
                w.Connect();
                // With ShowBadges false, a rank 2 message shows no badge before Big Bob.
                w.Receive("{'t':'msg','ch':4,'from':'Big Bob','text':'hey','rank':2}", "| Big Bob: hey");
                // Clicking a name fills the input with a quoted /pm to that name, and Escape
                // clears it.
                w.Host.Handle("#click Big Bob");
                Assert.Contains("/pm \"Big Bob\" ", w.Shown);
                w.Host.Handle("#key Escape");
                Assert.DoesNotContain("/pm", w.Shown);
                // After Local is clicked, Return then Tab must bring Global #1 into view, so that
                // its message shows.
                w.Receive("{'t':'msg','ch':1,'from':'Bob','text':'one'}", "ᛩ Global #1");
                w.Host.Handle("#click Local");
                w.Host.Handle("#key Return");
                w.Host.Handle("#key Tab");
                Assert.Contains("Bob: one", w.Shown);
            }
        }

        [Fact]
        public void GameChatHiddenBindsRunFocusAndCursor()
        {
            using (World w = new World())
            {
                // The game's own chat window is hidden and the cursor is locked. Return focuses
                // the chat and frees the cursor, and Escape takes the focus away. After /bind,
                // pressing F5 sends hail.
                w.Host.Frame();
                Assert.False(global::Chat.instance.m_chatWindow.gameObject.activeSelf);
                Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);
                w.Host.Press(KeyCode.Return);
                Assert.True(global::Chat.instance.HasFocus());
                Assert.Equal(CursorLockMode.None, ZCursor.LockState);
                w.Host.Press(KeyCode.Escape);
                Assert.False(global::Chat.instance.HasFocus());
                w.Host.Handle("/bind F5 hail");
                w.Host.Handle("#key F5");
                w.Until(() => w.Shown.EndsWith("| hail\n"));
            }
        }

        [Fact]
        public void ShutdownStopsRelayAndCancelsTicket()
        {
            using (World w = new World())
            {
                // Connecting holds a live Steam ticket. Disposing the host must cancel the ticket
                // and end the connection.
                w.Connect();
                Assert.NotEmpty(SteamUser.Live);
                w.Host.Dispose();
                Assert.Empty(SteamUser.Live);
                // ContinueWith turns either a close or a fault into completion, so the test only
                // requires that the peer's receive ends within five seconds.
                Assert.True(w.Peer.Socket.ReceiveAsync(new byte[64], CancellationToken.None).ContinueWith(_ => 0).Wait(5000));
            }
        }
    }
}
