using TradeApp.Core.Enums;

namespace TradeApp.TradingSystem.Prop.Login;

/// <summary>
/// Identifies one of the fixed Braroro login endpoints selected by the login window's environment control.
/// </summary>
internal sealed class PropBraroroLoginEndpoint
{
    /// <summary>
    /// Host and port are stored as given, with no checks.
    /// </summary>
    internal PropBraroroLoginEndpoint(PropBraroroLoginEnvironment environment, string host, int port)
    {
        Environment = environment;
        Host = host;
        Port = port;
    }

    internal PropBraroroLoginEnvironment Environment { get; }

    internal string Host { get; }

    internal int Port { get; }
}
