/*
 * Trade tape column choices, and a scroll mode that either follows live trades or is paused.
 */
namespace TradeApp.Windows.TradeTape.Enums;

public enum TradeTapeColumnType{
    Time,
    Price,
    Volume,
    VolumeUsd
}

internal enum TradeTapeScrollMode{
    LiveFollow,
    Paused
}
