/*
 * Re-shows the pending message after a short delay, or hides it when the owner window is
 * minimized.
 */
using System.Threading.Tasks;
using Avalonia.Controls;

namespace TradeApp.Controls.MainWindow;

public partial class HeaderPanel : UserControl
{
    private async Task ShowBraroroMessageWhenVisibleAsync(TradeApp.MainWindow owner)
    {
        // With no pending message, nothing is shown or hidden.
        if (_currentMessage == null)
            return;

        if (owner.WindowState == WindowState.Minimized)
        {
            HideBraroroMessage(true);
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so the show call runs there.
        await Task.Delay(80).ConfigureAwait(true);
        ShowBraroroMessage(_currentMessage);
    }
}
