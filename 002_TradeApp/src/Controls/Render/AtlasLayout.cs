/*
 * Maps atlas regions to integer pixel rectangles tagged with a frame number, looking them up in
 * the caller's own dictionary.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace TradeApp.Controls.Render;

internal sealed class AtlasLayout
{
    internal AtlasLayout(Dictionary<AtlasRegion, Entry> entries)
    {
        Entries = entries;
    }

    internal Dictionary<AtlasRegion, Entry> Entries { get; }

    /// <summary>
    /// Missing regions yield false and a default entry.
    /// </summary>
    internal bool TryGet(AtlasRegion region, out Entry entry) => Entries.TryGetValue(region, out entry);

    internal readonly record struct Entry(SKRectI Rect, long Frame);
}
