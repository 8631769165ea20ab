namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// Ответ запроса данных PlazaHistory
    /// </summary>
    internal sealed class PropBraroroHistoryServerMsgGetDataResult : PropBraroroHistoryMessage
    {
        /// <summary>
        /// Тип запрашиваемых данных (DT_TimeBaseDatesList=101, DT_TimeBaseChunk=102, DT_FixedBaseDatesList=201, DT_FixedBaseChunk=202)
        /// </summary>
        public int DataType { get; set; }

        /// <summary>
        /// ID запроса
        /// </summary>
        public string RequestID { get; set; }

        /// <summary>
        /// Признак ошибки при формировании и отправке данных сервером
        /// </summary>
        public bool IsFail { get; set; }

        /// <summary>
        /// В потоке данных нет кусков баров с указанным составным размером интервала
        /// </summary>
        public bool IsEmpty { get; set; }

        /// <summary>
        /// Текущий пакет BarData(Date/Hash)
        /// </summary>
        public string Date { get; set; }

        /// <summary>
        /// Массив данных (список начальных времен или данные кусков баров)
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Размер разбиения ответа на сегменты
        /// </summary>
        public int TotalParts { get; set; }

        /// <summary>
        /// Номер сегмента в серии разбиений
        /// </summary>
        public int PartNum { get; set; }

        /// <summary>
        /// Hash
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Кеш
        /// </summary>
        public bool Cache { get; set; }

        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        public PropBraroroHistoryServerMsgGetDataResult()
            : base(101)
        {
            // Only RequestID gets a default. Date, Hash and Data stay null unless set, as the
            // message reader sets them. With TotalParts at 1 or less, Data is already unzipped;
            // otherwise it is a raw piece still to be joined.
            RequestID = string.Empty;
        }
    }
}
