/*
 * Turns the listen-key string a connection creates into a Binance listen-key object. If
 * Exchange.Lifecycle already tracks that key value, the connection is added as another owner of
 * the existing entity. Otherwise a new entity is built and the creation is logged. Init and Detach
 * add keys to and remove them from that same registry, so only keys that have passed through Init
 * can be found by the lookup.
 */
using System;
using System.Threading.Tasks;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance
{
    internal sealed class BinanceAuthorizer : ExchangeAuthorizerBase
    {
        /// <summary>
        /// Exchange type fixed at construction; it is returned by Type and written into the
        /// creation log entry.
        /// </summary>
        private readonly ExchangeType _type;

        public BinanceAuthorizer(ExchangeType type)
        {
            _type = type;
        }

        protected override ExchangeType Type => _type;

        protected override async Task<IListenKey?> ExchangeAuthorizeAsync(IAuthorizable authorizableConnection)
        {
            var listenKeyValue = await authorizableConnection.CreateListenKeyAsync().ConfigureAwait(false);

            IListenKey? result;
            // A blank or whitespace key yields null, with no registry lookup, no entity and no log
            // entry.
            if (string.IsNullOrWhiteSpace(listenKeyValue)) result = null;
            else if (Exchange.Lifecycle[listenKeyValue] is { } listenKeyEntity)
            {
                // Several connections that receive the same key value share one entity instead of
                // each getting a duplicate.
                listenKeyEntity.Owners.Add(authorizableConnection);
                result = listenKeyEntity;
            }
            else
            {
                LogManager.Logging(AppNotification.ListenKeyCreated, [listenKeyValue ?? string.Empty, Type, authorizableConnection.GetType().ToString()], null);
                // The new entity starts with this connection as its owner; it is not put into
                // Exchange.Lifecycle here, since Init does that.
                result = new BinanceListenKeyEntity(authorizableConnection, listenKeyValue ?? string.Empty);
            }

            return result;
        }

        protected override void Init(IListenKey listenKey) => Exchange.Lifecycle.Attach(listenKey);

        protected override void Detach(IListenKey listenKey) => Exchange.Lifecycle.Detach(listenKey);
    }
}
