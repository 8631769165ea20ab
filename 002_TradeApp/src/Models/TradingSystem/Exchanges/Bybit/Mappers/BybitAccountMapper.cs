using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

// ReSharper disable once CheckNamespace
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;

/// <summary>
/// Converts an exchange balance into an Asset, where free funds are equity minus margin and locked
/// amounts.
/// </summary>
static class BybitAccountMapper
{
    // ReSharper disable once SuggestBaseTypeForParameter
    public static Asset ToAsset(this BybitAssetBalance bybitAsset, IExchange exchange, AssetType type)
    {
        // Nullable arithmetic: if Equity or any subtracted field is null, the whole result is
        // null.
        decimal free;

        // См: https://bybit-exchange.github.io/docs/v5/account/wallet-balance:
        // Кроссы: Equity - оценочная стоимость капитала в USD
        //         TotalOrderIM         - Initial Margin   (требуемая инициальная маржа для всех открытых ордеров)
        //         TotalPositionIM      - Initial Margin   (требуемая инициальная маржа для всех позиций)
        // Изоляты:    Locked             - Locked           (Замороженные активы в ордерах на спотовом аккаунте)
        var equity = bybitAsset.Equity - (bybitAsset.TotalOrderInitialMargin + bybitAsset.TotalPositionInitialMargin + bybitAsset.Locked);

        // Example: equity 1000 minus order margin 100, position margin 200 and locked 0 gives 700
        // free. If any input is missing, the full wallet balance is used.
        free = equity ?? bybitAsset.WalletBalance;

        return new Asset(bybitAsset.Asset, type, bybitAsset.WalletBalance, free);
    }
}
