/*
 * A mutable record holding one connection's settings inside a group: an optional connection id, a
 * display order, an optional market-data exchange type, an enabled flag, a symbol type defaulting
 * to Spot, and DOM and chart check flags. Every property passes straight through to its field,
 * with no validation or change notification.
 */
using System;
using Braroro.Enums;

namespace TradeApp.Models.Configuration.App
{
    internal sealed record GroupConnectionRecord
    {
        #region Fields

        Guid? connectionID = null;
        /// <summary>
        /// Defaults to int.MaxValue, so a record that was never given an order carries the largest
        /// possible order value.
        /// </summary>
        int visualOrder = int.MaxValue;
        ExchangeType? exchangeMarketDataProviderType = null;
        bool isEnabled;
        SymbolType symbolType = SymbolType.Spot;
        bool isDomChecked;
        bool isChartChecked;

        #endregion

        #region Properties

        public Guid? ConnectionId { get => connectionID; set => connectionID = value; }
        public int VisualOrder { get => visualOrder; set => visualOrder = value; }
        public ExchangeType? ExchangeMarketDataProviderType { get => exchangeMarketDataProviderType; set => exchangeMarketDataProviderType = value; }

        public bool IsEnabled { get => isEnabled; set => isEnabled = value; }

        public SymbolType SymbolType { get => symbolType; set => symbolType = value; }

        public bool IsDomChecked { get => isDomChecked; set => isDomChecked = value; }
        public bool IsChartChecked { get => isChartChecked; set => isChartChecked = value; }

        #endregion
    }
}
