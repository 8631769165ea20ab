/*
 * Runs a popup for choosing a DOM's scale step, with preset toggle buttons, a price box and a
 * percent box. The constructor binds a DOMScalePopupViewModel built from the given DomViewModel,
 * while chosen values go to that DomViewModel's ScalePriceTemp. A preset click or EndEditing sets
 * _scaleEditValueChanged, and OnPopupOpen reads it to decide whether to clear the popup's
 * temporary value. Enter commits and closes the menu, and Escape restores the saved step and hides
 * the popup.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Media;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Controls.Utils;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.DOM;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Core.Localization;

namespace TradeApp.Controls.DOM;

internal sealed partial class DOMScalePopup : UserControl
{
    /// <summary>
    /// _viewModel is the popup's own state and DataContext, and _contextDomViewModel is the DOM
    /// that receives chosen values and close requests.
    /// </summary>
    DOMScalePopupViewModel _viewModel;
    DomViewModel _contextDomViewModel;
    private bool _scaleEditValueChanged;
    
    public DOMScalePopup(DomViewModel domViewModel)
    {
        InitializeComponent();
        _contextDomViewModel = domViewModel;
        DataContext = _viewModel = new DOMScalePopupViewModel(domViewModel);
    }
    
    internal void OnPopupOpen()
    {
        // Clearing only happens until a value has been chosen. The box for the visible mode is
        // then selected: the price box when IsScaleInValue is true, and the percent box otherwise.
        if (!_scaleEditValueChanged)
            _viewModel.ScalePriceTemp = null;
        UserControlUtility.NumericUpDownSelectAll(_viewModel.IsScaleInValue?ScalePriceNumeric:ScalePercentNumeric);
    }
    
    internal void EndEditing(DomViewModel viewModel)
    {
        // Once this is set, later openings keep the temporary value instead of clearing it.
        _scaleEditValueChanged = true;
        
        
        var numericUpDownExtended = _viewModel.IsScaleInValue?ScalePriceNumeric:ScalePercentNumeric;
        // An emptied box falls back to the saved step for the visible mode. The result goes to the
        // passed view model, not to the popup's own one.
        viewModel.ScalePriceTemp = !numericUpDownExtended.Value.HasValue?(decimal)(_viewModel.IsScaleInValue?viewModel.UserSettings.ScalePrice:viewModel.UserSettings.ScalePercent):numericUpDownExtended.Value;
    }

    private void ScaleButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton button)
            return;

        // A button whose data context is not a DOMScaleValueViewModel, or whose value is null,
        // still closes the menu but leaves the step unchanged.
        var dataContext = (button.DataContext as DOMScaleValueViewModel)?.Value;
        if (dataContext != null)
        {
            _scaleEditValueChanged = true;
            _contextDomViewModel.ScalePriceTemp = dataContext;
        }
        ProgramCore.ContextMenuManager.CloseContextMenu(_contextDomViewModel.ScaleMenuId);
    }
    
    private void ScaleNumeric_OnKeyDown(object? sender, KeyEventArgs e)
    {
        DOMScalePopupViewModel viewModel = _viewModel;
        if (viewModel == null)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            // The value is committed to the owning DOM before the menu closes, so it is already in
            // place when the popup goes away.
            EndEditing(_contextDomViewModel);
            ProgramCore.ContextMenuManager.CloseContextMenu(_contextDomViewModel.ScaleMenuId);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            
            // Escape picks the saved step by ScalesViewMode rather than IsScaleInValue. It writes
            // the step to the popup's view model, not the DOM's, and leaves the flag unchanged.
            viewModel.ScalePriceTemp = (decimal)(_contextDomViewModel.UserSettings.ScalesViewMode == Models.Configuration.App.Enums.DOMScalesViewMode.Price ? _contextDomViewModel.UserSettings.ScalePrice : _contextDomViewModel.UserSettings.ScalePercent);
            _contextDomViewModel.ChangeScalePopupVisibility(false);
            e.Handled = true;
        }
    }

    private void ToggleButton_OnIsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        // Only checking a button moves focus, and always to the price box.
        if (sender is ToggleButton { IsChecked: true })
        {
            ScalePriceNumeric.Focus();
        }
    }

    private void NumericUpDown_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // A null OldValue marks a box getting its first value, so that value is not copied back.
        // The row is found from the box's data context through its container in
        // ScaleEditItemsControl. An index outside the list is skipped.
        if (e.OldValue == null || _viewModel == null)
            return;
        var numeric = sender as NumericUpDownExtended;
        var tag = numeric?.DataContext;
        var index = ScaleEditItemsControl.IndexFromContainer(ScaleEditItemsControl.ContainerFromItem(tag));
        if (index >= 0 && index < _viewModel.ScaleEditValues.Count)
        {
            _viewModel.ScaleEditValues[index].Value = e.NewValue;
        }

    }
}
