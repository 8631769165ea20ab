using Avalonia;
using Avalonia.Logging;

namespace TradeApp.Tests.Windows;

/// <summary>
/// Collects what Avalonia logs at warning level and above while a view loads (binding errors,
/// missing resources and styles), and lets a test assert that its view logged none.
/// </summary>
internal sealed class ViewLog : ILogSink, IDisposable
{
    private readonly ILogSink? previous = Logger.Sink;
    private readonly List<string> entries = [];

    public ViewLog() => Logger.Sink = this;

    public IReadOnlyList<string> Entries
    {
        get { lock (entries) return [.. entries]; }
    }

    public bool IsEnabled(LogEventLevel level, string area) =>
        level >= LogEventLevel.Warning || (previous?.IsEnabled(level, area) ?? false);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (level < LogEventLevel.Warning)
            return;
        var text = messageTemplate;
        foreach (var value in propertyValues)
        {
            int start = text.IndexOf('{'), end = text.IndexOf('}', start + 1);
            if (start < 0 || end < 0)
                break;
            text = text[..start] + value + text[(end + 1)..];
        }
        lock (entries)
            entries.Add($"[{area}] {source?.GetType().Name}: {text}");
    }

    /// <summary>
    /// Fails with every distinct entry when the view logged any, less those that name one of
    /// <paramref name="leftOut"/> (bindings to members the project has nowhere, left as they are).
    /// </summary>
    public void AssertNone(params string[] leftOut)
    {
        var entries = Entries.Where(entry => !leftOut.Any(entry.Contains)).Distinct().ToList();
        Assert.True(entries.Count == 0, string.Join(Environment.NewLine, entries));
    }

    public void Dispose() => Logger.Sink = previous;
}
