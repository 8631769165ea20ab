/*
 * Backs a single message control by exposing the record's text, link and link caption, and offers
 * two commands. Opening the link launches the URL, marks the message as read with viewed set true,
 * and closes the owning control. Closing alone does the same with viewed false.
 */
using ReactiveUI;
using TradeApp.Controls.MainWindow.BraroroMessages;
using TradeApp.Models.Tables.Notifications;
using TradeApp.TradingSystem;
using Braroro.Utils;

namespace TradeApp.ViewModels.Controls.MainWindow;

internal sealed class BraroroMessageControlViewModel
{
    private readonly MessageRecord _messagesKV;
    private readonly BraroroMessageControl _owner;

    public BraroroMessageControlViewModel(BraroroMessageControl owner, MessageRecord record)
    {
        _owner = owner;
        _messagesKV = record;
        CloseCommand = ReactiveCommand.Create(CloseMessage);
        OpenLinkCommand = ReactiveCommand.Create(OpenLink);
    }

    internal ReactiveCommand<Unit, Unit> CloseCommand { get; private set; }

    internal ReactiveCommand<Unit, Unit> OpenLinkCommand { get; private set; }

    internal string? Link => _messagesKV.Link;

    internal string Message => _messagesKV.Message;

    internal string? LinkButtonCaption => _messagesKV.LinkButtonCaption;

    private void Close(bool isViewed)
    {
        // The result of ReadMessageAsync is not awaited, so the owning control closes at once.
        TradingCore.BraroroLK.ReadMessageAsync(_messagesKV, isViewed);
        _owner.Close();
    }

    private void OpenLink()
    {
        HttpUtility.OpenUrl(Link);
        Close(isViewed: true);
    }

    private void CloseMessage()
    {
        Close(isViewed: false);
    }
}
