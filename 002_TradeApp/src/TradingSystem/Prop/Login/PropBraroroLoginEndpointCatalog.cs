using System;
using System.Collections.Generic;
using TradeApp.Core.Enums;

namespace TradeApp.TradingSystem.Prop.Login;

/// <summary>
/// The fixed Prop login-service endpoints addressed by the login window's environment control; no address
/// resolution or failover happens at runtime.
/// </summary>
internal static class PropBraroroLoginEndpointCatalog
{
    /// <summary>
    /// Backup and Test share a host and differ only by port.
    /// </summary>
    private static readonly PropBraroroLoginEndpoint Primary = new(
        PropBraroroLoginEnvironment.Primary,
        "203.0.113.10",
        8050);

    private static readonly PropBraroroLoginEndpoint Backup = new(
        PropBraroroLoginEnvironment.Backup,
        "203.0.113.20",
        8150);

    private static readonly PropBraroroLoginEndpoint Test = new(
        PropBraroroLoginEnvironment.Test,
        "203.0.113.20",
        9050);

    /// <summary>
    /// Same order as the enum members. All exposes this list, for example to populate the
    /// environment control.
    /// </summary>
    private static readonly IReadOnlyList<PropBraroroLoginEndpoint> Endpoints =
    [
        Primary,
        Backup,
        Test
    ];

    internal static IReadOnlyList<PropBraroroLoginEndpoint> All => Endpoints;

    /// <summary>
    /// Setting for runs and tests: "host:port" here sends every environment's login to that address
    /// (this machine) instead of its fixed one.
    /// </summary>
    internal const string EndpointOverrideVariable = "TRADEAPP_PROP_LOGIN_ENDPOINT";

    internal static PropBraroroLoginEndpoint Get(PropBraroroLoginEnvironment environment)
    {
        var endpoint = environment switch
        {
            PropBraroroLoginEnvironment.Primary => Primary,
            PropBraroroLoginEnvironment.Backup => Backup,
            PropBraroroLoginEnvironment.Test => Test,
            _ => throw new ArgumentOutOfRangeException(nameof(environment), environment,
                "Prop login environment is not supported.")
        };
        return TryGetOverride(out var host, out var port) ? new PropBraroroLoginEndpoint(environment, host, port) : endpoint;
    }

    internal static bool TryGetOverride(out string host, out int port)
    {
        var value = System.Environment.GetEnvironmentVariable(EndpointOverrideVariable);
        var colon = value?.LastIndexOf(':') ?? -1;
        host = colon > 0 ? value![..colon] : string.Empty;
        port = 0;
        return colon > 0 && int.TryParse(value.AsSpan(colon + 1), out port);
    }
}
