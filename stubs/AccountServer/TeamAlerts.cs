// Teams of the account server stand-in (see AccountServerApp.cs): the teams its start names, the
// signed-in user an approved lead of each, their alert presets and the alerts sent, kept in
// memory. The account websocket hands each "alert.send" here: the alert goes as "alert.get" to
// every open socket of the account (the one member of every team, the sender included), or comes
// back as "alert.error" when it names a team, preset or field this account cannot send.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.AccountServer;

internal sealed class TeamAlerts
{
    private static readonly string[] Params = ["symbol", "exchange", "section", "timeframe"];
    private readonly ConcurrentDictionary<AccountSocket, byte> _sockets = new();
    private readonly List<JsonObject> _history = [];
    private readonly string _userId;

    internal TeamAlerts(AccountServerOptions options)
    {
        _userId = "standin-" + options.Login;
        // A team's uuid follows from its title, so a terminal's last used team stays valid across restarts.
        Teams = options.Teams.Select(title => new Team(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(title))).ToString(), title)).ToArray();
        Presets = Teams.SelectMany(team => options.TeamPresets.Select((preset, i) =>
        {
            var (content, required) = preset.LastIndexOf(':') is var colon and >= 0
                ? (preset[..colon], preset[(colon + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                : (preset, Params);
            return new Preset((i + 1).ToString(), content, required.Intersect(Params).ToArray(), "DEFAULT", team.team_uuid);
        })).ToArray();
    }

    internal Team[] Teams { get; }
    internal Preset[] Presets { get; }

    internal JsonObject[] History()
    {
        lock (_history)
            return [.. _history.Select(x => (JsonObject)x.DeepClone())];
    }

    internal AccountSocket Join(WebSocket socket)
    {
        var client = new AccountSocket(socket);
        _sockets[client] = 0;
        return client;
    }

    internal void Leave(AccountSocket client) => _sockets.TryRemove(client, out _);

    /// <summary>Sends a message to the account's open sockets but one.</summary>
    internal async Task BroadcastAsync(AccountSocket except, string type, JsonObject data)
    {
        foreach (var client in _sockets.Keys.Where(x => x != except))
            await client.SendAsync(type, data.DeepClone()).ConfigureAwait(false);
    }

    internal async Task SendAsync(AccountSocket sender, JsonObject alert)
    {
        var uuid = alert["uuid"]?.ToString() ?? string.Empty;
        var teamUuids = alert["team_uuids"] is JsonArray ids ? ids.Select(x => x?.ToString()).ToArray() : [];
        var type = alert["type"]?.ToString();
        var presetId = alert["preset_id"]?.ToString();
        var section = alert["section"]?.ToString();
        var error = teamUuids.Length == 0 || uuid.Length == 0 ? "No team to send to."
            : teamUuids.FirstOrDefault(id => Teams.All(t => t.team_uuid != id)) is { } unknown ? $"Team {unknown} is not one of this account's teams."
            : type is not ("REGULAR" or "BREAKING") ? $"Unknown alert type '{type}'."
            : presetId != null && teamUuids.FirstOrDefault(id => !Presets.Any(p => p.team_uuid == id && p.id == presetId)) is { } noPreset ? $"Team {noPreset} has no preset {presetId}."
            : type == "BREAKING" && alert["name"] is null ? "A breaking alert needs a symbol."
            : section is not (null or "spot" or "futures") ? $"Unknown section '{section}'." : null;
        if (error != null)
        {
            await sender.SendAsync("alert.error", new JsonObject { ["uuid"] = uuid, ["content"] = error, ["team_uuids"] = new JsonArray([.. teamUuids.Select(x => (JsonNode?)x)]) }).ConfigureAwait(false);
            return;
        }

        foreach (var teamUuid in teamUuids)
        {
            var content = presetId is null ? type! : Presets.First(p => p.team_uuid == teamUuid && p.id == presetId).content;
            var received = new JsonObject
            {
                ["date"] = DateTime.UtcNow.ToString("O"), ["uuid"] = uuid, ["team_uuid"] = teamUuid, ["user_id"] = _userId, ["content"] = content,
                ["type"] = type, ["volume_usd"] = alert["volume_usd"]?.GetValue<bool>() ?? false,
            };
            foreach (var field in (string[])["symbol", "name", "exchange", "section", "timeframe", "price", "volume"])
                received[field] = alert[field]?.DeepClone();
            lock (_history)
                _history.Add(received);
            foreach (var client in _sockets.Keys)
                await client.SendAsync("alert.get", (JsonObject)received.DeepClone()).ConfigureAwait(false);
        }
    }

    internal sealed record Team(string team_uuid, string title)
    {
        public bool active => true;
        public string description => "A team of the account server stand-in.";
        public string user_status => "approved";
        public string role => "lead";
        public bool admin_alerts => false;
    }

    internal sealed record Preset(string id, string content, string[] required_params, string preset_type, string team_uuid);
}

/// <summary>An open account websocket; its writes (pings, alerts) go one at a time.</summary>
internal sealed class AccountSocket(WebSocket socket)
{
    private readonly SemaphoreSlim _send = new(1, 1);

    internal async Task SendAsync(string type, JsonNode? data)
    {
        var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["type"] = type, ["data"] = data }.ToJsonString());
        await SendRawAsync(bytes).ConfigureAwait(false);
    }

    internal async Task SendRawAsync(byte[] message)
    {
        await _send.WaitAsync().ConfigureAwait(false);
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
        {
        }
        finally
        {
            _send.Release();
        }
    }
}
