using TradeApp.Models.TradingSystem.BraroroLK.Teams;

namespace TradeApp.Core.Bus.Messages.Notifications;

/// <summary>
/// Уведомление о событии команды: передаёт <see cref="BraroroTeamAppAlert"/> подписчикам.
/// </summary>
internal readonly struct BreakingTeamAlertNotificationMessage
{
    public BreakingTeamAlertNotificationMessage(BraroroTeamAppAlert teamAlert)
    {
        TeamAlert = teamAlert;
    }

    /// <summary>
    /// A default instance of this struct leaves TeamAlert unset, so handlers may receive null.
    /// </summary>
    public BraroroTeamAppAlert TeamAlert { get; }
}
