using System.Text;
using System.Text.Json;
using TradeApp.Core.Enums;
using TradeApp.TradingSystem.Prop.Login;

namespace TradeApp.Tests.Prop;

// The login address setting is process-wide: the tests that set it run one at a time.
[Collection(nameof(PropLoginServiceTests))]
public class PropLoginServiceTests
{
    /// <summary>A login server on loopback: accepts trader/secret, refuses anything else.</summary>
    internal static PropLoopbackServer StartLoginServer() => new(async stream =>
    {
        // The login request is type byte 100 followed by a length-prefixed JSON string.
        var request = await PropLoopbackServer.ReadFrameAsync(stream);
        using var reader = new BinaryReader(new MemoryStream(request), Encoding.UTF8);
        Assert.Equal(100, reader.ReadByte());
        using var body = JsonDocument.Parse(reader.ReadString());
        var ok = body.RootElement.GetProperty("Login").GetString() == "trader"
                 && body.RootElement.GetProperty("Password").GetString() == "secret";
        var reply = ok
            ? """{"IsValid":true,"Token":"t-1","TransServers":["127.0.0.1:9001"],"MdServers":["127.0.0.1:9002"],"HistServers":[]}"""
            : """{"IsValid":false,"Message":"Wrong login or password"}""";
        using var output = new MemoryStream();
        using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write((byte)100);
            writer.Write(reply);
        }
        // The reply uses the same layout: type byte 100, then the JSON as a length-prefixed
        // string.
        await PropLoopbackServer.WriteFrameAsync(stream, output.ToArray());
    });

    private static async Task<TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login.Data.LoginResponse> LoginAsync(string login, string password)
    {
        await using var server = StartLoginServer();
        // The override points the endpoint catalog at this loopback server; it is process-wide,
        // hence the test collection.
        Environment.SetEnvironmentVariable(PropBraroroLoginEndpointCatalog.EndpointOverrideVariable, $"127.0.0.1:{server.Port}");
        try
        {
            var service = new PropBraroroLoginService(new PropBraroroLoginTcpTransport());
            return await service.LoginAsync(login, password, "TradeApp", "1.0.0", PropBraroroLoginEnvironment.Primary);
        }
        finally
        {
            // Cleared in finally so a failed login does not leave the override set for later
            // tests.
            Environment.SetEnvironmentVariable(PropBraroroLoginEndpointCatalog.EndpointOverrideVariable, null);
        }
    }

    [Fact]
    public async Task Login_ValidCredentials_ReturnsTokenAndServers()
    {
        var response = await LoginAsync("trader", "secret");

        Assert.True(response.IsValid);
        Assert.Equal("t-1", response.Token);
        Assert.Equal(["127.0.0.1:9001"], response.TransServers);
        Assert.Equal(["127.0.0.1:9002"], response.MdServers);
    }

    [Fact]
    public async Task Login_Refused_CarriesTheServerMessage()
    {
        var response = await LoginAsync("trader", "wrong");

        Assert.False(response.IsValid);
        Assert.Equal("Wrong login or password", response.Message);
    }
}
