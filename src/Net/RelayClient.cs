/*
 * Keeps a relay connection alive in the background and passes JSON frames between it and the
 * caller. Start launches RunAsync, which connects and sends the hello frame first. It then runs a
 * receive loop alongside a send loop and a ping loop until the socket drops. Send and TryReceive
 * only touch the thread-safe queues, so they can be called while no socket is connected. Failures
 * are logged and retried with growing delays, and a fatal server error or Stop ends the whole run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TerraChat.Net
{
    // One persistent WebSocket: authenticate, chat both ways, reconnect with backoff, ping every 30 s.
    // Socket work runs on background threads; Unity code only touches the two queues.
    public sealed class RelayClient
    {
        /// <summary>
        /// Written by the background loop and read from other threads. It holds Offline,
        /// Connecting, Online or Stopped.
        /// </summary>
        private volatile string status = "Offline";
        public string Status { get { return status; } }
        public bool Running { get { return stop != null && !stop.IsCancellationRequested; } }

        private readonly Action<string> log;
        private CancellationTokenSource stop;
        /// <summary>
        /// Set by the receive loop on a fatal error code. RunAsync checks it to stop reconnecting,
        /// and Start clears it.
        /// </summary>
        private volatile bool fatal;
        private readonly ConcurrentQueue<JObject> incoming = new ConcurrentQueue<JObject>();
        private readonly ConcurrentQueue<string> outgoing = new ConcurrentQueue<string>();
        /// <summary>
        /// Counts queued frames so the send loop can sleep until Send adds one. A count left over
        /// from a lost connection wakes the next connection's send loop, which then sends the
        /// waiting frames.
        /// </summary>
        private readonly SemaphoreSlim outgoingSignal = new SemaphoreSlim(0);

        public RelayClient(Action<string> log)
        {
            this.log = log ?? (_ => { });
        }

        public void Start(string url, JObject hello)
        {
            Stop();
            fatal = false;
            stop = new CancellationTokenSource();
            var token = stop.Token;
            // The hello is serialised once here and resent on every reconnect.
            Task.Run(() => RunAsync(url, hello.ToString(Formatting.None), token));
        }

        public void Stop()
        {
            if (stop == null)
                return;
            // Cancelling ends the reconnect loop and any backoff delay it is waiting in.
            stop.Cancel();
            stop = null;
            status = "Offline";
        }

        public void Send(JObject message)
        {
            outgoing.Enqueue(message.ToString(Formatting.None));
            outgoingSignal.Release();
        }

        public bool TryReceive(out JObject message)
        {
            return incoming.TryDequeue(out message);
        }

        // These end the session for good; reconnecting cannot help.
        private static readonly string[] FatalErrors = { "bad_version", "bad_name", "name_taken", "banned", "steam_required" };

        private async Task RunAsync(string url, string hello, CancellationToken token)
        {
            // Backoff between attempts is 2, 4, 8, 16 and 32 seconds, then capped at 60. It resets
            // to 2 after a successful connect and hello.
            var delaySeconds = 2;
            while (!token.IsCancellationRequested && !fatal)
            {
                status = "Connecting";
                try
                {
                    using (var socket = new ClientWebSocket())
                    {
                        // Transport-level keep-alive, independent of our own pings.
                        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                        await socket.ConnectAsync(new Uri(url), token).ConfigureAwait(false);
                        await SendRawAsync(socket, hello, token).ConfigureAwait(false);
                        status = "Online";
                        delaySeconds = 2;

                        using (var connection = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            var sender = SendLoopAsync(socket, connection.Token);
                            var pinger = PingLoopAsync(connection.Token);
                            // Returns when the server closes, a message grows too large or the
                            // socket stops being open. The linked token then stops this
                            // connection's send and ping loops only.
                            await ReceiveLoopAsync(socket, connection.Token).ConfigureAwait(false);
                            connection.Cancel();
                            try { await Task.WhenAll(sender, pinger).ConfigureAwait(false); }
                            catch { } // OperationCanceledException is expected here
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only cancellation from Stop ends the loop. Any other failure is logged below
                    // and retried.
                    break;
                }
                catch (Exception e)
                {
                    log("TerraChat connection: " + e.GetType().Name + ": " + e.Message);
                }

                // Stopped, unlike Offline, tells the caller that no retry will follow.
                status = fatal ? "Stopped" : "Offline";
                if (token.IsCancellationRequested || fatal)
                    break;
                try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                delaySeconds = Math.Min(60, delaySeconds * 2);
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new ArraySegment<byte>(new byte[4096]);
            using (var message = new MemoryStream())
            {
                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    var result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    message.Write(buffer.Array, 0, result.Count);
                    // A message over 64 KiB drops the connection instead of growing the buffer,
                    // and RunAsync then reconnects.
                    if (message.Length > 65536)
                        return;
                    if (!result.EndOfMessage)
                        continue;
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    // Reset rather than recreated, so the same stream collects the next message's
                    // fragments.
                    message.SetLength(0);
                    JObject parsed;
                    try { parsed = JObject.Parse(text); }
                    catch { continue; }
                    // A fatal code is still queued so the caller can show it. Reading continues
                    // until the server closes, and RunAsync then stops instead of reconnecting.
                    if ((string)parsed["t"] == "error" &&
                        Array.IndexOf(FatalErrors, (string)parsed["code"]) >= 0)
                        fatal = true;
                    incoming.Enqueue(parsed);
                }
            }
        }

        private async Task SendLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await outgoingSignal.WaitAsync(token).ConfigureAwait(false);
                string text;
                // Stops draining once the socket is no longer open, leaving the rest queued for a
                // later connection.
                while (socket.State == WebSocketState.Open && outgoing.TryDequeue(out text))
                    await SendRawAsync(socket, text, token).ConfigureAwait(false);
            }
        }

        private async Task PingLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
                // Pings go through the same queue as chat, so they keep their order with other
                // outgoing frames.
                Send(new JObject { ["t"] = "ping" });
            }
        }

        private static Task SendRawAsync(ClientWebSocket socket, string text, CancellationToken token)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
        }
    }
}
