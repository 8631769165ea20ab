namespace TradeApp.Core.Interfaces
{
    /// <summary>
    /// A bus listener that takes the notification messages NotificationProvider sends.
    /// </summary>
    internal interface INotificationListener
    {
    }
}
