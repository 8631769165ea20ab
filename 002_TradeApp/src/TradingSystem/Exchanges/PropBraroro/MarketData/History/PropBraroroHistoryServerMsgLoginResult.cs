namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// PlazaHistory - ответ запроса авторизации
    /// </summary>
    internal sealed class PropBraroroHistoryServerMsgLoginResult : PropBraroroHistoryMessage
    {
        /// <summary>
        /// Признак верной авторизации
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Сообщение сервера при неверной авторизации
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        public PropBraroroHistoryServerMsgLoginResult()
            : base(100)
        {
        }
    }
}
