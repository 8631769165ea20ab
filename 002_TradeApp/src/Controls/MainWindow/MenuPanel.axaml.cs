/*
 * A main-window menu strip. On construction it recolors the product logo for prop products. The
 * tables button asks ProgramCore.ContextMenuManager to show a menu, passing CreateTablesMenu as
 * the factory that builds it from the menu name, and then places the returned window under the
 * button. Every menu item and the group button forward to the view model read from DataContext at
 * click time, so they do nothing while DataContext is not a MainWindowViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Product;
using TradeApp.ViewModels;

using static TradeApp.Core.ProgramCore;

namespace TradeApp.Controls.MainWindow;

/// <summary>
///     Панель меню главного окна.
/// </summary>
public partial class MenuPanel : UserControl
{
	/// <summary>
	///     Инициализирует новый экземпляр класса.
	/// </summary>
	public MenuPanel()
	{
		InitializeComponent();

		// IsInitialized is tested first, and the && short-circuits, so Current is read only after
		// the product context exists.
		if (ProductContext.IsInitialized && ProductContext.Current.IsProp)
		{
			// На проп показываем сплошную иконку (без glow) и перекрашиваем
			// ее в цвет зеленой кнопки RunPnl. Базовый цвет в XAML - #0F8BFD
			// (фирменный цвет), этот код подменяет только Fill.
			ProductLogoGlow.IsVisible = false;
			ProductLogo.Fill = new Avalonia.Media.SolidColorBrush(
				Avalonia.Media.Color.Parse("#23EE7B"));
		}
	}

	/// <summary>
	/// This is computed on each access rather than cached, so it follows DataContext changes and
	/// gives null for any other DataContext type.
	/// </summary>
	internal MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

	private void ClearFocusRedirect(object sender, RoutedEventArgs a)
	{
		// The control passes itself, so focus is cleared relative to this panel.
		Core.Docking.DockingManager.ClearFocus(this);
	}

	private void TablesButtonClick(object sender, RoutedEventArgs a)
	{
		// Определение местоположения кнопки таблиц
		if (Parent is not Visual parentVisual)
			return;

		// Показ и расположение контекстного меню
		var menu = ProgramCore.ContextMenuManager.ShowContextMenu(CreateTablesMenu, this, TablesButton.Bounds.TopLeft,
			"TablesContextMenu");

		// When the manager returns no window there is nothing to position, so the handler stops
		// here.
		if (menu is null)
			return;

		// This centers the menu under the button. For example, a button at X=200 with width 40 and
		// a menu with DesiredSize width 160 gives 200 - 80 + 20 = 140, which puts the menu's
		// center at 220, the button's center. Y is the panel's bottom edge, and parentVisual
		// converts the point to screen coordinates.
		menu.Position = parentVisual.PointToScreen(
			new Avalonia.Point(
				TablesButton.Bounds.X - menu.DesiredSize.Width / 2 + TablesButton.Bounds.Width / 2,
				this.Bounds.Y + this.Bounds.Height));
	}

	/// <summary>
	///     Создает новое контекстное меню, показывая имеющиеся окна таблиц.
	/// </summary>
	private ContextMenuWindow CreateTablesMenu(string menuName)
	{
		// Создаем кнопки меню
		var tableOrders = ProductContext.Current.IsProp ? ProgramCore.Localizer["AccountsMenuCaption"] : ProgramCore.Localizer["FinResultsMenuCaption"];
		// The caption depends on the product (accounts for prop, financial results otherwise), but
		// the Name and the click action are the same either way. A null localization becomes an
		// empty caption.
		var finResultsMenuItem = new ContextMenuItem
		{
			Name = "FinResultsMenuItem",
			ItemText = { Text = tableOrders ?? "" }
		};
		finResultsMenuItem.OnClick += (_, _) => ViewModel?.OpenFinResultsTable();

		var positionsMenuItem = new ContextMenuItem
		{
			Name = "PositionsMenuItem",
			ItemText = { Text = ProgramCore.Localizer["PositionsMenuCaption"] ?? "" }
		};
		positionsMenuItem.OnClick += (_, _) => ViewModel?.OpenPositionsTable();

		var ordersMenuItem = new ContextMenuItem
		{
			Name = "OrdersMenuItem",
			ItemText = { Text = ProgramCore.Localizer["OrdersMenuCaption"] ?? "" }
		};
		ordersMenuItem.OnClick += (_, _) => ViewModel?.OpenOrdersTable();

		var dealsMenuItem = new ContextMenuItem
		{
			Name = "DealsMenuItem",
			ItemText = { Text = ProgramCore.Localizer["DealsMenuCaption"] ?? "" }
		};
		dealsMenuItem.OnClick += (_, _) => ViewModel?.OpenDealsTable();

		var equityMenuItem = new ContextMenuItem
		{
			Name = "EquityMenuItem",
			ItemText = { Text = ProgramCore.Localizer["EquityMenuCaption"] ?? "" }
		};
		equityMenuItem.OnClick += (_, _) => ViewModel?.OpenEquityTable();

		// The item is always created and only hidden for non-crypto products, so the menu always
		// receives the same nine items in a fixed order.
		var listingsMenuItem = new ContextMenuItem
		{
			Name = "ListingsMenuItem",
			IsVisible = ProductContext.Current.IsCrypto,
			ItemText = { Text = ProgramCore.Localizer["ListingsMenuCaption"] ?? "" }
		};
		listingsMenuItem.OnClick += (_, _) => ViewModel?.OpenListingsTable();

		var priceLevelAlertsMenuItem = new ContextMenuItem
		{
			Name = "PriceLevelAlertsMenuItem",
			ItemText = { Text = ProgramCore.Localizer["AlertsMenuCaption"] ?? "" }
		};
		priceLevelAlertsMenuItem.OnClick += (_, _) => ViewModel?.OpenNotificationsTable();

		var exceptionsMenuItem = new ContextMenuItem
		{
			Name = "ExceptionsMenuItem",
			ItemText = { Text = ProgramCore.Localizer["NotificationsMenuCaption"] ?? "" }
		};
		// This item calls OpenNotificationsTableTable, while the alerts item above calls
		// OpenNotificationsTable.
		exceptionsMenuItem.OnClick += (_, _) => ViewModel?.OpenNotificationsTableTable();

		var tradeTape = new ContextMenuItem
		{
			Name = "TradeTapeCaption",
			ItemText = { Text = ProgramCore.Localizer["TradeTapeCaption"] ?? "" }
		};
		tradeTape.OnClick += (_, _) => ViewModel?.OpenTradeTape();

		// Создаем контекстное меню из кнопок
		var result = new ContextMenuWindow([
			finResultsMenuItem,
			positionsMenuItem,
			ordersMenuItem,
			dealsMenuItem,
			equityMenuItem,
			listingsMenuItem,
			priceLevelAlertsMenuItem,
			exceptionsMenuItem,
			tradeTape
		], menuName)
		{
			WindowStartupLocation = WindowStartupLocation.Manual
		};

		// The window was created with a Manual startup location, so the Position that
		// TablesButtonClick assigns afterwards is the one used.
		return result;
	}

	/// <summary>
	///     Открытие диалогового окна группы таблиц.
	/// </summary>
	private void GroupButtonClick(object sender, RoutedEventArgs a)
	{
		// With no MainWindowViewModel in DataContext the click is silently ignored.
		ViewModel?.OpenGroup();
	}
}
