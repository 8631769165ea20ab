/*
 * Checks a hotkey and raises an OnValidation event.
 */
using System;
using TradeApp.Core.HotKeys;

namespace TradeApp.Core.Interfaces
{
    internal interface IHotkeyValidationProvider
    {
        event EventHandler OnValidation;
        bool CheckKey(HotKey hotKey);
    }
}
