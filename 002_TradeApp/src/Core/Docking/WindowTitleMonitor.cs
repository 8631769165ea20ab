using Avalonia;

namespace TradeApp.Core.Docking;

/// <summary>
/// Настоящая область монитора в физических координатах Avalonia и стабильный номер.
/// </summary>
internal readonly record struct WindowTitleMonitor(PixelRect Bounds, int Number = 0);
