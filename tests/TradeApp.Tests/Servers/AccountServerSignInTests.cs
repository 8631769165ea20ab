using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using TradeApp.Core.Converters.JSON;
using TradeApp.Models.Authorization;
using TradeApp.Models.TradingSystem.BraroroLK.Leverages;
using TradeApp.Models.TradingSystem.BraroroLK.Socket;
using TradeApp.Stubs.AccountServer;
using TradeApp.TradingSystem.Braroro;

namespace TradeApp.Tests.Servers;

/// <summary>
/// Sign-in against the account server stand-in on a free port, with the terminal's request body
/// (AuthorizeRequest, sent as BraroroAuthorizer sends it) and its signature service on the calls
/// that follow (V1 for the websocket key, V2 for the leverages), read with the terminal's models.
/// </summary>
public sealed class AccountServerSignInTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private HttpClient _http = null!;

    public async ValueTask InitializeAsync()
    {
        _server = AccountServerApp.Build(new AccountServerOptions
        {
            Login = "trader", Password = "pa55", Url = "http://127.0.0.1:0", PingPeriod = TimeSpan.FromMilliseconds(100),
        });
        await _server.StartAsync(TestContext.Current.CancellationToken);
        _http = new HttpClient { BaseAddress = new Uri(_server.Urls.First()) };
    }

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// The same request body BraroroAuthorizer sends; only the password varies between tests.
    /// </summary>
    private Task<HttpResponseMessage> SignInAsync(string password) => _http.PostAsync("/v1/terminal/login",
        JsonContent.Create(new AuthorizeRequest("trader", password, "TradeApp", "1.0", "Linux")), TestContext.Current.CancellationToken);

    [Fact]
    public async Task SignIn_StartedAccount_IssuesServiceKeysThatSignTheAccountCalls()
    {
        var token = TestContext.Current.CancellationToken;
        using var signIn = await SignInAsync("pa55");
        Assert.Equal(HttpStatusCode.OK, signIn.StatusCode);
        using var reply = JsonDocument.Parse(await signIn.Content.ReadAsStringAsync(token));
        Assert.True(reply.RootElement.GetProperty("IsValid").GetBoolean());
        // BraroroAuthorizer reads the accepted reply with the message converter in its options.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new SystemJsonAuthorizerConverter() } };
        // An accepted sign-in carries an empty message list.
        Assert.Empty(reply.RootElement.GetProperty("Message").Deserialize<List<LocalizedMessage>>(options)!);
        var apiKey = reply.RootElement.GetProperty("ApiKey").GetString()!;
        var secretKey = reply.RootElement.GetProperty("SecretKey").GetString()!;
        var signature = new BraroroSignatureService();

        using var keyRequest = new HttpRequestMessage(HttpMethod.Get, "/v1/ws/key/");
        keyRequest.Headers.Add("X-Vat-Api-Key", apiKey);
        // V1 signature: the path followed by the secret key from the sign-in.
        keyRequest.Headers.Add("Signature", signature.Sign("/v1/ws/key/" + secretKey));
        using var keyReply = await _http.SendAsync(keyRequest, token);
        var socketKey = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroWebsocketKeyResponse>(await keyReply.Content.ReadAsByteArrayAsync(token)).Key;
        Assert.NotEmpty(socketKey);

        // Unix seconds in invariant culture, used in both the header and the V2 signature.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        using var leveragesRequest = new HttpRequestMessage(HttpMethod.Get, "/v1/crypto_params/leverages/");
        leveragesRequest.Headers.Add("X-Vat-Api-Key", apiKey);
        leveragesRequest.Headers.Add("X-Timestamp", timestamp);
        leveragesRequest.Headers.Add("Signature", signature.SignV2("GET", "/v1/crypto_params/leverages/", string.Empty, [], timestamp, secretKey));
        using var leveragesReply = await _http.SendAsync(leveragesRequest, token);
        Assert.Equal(HttpStatusCode.OK, leveragesReply.StatusCode);
        Assert.NotNull(SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroLeveragesResponse>(await leveragesReply.Content.ReadAsByteArrayAsync(token)));

        // The account websocket takes the key once and pings; the terminal answers "ping" with "pong".
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new UriBuilder(_http.BaseAddress!)
        {
            Scheme = "ws", Path = "/ws/connect/", Query = $"key={socketKey}&lang=en&client=TERMINAL",
        }.Uri, token);
        var buffer = new byte[1024];
        // With no other traffic, the first message received is the server's ping.
        var received = await socket.ReceiveAsync(buffer, token);
        Assert.Equal("ping", SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage>(buffer.AsSpan(0, received.Count).ToArray()).Type);
    }

    [Fact]
    public async Task SignIn_AnotherPassword_IsRefusedAsWrongCredentialsWithoutKeys()
    {
        using var signIn = await SignInAsync("wrong");

        // 401 with no message: BraroroAuthorizer.HandleErrorResponseAsync then reports
        // WrongUsernamePassword, the terminal's own text.
        Assert.Equal(HttpStatusCode.Unauthorized, signIn.StatusCode);
        using var reply = JsonDocument.Parse(await signIn.Content.ReadAsStringAsync(TestContext.Current.CancellationToken));
        // The message array is present but empty.
        Assert.Equal(0, reply.RootElement.GetProperty("Message").GetArrayLength());
        // A refused sign-in carries no API key.
        Assert.False(reply.RootElement.TryGetProperty("ApiKey", out _));
    }
}
