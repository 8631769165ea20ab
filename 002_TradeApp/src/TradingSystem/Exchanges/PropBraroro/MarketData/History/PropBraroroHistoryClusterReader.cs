/*
 * Decodes a cluster-candle data block into PropBraroroHistoryCluster items, one per call of the
 * base Read loop. The block starts with a double price step. Each candle's time and prices are
 * deltas, read by PropSignedLeb128.Read, added to running totals held in fields. Because those
 * totals carry over between items, items must be read in order from the block start. Per-level
 * bid, ask and trade counts are also summed into the candle's own totals.
 */
using System;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// Читатель элементов кластерной свечи (PlazaHistory)
    /// </summary>
    internal sealed class PropBraroroHistoryClusterReader : PropBraroroHistoryReaderBase<PropBraroroHistoryCluster>
    {
        /// <summary>
        /// Read once from the block header. It stays 0 when the data is empty.
        /// </summary>
        private readonly double _step;
        /// <summary>
        /// Running tick count, starting at 0. Each candle's time is the previous time plus a read
        /// delta.
        /// </summary>
        private long _lastTimeTicks;
        /// <summary>
        /// One running price shared by open, high, low, close and every level price, never reset
        /// between candles. For example, if Close is 100 and the next delta read is +2, the first
        /// level price is 102.
        /// </summary>
        private long _lastPrice;

        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        public PropBraroroHistoryClusterReader(byte[]? data)
            : base(data)
        {
            // Empty data has no header, so skip the read rather than hit end of stream.
            if (!IsEmpty)
            {
                _step = Reader.ReadDouble();
            }
        }

        /// <summary>
        /// Десериализует элемент данных.
        /// </summary>
        protected override PropBraroroHistoryCluster ReadItem()
        {
            // Initializer members are evaluated in textual order, which fixes the wire order:
            // time, open, high, low, close, then open interest.
            var bar = new PropBraroroHistoryCluster(PropServerTimeConverter.ToUtc(ReadTime()), _step)
            {
                Open = ReadPrice(),
                High = ReadPrice(),
                Low = ReadPrice(),
                Close = ReadPrice(),
                OpenPos = checked((int)PropSignedLeb128.Read(Reader))
            };

            // Number of price levels that follow. A value outside the int range throws
            // OverflowException, which the base Read does not catch.
            var count = checked((int)PropSignedLeb128.Read(Reader));
            for (var i = 0; i < count; i++)
            {
                var item = new PropBraroroHistoryClusterItem(ReadPrice())
                {
                    Bid = checked((int)PropSignedLeb128.Read(Reader)),
                    Ask = checked((int)PropSignedLeb128.Read(Reader)),
                    Trades = checked((int)PropSignedLeb128.Read(Reader))
                };
                // A repeated level price replaces the earlier entry in Items, but its volumes are
                // still added to the candle totals.
                bar.Items[item.Price] = item;
                bar.Bid += item.Bid;
                bar.Ask += item.Ask;
                bar.Trades += item.Trades;
            }

            return bar;
        }

        private DateTime ReadTime()
        {
            _lastTimeTicks += PropSignedLeb128.Read(Reader);
            return new DateTime(_lastTimeTicks);
        }

        private int ReadPrice()
        {
            _lastPrice = checked(_lastPrice + PropSignedLeb128.Read(Reader));
            return checked((int)_lastPrice);
        }
    }
}
