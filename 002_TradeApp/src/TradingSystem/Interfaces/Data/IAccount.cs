/*
 * Declares the account of one exchange connection: balances, orders, positions, trades, deals and
 * financial results, plus leverage and hedge-mode lookups per symbol. Single items and batches
 * come in through the Append overloads, and the Get methods read them back as lists or by key.
 * LoadFromDB, RestoreLoaded and RestoreAccountData each take the owning connection. The last two,
 * like ClearAccount and CanTrade, are also scoped by a SymbolType.
 */
using System.Collections.Generic;
using TradeApp.Core.Interfaces;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Leverages;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    /// <summary>
    /// As an IBusSender, an account can be passed as the sender argument of IEventBus messages.
    /// </summary>
    interface IAccount : IBusSender
    {
        IExchangeUserConnection Owner { get; }

        TradingPermissionType Permissions { get; set; }

        decimal? DefaultCurrentLeverage { get; }

        decimal? TotalAvailableUsdBalance { get; set; }

        #region Balances

        /// <summary>
        /// This is the only Append overload that returns a value, and forceSend defaults to true.
        /// </summary>
        IAsset Append(IAsset asset, bool forceSend = true);

        void Append(AssetUpdate assetUpdate);

        #endregion

        #region Orders

        void Append(IOrder order);


        #endregion

        #region Positions

        void Append(IPosition position, bool isNew = false);

        #endregion

        #region Trades

        /// <summary>
        /// The trade comes with both order identifiers, the same pair an IOrder carries as
        /// ExchangeOrderID and ClientID.
        /// </summary>
        void Append(ITrade trade, string exchangeOrderID, string clientOrderID);

        #endregion



        #region

        void Append(IEnumerable<IAsset> assets);
        void Append(IEnumerable<IOrder> orders);
        void Append(IEnumerable<IPosition> positions);

        List<IOrder> GetOrders();

        IOrder GetOrder(string orderId);

        List<IPosition> GetPositions();

        IPosition GetPosition(ISymbol symbol);


        List<IAsset> GetAssets();

        List<IFinancialResult> GetFinancialResults();

        List<IDeal> GetDeals();

        #endregion


        IAsset GetAsset(string coin, AssetType type);

        void ClearFinancialResults();

        void LoadFromDB(IExchangeUserConnection connection);

        void RestoreLoaded(IExchangeUserConnection connection, SymbolType symbolType);

        void RestoreAccountData(IExchangeUserConnection connection, SymbolType symbolType);

        bool CanTrade(SymbolType symbolType);

        void RemovePosition(ISymbol symbol, bool removeFromDB = true);

        void ClearAccount(SymbolType symbolType);

        #region Trades Info

        public List<ITrade> GetDailyTrades(ISymbol symbol);
        public void UpdateDailyTrades(ISymbol symbol, List<ITrade> trades);

        #endregion

        bool IsHedgeModeEnabled(ISymbol symbol);

        /// <summary>
        /// The result is nullable and the CancellationTokenSource defaults to null, so callers must
        /// handle a missing leverage.
        /// </summary>
        decimal? GetCurrentLeverage(ISymbol symbol, System.Threading.CancellationTokenSource cts = null);

        void ClearLeveragesInfo();
        void ClearLeveragesInfo(ISymbol symbol);
        /// <summary>
        /// minLeverage and maxLeverage may be null while currentLeverage is required; the bounds
        /// for a symbol are exposed through GetLeverageBounds.
        /// </summary>
        void AddOrUpdateLeverage(ISymbol symbol, decimal? minLeverage, decimal? maxLeverage, decimal currentLeverage,
            bool shouldNotify, LeverageSetupType setupType);
        LeverageBounds GetLeverageBounds(ISymbol symbol);
    }
}
