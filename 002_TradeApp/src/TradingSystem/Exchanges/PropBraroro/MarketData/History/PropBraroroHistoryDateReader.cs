namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// Читатель элементов списка дат PlazaHistory
    /// </summary>
    internal sealed class PropBraroroHistoryDateReader : PropBraroroHistoryReaderBase<PropBraroroHistoryDate>
    {
        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        public PropBraroroHistoryDateReader(byte[]? data)
            : base(data)
        {
        }

        /// <summary>
        /// Десериализует элемент данных.
        /// </summary>
        protected override PropBraroroHistoryDate ReadItem()
        {
            // Each item is two length-prefixed strings, Date then Hash; swapping the reads would
            // mix up the fields.
            return new PropBraroroHistoryDate
            {
                Date = Reader.ReadString(),
                Hash = Reader.ReadString()
            };
        }
    }
}
