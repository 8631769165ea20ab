/*
 * Holds the chart-wide theme values: sizes and paddings for the main panel and control buttons,
 * SkiaSharp colors for backgrounds, text, grid, ruler and borders, line widths and dash styles,
 * and Avalonia brushes. The two icon color setters turn each SKColor into a SolidColorBrush, so
 * the Skia color and its brush change together whenever the color is assigned. A static
 * constructor parses the shared default session start line color before any instance exists. Both
 * the property initializer and the instance constructor then copy that default in. Members tagged
 * with DataMember carry an explicit name for serialization.
 */
using System.Runtime.Serialization;
using Avalonia.Media;
using TradeApp.Core.Enums;
using SkiaSharp;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.Windows.ChartNew.Settings.Theme;

internal sealed class GlobalSettings
{
    /// <summary>
    /// Assigned once in the static constructor, then read as the starting session start line color
    /// of every instance.
    /// </summary>
    internal static readonly SKColor DefaultSessionStartLineColor;

    /// <summary>
    /// Backing field for IconColor; writing it directly would skip rebuilding IconColorBrush.
    /// </summary>
    private SKColor _iconColor;
    private SKColor _iconActiveColor;

    internal int MainPanelLeftPadding { get; set; } = 4;
    internal int MainPanelRightPadding { get; set; } = 4;
    internal int MainPanelButtonBig { get; set; } = 32;
    internal int MainPanelButtonSmall { get; set; } = 6;
    internal int MainPanelPaddingBetween { get; set; } = 0;
    internal int MainPanelTopPadding { get; set; } = 4;
    internal int MainPanelBottomPadding { get; set; } = 4;
    internal int MainPanelButtonHeight { get; set; } = 32;
    internal int MainPanelRadius { get; set; } = 8;
    internal int MainPanelButtonRadius { get; set; } = 4;

    internal SKColor ControlButtonBackgroundColor { get; set; }
    internal SKColor ControlButtonActiveBackgroundColor { get; set; }
    internal SKColor HoveredControlButtonBackgroundColor { get; set; }

    internal int ControlButtonWidth { get; set; } = 28;
    internal int ControlButtonHeight { get; set; } = 28;
    internal int ControlButtonPaddingX { get; set; } = 2;
    internal int ControlButtonPaddingY { get; set; } = 2;
    internal int ControlButtonMarginX { get; set; } = 4;
    internal int ControlButtonMarginY { get; set; } = 3;
    internal int ControlButtonRound { get; set; } = 6;

    [DataMember(Name = "BackColor")]
    internal SKColor BackColor { get; set; }
    [DataMember(Name = "SessionStartLineColor")]
    internal SKColor SessionStartLineColor { get; set; } = DefaultSessionStartLineColor;
    [DataMember(Name = "BackMenuColor")]
    internal SKColor BackMenuColor { get; set; }
    internal SKColor UIBackColor { get; set; }
    [DataMember(Name = "IconColor")]
    internal SKColor IconColor
    {
        get => _iconColor;
        // Each assignment replaces the brush with a new SolidColorBrush built from the same alpha,
        // red, green and blue bytes, so IconColorBrush stays null until IconColor is first
        // assigned.
        set
        {
            _iconColor = value;

            IconColorBrush = new SolidColorBrush(Color.FromArgb(value.Alpha, value.Red, value.Green, value.Blue));
        }
    }
    /// <summary>
    /// Assigning this directly leaves IconColor unchanged, so the two can drift apart.
    /// </summary>
    internal IBrush? IconColorBrush { get; set; }

    [DataMember(Name = "IconActiveColor")]
    internal SKColor IconActiveColor
    {
        get => _iconActiveColor;
        // Same pattern as the IconColor setter, keeping IconActiveColorBrush in step with the
        // active icon color.
        set
        {
            _iconActiveColor = value;

            IconActiveColorBrush = new SolidColorBrush(Color.FromArgb(value.Alpha, value.Red, value.Green, value.Blue));
        }
    }

    internal IBrush? IconActiveColorBrush { get; set; }

    internal SolidColorBrush Text01ColorBrush { get; set; }
    internal SolidColorBrush Text02ColorBrush { get; set; }

    [DataMember(Name = "ForeColor")]
    internal SKColor ForeColor { get; set; }
    internal SolidColorBrush ForeBrush { get; set; }
    /// <summary>
    /// With no alpha given this is fully opaque (alpha 255); Fore03AlertColor uses the same RGB at
    /// alpha 150, about 59% opacity.
    /// </summary>
    internal SKColor Fore01AlertColor { get; set; } = new SKColor(253, 146, 20);
    internal SKColor Fore03AlertColor { get; set; } = new SKColor(253, 146, 20, 150);
    /// <summary>
    /// Alpha 100 of 255 makes this highlight roughly 39% opaque.
    /// </summary>
    [DataMember(Name = "ActiveForeColor")]
    internal SKColor ActiveForeColor { get; set; } = new SKColor(0, 120, 120, 100);

    [DataMember(Name = "GridColor")]
    internal SKColor GridColor { get; set; }
    internal SKColor RulerColor { get; set; }
    internal SKColor RulerTextColor { get; set; }
    [DataMember(Name = "BorderColor")]
    internal SKColor BorderColor { get; set; }

    internal int GridWidth { get; set; } = 1;
    internal int CrossWidth { get; set; } = 1;
    internal int ScaleWidth { get; set; } = 1;
    /// <summary>
    /// Left at the enum's default value, unlike CrossStyle, which starts as Dash.
    /// </summary>
    internal DashStyle GridStyle { get; set; }
    internal DashStyle CrossStyle { get; set; } = DashStyle.Dash;
    internal DashStyle ScaleStyle { get; set; }

    internal int TextPaddingHeight { get; set; } = 5;

    /// <summary>
    /// The static constructor has already run here, so this repeats the parsed default that the
    /// property initializer also set.
    /// </summary>
    public GlobalSettings()
    {
        SessionStartLineColor = DefaultSessionStartLineColor;
    }

    /// <summary>
    /// Runs once before the type is first used, so the parsed default is ready before any instance
    /// initializer reads it.
    /// </summary>
    static GlobalSettings()
    {
        DefaultSessionStartLineColor = SKColor.Parse("#FF4F5764");
    }
}
