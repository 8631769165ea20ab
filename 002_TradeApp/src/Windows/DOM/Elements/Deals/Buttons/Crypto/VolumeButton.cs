/*
 * A preset-volume button in an order book's deals area: it reads one entry of the user's volume
 * list by its index, formats it as text and adds round-rect and text render commands for it. Text
 * caches its last result and rebuilds only when the volume, the volume mode or the shorten setting
 * changes. StringFormat comes from the symbol's step size; it is set in the constructor and again
 * on each symbol change until Dispose unsubscribes. Mouse down and double click make a button
 * active through the view model, and double click also opens the volume edit popup.
 */
using Avalonia.Input;
using System;
using System.Collections.Generic;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Utils;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

internal class VolumeButton : IMouseInteractionObject, IDisposable
{
    private readonly DealsArea parent;
    private readonly DomViewModel viewModel;
    /// <summary>
    /// Position of this button's value in the volume array; IsActive also compares the active
    /// volume index against it.
    /// </summary>
    private readonly int index;
    private Avalonia.Point shift;
    private Avalonia.Rect bounds;
    /// <summary>
    /// prevVolume, prevMode, prevShorten and prevText form the cache behind Text; an empty prevText
    /// counts as no cached value.
    /// </summary>
    private decimal prevVolume;
    private LocalVolumeModeType prevMode;
    private bool prevShorten;
    private string prevText = string.Empty;
    public string StringFormat { get; private set; } = string.Empty;
    private bool hovered;
    private readonly Cursor cursor;
    public VolumeButton(DealsArea parent, int index)
    {
        this.parent = parent;
        viewModel = this.parent.DomParent.ViewModel;
        cursor = new Cursor(StandardCursorType.Hand);
        viewModel.OnSymbolChanged += OnSymbolChanged;
        this.index = index;
        SetStringFormatValue();
    }
    public IMouseInteractionObject ParentElement => parent;
    public virtual string Text
    {
        get
        {
            // Without a volume config or a symbol the text is empty, so BuildFrame draws only the
            // background.
            var volumesConfig = parent.DomParent?.ViewModel?.UserSettings?.VolumesConfig;
            if (volumesConfig == null || parent.DomParent?.ViewModel?.Symbol == null)
                return string.Empty;
            // With no volume list yet, the config is flagged to load global settings and the view
            // model is asked to apply them; Volumes is then read again below.
            if (volumesConfig.Volumes == null)
            {
                volumesConfig.NeedLoadGlobal = true;
                parent.DomParent!.ViewModel.EnsureGlobalVolumeSettingsAreApplied();
            }

            // The current mode must have at least five volumes, otherwise nothing is shown.
            if (volumesConfig.Volumes?.TryGetValue(volumesConfig.VolumeModeType, out var volumes) != true || volumes == null || volumes.Length < 5)
                return string.Empty;
            var newVolume = volumes[index];
            var newShorten = ProgramCore.ConfigManager.Trade.ShortenVolumeAfter1K;
            // Cache hit: same volume, mode and shorten setting as last time, so the stored text is
            // reused.
            if (prevVolume == newVolume && prevMode == volumesConfig.VolumeModeType && prevShorten == newShorten && !string.IsNullOrEmpty(prevText))
                return prevText;
            prevVolume = newVolume;
            prevMode = volumesConfig.VolumeModeType;
            prevShorten = newShorten;
            // Only USDT mode uses the symbol's step-size format, and only once one is known;
            // otherwise "#,0.##" gives for example 1234.5 as "1,234.5".
            var stringFormat = volumesConfig.VolumeModeType == LocalVolumeModeType.USDT && !string.IsNullOrEmpty(StringFormat) ? StringFormat : "#,0.##";
            // Values of 1000 or more go through TextUtility.ValueToText when shortening is on;
            // smaller values are formatted with invariant culture.
            prevText = newShorten && newVolume >= 1000m
                ? TextUtility.ValueToText(prevVolume, "0", false)
                : prevVolume.ToString(stringFormat, NumericUtility.InvariantCultureInfo).Trim();
            // USDT gets a "$ " prefix, percent and leverage modes get "%" and "x" suffixes; any
            // other mode keeps the bare number.
            switch (volumesConfig.VolumeModeType)
            {
                case LocalVolumeModeType.USDT:
                    prevText = $"$ {prevText}";
                    break;
                case LocalVolumeModeType.PercentFromPurchasingPower:
                    prevText = $"{prevText}%";
                    break;
                case LocalVolumeModeType.Leverage:
                    prevText = $"{prevText}x";
                    break;
            }
            // Trailing zeros are trimmed only when a decimal separator is present, so "1000" is
            // not cut to "1"; with '.' as separator "$ 10.50" becomes "$ 10.5". Text ending in "%"
            // or "x" ends with the suffix, so TrimEnd removes nothing there.
            if (prevText.Contains(NumericUtility.DecimalSeparator, StringComparison.Ordinal))
                prevText = prevText.TrimEnd('0').TrimEnd(NumericUtility.DecimalSeparator);
            return prevText;
        }
    }
    public bool IsActive => parent.DomParent?.ViewModel?.UserSettings.VolumesConfig.ActiveVolumeIndex == index;
    public bool IsHovered
    {
        get => hovered;
        set => hovered = value;
    }

    public Avalonia.Rect Bounds
    {
        get => bounds;
        set
        {
            // Setting an equal rectangle leaves the field untouched.
            if (value.Equals(bounds))
                return;
            bounds = value;
        }
    }

    public Avalonia.Point Shift
    {
        get => shift;
        set
        {
            if (value.Equals(shift))
                return;
            shift = value;
        }
    }

    public IMouseInteractionObject.HandledActions SupportsActions => IMouseInteractionObject.HandledActions.Hover |
                                             IMouseInteractionObject.HandledActions.Up |
                                             IMouseInteractionObject.HandledActions.DoubleClick;

    public Cursor HoveredCursor => cursor;
    public Cursor InteractionCursor => HoveredCursor;
    public bool InInteraction => false;
    /// <summary>
    /// Adds the background first and the text after it, so the text is drawn on top; coordinates
    /// are Shift plus Bounds, truncated to whole pixels.
    /// </summary>
    public void BuildFrame(ref List<IRenderCommand> res)
    {
        if (viewModel == null)
            return;

        var cellRect = new SKRect((int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y),
            (int)(Shift.X + Bounds.Width), (int)(Shift.Y + Bounds.Height));

        var backColor = IsActive
            ? viewModel.RenderSettings.FocusedVolumeButtonBackgroundColor
            : viewModel.RenderSettings.VolumeButtonBackgroundColor;

        if (ShouldDrawBackground())
        {
            DrawRoundRectCommand.Add(res, cellRect,
                (float)viewModel.RenderSettings.VolumeButtonRoundX, (float)viewModel.RenderSettings.VolumeButtonRoundY,
                RenderInfo.GetFillPaint(viewModel, backColor, true));
        }

        // Text is read twice here; the second read returns the cached string.
        if (string.IsNullOrEmpty(Text))
            return;

        var textColor = IsActive
            ? viewModel.RenderSettings.VolumeButtonActiveFontColor
            : viewModel.RenderSettings.VolumeButtonFontColor;

        var paddingX = viewModel.RenderSettings.VolumeButtonPaddingX;

        AddText(ref res, Text, cellRect, paddingX, textColor, viewModel);
    }
    /// <summary>
    /// In connection preview mode, or with no view model, the button never reports itself as
    /// hovered.
    /// </summary>
    public IMouseInteractionObject? OnMouseHover(Avalonia.Point cursorLocation)
    {
        if (viewModel?.IsConnectionPreviewMode ?? true)
            return null;
        var hoverRect = new SKRect(
            (int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y),
            (int)(Shift.X + Bounds.Width), (int)(Shift.Y + Bounds.Height));
        return hoverRect.Contains((float)cursorLocation.X, (float)cursorLocation.Y) ? this : null;
    }
    public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos) => false;
    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        IsHovered = false;
        return false;
    }
    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        if (viewModel == null)
            return false;
        IsHovered = true;
        return false;
    }
    /// <summary>
    /// Draws straight onto the canvas rather than through render commands, and only while IsHovered
    /// is set by OnMouseEnter.
    /// </summary>
    public void DrawHovered(DomViewModel domViewModel, SKCanvas frame)
    {
        if (!IsHovered)
            return;
        var visualSettings = viewModel?.RenderSettings;
        if (visualSettings == null)
            return;

        var hoverRect = new SKRect((int)Shift.X + (int)Bounds.X, (int)Shift.Y + (int)Bounds.Y,
            (int)Shift.X + (int)Bounds.X + (int)Bounds.Width, (int)Shift.Y + (int)Bounds.Y + (int)Bounds.Height);

        frame.DrawRoundRect(hoverRect, (float)visualSettings.VolumeButtonRoundX, (float)visualSettings.VolumeButtonRoundY,
            RenderInfo.GetFillPaint(domViewModel, visualSettings.HoveredVolumeButtonBackgroundColor, true));
    }
    /// <summary>
    /// Ignored while a volume is being edited; the button number sent is its position in the
    /// parent's list plus one.
    /// </summary>
    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        if (viewModel is null || viewModel.IsVolumeEditing)
            return false;
        viewModel.SetActiveVolumeButton(parent.VolumeButtons.IndexOf(this) + 1);
        return true;
    }
    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos) => false;
    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos)
    {
        OnDoubleClick();
        return true;
    }
    public void Dispose()
    {
        HoveredCursor?.Dispose();
        if (viewModel != null)
            viewModel.OnSymbolChanged -= OnSymbolChanged;
    }
    /// <summary>
    /// Where the volume's edit panel stands over this button, in the order book's pixels, moved
    /// down by offsetY.
    /// </summary>
    internal Avalonia.Rect GetPanelBounds(int offsetY) =>
        new(Shift.X + Bounds.X, Shift.Y + Bounds.Y + offsetY, Bounds.Width, Bounds.Height);
    /// <summary>
    /// The parent's layout is recomputed before the order book background is refreshed.
    /// </summary>
    internal void UpdateVolume()
    {
        parent.UpdateBounds();
        parent.DomParent!.UpdateBackground();
    }
    /// <summary>
    /// Uses an 11-point font and places the baseline up from the bottom by half the spare height,
    /// rounded up: height 20 leaves (20 − 11) / 2 = 4.5, so the baseline sits 5 px above the
    /// bottom.
    /// </summary>
    protected virtual void AddText(ref List<IRenderCommand> res, string text, SKRect rect, float padding, Avalonia.Media.Color color, DomViewModel viewModel)
    {
        var paint = RenderInfo.GetTextSkPaint(viewModel, new SKColor(color.R, color.G, color.B, color.A), 11.0f, viewModel.ControlButtonTypeFace, viewModel.ControlButtonTypeFaceFamilyName);
        DrawTextCommand.Add(res, text, rect.Left + padding, rect.Bottom - (float)Math.Ceiling((rect.Height - paint.TextSize) / 2.0f), paint, false);
    }
    /// <summary>
    /// Subclasses can turn off the background or change how the text is drawn.
    /// </summary>
    protected virtual bool ShouldDrawBackground() => true;
    private void OnSymbolChanged(object? sender, Models.TradingSystem.Symbol? e) => SetStringFormatValue();
    private void OnDoubleClick()
    {
        if (viewModel == null)
            return;
        viewModel.SetActiveVolumeButton(index + 1);
        viewModel.ChangeVolumeEditPopupVisibility(true);
    }
    /// <summary>
    /// Empty when there is no symbol, which makes Text use the default format in USDT mode.
    /// </summary>
    private void SetStringFormatValue()
    {
        var symbol = viewModel?.Symbol;
        StringFormat = symbol == null ? string.Empty : NumericUtility.GetNumericFormatByTickSize(symbol.StepSize, true, false);
    }
}
