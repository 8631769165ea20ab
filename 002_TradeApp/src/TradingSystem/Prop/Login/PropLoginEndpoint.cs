/*
 * Describes where the prop login service is reached for each environment and picks one.
 * PropLoginEndpoint is an immutable host and port pair tagged with its environment. The catalog
 * holds one fixed instance per environment, with Backup and Test sharing a host and differing only
 * in port. Get selects by environment, but an override from PropBraroroLoginEndpointCatalog
 * replaces host and port when present.
 */
using System;
using TradeApp.Core.Enums;

namespace TradeApp.TradingSystem.Prop.Login
{
    internal sealed class PropLoginEndpoint
    {
        private readonly PropLoginEnvironment _environment;
        private readonly string _host;
        private readonly int _port;

        internal PropLoginEndpoint(
            PropLoginEnvironment environment,
            string host,
            int port)
        {
            _environment = environment;
            _host = host;
            _port = port;
        }

        internal PropLoginEnvironment Environment => _environment;

        internal string Host => _host;

        internal int Port => _port;
    }

    internal static class PropLoginEndpointCatalog
    {
        private static readonly PropLoginEndpoint PrimaryEndpoint = new(
            PropLoginEnvironment.Primary,
            "203.0.113.10",
            8050);

        private static readonly PropLoginEndpoint BackupEndpoint = new(
            PropLoginEnvironment.Backup,
            "203.0.113.20",
            8150);

        private static readonly PropLoginEndpoint TestEndpoint = new(
            PropLoginEnvironment.Test,
            "203.0.113.20",
            9050);

        /// <summary>
        /// All returns the three entries in Primary, Backup, Test order, wrapped read-only so
        /// callers cannot replace items.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyList<PropLoginEndpoint> AllEndpoints =
            Array.AsReadOnly(new[] { PrimaryEndpoint, BackupEndpoint, TestEndpoint });

        internal static System.Collections.Generic.IReadOnlyList<PropLoginEndpoint> All => AllEndpoints;

        internal static PropLoginEndpoint Get(PropLoginEnvironment environment)
        {
            // Any other value, including a cast of an undefined number, throws rather than falling
            // back to a default endpoint.
            PropLoginEndpoint endpoint = environment switch
            {
                PropLoginEnvironment.Primary => PrimaryEndpoint,
                PropLoginEnvironment.Backup => BackupEndpoint,
                PropLoginEnvironment.Test => TestEndpoint,
                _ => throw new ArgumentOutOfRangeException(nameof(environment), environment, "Prop login environment is not supported."),
            };
            // The override is checked after the switch, so an unsupported environment still
            // throws. For example, Get(Test) with an override yields a new endpoint tagged Test
            // with the override host and port.
            return PropBraroroLoginEndpointCatalog.TryGetOverride(out string host, out int port)
                ? new PropLoginEndpoint(environment, host, port)
                : endpoint;
        }
    }
}
