/*
 * Refreshes the futures account: it loads the account over REST, merges the returned assets into
 * the owner's account, then sends that account over the bus to the trading system.
 */
using Newtonsoft.Json.Linq;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal partial class AsterFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
{
    private async Task<bool> UpdateAccount()
    {
        var account = await LoadAccountAsync(null).ConfigureAwait(false);

        // A null load leaves the owner's account untouched, sends no message and reports failure.
        if (account == null) return false;

        Owner.Account.Append(account.Assets.Select(static a => a.ToAsset()));

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account,
            GuidUtility.GenerateNotCryptoQualityGuid());
        return true;
    }
}
