/*
 * Starts a separate preloader executable and sends it startup progress over a named pipe.
 * LaunchSplash starts the process, then connects to it as the pipe client, then writes one line
 * saying whether the assembly version has a non-zero revision. After that, UpdateSplashProgress
 * writes one line per task weight. CloseSplashAsync shuts down the writer, then the pipe, then the
 * process. All of this state lives in static fields. If the process or the pipe cannot be started,
 * the fields stay null, and every later write through `?.` does nothing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Avalonia.Threading;
using TradeApp.Core.Product;
using TradeApp.Models.Notification;

namespace TradeApp.Core;

internal static class SplashProcessor
{
    private static NamedPipeClientStream? _pipeClient;
    private static StreamWriter? _pipeWriter;
    private static Process? _splashProcess;
    private static bool _closing;

    /// <summary>
    /// The name includes the product id and this process's id, so each running instance gets its
    /// own pipe. The same value is passed to the preloader, which must serve a pipe with exactly
    /// this name.
    /// </summary>
    private static string PipeName
    {
        get
        {
            return string.Create(CultureInfo.InvariantCulture, $"Braroro.{ProductContext.Current.ProductId}.SplashProgressPipe.{Environment.ProcessId}");
        }
    }

    /// <summary>
    /// StartPipeClient runs only after StartSplashProcess, because the client needs a server on the
    /// other side to connect to.
    /// </summary>
    internal static void LaunchSplash()
    {
        StartSplashProcess();
        StartPipeClient();
        bool hasRevision =
            typeof(ProgramCore).Assembly.GetName().Version?.Revision != 0;
        _pipeWriter?.WriteLine(hasRevision);
    }

    /// <summary>
    /// After the first call sets _closing, every later call returns at once, even if the first call
    /// failed partway.
    /// </summary>
    internal static async Task CloseSplashAsync()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;

        try
        {
            // Waits 300 ms before tearing anything down.
            await Task.Delay(300).ConfigureAwait(false);
            ProgramCore.LogManager.Logging(AppNotification.SplashClosing);

            if (_pipeWriter is not null)
            {
                // A failure in Close or Write is only logged. A failure in Dispose is rethrown
                // once the field is null. The outer catch then logs it and skips the remaining
                // pipe and process cleanup.
                Exception? closingException = null;

                try
                {
                    await _pipeWriter.WriteAsync((string?)null).ConfigureAwait(false);
                    _pipeWriter.Close();
                }
                catch (Exception ex)
                {
                    ProgramCore.LogManager.Logging(AppNotification.SplashClosingException, ex);
                }

                try
                {
                    await _pipeWriter.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    closingException ??= ex;
                }

                _pipeWriter = null;

                if (closingException is not null)
                {
                    throw closingException;
                }
            }

            if (_pipeClient is not null)
            {
                Exception? closingException = null;

                try
                {
                    _pipeClient.Close();
                }
                catch (Exception ex)
                {
                    ProgramCore.LogManager.Logging(AppNotification.SplashClosingException, ex);
                }

                try
                {
                    await _pipeClient.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    closingException ??= ex;
                }

                _pipeClient = null;

                if (closingException is not null)
                {
                    throw closingException;
                }
            }

            // Kills the preloader only if it is still running. The finally block disposes it and
            // clears the field whether or not Kill threw.
            if (_splashProcess is not null)
            {
                try
                {
                    if (!_splashProcess.HasExited)
                    {
                        _splashProcess.Kill();
                    }
                }
                catch (Exception ex)
                {
                    ProgramCore.LogManager.Logging(AppNotification.SplashClosingException, ex);
                }
                finally
                {
                    _splashProcess.Dispose();
                    _splashProcess = null;
                }
            }

            ProgramCore.LogManager.Logging(AppNotification.SplashClosed);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.SplashClosingException, ex);
        }
    }

    /// <summary>
    /// Each weight goes out as one text line. AutoFlush sends it immediately.
    /// </summary>
    internal static void UpdateSplashProgress(int taskWeight)
    {
        _pipeWriter?.WriteLine(taskWeight);
    }

    private static void StartSplashProcess()
    {
        // The preloader must sit beside the app's binaries. It has an .exe suffix only on Windows.
        string splashPath = Path.Combine(AppContext.BaseDirectory,
            "Braroro.preloader" + (OperatingSystem.IsWindows() ? ".exe" : string.Empty));
        if (!File.Exists(splashPath))
        {
            // Launch failures are queued in Program.LoggerItems instead of being sent to
            // ProgramCore.LogManager.
            Program.LoggerItems.Add(new Program.LoggerItem(AppNotification.SplashNotFound));
            return;
        }

        try
        {
            string parentPid = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
            // ArgumentList passes the parent PID and the pipe name as separate arguments, so the
            // pipe name needs no shell quoting.
            var startInfo = new ProcessStartInfo
            {
                FileName = splashPath,
                UseShellExecute = false
            };

            startInfo.ArgumentList.Add(parentPid);
            startInfo.ArgumentList.Add(PipeName);

            _splashProcess = new Process
            {
                StartInfo = startInfo
            };
            _splashProcess.Start();
        }
        catch (UnauthorizedAccessException ex)
        {
            Program.LoggerItems.Add(new Program.LoggerItem(AppNotification.SplashNotFound, ex));
        }
        catch (Exception ex)
        {
            Program.LoggerItems.Add(new Program.LoggerItem(AppNotification.SplashNotFound, ex));
        }
    }

    private static void StartPipeClient()
    {
        try
        {
            _pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 7000 ms for the preloader's pipe server. If none appears, the method
            // throws into the catch below.
            _pipeClient.Connect(7000);
            _pipeWriter = new StreamWriter(_pipeClient) { AutoFlush = true };
        }
        catch (Exception ex)
        {
            Program.LoggerItems.Add(new Program.LoggerItem(AppNotification.SplashLaunchException, ex));
            // Clears any half-built writer or client, so later `?.` writes do nothing instead of
            // failing on a broken pipe.
            if (_pipeWriter is not null)
            {
                _pipeWriter.Dispose();
                _pipeWriter = null;
            }

            if (_pipeClient is not null)
            {
                _pipeClient.Dispose();
                _pipeClient = null;
            }
        }
    }
}
