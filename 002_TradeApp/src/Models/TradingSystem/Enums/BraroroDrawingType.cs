namespace TradeApp.Models.TradingSystem.Enums;


/// <summary>
/// There are no explicit values: HORLINE is 0 through RECTANGLE 4, so reordering renumbers them.
/// </summary>
public enum BraroroDrawingType
{
    HORLINE,
    HORRAY,
    LINE,
    RAY,
    RECTANGLE,
    // Drawings with no single price; they map to no price level.
    BALLOON,
    LOCK_ICON,
    VERTICAL_LINE
}
