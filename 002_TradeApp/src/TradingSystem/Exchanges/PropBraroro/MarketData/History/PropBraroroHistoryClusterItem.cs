namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// PlazaHistory кластерная свеча - уровень
    /// </summary>
    internal sealed class PropBraroroHistoryClusterItem
    {
        /// <summary>
        /// Цена уровня (integer price)
        /// </summary>
        public int Price { get; set; }

        /// <summary>
        /// Объём bid (integer volume)
        /// </summary>
        public int Bid { get; set; }

        /// <summary>
        /// Объём ask (integer volume)
        /// </summary>
        public int Ask { get; set; }

        /// <summary>
        /// Количество сделок
        /// </summary>
        public int Trades { get; set; }

        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        public PropBraroroHistoryClusterItem(int price)
        {
            // Price doubles as the key in the cluster's Items; Bid, Ask and Trades stay zero until
            // the reader sets them.
            Price = price;
        }
    }
}
