/*
 * Builds the list shown by a tab-selector window. GetTabs pairs each TabStripItem in a document
 * tab strip with the dockable at the same index in VisibleDockables of the DocumentDock, and the
 * constructor wraps each pair in an item view model tied to the owner window. The static overload
 * can keep only the tabs that are not fully inside the strip's horizontal scroll viewport. It
 * returns an empty list when the dockables or the scroll viewer are missing, or when the counts
 * differ.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using Dock.Model.Avalonia.Controls;
using System.Collections.Generic;
using System.Linq;
using TradeApp.Core;
using TradeApp.ViewModels.Controls;
using TradeApp.Windows;

namespace TradeApp.ViewModels;

internal sealed class DocumentTabsSelectorWindowViewModel: ViewModelBase
{
	#region Fields and constants

	private AvaloniaList<DocumentTabsSelectorItemViewModel> _tabs;

	#endregion

	#region Properties

	public AvaloniaList<DocumentTabsSelectorItemViewModel> Tabs
	{
		get => _tabs;
		set => _tabs = value;
	}

	#endregion

	#region Constructors

	#region Constructors . Public

	public DocumentTabsSelectorWindowViewModel(DocumentTabsSelectorWindow owner, DocumentDock documentDock, DocumentTabStrip documentTabStrip)
	{
		Tabs = [];

		Tabs.AddRange(GetTabs(owner, documentDock, documentTabStrip));
	}

	#endregion

	#endregion

	#region Types

	/// <summary>
	/// Pairs a tab control with the dockable it shows; being a readonly struct, it is passed by
	/// value.
	/// </summary>
	internal readonly struct TabInfo
	{
		public TabInfo(TabStripItem tabStripItem, IDockable dockable)
		{
			TabStripItem = tabStripItem;
			Dockable = dockable;
		}

		public TabStripItem TabStripItem { get; }

		public IDockable Dockable { get; }
	}

	#endregion

	#region Methods

	internal static List<TabInfo> GetTabs(DocumentDock documentDock, DocumentTabStrip documentTabStrip, bool onlyHidden)
	{
		List<TabInfo> result = [];

		var visibleDockables = documentDock.VisibleDockables;
		var logicalDescendants = documentTabStrip.GetLogicalDescendants().OfType<TabStripItem>().ToArray();
		var scrollViewer = documentTabStrip.FindDescendantOfType<ScrollViewer>(false);

		if (visibleDockables == null || scrollViewer is null)
		{
			return result;
		}

		// Pairing is by index and holds only when the counts match; three dockables with two tab
		// items give an empty list rather than wrong pairs.
		if (visibleDockables.Count != logicalDescendants.Length)
		{
			return result;
		}

		// Получаем scaleFactor для Retina дисплеев
		var scaleFactor = ProgramCore.IsMacOS ? 1.0 : (TopLevel.GetTopLevel(scrollViewer)?.RenderScaling ?? 1.0);

		// The viewport runs from the horizontal scroll offset to that offset plus the viewport
		// width; an offset of 100 and a width of 300 give 100 to 400 at scale 1.
		var viewportStart = scrollViewer.Offset.X * scaleFactor;
		var viewportEnd = (scrollViewer.Offset.X + scrollViewer.Viewport.Width) * scaleFactor;

		for (int i = 0; i < logicalDescendants.Length; i++)
		{
			if (logicalDescendants[i] is TabStripItem tabStripItem)
			{
				if (onlyHidden)
				{
					var itemStart = tabStripItem.Bounds.X * scaleFactor;
					var itemEnd = itemStart + tabStripItem.Bounds.Width * scaleFactor;

					//Проверяем только видимость по горизонтали
					if (viewportStart <= itemStart && viewportEnd >= itemEnd)
					{
						//Вкладка полностью видна
						continue;
					}
				}

				result.Add(new TabInfo(tabStripItem, visibleDockables[i]));
			}
		}

		return result;
	}

	private static List<DocumentTabsSelectorItemViewModel> GetTabs
	(
		DocumentTabsSelectorWindow owner,
		DocumentDock documentDock,
		DocumentTabStrip documentTabStrip
	)
	{
		List<DocumentTabsSelectorItemViewModel> result = [];

		// Passes onlyHidden as false, so the window lists every tab, whether visible or scrolled
		// out of view.
		foreach (var tab in GetTabs(documentDock, documentTabStrip, false))
		{
			result.Add(new DocumentTabsSelectorItemViewModel(owner, tab.TabStripItem, tab.Dockable));
		}

		return result;
	}

	#endregion
}
