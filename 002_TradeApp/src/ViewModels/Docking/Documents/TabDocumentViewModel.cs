/*
 * A dock tab view model that adds ReactiveUI change notices, tab commands (close all, clone,
 * rename), a drag preview and alert highlighting to a dock. Property change notices go through a
 * private handler that is raised by the IReactiveObject methods. Dragging shows a floating preview
 * window in OnStartDragging and moves it in OnDragging; ending or cancelling the drag takes it
 * down through DisposeDragDropData. Alert state is passed on to the strip item control given to
 * SetupTab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Dock.Model.Core;
using Dock.Model.Controls;
using Dock.Model.Avalonia.Controls;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TradeApp.Controls.Docking;
using TradeApp.Core.Converters.XAML;
using TradeApp.Core.Interfaces;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Docking;
using TradeApp.Windows;

namespace TradeApp.ViewModels.Docking.Documents
{
    internal class TabDocumentViewModel : DockDock, ITabDocument, IDragInstance, IRenameViewModel, IReactiveObject
    {

        /// <summary>
        /// Name-based change notices (ReactiveUI's RaisePropertyChanged and RaiseAndSetIfChanged):
        /// the Avalonia base notifies only its own styled properties.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler? _propertyChanged;

        /// <summary>
        /// Handlers added through the interface are stored in _propertyChanged, which
        /// IReactiveObject.RaisePropertyChanged invokes.
        /// </summary>
        event System.ComponentModel.PropertyChangedEventHandler? System.ComponentModel.INotifyPropertyChanged.PropertyChanged
        {
            add => _propertyChanged += value;
            remove => _propertyChanged -= value;
        }

        public event System.ComponentModel.PropertyChangingEventHandler? PropertyChanging;

        void IReactiveObject.RaisePropertyChanging(System.ComponentModel.PropertyChangingEventArgs args) => PropertyChanging?.Invoke(this, args);

        void IReactiveObject.RaisePropertyChanged(System.ComponentModel.PropertyChangedEventArgs args) => _propertyChanged?.Invoke(this, args);

        /// <summary>
        /// Loaded once for the whole type from an app asset, with the cursor hot spot at the
        /// top-left corner.
        /// </summary>
        private static readonly Cursor _dragHandCursor = new(
            BitmapAssetValueConverter.LoadFromAsset($"avares://{Program.DefaultAppName}/Assets/Cursors/osx_drag_hand.png"),
            PixelPoint.Origin);

        private bool _isRenamingMode;
        private DragDropTabWindow? _dragDropWindow;
        private MainWindowViewModel? _currentMainWindow;

        public TabDocumentViewModel()
        {
            // ReactiveUI raises this IReactiveObject's PropertyChanged only once this is called.
            this.SubscribePropertyChangedEvents();
            CloseAllCommand = ReactiveCommand.Create<IDockable>(OnCloseAllCommand);
            CloneCommand = ReactiveCommand.Create<IDockable>(OnCloneCommand);
            RenameCommand = ReactiveCommand.Create(OnRenameCommand);
            
            HasOwnCloseButton = true;
        }

        /// <summary>
        /// The tab draws its own close button.
        /// </summary>
        public bool HasOwnCloseButton { get; set; }

        public ReactiveCommand<IDockable, Unit> CloseAllCommand { get; set; }
        public ReactiveCommand<IDockable, Unit> CloneCommand { get; set; }
        public ReactiveCommand<Unit, Unit> RenameCommand { get; set; }

        public bool IsRenamingMode
        {
            get => _isRenamingMode;
            set
            {
                if (_isRenamingMode == value)
                    return;

                _isRenamingMode = value;
                this.RaisePropertyChanged(nameof(IsRenamingMode));
                // Passes the opposite of renaming mode to the hotkey manager under a fixed key:
                // entering rename mode passes false, and leaving it passes true.
                ProgramCore.HotKeysManager.SetState(!value, "TabDocument.Renaming");
            }
        }

        internal IHighlghtedTab? AlertTab { get; set; }
        /// <summary>
        /// Null when the alert tab is not this control type, which turns the alert calls below into
        /// no-ops.
        /// </summary>
        private TabDocumentStripItemControl? Tab => AlertTab as TabDocumentStripItemControl;

        private async void OnCloseAllCommand(IDockable tabToBeDelete)
        {
            if (Factory is not DockFactory factory || Owner is not TabDocumentDock dock || dock.VisibleDockables is null)
                return;

            // Collapsing and closing confirmation are switched off for the whole operation and
            // restored in finally, even when the user declines or a step throws.
            IsCollapsable = false;
            factory.ClosingConfirmation = false;

            try
            {
                var currentWindow = ProgramCore.DockingManager.ActiveWindow?.MainWindow;

                var messageBox = new MessageBox(ProgramCore.Localizer["CloseTabsNotification"], ProgramCore.Localizer["Closing"], MessageBox.ButtonsType.YesNo);

                // With no active window the dialog is never shown and closing goes ahead without
                // confirmation.
                if (currentWindow is not null && !await messageBox.ShowDialog<bool>(currentWindow).ConfigureAwait(true))
                    return;

                // The fresh tab is added at the end and moved to index 0 before the other
                // dockables are closed.
                factory.AddNewTab(dock, -1);                                                //Just create new tab

                var newTab = dock.VisibleDockables.Last();                                  //Select last tab of current dock
                dock.VisibleDockables.Remove(newTab);                                       //Remove it from dock
                dock.VisibleDockables.Insert(0, newTab);                                    //Set first
                factory.CloseAllDockables(tabToBeDelete);                                   //Close all dockables

                // The title is the localized tab title followed by the number 1.
                newTab.Title = $"{ProgramCore.Localizer["TabTitle"]} {1}";                  //Set default title
            }
            finally
            {
                factory.ClosingConfirmation = true;
                IsCollapsable = true;
            }
        }

        private void OnCloneCommand(IDockable tabToBeCloned)
        {
            if (Owner is not TabDocumentDock dock || Factory is not DockFactory factory)
                return;

            factory.CloneTab(tabToBeCloned, dock);
        }

        private void OnRenameCommand()
        {
            IsRenamingMode = !IsRenamingMode;
        }

        /// <summary>
        /// Returns true on every path; when there is no owner or host window, no preview is created
        /// and the drag fields stay as they were.
        /// </summary>
        public virtual bool OnStartDragging(double x, double y)
        {
            if (Owner is null)
                return true;

            var owner = Owner.Factory as DockFactory;
            var hostWindow = owner?.FindWindow(this) as MainWindowViewModel;

            if (hostWindow is null)
                return true;

            _currentMainWindow = hostWindow;

            _dragDropWindow = new DragDropTabWindow(Title!)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                SizeToContent = SizeToContent.WidthAndHeight,
                Position = hostWindow.MainWindow.PointToScreen(new Point(x, y)),
                ShowActivated = false
            };

            _dragDropWindow.Show();

            // The preview is shown without activation, and focus is then given back to the host
            // window.
            hostWindow.MainWindow.Activate();

            _currentMainWindow.MainWindow.Cursor = _dragHandCursor;
            _currentMainWindow.MainWindow.DragInstance = this;

            return true;
        }

        public virtual void OnDragging(double x, double y)
        {
            // A start that returned early leaves these fields unset, so there is no preview to move.
            if (_currentMainWindow is null || _dragDropWindow is null)
                return;

            var position = _currentMainWindow.MainWindow.PointToScreen(new Point(x, y));
            // The preview sits 10 px right of and below the pointer; for example, a screen point
            // of (400, 300) places it at (410, 310).
            position = new PixelPoint(position.X + 10, position.Y + 10);
            _dragDropWindow!.Position = position;
        }

        public virtual void OnEndDrag()
        {
            DisposeDragDropData();
        }

        public virtual void OnDragCancelled()
        {
            DisposeDragDropData();
        }

        internal void SetupTab(IHighlghtedTab tab)
        {
            AlertTab = tab;
        }

        internal virtual void SetAlertedState()
        {
            // Highlighting is applied only when this tab is not the active document.
            var isActive = ProgramCore.DockingManager.CheckActiveTabDocument(this);

            if (!isActive)
                Tab?.SetAlertedState();
        }

        internal virtual void ResetAlertedState()
        {
            Tab?.ResetAlertedState();
        }

        /// <summary>
        /// Closes the preview and resets the host window's cursor and DragInstance.
        /// </summary>
        private void DisposeDragDropData()
        {
            _dragDropWindow?.Close();

            if (_currentMainWindow?.MainWindow is not null)
            {
                _currentMainWindow.MainWindow.Cursor = Cursor.Default;
                _currentMainWindow.MainWindow.DragInstance = null;
            }
        }
    }
}
