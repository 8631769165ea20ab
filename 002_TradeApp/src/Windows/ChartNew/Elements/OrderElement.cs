/*
 * Declares an internal sealed class whose only member is an empty parameterless constructor, so
 * instances carry no state.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using NLog;
using SkiaSharp;
using Svg.Skia;
using TradeApp.Controls.Render.Commands;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;

namespace TradeApp.Windows.ChartNew.Elements
{
    internal sealed class OrderElement
    {
        public OrderElement()
        {
        }
    }
}
