namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// PlazaHistory - запрос авторизации
    /// </summary>
    internal sealed class PropBraroroHistoryClientMsgLogin : PropBraroroHistoryMessage
    {
        /// <summary>
        /// Токен авторизации
        /// </summary>
        public string? Token { get; set; }

        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        public PropBraroroHistoryClientMsgLogin()
            : base(100)
        {
        }
    }
}
