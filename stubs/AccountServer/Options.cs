// Start options of the account server stand-in (see AccountServerApp.cs) for its teams
// (TeamAlerts.cs), its update offer (UpdateOffer.cs) and the account's cloud-sync switches.
namespace TradeApp.Stubs.AccountServer;

public sealed partial class AccountServerOptions
{
    /// <summary>Teams by title; the signed-in user is an approved lead of each.</summary>
    public IReadOnlyList<string> Teams { get; init; } = [];
    /// <summary>Alert presets every team holds, as "content" or "content:param,param" (symbol, exchange, section, timeframe).</summary>
    public IReadOnlyList<string> TeamPresets { get; init; } = [];
    /// <summary>The version the sign-in offers as an update; none when null.</summary>
    public string? UpdateVersion { get; init; }
    public bool UpdateRequired { get; init; }
    /// <summary>The account's cloud switches (enabled, levels) start on, as the web account sets them.</summary>
    public bool CloudSync { get; init; }
}
