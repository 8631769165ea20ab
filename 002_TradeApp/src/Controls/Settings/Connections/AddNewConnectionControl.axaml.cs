/*
 * Lets the user pick an exchange for a new connection: the select handler reads the ExchangeType
 * from the clicked button's Tag and raises OnExchangeSelected. The other handlers only open web
 * pages through HttpUtility.OpenUrl.
 */
using Avalonia;
using Avalonia.Interactivity;
using Braroro.Enums;
using Braroro.Utils;
using System;
using Avalonia.Controls;
using TradeApp.TradingSystem;
using TradeApp.Core;

namespace TradeApp.Controls.Settings.Connections;

public partial class AddNewConnectionControl : UserControl
{
    public AddNewConnectionControl()
    {
        InitializeComponent();
    }

    public event EventHandler OnExchangeSelected;

    private void TextBlock_OnPointerPressed(object sender, RoutedEventArgs e)
    {
        // Senders that are not a TextBlock, or whose Tag is not an ExchangeType, are ignored.
        if (sender is not TextBlock { Tag: ExchangeType registerExchange }) return;
        HttpUtility.OpenUrl(TradingCore.ExchangeStorage[registerExchange].RegistrationURL);
    }

    private void OnSelectButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not ExchangeType selectedExchange) return;
        // With no subscribers the null-conditional call does nothing.
        OnExchangeSelected?.Invoke(this, new OnExchangeSelectedEventArgs(selectedExchange));
    }

    private void PromocodeButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Plain string concatenation, so the base URL must supply any separator before the page
        // name.
        HttpUtility.OpenUrl(ProgramCore.KnowledgeBaseURL + "trading-bonuses");
    }

    private void RegisterButton_OnClick(object sender, RoutedEventArgs e)
    {
        // This always opens the BinanceBraroro registration page, whatever logos the card shows.
        HttpUtility.OpenUrl(TradingCore.ExchangeStorage[ExchangeType.BinanceBraroro].RegistrationURL);
    }
}

/// <summary>
/// SelectedExchange is nullable, although this control always passes a value.
/// </summary>
public class OnExchangeSelectedEventArgs(ExchangeType? exchangeType) : EventArgs
{
    public ExchangeType? SelectedExchange = exchangeType;
}
