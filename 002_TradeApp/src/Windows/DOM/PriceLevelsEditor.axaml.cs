/*
 * Shows a draggable editor window for DOM price levels and logs how long each stage of its
 * appearance takes. The constructor records a start timestamp, builds the view model from the
 * owning DOM view model, and hands its levels model to the embedded levels control. Construction,
 * opening, loading and the first idle pass each log elapsed milliseconds with the level count and
 * the number of realized list rows. Escape or the close button closes the window.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Controls.DOM;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;

namespace TradeApp.Windows.DOM;

public partial class PriceLevelsEditor : BaseWindow
{
    private readonly long _showStartedAtTicks;

    public PriceLevelsEditor()
    {
        // The owner constructor chains here, so every logged phase is measured from before XAML
        // loading.
        _showStartedAtTicks = System.Diagnostics.Stopwatch.GetTimestamp();
    }
    
    internal PriceLevelsEditor(DomViewModel owner, PriceLevelType selectedTab) : this()
    {
        InitializeComponent();
        LogShowPhase("xaml_ready");
        DataContext = new PriceLevelsViewModel(owner, selectedTab);
        LogShowPhase("model_ready");
        // This reads ViewModel, so it must come after DataContext is assigned on the line above.
        LevelsControl.DataContext = ViewModel.LevelsViewModel;
        LevelsControl.DOMViewModel = owner;
        LogShowPhase("bindings_ready");
    }
    
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        LogShowPhase("opened");
        // At Background priority the callback runs after higher-priority layout and render work,
        // so "ui_idle" marks roughly when the window first settles.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            OnPriceLevelsShowUiIdle,
            Avalonia.Threading.DispatcherPriority.Background);
    }
    
    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        LogShowPhase("loaded");
    }

    private void OnPriceLevelsShowUiIdle()
    {
        // If the window was hidden or closed before the callback ran, nothing is logged.
        if (IsVisible)
        {
            LogShowPhase("ui_idle");
        }
    }
    
    private void LogShowPhase(string phase)
    {
        // The fallbacks yield 0, for example for the level count at "xaml_ready", which is logged
        // before DataContext is set.
        ProgramCore.LogManager.Logging(
            AppNotification.PriceLevelsShowTiming,
            new object[]
            {
                phase,
                System.Diagnostics.Stopwatch.GetElapsedTime(_showStartedAtTicks).TotalMilliseconds,
                ((DataContext as PriceLevelsViewModel)?.LevelsViewModel.Levels.Count ?? 0),
                LevelsControl?.FindControl<ListBox>("LevelsList")?.GetRealizedContainers().Count() ?? 0
            },
            null);
    }

    private PriceLevelsViewModel ViewModel
    {
        get
        {
            return DataContext as PriceLevelsViewModel;
        }
    }

    private void CloseButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void RootGrid_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void RemoveAllButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        ViewModel.RemoveAllLevels();
    }
}
