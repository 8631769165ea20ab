/*
 * A chart control that keeps the state a layered renderer reads: what size it has, which layers
 * are out of date, and the command lists waiting for each layer. Most NeedUpdate and NeedCalculate
 * setters store a flag and, when it is set to true, ask RenderThread for a render; NeedRender,
 * NeedMiddleRender and NeedSpecialRender then report which layers must be redrawn. SpecialUpdate
 * gathers per-layer command lists under specialCommandsLock, and hasSpecialCommands keeps
 * IsWaitUpdate true until they are handled. The constructor applies the theme, creates RootArea,
 * and subscribes to theme changes and to the floating panel's visibility and bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveChartsCore.Drawing;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew.Elements;

namespace TradeApp.Windows.ChartNew
{
    public partial class ChartWindowNew : UserControl, IRenderObject, IDisposable
    {
        /// <summary>
        /// Static, so every chart instance shares this one executor.
        /// </summary>
        private static readonly DeferredExecutor deferredExecutor = new DeferredExecutor(2000);

        private readonly Lock renderLock = new Lock();
        /// <summary>
        /// Guards specialCommands and the lists inside it; SpecialUpdate takes it once for each
        /// non-empty layer it merges.
        /// </summary>
        private readonly Lock specialCommandsLock = new Lock();
        private readonly int updateThreshold = 200;
        private readonly Lock layersLock = new Lock();
        /// <summary>
        /// Command lists keyed by layer number, the same byte keys that specialCommands uses.
        /// </summary>
        private readonly Dictionary<byte, CanvasCommandList> layerCommandLists = new Dictionary<byte, CanvasCommandList>();
        /// <summary>
        /// The NeedCalculateBackground setter raises or clears this request, its getter reads
        /// IsRaised, and NeedRender checks it through Take.
        /// </summary>
        private readonly RenderRequest backgroundRequest = new RenderRequest();
        /// <summary>
        /// Works like backgroundRequest but for the middle layer: NeedCalculateMiddle raises or
        /// clears it and NeedMiddleRender checks it through Take.
        /// </summary>
        private readonly RenderRequest middleRequest = new RenderRequest();
        private CanvasCommandList backgroundCommandList;
        private SKNoDrawCanvas noDrawCanvas;
        private int renderPixelWidth;
        private int renderPixelHeight;
        private long lastRenderTicks;
        private string infoText;
        private List<IRenderCommand> foregroundCommands = new List<IRenderCommand>();
        private SKColor backgroundColor;
        private int frameCounter;
        private float offsetX;
        private float offsetY;
        private bool isInitialized;
        private volatile bool isRendering;
        private bool isAttached;
        private bool isLoaded;
        private CanvasCommandList middleCommandList;
        private CanvasCommandList foregroundCommandList;
        private List<IRenderCommand> middleCommands = new List<IRenderCommand>();
        /// <summary>
        /// Pending commands per layer, added by SpecialUpdate; a list is emptied first only when
        /// the incoming batch starts with a FullRefreshCommand or force is set.
        /// </summary>
        private Dictionary<byte, List<IRenderCommand>> specialCommands = new Dictionary<byte, List<IRenderCommand>>();
        /// <summary>
        /// Set inside the lock after commands are added, and read without the lock by IsWaitUpdate.
        /// </summary>
        private volatile bool hasSpecialCommands;
        private TopLevel topLevel;
        private double renderScaling;
        private PixelSize pixelSize;
        /// <summary>
        /// Unlike the other dirty flags, setting this wakes the compositor instead of asking
        /// RenderThread for a render.
        /// </summary>
        private volatile bool needCalculateForeground;
        private CompositionCustomVisual customVisual;
        private CustomVisualHandler customVisualHandler;
        private volatile bool needUpdatePlots;
        private volatile bool needUpdateSize;
        private bool isSubscribed;
        private volatile bool needUpdateButtons;
        private volatile bool needUpdateLabels;
        private volatile bool needUpdateIndicators;
        private volatile bool needUpdateTrades;
        private volatile bool needUpdateLevels;
        private volatile bool needUpdateDrawings;
        private volatile bool needKeyFrame;
        private ISelectedObject selectedDrawing;
        private DateTime lastClickTime;
        /// <summary>
        /// lastCrossTime, lastCrossPrice and lastCrossVolume hold the synced cursor values last
        /// seen by the NeedCalculateForeground getter, so it reports only real changes.
        /// </summary>
        private long lastCrossTime;
        private decimal lastCrossPrice;
        private decimal lastCrossVolume;
        private PointerPressedEventArgs lastPressedArgs;
        private TradeApp.MainWindow mainWindow;
        private bool isDragging;
        private bool isPointerPressed;
        private bool showCross;
        private Point dragStartPoint;
        private Border floatingPanel;
        private Point floatingPanelOffset;
        /// <summary>The floating panel's bounds while it is shown, empty while hidden: the pointer messages are handled off the UI thread, which alone may read the panel.</summary>
        private Rect floatingPanelArea;
        private bool inArea;
        /// <summary>
        /// Four diagnostic slots filled by SetAdditionalInfo, in order: fps, background ticks,
        /// middle ticks, special ticks.
        /// </summary>
        private int[] additionalInfo = new int[4];
        private DateTime lastInfoUpdate;
        private int renderDpi;
        private long handleFramesPerSecondAllElements;
        private double renderWidth;
        private RenderInfo info;
        private double renderHeight;
        private bool isDisposing;
        private bool isNotVisible;
        private bool isInvalidate;
        private RenderThread renderThread;
        private System.Drawing.Rectangle renderRect;
        private bool isWaitUpdate;
        /// <summary>
        /// Static, so the magnet setting is shared by every chart window.
        /// </summary>
        private static bool magnetState;
        private ChartViewModelNew viewModel;
        private float scale;
        private Point lastPosition;
        private bool drawAlert;
        private VDrawingObjectType? drawObject;
        /// <summary>
        /// Assigned once in the constructor through the init accessor of RootArea.
        /// </summary>
        private readonly RootArea rootArea;
        private ChartRenderOptions options;
        private SmoothedFpsCounter fpsCounter = new SmoothedFpsCounter();
        private Point lastCursorPoint;
        private IMouseInteractionObject lastPressed;
        private IMouseInteractionObject lastHovered;
        private ChartWindowNew sourceChartWindow;
        private bool isMenuDrawingsOpened;
        private bool isMenuIndicatorsOpened;
        private bool isContextMenuOpened;
        private bool rulerState;
        private PriceLevel lastCreatedLevel;
        private VDrawingObject lastCreatedDrawing;
        private GRContext grContext;

        /// <summary>
        /// Order matters: the component tree has to exist before FindControl can find the floating
        /// panel, and the theme is applied before the theme events are subscribed.
        /// </summary>
        public ChartWindowNew()
        {
            InitializeComponent(true);
            InitializeControl(this);
            // Applies the current app theme at once instead of waiting for the first change event;
            // this call runs before RootArea is assigned.
            OnAppThemeChanged(null, null);
            RootArea = new RootArea(this);
            ProgramCore.ThemesManager.OnAppThemeChanged += OnAppThemeChanged;
            ProgramCore.ThemesManager.OnChartThemeChanged += ChartWindowNew_ThemeChanged;

            floatingPanel = this.FindControl<Border>("FloatingPanel");
            // Without the panel none of the subscriptions below are made.
            if (floatingPanel == null)
                return;

            floatingPanel.GetObservable(Visual.IsVisibleProperty).Subscribe(OnFloatingPanelVisibilityChanged);
            floatingPanel.GetObservable(Visual.BoundsProperty).Subscribe(OnFloatingPanelBoundsChanged);

            Visual panelParent = floatingPanel.GetVisualParent();
            if (panelParent == null)
                return;

            panelParent.GetObservable(Visual.BoundsProperty).Subscribe(OnFloatingPanelParentBoundsChanged);
        }

        public int RenderDPI
        {
            get => renderDpi;
            private set => renderDpi = value;
        }

        public long HandlefFramesPerSecondAllElements
        {
            get => handleFramesPerSecondAllElements;
            set => handleFramesPerSecondAllElements = value;
        }

        public double RenderWidth
        {
            get => renderWidth;
            private set => renderWidth = value;
        }

        public bool IsEmpty
        {
            get
            {
                // Empty means no view model or symbol, or a symbol whose history has not loaded
                // yet; for example, a symbol with HistotyLoaded false still counts as empty.
                if (ViewModel?.Symbol != null)
                    return !(ViewModel?.Klines.HistotyLoaded ?? false);
                return true;
            }
        }

        public RenderInfo Info
        {
            get => info;
            set => info = value;
        }

        public double RenderHeight
        {
            get => renderHeight;
            private set => renderHeight = value;
        }

        public bool IsDisposing
        {
            get => isDisposing;
            private set => isDisposing = value;
        }

        public bool IsNotVisible
        {
            get => isNotVisible;
            set => isNotVisible = value;
        }

        public bool IsInvalidate
        {
            get => isInvalidate;
            set => isInvalidate = value;
        }

        public RenderThread RenderThread
        {
            get => renderThread;
            set => renderThread = value;
        }

        public System.Drawing.Rectangle RenderRect
        {
            get => renderRect;
            set => renderRect = value;
        }

        public bool FullFPS
        {
            get
            {
                ChartViewModelNew chart = ViewModel;
                // True only when a symbol is set and either its history is still loading or no
                // render Options exist yet; with no view model or symbol it is false.
                return chart != null && chart.Symbol != null && (!chart.Klines.HistotyLoaded || Options == null);
            }
        }

        public bool KeepCompositorActive => false;

        public bool IsWaitUpdate
        {
            // Commands still waiting in specialCommands keep this true even after isWaitUpdate
            // itself is cleared.
            get => isWaitUpdate || hasSpecialCommands;
            private set => isWaitUpdate = value;
        }

        public bool NeedCalculateForeground
        {
            get
            {
                // An explicit request wins; otherwise the getter checks whether the synced cursor
                // has moved.
                if (needCalculateForeground)
                    return true;

                ChartViewModelNew chart = ViewModel;
                ChartViewModelNew syncCross = ViewModel?.SyncCross;
                // With no view model, syncCross is null and this returns, so chart is never null
                // on the lines below.
                if (syncCross == null)
                    return false;

                // The synced time is floored to this chart's own timeframe, so cursor moves within
                // one candle of this chart leave crossTime unchanged; if price and volume also
                // match, no redraw is requested.
                long crossTime = KlineIntervalTypeUtility.FloorTime(chart.TimeFrame, syncCross.CurrentTime);
                if (syncCross.CurrentPrice == lastCrossPrice && crossTime == lastCrossTime && syncCross.CurrentVolume == lastCrossVolume)
                    return false;

                // Reading this getter has side effects: it flags the labels for update, which
                // requests a render, and stores the new values, so a second read with no further
                // change returns false.
                NeedUpdateLabels = true;
                lastCrossPrice = syncCross.CurrentPrice;
                lastCrossVolume = syncCross.CurrentVolume;
                lastCrossTime = crossTime;
                return true;
            }
            set
            {
                needCalculateForeground = value;
                if (value)
                    WakeCompositor();
            }
        }

        public bool UseSpecialLayer => true;

        /// <summary>
        /// Builds a new array on every read, listing layers 0 through 4.
        /// </summary>
        public int[] SpecialLayers => new int[] { 0, 1, 2, 3, 4 };

        public bool NeedUpdatePlots
        {
            get => needUpdatePlots;
            set
            {
                needUpdatePlots = value;
                // The same pattern holds for every NeedUpdate flag below: setting true requests a
                // render, setting false only clears the flag and requests nothing.
                if (value)
                    RenderThread?.RequestRender();
            }
        }

        internal static bool MagnetState
        {
            get => magnetState;
            set => magnetState = value;
        }

        internal ChartViewModelNew ViewModel
        {
            get => viewModel;
            set => viewModel = value;
        }

        internal float Scale
        {
            get => scale;
            private set => scale = value;
        }

        /// <summary>
        /// Passes the stored render scaling through as a float.
        /// </summary>
        internal float LayerScale => (float)renderScaling;

        internal Point LastPosition
        {
            get => lastPosition;
            private set => lastPosition = value;
        }

        internal bool DrawAlert
        {
            get => drawAlert;
            set => drawAlert = value;
        }

        internal VDrawingObjectType? DrawObject
        {
            get => drawObject;
            set => drawObject = value;
        }

        internal bool UseMagnet
        {
            get => ViewModel?.UseMagnet ?? false;
            set
            {
                ChartViewModelNew chart = ViewModel;
                // With no view model the value is dropped, and the getter then reports false.
                if (chart == null)
                    return;
                chart.UseMagnet = value;
            }
        }

        internal RootArea RootArea
        {
            get => rootArea;
            init => rootArea = value;
        }

        internal bool InArea
        {
            get => inArea;
            set
            {
                // Returns early when the value has not changed, so the buttons are redrawn only
                // when the pointer actually enters or leaves the area.
                if (inArea == value)
                    return;
                inArea = value;
                NeedUpdateButtons = true;
            }
        }

        internal bool NeedUpdateSize
        {
            get => needUpdateSize;
            set
            {
                needUpdateSize = value;
                if (value)
                    RenderThread?.RequestRender();
            }
        }

        internal ChartRenderOptions Options
        {
            get => options;
            set => options = value;
        }

        internal ISelectedObject SelectedDrawing
        {
            get => selectedDrawing;
            set
            {
                selectedDrawing = value;
                // Runs on every assignment, even when the same object is assigned again.
                UpdateEditPanelSettings();
            }
        }

        internal bool ShowCross
        {
            get => showCross;
            set
            {
                // Only a real change does anything; turning the cross off also tells the view
                // model to turn off cross syncing.
                if (value != showCross)
                {
                    showCross = value;
                    if (!value)
                        ViewModel?.SendDisableSyncCross();
                }
            }
        }

        internal bool NeedCalculateBackground
        {
            get => backgroundRequest.IsRaised;
            set
            {
                if (value)
                {
                    // Setting true raises the request and asks for a render; setting false clears
                    // the request without asking for one.
                    backgroundRequest.Raise();
                    RenderThread?.RequestRender();
                    return;
                }
                backgroundRequest.Clear();
            }
        }

        internal bool NeedUpdateButtons
        {
            get => needUpdateButtons;
            set
            {
                needUpdateButtons = value;
                if (value)
                    RenderThread?.RequestRender();
            }
        }

        internal bool NeedUpdateLabels
        {
            get => needUpdateLabels;
            set
            {
                needUpdateLabels = value;
                if (value)
                    RenderThread?.RequestRender();
            }
        }

        internal bool NeedUpdateIndicators
        {
            get => needUpdateIndicators;
            set
            {
                needUpdateIndicators = value;
                if (value)
                    RenderThread?.RequestRender();
            }
        }

        internal bool NeedUpdateTrades
        {
            get => needUpdateTrades;
            set
            {
                needUpdateTrades = value;
                if (value)
                    RenderThread?.RequestRender();
            }
        }

        internal bool NeedUpdateLevels
        {
            get => needUpdateLevels;
            set
            {
                needUpdateLevels = value;
                if (value)
                    RenderThread?.RequestRender();
            }
        }

        internal bool NeedUpdateDrawings
        {
            get => needUpdateDrawings;
            set
            {
                needUpdateDrawings = value;
                if (value)
                    RenderThread?.RequestRender();
            }
        }

        internal bool NeedCalculateMiddle
        {
            get => middleRequest.IsRaised;
            set
            {
                if (value)
                {
                    middleRequest.Raise();
                    RenderThread?.RequestRender();
                    return;
                }
                middleRequest.Clear();
            }
        }

        internal SmoothedFpsCounter FpsCounter
        {
            get => fpsCounter;
            set => fpsCounter = value;
        }

        internal Point LastCursorPoint
        {
            get => lastCursorPoint;
            set => lastCursorPoint = value;
        }

        internal IMouseInteractionObject LastPressed
        {
            get => lastPressed;
            set => lastPressed = value;
        }

        internal IMouseInteractionObject LastHovered
        {
            get => lastHovered;
            set => lastHovered = value;
        }

        internal bool NeedKeyFrame
        {
            get => needKeyFrame;
            set
            {
                needKeyFrame = value;
                if (value)
                    RenderThread?.RequestRender();
            }
        }

        internal ChartWindowNew SourceChartWindow
        {
            get => sourceChartWindow;
            set => sourceChartWindow = value;
        }

        internal bool IsMenuDrawingsOpened
        {
            get => isMenuDrawingsOpened;
            set => isMenuDrawingsOpened = value;
        }

        /// <summary>
        /// True while any one of the three menus is open.
        /// </summary>
        internal bool IsMenOpened => IsMenuDrawingsOpened || IsMenuIndicatorsOpened || IsConextMenuOpened;

        internal bool IsMenuIndicatorsOpened
        {
            get => isMenuIndicatorsOpened;
            set => isMenuIndicatorsOpened = value;
        }

        internal bool IsConextMenuOpened
        {
            get => isContextMenuOpened;
            set => isContextMenuOpened = value;
        }

        internal bool RulerState
        {
            get => rulerState;
            set => rulerState = value;
        }

        internal PriceLevel LastCreatedLevel
        {
            get => lastCreatedLevel;
            set => lastCreatedLevel = value;
        }

        internal VDrawingObject LastCreatedDrawing
        {
            get => lastCreatedDrawing;
            set => lastCreatedDrawing = value;
        }

        private GRContext GrContext
        {
            get => grContext;
            set => grContext = value;
        }

        public bool NeedRender()
        {
            // The size check comes first, so Take is not reached while width or height is zero or
            // negative.
            if (RenderWidth <= 0d || RenderHeight <= 0d)
                return false;
            // Short-circuit order: when Take returns true, NeedUpdateSize is not read.
            return backgroundRequest.Take() || NeedUpdateSize;
        }

        public bool NeedSpecialRender()
        {
            // Reads the six flags without clearing them; each flag stays set until something
            // assigns it false.
            return NeedUpdateButtons || NeedUpdateLabels || NeedUpdateIndicators || NeedUpdateTrades || NeedUpdateLevels || NeedUpdateDrawings;
        }

        public bool NeedMiddleRender()
        {
            // A disposing chart reports no middle work, and this early return keeps Take from
            // being reached.
            if (IsDisposing)
                return false;
            // New candle data (the view model's NeedUpdateData, consumed by BeforeRender) redraws
            // the middle layer's tail.
            return middleRequest.Take() || NeedUpdateSize || ViewModel?.NeedUpdateData == true;
        }

        public void SetAdditionalInfo(int fps, int backTicks, int middleTicks, int specialTicks)
        {
            // Stored without a lock; each slot is a separate int write.
            additionalInfo[0] = fps;
            additionalInfo[1] = backTicks;
            additionalInfo[2] = middleTicks;
            additionalInfo[3] = specialTicks;
        }

        public void SpecialUpdate(Dictionary<byte, List<IRenderCommand>> commands, bool force)
        {
            // Set before any layer is merged, and set even when every incoming list is empty.
            IsWaitUpdate = true;
            foreach (KeyValuePair<byte, List<IRenderCommand>> layer in commands)
            {
                // Empty lists are skipped entirely, so force never clears a layer whose incoming
                // list is empty.
                if (layer.Value.Count <= 0)
                    continue;

                // The lock is taken and released once per layer, not around the whole loop.
                specialCommandsLock.Enter();
                if (!specialCommands.TryGetValue(layer.Key, out List<IRenderCommand> layerCommands))
                {
                    layerCommands = new List<IRenderCommand>();
                    specialCommands.Add(layer.Key, layerCommands);
                }
                // The non-short-circuit | evaluates both sides. For example, with [A, B] pending
                // on layer 2, an incoming [FullRefreshCommand, C] leaves [FullRefreshCommand, C],
                // while an incoming [C] without force leaves [A, B, C].
                if (layer.Value.FirstOrDefault() is FullRefreshCommand | force)
                    layerCommands.Clear();
                layerCommands.AddRange(layer.Value);
                // Set inside the lock after the commands are in the list, so IsWaitUpdate turns
                // true only once this layer's commands have been stored.
                hasSpecialCommands = true;
                specialCommandsLock.Exit();
            }
        }
    }
}
