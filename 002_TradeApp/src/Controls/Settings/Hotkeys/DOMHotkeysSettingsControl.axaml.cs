/*
 * Avalonia user control for DOM hotkey settings. It fills two combo boxes with every value of the
 * mouse-wheel command and mouse trade type enums. When the language changes, it rebuilds those
 * lists and the localized section captions. When removed from the logical tree, it empties its
 * list boxes.
 */
#pragma warning disable CS8618

using Avalonia.Controls;
using Avalonia.LogicalTree;
using System.Collections.Generic;
using TradeApp.Core;
using TradeApp.Core.Localization;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.Settings.Hotkeys;
using TradeApp.Windows.DOM.Enums;
using EnumsNET;

namespace TradeApp.Controls.Settings.Hotkeys;

internal sealed partial class DOMHotkeysSettingsControl : TradeAppReactiveUserControl<DOMHotkeysSettingsViewModel>
{
    static DOMHotkeysSettingsControl()
    {
        // Built once per type and shared by every instance.
        MouseWheelCommandSource = [.. Enums.GetValues<MouseWheelBtnCommandType>()];
    }

    #region Constructors

    public DOMHotkeysSettingsControl()
    {
        InitializeComponent();

        // Runs before DataContext is set; the ?. on ViewModel lets this first fill happen with no
        // view model yet.
        DomBtnTypesInit();

        DataContext = new DOMHotkeysSettingsViewModel();
    }

    #endregion // Constructors

    #region Properties

    public static List<MouseWheelBtnCommandType> MouseWheelCommandSource { get; }

    #endregion // Properties

    #region Methods

    internal void OnLanguageChanged()
    {
        // -----------------------------------------------------

        TradingTextBlock.Text = ProgramCore.Localizer["HotkeysTypeTrading"];
        ScalingTextBlock.Text = ProgramCore.Localizer["HotkeysTypeScaling"];
        ActionTextBlock.Text = ProgramCore.Localizer["HotkeysTypeAction"];
        CenteringTextBlock.Text = ProgramCore.Localizer["HotkeysTypeCentering"];

        // -----------------------------------------------------

        DomBtnTypesInit();
        // The combo box sources are rebuilt before the refresh, and the view model is told of the
        // change only after both.
        UserControlUtility.RefreshComboBoxes(this);

        // -----------------------------------------------------

        (DataContext as DOMHotkeysSettingsViewModel)?.OnLanguageChanged();
    }

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        // -----------------------------------------------------

        TradingListBox.ItemsSource = null;
        ScalingListBox.ItemsSource = null;
        CenteringListBox.ItemsSource = null;
        ActionsListBox.ItemsSource = null;

        // -----------------------------------------------------

        base.OnDetachedFromLogicalTree(e);
    }

    private void DomBtnTypesInit()
    {
        // Clearing and reassigning the source makes the combo box rebuild its items. The selection
        // is then restored from the view model, because replacing the source drops it.
        DomMouseWheelCb.ItemsSource = null;
        DomMouseWheelCb.ItemsSource = Enums.GetValues(typeof(MouseWheelBtnCommandType));
        DomMouseWheelCb.SelectedItem = ViewModel?.DomMouseWheelBtnCommand;

        MouseTradeTypeCb.ItemsSource = null;
        MouseTradeTypeCb.ItemsSource = Enums.GetValues(typeof(MouseTradeType));
        MouseTradeTypeCb.SelectedItem = ViewModel?.MouseTradeTypeCommand;
    }

    #endregion // Methods
}
