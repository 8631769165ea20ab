/*
 * Speaks text through a System.Speech SpeechSynthesizer created once in the constructor, offering
 * only installed voices in the UI language, Russian or otherwise English. PlayAsync stops the
 * previous utterance, selects a voice, starts SpeakAsync, and stores the completion source and
 * finished callback. SpeakCompleted, StopPlaying and dispose clear those fields under
 * _rateLimiterLock. A non-null completion source is what marks something as playing, and callbacks
 * taken from the fields run outside the lock. If initialization fails, the synthesizer stays null,
 * and playing, stopping and voice loading do nothing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Speech.Synthesis;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using VoiceInfo = TradeApp.Models.Configuration.VoiceInfo;

namespace TradeApp.Core.Voices
{
    /// <summary>
    /// Провайдер голоса для Windows, использующий локальные SAPI-голоса выбранной локализации.
    /// </summary>
    public sealed class WindowsVoiceProvider : VoiceProviderBase
    {
        /// <summary>
        /// Upper bound on how long a stop busy-waits for the synthesizer to return to Ready.
        /// </summary>
        private static readonly TimeSpan SynthesizerStopTimeout = TimeSpan.FromSeconds(5);
        private readonly Lock _rateLimiterLock = new();
        private Action _finishedCallback;
        private SpeechSynthesizer _speechSynthesizer;
        private TaskCompletionSource<bool> _playCompletionSource;

        /// <inheritdoc />
        public WindowsVoiceProvider()
        {
            // The constructor does not throw: a failed init is logged and the field is nulled,
            // which disables the provider.
            try
            {
                InitializeSpeechSynthesizer();
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.VoicesInitializationFailed, ex);
                _speechSynthesizer = null;
            }
        }

        /// <inheritdoc />
        public override Task PlayAsync(string selectedVoice, string text, Action finishedCallback = null)
        {
            if (IsDisposed || _speechSynthesizer is null)
                return Task.CompletedTask;

            // An empty selection falls back to the first cached voice. With no voices at all,
            // nothing is spoken.
            string resolvedVoiceName = ResolveSelectedVoice(selectedVoice);
            if (resolvedVoiceName is null)
                return Task.CompletedTask;

            Action callbackToInvoke;
            TaskCompletionSource<bool> playCompletionSource;
            using (_rateLimiterLock.EnterScope())
            {
                // Stopping the prior utterance can block for up to SynthesizerStopTimeout while
                // the lock is held.
                callbackToInvoke = StopCurrentInternal();

                // If the exact name fails, the first voice whose name starts with it is tried.
                // With no prefix match, the previously selected voice is kept and playback goes
                // ahead. Only a matched but unselectable fallback aborts with a completed task.
                if (!TrySelectVoice(_speechSynthesizer, resolvedVoiceName))
                {
                    string fallbackVoiceName = GetVoices()
                        .Select(v => v.Name)
                        .FirstOrDefault(name => name.StartsWith(resolvedVoiceName, StringComparison.InvariantCultureIgnoreCase));

                    if (fallbackVoiceName is not null &&
                        !TrySelectVoice(_speechSynthesizer, fallbackVoiceName))
                    {
                        return Task.CompletedTask;
                    }
                }

                // Rate is on the synthesizer's -10 to 10 scale, so 4 is faster than the default of
                // 0.
                _speechSynthesizer.Rate = 4;
                _finishedCallback = finishedCallback;
                playCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _playCompletionSource = playCompletionSource;
                try
                {
                    // SpeakAsync returns at once; the end of speech arrives through
                    // OnSpeakCompleted.
                    _speechSynthesizer.SpeakAsync(text);
                }
                catch (Exception ex)
                {
                    // On failure, state is rolled back, the error is logged and the new callback
                    // will run. The wait lets the synthesizer settle before the lock is released.
                    _finishedCallback = null;
                    _playCompletionSource = null;
                    playCompletionSource.TrySetResult(true);
                    ProgramCore.LogManager.Logging(AppNotification.VoicesLoadingFailed, ex);
                    callbackToInvoke = finishedCallback;
                    WaitForSynthesizerToStop();
                }
            }

            callbackToInvoke?.Invoke();

            return playCompletionSource.Task;
        }

        /// <inheritdoc />
        public override void StopPlaying()
        {
            if (IsDisposed || _speechSynthesizer is null) return;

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
            // SpeakCompleted is unhooked before disposal so no completion reaches a disposed
            // synthesizer. StopCurrentInternal's returned callback is discarded here, not invoked.
            if (IsDisposed || _speechSynthesizer is null)
                return;

            using var rateLimiterScope = _rateLimiterLock.EnterScope();

            StopCurrentInternal();
            _speechSynthesizer.SpeakCompleted -= OnSpeakCompleted;
            _speechSynthesizer.Dispose();
        }

        /// <inheritdoc />
        protected override VoiceInfo[] LoadInstalledVoices()
        {
            if (IsDisposed || _speechSynthesizer is null)
                return Array.Empty<VoiceInfo>();

            // The lock keeps voice enumeration from overlapping playback changes on the shared
            // synthesizer.
            using var rateLimiterScope = _rateLimiterLock.EnterScope();

            try
            {
                // Voices are matched by two-letter ISO code, so any regional variant of the chosen
                // language qualifies, for example en-GB alongside en-US.
                string cultureName = ProgramCore.Localizer.Language == "ru-RU" ? "ru-RU" : "en-US";
                var currentCulture = CultureInfo.GetCultureInfo(cultureName);

                return _speechSynthesizer.GetInstalledVoices()
                    .Where(v => string.Equals(
                        v.VoiceInfo.Culture.TwoLetterISOLanguageName,
                        currentCulture.TwoLetterISOLanguageName,
                        StringComparison.Ordinal))
                    .Select(v => new VoiceInfo(v.VoiceInfo.Name))
                    .ToArray();
            }
            catch (Exception ex)
            {
                // A failure gives an empty list. Cached by GetVoices, it makes
                // ResolveSelectedVoice return null, so playback is skipped.
                ProgramCore.LogManager.Logging(AppNotification.VoicesLoadingFailed, ex);

                return Array.Empty<VoiceInfo>();
            }
        }

        /// <summary>
        /// Any exception from SelectVoice, for a name it cannot select, maps to false.
        /// </summary>
        private static bool TrySelectVoice(SpeechSynthesizer speechSynthesizer, string voiceName)
        {
            try
            {
                speechSynthesizer.SelectVoice(voiceName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cancelled completions come from SpeakAsyncCancelAll in StopCurrentInternal, which has
        /// already finished the task, so they are ignored. A null source means nothing is pending.
        /// </summary>
        private void OnSpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            Action callbackToInvoke;
            using (_rateLimiterLock.EnterScope())
            {
                if (_playCompletionSource is null || e.Cancelled) return;
                _playCompletionSource.TrySetResult(true);
                _playCompletionSource = null;
                callbackToInvoke = _finishedCallback;
                _finishedCallback = null;
            }

            callbackToInvoke?.Invoke();
        }

        /// <summary>
        /// Must run under the lock. A null completion source means idle, so nothing is cancelled
        /// and null is returned.
        /// </summary>
        private Action StopCurrentInternal()
        {
            if (_playCompletionSource is null)
                return null;

            _playCompletionSource.TrySetResult(true);
            _playCompletionSource = null;

            Action callback = _finishedCallback;
            _finishedCallback = null;

            try
            {
                // Cancelling raises SpeakCompleted with Cancelled set, which OnSpeakCompleted
                // ignores; failures here are swallowed.
                _speechSynthesizer?.SpeakAsyncCancelAll();
            }
            catch { /* best effort: синтезатор уже остановлен */ }

            // The next voice selection and SpeakAsync start only once the synthesizer reports
            // Ready or the timeout passes.
            WaitForSynthesizerToStop();
            return callback;
        }

        private void WaitForSynthesizerToStop()
        {
            var stopWatch = Stopwatch.StartNew();
            // Polls about every millisecond. After five seconds it returns even if the synthesizer
            // is still busy.
            while (_speechSynthesizer.State != SynthesizerState.Ready &&
                   stopWatch.Elapsed < SynthesizerStopTimeout)
            {
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// NoInlining keeps this body a separate call, so its failures surface at the call inside
        /// the constructor's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeSpeechSynthesizer()
        {
            _speechSynthesizer = new SpeechSynthesizer();
            _speechSynthesizer.SpeakCompleted += OnSpeakCompleted;
            // If this throws, the subscribed synthesizer stays assigned until the constructor's
            // catch sets the field to null.
            _speechSynthesizer.SetOutputToDefaultAudioDevice();
        }
    }
}
