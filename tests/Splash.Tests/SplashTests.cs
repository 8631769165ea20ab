using System.IO.Pipes;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Threading;
using TradeApp.Splash;

// The splash's start (parent ID, pipe name) is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Splash.Tests;

/// <summary>
/// Starts the splash as its Main does: arguments first, then the App with a desktop lifetime, whose
/// main window is the SplashWindow; on the headless platform instead of the desktop's.
/// </summary>
public class TestAppBuilder
{
    internal static ClassicDesktopStyleApplicationLifetime? Lifetime;

    public static AppBuilder BuildAvaloniaApp()
    {
        Program.ReadArguments([Environment.ProcessId.ToString(), "SplashTests." + Guid.NewGuid().ToString("N")]);
        Lifetime = new ClassicDesktopStyleApplicationLifetime();
        return AppBuilder.Configure<DesktopApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// The splash's App; the headless session gives it no lifetime, so it takes the desktop one here.
    /// </summary>
    public class DesktopApp : App
    {
        public override void RegisterServices()
        {
            ApplicationLifetime = Lifetime;
            base.RegisterServices();
        }
    }
}

public class SplashTests
{
    private static readonly Color Pink = Color.FromArgb(255, 236, 77, 188);
    private static readonly Color Blue = Color.FromArgb(255, 15, 139, 253);

    [Fact]
    public void ArgumentsGiveTheParentIdAndThePipeName()
    {
        Program.ReadArguments(["4242", "Braroro.Crypto.SplashProgressPipe.4242"]);

        Assert.Equal(4242, Common.Launcher.StartupCode);
        Assert.Equal("Braroro.Crypto.SplashProgressPipe.4242", Common.Launcher.GetPipeName());
    }

    [Fact]
    public void ANonNumericIdAndABlankPipeNameChangeNothing()
    {
        Program.ParentID = -1;
        Program.ReadArguments(["x", "Named"]);
        Program.ReadArguments(["12x", "  "]);

        Assert.Equal(-1, Common.Launcher.StartupCode);
        Assert.Equal("Named", Common.Launcher.GetPipeName());
    }

    // Not an AvaloniaFact: the splash's end shuts the UI thread's dispatcher down, so the test waits
    // for it from its own thread, and leaves the session undisposed (a dispose would wait forever).
    [Fact]
    public async Task PipeLinesSetTheLogoColourAndTheSplashEndsWhenTheWriterCloses()
    {
        var ct = TestContext.Current.CancellationToken;
        // One application for the whole session: its main window listens from the start.
        var session = HeadlessUnitTestSession.StartNew(typeof(TestAppBuilder), AvaloniaTestIsolationLevel.PerAssembly);
        var ended = new TaskCompletionSource();
        var window = await session.Dispatch(() =>
        {
            var lifetime = TestAppBuilder.Lifetime!;
            lifetime.Exit += (_, _) => ended.TrySetResult();
            var main = (SplashWindow)lifetime.MainWindow!;
            main.Show();
            return main;
        }, ct);

        using (var client = new NamedPipeClientStream(".", Common.Launcher.GetPipeName(), PipeDirection.Out))
        {
            await client.ConnectAsync(7000, ct);
            var writer = new StreamWriter(client) { AutoFlush = true };
            await session.Dispatch(async () =>
            {
                Assert.Equal(Blue, LogoColour(window));
                await writer.WriteLineAsync("True");
                await UntilAsync(() => LogoColour(window) == Pink);

                // A progress weight, as SplashProcessor.UpdateSplashProgress writes it: skipped.
                await writer.WriteLineAsync("7");
                await writer.WriteLineAsync("False");
                await UntilAsync(() => LogoColour(window) == Blue);
                return true;
            }, ct);
            Assert.False(ended.Task.IsCompleted);
        }

        // The reader's end resumes on the UI thread: run its jobs until the splash has ended.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!ended.Task.IsCompleted && DateTime.UtcNow < until)
            await Task.WhenAny(ended.Task, session.Dispatch(() => Dispatcher.UIThread.RunJobs(), ct), Task.Delay(50, ct));
        Assert.True(ended.Task.IsCompleted);
    }

    private static Color LogoColour(SplashWindow window) => ((ISolidColorBrush)window.LogoPath.Fill!).Color;

    private static async Task UntilAsync(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < until)
            await Task.Delay(20);
        Assert.True(condition());
    }
}
