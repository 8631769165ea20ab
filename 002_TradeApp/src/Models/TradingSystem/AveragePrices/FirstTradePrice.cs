/*
 * Computes the average position price from the open trades, kept in first-in first-out order.
 * NewTrade runs the base handling and then enqueues the trade. DecreaseQuantity takes quantity off
 * the oldest trades first, and UpdatePrice averages whatever remains through the base
 * GetAverageByTrades.
 */
using System.Collections.Generic;

namespace TradeApp.Models.TradingSystem.AveragePrices;

/// <summary>
/// Расчет средней цены позиции на основе первого исполнения в позиции
/// </summary>
internal sealed class FirstTradePrice : AveragePriceBase
{
    private Queue<Trade> _trades;

    public Queue<Trade> Trades
    {
        get => _trades;
        set => _trades = value;
    }

    public override void UpdatePrice()
    {
        Price = GetAverageByTrades(Trades.ToArray());
    }

    public override void NewTrade(Trade execution, bool needClear = false)
    {
        base.NewTrade(execution, needClear);

        Trades.Enqueue(execution);
    }

    public override void Clear()
    {
        base.Clear();
        Trades.Clear();
    }

    public override void Reset()
    {
        Clear();
    }

    public override void DecreaseQuantity(long quantity, long sizeStep, long price)
    {
        // A decrease larger than all open quantity stops once the queue is empty, and the excess
        // is ignored.
        while (quantity > 0 && Trades.Count > 0)
        {
            var trade = Trades.Peek();

            if (trade.Quantity > quantity)
            {
                // The oldest trade is reduced in place; from trades 5 and 3, a decrease of 6
                // removes the 5 and leaves the 3 at 2, which is then dropped if 2 is below
                // sizeStep.
                trade.Quantity -= quantity;
                quantity = 0;

                if (trade.Quantity < sizeStep)
                {
                    Trades.Dequeue();
                }
            }
            else
            {
                quantity -= trade.Quantity;
                Trades.Dequeue();
            }
        }
    }

    public FirstTradePrice()
    {
        _trades = new Queue<Trade>();
    }
}
