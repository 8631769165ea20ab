/*
 * Declares the contract for the collection of exchanges, which can be enumerated and looked up by
 * exchange type. It also declares the price-level events, the Raise methods named after them, the
 * database save and load calls and the per-exchange configuration lookups.
 */
using System.Runtime.CompilerServices;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Tables.Notifications;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using ExchangeType = Braroro.Enums.ExchangeType;


namespace TradeApp.TradingSystem.Interfaces
{
    /// <summary>
    /// Implementers must be enumerable as IExchange as well as supporting the indexer and GetAll.
    /// </summary>
    internal interface IExchangeStorage : IEnumerable<IExchange>
    {
        event EventHandler<PriceLevelEventArgs> OnPriceLevelAdded;
        event EventHandler<PriceLevelEventArgs> OnPriceLevelAlerted;
        event EventHandler<PriceLevelEventArgs> OnPriceLevelResetAlert;
        event EventHandler<PriceLevelEventArgs> OnPriceLevelResetAlertedState;
        event EventHandler<PriceLevelEventArgs> OnPriceLevelEdited;
        event EventHandler<PriceLevelsEventArgs> OnPriceLevelsRemoved;
        event EventHandler<PriceLevelsEventArgs> OnHistoryPriceLevelRemoved;
        /// <summary>
        /// Unlike the other events, this one carries only the table type that was cleared, not
        /// symbol or level data.
        /// </summary>
        event EventHandler<AlertsTableType> OnPriceLevelsClear;

        int Count { get; }

        /// <summary>
        /// Exposed as a mutable List, so holders of this interface can change the history directly.
        /// </summary>
        List<ExecutedAlertRecord> ExecutedAlertsHistorySource { get; }

        IExchange this[ExchangeType exchangeType] { get; }

        IReadOnlyCollection<IExchange> GetAll();

        IExchange GetRelatedExchange(ExchangeType exchangeType);
        void AddExchange(IExchange exchange);

        /// <summary>
        /// Removes the exchange.
        /// </summary>
        /// <param name="exchange">The exchange.</param>
        /// <returns><see langword="true" /> if exchange was removed</returns>
        bool RemoveExchange(IExchange exchange);

        void SaveDrawingsToDB(Symbol symbol);
        void SaveLevelsToDB(Symbol symbol);
        void SaveNotificationsToDB();
        void SaveToDB();
        void LoadFromDB();
        int GetNextVisualOrder();

        DOMExchangeConfig GetDOMConfig(ExchangeType type);
        GlobalVolumes GetGlobalVolumes(ExchangeType type);
        TradingExchangeConfig GetTradingConfig(ExchangeType type);
        NotificationExchangeConfig GetNotificationConfig(ExchangeType type);
        /// <summary>
        /// Only symbol and level are required; the alert signal, volume, volume type and silent
        /// flag default to null or false.
        /// </summary>
        void RaisePriceLevelAlerted(Symbol symbol, IPriceLevel level, string alertSignal = null, decimal? volume = null, NotificationVolumeType? volumeType = null, bool isSilentForUser = false);
        void RaisePriceLevelResetAlertedState(Symbol symbol, IPriceLevel level);
        void RaisePriceLevelAdded(Symbol symbol, IPriceLevel level, bool isLoading);
        void RaisePriceLevelEdited(Symbol symbol, IPriceLevel level);
        /// <summary>
        /// isShadowRemove defaults to false; its effect is left to the implementation.
        /// </summary>
        void RaisePriceLevelsRemoved(Symbol symbol, IEnumerable<IPriceLevel> levels, bool isShadowRemove = false);
        /// <summary>
        /// Takes row Guids rather than levels, while the matching event uses PriceLevelsEventArgs.
        /// </summary>
        void RaiseHistoryExecutedPriceLevelsRemoved(IEnumerable<Guid> rowIdentifiers);
        void RaisePriceLevelsClear(AlertsTableType table);
        void RaiseSymbolAlertsReset(Symbol symbol);
        void UpdateDefaultConnection(IExchange exchange, IExchangeUserConnection currentConnection);
        IExchange GetBraroro(ExchangeType exchangeType);
    }
}
