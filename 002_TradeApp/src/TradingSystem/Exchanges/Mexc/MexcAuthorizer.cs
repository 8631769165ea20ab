using System;
using System.Threading.Tasks;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;
namespace TradeApp.TradingSystem.Exchanges.Mexc;

/// <summary>
/// Issues a listen key per connection, or reuses one already held in Exchange.Lifecycle and adds
/// the caller as an owner.
/// </summary>
internal sealed class MexcAuthorizer(ExchangeType type) : ExchangeAuthorizerBase
{
    private readonly ExchangeType _type = type;

    #region Properties

    protected override ExchangeType Type => _type;

    #endregion
    
    #region Methods

    protected override async Task<IListenKey> ExchangeAuthorizeAsync(IAuthorizable authorizableConnection)
    {
        var listenKey = await authorizableConnection.CreateListenKeyAsync().ConfigureAwait(false);
        // An empty or whitespace key from the exchange yields null instead of an entity.
        if (string.IsNullOrWhiteSpace(listenKey))
        {
            return null;
        }
        
        // Lookup by key string means connections that get the same key share one entity, not
        // duplicates.
        var result = Exchange.Lifecycle[listenKey];
        if (result != null)
        {
            result.Owners.Add(authorizableConnection);
            // A reused key is returned without being logged again.
            return result;
        }
        
        LogManager.Logging(AppNotification.ListenKeyCreated, [listenKey ?? string.Empty, Type, authorizableConnection.GetType().ToString()], null);
        // A new entity is returned unattached. Init is where it is attached to Exchange.Lifecycle,
        // so later lookups find it.
        result = new MexcListenKeyEntity(authorizableConnection, listenKey ?? string.Empty);
        return result;
    }

    protected override void Init(IListenKey listenKey)
    {
        Exchange.Lifecycle.Attach(listenKey);
    }

    protected override void Detach(IListenKey listenKey)
    {
        Exchange.Lifecycle.Detach(listenKey);
    }

    #endregion
}
