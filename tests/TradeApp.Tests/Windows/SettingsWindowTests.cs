using Avalonia.Automation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Braroro.Enums;
using TradeApp.Controls;
using TradeApp.Controls.MainWindow;
using TradeApp.Controls.Settings.Connections;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.Windows;
using TradeApp.ViewModels.Controls.Settings;

namespace TradeApp.Tests.Windows;

/// <summary>The settings window (job 18) as the main window header's gear opens it, page by page.</summary>
public sealed class SettingsWindowTests
{
    [AvaloniaFact]
    public async Task TheGearOpensOneSettingsWindowWhosePagesAllLoad()
    {
        await HeadlessSetup.SignInAsync();
        var start = ProgramCore.DockingManager.CreateStartWindow()!;
        var host = (MainWindow)start.Host!;
        Dispatcher.UIThread.RunJobs();
        var header = host.GetVisualDescendants().OfType<HeaderPanel>().Single();
        using var log = new ViewLog();

        HeadlessSetup.Click(header.SettingsButton);
        var window = Assert.IsType<SettingsWindow>(SettingsWindow.Instance);
        HeadlessSetup.Click(header.SettingsButton);
        Assert.Same(window, SettingsWindow.Instance);

        var tabs = window.TabSettings;
        for (int i = 0; i < tabs.ItemCount; i++)
        {
            tabs.SelectedIndex = i;
            Dispatcher.UIThread.RunJobs();
            Assert.NotNull(((TabItem)tabs.Items[i]!).Content);
        }
        // The pages bind their view models' own names. Left: DebugView and the API versions exist
        // nowhere; the ruler combo box's RulerTypes binding meets the combo box's own view model (the
        // page sets its items in code); the connections list's rows use the connection-type item.
        log.AssertNone("'DebugView'", "ApiVersion", "'RulerTypes'", "IsPublicWalletConnected", "[ComboBoxItem]");
        window.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Null(SettingsWindow.Instance);
        ProgramCore.DockingManager.GetFactory().RemoveWindow(start);
    }

    /// <summary>The general page keeps the chosen font when the language is switched.</summary>
    [AvaloniaFact]
    public async Task TheGeneralPageKeepsTheFontWhenTheLanguageIsSwitched()
    {
        await HeadlessSetup.SignInAsync();
        var general = ProgramCore.ConfigManager.General;
        var (font, language) = (general.Font, ProgramCore.Localizer.Language);
        general.Font = "AnonymousPro";
        var window = new Window { Content = new TradeApp.Controls.Settings.GeneralSettingsControl() };
        window.Show();
        try
        {
            ProgramCore.Localizer.SwitchLanguage(language == "ru-RU" ? "en-US" : "ru-RU");
            Dispatcher.UIThread.RunJobs();

            Assert.Equal("AnonymousPro", general.Font);
        }
        finally
        {
            ProgramCore.Localizer.SwitchLanguage(language);
            window.Close();
            general.Font = font;
        }
    }

    /// <summary>Job 19: a key pressed in a row of the hot-keys page becomes that row's command's key,
    /// and a key another command holds is refused (the row is cleared).</summary>
    [AvaloniaFact]
    public async Task AKeyPressedInAHotKeyRowBecomesItsCommandsKeyUnlessAnotherHoldsIt()
    {
        await HeadlessSetup.SignInAsync();
        var owner = new Window();
        owner.Show();
        SettingsWindow.ShowInstance(null, owner, 0);
        var window = SettingsWindow.Instance!;
        window.TabSettings.SelectedItem = window.HotkeysTabItem;
        Dispatcher.UIThread.RunJobs();

        var boxes = window.GetVisualDescendants().OfType<HotKeyBox>().Take(2).ToList();
        var commands = boxes.Select(box => Enum.GetValues<HotkeyType>().SelectMany(type => ProgramCore.HotKeysManager[type])
            .First(command => command.Name == AutomationProperties.GetAutomationId(box))).ToList();
        var previous = commands.Select(command => command.Value).ToList();
        try
        {
            boxes[0].RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.F7, KeyModifiers = KeyModifiers.Control | KeyModifiers.Shift });
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(Key.F7, commands[0].Value?.Key);
            Assert.Same(commands[0], ProgramCore.HotKeysManager[commands[0].Type, commands[0].Value!]);
            Assert.Equal(commands[0].Value!.ToString(), boxes[0].Text);

            ProgramCore.HotKeysManager.SetKey(new HotKey(Key.F8, KeyModifiers.Control), commands[1]);
            boxes[0].RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.F8, KeyModifiers = KeyModifiers.Control });
            Dispatcher.UIThread.RunJobs();
            Assert.Null(commands[0].Value);
            Assert.Equal(string.Empty, boxes[0].Text);
            Assert.Equal(Key.F8, commands[1].Value?.Key);
        }
        finally
        {
            for (int i = commands.Count - 1; i >= 0; i--)
                ProgramCore.HotKeysManager.SetKey(previous[i], commands[i]);
            window.Close();
            owner.Close();
        }
    }

    /// <summary>Job 20: a sound list's "UploadSound" entry, as its drop-down shows it, runs its upload
    /// (the file picker).</summary>
    [AvaloniaFact]
    public async Task ASoundListsUploadEntryRunsTheUploadInsteadOfBeingChosen()
    {
        await HeadlessSetup.SignInAsync();
        var owner = new Window();
        owner.Show();
        SettingsWindow.ShowInstance(null, owner, 0);
        var window = SettingsWindow.Instance!;
        window.TabSettings.SelectedItem = window.NotificationsTabItem;
        Dispatcher.UIThread.RunJobs();
        var list = window.NotificationSettingsControl.GetVisualDescendants().OfType<ComboBox>()
            .First(box => box.Classes.Contains("NotificationComboBox") && box.Tag is string);
        var entry = list.Items.OfType<TradeApp.ViewModels.Controls.Settings.SoundInfoViewModel>().Single(sound => sound.IsUploadTrigger);
        int uploads = 0;
        entry.UploadSoundCommand = ReactiveUI.ReactiveCommand.Create(() => { uploads++; });

        // The entry as the list's item template shows it in the drop-down.
        var row = list.ItemTemplate!.Build(entry)!;
        row.DataContext = entry;
        var popup = new Window { Content = row };
        popup.Show();
        var upload = row.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "UploadSoundCommand");
        HeadlessSetup.Click(upload);

        Assert.Equal(1, uploads);
        popup.Close();
        window.Close();
        owner.Close();
    }

    /// <summary>Job 5: a connection whose secret is empty cannot be connected, and its switch in the
    /// connections list stays off when clicked.</summary>
    [AvaloniaFact]
    public async Task AConnectionWithAnEmptySecretKeepsItsSwitchOff()
    {
        var (page, close) = await OpenConnectionsPageAsync();
        var connection = page.ViewModel!.SelectedConnection;
        try
        {
            connection.APIKey = "abc";
            Dispatcher.UIThread.RunJobs();
            var toggle = page.connectionsList.ContainerFromItem(connection)!.GetVisualDescendants().OfType<ToggleSwitch>().Single();
            var window = TopLevel.GetTopLevel(toggle)!;
            var centre = toggle.TranslatePoint(new Point(toggle.Bounds.Width / 2, toggle.Bounds.Height / 2), window)!.Value;
            window.MouseDown(centre, MouseButton.Left);
            window.MouseUp(centre, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();

            Assert.False(toggle.IsChecked);
            Assert.Equal(ExchangeStatus.Disconnected, connection.Connection.Status);
        }
        finally
        {
            close([connection]);
        }
    }

    /// <summary>Job 5: a key typed into a connection that another connection already holds is refused
    /// as a whole; none of its prefixes typed on the way is kept.</summary>
    [AvaloniaFact]
    public async Task AKeyTypedThatAnotherConnectionHoldsIsRefusedWhole()
    {
        var (page, close) = await OpenConnectionsPageAsync();
        var holder = page.ViewModel!.SelectedConnection;
        var key = new string('k', 63) + "z";
        holder.APIKey = key;
        page.ViewModel.AddNewConnection(ExchangeType.Binance);
        var typed = page.ViewModel.SelectedConnection;
        try
        {
            Dispatcher.UIThread.RunJobs();
            var boxes = page.GetVisualDescendants().OfType<TextBox>().ToList();
            var keyBox = boxes.Single(x => AutomationProperties.GetAutomationId(x) == "SettingsWindow_ConnectionsControl_TextBox_APIKey");
            var window = TopLevel.GetTopLevel(keyBox)!;
            keyBox.Focus();
            foreach (var character in key)
                window.KeyTextInput(character.ToString());
            boxes.Single(x => AutomationProperties.GetAutomationId(x) == "SettingsWindow_ConnectionsControl_TextBox_APISecret").Focus();
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(string.Empty, typed.APIKey);
            Assert.True(DataValidationErrors.GetHasErrors(keyBox));
        }
        finally
        {
            close([typed, holder]);
        }
    }

    /// <summary>Job 5: the connections page, left for another page of the same settings window and
    /// returned to, lists its connections again with the one chosen still chosen.</summary>
    [AvaloniaFact]
    public async Task TheConnectionsPageListsItsConnectionsAgainWhenReturnedTo()
    {
        var (page, close) = await OpenConnectionsPageAsync();
        var connection = page.ViewModel!.SelectedConnection;
        var window = SettingsWindow.Instance!;
        try
        {
            window.TabSettings.SelectedItem = window.GeneralTabItem;
            Dispatcher.UIThread.RunJobs();
            window.TabSettings.SelectedItem = window.ConnectionsTabItem;
            Dispatcher.UIThread.RunJobs();

            var shown = window.GetVisualDescendants().OfType<ConnectionSettingsControl>().Single();
            Assert.NotNull(shown.connectionsList.ContainerFromItem(connection));
            Assert.Same(connection, shown.connectionsList.SelectedItem);
        }
        finally
        {
            close([connection]);
        }
    }

    /// <summary>Opens the settings window on its connections page with a new Binance connection
    /// selected; the action handed back removes the given connections and closes the window.</summary>
    private static async Task<(ConnectionSettingsControl Page, Action<UserConnectionViewModel[]> Close)> OpenConnectionsPageAsync()
    {
        await HeadlessSetup.SignInAsync();
        var owner = new Window();
        owner.Show();
        SettingsWindow.ShowInstance(null, owner, 0);
        var window = SettingsWindow.Instance!;
        window.TabSettings.SelectedItem = window.ConnectionsTabItem;
        Dispatcher.UIThread.RunJobs();
        var page = window.GetVisualDescendants().OfType<ConnectionSettingsControl>().Single();
        page.ViewModel!.AddNewConnection(ExchangeType.Binance);
        Dispatcher.UIThread.RunJobs();
        return (page, connections =>
        {
            foreach (var connection in connections)
            {
                page.ViewModel.SelectedConnection = connection;
                page.ViewModel.RemoveSelectedConnection();
            }
            window.Close();
            owner.Close();
        });
    }

    [AvaloniaFact]
    public async Task AProxyChosenForAConnectionIsSavedWithTheOtherSettings()
    {
        await HeadlessSetup.SignInAsync();
        var binance = TradingCore.ExchangeStorage[ExchangeType.Binance];
        var proxy = ExchangeProxy.CreateEmpty();
        ProgramCore.ConfigManager.Proxies.Add(proxy);
        try
        {
            binance.Proxy = proxy;
            // Closing the settings window saves the settings; the next start reads them back.
            SettingsWindow.SaveCryptoSettingsToDB();
            binance.Proxy = null;
            using (var context = new ExchangeDBContext())
                binance.MarketDataProvider.LoadFromDB(context);

            Assert.Same(proxy, binance.Proxy);
        }
        finally
        {
            binance.Proxy = null;
            ProgramCore.ConfigManager.Proxies.Remove(proxy);
        }
    }
}
