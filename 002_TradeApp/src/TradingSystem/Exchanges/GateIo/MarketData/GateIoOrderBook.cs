/*
 * Gate.io order book that checks each incremental update against LastSequenceNumber before it is
 * applied. A negative sequence number means no valid book is held, so a REST restore is run first.
 * Once a book exists, updates must cover the next expected id. Stale updates are dropped, and a
 * gap sets off another restore.
 */
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;

namespace TradeApp.TradingSystem.Exchanges.GateIo.MarketData;

// https://www.gate.com/docs/developers/futures/ws/en/#futures-orderbook-snapshot-notification
// https://www.gate.com/docs/developers/futures/ws/en/#futures-incremental-order-book-notification
// https://www.gate.com/docs/developers/delivery/ws/en/#orderbook-snapshot-notification
// https://www.gate.com/docs/developers/delivery/ws/en/#incremental-order-book-notification
sealed class GateIoOrderBook(Symbol symbol) : OrderBook(symbol)
{
    /// <summary>
    /// The snapshot reports LastSequenceNumber as its LastUpdateId and carries the current Asks and
    /// Bids.
    /// </summary>
    public override OrderBookUpdate GetCurrentSnapshot()
    {
        return new GateIoOrderBookUpdate()
        {
            LastUpdateId = LastSequenceNumber,
            Asks = Asks,
            Bids = Bids,
            IsSnapshot = true,
        };
    }
    
    protected override async Task<bool> DiffValidateAsync(OrderBookUpdate updateData)
    {
        // Processing is paused during the restore. If the restore fails, the sequence number is
        // set back to -1 and processing resumes. The update that triggered this is never applied.
        if (LastSequenceNumber < 0)
        {
            StopProcess(true);
            if (!await RestoreOrderBookAsync().ConfigureAwait(false))
            {
                LastSequenceNumber = -1;
                StartProcess();
            }
            
            return false;
        }
        
        // Update types from other exchanges are rejected.
        if (updateData is not GateIoOrderBookUpdate binanceUpdateData) return false;

        // Ждать, если у нас есть пробелы и недостающие обновления все еще загружаются
        while (LastSequenceNumber > 0 && LastSequenceNumber + 1 < binanceUpdateData.FirstUpdateId)
        {
            await Task.Delay(500).ConfigureAwait(false);
            await RestoreOrderBookAsync(OrderBookRestoreReasons.InvalidIncrement).ConfigureAwait(false);
        }

        // Example with LastSequenceNumber 100: an update with ids 95 to 105 covers 101 and is
        // accepted as the first increment. One starting at 102 is rejected until a covering update
        // arrives.
        if (!FirstIncrementSet)
        {
            if (LastSequenceNumber == 0 ||
                binanceUpdateData.FirstUpdateId <= LastSequenceNumber + 1
                && binanceUpdateData.LastUpdateId >= LastSequenceNumber + 1)
            {
                FirstIncrementSet = true;
            }
            else
            {
                return false;
            }
        }

        // Updates ending at or before the current sequence number are already reflected in the
        // book and are discarded.
        if (binanceUpdateData.LastUpdateId < LastSequenceNumber + 1) return false;

        // A first id beyond the next expected one means updates were lost, so the book is restored
        // and this update is discarded.
        if (binanceUpdateData.FirstUpdateId > LastSequenceNumber + 1)
        {
            await RestoreOrderBookAsync(OrderBookRestoreReasons.InvalidFirstIncrement)
                .ConfigureAwait(false);
            
            return false;
        }

        return true;
    }
}
