namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// PlazaHistory - запрос загрузки истории
    /// </summary>
    internal sealed class PropBraroroHistoryClientMsgGetData : PropBraroroHistoryMessage
    {
        /// <summary>
        /// Тип запрашиваемых данных (DT_TimeBaseDatesList=101, DT_TimeBaseChunk=102, DT_FixedBaseDatesList=201, DT_FixedBaseChunk=202)
        /// </summary>
        public int DataType { get; set; }

        /// <summary>
        /// ID запроса
        /// </summary>
        public string? RequestID { get; set; }

        /// <summary>
        /// ID торгового инструмента для которого запрашиваются данные
        /// </summary>
        public string? SymbolID { get; set; }

        /// <summary>
        /// Размер базового временного интервала, мс
        /// </summary>
        public int CycleBase { get; set; }

        /// <summary>
        /// Количество базовых интервалов, из которых формируется агрегированный интервал
        /// </summary>
        public int CycleRepeat { get; set; }

        /// <summary>
        /// Для запросов данных первой части списка кусков баров - "0", для запросов данных второй и последующих частей - шаблонная строка,
        /// сформированная из списка поступивших в компонент PlazaHistory от сервера номеров кусков баров¸ доступных к запросу и еще не загруженных
        /// </summary>
        public string? Dates { get; set; }

        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        public PropBraroroHistoryClientMsgGetData()
            : base(101)
        {
        }
    }
}
