/*
 * Runs end-to-end tests of the chat plugin against a scripted WebSocket relay on loopback. World
 * writes a config that points the plugin at its Peer, captures console output, and starts the
 * Host. A test then calls Connect for the hello/welcome exchange, drives input with Sent or
 * Receive, and polls with Until, which advances the host frame by frame. Dispose removes the
 * Harmony patches and restores the console, which are process-wide, so parallel tests are
 * disabled.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TerraChat.Game;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TerraChat.Tests
{
    // A relay the test scripts: a WebSocket peer on a free port of 127.0.0.1.
    public sealed class Peer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which the constructor reads back into Url.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Hands handshaken sockets from the accept thread to Accept.
        /// </summary>
        private readonly BlockingCollection<WebSocket> accepted = new BlockingCollection<WebSocket>();
        public WebSocket Socket;
        public readonly string Url;

        public Peer()
        {
            listener.Start();
            Url = "ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            // Background, so a blocked AcceptTcpClient never keeps the process alive.
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            // listener.Stop in Dispose makes AcceptTcpClient throw, ending the loop silently.
            try
            {
                while (true)
                {
                    NetworkStream stream = listener.AcceptTcpClient().GetStream();
                    string request = "";
                    // Reads byte by byte up to the blank line ending the headers, so no frame
                    // bytes are consumed.
                    while (!request.EndsWith("\r\n\r\n"))
                        request += (char)stream.ReadByte();
                    string key = request.Split("Sec-WebSocket-Key:")[1].Split("\r\n")[0].Trim();
                    // SHA-1 of the client key joined with the handshake's fixed GUID,
                    // base64-encoded.
                    string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
                    // The true argument makes this the server end of the connection.
                    accepted.Add(WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromMinutes(5)));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns false until a socket is queued, so callers poll it through Until.
        /// </summary>
        public bool Accept() { return accepted.TryTake(out Socket); }

        public JObject Next()
        {
            // A message may fill up to 131072 bytes; each fragment is appended at length until
            // EndOfMessage.
            byte[] buffer = new byte[1 << 17];
            int length = 0;
            // One 10-second timeout covers all fragments.
            using (CancellationTokenSource timeout = new CancellationTokenSource(10000))
                for (WebSocketReceiveResult r = null; r == null || !r.EndOfMessage; length += r.Count)
                    r = Socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), timeout.Token).Result;
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, length));
        }

        // Single quotes are allowed here; the frame goes out as plain JSON.
        public void Send(string json) { SendRaw(JObject.Parse(json).ToString(Formatting.None)); }
        public void SendRaw(string text) { Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
        /// <summary>
        /// Abort skips the close handshake, so the plugin sees a dropped connection.
        /// </summary>
        public void Drop() { Socket.Abort(); }

        public void Dispose()
        {
            listener.Stop();
            if (Socket != null)
                Socket.Abort();
        }
    }

    // The start's world with the plugin loaded, its output captured, and a scripted relay.
    public sealed class World : IDisposable
    {
        public const string Channels = "[{'id':1,'name':'Global #1'},{'id':2,'name':'Global #2'},{'id':3,'name':'Global #3'},{'id':4,'name':'Heim','label':'Heim*','bridge':'discord'}]";
        public readonly string Folder = Directory.CreateTempSubdirectory("terrachat").FullName;
        public readonly StringWriter Output = new StringWriter();
        public readonly Peer Peer = new Peer();
        public readonly Host Host;
        private readonly TextWriter console = System.Console.Out;

        public World(string config = "", string name = "Ragnar", string folder = null, string url = null)
        {
            // Reusing an earlier folder keeps its config, since the file is written only when
            // absent.
            Folder = folder ?? Folder;
            Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
            if (!File.Exists(Cfg))
                File.WriteAllText(Cfg, "[General]\nServerUrl = " + (url ?? Peer.Url) + "\n" + config);
            // Redirected before Host starts so its writes land in Output.
            System.Console.SetOut(Output);
            Host = new Host(Folder, name, Output);
        }

        public string Cfg { get { return Path.Combine(Folder, "BepInEx", "config", "dalsalix.terrachat.cfg"); } }
        public string Shown { get { return Host.Shown; } }
        public string Log { get { return Output.ToString(); } }

        // Accepts the plugin's connection, answers its hello with a welcome and returns the hello.
        public JObject Connect(string welcome = "{'rankTiers':[{'tier':1,'words':10,'title':'Karl'},{'tier':2,'words':50,'title':'Huskarl'}]}")
        {
            Until(Peer.Accept);
            JObject hello = Peer.Next();
            JObject frame = JObject.Parse(welcome);
            frame["t"] = "welcome";
            // A channels list in the welcome argument wins over Channels.
            frame["channels"] = frame["channels"] ?? JArray.Parse(Channels);
            Peer.Send(frame.ToString());
            // Waits for Heim, the fourth default channel, to confirm the welcome was applied.
            Until(() => Shown.Contains("Online") && Shown.Contains("Heim"));
            return hello;
        }

        // Types a line and returns the next frame the relay receives.
        public JObject Sent(string line)
        {
            Host.Handle(line);
            return Peer.Next();
        }

        public void Until(Func<bool> condition)
        {
            Wait(condition, () => Host.Frame(), () => "screen:\n" + Shown + "\nlog:\n" + Log);
        }

        public static void Wait(Func<bool> condition, Action step = null, Func<string> state = null)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                // Fails the test with the screen and log once ten seconds pass.
                Assert.True(DateTime.UtcNow < deadline, "timed out; " + (state == null ? "" : state()));
                if (step != null)
                    step();
                Thread.Sleep(2);
            }
        }

        // Sends a frame and waits until the screen shows the text.
        public void Receive(string json, string shows)
        {
            Peer.Send(json);
            Until(() => Shown.Contains(shows));
        }

        public void Dispose()
        {
            Host.Dispose();
            Peer.Dispose();
            // Removes every patch under the plugin's id so the next World starts unpatched.
            new Harmony(TerraChatPlugin.PluginGuid).UnpatchAll(TerraChatPlugin.PluginGuid);
            System.Console.SetOut(console);
        }
    }
}
