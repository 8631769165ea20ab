namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// PlazaHistory - неизвестное сообщение
    /// </summary>
    internal sealed class PropBraroroHistoryServerMsgUnknown : PropBraroroHistoryMessage
    {
        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        public PropBraroroHistoryServerMsgUnknown(byte msgType)
            : base(msgType)
        {
        }
    }
}
