/*
 * Turns a listen key freshly created by a connection into a shared IListenKey entity. A blank key
 * yields null. A key already held in Exchange.Lifecycle gains the connection as another owner. An
 * unseen key is logged and wrapped in a new AsterListenKeyEntity. Init and Detach pass the entity
 * to Exchange.Lifecycle's Attach and Detach.
 */
using System;
using System.Threading.Tasks;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Aster;

internal sealed class AsterAuthorizer : ExchangeAuthorizerBase
{
    private readonly ExchangeType type;

    public AsterAuthorizer(ExchangeType type)
    {
        this.type = type;
    }

    protected override ExchangeType Type => type;

    protected override async Task<IListenKey?> ExchangeAuthorizeAsync(IAuthorizable authorizableConnection)
    {
        string listenKey = await authorizableConnection.CreateListenKeyAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(listenKey))
        {
            return null;
        }

        // Looking the entity up by key string lets connections that receive the same key share one
        // entity instead of each creating its own.
        IListenKey? entity = Exchange.Lifecycle[listenKey];
        if (entity is not null)
        {
            entity.Owners.Add(authorizableConnection);
        }
        else
        {
            LogManager.Logging(AppNotification.ListenKeyCreated,
                new object[] { listenKey, Type, authorizableConnection.GetType().ToString() }, null);
            entity = new AsterListenKeyEntity(authorizableConnection, listenKey);
        }

        return entity;
    }

    protected override void Init(IListenKey listenKey)
    {
        Exchange.Lifecycle.Attach(listenKey);
    }

    protected override void Detach(IListenKey listenKey)
    {
        Exchange.Lifecycle.Detach(listenKey);
    }
}
