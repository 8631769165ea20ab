/*
 * Code-behind for the borderless main window. It hands its native handle to the view model and
 * stops the BA dispatcher loop when the window closes.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using TradeApp.Setup.BA.Localization;

namespace TradeApp.Setup.BA
{
    public partial class MainWindow
    {
        public MainWindowViewModel ViewModel { get; }

        public MainWindow(MainWindowViewModel viewModel)
        {
            // WPF only lets transparency be set before the window handle exists, so these lines
            // must come before EnsureHandle below.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ViewModel = viewModel;
            viewModel.Hwnd = new WindowInteropHelper(this).EnsureHandle();
            InitializeComponent();

            Closing += (e, o) =>
            {
                viewModel.Model.Bootstrapper.Dispatcher.InvokeShutdown();
            };

            TitleBar.MouseDown += OnTitleBarMouseDown;

            viewModel.CheckLaunchUnistall();

            Localizer.SetLanguage();

        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held, and this stands in for the system title bar
            // removed in the constructor.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
