/*
 * Declares the settings of a numeric entry control as Avalonia styled properties, so markup,
 * styles and bindings can set them. Each property gets a CLR wrapper, and the constructor gives
 * most of them starting values after loading the control's markup.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;

namespace TradeApp.Controls;

public partial class NumericUpDownHintable : UserControl
{
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, string>(nameof(Text));

    /// <summary>
    /// The value is nullable and binds two-way by default, so a binding without an explicit mode
    /// also writes the control's value back to its source.
    /// </summary>
    public static readonly StyledProperty<decimal?> NumberProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, decimal?>(
            nameof(Number),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<string> ToolTipProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, string>(nameof(ToolTip));

    public static readonly StyledProperty<int> NumericWidthProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, int>(nameof(NumericWidth));

    /// <summary>
    /// This is registered under the name Increment, which matches the CLR wrapper rather than this
    /// field's name. Minimum and Maximum below are registered the same way.
    /// </summary>
    public static readonly StyledProperty<decimal> NumericIncrementProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, decimal>(nameof(Increment));

    public static readonly StyledProperty<decimal> NumericMinimumProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, decimal>(nameof(Minimum));

    public static readonly StyledProperty<decimal> NumericMaximumProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, decimal>(nameof(Maximum));

    public static readonly StyledProperty<string> FormatStringProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, string>(nameof(FormatString));

    public static readonly StyledProperty<NumberStyles> ParsingNumberStyleProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, NumberStyles>(nameof(ParsingNumberStyle));

    public static readonly StyledProperty<bool> IsNegativeProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, bool>(nameof(IsNegative));

    public static readonly StyledProperty<bool> ClipValueToMinMaxProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, bool>(nameof(ClipValueToMinMax));

    public static readonly StyledProperty<bool> IsPercentProperty =
        AvaloniaProperty.Register<NumericUpDownHintable, bool>(nameof(IsPercent));

    public NumericUpDownHintable()
    {
        InitializeComponent();
        // These defaults are set as local values, so a style setter cannot replace them.
        // Attributes set where the control is used are applied after the constructor runs, so they
        // do replace them.
        Increment = 1.0m;
        Minimum = 0;
        // With Minimum at 0, the default range runs from zero up to the largest decimal, which
        // leaves no practical upper limit.
        Maximum = decimal.MaxValue;
        // This shows group separators, at least one integer digit and at most one fractional
        // digit. For example, 1234.56 displays as 1,234.6 and 0.04 as 0.
        FormatString = "#,0.#";
        // Only a decimal point and group separators are accepted when parsing, so text with a sign
        // does not parse unless a caller widens this.
        ParsingNumberStyle = NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
        IsPercent = false;
    }

    public string? Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
    /// <summary>
    /// None of these wrappers keeps its own field; each one reads and writes the Avalonia property
    /// store. Because of that, sets made through them reach bindings and raise change
    /// notifications.
    /// </summary>
    public decimal? Number { get => GetValue(NumberProperty); set => SetValue(NumberProperty, value); }
    public string ToolTip { get => GetValue(ToolTipProperty); set => SetValue(ToolTipProperty, value); }
    public int NumericWidth { get => GetValue(NumericWidthProperty); set => SetValue(NumericWidthProperty, value); }
    public decimal Increment { get => GetValue(NumericIncrementProperty); set => SetValue(NumericIncrementProperty, value); }
    public decimal Minimum { get => GetValue(NumericMinimumProperty); set => SetValue(NumericMinimumProperty, value); }
    public decimal Maximum { get => GetValue(NumericMaximumProperty); set => SetValue(NumericMaximumProperty, value); }
    public string FormatString { get => GetValue(FormatStringProperty); set => SetValue(FormatStringProperty, value); }
    public NumberStyles ParsingNumberStyle { get => GetValue(ParsingNumberStyleProperty); set => SetValue(ParsingNumberStyleProperty, value); }
    public bool IsNegative { get => GetValue(IsNegativeProperty); set => SetValue(IsNegativeProperty, value); }
    public bool ClipValueToMinMax { get => GetValue(ClipValueToMinMaxProperty); set => SetValue(ClipValueToMinMaxProperty, value); }
    public bool IsPercent { get => GetValue(IsPercentProperty); set => SetValue(IsPercentProperty, value); }
}
