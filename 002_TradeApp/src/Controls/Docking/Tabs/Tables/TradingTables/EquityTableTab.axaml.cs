/*
 * Code-behind for an equity table tab header: it hooks the enclosing dock tab strip item to open a
 * right-click menu, and it runs an inline rename text box. Attaching subscribes to the ancestor's
 * pointer presses and detaching unsubscribes from that same stored item. The cached view model
 * feeds the context menu and the close button. Rename mode ends on Return or when the box loses
 * keyboard focus, and showing the box selects its text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using System.Collections.Generic;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Controls.Docking.Tabs.Tables.TradingTables;

public partial class EquityTableTab : UserControl
{
	private EquityTableViewModel _viewModel;

	private DocumentTabStripItem _documentTabStripItem;

	public EquityTableTab()
	{
		StylesHelper.InitializeIconResources();
		InitializeComponent();
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		DocumentTabStripItem documentTabStripItem = this.FindAncestorOfType<DocumentTabStripItem>();
		if (documentTabStripItem != null)
		{
			documentTabStripItem.PointerPressed += TitleBorder_OnPointerPressed;
		}
		// Stored even when null, so a detach after a failed lookup skips the unsubscribe.
		_documentTabStripItem = documentTabStripItem;
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		if (_documentTabStripItem != null)
		{
			_documentTabStripItem.PointerPressed -= TitleBorder_OnPointerPressed;
			// Clearing the reference makes a second detach a no-op instead of a repeated
			// unsubscribe.
			_documentTabStripItem = null;
		}
	}

	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);
		// The as-cast yields null for any other data context, which makes the menu builder return
		// null and the close button do nothing.
		_viewModel = (base.DataContext as EquityTableViewModel);
	}

	private void TitleBorder_OnPointerPressed(object sender, PointerPressedEventArgs a)
	{
		PointerPoint point = a.GetCurrentPoint(this);
		if (UserControlUtility.IsRightButtonClicked(point, a.KeyModifiers))
		{
			ProgramCore.ContextMenuManager.ShowContextMenu(BuildContextMenu(), this, point.Position);
		}
	}

	private ContextMenuWindow BuildContextMenu()
	{
		if (_viewModel == null)
		{
			return null;
		}
		List<Control> list = new List<Control>();
		list.AddRange(ContextMenuManager.InitializeBaseContextMenuItems(_viewModel));
		return new ContextMenuWindow(list)
		{
			WindowStartupLocation = WindowStartupLocation.Manual
		};
	}

	private void TitleTextBox_KeyPress(object sender, KeyEventArgs a)
	{
		if (a.Key == Key.Return && base.DataContext is IRenameViewModel renameViewModel)
		{
			renameViewModel.IsRenamingMode = false;
		}
	}

	private void TitleTextBox_OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs a)
	{
		if (TitleTextBox == null)
		{
			return;
		}
		// Only IsVisible and IsKeyboardFocusWithin changes matter; focus leaving the box ends
		// renaming.
		if (!(a.Property.Name == "IsVisible"))
		{
			if (a.Property.Name == "IsKeyboardFocusWithin" && !TitleTextBox.IsKeyboardFocusWithin && base.DataContext is IRenameViewModel renameViewModel)
			{
				renameViewModel.IsRenamingMode = false;
			}
		}
		else if (TitleTextBox.IsVisible)
		{
			Dispatcher.UIThread.Invoke(SelectAllText);
		}
	}

	private void CloseButton_OnClick(object sender, RoutedEventArgs a)
	{
		if (_viewModel != null)
		{
			ProgramCore.DockingManager.GetFactory().CloseDockable(_viewModel);
		}
	}

	private void SelectAllText()
	{
		// Null text gives caret index 0; otherwise the caret goes to the end before the text is
		// selected.
		TitleTextBox.CaretIndex = TitleTextBox.Text?.Length ?? 0;
		TitleTextBox.SelectAll();
		TitleTextBox?.Focus();
	}
}
