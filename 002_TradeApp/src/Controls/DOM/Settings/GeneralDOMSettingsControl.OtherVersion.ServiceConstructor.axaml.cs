/*
 * Builds the general DOM settings user control by loading its Avalonia markup.
 */
using Avalonia.Controls;

namespace TradeApp.Controls.DOM.Settings;

public partial class GeneralDOMSettingsControl : UserControl
{
    public GeneralDOMSettingsControl(DOMSettingsService DOMSettingsService)
    {
        InitializeComponent();
    }
}
