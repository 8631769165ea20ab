using Dock.Model.Core;

namespace TradeApp.Core.Docking;

/// <summary>
/// A document or tab being dragged between main windows (the main window's drag-and-drop target).
/// </summary>
internal interface IDragInstance : IDockable
{
	/// <summary>Called on cancelled drag operation.</summary>
	void OnDragCancelled();
}
