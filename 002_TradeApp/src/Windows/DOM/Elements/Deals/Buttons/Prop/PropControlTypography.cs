/*
 * Shared text styling for prop controls: a monospaced face from the app's font assets, a 12 text
 * size and layout spacing constants. AddText draws text vertically centred in a rectangle.
 * MeasureText returns the width using the same face and size, so callers can size rectangles
 * before drawing.
 */
namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Media;
using Avalonia.Platform;
using Controls.Render;
using Controls.Render.Commands;
using Core.Utils;
using SkiaSharp;
using ViewModels.Docking.Documents;

internal static class PropControlTypography
{
    internal const double SettingsIconSize = 18d;
    internal const float FontSize = 12f;
    internal const double LineHeight = 13.3;
    internal const double ParagraphSpacing = 4d;
    internal const double VolumeVerticalSpacing = 2d;
    internal const float VolumeHorizontalPadding = 4f;
    private static readonly SKTypeface TextFace = SKTypeface.FromStream(AssetLoader.Open(new Uri(
        Path.Combine(FontsUtility.FontsDir, "JetBrainsMono", "JetBrainsMono-Regular.ttf"))));
    private static readonly string TextFamilyName = TextFace.FamilyName;

    internal static void AddText(ref List<IRenderCommand> res, string text, SKRect rect, Color color,
        DomViewModel viewModel)
    {
        var textPaint = RenderInfo.GetTextSkPaint(viewModel, new SKColor(color.R, color.G, color.B, color.A),
            FontSize, TextFace, TextFamilyName);
        // The baseline is the rect bottom raised by half the spare height, rounded up. For an
        // 18-high rect and text size 12 this is Bottom - 3.
        float textY = rect.Bottom - (float)Math.Ceiling((rect.Height - textPaint.TextSize) * 0.5f);
        DrawTextCommand.Add(res, text, rect.Left, textY, textPaint, false);
    }

    internal static float MeasureText(string text)
    {
        using SKPaint paint = new() { Typeface = TextFace, TextSize = FontSize, IsAntialias = true };
        // A new paint is created and disposed on each call, so measuring shares no state with
        // drawing.
        return paint.MeasureText(text);
    }
}
