namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// Базовый тип сообщения PlazaHistory
    /// </summary>
    internal abstract class PropBraroroHistoryMessage
    {
        private readonly byte _type;

        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        protected PropBraroroHistoryMessage(byte msgType)
        {
            // This byte goes first on the wire and is what the reader switches on: 100 for login,
            // 101 for data.
            _type = msgType;
        }

        /// <summary>
        /// Тип сообщения
        /// </summary>
        public byte MsgType => _type;
    }
}
