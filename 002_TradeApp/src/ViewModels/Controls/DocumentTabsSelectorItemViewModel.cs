using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Dock.Model.Core;
using Dock.Model.Avalonia.Core;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;

namespace TradeApp.ViewModels.Controls;

/// <summary>
/// Represents the view model for the document tabs selector item.
/// </summary>
/// <seealso cref="ReactiveUI.ReactiveObject" />
internal sealed class DocumentTabsSelectorItemViewModel
  : ViewModelBase
  {
  /// <summary>
  /// The owner
  /// </summary>
  private readonly DocumentTabsSelectorWindow _owner;

  /// <summary>
  /// The tab strip item
  /// </summary>
  private readonly TabStripItem _tabStripItem;

  /// <summary>
  /// The dockable.
  /// </summary>
  private readonly IDockable _dockable;

  /// <summary>
  /// Select tab command.
  /// </summary>
  private readonly ReactiveCommand<Unit, Unit> _selectTabCommand;

  /// <summary>
  /// Initializes a new instance of the <see cref="DocumentTabsSelectorItemViewModel"/> class.
  /// </summary>
  /// <param name="owner">The owner.</param>
  /// <param name="tabStripItem">The tab strip item.</param>
  /// <param name="dockable">The dockable.</param>
  public DocumentTabsSelectorItemViewModel( DocumentTabsSelectorWindow owner, TabStripItem tabStripItem, IDockable dockable )
    {
    _owner = owner;
    _tabStripItem = tabStripItem;
    _dockable = dockable;

    // The command calls SelectTab, which activates the dockable and closes the selector window.
    _selectTabCommand = ReactiveCommand.Create( SelectTab );

    // The titles are copied once at creation. Later changes to the document are not shown in this
    // item.
    InitProperties( dockable );
    }

  /// <summary>
  /// Gets the select tab command.
  /// </summary>
  /// <value>
  /// The select tab command.
  /// </value>
  public ReactiveCommand<Unit, Unit> SelectTabCommand => _selectTabCommand;

  /// <summary>
  /// Object name
  /// </summary>
  public string TabBaseAssetTitle { get; set; } = string.Empty;

  /// <summary>
  /// Quote currency
  /// </summary>
  public string TabQuoteAssetTitle { get; set; } = string.Empty;

  /// <summary>
  /// Symbol type markup
  /// </summary>
  public string SymbolTypeTitle { get; set; } = string.Empty;

  /// <summary>
  /// Chart timeframe
  /// </summary>
  public string TimeFrame { get; set; } = string.Empty;

  /// <summary>
  /// Connection color
  /// </summary>
  public SolidColorBrush ConnectionColor { get; set; } = null!;

  /// <summary>
  /// Initializes the properties.
  /// </summary>
  /// <param name="dockable">The dockable.</param>
  private void InitProperties( IDockable dockable )
    {
    // The order matters only if one of these types derives from another, since the first match
    // wins. Any other dockable shows only its title, and ConnectionColor stays null.
    if( dockable is DomViewModel domViewModel )
      {
      TabBaseAssetTitle = domViewModel.TabBaseAssetTitle;
      TabQuoteAssetTitle = domViewModel.TabQuoteAssetTitle;
      SymbolTypeTitle = domViewModel.SymbolTypeTitle;
      ConnectionColor = domViewModel.ConnectionColor;
      }
    else if( dockable is ChartViewModel chartViewModel )
      {
      TabBaseAssetTitle = chartViewModel.TabBaseAssetTitle;
      TabQuoteAssetTitle = chartViewModel.TabQuoteAssetTitle;
      SymbolTypeTitle = chartViewModel.SymbolTypeTitle;
      SymbolTypeTitle = chartViewModel.SymbolTypeTitle;
      ConnectionColor = chartViewModel.ConnectionColor;
      TimeFrame = chartViewModel.TimeFrameDescription;
      }
    else if( dockable is ChartViewModelNew chartViewModelNew )
      {
      TabBaseAssetTitle = chartViewModelNew.TabBaseAssetTitle;
      TabQuoteAssetTitle = chartViewModelNew.TabQuoteAssetTitle;
      SymbolTypeTitle = chartViewModelNew.SymbolTypeTitle;
      SymbolTypeTitle = chartViewModelNew.SymbolTypeTitle;
      ConnectionColor = chartViewModelNew.ConnectionColor;
      TimeFrame = chartViewModelNew.TimeFrameDescription;
      }
    else if( dockable is TradeTapeViewModel tradeTapeViewModel )
      {
      TabBaseAssetTitle = tradeTapeViewModel.TabBaseAssetTitle;
      TabQuoteAssetTitle = tradeTapeViewModel.TabQuoteAssetTitle;
      SymbolTypeTitle = tradeTapeViewModel.SymbolTypeTitle;
      SymbolTypeTitle = tradeTapeViewModel.SymbolTypeTitle;
      }
    else if( dockable is DockableBase dockableBase )
      {
      TabBaseAssetTitle = dockableBase.Title;
      }
    }

  /// <summary>
  /// Selects the tab.
  /// </summary>
  private void SelectTab( )
    {
    // The tab is scrolled into view and activated before the selector closes. After CloseWindow
    // this item may no longer be shown.
    _tabStripItem.BringIntoView( );

    ProgramCore
      .DockingManager.GetFactory( )
      .SetActiveDockable( _dockable );

    _owner.CloseWindow( );
    }
  }
