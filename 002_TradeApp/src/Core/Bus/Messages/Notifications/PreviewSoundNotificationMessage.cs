/*
 * Bus message that carries only the name of a sound to preview.
 */
namespace TradeApp.Core.Bus.Messages.Notifications;

internal readonly struct PreviewSoundNotificationMessage
{
    public PreviewSoundNotificationMessage(string soundName)
    {
        SoundName = soundName;
    }

    public string SoundName { get; init; }
}
