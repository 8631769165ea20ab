/*
 * Pairs a colour with a single SolidColorBrush made from it when the struct is built. Equality
 * compares only the colour.
 */
using System;
using Avalonia.Media;

namespace TradeApp.Models;

readonly struct DefaultColor(Color color)
{
    public Color Color => color;
    public SolidColorBrush Brush => brush;
    private readonly SolidColorBrush brush = new(color);
    
    public override bool Equals(object obj) => obj is DefaultColor dc && Color.Equals(dc.Color);
    public override int GetHashCode() => HashCode.Combine(Color);
}
