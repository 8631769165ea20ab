using System;
using System.Collections.Generic;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// Кластерная свеча (PlazaHistory)
    /// </summary>
    internal sealed class PropBraroroHistoryCluster
    {
        /// <summary>
        /// Шаг цены
        /// </summary>
        public double Step { get; set; }

        /// <summary>
        /// Время свечи (UTC)
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Цена открытия (integer price)
        /// </summary>
        public int Open { get; set; }

        /// <summary>
        /// Максимальная цена (integer price)
        /// </summary>
        public int High { get; set; }

        /// <summary>
        /// Минимальная цена (integer price)
        /// </summary>
        public int Low { get; set; }

        /// <summary>
        /// Цена закрытия (integer price)
        /// </summary>
        public int Close { get; set; }

        /// <summary>
        /// Объем bid (integer volume sum)
        /// </summary>
        public int Bid { get; set; }

        /// <summary>
        /// Объем ask (integer volume sum)
        /// </summary>
        public int Ask { get; set; }

        /// <summary>
        /// Количество сделок
        /// </summary>
        public int Trades { get; set; }

        /// <summary>
        /// Открытый интерес
        /// </summary>
        public int OpenPos { get; set; }

        /// <summary>
        /// Уровни кластерной свечи
        /// </summary>
        public Dictionary<int, PropBraroroHistoryClusterItem> Items { get; set; }

        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        public PropBraroroHistoryCluster(DateTime time, double step)
        {
            // Step is stored as given; the integer prices on the bar and its levels are not scaled
            // by it here.
            Step = step;
            // Time is expected in UTC already; the reader converts server time before calling this
            // constructor.
            Time = time;
            // Levels are keyed by integer price, so a repeated price replaces the earlier level.
            // Bid, Ask and Trades start at zero and are summed by the reader.
            Items = new Dictionary<int, PropBraroroHistoryClusterItem>();
        }
    }
}
