using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using Avalonia.Metadata;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using TradeApp.Controls.DataGrid;
using TradeApp.Controls.Tables.Notifications.Notifications.Comparers;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Localization;
using TradeApp.Core.Utils;
using TradeApp.Models.Tables.Notifications;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Notifications;

/// <summary>
/// Таблица уведомлений
/// </summary>
internal sealed partial class NotificationsTable : BaseTable
{
	private bool _isContectMenuItemClicked = false;

	private NotificationsTableViewModel? ViewModel
	{
		get => _viewModel;
		set => _viewModel = value;
	}
	private NotificationsTableViewModel? _viewModel;

	/// <summary>
	/// Конструктор
	/// </summary>
	public NotificationsTable()
	{
		InitializeComponent();

		// DataGrid must be assigned before the Sorting subscription below, which goes through it.
		DataGrid = NotificationsDataGrid;

		Type = TableType.Notfications;

		DataGrid.Sorting += OnDataGridSorting;
	}

	public override bool IsFiltered
	{
		// Notifications have no filter, so this always reads false and assignments are ignored.
		get => false;
		set { }
	}

	/// <inheritdoc cref="BaseTable.OnDataGridInitialized"/>
	public override void OnDataGridInitialized()
	{
		// A null view model skips OnLoaded, but column events are still subscribed.
		ViewModel?.OnLoaded();

		DataGridExtension.SubscribeColumnsEvents(DataGrid, IgnoreColumnPropertyChanged, ColOnPropertyChanged);
	}

	/// <inheritdoc cref="BaseTable.Dispose"/>
	public override void Dispose()
	{
		if (DataGrid is not null)
		{
			DataGrid.Sorting -= OnDataGridSorting;
			// This must be the same handler pair passed to SubscribeColumnsEvents in
			// OnDataGridInitialized.
			DataGridExtension.UnsubscribeColumnsEvents(DataGrid, IgnoreColumnPropertyChanged, ColOnPropertyChanged);
		}

		// Ownership is cleared only when this table is the owner, so a claim held by another
		// control survives this table's disposal.
		if (Equals(ViewModel?.OwnerControl, this))
		{
			ViewModel.OwnerControl = null;
		}

		base.Dispose();
	}

	/// <inheritdoc cref="Visual.OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs)"/>
	/// <remarks>
	/// отвязываемся от вьюмодели при открепления таблицы от графа визуального дерева.
	/// </remarks>
	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		if (DataGrid is not null)
		{
			DataGrid.Sorting -= OnDataGridSorting;
		}

		// Table state is saved and the view model released only when no control owns it. If
		// another control still holds OwnerControl, the view model is left as it is.
		if (ViewModel is not null && ViewModel.OwnerControl is null)
		{
			ViewModel.SaveTableState(this);
			ViewModel = null;
		}

		// The visibility list is unhooked on detach. OnAttachedToVisualTree sets the popup's
		// DataContext again, but only if a view model is still held.
		ColumnsVisibilityControl.ListBox.ItemsSource = null;

		base.OnDetachedFromVisualTree(e);
	}

	/// <inheritdoc cref="Visual.OnAttachedToVisualTree(VisualTreeAttachmentEventArgs)"/>
	/// <remarks>
	/// привязываемся к вьюмодели при встраивании таблицы в граф визуального дерева.
	/// </remarks>
	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		if (DataGrid is not null)
		{
			DataGrid.Sorting -= OnDataGridSorting;
			DataGrid.Sorting += OnDataGridSorting;
		}

		if (ViewModel is not null)
		{
			ViewModel.OnAttachedToVisualTree();
			ColumnsVisibilityControl.DataContext = ViewModel.TableVisibilityViewModel;
		}

		base.OnAttachedToVisualTree(e);
	}

	/// <inheritdoc cref="StyledElement.OnDataContextChanged(EventArgs)"/>
	protected override void OnDataContextChanged(EventArgs e)
	{
		// Any DataContext that is not a NotificationsTableViewModel leaves ViewModel null. The
		// handlers then skip their view model work.
		ViewModel = DataContext as NotificationsTableViewModel;

		base.OnDataContextChanged(e);
	}

	private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		var point = e.GetCurrentPoint(NotificationsDataGrid);
		if (UserControlUtility.IsRightButtonClicked(point, e.KeyModifiers))
		{
			ShowContextMenu(point);
		}
	}

	/// <summary>
	/// Обрабатывает нажатие мыши по элементу таблицы уведомлений.
	/// </summary>
	/// <param name="sender">Отправитель события.</param>
	/// <param name="e">Контекст события, содержащий информацию о нажатии и элементе таблицы.</param>
	private void OnCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
	{
		var point = e.PointerPressedEventArgs.GetCurrentPoint(NotificationsDataGrid);

		if (point.Properties.IsLeftButtonPressed)
		{
			// This flag is set whenever a row context menu is shown. The next left press on a cell
			// clears it and returns early, so that click does nothing more here.
			if (_isContectMenuItemClicked)
			{
				_isContectMenuItemClicked = false;
				return;
			}
		}
		else if (UserControlUtility.IsRightButtonClicked(point, e.PointerPressedEventArgs.KeyModifiers))
		{
			ShowContextMenu(point);
		}
	}

	/// <summary>
	/// Отображает контекстное меню в зависимости от элемента, в который кликнул пользователь.
	/// </summary>
	/// <param name="loc">Позиция курсора при клике.</param>
	/// <remarks>
	/// Пользователь может кликнуть в заголовок колонки или в ячейку DataGrid.
	/// В зависимости от места клика определяется тип контекстного меню.
	/// </remarks>
	private void ShowContextMenu(PointerPoint loc)
	{
		// A hit on something that is not a StyledElement, or a miss, shows no menu at all.
		if (NotificationsDataGrid.InputHitTest(loc.Position) is not StyledElement src)
		{
			return;
		}

		// Если клик в колонке или датагрид пустой
		if (src.FindLogicalAncestorOfType<DataGridColumnHeader>() is not null
			|| DataGrid.Columns.All(x => !x.IsVisible))
		{
			// Не открывать контекстное меню по нажатию пкм на заголовке, когда все колонки
			// неактивны, или когда нажатие было мимо DataGridColumnHeader.
			HeaderContextPopup.PlacementRect = new Rect(loc.Position.X, loc.Position.Y, 1, 1);
			// The column visibility popup opens for a header click, and also when every column is
			// hidden. In the second case no cell exists, so this is the only way to bring columns
			// back.
			HeaderContextPopup.Open();
			return;
		}

		var dataGrid = src.FindLogicalAncestorOfType<Avalonia.Controls.DataGrid>();
		var dataCell = src.FindLogicalAncestorOfType<DataGridCell>();

		if (dataGrid is not null || dataCell is not null)
		{
			if (ViewModel is null)
			{
				return;
			}

			var menu = GetContextMenu();

			if (menu is not null)
			{
				// The flag is set only when a menu is actually shown. A null menu leaves the
				// following left click untouched.
				_isContectMenuItemClicked = true;

				ProgramCore.ContextMenuManager.ShowContextMenu(menu, this, loc.Position);
			}
		}
	}

	private ContextMenuWindow? GetContextMenu()
	{
		ContextMenuItem? ClearAllNotificationsContextMenu = null;
		Button? ClearNotificationsButton = null;

		// "Clear all" is offered only when records exist. With no records this method returns null
		// and no menu appears.
		if (ViewModel?.HasRecords == true)
		{
			ClearNotificationsButton = new Button()
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Content = new TextBlock
				{
					Text = ProgramCore.Localizer["ClearAll"],
					HorizontalAlignment = HorizontalAlignment.Stretch,
					TextAlignment = TextAlignment.Center,
					Foreground = ColorsUtility.GetBrush("text_01_brush")
				},
				Command = ViewModel.ClearNotificationsCommand
			};

			ClearNotificationsButton.Classes.Add("Ghost");
			ClearAllNotificationsContextMenu = new ContextMenuItem()
			{
				Content = ClearNotificationsButton
			};
		}

		// Нету доступных опций для меню
		if (ClearAllNotificationsContextMenu is null) return null;

		var items = new List<Control>();

		if (ClearAllNotificationsContextMenu is not null) { items.Add(ClearAllNotificationsContextMenu); }

		var ctxMenu = new ContextMenuWindow(items.ToArray())
		{
			WindowStartupLocation = WindowStartupLocation.Manual,
		};

		// The command parameter is the menu window itself, so it can only be set after the window
		// is built.
		if (ClearNotificationsButton is not null) { ClearNotificationsButton.CommandParameter = ctxMenu; }

		return ctxMenu;
	}

	/// <summary>
	/// Обработка событий изменения свойств колонки, которые таблица не отслеживает
	/// </summary>
	/// <param name="sender">отправитель события</param>
	/// <param name="e">аргументы события</param>
	private void IgnoreColumnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
	{
	}

	/// <summary>
	/// Обработка событий изменения свойств колонки
	/// </summary>
	/// <param name="sender">отправитель события</param>
	/// <param name="e">аргументы события</param>
	private void ColOnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
	{
		DataGridExtension.OnColumnPropertyChangedd((sender as DataGridColumn), ViewModel, e.Property);
	}

	/// <summary>
	/// Событие происходит при клике по заголовку колонки.
	/// </summary>
	/// <param name="sender">объект относительно которого произошло событие</param>
	/// <param name="e">данные о событие</param>
	private void OnDataGridSorting(object? sender, DataGridColumnEventArgs e)
	{
		var vm = ViewModel;
		if (vm is not null)
		{
			//определяем индекс колонки
			int index = LastSortingColumn is null ? -1 : DataGrid.Columns.IndexOf(LastSortingColumn);
			//сверяем текущий индекс и направление сортировки с сохраненным во вьюмодели
			if (index != vm.TableSortingColumnIndex || CurrentSortDirection != vm.TableSortingMode)
			{
				//записываем новый индекс и тип отсортировки в модель
				vm.TableSortingColumnIndex = index;
				vm.TableSortingMode = CurrentSortDirection;
			}
		}
	}
}
