/*
 * Exposes four concurrent caches of SKPaint objects. Three are keyed by tuples that begin with an
 * SKColor and one by a long, so equal keys share one paint.
 */
using System.Collections.Concurrent;

using SkiaSharp;

namespace TradeApp.Controls.Render;

public interface IRenderObjectModel
{
    ConcurrentDictionary<(SKColor, float, float, bool, int), SKPaint> DrawPaints { get; }
    ConcurrentDictionary<(SKColor, float, string, int, SKFontStyleSlant), SKPaint> TextPaints { get; }
    ConcurrentDictionary<(SKColor, float, bool), SKPaint> FillPaints { get; }
    ConcurrentDictionary<long, SKPaint> BlendPaints { get; }
}
