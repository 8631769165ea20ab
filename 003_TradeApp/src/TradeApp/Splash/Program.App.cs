using Avalonia;

namespace TradeApp.Splash;

sealed partial class Program
{
    /// <summary>
    /// Avalonia's previewer looks this method up by name, so keep its signature.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
