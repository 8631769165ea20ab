/*
 * Shows a splash window whose logo is revealed from the bottom over about three seconds, while a
 * named pipe listener recolors the logo and closes the application when the pipe ends. The
 * constructor starts both async loops without awaiting them. The progress loop raises _maskFactor
 * and posts ApplyMask frames to the UI thread. If no client connects within seven seconds,
 * ExitThreadAsync waits about a minute before shutdown, and other listener endings go through
 * KillThisIfParentIsMissing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using Common;

namespace TradeApp.Splash
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Fraction of the logo left visible, used by ApplyMask as the offset of both gradient
        /// stops.
        /// </summary>
        private double _maskFactor = 0; // [0; 1]

        public SplashWindow()
        {
            InitializeComponent();
            // Starts with the light-mode color until the pipe sends a value.
            LogoPath.Fill = new SolidColorBrush(SpinnerColor(false));

            _ = ListenThreadAsync();
            _ = ProgressThreadAsync();

        }

        private static Color SpinnerColor(bool isDark)
        {
            return isDark
                ? Color.FromArgb(255, 236, 77, 188)  // pink (dark mode)
                : Color.FromArgb(255, 15, 139, 253); // blue (light mode)
        }

        /// <summary>
        /// On Windows with a recorded StartupCode process id, relaunches Braroro.terminal.exe from
        /// the app directory when that process is gone, then stores the new id. It swallows errors
        /// and shuts down the desktop lifetime in every case.
        /// </summary>
        private static void KillThisIfParentIsMissing()
        {
            try
            {
                if (OperatingSystem.IsWindows() &&
                    Common.Launcher.StartupCode != -1)
                {
                    Process? proc = null;
                    // GetProcessById throws for an unknown id, which leaves proc null and leads
                    // into the relaunch branch.
                    try { proc = Process.GetProcessById(Common.Launcher.StartupCode); }
                    catch { /* ignored */ }

                    if (proc == null || proc.HasExited)
                    {
                        var cmd = Path.Combine(AppContext.BaseDirectory, "Braroro.terminal.exe");
                        if (File.Exists(cmd))
                        {
                            proc = new Process { StartInfo = new ProcessStartInfo { FileName = cmd, UseShellExecute = false } };
                            proc.Start();
                            Common.Launcher.StartupCode = proc.Id;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                ?.Shutdown();
        }

        private async Task ListenThreadAsync()
        {
            NamedPipeServerStream? stream = null;
            bool killThis = false;
            try
            {
                stream = new(Common.Launcher.GetPipeName(), PipeDirection.In);
                var waitFor = stream.WaitForConnectionAsync();
                var timeout = Task.Delay(TimeSpan.FromSeconds(7));

                // Whichever finishes first decides the path, and the connection wait is not
                // cancelled when the timeout wins.
                var done = await Task.WhenAny(waitFor, timeout);

                if (done == waitFor)
                {
                    // Polls once a second, separately from the read loop, and posts shutdown to
                    // the UI thread once the pipe reports it is disconnected.
                    _ = Task.Run(async () =>
                    {
                        while (stream.IsConnected)
                            await Task.Delay(TimeSpan.FromSeconds(1));

                        Dispatcher.UIThread.Post(KillThisIfParentIsMissing);
                    });

                    var reader = new StreamReader(stream);
                    string? line = null;

                    // A null line means the writer closed. bool.TryParse ignores case, so "True"
                    // selects the dark color, and lines that are not booleans are skipped.
                    while ((line = await reader.ReadLineAsync()) is not null)
                    {
                        if (bool.TryParse(line, out var isSpinnerDark))
                        {
                            LogoPath.Fill = new SolidColorBrush(SpinnerColor(isSpinnerDark));
                        }
                    }

                    // On Linux the pipe stays connected after the writer closes; disconnect so the
                    // watcher above sees the end.
                    stream.Disconnect();
                }
                else
                {
                    killThis = true;
                }
            }
            catch
            {
                // Any failure while creating or awaiting the pipe ends the application at once.
                KillThisIfParentIsMissing();
            }

            if (killThis)
                _ = ExitThreadAsync();
        }

        /// <summary>
        /// Splits the remaining time to a one-minute deadline evenly over the steps left, so delay
        /// drift is absorbed: the first wait is about 60/8 = 7.5 s.
        /// </summary>
        private async Task ExitThreadAsync()
        {
            const int maxSteps = 8;
            var until = DateTime.Now.AddMinutes(1);

            for (int i = 0; i < maxSteps; ++i)
            {
                var timeout = until - DateTime.Now;
                if (timeout > TimeSpan.Zero)
                {
                    await Task.Delay(timeout / (maxSteps - i));
                }
            }

            KillThisIfParentIsMissing();
        }

        private async Task ProgressThreadAsync()
        {
            try
            {
                const int delayMs = 25;
                const int seconds = 3;
                // 3 * 1000 / 25 = 120 frames.
                const int maxSteps = seconds * 1000 / delayMs;

                // Starting from 0, each frame adds 1/120. The clamp stops floating-point overshoot
                // past 1.
                var step = (1.0 - _maskFactor) / maxSteps;
                while (_maskFactor < 1)
                {
                    _maskFactor += step;
                    if (_maskFactor > 1)
                        _maskFactor = 1;

                    MakeFrame();
                    await Task.Delay(delayMs);
                }
                // Makes sure the last frame is fully revealed.
                _maskFactor = 1;
                MakeFrame();
            }
            catch
            {
                try
                {
                    // On failure, jumps straight to the fully revealed state.
                    _maskFactor = 1;
                    MakeFrame();
                }
                catch { }
            }
        }

        private void MakeFrame()
        {
            // ApplyMask reads _maskFactor when it runs, not when it is posted.
            Dispatcher.UIThread.Post(ApplyMask, DispatcherPriority.Normal);
        }

        private void ApplyMask()
        {
            // Offset 0 lies at absolute y=188 and offset 1 at y=0. Both stops sit at _maskFactor,
            // giving a hard edge: with a factor of 0.5, y=188 down to y=94 is opaque and
            // everything above is transparent.
            LinearGradientBrush mask = new()
            {
                StartPoint = new RelativePoint(0, 188, RelativeUnit.Absolute),
                EndPoint = new RelativePoint(0, 0, RelativeUnit.Absolute)
            };
            mask.GradientStops.Add(new GradientStop(Colors.Black, _maskFactor));
            mask.GradientStops.Add(new GradientStop(Colors.Transparent, _maskFactor));
            LogoPath.OpacityMask = mask;
        }
    }
}
