using System.Collections.Generic;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models;
using Avalonia.Media;

namespace TradeApp.Windows.Chart.Drawings {
	/// <summary>
	/// Новые добавленные объекты рисования
	/// </summary>
	internal struct VDrawingObjectsAddedArgs {
		/// <summary>
		/// A single drawing was added.
		/// </summary>
		internal VDrawingObject Drawing;
	}

	/// <summary>
	/// Удаленные объекты рисования
	/// </summary>
	internal struct VDrawingObjectsRemovedArgs {
		/// <summary>
		/// Several drawings can be removed at once, so a list is used.
		/// </summary>
		internal List<VDrawingObject> Removed;
	}

	/// <summary>
	/// Измененные объекты рисования
	/// </summary>
	internal struct VDrawingObjectsChangedArgs {
		internal VDrawingObject Drawing;
	}
}
