namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// Запрос показателей рыночного объема PlazaHistory
    /// </summary>
    internal sealed class PropBraroroHistoryGetDataRequest
    {
        /// <summary>
        /// Тип запрашиваемых данных
        /// </summary>
        public int DataType { get; set; }

        /// <summary>
        /// ID запроса
        /// </summary>
        public string? RequestID { get; set; }

        /// <summary>
        /// ID торгового инструмента
        /// </summary>
        public string? SymbolID { get; set; }

        /// <summary>
        /// Размер базового временного интервала
        /// </summary>
        public int CycleBase { get; set; }

        /// <summary>
        /// Количество базовых интервалов
        /// </summary>
        public int CycleRepeat { get; set; }

        /// <summary>
        /// Для запросов данных первой части списка кусков баров - "0", для запросов данных второй и последующих частей - шаблонная строка
        /// </summary>
        public string? Dates { get; set; }

        /// <summary>
        /// Создает запрос списка дат кластерных свечей.
        /// </summary>
        public static PropBraroroHistoryGetDataRequest GetClusterDates(string id, string symbolId, int cycleBase, int cycleRepeat)
        {
            // 101 asks for the cluster date list. Dates stays null, and the writer sends it as an
            // empty string.
            return new PropBraroroHistoryGetDataRequest
            {
                DataType = 101,
                RequestID = id,
                SymbolID = symbolId,
                CycleBase = cycleBase,
                CycleRepeat = cycleRepeat
            };
        }

        /// <summary>
        /// Создает запрос данных кластерных свечей.
        /// </summary>
        public static PropBraroroHistoryGetDataRequest GetClusterData(string id, string symbolId, int cycleBase, int cycleRepeat, string dates)
        {
            // 102 asks for cluster chunks. dates is sent as given: "0" for the first part,
            // otherwise the string built from chunk numbers not yet loaded.
            return new PropBraroroHistoryGetDataRequest
            {
                DataType = 102,
                RequestID = id,
                SymbolID = symbolId,
                CycleBase = cycleBase,
                CycleRepeat = cycleRepeat,
                Dates = dates
            };
        }

        /// <summary>
        /// Создает запрос списка дат фиксированных свечей.
        /// </summary>
        public static PropBraroroHistoryGetDataRequest GetBarDates(string id, string symbolId, int cycleBase, int cycleRepeat)
        {
            // 201 asks for the fixed-bar date list. As with 101, Dates stays null and goes out as
            // an empty string.
            return new PropBraroroHistoryGetDataRequest
            {
                DataType = 201,
                RequestID = id,
                SymbolID = symbolId,
                CycleBase = cycleBase,
                CycleRepeat = cycleRepeat
            };
        }

        /// <summary>
        /// Создает запрос данных фиксированных свечей.
        /// </summary>
        public static PropBraroroHistoryGetDataRequest GetBarData(string id, string symbolId, int cycleBase, int cycleRepeat, string dates)
        {
            // 202 asks for fixed-bar chunks; dates follows the same rule as for 102.
            return new PropBraroroHistoryGetDataRequest
            {
                DataType = 202,
                RequestID = id,
                SymbolID = symbolId,
                CycleBase = cycleBase,
                CycleRepeat = cycleRepeat,
                Dates = dates
            };
        }
    }
}
