/*
 * Hosts a list of price levels backed by a SignalLevelsViewModel that the control creates as its
 * own DataContext, and passes any assigned DomViewModel on to it. A remove button selects its
 * tagged level and asks the view model to remove it. Each ColorPicker gets a handler on its
 * flyout's Closed event when its template is applied, and loses it when it leaves the visual tree.
 * Closing the flyout pushes the level's colour back to its source.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Styling;
using Avalonia.VisualTree;
using System;
using System.Linq;
using TradeApp.ViewModels.Controls.DOM;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Controls.DOM;

public partial class SignalLevelsControl : UserControl
{
    private DomViewModel? _domViewModel;

    public SignalLevelsControl()
    {
        InitializeComponent();
        // The ViewModel property reads DataContext, so if DataContext is later replaced by another
        // type, DOMViewModel changes no longer reach a view model.
        DataContext = new SignalLevelsViewModel();
    }

    internal DomViewModel? DOMViewModel
    {
        get => _domViewModel;
        set
        {
            if (ReferenceEquals(value, _domViewModel)) return;

            _domViewModel = value;
            if (ViewModel != null)
                ViewModel.DOMViewModel = _domViewModel;
        }
    }

    private SignalLevelsViewModel? ViewModel => DataContext as SignalLevelsViewModel;

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        if (DataContext is SignalLevelsViewModel viewModel)
        {
            // Levels are disposed when the control leaves the logical tree, and ItemsSource is
            // then cleared so the list releases them.
            foreach (var level in viewModel.Levels)
                level.Dispose();
        }

        LevelsList.ItemsSource = null;

        base.OnDetachedFromLogicalTree(e);
    }

    private void RemoveLevel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ViewModel is not { } viewModel) return;
        if (sender is not Button { Tag: PriceLevelViewModel level }) return;
        // Removal goes ahead only when the control's top level is a Window.
        if (TopLevel.GetTopLevel(this) is not Window) return;

        // RemoveSelectedLevel works on SelectedLevel, so the clicked level must be selected first.
        viewModel.SelectedLevel = level;
        viewModel.RemoveSelectedLevel();
    }

    private void ColorPicker_TemplateApplied(object? sender, Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        if (sender is not ColorPicker colorPicker) return;

        // The first Button in the template is taken as the flyout owner. If there is none, or it
        // has no flyout, no handler is attached.
        var button = colorPicker.GetTemplateChildren().OfType<Button>().FirstOrDefault();

        if (button?.Flyout != null)
        {
            button.Flyout.Closed += OnFlyoutClosed;
        }
    }

    private void ColorPicker_DetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (sender is not ColorPicker colorPicker) return;

        // The same lookup is repeated here so that the handler comes off the same flyout it was
        // added to.
        var button = colorPicker.GetTemplateChildren().OfType<Button>().FirstOrDefault();

        if (button?.Flyout != null)
        {
            button.Flyout.Closed -= OnFlyoutClosed;
        }
    }

    private void OnFlyoutClosed(object? sender, EventArgs e)
    {
        var flyout = sender as Flyout;
        var button = flyout?.Target as Button;
        // Walks from the flyout's target button up to the ColorPicker whose Tag holds the level.
        var colorPicker = button?.FindAncestorOfType<ColorPicker>();

        (colorPicker?.Tag as PriceLevelViewModel)?.UpdateSourceColor();
    }
}
