/*
 * Edits a DOM visual theme through a view model built from the given settings, and applies the
 * result only when the window closes. Closing through Restore Defaults restores the defaults, and
 * closing by any other route saves.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Collections.Generic;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.ViewModels.Controls.DOM.Settings;

namespace TradeApp.Windows.DOM;

internal sealed partial class DOMThemeWindow : Window
{
    private bool IsDefaultsRequested;

    public DOMThemeWindow()
    {
        InitializeComponent();

        LoadData();
    }

    public DOMThemeWindow(VisualSettings theme, bool isNewTheme) : this()
    {
        DataContext = new DOMThemeWindowViewModel(theme, isNewTheme);
    }

    /// <summary>
    /// Null when DataContext is not this view model type, as after the parameterless constructor
    /// alone; closing then neither saves nor restores.
    /// </summary>
    private DOMThemeWindowViewModel? ViewModel => DataContext as DOMThemeWindowViewModel;
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (IsDefaultsRequested)
        {
            ViewModel?.RestoreDefaults();
        }
        else
        {
            ViewModel?.Save();
        }

        base.OnClosing(e);
    }

    private void LoadData()
    {
        InterfaceThemeComboBox.ItemsSource = new List<DOMThemeType>
        {
            DOMThemeType.Light, DOMThemeType.Asphalt, DOMThemeType.Obsidian, DOMThemeType.Graphite
        };
    }

    private void RestoreDefaultsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Set before Close because OnClosing reads it to choose restore over save.
        IsDefaultsRequested = true;
        Close();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TitlePanel_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
