/*
 * Futures sub-connection for the Braroro-linked Binance account. It keeps the base futures
 * behaviour, sends leverage changes through TradingCore.BraroroLK, and keeps the risk-tier load
 * status in its own field.
 */
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Exchanges.Binance.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Braroro;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Binance.BraroroLink;

internal sealed class BinanceBraroroFutureUserConnection : BinanceFutureUserConnection
{
    private int assetsRetriesCount;
    private CancellationTokenSource? riskTiersCancellationTokenSource;
    private RiskTiersLoadStatus riskTiersLoadStatus;

    public BinanceBraroroFutureUserConnection(IExchangeUserConnection owner, System.Net.Http.HttpMessageHandler? handler = null) : base(owner, handler)
    {
    }

    public override RiskTiersLoadStatus RiskTiersLoadStatus
    {
        get => riskTiersLoadStatus;
        protected set => riskTiersLoadStatus = value;
    }

    public override async Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null)
    {
        // The leverage is recorded in WaitedLeverages before the remote call and removed if the
        // call fails. A value that is not a LeverageSetupType is stored as 0, and TryAdd leaves an
        // existing entry for the symbol as it is.
        WaitedLeverages.TryAdd(symbol, leverage is LeverageSetupType ? (LeverageSetupType)leverage : 0);
        // A LeverageSetupType is sent as its description text; any other value is passed
        // unchanged.
        bool success = await TradingCore.BraroroLK.SetLeverageAsync(symbol, leverage is LeverageSetupType type ? type.GetDescription() : leverage, cancellationTokenSource).ConfigureAwait(false);
        if (!success)
            WaitedLeverages.Remove(symbol);
        return success;
    }
}
