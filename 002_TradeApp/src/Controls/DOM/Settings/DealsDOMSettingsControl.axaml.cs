using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using TradeApp.ViewModels.Controls.DOM.Settings;
using TradeApp.Windows.DOM;

namespace TradeApp.Controls.DOM.Settings;

public partial class DealsDOMSettingsControl : UserControl
{
    private DOMWindow _owner;
    internal DOMWindow Owner
    {
        get => _owner;
        set
        {
            if (value == null || (_owner?.Equals(value) ?? false))
            {
                return;
            }

            DataContext = value.ViewModel == null
                ? null
                : new DealsDOMSettingsViewModel(value.ViewModel.Symbol, value.ViewModel.UserSettings.DealsConfig);
            _owner = value;
        }
    }

    public DealsDOMSettingsControl()
    {
        InitializeComponent();
    }

}
