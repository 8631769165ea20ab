/*
 * Builds the general settings view in code: InitializeComponent stacks theme, font, language,
 * display, authorization and other sections inside a ScrollViewer, and binds each control by
 * reflection to DataContext properties. Small static factories make headers, captions, toggle
 * switches, notices, dropdown buttons and popups, and register named elements in one shared
 * NameScope through Named. SetLocalized supplies the translated text. The named fields are filled
 * only at the end of InitializeComponent, and then the scope is attached to the control and
 * completed, so lookups by name only work once that method has returned.
 */
using TradeApp.Controls.Settings.DOM;
using TradeApp.Controls.Settings.VChart;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System.Globalization;
using TradeApp.Core.Converters.XAML;
using TradeApp.Core.Localization;

namespace TradeApp.Controls.Settings
{
	public partial class GeneralSettingsControl : UserControl
	{
		/// <summary>
		/// These stay null until the final assignments in InitializeComponent; the two theme text
		/// blocks are found by name because CreateThemeDropdown does not return them.
		/// </summary>
		internal ComboBox InterfaceThemeComboBox, ChartThemeComboBox, FontComboBox, LanguageComboBox, TimeZoneComboBox;
		internal Button SwitchAccountButton;
		internal TextBlock DOMThemeTextBlock, VChartThemeTextBlock;
		internal Popup DOMThemesPopup, VChartThemesPopup;
		internal DOMThemeSelectorControl DOMThemesFlyout;
		internal VChartThemeSelectorControl VChartThemesFlyout;

		/// <summary>
		/// The chart theme ComboBox binds visibility to IsTradingViewCharts and the chart dropdown
		/// button binds to its negation, so exactly one of them shows. Each theme popup shares its
		/// open path with the toggle inside its dropdown, so the toggle and the popup open and
		/// close together through the DataContext.
		/// </summary>
		private void InitializeComponent()
		{
			var nameScope = new NameScope();
			var localizeConverter = new LocalizeConverter();
			var enumConverter = new EnumDescriptionConverter();

			Styles.Add(new Style(x => x.OfType<ToggleSwitchExtended>())
			{
				Setters = { new Setter(MarginProperty, new Thickness(0, 0, 6, 16)) }
			});
			Styles.Add(new Style(x => x.OfType<Border>().Class("LevelSyncNotice"))
			{
				Setters =
				{
					new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromUInt32(0xFFD4970B), 0.1)),
					new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
					new Setter(Border.PaddingProperty, new Thickness(16)),
					new Setter(MarginProperty, new Thickness(0, 12, 0, 0))
				}
			});
			Styles.Add(new Style(x => x.OfType<Border>().Class("LevelSyncNotice").Descendant().OfType<TextBlock>())
			{
				Setters =
				{
					new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
					new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFB97446))
				}
			});

			Resources.Add("localizeConverter", localizeConverter);
			Resources.Add("enumConverter", enumConverter);

			var contentPanel = new StackPanel();
			contentPanel.Classes.Add("ContentPanel");
			Content = new ScrollViewer { Padding = new Thickness(0, 0, 6, 0), Content = contentPanel };

			contentPanel.Children.Add(CreateHeader("ThemeCaption"));

			var themePanel = CreatePanel("HorizontalPanel");
			themePanel.Margin = new Thickness(0, 16, 6, 0);
			contentPanel.Children.Add(themePanel);

			var interfaceThemePanel = CreatePanel("VerticalPanel");
			themePanel.Children.Add(interfaceThemePanel);
			interfaceThemePanel.Children.Add(CreateCaption("InterfaceThemeCaption"));
			var themeSignumComboBox = Named(nameScope, new ComboBox { Height = 28, Width = 155 }, "InterfaceThemeComboBox");
			themeSignumComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("Theme"));
			themeSignumComboBox.ItemTemplate = CreateTextTemplate(enumConverter);
			interfaceThemePanel.Children.Add(themeSignumComboBox);

			var domThemePanel = CreatePanel("VerticalPanel");
			themePanel.Children.Add(domThemePanel);
			domThemePanel.Children.Add(CreateCaption("DOMThemeCaption"));
			var domThemeButton = CreateThemeDropdown(nameScope, "DOMThemesBtn", "DOMThemeTextBlock", "toggle", "DOMThemeTitle", "IsDOMThemesOpened", localizeConverter);
			domThemeButton.Click += DOMThemes_OnClick;
			domThemePanel.Children.Add(domThemeButton);

			var chartThemePanel = CreatePanel("VerticalPanel");
			themePanel.Children.Add(chartThemePanel);
			chartThemePanel.Children.Add(CreateCaption("ChartThemeCaption"));
			var chartComboBox = Named(nameScope, new ComboBox { Height = 28, Width = 155 }, "ChartThemeComboBox");
			chartComboBox.Bind(IsVisibleProperty, new ReflectionBinding("IsTradingViewCharts"));
			chartComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("ChartTheme"));
			chartComboBox.ItemTemplate = CreateTextTemplate(enumConverter);
			chartThemePanel.Children.Add(chartComboBox);
			var chartButton = CreateThemeDropdown(nameScope, "VChartThemesBtn", "VChartThemeTextBlock", "vChartToggle", "VChartThemeTitle", "IsVChartThemesOpened", localizeConverter);
			chartButton.Bind(IsVisibleProperty, new ReflectionBinding("!IsTradingViewCharts"));
			chartButton.Click += VChartThemes_OnClick;
			chartThemePanel.Children.Add(chartButton);

			contentPanel.Children.Add(CreateSeparator());

			var fontPanel = CreatePanel("HorizontalPanel");
			contentPanel.Children.Add(fontPanel);

			var fontNamePanel = CreatePanel("VerticalPanel");
			fontPanel.Children.Add(fontNamePanel);
			fontNamePanel.Children.Add(CreateCaption("FontNameCaption"));
			var fontComboBox = Named(nameScope, new ComboBox { Width = 169, Height = 28 }, "FontComboBox");
			fontComboBox.SelectionChanged += OnFontChanged;
			fontComboBox.ItemTemplate = CreateTextTemplate(null);
			fontNamePanel.Children.Add(fontComboBox);

			var fontSizePanel = CreatePanel("VerticalPanel");
			fontSizePanel.Margin = new Thickness(0, 0, 0, 6);
			fontPanel.Children.Add(fontSizePanel);
			fontSizePanel.Children.Add(Named(nameScope, CreateCaption("FontSizeCaption"), "FontSizeTextBlock"));
			var fontSizeNumericUpDown = Named(nameScope, new NumericUpDownExtended(), "FontSizeNumericUpDown");
			fontSizeNumericUpDown.Classes.Add("FontSize");
			fontSizeNumericUpDown.Height = 28;
			fontSizeNumericUpDown.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("AppFontSize"));
			fontSizeNumericUpDown.FormatString = "N0";
			fontSizeNumericUpDown.ParsingNumberStyle = NumberStyles.Integer;
			fontSizeNumericUpDown.Width = 83;
			fontSizeNumericUpDown.Minimum = 6m;
			fontSizeNumericUpDown.Maximum = 36m;
			fontSizeNumericUpDown.Suffix = "px";
			fontSizeNumericUpDown.ClipValueToMinMax = true;
			fontSizePanel.Children.Add(fontSizeNumericUpDown);

			var languagePanel = CreatePanel("HorizontalPanel");
			contentPanel.Children.Add(languagePanel);
			var languageInnerPanel = CreatePanel("VerticalPanel");
			languagePanel.Children.Add(languageInnerPanel);
			languageInnerPanel.Children.Add(CreateCaption("LanguageCaption"));
			var languageComboBox = Named(nameScope, new ComboBox { Height = 28, Width = 265 }, LanguageComboBoxName);
			languageComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("Language"));
			languageComboBox.ItemTemplate = CreateTextTemplate(null);
			languageInnerPanel.Children.Add(languageComboBox);

			contentPanel.Children.Add(CreateToggleSwitch("DisplayTimeSettingsCaption", "DisplayTimeSettingsHint", "DisplayTime"));
			contentPanel.Children.Add(CreateToggleSwitch("DisplayFinResultsSettingsCaption", "DisplayFinResultsSettingsHint", "DisplayFinResults"));

			contentPanel.Children.Add(CreateSeparator());

			var authorizationHeader = CreateHeader("AuthorizationCaption");
			authorizationHeader.Margin = new Thickness(0, 8, 0, 0);
			contentPanel.Children.Add(authorizationHeader);

			var authorizationPanel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 16, Margin = new Thickness(0, 12, 0, 0) };
			contentPanel.Children.Add(authorizationPanel);

			var credentialsGrid = new Grid
			{
				RowDefinitions = new RowDefinitions("Auto,12,Auto"),
				ColumnDefinitions = new ColumnDefinitions("110,*")
			};
			authorizationPanel.Children.Add(credentialsGrid);

			var loginCaption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
			SetLocalized(loginCaption, TextBlock.TextProperty, "Login");
			Grid.SetRow(loginCaption, 0);
			Grid.SetColumn(loginCaption, 0);
			credentialsGrid.Children.Add(loginCaption);

			var loginPanel = new DockPanel { Margin = new Thickness(0, 0, 16, 0) };
			Grid.SetRow(loginPanel, 0);
			Grid.SetColumn(loginPanel, 1);
			credentialsGrid.Children.Add(loginPanel);

			var switchAccountButton = Named(nameScope, new Button(), "SwitchAccountButton");
			DockPanel.SetDock(switchAccountButton, Avalonia.Controls.Dock.Right);
			switchAccountButton.Bind(IsVisibleProperty, new ReflectionBinding("IsCryptoMode"));
			SetLocalized(switchAccountButton, ContentControl.ContentProperty, "SwitchCryptoAccount");
			switchAccountButton.Margin = new Thickness(8, 0, 0, 0);
			switchAccountButton.Height = 28;
			switchAccountButton.Click += SwitchAccountButton_Click;
			loginPanel.Children.Add(switchAccountButton);

			var loginTextBox = Named(nameScope, new TextBox(), "LoginTextBox");
			loginTextBox.Bind(TextBox.IsReadOnlyProperty, new ReflectionBinding("IsCryptoMode"));
			loginTextBox.Bind(TextBox.TextProperty, new ReflectionBinding("Login"));
			loginPanel.Children.Add(loginTextBox);

			var passwordCaption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
			SetLocalized(passwordCaption, TextBlock.TextProperty, "Password");
			Grid.SetRow(passwordCaption, 2);
			Grid.SetColumn(passwordCaption, 0);
			credentialsGrid.Children.Add(passwordCaption);

			var passwordTextBox = Named(nameScope, new TextBox
			{
				Margin = new Thickness(0, 0, 16, 0),
				HorizontalAlignment = HorizontalAlignment.Stretch
			}, "PasswordTextBox");
			Grid.SetRow(passwordTextBox, 2);
			Grid.SetColumn(passwordTextBox, 1);
			passwordTextBox.Bind(TextBox.TextProperty, new ReflectionBinding("Password"));
			passwordTextBox.PasswordChar = '*';
			credentialsGrid.Children.Add(passwordTextBox);

			authorizationPanel.Children.Add(CreateToggleSwitch("AutoLoginSettingsCaption", "AutoLoginSettingsHint", "AutoLogin"));

			contentPanel.Children.Add(CreateSeparator());

			var otherHeader = CreateHeader("OtherCaption");
			otherHeader.Margin = new Thickness(0, 8, 0, 16);
			contentPanel.Children.Add(otherHeader);

			contentPanel.Children.Add(CreateToggleSwitch("DispalyOnTopCaption", "DispalyOnTopHint", "DisplayOnTop"));

			var syncPanel = new StackPanel { Margin = new Thickness(0, 0, 6, 16) };
			syncPanel.Bind(IsVisibleProperty, new ReflectionBinding("IsCryptoMode"));
			contentPanel.Children.Add(syncPanel);

			var syncToggle = CreateToggleSwitch("SyncPriceLevelsCaption", "SyncPriceLevelsHint", "SyncPriceLevels");
			syncToggle.Margin = new Thickness(0);
			syncToggle.Bind(ToggleSwitchExtended.IsToggleEnabledProperty, new ReflectionBinding("IsLevelSyncToggleEnabled"));
			syncPanel.Children.Add(syncToggle);

			var enableInAccountText = new TextBlock
			{
				Cursor = new Cursor(StandardCursorType.Hand),
				Background = Brushes.Transparent,
				TextDecorations = TextDecorations.Underline
			};
			enableInAccountText.PointerPressed += OnOpenTradingViewProfile_OnClick;
			var prefixRun = new Run();
			SetLocalized(prefixRun, Run.TextProperty, "SyncPriceLevelsEnableInAccountHintPrefix");
			enableInAccountText.Inlines.Add(prefixRun);
			var linkRun = new Run();
			SetLocalized(linkRun, Run.TextProperty, "SyncPriceLevelsEnableInAccountLink");
			enableInAccountText.Inlines.Add(linkRun);
			enableInAccountText.Inlines.Add(new Run { Text = "." });
			syncPanel.Children.Add(CreateNotice("IsLevelSyncDisabledOnServer", enableInAccountText));

			var unknownText = new TextBlock();
			SetLocalized(unknownText, TextBlock.TextProperty, "SyncPriceLevelsUnknownHint");
			syncPanel.Children.Add(CreateNotice("IsLevelSyncStateUnknown", unknownText));

			var errorText = new TextBlock();
			errorText.Bind(TextBlock.TextProperty, new ReflectionBinding("LevelSyncError"));
			syncPanel.Children.Add(CreateNotice("HasLevelSyncError", errorText));

			var warningText = new TextBlock();
			warningText.Bind(TextBlock.TextProperty, new ReflectionBinding("LevelSyncLimitWarning"));
			syncPanel.Children.Add(CreateNotice("HasLevelSyncLimitWarning", warningText));

			var externalLinkingToggle = CreateToggleSwitch("AllowExternaLinkingCaption", "AllowExternaLinkingHint", "AllowExternaLinking");
			externalLinkingToggle.Margin = new Thickness(0, 0, 6, 16);
			externalLinkingToggle.Bind(IsVisibleProperty, new ReflectionBinding("IsCryptoMode"));
			contentPanel.Children.Add(externalLinkingToggle);

			var tabClosingToggle = CreateToggleSwitch("TabClosingConfirmationCaption", "TabClosingConfirmationHint", "TabClosingConfirmation");
			tabClosingToggle.Margin = new Thickness(0, 0, 6, 16);
			contentPanel.Children.Add(tabClosingToggle);

			var timeZonePanel = new DockPanel();
			contentPanel.Children.Add(timeZonePanel);
			var timeZoneCaption = new TextBlockInfo { VerticalAlignment = VerticalAlignment.Center };
			SetLocalized(timeZoneCaption, TextBlockInfo.TextProperty, "TimezoneCaption");
			SetLocalized(timeZoneCaption, TextBlockInfo.ToolTipProperty, "TimezoneHint");
			timeZonePanel.Children.Add(timeZoneCaption);
			var timeZoneComboBox = Named(nameScope, new ComboBox
			{
				Width = 125,
				Height = 28,
				Margin = new Thickness(0, 0, 15, 0)
			}, "TimeZoneComboBox");
			timeZoneComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("TimeZone"));
			timeZoneComboBox.HorizontalAlignment = HorizontalAlignment.Right;
			timeZoneComboBox.ItemTemplate = CreateTextTemplate(null);
			timeZonePanel.Children.Add(timeZoneComboBox);

			var resetButton = Named(nameScope, new Button
			{
				Margin = new Thickness(0, 30, 0, 10),
				MinWidth = 180,
				Padding = new Thickness(8, 0, 8, 0)
			}, "ResetToDefaultsBtn");
			resetButton.Classes.Add("resetToDefaults");
			SetLocalized(resetButton, ContentControl.ContentProperty, "ResetSettingsToDefault");
			resetButton.Bind(Button.CommandProperty, new ReflectionBinding("InitializeDefaultCommand") { Mode = BindingMode.OneWay });
			contentPanel.Children.Add(resetButton);

			var domThemeFlyout = Named(nameScope, new DOMThemeSelectorControl { CornerRadius = new CornerRadius(6) }, "DOMThemesFlyout");
			domThemeFlyout.OnClose += OnRevertDOMTheme_OnClick;
			var domThemePopup = CreateThemePopup(nameScope, "DOMThemesPopup", "IsDOMThemesOpened", domThemeButton, domThemeFlyout);
			domThemePopup.Opened += Popup_OnOpened;
			domThemePopup.Closed += DOMThemePopup_OnClosed;
			contentPanel.Children.Add(domThemePopup);

			var chartFlyout = Named(nameScope, new VChartThemeSelectorControl { CornerRadius = new CornerRadius(6) }, "VChartThemesFlyout");
			chartFlyout.OnClose += OnRevertVChartTheme_OnClick;
			var chartPopup = CreateThemePopup(nameScope, "VChartThemesPopup", "IsVChartThemesOpened", chartButton, chartFlyout);
			chartPopup.Opened += VChartPopup_OnOpened;
			chartPopup.Closed += VChartThemePopup_OnClosed;
			contentPanel.Children.Add(chartPopup);

			InterfaceThemeComboBox = themeSignumComboBox;
			ChartThemeComboBox = chartComboBox;
			FontComboBox = fontComboBox;
			LanguageComboBox = languageComboBox;
			TimeZoneComboBox = timeZoneComboBox;
			SwitchAccountButton = switchAccountButton;
			DOMThemeTextBlock = nameScope.Find<TextBlock>("DOMThemeTextBlock")!;
			VChartThemeTextBlock = nameScope.Find<TextBlock>("VChartThemeTextBlock")!;
			DOMThemesPopup = domThemePopup;
			DOMThemesFlyout = domThemeFlyout;
			VChartThemesPopup = chartPopup;
			VChartThemesFlyout = chartFlyout;
			NameScope.SetNameScope(this, nameScope);
			nameScope.Complete();
		}

		/// <summary>
		/// The button holds a two-column grid: a trimmed text block in the star column shows
		/// textPath through converter, and a 10-pixel toggle column carries the open state bound to
		/// openPath.
		/// </summary>
		private Button CreateThemeDropdown(NameScope nameScope, string buttonName, string textBlockName, string toggleName, string textPath, string openPath, IValueConverter converter)
		{
			var button = Named(nameScope, new Button
			{
				Height = 28,
				Width = 155,
				Focusable = false,
				IsTabStop = false,
				HorizontalContentAlignment = HorizontalAlignment.Stretch
			}, buttonName);
			button.Classes.Add("DropdownTrigger");

			var grid = new Grid
			{
				HorizontalAlignment = HorizontalAlignment.Right,
				ColumnDefinitions = new ColumnDefinitions("*,10")
			};
			// Binding to the ancestor Button's size makes the grid span the whole button, for
			// example 155 by 28, so the toggle sits at the right edge.
			grid.Bind(WidthProperty, CreateAncestorButtonBinding("Width"));
			grid.Bind(HeightProperty, CreateAncestorButtonBinding("Height"));
			button.Content = grid;

			var textBlock = Named(nameScope, new TextBlock
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis,
				Padding = new Thickness(10, 0, 5, 0)
			}, textBlockName);
			Grid.SetColumn(textBlock, 0);
			Grid.SetRow(textBlock, 0);
			textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath) { Converter = converter });
			grid.Children.Add(textBlock);

			var toggle = Named(nameScope, new ToggleButton
			{
				CornerRadius = new CornerRadius(0),
				BorderThickness = new Thickness(0),
				Background = Brushes.Transparent,
				ClickMode = ClickMode.Press,
				Focusable = false
			}, toggleName);
			Grid.SetColumn(toggle, 1);
			Grid.SetRow(toggle, 0);
			toggle.Classes.Add("dropdownToggle");
			toggle.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding(openPath));
			// One style per pseudo-class, scoped by toggleName, keeps this toggle's presenter
			// transparent when it is checked, disabled or under the pointer.
			foreach (var pseudoClass in new[] { ":checked", ":disabled", ":pointerover" })
			{
				toggle.Styles.Add(new Style(x => x.OfType<ToggleButton>().Name(toggleName).Class(pseudoClass).Template().OfType<ContentPresenter>())
				{
					Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
				});
			}
			grid.Children.Add(toggle);

			return button;
		}

		/// <summary>
		/// The popup is anchored at the target's bottom-right corner and grows down and to the
		/// left, so it hangs below the button with their right edges aligned. Light dismiss closes
		/// it on an outside click, which writes false back through the IsOpen binding.
		/// </summary>
		private static Popup CreateThemePopup(NameScope nameScope, string popupName, string openPath, Control placementTarget, Control flyout)
		{
			var popup = Named(nameScope, new Popup
			{
				HorizontalOffset = 0,
				VerticalOffset = 0
			}, popupName);
			popup.Bind(Popup.IsOpenProperty, new ReflectionBinding(openPath));
			popup.PlacementTarget = placementTarget;
			popup.Placement = PlacementMode.AnchorAndGravity;
			popup.PlacementAnchor = PopupAnchor.BottomRight;
			popup.PlacementGravity = PopupGravity.BottomLeft;
			popup.IsLightDismissEnabled = true;

			var border = new Border { Child = flyout };
			border.Classes.Add("DropdownPopupBorder");
			popup.Child = border;

			return popup;
		}

		/// <summary>
		/// The LevelSyncNotice class applies the tinted background, padding and wrapping text
		/// styles. The notice is visible only while visiblePath is true.
		/// </summary>
		private static Border CreateNotice(string visiblePath, Control child)
		{
			var border = new Border { Child = child };
			border.Classes.Add("LevelSyncNotice");
			border.Bind(IsVisibleProperty, new ReflectionBinding(visiblePath));
			return border;
		}

		private static ToggleSwitchExtended CreateToggleSwitch(string textKey, string hintKey, string checkedPath)
		{
			var toggleSwitch = new ToggleSwitchExtended();
			SetLocalized(toggleSwitch, ToggleSwitchExtended.TextProperty, textKey);
			toggleSwitch.Bind(ToggleSwitchExtended.IsCheckedProperty, new ReflectionBinding(checkedPath));
			SetLocalized(toggleSwitch, ToggleSwitchExtended.ToolTipProperty, hintKey);
			return toggleSwitch;
		}

		private static TextBlock CreateHeader(string key)
		{
			var header = new TextBlock();
			header.Classes.Add("H6");
			SetLocalized(header, TextBlock.TextProperty, key);
			return header;
		}

		private static TextBlock CreateCaption(string key)
		{
			var caption = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
			SetLocalized(caption, TextBlock.TextProperty, key);
			return caption;
		}

		private static StackPanel CreatePanel(string className)
		{
			var panel = new StackPanel();
			panel.Classes.Add(className);
			return panel;
		}

		private static Separator CreateSeparator()
		{
			var separator = new Separator();
			separator.Classes.Add("Settings");
			return separator;
		}

		/// <summary>
		/// Each item is bound as a whole through the "." path. With a null converter the item is
		/// shown without conversion, and with enumConverter its description is shown.
		/// </summary>
		private static IDataTemplate CreateTextTemplate(IValueConverter converter)
		{
			return new FuncDataTemplate<object>((item, _) =>
			{
				var textBlock = new TextBlock();
				textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding(".") { Converter = converter });
				return textBlock;
			});
		}

		private static ReflectionBinding CreateAncestorButtonBinding(string path)
		{
			return new ReflectionBinding(path)
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
			};
		}

		/// <summary>
		/// The name is set on the element and also registered, so both styles and lookups in the
		/// NameScope can find it.
		/// </summary>
		private static T Named<T>(NameScope nameScope, T element, string name) where T : StyledElement
		{
			element.Name = name;
			nameScope.Register(name, element);
			return element;
		}

		private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
		{
			// ProvideValue is called outside XAML, with a minimal provider (Avalonia's extensions
			// need one). Its result is bound when it is a
			// binding, so the text follows language changes; any other result is set once as a
			// fixed value.
			var value = new LocalizeExtension(key).ProvideValue(new Connections.ConnectionSettingsControl.LocalizationTarget(target, property));
			if (value is BindingBase binding)
				target.Bind(property, binding);
			else
				target.SetValue(property, value);
		}
	}
}
