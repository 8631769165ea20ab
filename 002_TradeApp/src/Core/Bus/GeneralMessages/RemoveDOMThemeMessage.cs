/*
 * Asks the user to confirm removing a DOM theme and, on a yes answer, removes it through the
 * owning control's selector view model. The dialog flow runs on the UI thread, and the control's
 * IsRemoving flag is raised for its duration.
 */
using TradeApp.Controls.Settings.DOM;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.DOM;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.Windows;

namespace TradeApp.Core.Bus.GeneralMessages;

internal sealed record RemoveDOMThemeMessage(DOMThemeSelectorControl owner, VisualSettings selectedTheme)
{
    private readonly DOMThemeSelectorControl owner = owner;
    private readonly VisualSettings selectedTheme = selectedTheme;

    internal void ShowDialog()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // Set before the dialog is shown, and cleared in the finally block whatever happens,
            // including an exception.
            owner.IsRemoving = true;
            try
            {
                // The theme title is passed through StringUtility.Shortener before being formatted
                // into the localized confirmation text.
                var confirmationMessageBox = new MessageBox(string.Format(System.Globalization.CultureInfo.CurrentCulture, ProgramCore.Localizer["RemoveDOMThemeConfirmation"],
                                                                                                      StringUtility.Shortener(selectedTheme.Title)),
                                                            ProgramCore.Localizer["Confirmation"],
                                                            MessageBox.ButtonsType.YesNo,
                                                            MessageBox.ConfirmationType.Removing);

                // When SettingsWindow.Instance is null, no dialog appears and nothing is removed.
                // Removal also does nothing if the control's DataContext is not a
                // DOMThemeSelectorViewModel.
                if (SettingsWindow.Instance != null && await confirmationMessageBox.ShowDialog<bool>(SettingsWindow.Instance).ConfigureAwait(true))
                {
                    (owner.DataContext as DOMThemeSelectorViewModel)?.RemoveTheme(selectedTheme);
                }
            }
            catch
            {
            }
            finally
            {
                // Any exception raised above is discarded by the empty catch, so only this reset
                // is observable after a failure.
                owner.IsRemoving = false;
            }
        });
    }
}
