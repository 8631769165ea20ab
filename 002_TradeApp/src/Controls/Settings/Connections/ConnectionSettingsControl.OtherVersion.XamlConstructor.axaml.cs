/*
 * Parameterless constructor that builds the connection settings control from its paired XAML.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using ReactiveUI.Avalonia;
using TradeApp.ViewModels.Controls.Settings;

namespace TradeApp.Controls.Settings.Connections;

internal sealed partial class ConnectionSettingsControl : TradeAppReactiveUserControl<ConnectionSettingsViewModel>
{
    public ConnectionSettingsControl()
    {
        // Controls declared in the XAML exist only after this call.
        AvaloniaXamlLoader.Load(this);
    }
}
