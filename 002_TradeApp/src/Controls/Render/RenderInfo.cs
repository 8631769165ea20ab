using SkiaSharp;
using TradeApp.Models;

namespace TradeApp.Controls.Render;

/// <summary>
/// Paint source of the DOM and chart render objects: each paint is made once and kept in the
/// caches of the view model (IRenderObjectModel), keyed by every property that shapes it.
/// An instance is one view's frame (RenderInfo.Frame.cs).
/// </summary>
public sealed partial class RenderInfo
{
    internal static SKPaint GetFillPaint(IRenderObjectModel model, SKColor color, bool skia = false)
        => GetFillPaint(model, color, 0f, skia);

    internal static SKPaint GetFillPaint(IRenderObjectModel model, Avalonia.Media.Color color, bool skia = false)
        => GetFillPaint(model, ToSk(color), 0f, skia);

    internal static SKPaint GetFillPaint(IRenderObjectModel model, Avalonia.Media.Color color, float w, bool skia)
        => GetFillPaint(model, ToSk(color), w, skia);

    /// <summary>A fill paint; skia turns anti-aliasing on.</summary>
    internal static SKPaint GetFillPaint(IRenderObjectModel model, SKColor color, float w, bool skia)
        => model.FillPaints.GetOrAdd((color, w, skia), static key => new SKPaint
        {
            Color = key.Item1,
            Style = SKPaintStyle.Fill,
            StrokeWidth = key.Item2,
            IsAntialias = key.Item3
        });

    internal static SKPaint GetDrawSkPaint(IRenderObjectModel model, Avalonia.Media.Color color, double w = 1, double pe = 0,
        bool antialias = false, DashStyleModel? dashStyle = null)
        => GetDrawSkPaint(model, ToSk(color), w, pe, antialias, dashStyle);

    /// <summary>
    /// A stroke paint of width w; a dash style that is not solid makes its dashes relative to the
    /// width, starting at pe plus the style's offset.
    /// </summary>
    internal static SKPaint GetDrawSkPaint(IRenderObjectModel model, SKColor color, double w = 1, double pe = 0,
        bool antialias = false, DashStyleModel? dashStyle = null)
    {
        float width = (float)w;
        float phase = (float)pe;
        var dashes = dashStyle is { IsEmpty: false } style ? style.Dashes : null;
        int dashKey = -1;
        if (dashes != null)
        {
            var hash = new HashCode();
            hash.Add(dashStyle!.Value.Offset);
            foreach (var d in dashes)
                hash.Add(d);
            dashKey = hash.ToHashCode();
        }

        return model.DrawPaints.GetOrAdd((color, width, phase, antialias, dashKey), _ =>
        {
            var paint = new SKPaint
            {
                Color = color,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = width,
                IsAntialias = antialias
            };
            if (dashes != null)
            {
                float unit = width > 0 ? width : 1f;
                var intervals = dashes.Select(d => Math.Max((float)d * unit, 0.1f)).ToArray();
                if (intervals.Length % 2 == 1)
                    intervals = intervals.Concat(intervals).ToArray();
                paint.PathEffect = SKPathEffect.CreateDash(intervals, phase + (float)dashStyle!.Value.Offset * unit);
            }

            return paint;
        });
    }

    internal static SKPaint GetTextSkPaint(IRenderObjectModel model, Avalonia.Media.Color color, double size, SKTypeface typeFace,
        string familyName)
        => GetTextSkPaint(model, ToSk(color), size, typeFace, familyName);

    /// <summary>An anti-aliased text paint of the typeface, keyed by its family, weight and slant.</summary>
    internal static SKPaint GetTextSkPaint(IRenderObjectModel model, SKColor color, double size, SKTypeface typeFace,
        string familyName)
    {
        float textSize = (float)size;
        int weight = typeFace?.FontWeight ?? (int)SKFontStyleWeight.Normal;
        var slant = typeFace?.FontSlant ?? SKFontStyleSlant.Upright;
        return model.TextPaints.GetOrAdd((color, textSize, familyName ?? string.Empty, weight, slant), _ => new SKPaint
        {
            Color = color,
            Style = SKPaintStyle.Fill,
            TextSize = textSize,
            Typeface = typeFace,
            IsAntialias = true,
            SubpixelText = true
        });
    }

    internal static SKPaint GetBlendPaint(IRenderObjectModel model, Avalonia.Media.Color color)
        => GetBlendPaint(model, ToSk(color));

    /// <summary>A paint that tints what it draws (icons) with the color.</summary>
    internal static SKPaint GetBlendPaint(IRenderObjectModel model, SKColor color)
        => model.BlendPaints.GetOrAdd((long)(uint)color, _ => new SKPaint
        {
            IsAntialias = true,
            ColorFilter = SKColorFilter.CreateBlendMode(color, SKBlendMode.SrcIn)
        });

    private static SKColor ToSk(Avalonia.Media.Color color) => new(color.R, color.G, color.B, color.A);
}
