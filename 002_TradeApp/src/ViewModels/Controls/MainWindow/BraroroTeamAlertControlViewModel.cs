/*
 * Presents one team alert in the main window. UpdateAlert copies the alert into bindable titles,
 * restyles the attached control for breaking or normal alerts, and resolves a connection colour.
 * SetupAlertControl has to run first for the styling to apply; otherwise only the properties
 * change. GetDesiredSymbol maps the alert's symbol to one on an exchange with a default user
 * connection, and that connection supplies the colour. ConnectionColor is assigned in work posted
 * to the UI thread, so it updates after the other properties.
 */
using System;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using TradeApp.Controls.MainWindow;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Controls.MainWindow;

internal sealed class BraroroTeamAlertControlViewModel : ViewModelBase
{
    #region Public and private fields and properties

    /// <summary>
    /// Null until SetupAlertControl runs, and UpdateAlert skips all styling while it is null.
    /// </summary>
    private BraroroTeamAlertControl? _alertControl;

    internal SvgImage? ExchangeIcon
    {
        get;
        set => RaiseAndSetIfChanged(ref field, value);
    }

    internal string TabBaseAssetTitle
    {
        get;
        set => RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    internal string TabQuoteAssetTitle
    {
        get;
        set => RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    /// <summary>
    /// Assigned only inside posted UI-thread callbacks, which raise the change themselves because
    /// this setter does not.
    /// </summary>
    internal SolidColorBrush? ConnectionColor
    {
        get;
        private set;
    }

    internal string SymbolTypeTitle
    {
        get;
        set => RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    internal string TimeFrameDescription
    {
        get;
        set => RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    internal string SenderTitle
    {
        get;
        set => RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    internal string Content
    {
        get;
        set => RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    internal string PriceVolumeString
    {
        get;
        set => RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    internal string? GroupName
    {
        get;
        private set;
    }

    /// <summary>
    /// Also the input that GetDesiredSymbol resolves from.
    /// </summary>
    internal Symbol? Symbol
    {
        get;
        private set;
    }

    #endregion
    #region Public and private methods

    public void UpdateAlert(BraroroTeamAppAlert alert)
    {
        Symbol = alert.Symbol;
        ExchangeIcon = Symbol == null ? null : TradingCore.ExchangeStorage[Symbol.Exchange].Icon;
        
        var isBreaking = alert.Type == BraroroTeamAlertType.BREAKING;
        
        if (_alertControl != null)
        {
            // Resetting first keeps the previous alert's state from carrying over. Breaking alerts
            // add the "Breaking" class and a red brush; others remove the class and use the DOM
            // default alerts tab background.
            _alertControl.ResetAlertedState();
            if (isBreaking)
            {
                _alertControl.Classes.Add("Breaking");
                _alertControl.SetAlertedState(ColorsUtility.GetBrush("red_brush")!);
            }
            else
            {
                _alertControl.Classes.Remove("Breaking");
                _alertControl.SetAlertedState(new SolidColorBrush(DomViewModel.DefaultSettings.AlertsTabBackground));
            }
        }
        
        // Timeframe, sender, content and price/volume are set before the symbol check, so they
        // still update for alerts without a symbol; the symbol fields and tint are reset then.
        TimeFrameDescription = alert.Timeframe ?? string.Empty;

        SenderTitle = $"{alert.UserUuid}/{alert.TeamTitle}";

        // Breaking alerts show a localized title instead of the alert text.
        Content = isBreaking ? ProgramCore.Localizer["BreakingAlertTitle"] : alert.Content;

        // Both parts are required: price "100" and volume "2" give "100 | 2", and if either is
        // empty the result is empty.
        PriceVolumeString = !string.IsNullOrEmpty(alert.PriceString) && !string.IsNullOrEmpty(alert.VolumeString)
            ? alert.PriceString + " | " + alert.VolumeString
            : string.Empty;

        if (Symbol is not { } s)
        {
            // Alerts without a symbol clear every symbol title and the group, then post the
            // fallback theme colour.
            TabBaseAssetTitle = TabQuoteAssetTitle = SymbolTypeTitle = string.Empty;
            GroupName = null;
            Dispatcher.UIThread.Post(() =>
            {
                ConnectionColor = ColorsUtility.GetBrush("tabheader_hover_bg_brush");
                RaisePropertyChanged(nameof(ConnectionColor));
            });
            return;
        }

        var isPerp = s.ContractType == ContractType.Perpetual;

        // A perpetual shows its base asset, with "/" added for futures, and its quote asset
        // separately; for example, a BTC/USDT perpetual future gives "BTC/" and "USDT". Any other
        // symbol shows its full title and no quote.
        TabBaseAssetTitle = isPerp
            ? $"{s.BaseAsset}{(s.Type is SymbolType.Future ? "/" : string.Empty)}"
            : s.Title;

        TabQuoteAssetTitle = isPerp ? s.QuoteAsset : string.Empty;

        SymbolTypeTitle = s.Type.GetLabel();
        
        GroupName = s.GroupName;
        
        // The connection is read here on the calling thread, and the posted callback only builds
        // the brush. A null desired symbol, or an exchange without a default connection, gives the
        // fallback theme colour.
        var connection = GetDesiredSymbol()?.Owner.Exchange.DefaultExchangeUserConnection;
        Dispatcher.UIThread.Post(() =>
        {
            ConnectionColor = connection == null ? ColorsUtility.GetBrush("tabheader_hover_bg_brush") : new SolidColorBrush(connection.Settings.Color);
            RaisePropertyChanged(nameof(ConnectionColor));
        });
    }

    public Symbol? GetDesiredSymbol()
    {
        // Returns the alert symbol unchanged unless one of the swaps below finds an exchange with
        // a default connection.
        if (Symbol == null)
            return null;

        var symbol = Symbol;
        var exchange = TradingCore.ExchangeStorage[symbol.Exchange];

        if (exchange.IsBraroro)
        {
            // A Braroro exchange with its own connection keeps its symbol; only without one does
            // it fall back to the base exchange.
            if (exchange.DefaultExchangeUserConnection == null)
            {
                // The symbol is replaced by the base exchange's entry with the same name and type,
                // but only when that exchange has a default connection.
                var baseExchange = TradingCore.ExchangeStorage[symbol.Exchange.GetBaseExchangeType()];

                if (baseExchange?.DefaultExchangeUserConnection != null)
                    symbol = baseExchange.SymbolStorage[symbol.Name, symbol.Type];
            }
        }
        else
        {
            // A non-Braroro exchange swaps to the related exchange's symbol when the related
            // exchange has a default connection.
            var relatedExchange = TradingCore.ExchangeStorage[symbol.Exchange.GetRelatedExchangeType()];

            if (relatedExchange?.DefaultExchangeUserConnection != null)
                symbol = relatedExchange.SymbolStorage[symbol.Name, symbol.Type];
        }
        
        return symbol;
    }

    public void SetupAlertControl(BraroroTeamAlertControl control)
    {
        // Keeps only the reference; nothing is restyled until the next UpdateAlert.
        _alertControl = control;
    }

    #endregion
}
