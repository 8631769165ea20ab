using System.Globalization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using TradeApp.Core;
using TradeApp.Core.Converters.JSON;
using TradeApp.Core.Extensions;
using TradeApp.Models.Authorization;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket;
using TradeApp.Models.TradingSystem.BraroroLK.Mappers;
using TradeApp.Models.TradingSystem.BraroroLK.Socket;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Stubs.AccountServer;
using TradeApp.TradingSystem.Braroro;

namespace TradeApp.Tests.Servers;

/// <summary>
/// The account's jobs against the account server stand-in started with teams, an update offer and
/// the cloud switches on, on a free port: the calls as the terminal signs them (BraroroSignatureService),
/// the replies read with its models.
/// </summary>
public sealed class AccountServerJobsTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private HttpClient _http = null!;
    private AuthorizeResponse _signIn = null!;
    private readonly BraroroSignatureService _signature = new();

    public async ValueTask InitializeAsync()
    {
        // Port 0 lets the server pick a free port; the team, preset, update version and cloud
        // switch give each test below its data.
        _server = AccountServerApp.Build(new AccountServerOptions
        {
            Login = "trader", Password = "pa55", Url = "http://127.0.0.1:0", Teams = ["Desk"], TeamPresets = ["Long entry:symbol,exchange,section"],
            UpdateVersion = "9.1.0", CloudSync = true,
        });
        await _server.StartAsync(TestContext.Current.CancellationToken);
        // Urls holds the bound address with the real port only once StartAsync has run.
        _http = new HttpClient { BaseAddress = new Uri(_server.Urls.First()) };
        using var reply = await _http.PostAsync("/v1/terminal/login",
            JsonContent.Create(new AuthorizeRequest("trader", "pa55", "TradeApp", "1.0", "Linux")), TestContext.Current.CancellationToken);
        // Read as BraroroAuthorizer reads the accepted reply.
        _signIn = (await reply.Content.ReadFromJsonAsync<AuthorizeResponse>(
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new SystemJsonAuthorizerConverter() } }, TestContext.Current.CancellationToken))!;
    }

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>A V1-signed call (no body), as BraroroMultiEndpointApiClient signs the teams and messages calls.</summary>
    private async Task<byte[]> SignedAsync(HttpMethod method, string path)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Vat-Api-Key", _signIn.ApiKey);
        request.Headers.Add("Signature", _signature.Sign(path + _signIn.SecretKey));
        using var reply = await _http.SendAsync(request, TestContext.Current.CancellationToken);
        reply.EnsureSuccessStatusCode();
        return await reply.Content.ReadAsByteArrayAsync(TestContext.Current.CancellationToken);
    }

    private async Task<ClientWebSocket> ConnectAsync()
    {
        // The socket key comes from a signed call and then goes in the connect query.
        var key = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroWebsocketKeyResponse>(await SignedAsync(HttpMethod.Get, "/v1/ws/key/")).Key;
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new UriBuilder(_http.BaseAddress!) { Scheme = "ws", Path = "/ws/connect/", Query = $"key={key}&lang=en&client=TERMINAL" }.Uri,
            TestContext.Current.CancellationToken);
        return socket;
    }

    private static async Task<BraroroTeamAlert> ReceiveAlertAsync(ClientWebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        var received = await socket.ReceiveAsync(buffer, TestContext.Current.CancellationToken);
        var message = buffer.AsSpan(0, received.Count).ToArray();
        // The type is checked with the untyped message first, then the same bytes are read again
        // with the alert data.
        Assert.Equal("alert.get", SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage>(message).Type);
        return SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<BraroroTeamAlert>>(message).Data!;
    }

    [Fact]
    public async Task TeamAlert_SentOnTheAccountSocket_ReachesEverySocketOfTheTeamTheSenderIncluded()
    {
        var teams = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroTeam[]>(await SignedAsync(HttpMethod.Get, "/v1/teams/"));
        // Exactly one of the started teams may send alerts.
        var team = Assert.Single(teams, x => x.CanSendAlert);
        var preset = Assert.Single(SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroTeamAlertPreset[]>(await SignedAsync(HttpMethod.Get, "/v1/teams/alert_presets/")));
        Assert.Equal(team.TeamUuid, preset.TeamUuid);
        // The preset asks for symbol, exchange and section, not a timeframe, so the request
        // carries no timeframe.
        Assert.False(preset.IsRequired(BraroroPresetRequiredParam.timeframe));
        using var sender = await ConnectAsync();
        using var member = await ConnectAsync();

        // What BraroroTeams.Send hands BraroroSocketProcessor.SendAlert for this preset.
        var uuid = Guid.NewGuid();
        var request = new BraroroSocketRequest("alert.send", new Dictionary<string, object?>
        {
            ["uuid"] = uuid, ["team_uuids"] = new List<string> { team.TeamUuid }, ["type"] = "REGULAR", ["preset_id"] = preset.Id,
            ["symbol"] = "BTCUSDT", ["name"] = "BTCUSDT", ["price"] = 97000.5m, ["volume"] = 2m, ["volume_usd"] = false,
            ["exchange"] = "braroro", ["section"] = "futures",
        });
        await sender.SendAsync(Encoding.UTF8.GetBytes(request.RequestStr), WebSocketMessageType.Text, true, TestContext.Current.CancellationToken);

        // The sender is in the team it addressed, so it gets the alert back too.
        foreach (var socket in new[] { sender, member })
        {
            var alert = await ReceiveAlertAsync(socket);
            Assert.Equal((uuid.ToString(), team.TeamUuid, preset.Content), (alert.Uuid, alert.TeamUuid, alert.Content));
            Assert.Equal(("braroro", "BTCUSDT", "futures", 97000.5m), (alert.Exchange, alert.SymbolName, alert.Section, alert.Price));
        }

        // The alert is also kept in the account's alert history.
        Assert.Equal(uuid.ToString(), Assert.Single(SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroTeamAlert[]>(await SignedAsync(HttpMethod.Get, "/v1/teams/alerts/history/"))).Uuid);
    }

    /// <summary>
    /// Records progress values synchronously, so every value is in the list when the download
    /// returns.
    /// </summary>
    private sealed class Reports : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task UpdateOffer_InTheSignIn_IsTakenByTheUpdateManagerAndDownloadsWithItsProgress()
    {
        var manager = new UpdateManager();
        manager.SetUpdateInformation(_signIn.UpdateInfo);
        Assert.True(manager.NewUpdate);
        Assert.Equal(("9.1.0", false), (manager.UpdateVersion, manager.UpdateRequired));

        // UpdateWindowViewModel.DownloadAndUpdateAsync's download into the manager's file.
        var progress = new Reports();
        // The file is closed by the using before its length is checked.
        await using (var file = new FileStream(manager.UpdateFile, FileMode.Create, FileAccess.Write, FileShare.None))
            await new HttpClient().DownloadDataAsync(manager.UpdateDownloadUrl, file, progress, TestContext.Current.CancellationToken);
        Assert.True(new FileInfo(manager.UpdateFile).Length > 0);
        // At least one value below 100 shows progress was reported during the download, and the
        // last one is 100.
        Assert.Contains(progress.Values, x => x < 100);
        Assert.Equal(100d, progress.Values[^1]);
        File.Delete(manager.UpdateFile);
    }

    [Fact]
    public async Task CloudSwitches_HeldOnByTheStart_TurnTheLevelsSyncOn()
    {
        // Unix seconds in invariant culture; the same string goes in the header and the signature.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(HttpMethod.Get, "/v1/terminal/cloud_config/settings/");
        request.Headers.Add("X-Vat-Api-Key", _signIn.ApiKey);
        request.Headers.Add("X-Timestamp", timestamp);
        // V2 signs the method, path, query (empty here), body parts (none) and timestamp with the
        // secret key.
        request.Headers.Add("Signature", _signature.SignV2("GET", "/v1/terminal/cloud_config/settings/", string.Empty, [], timestamp, _signIn.SecretKey));
        using var reply = await _http.SendAsync(request, TestContext.Current.CancellationToken);
        var settings = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroCloudConfigSettingsResponse>(await reply.Content.ReadAsByteArrayAsync(TestContext.Current.CancellationToken));

        // BraroroCloudConfig.GetSettingsAsync: levels sync is on only when both switches are.
        Assert.True(settings.Enabled && settings.Levels is { Enabled: true });
    }

    private static async Task<byte[]> ReceiveAsync(ClientWebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        var received = await socket.ReceiveAsync(buffer, TestContext.Current.CancellationToken);
        return buffer.AsSpan(0, received.Count).ToArray();
    }

    [Fact]
    public async Task PriceLevel_SentOnTheAccountSocket_IsAckedKeptAndSentToTheAccountsOtherDevice()
    {
        using var device = await ConnectAsync();
        using var other = await ConnectAsync();
        var level = new BraroroPriceLevelConfig { Id = Guid.NewGuid(), Timestamp = 1_000, Symbol = "BTCUSDT" };

        // What BraroroCloudConfig.SendCloudConfigUpdate sends while the socket is up.
        var request = new BraroroSocketRequest("cloud_config.client_update", new Dictionary<string, object?>
        {
            ["version"] = 0L, ["section"] = BraroroCloudConfigSectionType.LEVELS, ["action"] = BraroroCloudConfigAction.CREATE, ["body"] = level,
        });
        await device.SendAsync(Encoding.UTF8.GetBytes(request.RequestStr), WebSocketMessageType.Text, true, TestContext.Current.CancellationToken);

        // The sending device gets the acknowledgement while the other device gets the update.
        var ack = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<BraroroCloudConfigClientUpdateMessage>>(await ReceiveAsync(device));
        Assert.Equal(("cloud_config.client_update_ok", 1L), (ack.Type, ack.Data.NewVersion));
        var update = Assert.Single(BraroroCloudConfigParser.ParseLevelUpdates(await ReceiveAsync(other)));
        Assert.Equal(level.Id, Assert.Single(update.Data!).SettingsData!.Id);

        // The section as a fresh data folder loads it (BraroroCloudConfig's FetchSectionAsync).
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        using var fetch = new HttpRequestMessage(HttpMethod.Get, "/v1/terminal/cloud_config/?section=LEVELS&page=1");
        fetch.Headers.Add("X-Vat-Api-Key", _signIn.ApiKey);
        fetch.Headers.Add("X-Timestamp", timestamp);
        // The query is signed separately from the path, without the question mark.
        fetch.Headers.Add("Signature", _signature.SignV2("GET", "/v1/terminal/cloud_config/", "section=LEVELS&page=1", [], timestamp, _signIn.SecretKey));
        using var reply = await _http.SendAsync(fetch, TestContext.Current.CancellationToken);
        var page = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroCloudConfigResponse<BraroroPriceLevelConfig>>(await reply.Content.ReadAsByteArrayAsync(TestContext.Current.CancellationToken));
        Assert.Equal(level.Id, Assert.Single(page.Data!).Id);
    }

    [Fact]
    public async Task Messages_ReadOnce_AreNoLongerSentAsUnread()
    {
        // Messsages is the model's property name as it stands.
        Assert.NotEmpty(SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroMessagesResponse>(await SignedAsync(HttpMethod.Get, "/v2/messages/")).Messsages);
        // The signed POST marks every message read.
        await SignedAsync(HttpMethod.Post, "/v2/messages/read");

        // BraroroLK's message check takes every message of the reply as unread (and shows the dot).
        Assert.Empty(SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroMessagesResponse>(await SignedAsync(HttpMethod.Get, "/v2/messages/")).Messsages);
    }
}
