/*
 * Chart view model whose timeframe is a KlineIntervalType, with the list of intervals it supports
 * and a method to change it.
 */
using System.Collections.Generic;
using Braroro.Enums;

namespace TradeApp.Core.Interfaces
{
    internal interface IChartViewModel
    {
        KlineIntervalType TimeFrame { get; set; }
        List<KlineIntervalType> SupportedIntervalTypes { get; }
        void ChangeTimeFrame(KlineIntervalType newTimeFrame);
    }
}
