/*
 * Starts the installer UI for the WiX engine. Run creates the WPF application if none exists, then
 * builds the model, view model and window. It starts detection, blocks in a dispatcher loop until
 * shutdown, and finally hands the model's result to the engine.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using TradeApp.Setup.BA.Models;
using WixToolset.Mba.Core;

namespace TradeApp.Setup.BA
{
    public class BA : BootstrapperApplication
    {
        public IEngine Engine => engine;

        public Dispatcher BootstrapperDispatcher { get; private set; }

        public IBootstrapperCommand Command { get; private set; }

        public BA(IEngine engine): base(engine)
        {
        }

        public BA(IEngine engine, IBootstrapperCommand command) : base(engine)
        {
            Command = command;
        }

        public Dispatcher Dispatcher { get; private set; }

        protected override void Run()
        {
            if (Application.Current == null)
            {
                Application app = new Application();
                app.Resources.MergedDictionaries.Add(Application.LoadComponent(new Uri("TradeApp.Setup.BA;component/Resources/Styles.xaml", UriKind.Relative)) as ResourceDictionary);
            }

            Engine.CloseSplashScreen();

            // Set before MainWindow is built, since its constructor can already post work through
            // this dispatcher.
            Dispatcher = Dispatcher.CurrentDispatcher;

            InstallationModel model = new InstallationModel(this);

            MainWindow mainWindow = new MainWindow(new MainWindowViewModel(model));

            model.MainWindow = mainWindow;

            // Runs after the view model constructor has attached its detect handlers.
            Engine.Detect();

            mainWindow.Show();

            // Returns only after InvokeShutdown is called on this dispatcher, so Quit below runs
            // last.
            Dispatcher.Run();

            Engine.Quit(model.InstallationResult);
        }
    }
}
