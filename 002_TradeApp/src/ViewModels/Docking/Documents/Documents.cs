using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Dock.Avalonia.Controls;
using Dock.Model;
using Dock.Model.Controls;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Avalonia.Core;
using MessagePack;
using Microsoft.EntityFrameworkCore;
using ReactiveUI;
using SpanJson;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Serialization;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Converters.XAML;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Controls;
using TradeApp.Windows;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements;
using TradeApp.Windows.DOM.Elements.Quotes;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// Event for updating the views of all open DOM elements
/// </summary>
sealed class UpdateAllVolumesMessage
{ }

/// <summary>
/// Event for update the views of all open DOM elements to update value Open interest
/// </summary>
sealed class UpdateAllOpenInterestMessage
{ }

/// <summary>
/// Event for update the views of DOM elements
/// </summary>
internal readonly struct UpdateViewMessage
  {
  /// <summary>
  /// Gets a value indicating whether the update is forced.
  /// </summary>
  internal bool Force { get; init; }
  internal UpdateViewMessage( bool force )
    {
    Force = force;
    }
  }

/// <summary>
/// Collection of all active quotes that are visible on the DOM/Cluster window.
/// </summary>
internal sealed class VisibleQuotes : Dictionary<long, QuoteRenderElement>
  {
  /// <summary>
  /// Active quote of the BUY side.
  /// </summary>
  public long BestBid { get; set; } = long.MinValue;

  /// <summary>
  /// Active quote of the SELL side.
  /// </summary>
  public long BestAsk { get; set; } = long.MaxValue;

  /// <summary>
  /// Auction mode flag.
  /// When true, all rows get the auction BUY+SELL type.
  /// </summary>
  public bool AuctionMode { get; set; }

  /// <summary>
  /// Auction price.
  /// </summary>
  public long? AuctionPrice { get; set; }

  /// <summary>
  /// Symbol for the render snapshot.
  /// </summary>
  internal Symbol? Symbol { get; set; }

  /// <summary>
  /// Row price scale for the render snapshot.
  /// </summary>
  internal long RenderScalePrice { get; set; }

  /// <summary>
  /// Order book generation for the render snapshot.
  /// </summary>
  internal long OrderBookGeneration { get; set; }

  /// <summary>
  /// Snaps a price to a row of the given scale: below the best ask it rounds down, at or above it
  /// rounds up. With scale 5 and best ask 100, price 97 gives 95 and price 102 gives 105. A scale
  /// below 1 is treated as 1, so there is no division by zero.
  /// </summary>
  internal static long GetRowPrice( long price, long bestAsk, long scalePrice )
    {
    // Values of zero or less would divide by zero or flip the rounding, so they fall back to one
    // price step per row.
    if( scalePrice < 1 )
      {
      scalePrice = 1;
      }

    // Truncating division rounds toward zero, so rounding down only holds for non-negative prices
    // below the best ask.
    return price < bestAsk
      ? price / scalePrice * scalePrice
      : price % scalePrice is 0 ? price : price + (scalePrice - (price % scalePrice));
    }

  /// <summary>
  /// Initialises a new instance of the <see cref="VisibleQuotes"/> class.
  /// </summary>
  public VisibleQuotes()
    { }

  /// <summary>
  /// Initialises a new instance of the <see cref="VisibleQuotes"/> class.
  /// </summary>
  /// <param name="capacity">The initial number of elements that the <see cref="VisibleQuotes"/> can contain.</param>
  internal VisibleQuotes( int capacity )
    : base( capacity )
    { }

  /// <summary>
  /// Returns a clone of this instance.
  /// </summary>
  internal VisibleQuotes Clone()
    {
    // The clone goes through CopyTo, so each row gets its quote type recomputed rather than copied
    // unchanged.
    VisibleQuotes result = new( Count );
    CopyTo( result );

    return result;
    }

  /// <summary>
  /// Copies the data to another instance of the <see cref="VisibleQuotes"/> class.
  /// </summary>
  /// <param name="result">The target instance.</param>
  internal void CopyTo( VisibleQuotes result )
    {
    // The target is cleared first so it never keeps rows from an earlier snapshot. Calling this on
    // the same instance as source and target would empty it before the loop.
    result.Clear();
    result.EnsureCapacity( Count );

    result.BestAsk = BestAsk;
    result.BestBid = BestBid;
    result.AuctionMode = AuctionMode;
    result.AuctionPrice = AuctionPrice;
    result.Symbol = Symbol;
    result.RenderScalePrice = RenderScalePrice;
    result.OrderBookGeneration = OrderBookGeneration;

    // Each row is classified in a fixed priority order. Auction mode overrides everything, then a
    // row that is both best bid and best ask, then rows with volume, then best prices, then the
    // side relative to the spread. Reordering these branches changes which type a row gets.
    foreach( KeyValuePair<long, QuoteRenderElement> item in this )
      {
      QuoteType type = QuoteType.None;

      if( AuctionMode )
        {
        type = QuoteType.AuctionBidAsk;
        }
      else if( item.Key == BestBid && item.Key == BestAsk )
        {
        type = QuoteType.BestBidAsk;
        }
      else if( item.Value.VolumeSide == OrderSide.Buy )
        {
        type = item.Key == BestBid ? QuoteType.VolumeBestBid : QuoteType.VolumeBid;
        }
      else if( item.Value.VolumeSide == OrderSide.Sell )
        {
        type = item.Key == BestAsk ? QuoteType.VolumeBestAsk : QuoteType.VolumeAsk;
        }
      else if( item.Key == BestBid )
        {
        type = QuoteType.BestBid;
        }
      else if( item.Key == BestAsk )
        {
        type = QuoteType.BestAsk;
        }
      else if( item.Key > BestAsk )
        {
        type = QuoteType.Ask;
        }
      else if( item.Key < BestBid )
        {
        type = QuoteType.Bid;
        }
      else if( item.Key < BestAsk && item.Key > BestBid )
        {
        type = QuoteType.Spread;
        }

      // The auction-price flag is set for any row whose key equals AuctionPrice, even when auction
      // mode is off. It is never set when AuctionPrice is null.
      result.Add( item.Key, item.Value.WithType( type, item.Key == AuctionPrice ) );
      }
    }
  }

/// <summary>
/// Equates to document containing a DataGrid.
/// </summary>
/// <seealso cref="Dock.Model.ReactiveUI.Controls.Document" />
internal abstract class WindowDocument
  :
    Document,
    IWindow,
    IDragInstance,
    IReactiveObject
  {
  /// <summary>
  /// Name-based change notices of the view models (ReactiveUI's RaisePropertyChanged and
  /// RaiseAndSetIfChanged): the Avalonia base notifies only its own styled properties.
  /// </summary>
  private System.ComponentModel.PropertyChangedEventHandler? m_propertyChanged;

  event System.ComponentModel.PropertyChangedEventHandler? System.ComponentModel.INotifyPropertyChanged.PropertyChanged
    {
    add => m_propertyChanged += value;
    remove => m_propertyChanged -= value;
    }

  public event System.ComponentModel.PropertyChangingEventHandler? PropertyChanging;

  void IReactiveObject.RaisePropertyChanging( System.ComponentModel.PropertyChangingEventArgs args ) => PropertyChanging?.Invoke( this, args );

  void IReactiveObject.RaisePropertyChanged( System.ComponentModel.PropertyChangedEventArgs args ) => m_propertyChanged?.Invoke( this, args );

  protected void RaisePropertyChanged( string propertyName ) => m_propertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( propertyName ) );

  /// <summary>
  /// Cursor for dragging a tab in DOM and Chart windows
  /// </summary>
  private static readonly Cursor sg_dragTabbedCursor;

  private static readonly DocumentViewLocator sg_viewLocator = new( );

  /// <summary>
  /// Identifier of the instance for the crypto startup trace
  /// </summary>
  private readonly string? _documentTraceId;

  /// <summary>
  /// Timestamp of the creation start for the crypto startup trace
  /// </summary>
  private readonly long _documentTraceStarted;

  /// <summary>
  /// The document draws its own close button (the factory sets it on every document it makes).
  /// </summary>
  public bool HasOwnCloseButton { get; set; }

  /// <summary>
  /// Initialises the <see cref="WindowDocument"/> class.
  /// </summary>
  static WindowDocument( )
    {
    // Loaded once for all documents. It is assigned to the main window only while a tab is being
    // dragged.
    sg_dragTabbedCursor = new( BitmapAssetValueConverter.LoadFromAsset( $"avares://{Program.DefaultAppName}/Assets/Cursors/osx_drag_hand.png" ), PixelPoint.Origin );
    }

  /// <summary>
  /// Initialises a new instance of the <see cref="WindowDocument"/> class.
  /// </summary>
  protected WindowDocument( )
    {
    // ReactiveUI raises this IReactiveObject's PropertyChanged (RaiseAndSetIfChanged) only once
    // this is called, as ReactiveObject's constructor does.
    this.SubscribePropertyChangedEvents( );
    // Each new document gets a fresh Id. GetPropertyID builds setting keys from this Id, so the
    // keys are tied to this instance.
    Id = GuidUtility.GenerateNotCryptoQualityGuid( ).ToString( );
    // The dock shows a document through its Content: the view that DocumentViewLocator builds from
    // the view model's WindowType, anew each time the dock asks.
    Content = new Func<IServiceProvider, object>( _ => sg_viewLocator.Build( this )! );

    // The start timestamp is recorded only when tracing is enabled. OnDeserializedTrace uses a
    // zero value to mean tracing was off.
    if( ProgramCore.IsCryptoStartupTraceEnabled )
      {
      _documentTraceStarted = Stopwatch.GetTimestamp( );
      _documentTraceId = Id;
      ProgramCore.TraceCryptoStartup( "layout/document.create.begin", $"type={GetType( ).Name}; instance={_documentTraceId}", 0 );
      }
    }

  /// <summary>
  /// The tab window for the nifty drag-and-drop
  /// </summary>
  private DragDropTabWindow? m_dragWindow;

  /// <summary>
  /// Handler of the chart on which the tab is hovered
  /// </summary>
  private ChartViewModel? m_draggedOver;

  /// <summary>
  /// Application main window
  /// </summary>
  private MainWindowViewModel? m_mainWindow;

  /// <summary>
  /// Factory from which this window is created
  /// </summary>
  private DockFactory? m_dockFactory;

  /// <summary>
  /// Название окна для горячих клавиш
  /// </summary>
  public HotkeyType HotkeyType { get; protected set; }

  /// <summary>
  /// Gets a value indicating whether the document can be renamed.
  /// </summary>
  /// <value>
  ///   <c>true</c> if the document can be renamed; otherwise, <c>false</c>.
  /// </value>
  public bool CanRename => this is IRenameViewModel;

  /// <summary>
  /// Gets a value indicating whether this instance is a group (true) or single window (false).
  /// </summary>
  public bool IsGroup
    => DockFactory.FindOwner<TabGroupViewModel>( this ) is not null;

  /// <summary>
  /// Saving the state of the DataGrid to the database
  /// </summary>
  /// <param name="context"> database context </param>
  public virtual void SaveToDB( LayoutDBContext context )
    { }

  /// <summary>
  /// Loading the state of the DataGrid from the database
  /// </summary>
  /// <param name="context"> database context </param>
  public virtual void LoadFromDB( LayoutDBContext context )
    { }

  /// <summary>
  /// Copy basic data
  /// </summary>
  /// <param name="source">Source</param>
  public virtual void CopyFrom( WindowDocument source )
    { }

  /// <summary>
  /// Update delinks to supporting views
  /// </summary>
  /// <param name="links">Collections of old and new guid</param>
  public virtual void UpdateLink( Dictionary<string, string> links )
    { }

  /// <summary>
  /// Called when drag operation has started.
  /// </summary>
  /// <param name="x">The x-coordinate.</param>
  /// <param name="y">The y-coordinate.</param>
  /// <returns>Returns <c>true</c> to accept operation and start drag or <c>false</c> to cancel.</returns>
  public virtual bool OnStartDragging( double x, double y )
    {
    // Clears any chart left over from a previous drag, so the first UpdateDragging reports an
    // enter.
    m_draggedOver = null;

    // Documents with no owner, or not hosted in the main window, still accept the drag but skip
    // the floating tab and chart hover. m_mainWindow then stays null, so OnDragging does nothing.
    if( Owner is not { } owner )
      {
      return true;
      }

    DockFactory? dockFactory = owner.Factory as DockFactory;

    if( dockFactory?.FindWindow( this ) is not MainWindowViewModel owningWindow )
      {
      return true;
      }

    m_dockFactory = dockFactory;
    m_mainWindow = owningWindow;

    // Runs before the floating window is created, so a chart under the start point gets
    // StartDragging straight away.
    UpdateDragging( x, y );

    // drag window
    m_dragWindow =
      new( (this as IDockTabProvider)?.TabTitle ?? Title )
        {
        WindowStartupLocation = WindowStartupLocation.Manual,
        SizeToContent = SizeToContent.WidthAndHeight,
        Position = m_mainWindow!.MainWindow!.PointToScreen( new Point( x, y ) ),
        ShowActivated = false
        };

    m_dragWindow.Show( );

    // Showing the drag window can move focus away, so the main window is activated again to keep
    // receiving the drag input.
    owningWindow.MainWindow!.Activate( );

    // drag-and-drop target window
    owningWindow.MainWindow.DragInstance = this;

    m_mainWindow.MainWindow!.Cursor = sg_dragTabbedCursor;

    return true;
    }

  /// <summary>
  /// Called while dragging to update position.
  /// </summary>
  /// <param name="x">The x-coordinate.</param>
  /// <param name="y">The y-coordinate.</param>
  public virtual void OnDragging( double x, double y )
    {
    if( m_mainWindow is null )
      {
      return;
      }

    UpdateDragging( x, y );

    PixelPoint point = m_mainWindow.MainWindow!.PointToScreen( new Point( x, y ) );
    // The floating tab is offset 10 pixels from the pointer so it does not sit under the cursor.
    // At start it is placed exactly at the pointer.
    point = new( point.X + 10, point.Y + 10 );

    m_dragWindow!.Position = point;
    }

  /// <summary>
  /// Called on end of drag operation.
  /// </summary>
  public virtual void OnEndDrag( )
    {
    // Both the end and cancel paths run the same cleanup, so charts never stay in the dragging
    // state.
    FinishDrag( );
    }

  /// <summary>
  /// Called on cancelled drag operation.
  /// </summary>
  public virtual void OnDragCancelled( )
    {
    FinishDrag( );
    }

  /// <summary>
  /// Returns a unique identifier for the object or parameter
  /// </summary>
  /// <param name="propertyName">Property/parameter variable name</param>
  /// <returns> Property/setting unique identification </returns>
  protected string GetPropertyID( string propertyName )
    {
    // Builds keys such as "ChartViewModel.<Id>.Zoom". Changing this format breaks lookups of
    // settings saved with earlier keys.
    return $"{GetType( ).Name}.{Id}.{propertyName}";
    }

  /// <summary>
  /// Called on stop drag.
  /// </summary>
  private void StopDrag( )
    {
    // Safe to call more than once. Each step checks for null, and the window and cursor are reset
    // every time.
    m_dragWindow?.Close( );

    if( m_mainWindow?.MainWindow is { } mainWindow )
      {
      // Delink application window
      mainWindow.Cursor = Cursor.Default;
      mainWindow.DragInstance = null;
      }
    }

  /// <summary>
  /// Update the current window when dragging
  /// </summary>
  /// <param name="x">The x-coordinate.</param>
  /// <param name="y">The y-coordinate.</param>
  private void UpdateDragging( double x, double y )
    {
    if( m_dockFactory is null )
      {
      return;
      }

    var windowList = m_dockFactory.FindAllWindowDocuments( null );
    ChartViewModel? draggedOver = null;

    // The pointer is taken in screen coordinates once, then mapped into each chart's own window.
    PixelPoint pointBase = m_mainWindow!.MainWindow!.PointToScreen( new Point( x, y ) );

    // If several charts contain the point, the last one in the list wins.
    foreach( var windowDocument in windowList )
      {
      if( windowDocument is not ChartViewModel chart || chart.OwnerWindow is null )
        {
        continue;
        }

      var dock = windowDocument.Owner as DocumentDock;

      // Exclude the current document when it is the only one in its dock
      if( windowDocument == this && ( dock?.VisibleDockables is null || dock.VisibleDockables.Count <= 1 ) )
        {
        continue;
        }

      // check container
      var rect = chart.OwnerWindow!.Bounds;
      var point = chart.OwnerWindow.PointToClient( pointBase );

      if( rect.Contains( point ) )
        {
        draggedOver = chart;
        }
      }

    // Check state change
    if( m_draggedOver != draggedOver )
      {
      // Tab exited from chart
      m_draggedOver?.EndDragging( );

      // Tab entered on chart
      draggedOver?.StartDragging( );
      m_draggedOver = draggedOver;
      return;
      }

    // Report current position to chart
    draggedOver?.MoveOnDragging( pointBase );
    }

  /// <summary>
  /// Finishes the drag
  /// </summary>
  private void FinishDrag( )
    {
    // End drag
    if( m_dockFactory is not null )
      {
      // EndDragging is sent to every chart, not just the tracked one, so a missed exit cannot
      // leave a chart in the dragging state.
      var windowList = m_dockFactory.FindAllWindowDocuments( null );
      foreach( var windowDocument in windowList )
        {
        if( windowDocument is ChartViewModel chart )
          {
          chart.EndDragging( );
          }
        }
      }

    m_draggedOver = null;
    m_dockFactory = null;

    // Delink all windows again (security)
    StopDrag( );
    }

  /// <summary>
  /// Traces the end of the document creation after deserialization
  /// </summary>
  [OnDeserialized]
  private void OnDeserializedTrace( StreamingContext context )
    {
    // A zero timestamp means tracing was off when the document was created, so no end trace is
    // written.
    if( _documentTraceStarted != 0 )
      {
      ProgramCore.TraceCryptoStartup( "layout/document.create.end", $"type={GetType( ).Name}; id={Id}; instance={_documentTraceId}", _documentTraceStarted );
      }
    }
  }
