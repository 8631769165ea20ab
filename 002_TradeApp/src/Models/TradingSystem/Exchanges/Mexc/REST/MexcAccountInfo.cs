/*
 * Models the account-information payload: a trading flag, per-asset balances and permission
 * strings, with each property bound to its JSON field name.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;

/// <summary>
///     Represents account information.
/// </summary>
/// <remarks>
///     Example:
///     {
///     "canTrade": true,
///     "balances": [
///     {
///     "asset": "BNB",
///     "free": "0.00000000",
///     "locked": "0.00000000"
///     },
///     {
///     "asset": "BTC",
///     "free": "0.00000000",
///     "locked": "0.00000000"
///     }
/// </remarks>
internal sealed record MexcAccountInfo
{
    private bool canTrade;
    private MexcBalance[] balances;
    private string[] permissions;

    /// <summary>
    /// Arrays start empty rather than null, so callers can enumerate them when the payload omits
    /// those fields.
    /// </summary>
    public MexcAccountInfo()
    {
        balances = Array.Empty<MexcBalance>();
        permissions = Array.Empty<string>();
    }

    /// <summary>
    /// Copy constructor used by with-expressions. It copies the array references, so the copy and
    /// the original share the same balance and permission arrays.
    /// </summary>
    private MexcAccountInfo(MexcAccountInfo original)
    {
        canTrade = original.canTrade;
        balances = original.balances;
        permissions = original.permissions;
    }


    [DataMember(Name = "canTrade")]
    public bool CanTrade
    {
        get => canTrade;
        set => canTrade = value;
    }

    [DataMember(Name = "balances")]
    public MexcBalance[] Balances
    {
        get => balances;
        set => balances = value;
    }

    [DataMember(Name = "permissions")]
    public string[] Permissions
    {
        get => permissions;
        set => permissions = value;
    }
}
