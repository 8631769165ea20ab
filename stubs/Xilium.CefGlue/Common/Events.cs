// Stand-in for the engine's event arguments (Xilium.CefGlue.Common.Events).
namespace Xilium.CefGlue.Common.Events;

public enum CefLogSeverity
{
    Default,
    Verbose,
    Info,
    Warning,
    Error,
    Fatal,
}

public sealed class ConsoleMessageEventArgs(CefLogSeverity level, string message, string source, int line) : EventArgs
{
    public CefLogSeverity Level { get; } = level;

    public string Message { get; } = message;

    public string Source { get; } = source;

    public int Line { get; } = line;
}

public sealed class JavascriptStackFrame(string scriptNameOrSourceUrl, int lineNumber, int column)
{
    public string ScriptNameOrSourceUrl { get; } = scriptNameOrSourceUrl;

    public int LineNumber { get; } = lineNumber;

    public int Column { get; } = column;
}

public sealed class JavascriptUncaughtExceptionEventArgs(string message, JavascriptStackFrame[] stackFrames) : EventArgs
{
    public string Message { get; } = message;

    public JavascriptStackFrame[] StackFrames { get; } = stackFrames;
}

public sealed class AsyncUnhandledExceptionEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}
