// Stand-in for the TerraChat chat relay: a small working replacement that speaks the plugin's
// WebSocket protocol (JSON frames named by "t"). Its standard input stands in for Discord and for
// the operators: link CODE DiscordName, discord Name text, announce text, send Player JSON.
// dotnet run --project stubs/Relay -- --urls http://127.0.0.1:5080 [--admin Name,Name] [--motd text] [--invite url]
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var relay = new Relay(
    (app.Configuration["admin"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
    app.Configuration["motd"] ?? "", app.Configuration["invite"] ?? "https://discord.gg/terrachat");
app.UseWebSockets();
app.Run(async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await relay.Serve(socket);
});
_ = Task.Run(async () =>
{
    string? line;
    while ((line = await Console.In.ReadLineAsync()) != null)
        await relay.Operator(line);
});
Console.WriteLine("TerraChat relay stand-in; console: link CODE DiscordName | discord Name text | announce text | send Player JSON");
app.Run();

sealed class Account
{
    public required string Token, HelloName;
    public string? Discord;
    public bool UseDiscord, Mod;
    public long Words;
    public DateTime? MutedUntil;
    public string Name => UseDiscord && Discord != null ? Discord : HelloName;
}

sealed class Session(WebSocket socket, Account account, string client)
{
    public readonly WebSocket Socket = socket;
    public readonly Account Account = account;
    public readonly string Client = client;
    public readonly SemaphoreSlim Sending = new(1);
}

sealed class Relay(string[] admins, string motd, string invite)
{
    static readonly Regex NamePattern = new("^[A-Za-z0-9 _-]{3,24}$");
    static readonly (int Tier, long Words, string Title)[] Tiers = { (1, 10, "Karl"), (2, 50, "Huskarl"), (3, 150, "Jarl"), (4, 500, "Einherjar") };
    readonly SemaphoreSlim gate = new(1);
    readonly Dictionary<string, Account> accounts = new();
    readonly Dictionary<string, DateTime> banned = new();
    readonly Dictionary<string, Account> pendingLinks = new();
    readonly List<Session> online = new();

    public async Task Serve(WebSocket socket)
    {
        Session? session = null;
        try
        {
            string? text;
            while ((text = await Receive(socket)) != null)
            {
                JsonObject frame;
                try { frame = JsonNode.Parse(text)!.AsObject(); }
                catch (Exception) { continue; }
                if (session != null && (string?)frame["t"] != "ping")
                    Console.WriteLine($"[relay] < {session.Account.Name}: {text}");
                await gate.WaitAsync();
                try
                {
                    if (session == null)
                        session = await Hello(socket, frame);
                    else
                        await Handle(session, frame);
                }
                finally { gate.Release(); }
            }
        }
        catch (WebSocketException) { }
        finally
        {
            if (session != null)
            {
                await gate.WaitAsync();
                online.Remove(session);
                gate.Release();
                Console.WriteLine($"[relay] {session.Account.Name} left");
            }
        }
    }

    static async Task<string?> Receive(WebSocket socket)
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
                break;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return Encoding.UTF8.GetString(message.ToArray());
        }
        return null;
    }

    async Task<Session?> Hello(WebSocket socket, JsonObject m)
    {
        string name = (string?)m["name"] ?? "", token = (string?)m["token"] ?? "";
        string? code = (string?)m["t"] != "hello" ? "bad_hello" : (int?)m["v"] != 1 ? "bad_version" : !NamePattern.IsMatch(name) ? "bad_name"
            : accounts.Values.Any(a => a.Token != token && a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ? "name_taken"
            : IsBanned(token) ? "banned" : null;
        Console.WriteLine($"[relay] hello from {name} ({m["client"]}, mod {m["mod"]}, steam ticket: {m["steam"] != null}){(code != null ? ": " + code : "")}");
        if (code != null)
        {
            await Send(socket, new JsonObject { ["t"] = "error", ["code"] = code, ["text"] = "Connection refused: " + code.Replace('_', ' ') + "." });
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, code, CancellationToken.None);
            return null;
        }
        if (!accounts.TryGetValue(token, out var account))
            accounts[token] = account = new Account { Token = token, HelloName = name };
        account.HelloName = name;
        var session = new Session(socket, account, (string?)m["client"] ?? "game");
        online.Add(session);
        var channels = new JsonArray();
        for (int i = 1; i <= 3; i++)
            channels.Add(new JsonObject { ["id"] = i, ["name"] = "Global #" + i });
        channels.Add(new JsonObject { ["id"] = 4, ["name"] = "Heim", ["bridge"] = "discord" });
        var tiers = new JsonArray(Tiers.Select(t => (JsonNode)new JsonObject { ["tier"] = t.Tier, ["words"] = t.Words, ["title"] = t.Title }).ToArray());
        await Send(session, new JsonObject
        {
            ["t"] = "welcome", ["name"] = account.Name, ["channels"] = channels, ["discordLinked"] = account.Discord,
            ["useDiscordName"] = account.UseDiscord, ["role"] = Role(account), ["motd"] = motd, ["rank"] = Rank(account), ["rankTiers"] = tiers
        });
        return session;
    }

    async Task Handle(Session s, JsonObject m)
    {
        Account me = s.Account;
        string text = (string?)m["text"] ?? "";
        switch ((string?)m["t"])
        {
            case "say":
                int ch = (int?)m["ch"] ?? 0;
                if (me.MutedUntil != null)
                    await Error(s, "muted", "You are muted" + (me.MutedUntil == DateTime.MaxValue ? "." : " until " + me.MutedUntil.Value.ToString("HH:mm") + " UTC."));
                else if (Regex.IsMatch(text, @"^!info\b", RegexOptions.IgnoreCase))
                    await Send(s, new JsonObject { ["t"] = "window", ["title"] = "Rules", ["lines"] = Lines(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "rules.txt"))) });
                else if (Regex.IsMatch(text, @"^!admin\b", RegexOptions.IgnoreCase))
                {
                    if (Role(me) == "player")
                        await Error(s, "not_allowed", "!admin is for admins and moderators.");
                    else
                        await Send(s, new JsonObject { ["t"] = "window", ["title"] = "Moderation", ["lines"] = Lines(
                            "Moderators", "- /tc mute Name [minutes], /tc unmute Name", "- /tc kick Name", "- /tc ban Name [minutes], /tc unban Name",
                            "Admins", "- /tc mod Name, /tc unmod Name") });
                }
                else if (ch < 1 || ch > 4)
                    await Error(s, "bad_channel", "No channel " + ch + ".");
                else
                {
                    int before = Tier(me);
                    me.Words += text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                    await Broadcast(new JsonObject { ["t"] = "msg", ["ch"] = ch, ["from"] = me.Name, ["text"] = text, ["rank"] = Tier(me), ["src"] = "game" });
                    if (ch == 4)
                        Console.WriteLine($"[discord] {me.Name}: {text}");
                    if (Tier(me) > before)
                        await ToAccount(me, Rank(me, "up"));
                }
                break;
            case "pm":
                var target = online.FirstOrDefault(o => o.Account.Name.Equals((string?)m["to"], StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    await Error(s, "not_online", m["to"] + " is not online.");
                    break;
                }
                var pm = new JsonObject { ["t"] = "pm", ["from"] = me.Name, ["to"] = target.Account.Name, ["text"] = text, ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["rank"] = Tier(me) };
                await ToAccount(target.Account, pm);
                if (target.Account != me)
                    await ToAccount(me, pm);
                break;
            case "who":
                await Send(s, new JsonObject
                {
                    ["t"] = "who",
                    ["people"] = new JsonArray(online.GroupBy(o => o.Account).Select(g => (JsonNode)new JsonObject
                    {
                        ["name"] = g.Key.Name, ["rank"] = Tier(g.Key), ["via"] = Lines(g.Select(o => o.Client).Distinct().ToArray())
                    }).ToArray())
                });
                break;
            case "rank":
                string? asked = (string?)m["name"];
                var account = asked == null ? me : Find(asked);
                if (account == null)
                    await Error(s, "unknown_player", "No player " + asked + ".");
                else
                {
                    var rank = Rank(account);
                    if (asked != null)
                        rank["name"] = account.Name;
                    rank["t"] = "rank";
                    await Send(s, rank);
                }
                break;
            case "discord":
                await Send(s, new JsonObject { ["t"] = "discord", ["invite"] = invite });
                break;
            case "link":
                string code = Random.Shared.Next(100000, 999999).ToString();
                pendingLinks[code] = me;
                Console.WriteLine($"[relay] {me.Name} asks to link Discord with code {code}");
                await Send(s, new JsonObject { ["t"] = "link", ["code"] = code, ["minutes"] = 10 });
                break;
            case "unlink":
                me.Discord = null;
                me.UseDiscord = false;
                await ToAccount(me, new JsonObject { ["t"] = "linked" });
                break;
            case "name":
                bool discord = (string?)m["use"] == "discord";
                if (discord && me.Discord == null)
                    await Error(s, "not_linked", "Link your Discord profile first.");
                else
                {
                    me.UseDiscord = discord;
                    await ToAccount(me, new JsonObject { ["t"] = "renamed", ["name"] = me.Name });
                }
                break;
            case "admin":
                await Admin(s, (string?)m["cmd"] ?? "", (string?)m["target"] ?? "", (double?)m["minutes"] ?? 0);
                break;
        }
    }

    async Task Admin(Session s, string cmd, string name, double minutes)
    {
        string role = Role(s.Account);
        var target = Find(name);
        if (role == "player" || (cmd is "mod" or "unmod" && role != "admin"))
        {
            await Error(s, "not_allowed", "You may not use /tc " + cmd + ".");
            return;
        }
        if (target == null)
        {
            await Error(s, "unknown_player", "No player " + name + ".");
            return;
        }
        string span = minutes > 0 ? " for " + minutes + " minutes" : "";
        string? warn = null;
        switch (cmd)
        {
            case "mute":
                target.MutedUntil = minutes > 0 ? DateTime.UtcNow.AddMinutes(minutes) : DateTime.MaxValue;
                warn = "You are muted" + span + ".";
                await ToAccount(target, Rank(target, "down"));
                if (minutes > 0)
                    _ = EndMuteLater(target, target.MutedUntil.Value);
                break;
            case "unmute":
                await EndMute(target);
                warn = "You can chat again.";
                break;
            case "kick":
            case "ban":
                if (cmd == "ban")
                    banned[target.Token] = minutes > 0 ? DateTime.UtcNow.AddMinutes(minutes) : DateTime.MaxValue;
                foreach (var o in online.Where(o => o.Account == target).ToList())
                {
                    await Send(o, cmd == "ban" ? new JsonObject { ["t"] = "error", ["code"] = "banned", ["text"] = "You are banned" + span + "." }
                        : new JsonObject { ["t"] = "system", ["level"] = "warn", ["text"] = "You were kicked." });
                    try { await o.Socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, cmd, CancellationToken.None); }
                    catch (Exception) { }
                }
                break;
            case "unban":
                banned.Remove(target.Token);
                break;
            case "mod":
            case "unmod":
                target.Mod = cmd == "mod";
                warn = cmd == "mod" ? "You are now a TerraChat moderator. Type !admin for your commands." : "You are no longer a TerraChat moderator.";
                break;
            default:
                await Error(s, "unknown_command", "Unknown command " + cmd + ".");
                return;
        }
        Console.WriteLine($"[relay] {s.Account.Name}: {cmd} {target.Name}{span}");
        await Send(s, new JsonObject { ["t"] = "system", ["text"] = $"Done: {cmd} {target.Name}{span}." });
        if (warn != null)
            await ToAccount(target, new JsonObject { ["t"] = "system", ["level"] = "warn", ["text"] = warn });
    }

    async Task EndMuteLater(Account target, DateTime until)
    {
        await Task.Delay(until - DateTime.UtcNow);
        await gate.WaitAsync();
        try
        {
            if (target.MutedUntil == until)
                await EndMute(target);
        }
        finally { gate.Release(); }
    }

    async Task EndMute(Account target)
    {
        if (target.MutedUntil == null)
            return;
        target.MutedUntil = null;
        await ToAccount(target, Rank(target, "restored"));
    }

    public async Task Operator(string line)
    {
        string[] w = line.Split(' ', 3);
        await gate.WaitAsync();
        try
        {
            switch (w[0])
            {
                case "link" when w.Length == 3 && pendingLinks.Remove(w[1], out var account):
                    account.Discord = w[2];
                    await ToAccount(account, new JsonObject { ["t"] = "linked", ["discord"] = w[2] });
                    break;
                case "discord" when w.Length == 3:
                    await Broadcast(new JsonObject { ["t"] = "msg", ["ch"] = 4, ["from"] = w[1], ["text"] = w[2], ["src"] = "discord" });
                    break;
                case "announce" when w.Length > 1:
                    await Broadcast(new JsonObject { ["t"] = "system", ["level"] = "announce", ["text"] = line.Substring(9) });
                    break;
                case "send" when w.Length == 3 && Find(w[1]) != null:
                    await ToAccount(Find(w[1])!, JsonNode.Parse(w[2])!.AsObject());
                    break;
                default:
                    Console.WriteLine("[relay] ? link CODE DiscordName | discord Name text | announce text | send Player JSON (a player who is known)");
                    break;
            }
        }
        catch (Exception e) { Console.WriteLine("[relay] " + e.Message); }
        finally { gate.Release(); }
    }

    string Role(Account a) => admins.Contains(a.HelloName, StringComparer.OrdinalIgnoreCase) ? "admin" : a.Mod ? "mod" : "player";

    bool IsBanned(string token) => banned.TryGetValue(token, out var until) && until > DateTime.UtcNow;

    Account? Find(string name) => accounts.Values.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // A mute costs one step while it lasts.
    static int Tier(Account a) => Math.Max(0, Tiers.Count(t => a.Words >= t.Words) - (a.MutedUntil != null ? 1 : 0));

    static JsonObject Rank(Account a, string? reason = null)
    {
        int tier = Tier(a);
        var rank = new JsonObject
        {
            ["tier"] = tier, ["title"] = tier > 0 ? Tiers[tier - 1].Title : "", ["words"] = a.Words,
            ["next"] = Tiers.Select(t => t.Words).FirstOrDefault(w => w > a.Words), ["penalty"] = a.MutedUntil != null ? 1 : 0
        };
        if (reason != null)
        {
            rank["t"] = "rank";
            rank["reason"] = reason;
        }
        return rank;
    }

    static JsonArray Lines(params string[] lines) => new(lines.Select(l => (JsonNode)JsonValue.Create(l)!).ToArray());

    Task Error(Session s, string code, string text) => Send(s, new JsonObject { ["t"] = "error", ["code"] = code, ["text"] = text });

    async Task Broadcast(JsonObject frame)
    {
        foreach (var o in online.ToList())
            await Send(o, frame);
    }

    async Task ToAccount(Account a, JsonObject frame)
    {
        foreach (var o in online.Where(o => o.Account == a).ToList())
            await Send(o, frame);
    }

    static async Task Send(Session s, JsonObject frame)
    {
        await s.Sending.WaitAsync();
        try { await Send(s.Socket, frame); }
        catch (Exception) { }
        finally { s.Sending.Release(); }
    }

    static Task Send(WebSocket socket, JsonObject frame) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
}
