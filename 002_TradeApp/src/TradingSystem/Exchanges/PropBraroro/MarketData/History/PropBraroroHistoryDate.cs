namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// Дата PlazaHistory
    /// </summary>
    internal sealed class PropBraroroHistoryDate
    {
        /// <summary>
        /// Дата (ГГГГММДД)
        /// </summary>
        public string Date { get; set; }

        /// <summary>
        /// Hash для проверки срока годности кэшированных файлов
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        public PropBraroroHistoryDate()
        {
            Date = string.Empty;
            Hash = string.Empty;
        }
    }
}
