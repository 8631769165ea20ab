/*
 * Bus message for previewing a voice line: the text to speak, the active field, an optional
 * exchange, a voice override and a completion callback.
 */
using System;
using Braroro.Enums;

namespace TradeApp.Core.Bus.Messages.Notifications;

internal readonly struct PreviewVoiceNotificationMessage
{
    public PreviewVoiceNotificationMessage(
        string activeField,
        string voiceText,
        ExchangeType? exchangeType,
        string selectedVoiceOverride,
        Action finishedCallback)
    {
        ActiveField = activeField;
        VoiceText = voiceText;
        ExchangeType = exchangeType;
        SelectedVoiceOverride = selectedVoiceOverride;
        FinishedCallback = finishedCallback;
    }

    public string ActiveField { get; init; }

    public string VoiceText { get; init; }

    /// <summary>
    /// Nullable, so a preview can be sent without an exchange.
    /// </summary>
    public ExchangeType? ExchangeType { get; init; }

    public string SelectedVoiceOverride { get; init; }

    /// <summary>
    /// Action the receiver can call when the preview finishes; the struct itself never invokes it.
    /// </summary>
    public Action FinishedCallback { get; init; }
}
