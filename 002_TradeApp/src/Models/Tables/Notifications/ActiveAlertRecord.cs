/*
 * Shows an active price level as a notification row, with an editor for it and a push flag that
 * follows the level. The constructor builds a PriceLevelViewModel for the same symbol and level
 * and subscribes to the level's PropertyChanged, so a change of its Type re-announces HasPush.
 * Dispose releases the editor and removes that subscription; until it runs, the level keeps a
 * reference to this row through the handler.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem.Braroro;
using TradeApp.ViewModels.Controls.DOM;

namespace TradeApp.Models.Tables.Notifications;

internal sealed class ActiveAlertRecord : BaseLevelAlertRecord, IDisposable
{
    private readonly PriceLevelViewModel _pushEditor;
    public ActiveAlertRecord(Symbol symbol, IPriceLevel level) : base(symbol, level)
    {
        _pushEditor = new PriceLevelViewModel(symbol, level);
        if (level is INotifyPropertyChanged notifyObj)
            notifyObj.PropertyChanged += OnLevelPropertyChanged;
    }

    public PriceLevelViewModel PushEditor => _pushEditor;

    public bool HasPush
    {
        get
        {
            // True only for a PriceLevel whose Type is ServerAlert, on an exchange for which
            // BraroroCloudConfig reports server-alert support; Exchange here is the type mapped by
            // the base constructor.
            if (Source is PriceLevel { Type: Braroro.Enums.PriceLevelType.ServerAlert } && BraroroCloudConfig.IsSupportServerAlerts(Exchange))
                return true;
            return false;
        }
    }

    public void Dispose()
    {
        _pushEditor.Dispose();
        // Source is the same level given to the constructor, so this removes exactly the handler
        // added there.
        if (Source is INotifyPropertyChanged notify)
            notify.PropertyChanged -= OnLevelPropertyChanged;
    }

    private void OnLevelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.Equals(e.PropertyName, nameof(PriceLevel.Type), StringComparison.Ordinal))
            RaisePropertyChanged(nameof(HasPush));
    }
}
