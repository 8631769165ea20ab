/*
 * Fills the spot and futures volume-mode combo boxes with their allowed modes, and refills them
 * whenever the localizer reports a language change, until the control leaves the logical tree.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.Settings;

namespace TradeApp.Controls.Settings;

public partial class ExchangeGlobalVolumesControl : UserControl
{
    public ExchangeGlobalVolumesControl()
    {
        InitializeComponent();

        // This must follow InitializeComponent, which creates the combo boxes that are filled
        // here.
        InitializeItemSources();
        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
    }

    private ExchangeGlobalVolumesControlViewModel? ViewModel => DataContext as ExchangeGlobalVolumesControlViewModel;

    protected override void OnDetachedFromLogicalTree(global::Avalonia.LogicalTree.LogicalTreeAttachmentEventArgs e)
    {
        // Detaching undoes the constructor's subscription, so the localizer stops calling into
        // this control, and clearing DataContext drops the view model.
        ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;
        DataContext = null;

        base.OnDetachedFromLogicalTree(e);
    }

    private void OnLanguageChanged(object? sender, string e)
    {
        InitializeItemSources();
        UserControlUtility.RefreshComboBoxes(this);
    }

    private void InitializeItemSources()
    {
        // Spot allows USDT or a percentage of purchasing power, while futures replaces the
        // percentage with leverage.
        SpotVolumeModeTypeComboBox.ItemsSource = new List<GlobalVolumeModeType>
        {
            GlobalVolumeModeType.USDT,
            GlobalVolumeModeType.PercentFromPurchasingPower
        };
        FuturesVolumeModeTypeComboBox.ItemsSource = new List<GlobalVolumeModeType>
        {
            GlobalVolumeModeType.USDT,
            GlobalVolumeModeType.Leverage
        };
    }
}
