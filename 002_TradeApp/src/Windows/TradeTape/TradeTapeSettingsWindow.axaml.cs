/*
 * Hosts the trade tape settings dialog. The internal constructor binds a settings view model built
 * from the owning tape window and its config, fits the window height to the owner's screen, and
 * subscribes to language changes. Colour pickers hook their popup flyouts so that each flyout
 * close reports the picker's Tag to the view model. Closing the window undoes the language
 * subscription and detaches the view model.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Utilities;
using Avalonia.VisualTree;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.TradeTape;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.Windows.TradeTape.Enums;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.Windows.TradeTape
{
    public partial class TradeTapeSettingsWindow : BaseWindow
    {
        /// <summary>
        /// With no view model set, ViewModel stays null, so OnFlyoutClosed returns early and
        /// OnClosing skips the detach.
        /// </summary>
        public TradeTapeSettingsWindow() => InitializeComponent();

        internal TradeTapeSettingsWindow(TradeTapeWindow tapeOwner,
            TradeTapeUserConfig filterConfig,
            PixelPoint ownerPosition)
        {
            InitializeComponent();
            InitializeComponentsColors();

            DataContext = new TradeTapeSettingsWindowViewModel(this, tapeOwner, filterConfig);

            // The screen is found from the owner's position, and the height is fitted to that
            // screen within MinHeight and MaxHeight.
            var myScreen = UserControlUtility.GetScreen(this, ownerPosition);
            UserControlUtility.SetAdaptiveHeight(this, myScreen, MinHeight, MaxHeight);

            Localizer.OnLanguageChanged += OnLanguageChanged;
        }

        private TradeTapeSettingsWindowViewModel? ViewModel
            => DataContext as TradeTapeSettingsWindowViewModel;

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);
            // Localizer is reached through a static import, so a handler left subscribed would
            // keep this closed window reachable.
            Localizer.OnLanguageChanged -= OnLanguageChanged;
            ViewModel?.Detach();
        }

        /// <summary>Handler for <see cref="InputElement.PointerPressed"/> event. Begins move-drag operation on custom title-bar or content area of window.</summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void ContentAreaPointerPressed(object? sender, PointerPressedEventArgs e)
            => BeginMoveDrag(e);

        /// <summary>Handles KeyDown to make shortcut to close window form keyboard</summary>
        private void OnWindowKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Dispatcher.UIThread.Post(Close);
        }

        private void OnLanguageChanged(object? sender, string e)
        {
            InitializeComponentsColors();
            UserControlUtility.RefreshComboBoxes(this);
        }

        private void InitializeComponentsColors()
        {
            // Reassigning a fresh array of every enum value makes the combo box rebuild its items
            // on each language change.
            cbVolumeUnit.ItemsSource = Enum.GetValues<TradeTapeVolumeUnit>();
        }

        private void OnColorPickerTemplateApplied(object? sender, Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
        {
            var colorPicker = sender as ColorPicker;
            // The first Button among the template children is taken as the popup button; if there
            // is none, or it has no flyout, nothing is subscribed.
            var popupButton = colorPicker?
                .GetTemplateChildren()
                .OfType<Button>()
                .FirstOrDefault();

            if (popupButton?.Flyout is { } flyout)
                flyout.Closed += OnFlyoutClosed;
        }

        private void OnColorPickerDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            var colorPicker = sender as ColorPicker;
            var popupButton = colorPicker?
                .GetTemplateChildren()
                .OfType<Button>()
                .FirstOrDefault();

            // Mirrors the subscription made when the template was applied, so the flyout no longer
            // calls this window after the picker leaves the tree.
            if (popupButton?.Flyout is { } flyout)
                flyout.Closed -= OnFlyoutClosed;
        }

        private void OnFlyoutClosed(object? sender, EventArgs e)
        {
            if (ViewModel is not { } vm) return;
            // The flyout's Target is the popup button, and its ColorPicker ancestor is found from
            // there.
            var flyoutOwnerButton = (sender as Flyout)?.Target as Button;
            var colorPicker = flyoutOwnerButton?.FindAncestorOfType<ColorPicker>();
            // The picker's Tag string names the changed colour; it is null when any step of the
            // lookup fails.
            vm.RaiseColorChanged(colorPicker?.Tag?.ToString());
        }
    }
}
