/*
 * Builds the connection settings page in code and binds each control by property name to
 * view-model data. InitializeComponent lays out a two-column grid with the connections list, the
 * add button and its exchange popup, and the market-data filters toggle. It then places the result
 * of BuildConnectionSettingsView on the right, with SelectedConnection as that view's DataContext.
 * Both methods register named controls in one NameScope, which is attached to the page and
 * completed last. Small helpers make captions, fields, icons and glyphs, and they attach theme
 * resources through BindResource and localized text through SetLocalized with a
 * LocalizationTarget.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using Avalonia.VisualTree;
using Avalonia.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using DynamicData.Binding;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Localization;
using TradeApp.ViewModels.Controls.Settings;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace TradeApp.Controls.Settings.Connections;

internal sealed partial class ConnectionSettingsControl : TradeAppReactiveUserControl<ConnectionSettingsViewModel>
{
	/// <summary>
	/// The page is built in code: the connections list on the left (rows from
	/// BuildConnectionRow) with the add button, its exchange popup and the market-data filters
	/// button, and the selected connection's settings on the right (BuildConnectionSettingsView).
	/// </summary>
	private void InitializeComponent()
	{
		var nameScope = new NameScope();
		T Register<T>(T control, string name) where T : Control
		{
			control.Name = name;
			nameScope.Register(name, control);
			return control;
		}

		Resources["enumConverter"] = DescriptionConverter;
		Resources["autoIdConverter"] = IdConverter;
		Resources["ClearGlyphGeometry"] = CrossForwardGeometry;
		Resources["ClearGlyphGeometryAlt"] = CrossBackwardGeometry;
		Resources["ConnectedWalletCheckGeometry"] = CheckMarkGeometry;
		// Text boxes and combo boxes marked SettingsField share one 28 by 282 box.
		foreach (var fieldType in new[] { typeof(TextBox), typeof(ComboBox) })
			Styles.Add(new Style(x => x.OfType(fieldType).Class("SettingsField")) { Setters = { new Setter(HeightProperty, 28d), new Setter(WidthProperty, 282d), new Setter(MarginProperty, new Thickness(0, 4, 0, 0)) } });

		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("254,*"), RowDefinitions = new RowDefinitions("Auto,*,Auto") };

		var addConnectionButton = Register(new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(8) }, "AddConnectionButton");
		SetLocalized(addConnectionButton, ContentControl.ContentProperty, "AddConnectionCaption");
		addConnectionButton.Click += AddConnectionButton_Click;
		grid.Children.Add(addConnectionButton);

		connectionsList = Register(new ListBox { ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildConnectionRow()) }, "connectionsList");
		connectionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Connections"));
		connectionsList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedConnection"));
		connectionsList.KeyUp += ConnectionsList_KeyUp;
		grid.Children.Add(new ScrollViewer { Content = connectionsList, [Grid.RowProperty] = 1 });

		MarketDataFiltersBtn = Register(new ToggleButton { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(8) }, "MarketDataFiltersBtn");
		MarketDataFiltersBtn.Bind(ContentControl.ContentProperty, new Binding("MarketDataFiltersTitle"));
		MarketDataFiltersBtn.Click += MarketDataFiltersControl_Click;
		Grid.SetRow(MarketDataFiltersBtn, 2);
		grid.Children.Add(MarketDataFiltersBtn);

		var details = BuildConnectionSettingsView(nameScope);
		details.Bind(DataContextProperty, new Binding("SelectedConnection"));
		details.Bind(IsVisibleProperty, new Binding("DataContext.HasConnections") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ConnectionSettingsControl) } });
		Grid.SetColumn(details, 1);
		Grid.SetRowSpan(details, 3);
		grid.Children.Add(details);

		var addNewConnectionFlyout = Register(new AddNewConnectionControl(), "AddNewConnectionFlyout");
		addNewConnectionFlyout.OnExchangeSelected += AddNewConnectionFlyout_ExchangeSelected;
		AddNewConnectionPopup = Register(new Popup
		{
			PlacementTarget = addConnectionButton,
			Placement = PlacementMode.Bottom,
			IsLightDismissEnabled = true,
			Child = new Border { Child = addNewConnectionFlyout }
		}, "AddNewConnectionPopup");
		grid.Children.Add(AddNewConnectionPopup);

		Content = grid;
		Loaded += ConnectionSettingsControl_Loaded;
		Unloaded += ConnectionSettingsControl_Unloaded;
		NameScope.SetNameScope(this, nameScope);
		nameScope.Complete();
	}

	/// <summary>
	/// These hold null until InitializeComponent assigns them. The null! initialiser only silences
	/// nullable warnings, so code that reads them must run after InitializeComponent.
	/// </summary>
	internal ListBox connectionsList = null!;
	internal Popup AddNewConnectionPopup = null!;
	internal ToggleButton MarketDataFiltersBtn = null!;

	/// <summary>
	/// Every binding path below resolves against the selected connection, because
	/// InitializeComponent binds this view's DataContext to SelectedConnection. Named controls go
	/// into the scope passed in, which InitializeComponent completes only after this method
	/// returns. Sections are stacked in the order they are added to root.
	/// </summary>
	private Control BuildConnectionSettingsView(INameScope nameScope)
	{
		// This helper works the same way as the one in InitializeComponent and writes to the same
		// scope. Names must therefore be unique across both methods for a name lookup to find the
		// intended control.
		T Register<T>(T control, string name) where T : Control
		{
			// Setting Name as well keeps the control's own Name equal to the key it is registered
			// under.
			control.Name = name;
			nameScope.Register(name, control);
			return control;
		}

		// Sections are hidden through IsVisible bindings rather than removed, so the vertical
		// order never changes and a hidden section takes no space in the StackPanel.
		var root = new StackPanel
		{
			Margin = new Thickness(14, 8, 0, 8),
			Classes = { "SettingControl" }
		};
		// A resource binding rather than a fixed brush, so the background follows changes to
		// main_bg_brush.
		BindResource(root, Panel.BackgroundProperty, "main_bg_brush");

		// Name and colour
		root.Children.Add(CreateCaption("ConnectionNameCaption"));

		var titleRow = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(0, 4, 0, 4),
			Spacing = 8
		};
		// MaxLength 100 caps how much of a name can be typed here. The Name binding uses
		// TextBox.Text's default two-way mode.
		var titleTextBox = new TextBox
		{
			Classes = { "singleLine" },
			Height = 28,
			Width = 252,
			MaxLength = 100,
			VerticalContentAlignment = VerticalAlignment.Center
		};
		titleTextBox.Bind(TextBox.TextProperty, new Binding("Name"));
		AutomationProperties.SetAutomationId(titleTextBox, "SettingsWindow_ConnectionsControl_TextBox_Title");
		titleRow.Children.Add(titleTextBox);

		// With alpha disabled, any colour chosen here stays fully opaque.
		var colorPicker = new ColorPicker
		{
			Classes = { "Styled" },
			IsAlphaEnabled = false
		};
		colorPicker.Bind(ColorView.ColorProperty, new Binding("Color"));
		titleRow.Children.Add(new Border
		{
			Classes = { "ColorPickerStyled" },
			Child = colorPicker
		});
		root.Children.Add(titleRow);

		// Connection options
		CheckBox CreateOptionCheckBox(string captionKey)
		{
			// Each call adds its check box to root as a side effect, so the order of the calls
			// below fixes the order of the options. IsCheckedChanged fires on any change to
			// IsChecked, including one made by a binding. ToggleButton_OnClick therefore also runs
			// when selecting another connection changes a bound value, not only on a user click.
			var checkBox = new CheckBox
			{
				Margin = new Thickness(0, 4, 0, 0),
				IsThreeState = false
			};
			SetLocalized(checkBox, ContentControl.ContentProperty, captionKey);
			checkBox.IsCheckedChanged += ToggleButton_OnClick;
			root.Children.Add(checkBox);
			return checkBox;
		}

		// Registered as cbIsConnectSpot so it can be found by name later.
		var spotCheckBox = Register(CreateOptionCheckBox("Spot"), "cbIsConnectSpot");
		// The checkbox is not focusable, and hit testing follows IsConnectSpotEnabled. When the option
		// is not editable it still shows its bound state, but neither a click nor the keyboard can
		// toggle it.
		spotCheckBox.Focusable = false;
		spotCheckBox.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsConnectSpotEnabled"));
		spotCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsConnectSpot"));
		// Spot and futures share the CanSeparateSF binding, so they always show or hide as a pair.
		spotCheckBox.Bind(Visual.IsVisibleProperty, new Binding("CanSeparateSF"));
		AutomationProperties.SetAutomationId(spotCheckBox, "SettingsWindow_ConnectionsControl_CheckBox_ConnectionSpot");

		var futuresCheckBox = Register(CreateOptionCheckBox("Futures"), "cbIsConnectFutures");
		futuresCheckBox.Focusable = false;
		futuresCheckBox.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsConnectFuturesEnabled"));
		futuresCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsConnectFutures"));
		futuresCheckBox.Bind(Visual.IsVisibleProperty, new Binding("CanSeparateSF"));
		AutomationProperties.SetAutomationId(futuresCheckBox, "SettingsWindow_ConnectionsControl_CheckBox_ConnectionFutures");

		// This check box is not registered, so a name lookup cannot find it. Hit testing is not
		// bound here, so unlike spot and futures it can still be clicked; only keyboard focus is
		// turned off.
		var autoConnectCheckBox = CreateOptionCheckBox("AutoConnection");
		autoConnectCheckBox.Focusable = false;
		autoConnectCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Autoconnection"));
		AutomationProperties.SetAutomationId(autoConnectCheckBox, "SettingsWindow_ConnectionsControl_CheckBox_Autoconnection");

		var favoriteCheckBox = Register(CreateOptionCheckBox("IsFavoriteConnection"), "CheckBoxIsFavorite");
		// The "!" prefix negates IsFavorite. Once the box is checked it becomes disabled, so it
		// cannot be unchecked here; it only turns off when the view model clears IsFavorite.
		favoriteCheckBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsFavorite"));
		SetLocalized(favoriteCheckBox, ToolTip.TipProperty, "IsFavoriteConnectionHint");
		favoriteCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsFavorite"));
		favoriteCheckBox.Bind(Visual.IsVisibleProperty, new Binding("IsFavoriteVisible"));

		// Proxy
		var proxyPanel = new StackPanel { Classes = { "propertyPanel" } };
		var proxyCaption = CreateCaption("Proxy");
		proxyCaption.Margin = new Thickness(0, 8, 0, 0);
		proxyPanel.Children.Add(proxyCaption);

		var proxyHost = new Panel { Margin = new Thickness(0, 4, 0, 0) };
		// Sized by hand to the same 28 by 282 as SettingsField boxes, but styled through the
		// Clearable class instead.
		var proxyComboBox = Register(new ComboBox
		{
			Classes = { "Clearable" },
			Height = 28,
			Width = 282,
			HorizontalAlignment = HorizontalAlignment.Left
		}, "ProxyComboBox");
		proxyComboBox.Bind(InputElement.IsEnabledProperty, new Binding("IsProxyEnabled"));
		proxyComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Proxies"));
		proxyComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Proxy"));
		proxyHost.Children.Add(proxyComboBox);

		// The two glyphs are centred in one Panel, so the forward and backward geometries
		// InitializeComponent puts under these keys are drawn on top of each other.
		var clearGlyph = CreateClearGlyph("ClearGlyphGeometry");
		var dropDownGlyph = Register(CreateClearGlyph("ClearGlyphGeometryAlt"), "DropDownGlyph");
		// The 36 px right margin puts the button just left of the combo box's right edge, over its
		// text area. ClickMode.Press runs the command as soon as the pointer goes down, and
		// Focusable false keeps focus where it was.
		var clearProxyButton = Register(new Button
		{
			Classes = { "Ghost" },
			BorderThickness = new Thickness(0),
			Width = 15,
			Background = Brushes.Transparent,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 0, 36, 0),
			ClickMode = ClickMode.Press,
			Focusable = false,
			Content = new Panel { Children = { clearGlyph, dropDownGlyph } }
		}, "ClearProxyButton");
		// Shown only while a proxy is selected, so ClearSelectedProxy is reachable only when there
		// is something to clear.
		clearProxyButton.Bind(Visual.IsVisibleProperty, new Binding("Proxy") { Converter = ObjectConverters.IsNotNull });
		// The command is only read from the view model, never written back.
		clearProxyButton.Bind(Button.CommandProperty, new Binding("ClearSelectedProxy") { Mode = BindingMode.OneWay });
		proxyHost.Children.Add(clearProxyButton);
		proxyPanel.Children.Add(proxyHost);
		root.Children.Add(proxyPanel);

		root.Children.Add(CreateCaption("ProxyMode"));
		// The items come from the fixed ProxyTypeSource rather than the view model.
		// BuildEnumValueItem renders each entry, the same template the server and margin-mode
		// boxes use.
		var proxyModeComboBox = Register(new ComboBox
		{
			Classes = { "SettingsField" },
			HorizontalAlignment = HorizontalAlignment.Left,
			ItemsSource = ProxyTypeSource,
			ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildEnumValueItem())
		}, "ProxyModeComboBox");
		// Proxy mode has no meaning without a proxy, so it stays disabled while Proxy is
		// null.
		proxyModeComboBox.Bind(InputElement.IsEnabledProperty, new Binding("Proxy") { Converter = ObjectConverters.IsNotNull });
		proxyModeComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("ProxyType"));
		root.Children.Add(proxyModeComboBox);

		// Server
		var serverCaption = CreateCaption("ConnectionServer");
		serverCaption.Margin = new Thickness(0, 12, 0, 0);
		// The caption and the combo box below both follow HasServerTypes, so they show and hide
		// together.
		serverCaption.Bind(Visual.IsVisibleProperty, new Binding("HasServerTypes"));
		root.Children.Add(serverCaption);

		var serverTypeComboBox = Register(new ComboBox
		{
			Classes = { "SettingsField" },
			HorizontalAlignment = HorizontalAlignment.Left,
			ItemsSource = ServerTypeSource,
			ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildEnumValueItem())
		}, "ServerTypeComboBox");
		serverTypeComboBox.Bind(Visual.IsVisibleProperty, new Binding("HasServerTypes"));
		serverTypeComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("ServerType"));
		root.Children.Add(serverTypeComboBox);

		// Connection type
		var connectionTypeHeader = new StackPanel
		{
			Margin = new Thickness(0, 12, 0, 0),
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center
		};
		// The header and the grid below share IsSupportedConnectionTypes, so the caption and its
		// selector appear together.
		connectionTypeHeader.Bind(Visual.IsVisibleProperty, new Binding("IsSupportedConnectionTypes"));
		var connectionTypeCaption = CreateCaption("ConnectionType");
		connectionTypeCaption.LineHeight = 16;
		connectionTypeHeader.Children.Add(connectionTypeCaption);
		var connectionTypeInfoIcon = CreateInfoIcon();
		SetLocalized(connectionTypeInfoIcon, ToolTip.TipProperty, "ConnectionTypeHint");
		connectionTypeHeader.Children.Add(connectionTypeInfoIcon);
		root.Children.Add(connectionTypeHeader);

		var connectionTypeGrid = new Grid
		{
			Margin = new Thickness(0, 4, 0, 0),
			Width = 282,
			HorizontalAlignment = HorizontalAlignment.Left,
			ColumnDefinitions = new ColumnDefinitions("*,Auto")
		};
		connectionTypeGrid.Bind(Visual.IsVisibleProperty, new Binding("IsSupportedConnectionTypes"));

		// At 42 px this box is taller than the 28 px fields because each item is drawn by
		// BuildConnectionItem.
		var connectionTypeComboBox = Register(new ComboBox
		{
			Height = 42,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildConnectionItem())
		}, "ConnectionTypeComboBox");
		Grid.SetColumn(connectionTypeComboBox, 0);
		// When only one connection type exists, the box stops taking pointer input so its
		// drop-down cannot open, but it still shows the single selection. The SingleItem class on
		// the next line lets styles mark that state.
		connectionTypeComboBox.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsSingleConnectionType") { Converter = BoolConverters.Not });
		connectionTypeComboBox.BindClass("SingleItem", new Binding("IsSingleConnectionType"), null!);
		connectionTypeComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("SupportedConnectionTypes"));
		// While ConnectionType is null the box is disabled, so nothing can be picked until the
		// view model sets a type.
		connectionTypeComboBox.Bind(InputElement.IsEnabledProperty, new Binding("ConnectionType") { Converter = ObjectConverters.IsNotNull });
		connectionTypeComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("ConnectionType"));
		connectionTypeGrid.Children.Add(connectionTypeComboBox);

		var apiVersionComboBox = new ComboBox
		{
			Height = 42,
			Width = 55,
			Margin = new Thickness(10, 0, 0, 0),
			HorizontalAlignment = HorizontalAlignment.Right
		};
		// This box is in the Auto column, so its 55 px plus the 10 px margin is taken from the 282
		// px grid before the star column gets the rest.
		Grid.SetColumn(apiVersionComboBox, 1);
		apiVersionComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("ApiVersions"));
		// TwoWay with the PropertyChanged trigger pushes a new API version to the view model as
		// soon as it is selected.
		apiVersionComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedApiVersion")
		{
			Mode = BindingMode.TwoWay,
			UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
		});
		// FallbackValue false keeps the box hidden when HasApiVersions cannot be resolved, for
		// example while the DataContext is null.
		apiVersionComboBox.Bind(Visual.IsVisibleProperty, new Binding("HasApiVersions") { FallbackValue = false });
		connectionTypeGrid.Children.Add(apiVersionComboBox);
		root.Children.Add(connectionTypeGrid);

		// Public wallet
		var walletFailedText = new TextBlock
		{
			Margin = new Thickness(8, 4, 8, 0),
			FontSize = 10,
			FontWeight = FontWeight.Normal,
			TextWrapping = TextWrapping.Wrap
		};
		BindResource(walletFailedText, TextBlock.ForegroundProperty, "red_brush");
		// This red notice appears only when IsWalletConectionFailed is true. It sits above the
		// wallet button.
		walletFailedText.Bind(Visual.IsVisibleProperty, new Binding("IsWalletConectionFailed"));
		SetLocalized(walletFailedText, TextBlock.TextProperty, "PublicWalletConnectionFailed");
		root.Children.Add(walletFailedText);

		var connectingPanel = new StackPanel { Orientation = Orientation.Horizontal };
		connectingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsPublicWalletConnecting"));
		var loadingIndicator = new LoadingIndicator();
		BindResource(loadingIndicator, TemplatedControl.ForegroundProperty, "primary_brush");
		connectingPanel.Children.Add(loadingIndicator);
		var cancelText = new TextBlock
		{
			Height = 32,
			LineHeight = 32,
			Margin = new Thickness(2, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center
		};
		SetLocalized(cancelText, TextBlock.TextProperty, "Cancel");
		connectingPanel.Children.Add(cancelText);

		var connectWalletText = CreateCaption("ConnectWallet");
		connectWalletText.Bind(Visual.IsVisibleProperty, new Binding("IsPublicWalletNewConnect"));

		var changeWalletText = CreateCaption("ChangePublicWalletState");
		changeWalletText.Margin = new Thickness(2, 0, 0, 0);
		changeWalletText.Bind(Visual.IsVisibleProperty, new Binding("IsPublicWalletConnected"));

		// Holds three overlapping states in one Panel: connecting with the cancel text, the
		// connect caption, and the change caption. Which one shows depends on IsPublicWalletConnecting,
		// IsPublicWalletNewConnect and IsPublicWalletConnected.
		var connectWalletButton = new Button
		{
			Height = 32,
			Width = 282,
			Margin = new Thickness(0, 12, 0, 0),
			Padding = new Thickness(0),
			HorizontalAlignment = HorizontalAlignment.Left,
			IsTabStop = false,
			Focusable = false,
			Content = new Panel { Children = { connectingPanel, connectWalletText, changeWalletText } }
		};
		// The wallet button shows for wallet connections, while the API caption and fields further
		// down bind to !IsWalletConnection, so a connection shows one of the two credential forms.
		connectWalletButton.Bind(Visual.IsVisibleProperty, new Binding("IsWalletConnection"));
		SetLocalized(connectWalletButton, ToolTip.TipProperty, "ConnectPublicWalletToolTip");
		connectWalletButton.Bind(Button.CommandProperty, new Binding("ConnectPublicWalletCommand"));
		root.Children.Add(connectWalletButton);

		var walletCaption = CreateCaption("PublicWallet");
		walletCaption.Margin = new Thickness(0, 12, 0, 0);
		walletCaption.Bind(Visual.IsVisibleProperty, new Binding("IsPublicWalletConnected"));
		root.Children.Add(walletCaption);

		// This box stays disabled, so PublicWallet is only displayed here. The editable box bound
		// to the same property appears under AllowApiPublicWallet.
		var walletTextBox = CreateSettingsField();
		walletTextBox.IsEnabled = false;
		walletTextBox.Bind(TextBox.TextProperty, new Binding("PublicWallet"));
		walletTextBox.Bind(Visual.IsVisibleProperty, new Binding("IsPublicWalletConnected"));
		AutomationProperties.SetAutomationId(walletTextBox, "SettingsWindow_ConnectionsControl_TextBox_PublicWalle");
		root.Children.Add(walletTextBox);

		// Referral notice
		var referralText = new TextBlock
		{
			Margin = new Thickness(8),
			TextWrapping = TextWrapping.Wrap
		};
		BindResource(referralText, TextBlock.ForegroundProperty, "inline_notification_text");
		SetLocalized(referralText, TextBlock.TextProperty, "APIForRefferalOnlyHint");

		var createAccountText = new TextBlock
		{
			FontSize = 12,
			FontWeight = FontWeight.Normal
		};
		SetLocalized(createAccountText, TextBlock.TextProperty, "CreateAccount");
		var createAccountButton = new Button
		{
			Margin = new Thickness(8, 0, 8, 8),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Focusable = false,
			IsTabStop = false,
			Content = createAccountText
		};
		// The button's Tag follows the selected connection's ExchangeType, so reading the sender's
		// Tag in RegisterBtn_Click gives the current exchange.
		createAccountButton.Bind(Control.TagProperty, new Binding("ExchangeType"));
		createAccountButton.Click += RegisterBtn_Click;

		var referralBorder = new Border
		{
			Margin = new Thickness(0, 12, 0, 0),
			Width = 282,
			HorizontalAlignment = HorizontalAlignment.Left,
			CornerRadius = new CornerRadius(4),
			Child = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Children = { referralText, createAccountButton }
			}
		};
		BindResource(referralBorder, Border.BackgroundProperty, "inline_notification_bg");
		// The whole notice, with its create-account button, shows only while
		// IsRefferalPanelVisible is true.
		referralBorder.Bind(Visual.IsVisibleProperty, new Binding("IsRefferalPanelVisible"));
		root.Children.Add(referralBorder);

		// API credentials
		var apiCaption = CreateCaption("API");
		apiCaption.Margin = new Thickness(0, 12, 0, 0);
		apiCaption.Bind(Visual.IsVisibleProperty, new Binding("!IsWalletConnection"));
		root.Children.Add(apiCaption);

		var apiKeyTextBox = CreateSettingsField();
		// The field grows by the message shown under it (a required or duplicate key) rather than
		// squashing the key into the fields' fixed 28 px.
		apiKeyTextBox.Height = double.NaN;
		// With the height set to auto, this minimum keeps an empty key field no shorter than its
		// 28 px neighbours.
		apiKeyTextBox.MinHeight = 28;
		// The key reaches the view model when the field is left, so its duplicate check takes the
		// whole key, not each prefix typed on the way.
		apiKeyTextBox.Bind(TextBox.TextProperty, new Binding("APIKey") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
		// This and the other credential fields are disabled while IsConnected is true, so key,
		// secret, wallet, passphrase and token cannot change on a live connection.
		apiKeyTextBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsConnected"));
		apiKeyTextBox.Bind(Visual.IsVisibleProperty, new Binding("!IsWalletConnection"));
		AutomationProperties.SetAutomationId(apiKeyTextBox, "SettingsWindow_ConnectionsControl_TextBox_APIKey");
		root.Children.Add(apiKeyTextBox);

		var apiSecretCaption = CreateCaption("APISecret");
		apiSecretCaption.Margin = new Thickness(0, 12, 0, 0);
		apiSecretCaption.Bind(Visual.IsVisibleProperty, new Binding("!IsWalletConnection"));
		root.Children.Add(apiSecretCaption);

		var apiSecretTextBox = CreateSettingsField();
		// TextBox.Text's default trigger is PropertyChanged, so unlike the key, the secret reaches
		// the view model on every keystroke.
		apiSecretTextBox.Bind(TextBox.TextProperty, new Binding("APISecret"));
		apiSecretTextBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsConnected"));
		// The mask changes only what is drawn; the binding still carries the plain text.
		apiSecretTextBox.PasswordChar = '*';
		apiSecretTextBox.Bind(Visual.IsVisibleProperty, new Binding("!IsWalletConnection"));
		AutomationProperties.SetAutomationId(apiSecretTextBox, "SettingsWindow_ConnectionsControl_TextBox_APISecret");
		root.Children.Add(apiSecretTextBox);

		var apiWalletCaption = CreateCaption("PublicWallet");
		apiWalletCaption.Margin = new Thickness(0, 12, 0, 0);
		apiWalletCaption.Bind(Visual.IsVisibleProperty, new Binding("AllowApiPublicWallet"));
		root.Children.Add(apiWalletCaption);

		var apiWalletTextBox = CreateSettingsField();
		apiWalletTextBox.Bind(TextBox.TextProperty, new Binding("PublicWallet"));
		apiWalletTextBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsConnected"));
		apiWalletTextBox.Bind(Visual.IsVisibleProperty, new Binding("AllowApiPublicWallet"));
		AutomationProperties.SetAutomationId(apiWalletTextBox, "SettingsWindow_ConnectionsControl_TextBox_APIPublcWallet");
		root.Children.Add(apiWalletTextBox);

		// Passphrase
		var passPhrasePanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
		// The whole panel, caption and field together, follows AllowPassPhrase.
		passPhrasePanel.Bind(Visual.IsVisibleProperty, new Binding("AllowPassPhrase"));
		var passPhraseHeader = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center
		};
		var passPhraseCaption = CreateCaption("PassPhrase");
		passPhraseCaption.LineHeight = 16;
		passPhraseHeader.Children.Add(passPhraseCaption);
		var passPhraseInfoIcon = Register(CreateInfoIcon(), "PassPhraseInfoIcon");
		passPhraseInfoIcon.Bind(Visual.IsVisibleProperty, new Binding("EnablePassPhraseHint"));
		// This tooltip text comes from the view model's PassPhraseHint, not from a localization
		// key like the other hints.
		passPhraseInfoIcon.Bind(ToolTip.TipProperty, new Binding("PassPhraseHint"));
		passPhraseHeader.Children.Add(passPhraseInfoIcon);
		passPhrasePanel.Children.Add(passPhraseHeader);

		var passPhraseTextBox = CreateSettingsField();
		passPhraseTextBox.Bind(TextBox.TextProperty, new Binding("PassPhrase"));
		passPhraseTextBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsConnected"));
		passPhraseTextBox.PasswordChar = '*';
		AutomationProperties.SetAutomationId(passPhraseTextBox, "SettingsWindow_ConnectionsControl_TextBox_Passphrase");
		passPhrasePanel.Children.Add(passPhraseTextBox);
		root.Children.Add(passPhrasePanel);

		// Browser token
		var browserTokenPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
		browserTokenPanel.Bind(Visual.IsVisibleProperty, new Binding("IsBrowserUserTokenRequired"));
		var browserTokenHeader = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center
		};
		var browserTokenCaption = CreateCaption("BrowserUserToken");
		browserTokenCaption.LineHeight = 16;
		browserTokenCaption.VerticalAlignment = VerticalAlignment.Center;
		browserTokenHeader.Children.Add(browserTokenCaption);

		var browserTokenInfoIcon = Register(CreateInfoIcon(), "BrowserTokenInfoIcon");
		// An attached flyout opens only when FlyoutBase.ShowAttachedFlyout is called for its
		// owner. Nothing here makes that call, so hovering the icon shows the flyout only if
		// UIDInputsControl_OnPointerEntered opens it.
		browserTokenInfoIcon.PointerEntered += UIDInputsControl_OnPointerEntered;

		var browserTokenHint = new TextBlock
		{
			Margin = new Thickness(0, 0, 0, 12),
			TextWrapping = TextWrapping.Wrap
		};
		SetLocalized(browserTokenHint, TextBlock.TextProperty, "BrowserUserTokenHint");
		var browserTokenLink = new TextBlock
		{
			Classes = { "Hyperlink", "T3" },
			TextWrapping = TextWrapping.Wrap
		};
		SetLocalized(browserTokenLink, TextBlock.TextProperty, "BrowserUserTokenLinkHint");
		// The link is a TextBlock styled as a hyperlink, so clicking it works only through
		// BtnOnPointerPressed.
		browserTokenLink.PointerPressed += BtnOnPointerPressed;

		// This show mode closes the flyout once the pointer moves away from it, so it behaves like
		// a tooltip that can still be clicked into.
		var browserTokenFlyout = new Flyout
		{
			ShowMode = FlyoutShowMode.TransientWithDismissOnPointerMoveAway,
			Content = new StackPanel
			{
				Orientation = Orientation.Vertical,
				ClipToBounds = true,
				Children = { browserTokenHint, browserTokenLink }
			}
		};
		// The class goes on the flyout's presenter, not its content, so presenter styles can match
		// it.
		browserTokenFlyout.FlyoutPresenterClasses.Add("TooltipLike");
		FlyoutBase.SetAttachedFlyout(browserTokenInfoIcon, browserTokenFlyout);
		browserTokenHeader.Children.Add(browserTokenInfoIcon);
		browserTokenPanel.Children.Add(browserTokenHeader);

		var browserTokenTextBox = CreateSettingsField();
		browserTokenTextBox.Bind(TextBox.TextProperty, new Binding("BrowserUserToken"));
		browserTokenTextBox.PasswordChar = '*';
		browserTokenTextBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsConnected"));
		AutomationProperties.SetAutomationId(browserTokenTextBox, "SettingsWindow_ConnectionsControl_TextBox_BrowserUserToken");
		browserTokenPanel.Children.Add(browserTokenTextBox);
		root.Children.Add(browserTokenPanel);

		// Margin mode
		var marginModePanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
		marginModePanel.Bind(Visual.IsVisibleProperty, new Binding("AllowMarginModeChange"));
		marginModePanel.Children.Add(CreateCaption("MarginModeTitle"));
		var marginTypeComboBox = Register(new ComboBox
		{
			Classes = { "SettingsField" },
			HorizontalAlignment = HorizontalAlignment.Left,
			ItemsSource = MarginModeSource,
			ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildEnumValueItem())
		}, "MarginTypeComboBox");
		// Margin mode stays disabled until the view model provides one.
		marginTypeComboBox.Bind(InputElement.IsEnabledProperty, new Binding("MarginMode") { Converter = ObjectConverters.IsNotNull });
		marginTypeComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("MarginMode"));
		marginModePanel.Children.Add(marginTypeComboBox);
		root.Children.Add(marginModePanel);

		// History
		var historyPanel = new StackPanel { Classes = { "propertyPanel" } };
		var historyCaption = new TextBlock
		{
			Classes = { "SectionName", "H6" },
			Margin = new Thickness(0, 8, 0, 10)
		};
		SetLocalized(historyCaption, TextBlock.TextProperty, "History");
		historyPanel.Children.Add(historyCaption);

		// The history box is read-only but stays enabled, so its text can still be selected,
		// copied and scrolled.
		var historyTextBox = Register(new TextBox
		{
			Height = 134,
			Width = 282,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalContentAlignment = VerticalAlignment.Top
		}, "HistoryTextBox");
		BindResource(historyTextBox, TemplatedControl.BackgroundProperty, "input_bg_brush");
		historyTextBox.Bind(TextBox.TextProperty, new Binding("History"));
		historyTextBox.IsEnabled = true;
		historyTextBox.IsReadOnly = true;
		historyTextBox.AcceptsReturn = true;
		historyTextBox.TextWrapping = TextWrapping.Wrap;
		// PropertyChanged reports every property change on the box, not only Text.
		historyTextBox.PropertyChanged += TextBox_PropertyChanged;
		historyPanel.Children.Add(historyTextBox);
		root.Children.Add(historyPanel);

		// Remove
		var removeSelectedButton = Register(new Button
		{
			Classes = { "Ghost" },
			HorizontalAlignment = HorizontalAlignment.Stretch,
			IsTabStop = false,
			Focusable = false
		}, "RemoveSelectedButton");
		SetLocalized(removeSelectedButton, ContentControl.ContentProperty, "RemoveConnectionCaption");
		BindResource(removeSelectedButton, TemplatedControl.ForegroundProperty, "text_red_brush");
		// The click handler is async, so the button may return before the removal has finished.
		removeSelectedButton.Click += RemoveConnectionButton_ClickAsync;
		// While the pointer is over the button, this style sets the foreground of the button
		// template's ContentPresenter to text_red_brush, keeping the caption red on hover. It uses
		// a dynamic resource so the colour follows theme changes.
		var hoverStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>());
		hoverStyle.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("text_red_brush")));
		removeSelectedButton.Styles.Add(hoverStyle);
		root.Children.Add(removeSelectedButton);

		// The 6 px right padding keeps the settings off the vertical scroll bar.
		return new ScrollViewer
		{
			Padding = new Thickness(0, 0, 6, 0),
			Content = root
		};
	}

	/// <summary>
	/// Returns a caption that has not been added to any panel; callers set its margin and
	/// visibility and place it themselves.
	/// </summary>
	private TextBlock CreateCaption(string key)
	{
		var caption = new TextBlock();
		SetLocalized(caption, TextBlock.TextProperty, key);
		return caption;
	}

	/// <summary>
	/// The field has no size of its own; the SettingsField style in InitializeComponent gives it 28
	/// by 282. A local value, such as the key field's auto height, overrides that style.
	/// </summary>
	private static TextBox CreateSettingsField()
	{
		return new TextBox
		{
			Classes = { "SettingsField" },
			HorizontalAlignment = HorizontalAlignment.Left
		};
	}

	/// <summary>
	/// Size and geometry come from styles that match InfoIconHost and InfoIconGlyph; nothing is set
	/// locally.
	/// </summary>
	private static Border CreateInfoIcon()
	{
		return new Border
		{
			Classes = { "InfoIconHost" },
			Child = new ShapePath { Classes = { "InfoIconGlyph" } }
		};
	}

	private static ShapePath CreateClearGlyph(string geometryKey)
	{
		// Stretch.Uniform scales whatever geometry is bound to fit the 7.53 px square while
		// keeping its proportions.
		var glyph = new ShapePath
		{
			Width = 7.53,
			Height = 7.53,
			Stretch = Stretch.Uniform,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		BindResource(glyph, ShapePath.FillProperty, "icon_2_brush");
		// The key must name a geometry resource. InitializeComponent puts the cross geometries
		// under both keys used with this helper.
		BindResource(glyph, ShapePath.DataProperty, geometryKey);
		return glyph;
	}

	private static void BindResource(Control target, AvaloniaProperty property, string key)
	{
		// GetResourceObservable looks the key up from the target's position in the tree and emits
		// again when the resource changes, so the property follows theme switches.
		target.Bind(property, target.GetResourceObservable(key));
	}

	/// <summary>
	/// Routes a localization key through LocalizeExtension as markup would, but from code. A
	/// binding result is bound so it keeps tracking its source, and any other result is set once as
	/// a local value.
	/// </summary>
	private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
	{
		// LocalizationTarget stands in for the service provider the extension expects, reporting
		// target and property.
		var value = new LocalizeExtension(key).ProvideValue(new LocalizationTarget(target, property));
		if (value is BindingBase binding)
			target.Bind(property, binding);
		else
			target.SetValue(property, value);
	}

	/// <summary>
	/// A minimal service provider for markup extensions used from code, supplying only the target
	/// object and property through IProvideValueTarget.
	/// </summary>
	internal sealed class LocalizationTarget : IServiceProvider, IProvideValueTarget
	{
		public LocalizationTarget(object targetObject, object targetProperty)
		{
			TargetObject = targetObject;
			TargetProperty = targetProperty;
		}

		public object TargetObject { get; }

		public object TargetProperty { get; }

		/// <summary>
		/// IsInstanceOfType(this) is true for LocalizationTarget, IServiceProvider,
		/// IProvideValueTarget and object, so those requests get this instance. Any other service
		/// request gets null.
		/// </summary>
		public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
	}
}
