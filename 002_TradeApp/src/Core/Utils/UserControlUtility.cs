using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.VisualTree;
using System.Globalization;

namespace TradeApp.Core.Utils;

/// <summary>
/// Helpers the controls and windows share: context-menu clicks, the screen under a point, placing
/// and sizing popups inside a screen's working area, and text handling of NumericUpDown boxes.
/// </summary>
internal static class UserControlUtility
{
    /// <summary>
    /// A context-menu click: the right button, or Ctrl with the left button on macOS.
    /// </summary>
    internal static bool IsRightButtonClicked(this PointerPoint point, KeyModifiers modifiers)
        => point.Properties.IsRightButtonPressed
           || (OperatingSystem.IsMacOS() && point.Properties.IsLeftButtonPressed && modifiers.HasFlag(KeyModifiers.Control));

    /// <summary>
    /// The screen that holds the point (in screen pixels), else the one of the window, else the
    /// primary one.
    /// </summary>
    internal static Screen? GetScreen(TopLevel? topLevel, PixelPoint position)
    {
        var screens = topLevel?.Screens;
        if (screens is null)
            return null;

        return screens.ScreenFromPoint(position)
               ?? (topLevel is WindowBase window ? screens.ScreenFromWindow(window) : null)
               ?? screens.Primary;
    }

    /// <summary>
    /// Places the window at the desired point, moved back inside the working area where it would
    /// stick out. An empty working area (no screen) places it as asked.
    /// </summary>
    internal static void AdjustWindowPosition(PixelPoint desired, double scaling, PixelRect workArea, Visual? anchor, Window window)
    {
        if (workArea.Width == 0 || workArea.Height == 0)
        {
            window.Position = desired;
            return;
        }

        int width = (int)Math.Ceiling(window.Bounds.Width * scaling);
        int height = (int)Math.Ceiling(window.Bounds.Height * scaling);
        int x = Math.Max(workArea.X, Math.Min(desired.X, workArea.Right - width));
        int y = Math.Max(workArea.Y, Math.Min(desired.Y, workArea.Bottom - height));

        window.Position = new PixelPoint(x, y);
    }

    /// <summary>
    /// Limits the window's height to a share of the screen's working height, within its own
    /// minimum and maximum.
    /// </summary>
    internal static void SetAdaptiveHeight(Window window, Screen? screen, double minHeight, double maxHeight, double screenShare = 1.0)
    {
        if (screen is null)
            return;

        double available = screen.WorkingArea.Height / screen.Scaling * screenShare;
        double limit = Math.Max(minHeight, Math.Min(maxHeight, available));
        window.MaxHeight = limit;
        if (double.IsNaN(window.Height) || window.Height > limit)
            window.Height = limit;
    }

    /// <summary>
    /// Sets each combo box's items again so their texts (enum descriptions) render anew, for
    /// instance after the language changes; the selection is kept.
    /// </summary>
    internal static void RefreshComboBoxes(Control root)
    {
        foreach (var comboBox in root.GetVisualDescendants().OfType<ComboBox>())
        {
            var items = comboBox.ItemsSource;
            var selected = comboBox.SelectedIndex;
            comboBox.ItemsSource = null;
            comboBox.ItemsSource = items;
            comboBox.SelectedIndex = selected;
        }
    }

    /// <summary>
    /// Focuses the box and selects all its text, so typing replaces the value.
    /// </summary>
    internal static void NumericUpDownSelectAll(NumericUpDown? numericUpDown)
    {
        if (numericUpDown is null || GetTextBox(numericUpDown) is not { } textBox)
            return;

        textBox.Focus();
        textBox.SelectAll();
    }

    /// <summary>
    /// Collapses the text selection of the box to its caret.
    /// </summary>
    internal static void ResetSelection(NumericUpDown numericUpDown)
    {
        if (GetTextBox(numericUpDown) is not { } textBox)
            return;

        textBox.SelectionStart = textBox.CaretIndex;
        textBox.SelectionEnd = textBox.CaretIndex;
    }

    /// <summary>
    /// Groups the thousands of the integer part the user typed (the fraction stays as typed) and
    /// keeps the caret at the same place among the digits, in a box that reads its text back with
    /// thousands (its ParsingNumberStyle): another box could not read the grouped text. After a deletion the caret keeps its
    /// distance from the end of the text.
    /// </summary>
    internal static void FormatUserInputForNumericUpDown(NumericUpDown? numericUpDown, bool afterDeletion = false)
    {
        if (numericUpDown?.Text is not { Length: > 0 } text || GetTextBox(numericUpDown) is not { } textBox
            || !numericUpDown.ParsingNumberStyle.HasFlag(NumberStyles.AllowThousands))
            return;

        var format = numericUpDown.NumberFormat ?? NumberFormatInfo.InvariantInfo;
        int separator = text.IndexOf(format.NumberDecimalSeparator, StringComparison.Ordinal);
        var integerPart = separator < 0 ? text : text[..separator];
        var digits = new string(integerPart.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0 || !decimal.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var integer))
            return;

        var sign = integerPart.TrimStart().StartsWith(format.NegativeSign, StringComparison.Ordinal) ? format.NegativeSign : string.Empty;
        var formatted = sign + integer.ToString("#,0", format) + (separator < 0 ? string.Empty : text[separator..]);
        if (formatted == text)
            return;

        int caret = Math.Clamp(textBox.CaretIndex, 0, text.Length);
        int fromEnd = text.Length - caret;
        int digitsBefore = text[..caret].Count(char.IsAsciiDigit);

        numericUpDown.Text = formatted;
        textBox.CaretIndex = afterDeletion
            ? Math.Max(0, formatted.Length - fromEnd)
            : IndexAfterDigits(formatted, digitsBefore);
    }

    private static int IndexAfterDigits(string text, int digits)
    {
        int index = 0;
        for (; index < text.Length && digits > 0; index++)
        {
            if (char.IsAsciiDigit(text[index]))
                digits--;
        }

        return index;
    }

    private static TextBox? GetTextBox(NumericUpDown numericUpDown)
        => numericUpDown.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
}
