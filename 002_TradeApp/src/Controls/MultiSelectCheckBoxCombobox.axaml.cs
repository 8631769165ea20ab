/*
 * A drop-down for picking several items from a list, with a checkbox for each item. The control
 * keeps its item list, selection, empty-selection flag and popup state in a view model that it
 * creates itself. The public properties pass straight through to that view model. Selection events
 * from the inner ListBox refresh the displayed text, can block an empty selection and, in single
 * mode, close the popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using TradeApp.ViewModels.Controls;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TradeApp.Controls;

public partial class MultiSelectCheckBoxCombobox : UserControl
{
    /// <summary>
    /// Two-way by default, so a bound list receives the selection without an explicit binding mode.
    /// </summary>
    public static readonly DirectProperty<MultiSelectCheckBoxCombobox, IList?> SelectedItemsProperty =
        AvaloniaProperty.RegisterDirect<MultiSelectCheckBoxCombobox, IList?>(
            nameof(SelectedItems),
            o => o.SelectedItems,
            (o, v) => o.SelectedItems = v,
            defaultBindingMode: BindingMode.TwoWay,
            enableDataValidation: true);

    public static readonly DirectProperty<MultiSelectCheckBoxCombobox, bool> AllowEmptySelectionProperty =
        AvaloniaProperty.RegisterDirect<MultiSelectCheckBoxCombobox, bool>(
            nameof(AllowEmptySelection),
            o => o.AllowEmptySelection,
            (o, v) => o.AllowEmptySelection = v);

    public MultiSelectCheckBoxCombobox()
    {
        InitializeComponent();
        // Every ViewModel access casts DataContext, so assigning a different DataContext object
        // would break those accesses.
        DataContext = new MultiSelectComboboxViewModel();
    }

    public IEnumerable Items
    {
        get => ViewModel.Items;
        set
        {
            // The selection is copied before Items is cleared, so items can be reselected after
            // the rebuild. For example, with B selected and new items [A, B, C], only B is added
            // back. When SelectedItems is null, the copy is empty and nothing is reselected.
            var saved = ViewModel.SelectedItems is not null
                ? (from object item in ViewModel.SelectedItems select item).ToList()
                : [];
            ViewModel.Items.Clear();
            foreach (var item in value)
            {
                ViewModel.Items.Add(item);
                if (saved.Contains(item))
                    ViewModel.SelectedItems!.Add(item);
            }
        }
    }

    public IList? SelectedItems
    {
        get => ViewModel.SelectedItems;
        set => ViewModel.SelectedItems = value;
    }

    public bool AllowEmptySelection
    {
        get => ViewModel.AllowEmptySelection;
        set => ViewModel.AllowEmptySelection = value;
    }

    private MultiSelectComboboxViewModel ViewModel => (MultiSelectComboboxViewModel)DataContext!;

    internal void RefreshText() => ViewModel?.TextUpdate();

    /// <summary>
    /// Переводит комбобокс в однострочный режим выбора: оставляет только первый выбранный элемент,
    /// скрывает чекбоксы и позволяет закрывать выпадающий список кликом по пункту.
    /// </summary>
    internal void EnableSingleSelection()
    {
        // Trims from the end so that the first selected item stays. With three items selected,
        // indexes 2 and then 1 are removed.
        while (SelectedItems is { Count: > 1 })
            SelectedItems.RemoveAt(SelectedItems.Count - 1);

        ListBox.SelectionMode = SelectionMode.AlwaysSelected | SelectionMode.Single;
        
        // Убираем ненужный CheckBox
        Styles.Add(new Style(s => s.OfType<CheckBox>())
        {
            Setters = { new Setter(IsVisibleProperty, false) }
        });
    }

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        // Clears the ListBox's item source and selection before the base detach runs.
        ListBox.ItemsSource = null;
        ListBox.SelectedItems = null;
        base.OnDetachedFromLogicalTree(e);
    }


    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!ViewModel.AllowEmptySelection)
        {
            // This branch runs only when the change removed the last selected item.
            if (ListBox.SelectedItems is { Count: 0 } && e.RemovedItems.Count > 0)
            {
                var removedItem = e.RemovedItems[0];
                // The re-add is posted to run after the current selection change finishes. The
                // count is checked again there because the selection may have changed in the
                // meantime.
                Dispatcher.UIThread.Post(() =>
                {
                    if (ListBox.SelectedItems.Count == 0 && removedItem is not null)
                        ListBox.SelectedItems.Add(removedItem);
                });
            }
        }

        RefreshText();

        // In single mode, choosing an item closes the popup. Removals alone leave it open.
        if (ListBox.SelectionMode == (SelectionMode.AlwaysSelected|SelectionMode.Single) && e.AddedItems.Count > 0)
        {
            ViewModel.IsPopupOpen = false;
        }
    }

    private void Popup_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MultiSelectComboboxViewModel viewModel)
        {
            // Each click on the popup button flips its open state.
            viewModel.IsPopupOpen = !viewModel.IsPopupOpen;
        }
    }

    private void Popup_OnClosed(object? sender, EventArgs e)
    {
        if (DataContext is MultiSelectComboboxViewModel viewModel)
        {
            // Setting the flag to false keeps the view model in step when the popup closes by
            // other means.
            viewModel.IsPopupOpen = false;
        }
    }
}
