/*
 * A multi-select drop-down: a ListBox in a popup, with its items, selection and display text held
 * in a view model that the control creates as its own DataContext. ListBox selection changes go
 * through ListBox_OnSelectionChanged, which can restore the last removed item when empty selection
 * is disallowed, or defer exclusive-item normalization to a later dispatcher turn through
 * CommitPendingSelection. That commit also runs when the popup closes and on detach, and the
 * pending flag makes it act once per queued change. Two items can be paired through their toggle
 * switches so that switching one on deselects the other.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Controls.Selection;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.LogicalTree;
using TradeApp.Core.Converters.XAML;
using TradeApp.ViewModels.Controls;

namespace TradeApp.Controls;

public partial class MultiSelectCombobox : UserControl
{
    /// <summary>
    /// Paired items set by SetMutuallyExclusiveItems; while both are null, the toggle handler finds
    /// no partner and does nothing.
    /// </summary>
    private object? _firstItem;
    private object? _secondItem;
    
    /// <summary>
    /// Binds two-way by default and forwards straight to the view model's SelectedItems.
    /// </summary>
    public static readonly DirectProperty<MultiSelectCombobox, IList?> SelectedItemsProperty =
        AvaloniaProperty.RegisterDirect<MultiSelectCombobox, IList?>(
            nameof(SelectedItems),
            o => o.SelectedItems,
            (o, v) => o.SelectedItems = v,
            defaultBindingMode: BindingMode.TwoWay,
            enableDataValidation: true);
    
    public static readonly DirectProperty<MultiSelectCombobox, bool> AllowEmptySelectionProperty =
        AvaloniaProperty.RegisterDirect<MultiSelectCombobox, bool>(
            nameof(AllowEmptySelection),
            o => o.AllowEmptySelection,
            (o, v) => o.AllowEmptySelection = v);
    
    /// <summary>
    /// Set while CommitPendingSelection edits the selection, so the selection-changed handler
    /// ignores those edits instead of queuing another commit.
    /// </summary>
    private bool _suppressSelectionEvents;
    private bool _isDetached;
    /// <summary>
    /// Ensures only one CommitPendingSelection is posted per batch of selection changes.
    /// </summary>
    private bool _pendingExclusiveSelection;
    /// <summary>
    /// True when the last item added in the most recent change was ExclusiveItem.
    /// </summary>
    private bool _pendingExclusiveSelectionIsSelected;
    internal event EventHandler? UserSelectionChanged;

    public MultiSelectCombobox()
    {
        InitializeComponent();

        // ViewModel casts DataContext, so DataContext must stay a MultiSelectComboboxViewModel.
        DataContext = new MultiSelectComboboxViewModel();
    }
        
    public IEnumerable Items
    {
        get => ViewModel.Items;
        set
        {
            // The selection is copied before Items is cleared. Then any new item that was selected
            // before is added back to SelectedItems: with {A,B} selected and new items [B,C], B is
            // added again.
            var selectedItems = new List<object>();
            if (ViewModel.SelectedItems != null)
            {
                foreach (var item in ViewModel.SelectedItems)
                {
                    selectedItems.Add(item);
                }
            }
            
            ViewModel.Items.Clear();
            foreach (var item in value)
            {
                ViewModel.Items.Add(item);
                if (selectedItems.Contains(item))
                {
                    ViewModel.SelectedItems.Add(item);
                }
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

    internal string EmptySelectionText
    {
        get => ViewModel.EmptySelectionText;
        set
        {
            ViewModel.EmptySelectionText = value;
            RefreshText();
        }
    }

    internal object? ExclusiveItem { get; set; }
    /// <summary>
    /// Reads the ListBox's live selection model rather than the view model.
    /// </summary>
    internal IReadOnlyList<object> CurrentSelection => ListBox.Selection.SelectedItems;

    private MultiSelectComboboxViewModel ViewModel => (MultiSelectComboboxViewModel)DataContext!;

    internal static void NormalizeExclusiveSelection(
        ISelectionModel selection,
        int exclusiveIndex,
        bool exclusiveAdded)
    {
        // No change when the exclusive item is missing (-1), is not selected, or is the only
        // selected entry.
        if (exclusiveIndex < 0 || selection.Count <= 1 || !selection.IsSelected(exclusiveIndex))
        {
            return;
        }

        // A batch update lets Clear and Select reach observers as one selection change.
        selection.BeginBatchUpdate();
        try
        {
            // Example: with indices {0,2,3} selected and exclusive index 0, an add leaves only
            // {0}, and any other change leaves {2,3}.
            if (exclusiveAdded)
            {
                selection.Clear();
                selection.Select(exclusiveIndex);
            }
            else
            {
                selection.Deselect(exclusiveIndex);
            }
        }
        finally
        {
            selection.EndBatchUpdate();
        }
    }

    internal void RefreshText()
    {
        ViewModel?.TextUpdate();
    }
    
    internal void SetMutuallyExclusiveItems(object firstItem, object secondItem)
    {
        _firstItem = firstItem;
        _secondItem = secondItem;
    }

    internal void CommitPendingSelection()
    {
        if (!_pendingExclusiveSelection || _isDetached)
        {
            return;
        }

        // The flag is cleared first, so a commit posted earlier and run after the popup closes
        // returns at once.
        _pendingExclusiveSelection = false;
        _suppressSelectionEvents = true;
        try
        {
            if (ExclusiveItem != null)
            {
                // Uses the item's index in the view model's Items as the ListBox selection index.
                NormalizeExclusiveSelection(
                    ListBox.Selection,
                    ViewModel.Items.IndexOf(ExclusiveItem),
                    _pendingExclusiveSelectionIsSelected);
            }
        }
        finally
        {
            _suppressSelectionEvents = false;
        }

        RefreshText();
        UserSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        // Flush deferred exclusive normalization while still attached, then
        // break the list's history/container graph before the control is disposed.
        CommitPendingSelection();
        // Set after the commit, because CommitPendingSelection returns early once detached.
        _isDetached = true;
        ListBox.ItemsSource = null;
        ListBox.SelectedItems = null;
        base.OnDetachedFromLogicalTree(e);
    }

    private void ListBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        if (_suppressSelectionEvents || _isDetached)
        {
            return;
        }

        if (!ViewModel.AllowEmptySelection)
        {
            var selection = ListBox.SelectedItems;
            // Fires only when this change removed the last selected item. For example, deselecting
            // the sole item A leaves zero selected with RemovedItems [A].
            if (selection != null && selection.Count == 0 && args.RemovedItems.Count > 0)
            {
                var restored = args.RemovedItems[0];
                // A is re-added on the next dispatcher turn, and only if the selection is still
                // empty then.
                Dispatcher.UIThread.Post(() =>
                {
                    if (ListBox.SelectedItems!.Count == 0 && restored != null)
                    {
                        ListBox.SelectedItems!.Add(restored);
                    }
                });
            }
        }

        if (ExclusiveItem != null)
        {
            // Only the last added item decides the flag: added [X, Exclusive] keeps just the
            // exclusive item, and [Exclusive, X] deselects it.
            foreach (var item in args.AddedItems)
            {
                _pendingExclusiveSelectionIsSelected = Equals(item, ExclusiveItem);
            }

            // Avalonia still owns this selection mutation. Normalize the model from the
            // next dispatcher turn, after observable collection notifications/bindings settle.
            if (!_pendingExclusiveSelection)
            {
                _pendingExclusiveSelection = true;
                Dispatcher.UIThread.Post(
                    CommitPendingSelection);
            }

            // The text refresh and UserSelectionChanged are left to CommitPendingSelection.
            return;
        }

        RefreshText();
        UserSelectionChanged?.Invoke(this, EventArgs.Empty);
    }
    
    private void ToggleSwitch_OnIsCheckedChanged(object? sender, RoutedEventArgs a)
    {
        // Only switching a toggle on affects its partner. Switching it off changes nothing here.
        if (sender is not ToggleSwitch toggle || toggle.IsChecked != true ||
            toggle.DataContext is not { } changed)
        {
            return;
        }

        object? other = null;
        if (Equals(changed, _firstItem))
        {
            other = _secondItem;
        }
        else if (Equals(changed, _secondItem))
        {
            other = _firstItem;
        }

        // ContainerFromItem gives no ListBoxItem for an item without a realized container, and
        // then the partner is left as is.
        if (other != null
            && ListBox.ContainerFromItem(other) is ListBoxItem otherContainer)
        {
            otherContainer.IsSelected = false;
        }
    }
        
    private void TextBlock_OnPointerPressed(object? sender, PointerPressedEventArgs a)
    {
        if (sender is not TextBlock { } textBlock ||
            !a.GetCurrentPoint(textBlock).Properties.IsLeftButtonPressed ||
            textBlock.Parent is not Panel { } panel)
        {
            return;
        }

        // A left click on the label flips the first ToggleSwitch in the same panel. A null
        // (indeterminate) state stays null, and marking the event handled stops further routing.
        foreach (var child in panel.Children)
        {
            if (child is ToggleSwitch toggle)
            {
                toggle.IsChecked = toggle.IsChecked == true ? false : toggle.IsChecked == false ? true : null;
                a.Handled = true;
                break;
            }
        }
    }
        
    private void Button_OnClick(object? sender, RoutedEventArgs a)
    {
        if (DataContext is MultiSelectComboboxViewModel vm)
        {
            vm.IsPopupOpen = !vm.IsPopupOpen;
        }
    }
        
    private void Popup_OnClosed(object? sender, EventArgs a)
    {
        // Closing the popup flushes any deferred exclusive normalization before flipping
        // IsPopupOpen, as the button does.
        CommitPendingSelection();
        if (DataContext is MultiSelectComboboxViewModel vm)
        {
            vm.IsPopupOpen = !vm.IsPopupOpen;
        }
    }
}
