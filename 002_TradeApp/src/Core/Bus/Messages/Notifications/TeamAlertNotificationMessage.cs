using System.Runtime.CompilerServices;

namespace TradeApp.Core.Bus.Messages.Notifications;

/// <summary>
/// Сообщение с оповещением от сервиса <see cref="TradeApp.Models.Notifications.TeamMessageTickService"/> для последующей
/// отправки его на UI для отображения.
/// </summary>
internal readonly struct TeamAlertNotificationMessage(TradeApp.Models.TradingSystem.BraroroLK.Teams.BraroroTeamAppAlert teamAlert)
{
    /// <summary>
    /// Сообщение с нотификацией об оповещении.
    /// </summary>
    public TradeApp.Models.TradingSystem.BraroroLK.Teams.BraroroTeamAppAlert TeamAlert => teamAlert;
}
