/*
 * Draws the long and short buying-power readouts, in lots, for a prop DOM's deals area as text
 * render commands. BuildFrame reads the owner's view model and always emits a long row. It adds a
 * short row one line lower only when the symbol is a prop symbol with shorting allowed.
 * GetRequiredHeight applies the same test to report one or two lines of 13.3, so layout and
 * drawing agree. Shift is the top-left origin and must be set before BuildFrame.
 */
namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Controls.Render;
using Controls.Render.Commands;
using Core.Utils;
using Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using SkiaSharp;
using ViewModels.Docking.Documents;

internal sealed class PropBuyingPowerIndicator
{
    internal const double VolumeButtonsSpacing = 8d;

    /// <summary>
    /// The font is loaded once, from the app's font assets, when the type is first used. Its family
    /// name is cached alongside it for the paint factory.
    /// </summary>
    private static readonly SKTypeface _fursa = SKTypeface.FromStream(AssetLoader.Open(
        new Uri(Path.Combine(FontsUtility.FontsDir, "Roboto", "Roboto-Regular.ttf"))));
    private static readonly string _fursaFamilyName = _fursa.FamilyName;
    private readonly DealsArea _owner;

    public PropBuyingPowerIndicator(DealsArea parent) => _owner = parent;

    public Point Shift { get; set; }

    /// <summary>
    /// The height is two 13.3 rows when shorting is allowed, otherwise one row.
    /// </summary>
    public double GetRequiredHeight() => IsShortAllowed() ? 26.6 : 13.3;

    public void BuildFrame(ref List<IRenderCommand> res)
    {
        DomViewModel? vm = _owner.DomParent.ViewModel;
        // Nothing is drawn without a view model or while a connection is being previewed.
        if (vm is null || vm.IsConnectionPreviewMode) return;
        Color color = vm.RenderSettings.ControlButtonFontColor;
        SKPaint textPaint = RenderInfo.GetTextSkPaint(vm, new SKColor(color.R, color.G, color.B, color.A),
            12f, _fursa, _fursaFamilyName);
        DrawValue(ref res, "L", vm.PropLongBuyingPowerLots, (float)Shift.Y, textPaint);
        if (IsShortAllowed()) DrawValue(ref res, "S", vm.PropShortBuyingPowerLots, (float)(Shift.Y + 13.3), textPaint);
    }

    /// <summary>
    /// A null value becomes an em dash: ("L", 250) gives "L 250" and ("S", null) gives "S —".
    /// Numbers use the invariant culture.
    /// </summary>
    internal static string FormatValue(string side, long? value) => $"{side} {(value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "—")}";

    private void DrawValue(ref List<IRenderCommand> res, string side, long? value, float top, SKPaint textPaint)
    {
        // The baseline is the bottom of a 13.3 row, raised by half the spare height rounded up.
        // With text size 12, (13.3 - 12) * 0.5 = 0.65 rounds to 1, so textY = top + 12.3.
        float textY = top + 13.3f - (float)Math.Ceiling((13.3 - textPaint.TextSize) * 0.5);
        // The side letter sits at the left edge and the value 12 units to its right.
        DrawTextCommand.Add(res, side, (float)Shift.X, textY, textPaint, false);
        DrawTextCommand.Add(res, value is null ? "—" : value.Value.ToString(CultureInfo.InvariantCulture),
            (float)Shift.X + 12f, textY, textPaint, false);
    }

    private bool IsShortAllowed() =>
        _owner.DomParent.ViewModel?.Symbol is PropBraroroSymbol { ShortAllowed: true };
}
