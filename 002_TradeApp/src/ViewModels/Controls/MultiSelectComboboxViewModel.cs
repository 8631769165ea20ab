using Avalonia.Collections;
using Avalonia.Controls;

using ReactiveUI;

using System.Collections;
using System.Collections.Specialized;

using TradeApp.Core.Converters.XAML;

namespace TradeApp.ViewModels.Controls;

/// <summary>
/// Represents the view model for the multi-select combobox.
/// </summary>
/// <seealso cref="ReactiveUI.ReactiveObject" />
internal sealed class MultiSelectComboboxViewModel
  : ViewModelBase
  {
  /// <summary>
  /// The items
  /// </summary>
  private AvaloniaList<object?> _items = [];

  /// <summary>
  /// The selected items
  /// </summary>
  private IList? _selectedItems = new AvaloniaList<object?>( );

  /// <summary>
  /// The text
  /// </summary>
  private string _text = string.Empty;

  /// <summary>
  /// The is popup open
  /// </summary>
  private bool _isPopupOpen;

  /// <summary>
  /// The allow empty selection
  /// </summary>
  private bool _allowEmptySelection = true;

  /// <summary>
  /// The empty selection text
  /// </summary>
  private string _emptySelectionText = string.Empty;

  /// <summary>
  /// Initializes a new instance of the <see cref="MultiSelectComboboxViewModel"/> class.
  /// </summary>
  public MultiSelectComboboxViewModel( )
    {
    ( (INotifyCollectionChanged)_selectedItems! ).CollectionChanged += OnSelectedItemsCollectionChanged;
    }

  /// <summary>
  /// Gets or sets the items.
  /// </summary>
  /// <value>
  /// The items.
  /// </value>
  public AvaloniaList<object?> Items
    {
    get => _items;
    set => this.RaiseAndSetIfChanged( ref _items, value );
    }

  /// <summary>
  /// Gets or sets the selected items.
  /// </summary>
  /// <value>
  /// The selected items.
  /// </value>
  public IList? SelectedItems
    {
    get => _selectedItems;
    set
      {
      // The handler moves from the old collection to the new one, so edits made in place to the
      // current list update the text. Replacing the list does not leave a subscription on the old
      // one.
      if( _selectedItems is INotifyCollectionChanged prevChanged )
        {
        prevChanged.CollectionChanged -= OnSelectedItemsCollectionChanged;
        }

      _selectedItems = value;

      if( _selectedItems is INotifyCollectionChanged newChanged )
        {
        newChanged.CollectionChanged += OnSelectedItemsCollectionChanged;
        }

      // The notification is raised even when the same list is assigned again.
      RaisePropertyChanged( nameof( SelectedItems ) );
      TextUpdate( );
      }
    }

  /// <summary>
  /// Gets or sets a value indicating whether [allow empty selection].
  /// </summary>
  /// <value>
  ///   <c>true</c> if [allow empty selection]; otherwise, <c>false</c>.
  /// </value>
  public bool AllowEmptySelection
    {
    get => _allowEmptySelection;
    // Stored without a change notification. Nothing shown here reads it.
    set => _allowEmptySelection = value;
    }

  /// <summary>
  /// Gets or sets the empty selection text.
  /// </summary>
  /// <value>
  /// The empty selection text.
  /// </value>
  internal string EmptySelectionText
    {
    get => _emptySelectionText;
    // Without a change notification, setting this does not refresh Text until the next TextUpdate.
    set => _emptySelectionText = value;
    }

  /// <summary>
  /// Gets or sets a value indicating whether this instance is control popup open.
  /// </summary>
  /// <value>
  /// <c>true</c> if this instance is control popup open; otherwise, <c>false</c>.
  /// </value>
  public bool IsPopupOpen
    {
    get => _isPopupOpen;
    set => this.RaiseAndSetIfChanged( ref _isPopupOpen, value );
    }

  /// <summary>
  /// Gets or sets the text.
  /// </summary>
  /// <value>
  /// The text.
  /// </value>
  public string Text
    {
    get => _text;
    set => this.RaiseAndSetIfChanged( ref _text, value );
    }

  /// <summary>
  /// Updates the text.
  /// </summary>
  public void TextUpdate( )
    {
    // Null and empty selections both show EmptySelectionText.
    if( _selectedItems is null || _selectedItems.Count == 0 )
      {
      Text = EmptySelectionText;
      return;
      }

    // Build a hash set of the selected items for O(1) lookups
    HashSet<object> selectedSet = new( );
    // Null entries are skipped, and duplicates collapse into one entry, so each item appears at
    // most once in the text.
    foreach( object? item in _selectedItems )
      {
      if( item is not null )
        {
        selectedSet.Add( item );
        }
      }

    // Join the text based on Items order, then on selection order
    List<string> textParts = new( selectedSet.Count );

    // First pass: Items order
    foreach( object? item in _items )
      {
      // Removing the item from the set marks it as used, so the second pass does not list it
      // again. Null entries of Items are looked up here too; HashSet accepts a null lookup and
      // simply does not find it.
      if( selectedSet.Remove( item! ) )
        {
        AppendEnumDescription( textParts, item );
        }
      }

    // Second pass: remaining items not included in master Items list (preserving _selectedItems order)
    foreach( object? item in _selectedItems )
      {
      if( item is not null && selectedSet.Remove( item ) )
        {
        AppendEnumDescription( textParts, item );
        }
      }

    // For example, Items [A, B, C] with selection [C, X, A] gives "A, C, X".
    Text = string.Join( ", ", textParts );
    }

  /// <summary>
  /// Appends an enum description to the collection if valid
  /// </summary>
  /// <param name="textParts">List of strings</param>
  /// <param name="item">Item to append</param>
  private static void AppendEnumDescription( List<string> textParts, object? item )
    {
    string res = item is Enum enumValue
      ? EnumDescriptionConverter.GetEnumDescription( enumValue )
      : item!.ToString( )!;

    // Items whose description or ToString is empty or whitespace are left out, so no separator
    // appears on its own.
    if( !string.IsNullOrWhiteSpace( res ) )
      {
      textParts.Add( res );
      }
    }

  /// <summary>
  /// Called when [selected items collection changed].
  /// </summary>
  /// <param name="sender">The sender.</param>
  /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
  private void OnSelectedItemsCollectionChanged( object? sender, NotifyCollectionChangedEventArgs e )
    {
    TextUpdate( );
    }
  }
