/*
 * Fills the list once, at construction, with the message records the trading core's message source
 * holds, then announces HasMessages.
 */
using Avalonia.Collections;
using ReactiveUI;
using TradeApp.Models.Tables.Notifications;
using TradeApp.TradingSystem;

namespace TradeApp.ViewModels.Controls.MainWindow;

internal sealed class BraroroMessagesControlViewModel : ViewModelBase
{
    private AvaloniaList<MessageRecord> _availableMessages;

    internal AvaloniaList<MessageRecord> Messages
    {
        get => _availableMessages;
        set => _availableMessages = value;
    }

    internal bool HasMessages => Messages.Count > 0;

    public BraroroMessagesControlViewModel()
    {
        _availableMessages = new AvaloniaList<MessageRecord>();
        InitMessages();
    }

    private void InitMessages()
    {
        Messages.Clear();
        Messages.AddRange(TradingCore.BraroroLK.MessagesSource);
        // HasMessages is computed from the list count and has no setter, so its change has to be
        // raised by hand after the list is refilled.
        RaisePropertyChanged("HasMessages");
    }
}
