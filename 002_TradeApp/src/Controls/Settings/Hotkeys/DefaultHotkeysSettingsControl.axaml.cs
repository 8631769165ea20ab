/*
 * Shows default hotkey settings: it creates its own view model, refreshes two heading texts and
 * the view model's texts on a language change, and unbinds both lists when removed from the
 * logical tree.
 */
#nullable disable
namespace TradeApp.Controls.Settings.Hotkeys;

using Avalonia.LogicalTree;
using TradeApp.Core;
using TradeApp.ViewModels.Controls.Settings.Hotkeys;

internal sealed partial class DefaultHotkeysSettingsControl
    : TradeAppReactiveUserControl<DefaultHotkeysSettingsViewModel>
{
    public DefaultHotkeysSettingsControl()
    {
        this.InitializeComponent();

        DataContext = new DefaultHotkeysSettingsViewModel();
    }

    internal void OnLanguageChanged()
    {
        TablesTextBlock.Text = ProgramCore.Localizer["HotkeysTypeTables"];
        ActionTextBlock.Text = ProgramCore.Localizer["HotkeysTypeAction"];

        (DataContext as DefaultHotkeysSettingsViewModel)?.OnLanguageChanged();
    }

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        // Clearing ItemsSource drops each list box's reference to its item collection before the
        // base detach logic runs.
        HotKeysActionsListBox.ItemsSource = null;
        HotKeysTablesListBox.ItemsSource = null;

        base.OnDetachedFromLogicalTree(e);
    }
}
