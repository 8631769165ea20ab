/*
 * Deal-circle sizing options: quantity limits, a radius range and similarity grouping, all hidden
 * from property grids. Clone copies every stored value into a new instance. MaxSize is derived as
 * twice MaxRadius, so it needs no copy.
 */
namespace TradeApp.Windows.DOM.Elements.Deals;

using System;
using System.ComponentModel;

internal sealed class DealsSettings
    : ICloneable
{
    [Browsable(false)]
    public int SpanSimilar { get; set; } = 1;

    [Browsable(false)]
    public long MinQuantity { get; set; } = 0;

    [Browsable(false)]
    public int MinRadius { get; set; } = 0;

    [Browsable(false)]
    public int MaxRadius { get; set; } = 0;

    [Browsable(false)]
    public int CountSimilar { get; set; } = 0;

    //свойства диапазонов
    [Browsable(false)]
    public int MaxSize => MaxRadius * 2;

    [Browsable(false)]
    public long MaxQuantity { get; set; } = 0;

    public object Clone() => new DealsSettings
    {
        SpanSimilar = this.SpanSimilar,
        CountSimilar = this.CountSimilar,
        MaxQuantity = this.MaxQuantity,
        MinQuantity = this.MinQuantity,
        MaxRadius = this.MaxRadius,
        MinRadius = this.MinRadius
    };
}
