/*
 * Builds the vertical toolbar of chart buttons at the left of the chart area and draws its frame.
 * The constructor fixes the button list and derives the panel's width and height from theme
 * settings. Align places the panel rectangle and each button's Shift from those sizes. Visibility
 * comes from the ShowButtons config setting; when hidden, the rectangle is moved off to the left
 * rather than removed. Drawing happens only while GetVisible reports the cursor in the chart or a
 * menu open.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Windows.ChartNew.Elements.Buttons;

namespace TradeApp.Windows.ChartNew.Elements;

internal class MainPanelElement : PanelElement
{
    private int MainPanellength;//длина 
    private int MainPanelHeight; // высота

    private bool visible;
    
    internal SKPaint BackPaint { get; set; }
    internal SKPaint HoverPaint { get; set; }
    
    internal SKPaint TextPaint { get; set; }
    internal SKPaint NormalSvgPaint { get; set; }
    internal SKPaint SelectedSvgPaint { get; set; }

    internal DrawingsButton DrawingsButton { get; private set; }
    internal IndicatorsButton IndicatorsButton { get; private set; }

    
    public MainPanelElement(ChartArea chartArea) : base(chartArea)
    {
        IsVertical = true;
        DrawingsButton = new DrawingsButton(this);
        IndicatorsButton = new(this);
        
        // The order here is the top-to-bottom order that Align uses to place the buttons.
        Buttons.Add(DrawingsButton);
        Buttons.Add(new AddAlertButton(this));
        Buttons.Add(new MagnetButton(this));
        Buttons.Add(IndicatorsButton);
        
        Buttons.Add(new SettingsButton(this));

        
        //Высчитываем ширину панели
        MainPanellength = Settings.ThemeSettings.Instance.Global.MainPanelLeftPadding
                               + Settings.ThemeSettings.Instance.Global.MainPanelButtonBig
                               + Settings.ThemeSettings.Instance.Global.MainPanelRightPadding;

        //Высчитываем высоту панели
        MainPanelHeight = Settings.ThemeSettings.Instance.Global.MainPanelTopPadding
                         + Settings.ThemeSettings.Instance.Global.MainPanelBottomPadding;

        // Height grows by one button per entry plus one gap between each pair. For example, five
        // 30 px buttons with 4 px gaps and 8 px top and bottom padding give 16 + 150 + 16 = 182.
        MainPanelHeight += Settings.ThemeSettings.Instance.Global.MainPanelButtonHeight * Buttons.Count;
        MainPanelHeight += Settings.ThemeSettings.Instance.Global.MainPanelPaddingBetween * (Buttons.Count - 1);

        // Setting Visible may already call Align; the explicit call below also covers the case
        // where the value does not change.
        Visible = ProgramCore.ConfigManager.Chart.ShowButtons;
        Align();
    }

    public override bool Visible
    {
        get => visible;
        set
        {
            // Align reassigns Visible from ShowButtons, so after a change the value settles on the
            // config setting. The nested set stops once the value no longer changes.
            if (visible != value)
            {
                visible = value;
                Align();
            }
        }
    }

    public void AddScroll() => RoundCornerMask = 0;

    public void RenoveScroll() => RoundCornerMask = 0b1110;

    /// <summary>
    /// A top of 0 keeps the current Rect.Top, because Align treats 0 as no value given.
    /// </summary>
    public void SetTop(int top)
    {
        Align(top);
    }
    
    public virtual bool GetVisible() => Chart.InArea || Chart.IsMenOpened;

    /// <summary>
    /// Returns the panel's right edge when the label's top or bottom lies inside the shown panel
    /// (tested at x = 2), so the caller can start the label past the panel; otherwise returns 0.
    /// </summary>
    internal float GetLabelOffset(float top, float height)
    {
        if(!Visible || 
            !GetVisible() || 
            (!Rect.Contains(2, top) && !Rect.Contains(2, top + height))) 
            return 0;
        return Rect.Right;
    }
    
    public override void BuildFrame(ref List<IRenderCommand> res)
    {
        if (!GetVisible())
            return;

        // The rectangle starts one radius left of the panel and is clipped to Rect, so only the
        // right-hand corners show rounded. Its height is MainPanelHeight, measured from the panel
        // top.
        var rect = new SKRect(Rect.Left - Settings.ThemeSettings.Instance.Global.MainPanelRadius, Rect.Top, Rect.Right, Rect.Top + MainPanelHeight);
        var fill = RenderInfo.GetFillPaint(Chart.ViewModel, Settings.ThemeSettings.Instance.Global.BackColor);
        var stroke = RenderInfo.GetDrawSkPaint(Chart.ViewModel, Settings.ThemeSettings.Instance.Global.BorderColor, 1, 0, true);
        
        
        var res2 = SaveCommand.Add(res); // сохраняем состояние
        ClipRectCommand.Add(res, Rect);
        // Fill comes first, then the 1 px border on top of it.
        DrawRoundRectCommand.Add(res, rect, Settings.ThemeSettings.Instance.Global.MainPanelRadius, fill);
        DrawRoundRectCommand.Add(res, rect, Settings.ThemeSettings.Instance.Global.MainPanelRadius, stroke);

        // Buttons are emitted inside the same clip, before the restore.
        foreach (var button in Buttons)
        {
            button.BuildFrame(ref res);    
        }
        
        RestoreCommand.Add(res, res2); 
    }

    /// <summary>
    /// Rebuilds the paints from the current theme; nothing changes when the chart has no view
    /// model.
    /// </summary>
    internal override void UpdateSettings()
    {
        var chart = Chart.ViewModel;
        if (chart == null)
            return;

        BackPaint = RenderInfo.GetFillPaint(chart, Settings.ThemeSettings.Instance.Global.ControlButtonBackgroundColor);
        HoverPaint = RenderInfo.GetFillPaint(chart, Settings.ThemeSettings.Instance.Global.HoveredControlButtonBackgroundColor);

        TextPaint = RenderInfo.GetTextSkPaint(chart, Settings.ThemeSettings.Instance.Global.ForeColor, ProgramCore.ConfigManager.General.AppFontSize.Value, chart.NormalTypeFace, chart.NormalTypeFaceFamilyName);

        NormalSvgPaint = RenderInfo.GetBlendPaint(chart, Settings.ThemeSettings.Instance.Global.IconColor);
        SelectedSvgPaint = RenderInfo.GetBlendPaint(chart, Settings.ThemeSettings.Instance.Global.IconActiveColor);
    }

    void Align(int top = 0)
    {
        Visible = ProgramCore.ConfigManager.Chart.ShowButtons;
        var left = 0;
        if(top == 0)
            top = (int)Rect.Top;
        
        // A hidden panel spans from -2 to -1 panel widths, entirely left of x = 0, and keeps its
        // height and button layout.
        if (!Visible)
            left = -2 * MainPanellength;

        Rect = new SKRect(left, top, left + MainPanellength, top + MainPanelHeight);

        // Buttons are stacked from the top padding down, each one button height plus one gap below
        // the previous one, all at the left padding.
        top += Settings.ThemeSettings.Instance.Global.MainPanelTopPadding;
        for (int i = 0; i < Buttons.Count; i++)
        {
            Buttons[i].Shift = new Point(Settings.ThemeSettings.Instance.Global.MainPanelLeftPadding, top);
            top += Settings.ThemeSettings.Instance.Global.MainPanelButtonHeight + Settings.ThemeSettings.Instance.Global.MainPanelPaddingBetween;
        }
    }
}
