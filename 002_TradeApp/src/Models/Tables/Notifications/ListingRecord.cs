/*
 * Represents a notification-table row for a listed symbol. It shows the listing date and time and
 * lets the user turn listing notifications for that symbol on or off. Exchange and SymbolName are
 * read from the symbol on each get, while IsBraroro and the icon are taken once from the exchange
 * storage. The two commands add or remove the symbol's hash code in ListingInstrumentIds of the
 * shared table configuration and then re-announce IsNotificationActivatedButtonActivated. Button
 * visibility follows the IsNotifyAllListings setting, but it is re-announced only through
 * RefreshNotificationButtons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using TradeApp.TradingSystem.Extensions;
using ReactiveUI;
using System.Reactive;
using Avalonia.Controls;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.Core;
using TradeApp.ViewModels;

namespace TradeApp.Models.Tables.Notifications;

internal sealed class ListingRecord : ViewModelBase
{
    public Symbol Symbol { get; }

    [NotMapped]
    public Braroro.Enums.ExchangeType Exchange => Symbol.Exchange;

    public DateTime? Date { get; private set; }
    public string SymbolName => Symbol.Title;

    private string _symbolTypeTitle = null!;
    public string SymbolTypeTitle
    {
        get => _symbolTypeTitle;
        set => this.RaiseAndSetIfChanged(ref _symbolTypeTitle, value);
    }

    private object _exchangeIconPath = null!;
    [NotMapped]
    public object ExchangeIconPath
    {
        get => _exchangeIconPath;
        set => this.RaiseAndSetIfChanged(ref _exchangeIconPath, value);
    }

    private readonly bool _isBraroroExchange;
    [NotMapped]
    public bool IsBraroro => _isBraroroExchange;

    private string _strDate;
    public string StrDate
    {
        get => _strDate;
        set => this.RaiseAndSetIfChanged(ref _strDate, value);
    }

    private string _strTime;
    public string StrTime
    {
        get => _strTime;
        set => this.RaiseAndSetIfChanged(ref _strTime, value);
    }

    public DataGridRow Row { get; set; } = null!;

    private bool _isNew;
    public bool IsNew
    {
        get => _isNew;
        set => this.RaiseAndSetIfChanged(ref _isNew, value);
    }

    public ReactiveCommand<Unit, Unit> ActivateNotificationsCommand { get; set; }
    public ReactiveCommand<Unit, Unit> DeactivateNotificationsCommand { get; set; }

    /// <summary>
    /// This is read from configuration on every get. Nothing here observes that setting, so
    /// RefreshNotificationButtons has to be called after it changes for bindings to re-read it.
    /// </summary>
    public bool IsNotificationButtonsVisible
    {
        get => !ProgramCore.ConfigManager.Tables.IsNotifyAllListings;
    }

    /// <summary>
    /// The configured set is keyed by Symbol.GetHashCode(), the same value the two commands add and
    /// remove.
    /// </summary>
    public bool IsNotificationActivatedButtonActivated
    {
        get => ProgramCore.ConfigManager.Tables.ListingInstrumentIds.Contains(Symbol.GetHashCode());
    }

    private void ActivateNotifications()
    {
        ProgramCore.ConfigManager.Tables.ListingInstrumentIds.Add(Symbol.GetHashCode());
        // The getter reads configuration, so without this notification bound controls would keep
        // the old state after the list changes.
        this.RaisePropertyChanged(nameof(IsNotificationActivatedButtonActivated));
    }

    private void DeactivateNotifications()
    {
        ProgramCore.ConfigManager.Tables.ListingInstrumentIds.Remove(Symbol.GetHashCode());
        this.RaisePropertyChanged(nameof(IsNotificationActivatedButtonActivated));
    }

    internal void RefreshNotificationButtons()
    {
        this.RaisePropertyChanged(nameof(IsNotificationButtonsVisible));
    }

    public ListingRecord(Symbol symbol) : base()
    {
        _symbolTypeTitle = string.Empty;
        _strDate = string.Empty;
        _strTime = string.Empty;
        Symbol = symbol;

        SymbolTypeTitle = Symbol.Type.GetLabel();

        // This looks up the exchange by Symbol.Exchange as it is, without the
        // BitgetBraroro-to-Bitget mapping that BaseAlertRecord applies.
        var exchange = TradingCore.ExchangeStorage[Symbol.Exchange];

        ExchangeIconPath = exchange.Icon;
        // Read once at construction, so IsBraroro never changes afterwards.
        _isBraroroExchange = exchange.IsBraroro;

        Date = symbol.GetListingDateTime();
        if (Date.HasValue)
        {
            // Both parts use invariant culture, and StrTime carries a leading space. When there is
            // no listing date, StrDate becomes a dash with spaces and StrTime stays empty.
            StrDate = Date.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            StrTime = " " + Date.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        else
        {
            StrDate = " — ";
        }

        ActivateNotificationsCommand = ReactiveCommand.Create(ActivateNotifications);
        DeactivateNotificationsCommand = ReactiveCommand.Create(DeactivateNotifications);
    }
}
