using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    /// <summary>
    /// Market summary for a symbol. Fields are nullable so a delta update can carry only the values
    /// that changed.
    /// </summary>
    interface ITicker
    {
        public ISymbol Symbol { get; }
        public long? LastPrice { get; set; }
        public decimal? Turnover { get; set; }
        public long? TotalTrades { get; set; }
        public decimal? PriceChange { get; set; }
        public decimal? PriceChangePercent { get; set; }
        /// <summary>
        /// Tells whether this ticker is a full update or a delta. Only deltas are merged through
        /// ApplyDeltaChanges.
        /// </summary>
        UpdateType UpdateType { get; set; }

        /// <summary>
        /// Applies current ticker's delta changes to a fully updated ticker passed as an argument.
        /// Encheancements for ticker delta update types are based on the following implementation: https://binance-docs.github.io/apidocs/websocket_api/en/#individual-symbol-mini-ticker-stream
        /// </summary>
        /// <param name="ticker">Fully updated ticker from wich delta changes should be taken.</param>
        /// <returns>True if all delta changes were applied succesfully, fase if ticker is not a delta update or provided ticker was a nul.</returns>
        bool ApplyDeltaChanges(ITicker ticker);
    }
}
