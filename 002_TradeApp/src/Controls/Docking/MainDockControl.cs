using Dock.Avalonia.Controls;

namespace TradeApp.Controls.Docking;

/// <summary>
/// The main window's dock host: a DockControl the dock factory tells apart from the other hosts
/// (floating windows), drawn with the DockControl theme.
/// </summary>
public class MainDockControl : DockControl
{
    protected override Type StyleKeyOverride => typeof(DockControl);
}
