using System;

namespace TradeApp.Models.Configuration.App;

/// <summary>
/// Применяет удаление пользовательского звука без переименования соседних профилей.
/// </summary>
internal static class NotificationSoundDeletionRepair
{
    /// <summary>
    /// Заменяет ссылки на удалённый звук только записями с совпадающим именем.
    /// </summary>
    public static void Apply(string deletedSoundName)
    {
        // A blank or whitespace name is ignored, so no remap runs.
        if (string.IsNullOrWhiteSpace(deletedSoundName))
        {
            return;
        }

        TradeApp.Core.ProgramCore.ConfigManager.Notifications.RemapDeletedSound(deletedSoundName);
        // Per-exchange notification configs are visited only for exchanges present in storage and
        // not flagged IsBraroro; the global and DOM configs are always remapped.
        foreach (var exchangeType in Enum.GetValues<Braroro.Enums.ExchangeType>())
        {
            if (TradeApp.TradingSystem.TradingCore.ExchangeStorage.Contains(exchangeType)
                && !TradeApp.TradingSystem.TradingCore.ExchangeStorage[exchangeType].IsBraroro)
            {
                TradeApp.TradingSystem.TradingCore.ExchangeStorage
                    .GetNotificationConfig(exchangeType)
                    .RemapDeletedSound(deletedSoundName);
            }
        }

        Models.Configuration.DOM.DOMUserConfig.RemapDeletedSound(deletedSoundName);
    }
}
