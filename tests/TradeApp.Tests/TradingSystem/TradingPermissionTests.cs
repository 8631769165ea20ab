using Braroro.Enums;
using TradeApp.TradingSystem.Extensions;

namespace TradeApp.Tests.TradingSystem;

// An account trades a market only with that permission; the risk block (DisabledByRMS, set on
// top of the key's permissions) stops all trading until it is cleared.
public class TradingPermissionTests
{
    [Fact]
    public void HasPermission_FollowsTheKeyAndTheRiskBlock()
    {
        var spotOnly = TradingPermissionExtension.GetPermissions(true, false);
        Assert.True(spotOnly.HasPermission(SymbolType.Spot));
        Assert.False(spotOnly.HasPermission(SymbolType.Future));
        Assert.True(TradingPermissionExtension.GetPermissions(true, true).HasPermission(SymbolType.Future));
        Assert.False(TradingPermissionExtension.GetPermissions(false, false).HasPermission(SymbolType.Spot));

        var blocked = spotOnly | TradingPermissionType.DisabledByRMS;
        Assert.False(blocked.HasPermission(SymbolType.Spot));
        Assert.True((blocked & ~TradingPermissionType.DisabledByRMS).HasPermission(SymbolType.Spot));
    }
}
