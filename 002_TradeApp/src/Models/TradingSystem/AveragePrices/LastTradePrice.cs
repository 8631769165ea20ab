/*
 * Computes the average position price from the open trades, kept in last-in first-out order.
 * NewTrade runs the base handling and then pushes the trade. DecreaseQuantity takes quantity off
 * the newest trades first, and UpdatePrice averages whatever remains through the base
 * GetAverageByTrades.
 */
using System.Collections.Generic;

namespace TradeApp.Models.TradingSystem.AveragePrices;

/// <summary>
/// Расчет средней цены позиции на основе последнего исполнения в позиции
/// </summary>
internal sealed class LastTradePrice : AveragePriceBase
{
    private Stack<Trade> _trades;

    public Stack<Trade> Trades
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

        Trades.Push(execution);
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
        // A decrease larger than all open quantity stops once the stack is empty, and the excess
        // is ignored.
        while (quantity > 0 && Trades.Count > 0)
        {
            // We need to close positions in the reverse order (from the most recent ones)

            var trade = Trades.Peek();

            if (trade.Quantity > quantity)
            {
                // The newest trade is reduced in place; from trades 5 then 3, a decrease of 4
                // removes the 3 and leaves the 5 at 4, which is then dropped if 4 is below
                // sizeStep.
                trade.Quantity -= quantity;
                quantity = 0;

                if (trade.Quantity < sizeStep)
                {
                    Trades.Pop();
                }
            }
            else
            {
                quantity -= trade.Quantity;
                Trades.Pop();
            }
        }
    }

    public LastTradePrice()
    {
        _trades = new Stack<Trade>();
    }
}
