/*
 * Hosts an editable list of price levels backed by a SimpleLevelsViewModel that the control
 * creates as its own DataContext, and forwards an externally assigned DomViewModel into it. One
 * shared push-limit popup is anchored to a button; opening it subscribes to that button's detach
 * and property-change events, and each close path removes them through DetachPushLimitButtonHost.
 * Level colour editing swaps the clicked button for a ColorPicker, opens its flyout once loaded,
 * and pushes the chosen colour back to the level when the flyout closes. On leaving the logical
 * tree it closes the popup, disposes every level and clears the list source.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.LogicalTree;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TradeApp.ViewModels.Controls.DOM;
using DomViewModel = TradeApp.ViewModels.Docking.Documents.DomViewModel;

namespace TradeApp.Controls.DOM;

public partial class SimpleLevelsControl : UserControl
{
    private DomViewModel? _domViewModel;

    public SimpleLevelsControl()
    {
        InitializeComponent();
        
        // Инициализируем DataContext для использования в XAML биндингах
        DataContext = new SimpleLevelsViewModel();
    }

    internal DomViewModel? DOMViewModel
    {
        get => _domViewModel;
        set
        {
            // Assigning the same instance again is ignored; a new value is stored even when it
            // cannot be forwarded.
            if (value == _domViewModel)
                return;

            _domViewModel = value;
            // Forwarding happens only while DataContext is still a SimpleLevelsViewModel.
            if (ViewModel != null)
            {
                ViewModel.DOMViewModel = _domViewModel;
            }
        }
    }

    private SimpleLevelsViewModel? ViewModel => DataContext as SimpleLevelsViewModel;

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        // Закрываем попап перед закрытием окна, чтобы избежать ошибок
        PushLimitPopup.IsOpen = false;
        // Unhooks the anchor button's handlers so that button no longer holds references into this
        // control.
        DetachPushLimitButtonHost();

        if (DataContext is SimpleLevelsViewModel vm)
        {
            foreach (var level in vm.Levels)
                level.Dispose();
        }
        LevelsList.ItemsSource = null;
        base.OnDetachedFromLogicalTree(e);
    }

    private void OnDeleteLevelClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm)
            return;

        // Proceeds only if the clicked button carries its level in Tag and the control sits inside
        // a Window.
        if (sender is not Button { Tag: PriceLevelViewModel level } || TopLevel.GetTopLevel(this) is not Window)
            return;

        // Removal works on the selection, so the clicked level must become the selected one first.
        vm.SelectedLevel = level;
        vm.RemoveSelectedLevel();
    }

    private void ShowPushLimitPopup(Button anchor, SignalPushLimitViewModel limit)
    {
        // The previous anchor is released before the new one is hooked, so handlers never pile up
        // on an old button.
        PushLimitPopup.IsOpen = false;
        DetachPushLimitButtonHost();

        // The popup content is created once and reused, which keeps CloseRequested subscribed only
        // a single time.
        if (PushLimitPopup.Child is not SignalPushLimitPopup popup)
        {
            popup = new SignalPushLimitPopup();
            popup.CloseRequested += ClosePopup;
            PushLimitPopup.Child = popup;
        }

        popup.DataContext = limit;
        PushLimitPopup.PlacementTarget = anchor;
        anchor.DetachedFromVisualTree += OnPushLimitButtonDetached;
        anchor.PropertyChanged += OnPushLimitButtonPropertyChanged;
        PushLimitPopup.IsOpen = true;
    }

    private void OnPushLimitPopupCloseRequested(object? sender, EventArgs e) => DetachPushLimitButtonHost();

    private void OnPushLimitButtonDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        PushLimitPopup.IsOpen = false;
        DetachPushLimitButtonHost();
    }

    private void OnPushLimitButtonPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // A DataContext change means the button now shows another row, and a hidden button leaves
        // the popup with nothing to point at; either case closes it.
        if ((e.Property == StyledElement.DataContextProperty ||
             (e.Property == Visual.IsVisibleProperty && sender is Button { IsVisible: false })))
        {
            PushLimitPopup.IsOpen = false;
            DetachPushLimitButtonHost();
        }
    }

    private void DetachPushLimitButtonHost()
    {
        // Only a Button target has handlers attached, so only a Button has any to remove.
        if (PushLimitPopup.PlacementTarget is Button button)
        {
            button.DetachedFromVisualTree -= OnPushLimitButtonDetached;
            button.PropertyChanged -= OnPushLimitButtonPropertyChanged;
        }

        PushLimitPopup.PlacementTarget = null;
    }

    private void OpenLevelColorPicker(object? sender, RoutedEventArgs e)
    {
        // The button must sit directly inside a Border and be tagged with a level, because the
        // Border's child is replaced by the picker.
        if (sender is not Button { Parent: Border parent, Tag: PriceLevelViewModel } button)
            return;

        // Создаем ColorPicker со стилем "Styled"
        var picker = new ColorPicker
        {
            Width = 16,      // Явный размер
            Height = 16,     // Явный размер
            CornerRadius = new CornerRadius(1),
            IsAlphaEnabled = true,
            Classes = { "Styled" } // Применяем класс стиля
        };

        // Биндинг Tag для прокидывания ViewModel-уровня внутрь пикера
        picker.Bind(TagProperty, new Avalonia.Data.Binding("Self"));
        
        // Биндинг Color к Color из ViewModel
        picker.Bind(ColorView.ColorProperty, new Avalonia.Data.Binding("Color") { Mode = Avalonia.Data.BindingMode.TwoWay });
        
        // Template application attaches the flyout Closed handler, and detaching hides the flyout
        // and removes it again.
        picker.TemplateApplied += OnColorPickerTemplateApplied;
        picker.DetachedFromVisualTree += OnColorPickerDetached;

        picker.Loaded += OnColorPickerLoaded;

        parent.Child = picker;
    }

    private void OnColorPickerLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not ColorPicker picker)
            return;

        // Unsubscribing here means the flyout opens automatically only on the first load.
        picker.Loaded -= OnColorPickerLoaded;

        var triggerButton = picker.GetTemplateChildren()
            .OfType<Button>()
            .FirstOrDefault();
        triggerButton?.Flyout?.ShowAt(triggerButton);
    }

    private void OnColorPickerTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        var triggerButton = sender is ColorPicker picker
            ? picker.GetTemplateChildren().OfType<Button>().FirstOrDefault()
            : null;

        if (triggerButton?.Flyout is not null)
        {
            // Removing before adding keeps exactly one subscription if the template is applied
            // again.
            triggerButton.Flyout.Closed -= trigger_Closed;
            triggerButton.Flyout.Closed += trigger_Closed;
        }
    }

    private void OnColorPickerDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        var triggerButton = sender is ColorPicker picker
            ? picker.GetTemplateChildren().OfType<Button>().FirstOrDefault()
            : null;

        if (triggerButton?.Flyout is not null)
        {
            triggerButton.Flyout.Hide();
            triggerButton.Flyout.Closed -= trigger_Closed;
        }
    }

    private void trigger_Closed(object? sender, EventArgs e)
    {
        if (sender is Flyout {Target: Button button})
        {
            // The flyout's target is the picker's template button, so walking up the tree reaches
            // the picker whose Tag holds the level.
            var picker = button.FindAncestorOfType<ColorPicker>();
            if (picker?.Tag is PriceLevelViewModel level)
                level.UpdateSourceColor();
        }
    }

    private void ClosePopup(object? sender, EventArgs e)
    {
        PushLimitPopup.IsOpen = false;
    }
}
