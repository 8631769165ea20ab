// Stand-in for the terminal's account server (sign-in and the account services), which cannot be
// had here: a sign-in service, so a plain stand-in. It answers the calls the terminal makes
// (BraroroAuthorizer, BraroroLK and its services) from its own state: one account, given at start,
// whose sign-in issues the service key pair that every signed call must carry; messages, teams
// (TeamAlerts.cs), limits, risk settings, cloud config sections and leverages held in memory; an
// update offer (UpdateOffer.cs); and the account websocket (/ws/connect/) that pings its clients
// and carries team alerts. Replies have the shapes the terminal's reply models read.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.AccountServer;

public sealed partial class AccountServerOptions
{
    public required string Login { get; init; }
    public required string Password { get; init; }
    /// <summary>The address to listen on; port 0 takes a free port.</summary>
    public string Url { get; init; } = "http://127.0.0.1:5080";
    public TimeSpan PingPeriod { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>The market services' address (listing, history, open interest, density lifetime), or null for none.</summary>
    public string? Services { get; init; }
}

public static class AccountServerApp
{
    public static WebApplication Build(AccountServerOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(options.Url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        var state = new AccountState(options);

        app.MapPost("/v1/terminal/login", state.SignInAsync);
        app.MapGet("/v1/ws/key/", (HttpRequest r) => state.Signed(r, () => new { key = state.NewSocketKey() }));
        app.Map("/ws/connect/", state.SocketAsync);
        // The terminal takes each message it is sent as unread, so a message once read is no longer sent.
        app.MapGet("/v2/messages/", (HttpRequest r) => state.Signed(r, () => new { messages = state.Messages.Where(m => !m.Seen).OrderBy(m => m.Created).Select(m => m.ToReply()) }));
        app.MapPost("/v2/messages/read", (HttpRequest r) => state.Signed(r, () => state.ReadAllMessages()));
        app.MapGet("/v1/teams/", (HttpRequest r) => state.Signed(r, () => state.Teams.Teams));
        app.MapGet("/v1/teams/alert_presets/", (HttpRequest r) => state.Signed(r, () => state.Teams.Presets));
        app.MapGet("/v1/teams/alerts/history/", (HttpRequest r) => state.Signed(r, state.Teams.History));
        app.MapGet("/v1/users/limits/", (HttpRequest r) => state.Signed(r, () => state.Limits));
        app.MapGet("/v1/rms/settings/", (HttpRequest r) => state.Signed(r, () => new[] { new { block_until = (string?)null } }));
        app.MapGet("/v1/terminal/cloud_config/time/", (HttpRequest r) => state.Signed(r, () => new { time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }));
        app.MapGet("/v1/terminal/cloud_config/settings/", (HttpRequest r) => state.Signed(r, state.CloudSettings));
        app.MapPost("/v1/terminal/cloud_config/settings/", state.UpdateCloudSettingsAsync);
        app.MapGet("/v1/terminal/cloud_config/", (HttpRequest r) => state.Signed(r, () => state.CloudSectionPage(r.Query["section"], r.Query["page"])));
        app.MapPost("/v1/terminal/cloud_config/", (HttpRequest r) => state.UpdateCloudSectionAsync(r, replace: true));
        app.MapPut("/v1/terminal/cloud_config/", (HttpRequest r) => state.UpdateCloudSectionAsync(r, replace: false));
        app.MapGet("/v1/crypto_params/leverages/", (HttpRequest r) => state.Signed(r, () => new
        {
            leverages = state.Leverages.Where(x => x.Key.StartsWith(r.Query["exchange"] + "|", StringComparison.Ordinal)).Select(x => x.Value),
        }));
        app.MapPut("/v1/crypto_params/leverages/", state.SetLeverageAsync);
        // The exchange key arrives encrypted for the real server's private key, which this
        // stand-in does not hold: it cannot tell whose key it is, so it reports it as unknown.
        app.MapPost("/v2/terminal/validatekey", (HttpRequest r) => state.Signed(r, () => Results.NotFound()));
        // No wallet is referred by this stand-in.
        app.MapPost("/v1/terminal/validateasterref", (HttpRequest r) => state.Signed(r, () => Results.StatusCode(403)));
        UpdateOffer.Map(app, options);
        return app;
    }
}

internal sealed class AccountState(AccountServerOptions options)
{
    private readonly ConcurrentDictionary<string, byte> _socketKeys = new();
    private readonly Lock _sync = new();
    private readonly Dictionary<string, (long Version, List<JsonNode?> Data)> _cloudSections = new(StringComparer.OrdinalIgnoreCase);
    // Every sign-in's key pair stays valid, so terminals signed in to the account side by side keep working.
    private readonly ConcurrentDictionary<string, string> _keyPairs = new();

    internal List<Message> Messages { get; } = [new("Welcome: this account is served by the local stand-in.", DateTime.UtcNow)];
    internal object Limits { get; } = new { title = "Stand-in", level_signal_limit = 100, level_signal_created = 0, level_server_crossed_limit = 20, level_server_crossed_created = 0 };
    private (bool Enabled, bool Levels) _cloudSwitches = (options.CloudSync, options.CloudSync);
    internal TeamAlerts Teams { get; } = new(options);
    internal ConcurrentDictionary<string, JsonNode> Leverages { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal async Task<IResult> SignInAsync(HttpRequest request)
    {
        var body = await JsonNode.ParseAsync(request.Body).ConfigureAwait(false);
        var login = body?["login"]?.GetValue<string>();
        var password = body?["password"]?.GetValue<string>();
        // Any other account is refused with 401 and no message: the terminal's own "wrong login or
        // password" then shows.
        if (!string.Equals(login, options.Login, StringComparison.OrdinalIgnoreCase) || password != options.Password)
            return Results.Json(new Dictionary<string, object> { ["IsValid"] = false, ["Message"] = Array.Empty<object>() }, statusCode: 401);

        var (apiKey, secretKey) = (Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
        _keyPairs[apiKey] = secretKey;

        // The listing, density-lifetime, open-interest and history services are named by the
        // address this stand-in was given (none: empty lists), with a key for them. An update is
        // offered only when the start names a version, and no GoldRush key is held: the GoldKey
        // carries an empty one.
        var services = options.Services is { } url ? new[] { url } : Array.Empty<string>();
        return Results.Json(new Dictionary<string, object?>
        {
            ["IsValid"] = true, ["Message"] = Array.Empty<object>(), ["UpdateInfo"] = UpdateOffer.Info(options, request),
            ["uid"] = "standin-" + options.Login, ["knowledgebase"] = new { root = Array.Empty<object>() },
            ["qServerAddress"] = services, ["VolumesTtlServerAddress"] = services,
            ["OpenInterestServerAddress"] = services, ["HistoryServerAddress"] = services,
            ["qTimestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
            ["qApiKey"] = services.Length > 0 ? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) : string.Empty,
            ["ApiKey"] = apiKey, ["SecretKey"] = secretKey, ["GoldKey"] = EncryptForProgram(string.Empty),
        });
    }

    /// <summary>
    /// A value as the terminal's CryptoProvider reads it: AES-GCM under the program's key for
    /// passwords (HKDF-SHA256 of the key the program ships, info "Pass"); nonce, tag and cipher
    /// text, in Base64.
    /// </summary>
    private static string EncryptForProgram(string value)
    {
        using var stream = typeof(AccountState).Assembly.GetManifestResourceStream("BraroroPublicKey.pem")!;
        using var shipped = new MemoryStream();
        stream.CopyTo(shipped);
        var plain = Encoding.UTF8.GetBytes(value);
        var result = new byte[12 + 16 + plain.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var aes = new AesGcm(HKDF.DeriveKey(HashAlgorithmName.SHA256, shipped.ToArray(), 32, info: "Pass"u8.ToArray()), 16);
        aes.Encrypt(result.AsSpan(0, 12), plain, result.AsSpan(28), result.AsSpan(12, 16));
        return Convert.ToBase64String(result);
    }

    /// <summary>
    /// Answers a signed call: the key must be one a sign-in issued, and a V2 signature
    /// (X-Timestamp present) or a V1 signature over a call without body must match.
    /// </summary>
    internal IResult Signed(HttpRequest request, Func<object> reply, string body = "")
    {
        if (!IsSigned(request, body))
            return Results.Json(new { detail = "Invalid signature or key." }, statusCode: 401);
        var result = reply();
        return result as IResult ?? Results.Json(result);
    }

    private bool IsSigned(HttpRequest request, string body)
    {
        if (!_keyPairs.TryGetValue(request.Headers["X-Vat-Api-Key"].ToString(), out var secretKey))
            return false;
        var signature = request.Headers["Signature"].ToString();
        var query = request.QueryString.HasValue ? request.QueryString.Value![1..] : string.Empty;
        if (request.Headers["X-Timestamp"] is { Count: 1 } timestamp)
        {
            var payload = Encoding.UTF8.GetBytes(string.Join('\n', request.Method, request.Path.Value, query, body, timestamp.ToString()));
            return signature == Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secretKey), payload));
        }

        // A V1 signature over a body signs the body's query-string form; that is taken as it comes.
        return body.Length > 0
               || signature == Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request.Path.Value + query + secretKey)));
    }

    internal string NewSocketKey()
    {
        var key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _socketKeys[key] = 0;
        return key;
    }

    internal async Task SocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest || !_socketKeys.TryRemove(context.Request.Query["key"].ToString(), out _))
        {
            context.Response.StatusCode = 403;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var client = Teams.Join(socket);
        using var pinger = new PeriodicTimer(options.PingPeriod);
        var ping = Encoding.UTF8.GetBytes("{\"type\":\"ping\"}");
        var pings = Task.Run(async () =>
        {
            while (await pinger.WaitForNextTickAsync().ConfigureAwait(false) && socket.State == WebSocketState.Open)
                await client.SendRawAsync(ping).ConfigureAwait(false);
        });
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            // Team alerts are handed to the teams and cloud config updates applied; other client
            // messages (pong) are read and dropped.
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, context.RequestAborted).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage || received.MessageType != WebSocketMessageType.Text)
                    continue;
                var node = JsonNode.Parse(message.ToArray());
                message.SetLength(0);
                if (node?["type"]?.ToString() == "alert.send" && node["data"] is JsonObject alert)
                    await Teams.SendAsync(client, alert).ConfigureAwait(false);
                else if (node?["type"]?.ToString() == "cloud_config.client_update" && node["data"] is JsonObject update)
                    await CloudUpdateAsync(client, update).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException)
        {
        }

        Teams.Leave(client);
        pinger.Dispose();
        await pings.ConfigureAwait(false);
    }

    /// <summary>
    /// A cloud config change sent on the socket: acknowledged to the sender, and sent on to the
    /// account's other sockets (its other devices) as a server update.
    /// </summary>
    private async Task CloudUpdateAsync(AccountSocket sender, JsonObject update)
    {
        var section = update["section"]?.ToString() ?? string.Empty;
        var action = update["action"]?.ToString();
        var (previous, version) = ApplyCloudChanges(section, [(action, update["body"])]);
        await sender.SendAsync("cloud_config.client_update_ok", new JsonObject { ["section"] = section, ["prev_version"] = previous, ["new_version"] = version }).ConfigureAwait(false);
        await Teams.BroadcastAsync(sender, "cloud_config.server_update", new JsonObject
        {
            ["section"] = section, ["prev_version"] = previous, ["new_version"] = version,
            ["data"] = new JsonArray(new JsonObject { ["action"] = action, ["settings_data"] = update["body"]?.DeepClone() }),
        }).ConfigureAwait(false);
    }

    internal object ReadAllMessages()
    {
        foreach (var message in Messages)
            message.Seen = true;
        return new { };
    }

    internal async Task<IResult> UpdateCloudSettingsAsync(HttpRequest request)
    {
        var body = await ReadBodyAsync(request).ConfigureAwait(false);
        return Signed(request, () =>
        {
            var node = JsonNode.Parse(body);
            lock (_sync)
                _cloudSwitches = (node?["enabled"]?.GetValue<bool>() ?? false, node?["levels"]?.GetValue<bool>() ?? false);
            return CloudSettings();
        }, body);
    }

    /// <summary>The switches the terminal last set, with the version of its levels section.</summary>
    internal object CloudSettings()
    {
        lock (_sync)
            return new
            {
                enabled = _cloudSwitches.Enabled,
                levels = new { enabled = _cloudSwitches.Levels, version = _cloudSections.GetValueOrDefault("LEVELS").Version },
            };
    }

    internal object CloudSectionPage(string? section, string? page)
    {
        const int pageSize = 500;
        lock (_sync)
        {
            var (version, data) = _cloudSections.GetValueOrDefault(section ?? string.Empty, (0L, []));
            var number = Math.Max(1, int.TryParse(page, out var p) ? p : 1);
            return new
            {
                page = number, page_size = pageSize, pages_total = Math.Max(1, (data.Count + pageSize - 1) / pageSize),
                section_version = version, data = data.Skip((number - 1) * pageSize).Take(pageSize).ToArray(),
            };
        }
    }

    /// <summary>
    /// A POST replaces each section in "configs" with the snapshot sent ("data"); a PUT applies the
    /// changes sent ("data": action and settings_data). Either gives the section a new version,
    /// acknowledged as the terminal reads it.
    /// </summary>
    internal async Task<IResult> UpdateCloudSectionAsync(HttpRequest request, bool replace)
    {
        var body = await ReadBodyAsync(request).ConfigureAwait(false);
        return Signed(request, () =>
        {
            var configs = JsonNode.Parse(body)?["configs"] as JsonArray ?? [];
            return configs.Select(config =>
            {
                var section = config?["section"]?.ToString() ?? string.Empty;
                var items = config?["data"] is JsonArray array ? array : [];
                var (previous, version) = replace
                    ? ReplaceCloudSection(section, items)
                    : ApplyCloudChanges(section, items.Select(x => (x?["action"]?.ToString(), x?["settings_data"])));
                return new { section, prev_version = previous, new_version = version };
            }).ToArray();
        }, body);
    }

    private (long Previous, long Version) ReplaceCloudSection(string section, JsonArray items)
    {
        lock (_sync)
        {
            var (version, _) = _cloudSections.GetValueOrDefault(section, (0L, []));
            _cloudSections[section] = (version + 1, [.. items.Select(x => x?.DeepClone())]);
            return (version, version + 1);
        }
    }

    /// <summary>Creates, updates or deletes a section's records by their "id", as a REST PUT or the socket's "cloud_config.client_update" sends them.</summary>
    internal (long Previous, long Version) ApplyCloudChanges(string section, IEnumerable<(string? Action, JsonNode? Data)> changes)
    {
        lock (_sync)
        {
            var (version, data) = _cloudSections.GetValueOrDefault(section, (0L, []));
            foreach (var (action, item) in changes)
            {
                var id = item?["id"]?.ToString();
                data.RemoveAll(x => x?["id"]?.ToString() == id);
                if (action != "DELETE")
                    data.Add(item?.DeepClone());
            }

            _cloudSections[section] = (version + 1, data);
            return (version, version + 1);
        }
    }

    internal async Task<IResult> SetLeverageAsync(HttpRequest request)
    {
        var body = await ReadBodyAsync(request).ConfigureAwait(false);
        return Signed(request, () =>
        {
            // The leverage the terminal sets for a symbol, within the one tier this stand-in has.
            if (JsonNode.Parse(body) is not JsonObject request || request["symbol"]?.ToString() is not { } symbol
                || !int.TryParse(request["leverage"]?.ToString(), out var leverage) || leverage is < 1 or > 125)
                return Results.BadRequest(new { detail = "A symbol and a leverage from 1 to 125 are needed." });
            Leverages[$"{request["exchange"]}|{symbol}"] = new JsonObject
            {
                ["symbol"] = symbol, ["leverage"] = leverage, ["min_leverage"] = 1, ["max_leverage"] = 125, ["marginType"] = "cross",
                ["brackets"] = new JsonArray(new JsonObject { ["leverage"] = 125, ["max_position"] = 1_000_000 }), ["locked"] = false,
            };
            return new { };
        }, body);
    }

    private static async Task<string> ReadBodyAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    internal sealed class Message(string content, DateTime created)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public DateTime Created { get; } = created;
        public bool Seen { get; set; }

        public object ToReply() => new { id = Id, record_created = Created.ToString("O"), content, level = "INFO" };
    }
}
