/*
 * Code-behind for an about dialog that creates its view model, drags the window from a panel,
 * closes on Escape and makes the word TradingView in a text block act as a link. Pointer moves and
 * presses share one hit test, so the hand cursor appears exactly where a press runs the link
 * command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using TradeApp.Core.Localization;
using TradeApp.ViewModels;
using TradeApp.Controls;
using System.Diagnostics.CodeAnalysis;

namespace TradeApp.Windows
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            DataContext = new AboutWindowViewModel();
        }

        private static bool PointInClickableTvWord(TextBlock tb, PointerEventArgs e)
        {
            var inlines = tb.Inlines;
            if (inlines == null)
            {
                return false;
            }

            // A null inline text falls back to -1, so a text block with no text is treated as not
            // containing the word.
            var idx = inlines.Text?.IndexOf("TradingView", StringComparison.Ordinal) ?? -1;
            if (idx < 0)
            {
                return false;
            }

            var layout = tb.TextLayout;

            var hit = layout.HitTestPoint(e.GetPosition(tb));
            // Only the first occurrence counts: if idx is 10, positions 10 through 20 qualify,
            // because the word has 11 characters.
            return hit.IsInside && hit.TextPosition >= idx && hit.TextPosition < idx + "TradingView".Length;
        }

        private void AuthorANurseOnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not TextBlock tb || !PointInClickableTvWord(tb, e))
            {
                return;
            }

            if (DataContext is not AboutWindowViewModel vm)
            {
                return;
            }
            
            // Execute returns an observable that does nothing until subscribed, so Subscribe is
            // what triggers the command.
            vm.OpenTVLinkCommand.Execute().Subscribe().Dispose();
        }

        private void TextBlock_OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (sender is not TextBlock tb)
            {
                return;
            }

            // Setting the cursor to null drops the local cursor, so the element falls back to its
            // inherited cursor.
            tb.Cursor = PointInClickableTvWord(tb, e)
                ? new Cursor(StandardCursorType.Hand)
                : null;
        }

        private void Panel_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void InputElement_OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
