/*
 * A numeric input control built on NumericUpDown. It filters typed text down to digits, a single
 * decimal separator and an optional leading minus. It cleans up key-up edits and pasted text,
 * keeps the value within Minimum and Maximum, can show " — " or Minimum for an empty field, and
 * adjusts selection on double press and on focus. Handlers share state through flags: OnTextInput
 * sets _lastAddedChar and HandleKeyUp reads and clears it. OnPreviewKeyDown sets _ctrlVPressed,
 * and HandleKeyUp consumes it. OnTextBoxPropertyChanged sets the whitespace and minus flags that
 * the Back and Delete handling reads. The inner text box is found on load, or lazily through the
 * TextBox property.
 */
using System.Globalization;
using System.Text;
using TradeApp.Core.Utils;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using EnumsNET;
using Braroro.Utils;

namespace TradeApp.Controls;

/// <summary>
/// Элемент управления для ввода числовых данных.
/// </summary>
public partial class NumericUpDownExtended : NumericUpDown
{
#region Dependency properties

    /// <summary>
    /// Идентификатор (<see cref="AvaloniaProperty"/>) свойства <see cref="IsNegative"/>.
    /// </summary>
    public static readonly StyledProperty<bool> IsNegativeProperty
        = AvaloniaProperty.Register<NumericUpDownExtended, bool>(nameof(IsNegative));

    /// <summary>
    /// Идентификатор (<see cref="AvaloniaProperty"/>) свойства <see cref="IsTextInputDisabled"/>.
    /// </summary>
    public static readonly StyledProperty<bool> IsTextInputDisabledProperty
        = AvaloniaProperty.Register<NumericUpDownExtended, bool>(nameof(IsTextInputDisabled));

    /// <summary>
    /// Идентификатор (<see cref="AvaloniaProperty"/>) свойства <see cref="Suffix"/>.
    /// </summary>
    public static readonly StyledProperty<string?> SuffixProperty
        = AvaloniaProperty.Register<NumericUpDownExtended, string?>(nameof(Suffix));

#endregion

#region Private fields

    /// <summary>
    /// The last character OnTextInput kept after filtering, or null. HandleKeyUp takes its Back,
    /// Delete and paste branch only when this is null or not a digit, and then resets it to null.
    /// </summary>
    private char? _lastAddedChar;
    private TextBox? _textBox;
    /// <summary>
    /// Set by a press with ClickCount 2 and cleared by any key down. While set, selection changes
    /// turn into select-all.
    /// </summary>
    private bool _isDoubleClickPressed;
    /// <summary>
    /// True only when the last key down was Ctrl+V with no other modifier. HandleKeyUp clears it
    /// after handling the paste once.
    /// </summary>
    private bool _ctrlVPressed;
    /// <summary>
    /// Set when an IsFocused change does not come from a true old value. The next non-empty
    /// selection change then resets the selection and clears this flag.
    /// </summary>
    private bool _isPointerButtonReleased;
    /// <summary>
    /// True when the character that GetAddedCharFromStrings found between the old and new text is
    /// whitespace.
    /// </summary>
    private bool _isWhiteSpaceChanged;
    /// <summary>
    /// True when the new text is exactly "-".
    /// </summary>
    private bool _isNegativeChanged;

#endregion

#region Constructors

    /// <summary>
    /// Инициализирует новый экземпляр класса
    /// <see cref="NumericUpDownExtended"/> и с параметром <see cref="IsNegative"/> равным
    /// <see langword="false"/>.
    /// </summary>
    public NumericUpDownExtended()
    {
        this.InitializeComponent();

        // Display formatting uses the same NumberFormat whose decimal separator OnTextInput
        // inserts and HandleKeyUp searches for.
        NumberFormat = NumericUtility.InvariantCultureInfo.NumberFormat;

        // Отслеживание ввода текста.
        AddHandler(TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
        // Tunnel routing lets the click count be recorded before the inner text box handles the
        // press.
        AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);

        // Records Ctrl+V and clears the double-press flag before the key reaches the text box.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

#endregion

#region	Public properties

    /// <summary>
    /// Получает или задает признак применения отрицательного числа.
    /// </summary>
    /// <value>
    /// <see langword="True"/> — если отрицательный; иначе — <see langword="false"/>.
    /// </value>
    public bool IsNegative
    {
        get => GetValue(IsNegativeProperty);
        set => SetValue(IsNegativeProperty, value);
    }

    /// <summary>
    /// Получает или задает признак запрета ввода текста в числовое поле.
    /// </summary>
    public bool IsTextInputDisabled
    {
        get => GetValue(IsTextInputDisabledProperty);
        set => SetValue(IsTextInputDisabledProperty, value);
    }

    /// <summary>
    /// Получает или задает признак отображения плейсхолдера для пустых значений.
    /// </summary>
    public bool UsePlaceholderForEmptyValue { get; set; }

    /// <summary>
    /// Получает или задает значение, которое подставляется в случае ручной потери фокуса
    /// из текстового поля при его пустом состоянии.
    /// </summary>
    public bool UseMinimumForEmptyValue { get; set; }

    /// <summary>
    /// Получает или задает суффикс текстового поля.
    /// </summary>
    /// <remarks><see langword="Null"/> — не отображается.</remarks>
    public string? Suffix
    {
        get => GetValue(SuffixProperty);
        set => SetValue(SuffixProperty, value);
    }

    /// <summary>
    /// Получает текстовое поле управляющего элемента.
    /// </summary>
    internal TextBox TextBox
    {
        // The lookup can still return null before the template is applied, which is why callers
        // compare this property with null!.
        get
        {
            if (_textBox == null)
            {
                GetTextBox();
            }
            return _textBox!;
        }
    }

    /// <summary>
    /// While true, OnTextBoxPropertyChanged skips its selection and focus handling.
    /// </summary>
    internal bool IsSelectionReseting { get; set; }

    /// <summary>
    /// Makes the control use the NumericUpDown theme and template instead of looking up one for
    /// this type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(NumericUpDown);

#endregion

#region Event handling

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // The template is applied by load time, so the text box lookup can find it and the suffix
        // is placed.
        GetTextBox();
    }

    /// <summary>
    /// При запуске с инициализированным как <see langword="null"/> значением произходит сдвиг ввода.
    /// Для его устранения при первом нажатии на кнопку инкремента/декремента значению проставляется
    /// ноль.
    /// </summary>
    protected override void OnSpin(SpinEventArgs e)
    {
        // With a null Value, the first up or down press only sets 0 and does not step. For
        // example, null plus up gives 0, and the next up gives 0 + Increment.
        if (Value == null)
        {
            Value = default(decimal);
            return;
        }
        base.OnSpin(e);
    }

    /// <summary>
    /// Возвращает добавленный символ между двумя строками.
    /// </summary>
    /// <param name="a">Строка, в которой преобладает 1 символ.</param>
    /// <param name="b">Строка, которая короче на 1 симвло.</param>
    /// <returns>Символ; иначе — <see langword="null"/>.</returns>
    private static char? GetAddedCharFromStrings(string? a, string? b)
    {
        if (a == null)
        {
            return null;
        }

        if (b == null)
        {
            return null;
        }

        // Only a length difference of exactly one is compared. At the call in
        // OnTextBoxPropertyChanged, a is the old text and b the new one.
        if (a.Length - b.Length != 1)
        {
            return null;
        }

        var minLength = Math.Min(a.Length, b.Length);
        // Returns the first character of a that differs from b. For a="123" and b="13", index 1
        // differs and '2' is returned. For a="123" and b="12" nothing differs within two
        // characters, so null is returned.
        for (var i = 0; i < minLength; i++)
        {
            if (a[i] == b[i])
            {
                continue;
            }
            return a[i];
        }

        return null;
    }

    private void OnTextInput(object? sender, TextInputEventArgs a)
    {
        // When input is disabled, the event is marked handled so nothing is inserted.
        // Whitespace-only text, or text not coming from a TextBox, passes through unchanged.
        if (IsTextInputDisabled || string.IsNullOrWhiteSpace(a.Text) || a.Source is not TextBox textbox)
        {
            _lastAddedChar = null;
            a.Handled = IsTextInputDisabled;
            return;
        }

        var sb = new StringBuilder(a.Text.Length);
        // Read from the current Text so that at most one separator exists. For example, typing
        // "1,5,3" into an empty field yields "1.5" plus "3" when the separator is a point.
        var containsDecimalSeparator = Text?.Contains(NumericUtility.InvariantCultureInfo.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal) ?? false;
        var containsNegativeSeparator = Text?.Contains('-', StringComparison.Ordinal) ?? false;
        // HasAnyFlags comes from EnumsNET. Without AllowDecimalPoint, separator characters fall
        // through to the minus check and are dropped.
        var isDecimalPointAllowed = ParsingNumberStyle.HasAnyFlags(NumberStyles.AllowDecimalPoint);

        foreach (var c in a.Text)
        {
            if (char.IsDigit(c))
            {
                sb.Append(c);
                continue;
            }

            // Any of these five characters becomes the NumberFormat decimal separator.
            if (isDecimalPointAllowed && c is ',' or '.' or '/' or 'б' or 'ю')
            {
                if (!containsDecimalSeparator)
                {
                    containsDecimalSeparator = true;
                    sb.Append(NumericUtility.InvariantCultureInfo.NumberFormat.NumberDecimalSeparator);
                }
                continue;
            }
            
            // Every other character is dropped unless IsNegative is set and SelectionStart or
            // SelectionEnd is 0.
            if (!IsNegative || textbox.SelectionStart != 0 && textbox.SelectionEnd != 0)
            {
                continue;
            }
            
            // Only '-' survives, and only when Text has no minus yet.
            if (containsNegativeSeparator || c != '-')
            {
                continue;
            }
                
            sb.Append(c);
        }

        // The event text is replaced with the filtered result, so an empty result inserts nothing.
        a.Text = sb.ToString();
        _lastAddedChar = sb.Length > 0 ? sb[^1] : null;
    }

    private void HandleKeyUp(object? sender, KeyEventArgs a)
    {
        // Equivalent to: no character was kept, or the last kept character is not a digit.
        if (_lastAddedChar == null || _lastAddedChar != null && !char.IsDigit(_lastAddedChar.Value))
        {
            switch (a.Key)
            {
                case Key.Back:
                {
                    if (TextBox != null!)
                    {
                        if (TextBox.CaretIndex != 0 && Text != null)
                        {
                            if (_isWhiteSpaceChanged)
                            {
                                // Removes the character before the caret and moves the caret back
                                // one place to follow it.
                                Text = Text.Remove(TextBox.CaretIndex - 1, 1);
                                TextBox.CaretIndex--;
                            }
                            else if (_isNegativeChanged)
                            {
                                Text = Text.Remove(TextBox.CaretIndex - 1, 1);
                            }
                        }
                    }

                    // Back always ends with formatting called with true, whether or not a
                    // character was removed.
                    UserControlUtility.FormatUserInputForNumericUpDown(this, true);

                    return;
                }
                case Key.Delete:
                {
                    if (TextBox != null! && Text != null && TextBox.Text != null! && TextBox.CaretIndex != TextBox.Text.Length)
                    {
                        if (_isWhiteSpaceChanged)
                        {
                            // Delete removes the character at the caret, so the caret stays where
                            // it is.
                            Text = Text.Remove(TextBox.CaretIndex, 1);
                        }
                        else if (_isNegativeChanged)
                        {
                            Text = Text.Remove(TextBox.CaretIndex, 1);
                        }
                    }
                    
                    UserControlUtility.FormatUserInputForNumericUpDown(this, true);
                    return;
                }
            }

            if (_ctrlVPressed)
            {
                _ctrlVPressed = false;

                var text = Text;
                // Whitespace is removed and the text is passed through ToCulteredNumberStr, then
                // parsed invariantly with NumberStyles.Any. Text that fails to parse is left as it
                // is.
                if (text != null &&
                    decimal.TryParse(text.RemoveWhitespaces().ToCulteredNumberStr(), NumberStyles.Any,
                        CultureInfo.InvariantCulture, out var parsedValue))
                {
                    // Only values above Maximum are capped here. The caret goes to the end of the
                    // text as it was read before Value was set.
                    Value = parsedValue > Maximum ? Maximum : parsedValue;
                    if (TextBox != null!)
                    {
                        TextBox.CaretIndex = text.Length;
                    }
                }
                
                return;
            }
        }

        // Formats only when the caret is at or before the separator, or when there is no
        // separator. For "12.5" the separator is at 2: caret 1 formats and caret 4 does not.
        var caretIndex = Text?.IndexOf(NumericUtility.InvariantCultureInfo.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal) ?? -1;
        if (caretIndex != -1)
        {
            if (TextBox != null! && Text != null && TextBox.CaretIndex <= caretIndex)
            {
                UserControlUtility.FormatUserInputForNumericUpDown(this, false);
            }
        }
        else
        {
            UserControlUtility.FormatUserInputForNumericUpDown(this, false);
        }

        _lastAddedChar = null;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs a)
    {
        _ctrlVPressed = a.KeyModifiers == KeyModifiers.Control && a.Key == Key.V;
        _isDoubleClickPressed = false;
    }

    private void HandleValueChanged(object? sender, NumericUpDownValueChangedEventArgs a)
    {
        // Text is re-read in invariant form (a comma typed as the separator is already a point,
        // OnTextInput; a comma left in Text groups thousands, as the format writes "6,000"). The
        // placeholder is shown only when parsing fails and the new value is null.
        if (decimal.TryParse(Text,
                NumberStyles.Any, CultureInfo.InvariantCulture,
                out var newValue))
        {
            Value = newValue; 
            return; 
        }
        
        // When the placeholder is off, unparsable text leaves Value and Text unchanged.
        if (!a.NewValue.HasValue && UsePlaceholderForEmptyValue)
        {
            Value = null;
            Text = " — ";
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs a)
    {
        _isDoubleClickPressed = a.ClickCount == 2;
    }

    /// <summary>
    /// A null Value compares false against both bounds, so it stays null.
    /// </summary>
    private void ClampValueOnKeyDown(object? sender, KeyEventArgs a)
    {
        if (Value < Minimum)
        {
            Value = Minimum;
        }
        else if (Value > Maximum)
        {
            Value = Maximum;
        }
    }

    private void OnTextBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs a)
    {
        // After a double press, all text is selected unless the caret is at the end of the text.
        if (a.Property == TextBox.SelectionEndProperty && !IsSelectionReseting && TextBox != null!)
        {
            if (_isDoubleClickPressed)
            {
                if (TextBox.CaretIndex != TextBox.Text?.Length)
                {
                    TextBox.SelectAll();
                    return;
                }
            }
            
            // The first non-empty selection after focus arrives is reset.
            if (_isPointerButtonReleased && TextBox.SelectionStart != TextBox.SelectionEnd)
            {
                UserControlUtility.ResetSelection(this);
                _isPointerButtonReleased = false;
                return;
            }
        }
        
        if (a.Property == TextBox.SelectionStartProperty && !IsSelectionReseting && TextBox != null!)
        {
            if (_isDoubleClickPressed)
            {
                TextBox.SelectAll();
                return;
            }
            
            if (_isPointerButtonReleased && TextBox.SelectionStart != TextBox.SelectionEnd)
            {
                UserControlUtility.ResetSelection(this);
                _isPointerButtonReleased = false;
                return;
            }
        }
        
        if (a.Property == IsFocusedProperty && !IsSelectionReseting)
        {
            // An old value of true means focus was lost, so the selection is reset.
            if (a.OldValue != null! && a.OldValue is true)
            {
                UserControlUtility.ResetSelection(this);
                return;
            }
            
            _isPointerButtonReleased = true;
            return;
        }

        if (a.Property == TextBox.TextProperty)
        {
            var oldText = a.OldValue?.ToString();
            var newText = a.NewValue?.ToString();
            var addedChar = GetAddedCharFromStrings(oldText, newText);
            // Uses (old, new) order. For old "1 2" and new "12", the character at index 1 differs
            // and is a space, so the flag is set.
            _isWhiteSpaceChanged = addedChar is { } nonNullableAddedChar && char.IsWhiteSpace(nonNullableAddedChar);
            _isNegativeChanged = newText is { Length: 1 } && newText[0] == '-';
        }
    }

    private void HandleGotFocus(object? sender, FocusChangedEventArgs a)
    {
        // Clears the exact placeholder string so the user starts typing into an empty field.
        if (Text == " — ")
        {
            Text = null;
        }
    }

    private void HandleLostFocus(object? sender, RoutedEventArgs a)
    {
        // Invisible instances, or a sender that is not this type, are ignored.
        if ((sender as NumericUpDownExtended)?.IsVisible != true)
        {
            return;
        }

        // UseMinimumForEmptyValue wins over the placeholder when both are set. With neither set,
        // the empty field stays as it is.
        if (Value == null || string.IsNullOrWhiteSpace(Text))
        {
            if (UseMinimumForEmptyValue)
            {
                Value = Minimum;
            }
            else if (UsePlaceholderForEmptyValue)
            {
                Text = " — ";
            }

            if (TextBox != null!)
            {
                TextBox.CaretIndex = 0;
            }
            return;
        }

        if (Value < Minimum)
        {
            Value = Minimum;
        }
        else if (Value > Maximum)
        {
            Value = Maximum;
        }

        if (TextBox != null!)
        {
            // After clamping, the caret goes back to index 0.
            TextBox.CaretIndex = 0;
        }
    }

#endregion

#region	Private methods

    /// <summary>
    /// Finds the template's text box (there once the template is applied) and puts the suffix in it.
    /// </summary>
    private void GetTextBox()
    {
        // Takes the first TextBox descendant, which is null until the template exists.
        _textBox = Avalonia.VisualTree.VisualExtensions.FindDescendantOfType<TextBox>(this);
        UpdateSuffix();
    }

    private void UpdateSuffix()
    {
        if (_textBox != null!)
        {
            // A null or empty Suffix removes the right-side content.
            _textBox.InnerRightContent = string.IsNullOrEmpty(Suffix) ? null : new TextBlock { Text = Suffix };
        }
    }

#endregion
}
