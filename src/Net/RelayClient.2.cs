using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TerraChat.Net
{
    public sealed class RelayClient
    {
        private readonly Action<string> log;
        private readonly ConcurrentQueue<JObject> incoming = new ConcurrentQueue<JObject>();
        private readonly ConcurrentQueue<string> outgoing = new ConcurrentQueue<string>();
        private readonly SemaphoreSlim outgoingSignal = new SemaphoreSlim(0);
        private static readonly string[] FatalErrors = { "bad_version", "bad_name", "name_taken", "banned", "steam_required" };
        private CancellationTokenSource stop;
        private volatile bool fatal;
        private volatile string status = "Offline";

        public RelayClient(Action<string> log)
        {
            this.log = log ?? delegate { };
        }

        public string Status { get { return status; } }
        public bool Running { get { return stop != null && !stop.IsCancellationRequested; } }

        public void Start(string url, JObject hello)
        {
            Stop();
            fatal = false;
            stop = new CancellationTokenSource();
            CancellationToken token = stop.Token;
            Task.Run(() => RunAsync(url, hello.ToString(Newtonsoft.Json.Formatting.None), token));
        }

        public void Stop()
        {
            if (stop == null) return;
            stop.Cancel();
            stop = null;
            status = "Offline";
        }

        public void Send(JObject message)
        {
            outgoing.Enqueue(message.ToString(Newtonsoft.Json.Formatting.None));
            outgoingSignal.Release();
        }

        public bool TryReceive(out JObject message) { return incoming.TryDequeue(out message); }

        private async Task RunAsync(string url, string hello, CancellationToken token)
        {
            int delaySeconds = 2;
            while (!token.IsCancellationRequested && !fatal)
            {
                status = "Connecting";
                try
                {
                    using (ClientWebSocket socket = new ClientWebSocket())
                    {
                        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                        await socket.ConnectAsync(new Uri(url), token).ConfigureAwait(false);
                        await SendRawAsync(socket, hello, token).ConfigureAwait(false);
                        status = "Online";
                        delaySeconds = 2;
                        using (CancellationTokenSource connection = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            Task sender = SendLoopAsync(socket, connection.Token);
                            Task pinger = PingLoopAsync(connection.Token);
                            await ReceiveLoopAsync(socket, connection.Token).ConfigureAwait(false);
                            connection.Cancel();
                            try { await Task.WhenAll(sender, pinger).ConfigureAwait(false); } catch { }
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exc)
                {
                    log("TerraChat connection: " + exc.GetType().Name + ": " + exc.Message);
                }
                status = fatal ? "Stopped" : "Offline";
                if (token.IsCancellationRequested || fatal) break;
                try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                delaySeconds = Math.Min(60, delaySeconds * 2);
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            const int maxMessageBytes = 65536;
            byte[] bytes = new byte[4096];
            ArraySegment<byte> buffer = new ArraySegment<byte>(bytes);
            using (MemoryStream message = new MemoryStream())
            {
                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer.Array, 0, result.Count);
                    if (message.Length > maxMessageBytes) return;
                    if (!result.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    JObject value;
                    try { value = JObject.Parse(text); } catch { continue; }
                    if ((string)value["t"] == "error" && Array.IndexOf(FatalErrors, (string)value["code"]) >= 0)
                        fatal = true;
                    incoming.Enqueue(value);
                }
            }
        }

        private async Task SendLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await outgoingSignal.WaitAsync(token).ConfigureAwait(false);
                string text;
                while (socket.State == WebSocketState.Open && outgoing.TryDequeue(out text))
                    await SendRawAsync(socket, text, token).ConfigureAwait(false);
            }
        }

        private async Task PingLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
                Send(new JObject { { "t", "ping" } });
            }
        }

        private static Task SendRawAsync(ClientWebSocket socket, string text, CancellationToken token)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
        }
    }
}
