/*
 * Runs RelayClient against a local Peer socket and runs the plugin inside a World harness. The
 * relay tests check that hello precedes frames queued before Start. They also cover how
 * unreadable, oversized and fatal incoming frames are handled. The World tests send typed text,
 * key presses and clicks through Host.Handle, then check what the chat Shown and Log hold. They
 * cover the hello's token, name and Steam ticket, offline replies, rank notices, focus handling
 * and the disabled plugin.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using Steamworks;
using TerraChat.Net;
using Xunit;

namespace TerraChat.Tests
{
    // The rules of the relay connection and of the plugin around it.
    public class PluginTests
    {
        /// <summary>
        /// 32 lowercase hex digits, the only form of token the plugin sends on as given.
        /// </summary>
        private const string Token = "0123456789abcdef0123456789abcdef";

        [Fact]
        public void RelayClientSendsHelloBeforeQueuedFrames()
        {
            using (Peer peer = new Peer())
            {
                RelayClient client = new RelayClient(null);
                // Queued before Start, so it must arrive after the hello frame.
                client.Send(new JObject { ["t"] = "say" });
                client.Start(peer.Url, new JObject { ["t"] = "hello" });
                World.Wait(peer.Accept);
                Assert.Equal("hello say", peer.Next()["t"] + " " + peer.Next()["t"]);
                World.Wait(() => client.Status == "Online");
                client.Stop();
                Assert.Equal("Offline", client.Status);
            }
        }

        [Fact]
        public void RelayClientDropsOversizedFramesAndReconnects()
        {
            using (Peer peer = new Peer())
            {
                List<string> log = new List<string>();
                RelayClient client = new RelayClient(log.Add);
                client.Start(peer.Url, new JObject { ["t"] = "hello" });
                World.Wait(peer.Accept);
                peer.Next();
                // Unreadable text must not break the connection, and the small frame must still
                // arrive. A frame with a 65536-character payload makes the client go Offline and
                // reconnect with a fresh hello.
                peer.SendRaw("not json");
                peer.Send("{'t':'small'}");
                peer.SendRaw("{\"t\":\"big\",\"p\":\"" + new string('x', 65536) + "\"}");
                World.Wait(() => client.Status == "Offline");
                World.Wait(peer.Accept);
                Assert.Equal("hello", (string)peer.Next()["t"]);
                JObject frame;
                // Only the small frame was queued for the receiver.
                Assert.True(client.TryReceive(out frame) && (string)frame["t"] == "small");
                Assert.False(client.TryReceive(out frame));
                client.Stop();
            }
        }

        [Fact]
        public void RelayClientStopsForGoodOnAFatalCode()
        {
            using (Peer peer = new Peer())
            {
                RelayClient client = new RelayClient(null);
                client.Start(peer.Url, new JObject { ["t"] = "hello" });
                World.Wait(peer.Accept);
                // After the steam_required error and a dropped socket the client goes to Stopped
                // instead of retrying. The error frame still reaches the receiver, and Running
                // stays true until Stop.
                peer.Send("{'t':'error','code':'steam_required'}");
                peer.Drop();
                World.Wait(() => client.Status == "Stopped");
                JObject frame;
                Assert.True(client.TryReceive(out frame) && (string)frame["code"] == "steam_required");
                Assert.True(client.Running);
                client.Stop();
            }
        }

        [Fact]
        public void TokenIsKeptOnlyWhenLowercaseHexAndShortNamesFallBack()
        {
            // The lowercase token is sent as is, and the too-short name Bo is replaced by
            // Viking0123.
            using (World w = new World("Token = " + Token + "\n", "Bo"))
            {
                JObject hello = w.Connect();
                Assert.Equal(Token + " Viking0123", hello["token"] + " " + hello["name"]);
            }
            // An uppercase token is not kept; a new lowercase 32-hex token is sent, and Rag!nar
            // loses its ! to become Ragnar.
            using (World w = new World("Token = " + Token.ToUpperInvariant() + "\n", "Rag!nar"))
            {
                JObject hello = w.Connect();
                Assert.Matches("^[0-9a-f]{32} Ragnar$", hello["token"] + " " + hello["name"]);
                Assert.NotEqual(Token, (string)hello["token"]);
            }
        }

        [Fact]
        public void WithoutSteamTheHelloHasNoTicket()
        {
            // Static state shared with other tests, so the finally block restores it. Without
            // Steam the hello has no steam field and a warning is logged.
            SteamAPI.Available = false;
            try
            {
                using (World w = new World())
                {
                    Assert.Null(w.Connect()["steam"]);
                    Assert.Contains("[Warning: TerraChat] TerraChat could not get a Steam ticket", w.Log);
                }
            }
            finally { SteamAPI.Available = true; }
        }

        [Fact]
        public void OfflineRepliesAndPlaceholderAddress()
        {
            using (World w = new World(url: "wss://chat.example.com/"))
            {
                // With no server to reach, /who gets the offline reply, no Steam ticket stays live
                // and no connection message is logged.
                w.Host.Handle("/who");
                w.Until(() => w.Shown.Contains("TerraChat is offline; trying to reconnect."));
                Assert.Empty(SteamUser.Live);
                Assert.DoesNotContain("connection", w.Log);
            }
            using (World w = new World())
            {
                w.Connect();
                // A bad_name error and a dropped socket show Stopped, and /who then points to that
                // message.
                w.Peer.Send("{'t':'error','code':'bad_name','text':'Bad name.'}");
                w.Peer.Drop();
                w.Until(() => w.Shown.Contains("Stopped"));
                w.Host.Handle("/who");
                w.Until(() => w.Shown.Contains("TerraChat is stopped (see the message above)."));
            }
        }

        [Fact]
        public void OwnRankChangesFollowShowRankNoticesOthersShowTheCard()
        {
            using (World w = new World("[Ranks]\nShowRankNotices = false\n"))
            {
                w.Connect();
                // An own rank change, matched against RAGNAR, is hidden by ShowRankNotices =
                // false, so the penalty text never shows. Another player's change and a nameless
                // rank frame still show as card lines.
                w.Peer.Send("{'t':'rank','name':'RAGNAR','tier':0,'reason':'down'}");
                w.Receive("{'t':'rank','name':'Bob','tier':1,'reason':'up'}", "Bob: * Karl");
                w.Receive("{'t':'rank','tier':2}", "| ** Huskarl");
                Assert.DoesNotContain("cost your rank", w.Shown);
            }
        }

        [Fact]
        public void InputClosesOnAClickOutsideAndTheInfoPanelOnEscape()
        {
            using (World w = new World())
            {
                w.Connect();
                // Return opens the input and a click on Heim keeps focus, but a click on nothing
                // closes it.
                w.Host.Handle("#key Return");
                w.Host.Handle("#click Heim");
                Assert.True(global::Chat.instance.HasFocus());
                w.Host.Handle("#click");
                Assert.False(global::Chat.instance.HasFocus());
                // A window frame opens the info panel with focus, and Escape closes it.
                w.Receive("{'t':'window','title':'Rules','lines':['Be kind']}", "Be kind");
                Assert.True(global::Chat.instance.HasFocus());
                w.Host.Handle("#key Escape");
                Assert.DoesNotContain("Be kind", w.Shown);
            }
        }

        [Fact]
        public void DisabledPluginLeavesTheGameChat()
        {
            using (World w = new World("Enabled = false\n"))
            {
                // When disabled, the line goes through the game's own chat with the player's name.
                w.Host.Handle("skål");
                Assert.Equal("| Ragnar: skål\n", w.Shown);
            }
        }
    }
}
