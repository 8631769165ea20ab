/*
 * Gives each SKPaint an integer id that is equal for any two paints whose font and stroke
 * settings, gathered into a Layout value, are equal. Get first checks a per-instance cache. On a
 * miss, ReadId turns the paint into an SKFont, copies nineteen settings into a Layout and looks
 * that Layout up in a process-wide dictionary, which hands out the next counter value for a layout
 * not seen before. Both tables are static and shared by all threads, so the same settings map to
 * the same id for every caller for the life of the process.
 */
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace TradeApp.Controls.Render.Commands
{
    internal static class TextFontKey
    {
        /// <summary>
        /// Per-paint cache keyed by object identity. The table holds its keys weakly, so an entry
        /// disappears once its paint is collected and never keeps a paint alive. Its values must be
        /// reference types, which is why the id is wrapped in Box.
        /// </summary>
        private static readonly ConditionalWeakTable<SKPaint, Box> Boxes = new ConditionalWeakTable<SKPaint, Box>();
        /// <summary>
        /// Maps each distinct Layout to its id. Nothing in this class removes entries, so every
        /// typeface, path effect and mask filter referenced by a stored Layout stays reachable.
        /// </summary>
        private static readonly ConcurrentDictionary<Layout, int> Ids = new ConcurrentDictionary<Layout, int>();
        /// <summary>
        /// Last id handed out. It starts at 0, so the first id issued is 1.
        /// </summary>
        private static int IdCounter;

        /// <summary>
        /// The id is worked out on the first call for a paint instance and then kept. Settings
        /// changed later on the same paint object do not change its id; a differently configured
        /// paint object is needed for a different key. A null paint makes the table throw.
        /// </summary>
        internal static int Get(SKPaint paint)
        {
            // Fast path: a cached Box answers without building a font.
            if (Boxes.TryGetValue(paint, out Box box))
            {
                return box.Value;
            }
            // GetValue adds a Box if none exists yet. If two threads race, the table keeps one Box
            // and both callers get its value, although ReadId may run once for each thread.
            return Boxes.GetValue(paint, p => new Box(ReadId(p))).Value;
        }

        /// <summary>
        /// Builds the Layout for a paint and maps it to an id, creating a new id only for a layout
        /// not yet seen.
        /// </summary>
        private static int ReadId(SKPaint paint)
        {
            // ToFont yields a new SKFont carrying the paint's text settings. The using block
            // disposes it once its values have been copied.
            using (SKFont font = paint.ToFont())
            {
                // Font settings come from the SKFont, and stroke and effect settings come from the
                // paint itself, so stroked or filtered text gets a different key from filled text
                // with the same font. Colour is not included: two paints that differ only in
                // colour produce equal layouts and share one id.
                Layout layout = new Layout(font.Typeface, font.Size, font.ScaleX, font.SkewX, font.Edging, font.Hinting, font.Subpixel, font.LinearMetrics, font.Embolden, font.ForceAutoHinting, font.EmbeddedBitmaps, font.BaselineSnap, paint.Style, paint.StrokeWidth, paint.StrokeMiter, paint.StrokeJoin, paint.StrokeCap, paint.PathEffect, paint.MaskFilter);
                // Under contention, GetOrAdd may call the factory more than once and keep only one
                // result, so counter values can be skipped: ids are unique per layout but not
                // always consecutive. Example: the first layout seen gets 1, a second distinct one
                // gets 2, and a later paint matching the first gets 1 again.
                return Ids.GetOrAdd(layout, _ => Interlocked.Increment(ref IdCounter));
            }
        }

        /// <summary>
        /// Value key covering all text-relevant settings. Equality and hashing use every member, so
        /// a single differing field, such as size 12 versus 12.5, yields a different id.
        /// </summary>
        private readonly struct Layout : IEquatable<Layout>
        {
            private readonly SKTypeface typeface;
            private readonly float size;
            private readonly float scaleX;
            private readonly float skewX;
            private readonly SKFontEdging edging;
            private readonly SKFontHinting hinting;
            private readonly bool subpixel;
            private readonly bool linearMetrics;
            private readonly bool embolden;
            private readonly bool forceAutoHinting;
            private readonly bool embeddedBitmaps;
            private readonly bool baselineSnap;
            private readonly SKPaintStyle style;
            private readonly float strokeWidth;
            private readonly float strokeMiter;
            private readonly SKStrokeJoin strokeJoin;
            private readonly SKStrokeCap strokeCap;
            private readonly SKPathEffect pathEffect;
            private readonly SKMaskFilter maskFilter;
            public Layout(SKTypeface typeface, float size, float scaleX, float skewX, SKFontEdging edging, SKFontHinting hinting, bool subpixel, bool linearMetrics, bool embolden, bool forceAutoHinting, bool embeddedBitmaps, bool baselineSnap, SKPaintStyle style, float strokeWidth, float strokeMiter, SKStrokeJoin strokeJoin, SKStrokeCap strokeCap, SKPathEffect pathEffect, SKMaskFilter maskFilter)
            {
                this.typeface = typeface;
                this.size = size;
                this.scaleX = scaleX;
                this.skewX = skewX;
                this.edging = edging;
                this.hinting = hinting;
                this.subpixel = subpixel;
                this.linearMetrics = linearMetrics;
                this.embolden = embolden;
                this.forceAutoHinting = forceAutoHinting;
                this.embeddedBitmaps = embeddedBitmaps;
                this.baselineSnap = baselineSnap;
                this.style = style;
                this.strokeWidth = strokeWidth;
                this.strokeMiter = strokeMiter;
                this.strokeJoin = strokeJoin;
                this.strokeCap = strokeCap;
                this.pathEffect = pathEffect;
                this.maskFilter = maskFilter;
            }

            /// <summary>
            /// The init accessors let an object initializer or a with expression replace single
            /// members; afterwards the fields are read-only.
            /// </summary>
            public SKTypeface Typeface { get => typeface; init => typeface = value; }
            public float Size { get => size; init => size = value; }
            public float ScaleX { get => scaleX; init => scaleX = value; }
            public float SkewX { get => skewX; init => skewX = value; }
            public SKFontEdging Edging { get => edging; init => edging = value; }
            public SKFontHinting Hinting { get => hinting; init => hinting = value; }
            public bool Subpixel { get => subpixel; init => subpixel = value; }
            public bool LinearMetrics { get => linearMetrics; init => linearMetrics = value; }
            public bool Embolden { get => embolden; init => embolden = value; }
            public bool ForceAutoHinting { get => forceAutoHinting; init => forceAutoHinting = value; }
            public bool EmbeddedBitmaps { get => embeddedBitmaps; init => embeddedBitmaps = value; }
            public bool BaselineSnap { get => baselineSnap; init => baselineSnap = value; }
            public SKPaintStyle Style { get => style; init => style = value; }
            public float StrokeWidth { get => strokeWidth; init => strokeWidth = value; }
            public float StrokeMiter { get => strokeMiter; init => strokeMiter = value; }
            public SKStrokeJoin StrokeJoin { get => strokeJoin; init => strokeJoin = value; }
            public SKStrokeCap StrokeCap { get => strokeCap; init => strokeCap = value; }
            public SKPathEffect PathEffect { get => pathEffect; init => pathEffect = value; }
            public SKMaskFilter MaskFilter { get => maskFilter; init => maskFilter = value; }

            /// <summary>
            /// Produces text of the form "Layout { Typeface = ..., Size = 12, ... }". PrintMembers
            /// always returns true, so a space always precedes the closing brace.
            /// </summary>
            public override string ToString()
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Append("Layout");
                builder.Append(" { ");
                if (PrintMembers(builder))
                {
                    builder.Append(' ');
                }
                builder.Append('}');
                return builder.ToString();
            }

            /// <summary>
            /// Appends every member in declaration order. The reference-typed members go through
            /// Append(object), which writes nothing for null, so a paint without a path effect
            /// shows "PathEffect = ,". Floats are formatted with the current culture.
            /// </summary>
            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                builder.Append("Typeface = ");
                builder.Append(Typeface);
                builder.Append(", Size = ");
                builder.Append(Size.ToString());
                builder.Append(", ScaleX = ");
                builder.Append(ScaleX.ToString());
                builder.Append(", SkewX = ");
                builder.Append(SkewX.ToString());
                builder.Append(", Edging = ");
                builder.Append(Edging.ToString());
                builder.Append(", Hinting = ");
                builder.Append(Hinting.ToString());
                builder.Append(", Subpixel = ");
                builder.Append(Subpixel.ToString());
                builder.Append(", LinearMetrics = ");
                builder.Append(LinearMetrics.ToString());
                builder.Append(", Embolden = ");
                builder.Append(Embolden.ToString());
                builder.Append(", ForceAutoHinting = ");
                builder.Append(ForceAutoHinting.ToString());
                builder.Append(", EmbeddedBitmaps = ");
                builder.Append(EmbeddedBitmaps.ToString());
                builder.Append(", BaselineSnap = ");
                builder.Append(BaselineSnap.ToString());
                builder.Append(", Style = ");
                builder.Append(Style.ToString());
                builder.Append(", StrokeWidth = ");
                builder.Append(StrokeWidth.ToString());
                builder.Append(", StrokeMiter = ");
                builder.Append(StrokeMiter.ToString());
                builder.Append(", StrokeJoin = ");
                builder.Append(StrokeJoin.ToString());
                builder.Append(", StrokeCap = ");
                builder.Append(StrokeCap.ToString());
                builder.Append(", PathEffect = ");
                builder.Append(PathEffect);
                builder.Append(", MaskFilter = ");
                builder.Append(MaskFilter);
                return true;
            }

            /// <summary>
            /// Routes through ==, which uses Equals(Layout), so ==, != and Equals always agree.
            /// </summary>
            public static bool operator !=(Layout left, Layout right)
            {
                return !(left == right);
            }

            public static bool operator ==(Layout left, Layout right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// Folds member hashes in the same order Equals compares them: each step multiplies the
            /// running value by the constant and adds the next member's hash. Members that are
            /// equal under Equals therefore give equal hashes, as the dictionary requires.
            /// </summary>
            public override int GetHashCode()
            {
                return (((((((((((((((((EqualityComparer<SKTypeface>.Default.GetHashCode(Typeface) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(Size)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(ScaleX)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(SkewX)) * -1521134295 + EqualityComparer<SKFontEdging>.Default.GetHashCode(Edging)) * -1521134295 + EqualityComparer<SKFontHinting>.Default.GetHashCode(Hinting)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Subpixel)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(LinearMetrics)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Embolden)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(ForceAutoHinting)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(EmbeddedBitmaps)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(BaselineSnap)) * -1521134295 + EqualityComparer<SKPaintStyle>.Default.GetHashCode(Style)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(StrokeWidth)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(StrokeMiter)) * -1521134295 + EqualityComparer<SKStrokeJoin>.Default.GetHashCode(StrokeJoin)) * -1521134295 + EqualityComparer<SKStrokeCap>.Default.GetHashCode(StrokeCap)) * -1521134295 + EqualityComparer<SKPathEffect>.Default.GetHashCode(PathEffect)) * -1521134295 + EqualityComparer<SKMaskFilter>.Default.GetHashCode(MaskFilter);
            }

            /// <summary>
            /// Null or any object that is not a Layout compares unequal; otherwise the value is
            /// unboxed and the typed overload decides.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is Layout && Equals((Layout)obj);
            }

            /// <summary>
            /// Compares members with their default comparers and stops at the first mismatch. Float
            /// members use float.Equals, under which NaN equals NaN, so a layout holding a NaN size
            /// still finds its own entry.
            /// </summary>
            public bool Equals(Layout other)
            {
                return EqualityComparer<SKTypeface>.Default.Equals(Typeface, other.Typeface) && EqualityComparer<float>.Default.Equals(Size, other.Size) && EqualityComparer<float>.Default.Equals(ScaleX, other.ScaleX) && EqualityComparer<float>.Default.Equals(SkewX, other.SkewX) && EqualityComparer<SKFontEdging>.Default.Equals(Edging, other.Edging) && EqualityComparer<SKFontHinting>.Default.Equals(Hinting, other.Hinting) && EqualityComparer<bool>.Default.Equals(Subpixel, other.Subpixel) && EqualityComparer<bool>.Default.Equals(LinearMetrics, other.LinearMetrics) && EqualityComparer<bool>.Default.Equals(Embolden, other.Embolden) && EqualityComparer<bool>.Default.Equals(ForceAutoHinting, other.ForceAutoHinting) && EqualityComparer<bool>.Default.Equals(EmbeddedBitmaps, other.EmbeddedBitmaps) && EqualityComparer<bool>.Default.Equals(BaselineSnap, other.BaselineSnap) && EqualityComparer<SKPaintStyle>.Default.Equals(Style, other.Style) && EqualityComparer<float>.Default.Equals(StrokeWidth, other.StrokeWidth) && EqualityComparer<float>.Default.Equals(StrokeMiter, other.StrokeMiter) && EqualityComparer<SKStrokeJoin>.Default.Equals(StrokeJoin, other.StrokeJoin) && EqualityComparer<SKStrokeCap>.Default.Equals(StrokeCap, other.StrokeCap) && EqualityComparer<SKPathEffect>.Default.Equals(PathEffect, other.PathEffect) && EqualityComparer<SKMaskFilter>.Default.Equals(MaskFilter, other.MaskFilter);
            }

            /// <summary>
            /// Allows positional deconstruction into nineteen variables, in the same order as the
            /// constructor's parameters.
            /// </summary>
            public void Deconstruct(out SKTypeface Typeface, out float Size, out float ScaleX, out float SkewX, out SKFontEdging Edging, out SKFontHinting Hinting, out bool Subpixel, out bool LinearMetrics, out bool Embolden, out bool ForceAutoHinting, out bool EmbeddedBitmaps, out bool BaselineSnap, out SKPaintStyle Style, out float StrokeWidth, out float StrokeMiter, out SKStrokeJoin StrokeJoin, out SKStrokeCap StrokeCap, out SKPathEffect PathEffect, out SKMaskFilter MaskFilter)
            {
                Typeface = this.Typeface;
                Size = this.Size;
                ScaleX = this.ScaleX;
                SkewX = this.SkewX;
                Edging = this.Edging;
                Hinting = this.Hinting;
                Subpixel = this.Subpixel;
                LinearMetrics = this.LinearMetrics;
                Embolden = this.Embolden;
                ForceAutoHinting = this.ForceAutoHinting;
                EmbeddedBitmaps = this.EmbeddedBitmaps;
                BaselineSnap = this.BaselineSnap;
                Style = this.Style;
                StrokeWidth = this.StrokeWidth;
                StrokeMiter = this.StrokeMiter;
                StrokeJoin = this.StrokeJoin;
                StrokeCap = this.StrokeCap;
                PathEffect = this.PathEffect;
                MaskFilter = this.MaskFilter;
            }
        }

        /// <summary>
        /// Reference wrapper for the id, since the weak table only stores class values.
        /// </summary>
        private sealed class Box
        {
            private readonly int value;

            public Box(int value)
            {
                this.value = value;
            }

            internal int Value => value;
        }
    }
}
