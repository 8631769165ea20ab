/*
 * Pairs a SkiaSharp paint with a font family name; both are fixed once construction or object
 * initialization ends.
 */
using SkiaSharp;

namespace TradeApp.Core.Render;

internal sealed class CustomTextPainter(SKPaint painter, string fontFamily)
{
    public SKPaint Painter { get; init; } = painter;
    
    public string FontFamily { get; init; } = fontFamily;
}
