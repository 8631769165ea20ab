/*
 * Renders a QR code for a URL into this control's image, passing whether the theme is Light and
 * hiding the image if generation returns null or throws.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using TradeApp.Core;
using Braroro.Utils;
using TradeApp.Models.Configuration.App.Enums;

namespace TradeApp.Controls.MainWindow;

public partial class QRCodeContextItem : UserControl
{
    public QRCodeContextItem() => InitializeComponent();

    public void SetQrCodeFromSvg(string url)
    {
        QrCodeImage.Margin = new Avalonia.Thickness(0);
        try
        {
            QrCodeImage.Source = HttpUtility.GenerateQRCode(url, ProgramCore.ConfigManager.General.Theme == ThemeType.Light);
            QrCodeImage.IsVisible = QrCodeImage.Source != null;
        }
        catch
        {
            // Any exception hides the image instead of propagating to the caller.
            QrCodeImage.IsVisible = false;
        }
    }
}
