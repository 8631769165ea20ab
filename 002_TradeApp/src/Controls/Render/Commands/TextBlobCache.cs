/*
 * Caches SkiaSharp text blobs and widths for each thread, keyed by the text and a font key taken
 * from the paint, so repeated draws and measurements of the same string skip shaping. DrawText
 * fills a blob and its width on first draw, while MeasureText fills a separate width on first
 * measure, and the two can share one entry. Strings longer than the cache's text limit bypass it
 * and are only counted. Each thread builds its own cache on first use; ReleaseThreadCache disposes
 * that thread's blobs and drops the cache, and TakeStatistics reads and resets its counters.
 */
using SkiaSharp;
using System;

namespace TradeApp.Controls.Render.Commands;

internal static class TextBlobCache
{
    internal const int MaxCount = 8_192;

    [ThreadStatic]
    private static TextCache<Text>? cache;
    /// <summary>
    /// Creates this thread's cache on first use, limited to MaxCount entries and 4,194,304
    /// estimated bytes; every evicted or cleared entry disposes its blob.
    /// </summary>
    private static TextCache<Text> Cache => cache ??= new(MaxCount, 4_194_304, blob => blob.Blob?.Dispose());

    internal static void DrawText(SKCanvas canvas, string text, float x, float y, SKPaint paint, SKTextAlign textAlign)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Long strings get a temporary blob that is disposed right after the draw.
        if (text.Length > TextCache<Text>.MaxTextLength)
        {
            Cache.RecordUncached();
            using var cachedFont = paint.ToFont();
            using var dynamicBlob = SKTextBlob.Create(text, cachedFont);
            DrawText(canvas, dynamicBlob,
                     cachedFont.MeasureText(text), x, y, paint, textAlign);
            return;
        }

        var entry = Get(text, paint);
        // An entry may already exist from MeasureText with no blob, so Initialized, not the
        // entry's presence, decides whether to shape.
        if (!entry.Initialized)
        {
            using var measuredFont = paint.ToFont();
            entry.Blob = SKTextBlob.Create(text, measuredFont);
            entry.Width = measuredFont.MeasureText(text);
            entry.Initialized = true;
        }

        DrawText(canvas, entry.Blob, entry.Width, x, y, paint, textAlign);
    }

    internal static float MeasureText(string text, SKPaint paint)
    {
        if (text is null)
        {
            return paint.MeasureText(text);
        }

        if (text.Length > TextCache<Text>.MaxTextLength)
        {
            Cache.RecordUncached();
            return paint.MeasureText(text);
        }

        var entry = Get(text, paint);
        // NaN marks a width not yet measured; it is kept apart from Width because it comes from
        // the paint rather than the font.
        if (float.IsNaN(entry.MeasuredWidth))
        {
            entry.MeasuredWidth = paint.MeasureText(text);
        }
        return entry.MeasuredWidth;
    }

    internal static TextCacheStatistics TakeStatistics() => cache?.TakeStatistics() ?? default;

    internal static void ReleaseThreadCache()
    {
        cache?.Clear();
        cache = null;
    }

    /// <summary>
    /// Shifts x so alignment is relative to the blob's left edge: with width 40 and x 100, Center
    /// draws from 80 and Right from 60.
    /// </summary>
    private static void DrawText(SKCanvas canvas, SKTextBlob? blob, float width,
                                 float x, float y, SKPaint paint, SKTextAlign textAlign)
    {
        if (blob is null)
        {
            return;
        }

        if (textAlign is SKTextAlign.Center)
        {
            x -= width * 0.5f;
        }
        else if (textAlign is SKTextAlign.Right)
        {
            x -= width;
        }

        canvas.DrawText(blob, x, y, paint);
    }

    private static Text Get(string text, SKPaint paint)
    {
        var cache = Cache;
        // The same text under a different font key gets its own entry.
        var key = (text, TextFontKey.Get(paint));
        if (cache.TryGet(key, out var value))
        {
            return value;
        }

        value = new Text();
        // The estimate assumes one blob, so a 10-character string costs 96 + 96 + 120 = 312 bytes.
        cache.Add(key, value, TextCache<Text>.EstimateBytes(text, blobs: 1));
        return value;
    }

    private sealed class Text
    {
        internal SKTextBlob? Blob;
        internal bool Initialized;
        internal float Width;
        internal float MeasuredWidth = float.NaN;
    }
}
