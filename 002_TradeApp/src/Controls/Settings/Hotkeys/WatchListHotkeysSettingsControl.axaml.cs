/*
 * Avalonia control for watch-list hotkey settings that creates its own view model, refreshes
 * localized text on language change and unhooks its list when detached.
 */
using Avalonia.LogicalTree;
using TradeApp.Core;
using TradeApp.ViewModels.Controls.Settings.Hotkeys;

namespace TradeApp.Controls.Settings.Hotkeys;

internal sealed partial class WatchListHotkeysSettingsControl : TradeAppReactiveUserControl<WatchListHotkeysSettingsViewModel>
{
    #region Ctor

    public WatchListHotkeysSettingsControl()
    {
        InitializeComponent(true);
        // Each control instance builds its own view model instead of receiving one.
        DataContext = new WatchListHotkeysSettingsViewModel();
    }

    #endregion

    #region Methods

    internal void OnLanguageChanged()
    {
        // The header text is set here; the view model then refreshes its own strings, and this is
        // skipped if DataContext holds another type.
        ActionsTextBlock.Text = ProgramCore.Localizer["HotkeysTypeAction"];
        (DataContext as WatchListHotkeysSettingsViewModel)?.OnLanguageChanged();
    }

    #endregion

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        // Clearing ItemsSource before the base call releases the list box's item collection once
        // the control leaves the tree.
        HotKeysListBox.ItemsSource = null;
        base.OnDetachedFromLogicalTree(e);
    }
}
