/*
 * Contract holding an optional SkiaSharp surface to render on.
 */
using SkiaSharp;

namespace TradeApp.Core.Interfaces;

internal interface IRenderContext
{
	SKSurface? Surface { get; set; }
}
