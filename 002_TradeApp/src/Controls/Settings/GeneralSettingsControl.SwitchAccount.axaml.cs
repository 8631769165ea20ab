/*
 * Handles the account-switch button for crypto products. After the user confirms, it saves the
 * crypto profile, clears the stored login and restarts the application, passing each of these
 * steps to the switchToRealOrDemo operation. The window is disabled once saving begins. On failure
 * the error is logged, profile saves are resumed if the save step had started, and a message tells
 * whether the save or the restart stage failed.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TradeApp.Core;
using TradeApp.Core.Product;
using TradeApp.Models.Notification;
using TradeApp.Windows;

namespace TradeApp.Controls.Settings
{
    public partial class GeneralSettingsControl : UserControl
    {
        private async void SwitchAccountButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Does nothing unless the product is crypto, user data is loaded, no switch is already
            // running, and the control sits in a Window, which the dialogs need as their owner.
            if (!ProductContext.Current.IsCrypto || !ProgramCore.IsUserDataLoaded ||
                switchToRealOrDemo.IsInProgress ||
                TopLevel.GetTopLevel(this) is not Window window)
            {
                return;
            }

            // Set only when the save step begins, so the catch resumes profile saves only in that
            // case.
            bool profileSaved = false;
            SwitchAccountButton.IsEnabled = false;

            try
            {
                await switchToRealOrDemo.ExecuteAsync(
                    () => MessageBox.ShowDialog(window, ProgramCore.Localizer["SwitchCryptoAccountConfirmation"],
                        ProgramCore.Localizer["Confirmation"], MessageBox.ButtonsType.YesNo,
                        MessageBox.ConfirmationType.Message),
                    async () =>
                    {
                        profileSaved = true;
                        window.IsEnabled = false;
                        await ProgramCore.SaveCryptoProfileForRestartAsync().ConfigureAwait(true);
                    },
                    () => ProgramCore.MeasureCryptoSave("account-switch/clear-login",
                        ProgramCore.SavingManager.ClearCryptoLoginForRestart),
                    () => ProgramCore.RestartApplication(null, true)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // The same notification code is logged whichever step threw.
                ProgramCore.LogManager.Logging(AppNotification.DBSavingConfigError, ex);
                if (profileSaved)
                    ProgramCore.ResumeCryptoProfileSaves();
                window.IsEnabled = true;

                await MessageBox.ShowDialog(window,
                    ProgramCore.Localizer[
                        switchToRealOrDemo.CredentialsCleared
                            ? "SwitchCryptoAccountRestartError"
                            : "SwitchCryptoAccountSaveError"],
                    ProgramCore.Localizer["Notification"],
                    MessageBox.ButtonsType.Ok,
                    MessageBox.ConfirmationType.Message).ConfigureAwait(true);
            }
            finally
            {
                // Once credentials are cleared the button stays disabled; otherwise a cancelled,
                // failed or finished switch re-enables the window and button.
                if (!switchToRealOrDemo.CredentialsCleared)
                {
                    window.IsEnabled = true;
                    SwitchAccountButton.IsEnabled = true;
                }
            }
        }
    }
}
