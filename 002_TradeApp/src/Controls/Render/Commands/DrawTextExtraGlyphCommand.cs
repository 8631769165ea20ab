/*
 * Draws and measures text whose characters may be missing from the paint's typeface by splitting
 * the string into runs that share one typeface and drawing each run as its own text blob. For each
 * character the paint's typeface is tried first, then Inter Regular from the Avalonia.Fonts.Inter
 * assets, then a CJK font collection from the program's special font folder. Layouts for strings
 * up to 256 characters are kept in a per-thread cache keyed by text and font key, while longer
 * strings are built, used and disposed within the call. Add either draws straight into a
 * CanvasCommandList's canvas or queues a command whose Execute calls Draw later.
 */
using System;
using System.Collections.Generic;
using Avalonia.Platform;
using SkiaSharp;
using TradeApp.Core.Utils;

namespace TradeApp.Controls.Render.Commands;

public sealed class DrawTextExtraGlyphCommand : IRenderCommand
{
    /// <summary>
    /// Strings longer than this skip the cache entirely: they are laid out, used and disposed
    /// within the call and counted as uncached.
    /// </summary>
    private const int CACHE_MAX_CHARS = 256;

    /// <summary>
    /// Loaded on first use and only consulted when neither the paint's typeface nor the Inter
    /// fallback has the glyph.
    /// </summary>
    private static readonly Lazy<SKTypeface?> MonoFallback = new(LoadMonoFallback);

    private static readonly Lazy<SKTypeface?> RobotoFallback = new(LoadRobotoFallback);

    /// <summary>
    /// Each thread builds its own layouts, so cached blobs are never shared across threads;
    /// ReleaseThreadCache drops only the calling thread's copy.
    /// </summary>
    [ThreadStatic]
    private static TextCache<TextLayout>? _glyphCache;

    private readonly string _text;
    private readonly SKPaint _paint;
    private readonly float _x;
    private readonly float _y;
    private readonly bool _isCenter;


    public DrawTextExtraGlyphCommand(string text, float x, float y, SKPaint paint, bool isCenter = false)
    {
        _text = text;
        _paint = paint;

        _x = x;
        _y = y;

        _isCenter = isCenter;
    }

    /// <summary>
    /// Created lazily on the calling thread; the eviction callback disposes a layout's blobs when
    /// it leaves the cache.
    /// </summary>
    private static TextCache<TextLayout> GlyphCache =>
        _glyphCache ??= new(1024, 1048576L, static layout => layout.Dispose());

    /// <summary>
    /// Returns the summed width of all runs, and the layout is cached, so a later Draw of the same
    /// text with an equal font key reuses it; empty text builds an empty layout of width 0.
    /// </summary>
    public static float MeasureText(string text, SKPaint paint)
    {
        if (text.Length > CACHE_MAX_CHARS)
        {
            GlyphCache.RecordUncached();
            using var layout = BuildLayout(text, paint);
            return layout.Width;
        }

        var cached = GetCachedLayout(text, paint);
        return cached.Width;
    }

    public void Execute(SKCanvas canvas)
    {
        Draw(canvas, _text, _x, _y, _paint, _isCenter);
    }

    /// <summary>
    /// For a CanvasCommandList the text is drawn at once, or dropped when no canvas is available,
    /// and nothing is queued; any other list gets a command for later Execute.
    /// </summary>
    internal static void Add(List<IRenderCommand> res, string text, float x, float y, SKPaint paint,
        bool isCenter = false)
    {
        if (res is CanvasCommandList state)
        {
            if (state.TryGetCanvas(out var canvas))
            {
                Draw(canvas, text, x, y, paint, isCenter);
            }

            return;
        }

        res.Add(new DrawTextExtraGlyphCommand(text, x, y, paint, isCenter));
    }

    /// <summary>
    /// Null or empty text draws nothing and never touches the cache.
    /// </summary>
    internal static void Draw(SKCanvas canvas, string text, float x, float y, SKPaint paint, bool isCenter = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (text.Length > CACHE_MAX_CHARS)
        {
            GlyphCache.RecordUncached();
            using var layout = BuildLayout(text, paint);
            DrawLayout(canvas, layout, x, y, paint, isCenter);
            return;
        }

        var cached = GetCachedLayout(text, paint);
        DrawLayout(canvas, cached, x, y, paint, isCenter);
    }

    internal static TextCacheStatistics TakeStatistics()
    {
        // Returns default when this thread never created a cache.
        return _glyphCache?.TakeStatistics() ?? default;
    }

    internal static void ReleaseThreadCache()
    {
        // Detaches this thread's cache, so the next draw or measure on this thread starts with a
        // fresh, empty one.
        _glyphCache?.Clear();
        _glyphCache = null;
    }

    private static void DrawLayout(SKCanvas canvas, TextLayout layout, float x, float y, SKPaint paint, bool isCenter)
    {
        // Centring uses the whole layout width, and so does the paint's own alignment when
        // centring is not requested.
        var currentX = isCenter ? x - layout.Width / 2f : x;
        var align = paint.TextAlign;

        // Example: layout width 80, x 100 and isCenter give a pen start of 60, and a run at offset
        // 30 is drawn at 90.
        foreach (var segment in layout.Segments)
        {
            // Runs without a blob are skipped and drawn as nothing.
            if (segment.Blob == null)
            {
                continue;
            }

            var drawX = currentX + segment.Offset;
            if (!isCenter && align == SKTextAlign.Center)
            {
                drawX -= layout.Width * 0.5f;
            }
            else if (!isCenter && align == SKTextAlign.Right)
            {
                drawX -= layout.Width;
            }

            canvas.DrawText(segment.Blob, drawX, y, paint);
        }
    }

    private static TextLayout GetCachedLayout(string text, SKPaint paint)
    {
        var cache = GlyphCache;
        // Pairing the text with the paint's font key keeps the same string in another font as a
        // separate entry.
        var key = (text, TextFontKey.Get(paint));

        if (cache.TryGet(key, out var cached))
        {
            return cached;
        }

        cached = BuildLayout(text, paint);
        // The size charged to the cache is estimated from text length and run count.
        cache.Add(key, cached,
            TextCache<TextLayout>.EstimateBytes(text, cached.Segments.Length));
        return cached;
    }

    /// <summary>
    /// Walks the string one UTF-16 char at a time, picks a typeface for each and closes a run
    /// whenever the typeface changes. Example: "AB日" with a base typeface lacking 日 gives run "AB"
    /// at offset 0 and run "日" at the measured width of "AB".
    /// </summary>
    private static TextLayout BuildLayout(string text, SKPaint paint)
    {
        var baseTypeface = paint.Typeface;
        var segments = new List<TextSegment>();
        var x = 0f;
        var offset = 0;
        SKTypeface? activeTypeface = null;

        // One font derived from the paint serves every run; AppendSegment swaps its typeface
        // before each run.
        using var font = paint.ToFont();

        for (var i = 0; i < text.Length; i++)
        {
            var codePoint = text[i];
            var typeface = HasGlyph(baseTypeface, codePoint) ? baseTypeface : GetFallbackTypeface(codePoint);

            if (activeTypeface == null)
            {
                activeTypeface = typeface;
                offset = i;
            }
            else if (typeface != activeTypeface)
            {
                x = AppendSegment(
                    segments,
                    font,
                    paint,
                    text[offset..i],
                    activeTypeface,
                    x);

                activeTypeface = typeface;
                offset = i;
            }
        }

        // Flushes the last run, since the loop only emits a run when the typeface changes.
        if (activeTypeface != null && offset < text.Length)
        {
            x = AppendSegment(
                segments,
                font,
                paint,
                text[offset..],
                activeTypeface,
                x);
        }

        return new TextLayout(segments.ToArray(), x);
    }

    /// <summary>
    /// Records the run's blob at the current pen position and returns the pen advanced by the run's
    /// measured width.
    /// </summary>
    private static float AppendSegment(
        List<TextSegment> segments,
        SKFont font,
        SKPaint paint,
        string segmentText,
        SKTypeface typeface,
        float x)
    {
        font.Typeface = typeface;

        segments.Add(new TextSegment(
            SKTextBlob.Create(segmentText, font)!,
            x,
            font.MeasureText(segmentText)));

        return x + font.MeasureText(segmentText, paint);
    }

    private static SKTypeface? LoadMonoFallback()
    {
        return SKTypeface.FromStream(
            AssetLoader.Open(new Uri(Path.Combine(FontsUtility.SpecialFontDir, "NotoSansCJK-Regular.ttc"))));
    }

    private static SKTypeface? LoadRobotoFallback()
    {
        // Roboto is not shipped with the program; Inter (Avalonia.Fonts.Inter) stands in for it.
        return SKTypeface.FromStream(
            AssetLoader.Open(new Uri("avares://Avalonia.Fonts.Inter/Assets/Inter-Regular.ttf")));
    }

    /// <summary>
    /// The CJK fallback is returned without a glyph check, so characters missing from every
    /// typeface still land in a run using it.
    /// </summary>
    private static SKTypeface GetFallbackTypeface(int codePoint)
    {
        var fallback = RobotoFallback.Value!;

        if (HasGlyph(fallback, codePoint))
        {
            return fallback;
        }

        return MonoFallback.Value!;
    }

    private static bool HasGlyph(SKTypeface? typeface, int codePoint)
    {
        // Glyph id 0 means the typeface has no glyph; a null typeface counts as lacking every
        // glyph, which sends every character to the fallbacks.
        return typeface != null && typeface.GetGlyph(codePoint) != 0;
    }

    private readonly record struct TextSegment(SKTextBlob? Blob, float Offset, float AlignWidth);

    /// <summary>
    /// Owns its run blobs, which are disposed by the cache's eviction callback or by the using
    /// block for uncached strings.
    /// </summary>
    private sealed record TextLayout(TextSegment[] Segments, float Width) : IDisposable
    {
        public void Dispose()
        {
            foreach (var segment in Segments)
            {
                segment.Blob?.Dispose();
            }
        }
    }
}
