/*
 * Speaks text by starting the system say command as a child process, one utterance at a time.
 * PlayAsync first stops whatever is playing, then stores the new process, completion source and
 * finished callback in fields guarded by _rateLimiterLock. The Exited handler, StopPlaying and
 * dispose clear those same fields under the same lock. Whichever path takes the fields first
 * completes the task and hands back the callback, which is invoked only after the lock is
 * released. selectedVoice is not used, and the installed voice list is always empty.
 */
using System.Diagnostics;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;

namespace TradeApp.Core.Voices
{
    /// <summary>
    /// Провайдер голоса для macOS, использующий системную команду <c>say</c>
    /// с системным голосом по умолчанию.
    /// </summary>
    public sealed class MacOSVoiceProvider : VoiceProviderBase
    {
        /// <inheritdoc />
        public override Task PlayAsync(string selectedVoice, string text, Action finishedCallback = null)
        {
            // After dispose, the returned task is already completed and the callback is never
            // called.
            if (IsDisposed) return Task.CompletedTask;

            Action callbackToInvoke;
            TaskCompletionSource<bool> completionSource;
            using (_rateLimiterLock.EnterScope())
            {
                // Stopping inside the same lock makes a new utterance replace the previous one,
                // and the previous callback is returned for later invocation.
                callbackToInvoke = StopCurrentInternal();

                // RunContinuationsAsynchronously stops awaiting code from running inline on the
                // thread that completes the task while it holds the lock.
                completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _playCompletionSource = completionSource;
                _finishedCallback = finishedCallback;

                // ArgumentList passes the text as one argument without shell quoting.
                // EnableRaisingEvents is required for Exited to fire.
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "say",
                        ArgumentList = { text },
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    },
                    EnableRaisingEvents = true
                };
                // The handler is attached and the process stored before Start. An early exit then
                // waits on the lock and still matches _currentProcess.
                process.Exited += OnProcessExited;
                _currentProcess = process;

                try
                {
                    // If Start reports no new process, all state is rolled back, the task
                    // completes and the new callback runs at once.
                    if (!process.Start())
                    {
                        process.Exited -= OnProcessExited;
                        process.Dispose();
                        _currentProcess = null;
                        _finishedCallback = null;
                        _playCompletionSource = null;
                        completionSource.TrySetResult(true);
                        callbackToInvoke = finishedCallback;
                    }
                }
                catch (Exception ex)
                {
                    // Start exceptions, such as a missing command, are logged, and the caller
                    // still gets a completed task and its callback.
                    process.Exited -= OnProcessExited;
                    process.Dispose();
                    _currentProcess = null;
                    _finishedCallback = null;
                    _playCompletionSource = null;
                    completionSource.TrySetResult(true);
                    ProgramCore.LogManager.Logging(AppNotification.VoicesLoadingFailed, ex);
                    callbackToInvoke = finishedCallback;
                }
            }

            callbackToInvoke?.Invoke();

            return completionSource.Task;
        }

        /// <inheritdoc />
        public override void StopPlaying()
        {
            if (IsDisposed) return;

            Action callbackToInvoke;
            using (_rateLimiterLock.EnterScope())
            {
                callbackToInvoke = StopCurrentInternal();
            }

            callbackToInvoke?.Invoke();
        }

        /// <inheritdoc />
        protected override void DisposeVoiceResources()
        {
            using (_rateLimiterLock.EnterScope())
            {
                StopCurrentInternal();
            }
        }

        /// <inheritdoc />
        protected override VoiceInfo[] LoadInstalledVoices() => [];

        /// <summary>
        /// Completes the current utterance when its say process exits.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            if (sender is not Process exitedProcess) return;

            Action callbackToInvoke;
            using (_rateLimiterLock.EnterScope())
            {
                // A process that is no longer current was replaced or stopped; it is only detached
                // and disposed, leaving the newer state untouched.
                if (!ReferenceEquals(exitedProcess, _currentProcess))
                {
                    exitedProcess.Exited -= OnProcessExited;
                    exitedProcess.Dispose();
                    return;
                }

                _currentProcess = null;
                callbackToInvoke = _finishedCallback;
                _finishedCallback = null;
                _playCompletionSource?.TrySetResult(true);
                _playCompletionSource = null;
            }

            // Detaching and disposing can happen outside the lock because the fields no longer
            // reference this process.
            exitedProcess.Exited -= OnProcessExited;
            exitedProcess.Dispose();
            callbackToInvoke?.Invoke();
        }

        /// <summary>
        /// Останавливает текущий процесс речи и сбрасывает состояние завершения playback.
        /// Должен вызываться из-под <see cref="_rateLimiterLock"/>.
        /// </summary>
        /// <returns>Callback завершения, который нужно вызвать вне блокировки.</returns>
        private Action StopCurrentInternal()
        {
            // Returns null when nothing is playing, so callers have nothing to invoke.
            var process = _currentProcess;
            if (process is null) return null;

            // Detaching Exited before Kill keeps OnProcessExited from also completing this
            // utterance.
            process.Exited -= OnProcessExited;
            _currentProcess = null;
            _playCompletionSource?.TrySetResult(true);
            _playCompletionSource = null;

            Action callback = _finishedCallback;
            _finishedCallback = null;

            try
            {
                // HasExited or Kill can throw if the process ended meanwhile, so errors are
                // ignored. Killing the whole tree also ends any child processes.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch { /* best effort: процесс мог завершиться сам */ }

            process.Dispose();
            return callback;
        }

        /// <summary>
        /// Guards the three fields below, which are read and written only while it is held.
        /// </summary>
        private readonly Lock _rateLimiterLock = new();
        private Process _currentProcess;
        private Action _finishedCallback;
        private TaskCompletionSource<bool> _playCompletionSource;
    }
}
