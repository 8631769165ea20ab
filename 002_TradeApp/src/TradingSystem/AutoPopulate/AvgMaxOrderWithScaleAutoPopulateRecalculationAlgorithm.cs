using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.TradingSystem.AutoPopulate;

/// <summary>
/// алгоритм смешанный пересчета среднего максимального ордера со скейлом. Отказались от минималки по объему
/// </summary>
internal sealed class AvgMaxOrderWithScaleAutoPopulateRecalculationAlgorithm
{
    /// <summary>
    /// Returns the base density as three times the scaled mean of up to the ten largest money
    /// volumes among levels within 80–120% of the mid price; zero when there is no symbol or no
    /// levels qualify.
    /// </summary>
    public AutoPopulateCalculationResult Recalculate(DomViewModel dom)
    {
        Symbol? symbol = dom.Symbol;
        if (symbol == null)
        {
            return new AutoPopulateCalculationResult { BaseDensity = 0m };
        }
        
        // текущая рыночная цена
        long marketPrice = (dom.BestAsk + dom.BestBid) / 2;
        
        // диапазон пересчета и учета средних лимиток - по текущей рыночной цене и настройке рэнджа в процентах
        long rangeUp = (long)(marketPrice * 120L / 100d);
        // For a mid price of 1000 the window is 800 to 1200; levels outside it are ignored.
        long rangeDown = (long)(marketPrice * 80L / 100d);

        // берем все лимитки, остальные не нужны - в лимитках сохраняется рыночная стоимость
        List<System.Int128> limits;
        // The lock keeps other code that takes the same lock away from the book while levels are
        // collected; the helper retries on its own anyway.
        lock (dom.OrderBookSyncRoot)
        {
            limits = GetLimitsOnRange(dom, 10, rangeDown, rangeUp);
        }
        if (limits.Count == 0)
        {
            return new AutoPopulateCalculationResult { BaseDensity = 0m };
        }

        System.Int128 res = 0;

        foreach (var limit in limits)
        {
            // Checked addition throws OverflowException rather than wrapping if the sum exceeds
            // Int128.
            res = checked(res + limit);
        }
        
        // middle value (avgMargetPriceValue) - то есть среднее арифметическое лимиток
        System.Int128 middleValue = res / limits.Count;
        // Converts the averaged raw money value by the symbol's MoneySizeCount before it becomes a
        // decimal.
        System.Int128 scale = LongUtility.ScaleValue(middleValue, symbol.MoneySizeCount, 0);
        
        // The cast to decimal throws OverflowException if the scaled value is beyond decimal
        // range.
        decimal result = 3m * (decimal)scale;
        return new AutoPopulateCalculationResult { BaseDensity = result };
    }


    // берем верхние значения за диапазоном
    private static List<System.Int128> GetLimitsOnRange(DomViewModel dom, int limitValuesCount, long rangeDown, long rangeUp)
    {
        // Stays null only when all three copy attempts throw, which makes the method return an
        // empty list.
        List<BidRange>? bids = null;
        List<AskRange>? asks = null;

        // примитивный спинлок на 3 попытки, если не удалось - вернем пустой массив, чтобы механика в dom view могла намерить заново
        for (int i = 0; i < 3; i++)
        {
            try
            {
                bids = dom.Bids.Values.ToList();
                asks = dom.Asks.Values.ToList();
            }
            catch (Exception)
            {
                // Brief spin then yield before the next attempt, so concurrent writers can finish;
                // after the third failure the loop exits with null lists.
                Thread.SpinWait(64);
                Thread.Sleep(1);
                continue;
            }

            break;
        }

        if (bids == null || asks == null)
        {
            return [];
        }

        // Fixed buffer holding the largest values seen so far; maxItemIndex is where the smallest
        // of them sits, so it is the slot to replace.
        System.Int128[] values = new System.Int128[limitValuesCount];
        int itemsCount = 0;
        System.Int128 minValue = System.Int128.MaxValue;
        int maxItemIndex = -1;

        // считываем значения c бидов и аксов - за пределами рэнджа не учитываем
        var bidsFilter = bids.Where(b => rangeDown <= b.StartPrice);
        // Bids are kept only from the lower bound up and asks only up to the upper bound, so each
        // side is clipped on the far side of the mid price.
        var asksFilter = asks.Where(a => a.StartPrice <= rangeUp);

        foreach (var bid in bidsFilter)
        {
            Add(bid.VolumeVoluneInMoney);
        }

        foreach (var ask in asksFilter)
        {
            Add(ask.VolumeVoluneInMoney);
        }

        // если ничего не накопилось, то отдаем пустой массив
        if (itemsCount == 0)
            return [];

        // возвращаем массив
        return values[..itemsCount].ToList();

        // Keeps the top limitValuesCount values: while filling it tracks the minimum, and once
        // full a new value replaces the minimum only if strictly larger.
        void Add(System.Int128 v)
        {
            if (itemsCount < limitValuesCount)
            {
                // массив еще не заполнен
                values[itemsCount] = v;
                if (v < minValue)
                {
                    minValue = v;
                    maxItemIndex = itemsCount;
                }

                itemsCount++;
            }
            else
            {
                // массив заполнен
                if (v <= minValue) 
                    return;
                    
                // Overwrite the current smallest, then rescan all slots to find the new smallest.
                values[maxItemIndex] = v;

                // пересчитываем минимальное значение
                minValue = values[0];
                maxItemIndex = 0;
                    
                for (int i = 1; i < limitValuesCount; i++)
                {
                    if (values[i] >= minValue) 
                        continue;
                        
                    minValue = values[i];
                    maxItemIndex = i;
                }
            }
        }
    }
}
