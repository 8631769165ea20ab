/*
 * Drives the update dialog through three states (information, download and error), and every state
 * change re-raises the visibility, height and caption properties bound to it. The update command
 * streams the package from the update manager's download URL into its update file, using the
 * instance's HttpClient and a Progress<double> that feeds the Progress property. When the download
 * succeeds, it records the updating state, calls Update, and hides or closes the owner depending
 * on whether the dialog was shown at startup. Cancel signals the shared token source during a
 * download and always dismisses the owner with a false result.
 */
using ReactiveUI;
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Controls;
using TradeApp.Windows;
using Braroro.Utils;

namespace TradeApp.ViewModels
{
    internal sealed partial class UpdateWindowViewModel : ViewModelBase, IDisposable
    {
        #region Constants, fields, delegates, events, enums


        /// <summary>
        /// Owning window, dismissed through Hide or Close with a bool result: true after a
        /// successful update, false when the user cancels.
        /// </summary>
        private readonly UpdateWindow _owner;
        /// <summary>
        /// Created once per instance; its token is passed to the download, and Cancel signals it
        /// only while a download runs.
        /// </summary>
        private readonly CancellationTokenSource _cts;
        /// <summary>
        /// Chooses Hide over Close and OnStartup over OnWork, both after an update and on cancel.
        /// </summary>
        private readonly bool _isShowingOnStartup;

        /// <summary>
        /// Nullable because it is disposed and set to null both after a download attempt and in
        /// Dispose; the null-conditional calls let both paths run in either order.
        /// </summary>
        private HttpClient? _httpClient;
        /// <summary>
        /// Kept as a field rather than a local so Dispose can release a stream that is still open
        /// mid-download.
        /// </summary>
        private FileStream? _downloadStream;
        /// <summary>
        /// Percentage shown through ProgressText, which formats with N0, so 42.6 is displayed as
        /// "43%".
        /// </summary>
        private double _progress;
        private UpdateState _state;

        private readonly ReactiveUI.ReactiveCommand<Unit, Unit> _cancelCommand;
        private readonly ReactiveUI.ReactiveCommand<Unit, Unit> _updateCommand;
        private readonly ReactiveUI.ReactiveCommand<Unit, Unit> _openChangeLogCommand;

        private HeaderPanelViewModel _headerViewModel;


        #endregion //Constants, fields, delegates, events, enums

        #region Constructor, destructor

        public UpdateWindowViewModel(UpdateWindow owner, bool isShowingOnStartup)
        {
            _owner = owner;

            _cancelCommand = ReactiveUI.ReactiveCommand.Create(Cancel);
            _updateCommand = ReactiveUI.ReactiveCommand.Create(DownloadAndUpdateAsync);
            _openChangeLogCommand = ReactiveUI.ReactiveCommand.Create(OpenUpdateDetailsUrl);
            _headerViewModel = new HeaderPanelViewModel(true, false, false);

            // Restricts the handshake to TLS 1.2 and 1.3 for every request made by this client.
            _httpClient = new HttpClient(new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            });

            _cts = new CancellationTokenSource();
            _isShowingOnStartup = isShowingOnStartup;

            // Opening state shows the version, caption and skip option before any download starts.
            State = UpdateState.Information;
        }

        #endregion //Constructor, destructor

        #region Properties


        /// <summary>
        /// Exact ordinal comparison of full culture names, so "ru" or "ru-ru" gives false.
        /// </summary>
        internal static bool IsRussian => string.Equals(@"ru-RU", ProgramCore.Localizer.Language, StringComparison.Ordinal);
        internal static bool IsEnglish => string.Equals(@"en-US", ProgramCore.Localizer.Language, StringComparison.Ordinal);
        internal static bool IsUkrainian => string.Equals(@"uk-UA", ProgramCore.Localizer.Language, StringComparison.Ordinal);
        internal static bool IsSpanish => string.Equals(@"es-LA", ProgramCore.Localizer.Language, StringComparison.Ordinal);
        /// <summary>
        /// Falls back to an empty string when the update manager reports no version, so bindings
        /// never receive null.
        /// </summary>
        internal static string UpdateVersion => ProgramCore.UpdateManager.UpdateVersion ?? string.Empty;
        internal ReactiveCommand<Unit, Unit> CancelCommand => _cancelCommand;
        internal ReactiveCommand<Unit, Unit> UpdateCommand => _updateCommand;
        internal ReactiveCommand<Unit, Unit> OpenChangeLogCommand => _openChangeLogCommand;
        /// <summary>
        /// The information caption switches to the important variant for required updates; any
        /// state other than the three listed throws.
        /// </summary>
        internal string CaptionTitle => State switch
        {
            UpdateState.Information => ProgramCore.UpdateManager.UpdateRequired ? ProgramCore.Localizer["ImportantUpdateCaption"] : ProgramCore.Localizer["UpdateCaption"],
            UpdateState.Download => ProgramCore.Localizer["UpdateDownloadCaption"],
            UpdateState.Error => ProgramCore.Localizer["UpdateFailedCaption"],
            _ => throw new NotSupportedException(),
        };

        internal double Progress
        {
            get => _progress;
            set
            {
                // ProgressText is re-raised only when the value actually changed, because
                // RaiseAndSetIfChanged reports whether it stored the value.
                if (RaiseAndSetIfChanged(ref _progress, value))
                {
                    RaisePropertyChanged(nameof(ProgressText));
                }
            }
        }
        internal string ProgressText => $"{_progress.ToString(@"N0", CultureInfo.CurrentCulture)}%";
        internal bool IsInformation => State == UpdateState.Information;
        internal bool IsDownload => State == UpdateState.Download;
        internal bool IsError => State == UpdateState.Error;
        /// <summary>
        /// The skip option appears only on the information screen and never for a required update.
        /// </summary>
        internal bool DontAskAgaingVisible => IsInformation && !ProgramCore.UpdateManager.UpdateRequired;
        internal bool IsCancelBtnVisible => !ProgramCore.UpdateManager.UpdateRequired;
        internal bool NotAskAgain
        {
            // Checked when the stored skipped version equals the offered version, compared
            // ordinally.
            get => string.Equals(ProgramCore.ConfigManager.General.SkippedUpdateVersion, ProgramCore.UpdateManager.UpdateVersion, StringComparison.Ordinal);
            set
            {
                // Checking stores the offered version; unchecking stores null, which clears the
                // skip.
                ProgramCore.ConfigManager.UpdateSkippedVersion(value ? ProgramCore.UpdateManager.UpdateVersion : null);
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(DontAskAgaingVisible));
            }
        }

        internal double WindowHeight
        {
            get
            {
                // 145 for download and error, 174 for information with the skip option, 155
                // without; macOS adds 15, so information with the option on macOS gives 189.
                double height = 145;

                if (State == UpdateState.Information)
                {
                    height = DontAskAgaingVisible ? 174 : 155;
                }

                if (ProgramCore.IsMacOS)
                {
                    height += 15;
                }

                return height;
            }
        }
        internal HeaderPanelViewModel HeaderViewModel { get => _headerViewModel; private set => _headerViewModel = value; }
        private UpdateState State
        {
            get => _state;
            set
            {
                // Same-state assignments return early, so no notifications are raised for them.
                if (value == _state)
                {
                    return;
                }

                _state = value;
                RaisePropertyChanged(nameof(IsCancelBtnVisible));
                RaisePropertyChanged(nameof(DontAskAgaingVisible));
                RaisePropertyChanged(nameof(IsInformation));
                RaisePropertyChanged(nameof(IsDownload));
                RaisePropertyChanged(nameof(IsError));
                RaisePropertyChanged(nameof(WindowHeight));
                RaisePropertyChanged(nameof(CaptionTitle));
            }
        }


        #endregion //Properties

        #region IDisposable

        /// <summary>
        /// Releases the client, stream and token source; the client and stream fields are nulled so
        /// the download's finally block and this method never release them twice.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
            _downloadStream?.Dispose();
            _httpClient = null;
            _downloadStream = null;
            _cts?.Dispose();
        }

        #endregion //IDisposable

        #region Logic


        /// <summary>
        /// A download runs once per command invocation; cancellation and errors return without
        /// calling Update, and only a finished download reaches the install step in the finally
        /// block.
        /// </summary>
        private async void DownloadAndUpdateAsync()
        {
            // Progress<T> raises ProgressChanged on the synchronization context captured when it
            // is constructed.
            var progress = new Progress<double>();
            string url = ProgramCore.UpdateManager.UpdateDownloadUrl;
            string filename = ProgramCore.UpdateManager.UpdateFile;
            var token = _cts.Token;
            bool isCompleted = false;

            progress.ProgressChanged += ProgressChanged;
            // Switching to download before any I/O shows the progress view while the file is being
            // created.
            State = UpdateState.Download;

            try
            {
                try
                {
                    // FileMode.Create truncates any earlier file of the same name, and
                    // FileShare.None locks it until the stream is disposed.
                    _downloadStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None);
                    // ConfigureAwait(true) resumes on the captured context, so the later state
                    // changes and window calls run there.
                    await _httpClient!.DownloadDataAsync(url, _downloadStream, progress, token).ConfigureAwait(true);
                    isCompleted = true;
                }
                catch (TaskCanceledException) when (token.IsCancellationRequested)
                {
                    // Counted as a user cancel only when this instance's token was signalled; a
                    // TaskCanceledException from another source falls through to the general
                    // handler and shows the error state.
                    ProgramCore.LogManager.Logging(AppNotification.UpdateCanceledByUser);
                }
                catch (Exception e)
                {
                    // Any other failure switches to the error view and logs the exception.
                    UpdateFailed(e);
                }
            }
            finally
            {
                // Releasing the stream before Update closes and unlocks the downloaded file.
                _httpClient?.Dispose();
                _downloadStream?.Dispose();
                _httpClient = null;
                _downloadStream = null;

                progress.ProgressChanged -= ProgressChanged;

                // False after a cancel or an exception, so those paths only clean up.
                if (isCompleted)
                {
                    // Set before calling Update.
                    ProgramCore.UpdateManager.UpdatingState = _isShowingOnStartup ? AppUpdatingState.OnStartup : AppUpdatingState.OnWork;
                    if (ProgramCore.UpdateManager.Update())
                    {
                        ProgramCore.LogManager.Logging(AppNotification.UpdateDownloaded, ProgramCore.UpdateManager.UpdateVersion);
                        if (_isShowingOnStartup)
                        {
                            _owner.Hide(true);
                        }
                        else
                        {
                            _owner.Close(true);
                        }
                    }
                    else
                    {
                        // Update returning false shows the error view with no exception logged.
                        UpdateFailed();
                    };
                }
            }
        }

        /// <summary>
        /// Passing no exception changes the view only; an exception is logged in addition.
        /// </summary>
        private void UpdateFailed(Exception? exception = null)
        {
            State = UpdateState.Error;
            if (exception is not null)
            {
                ProgramCore.LogManager.Logging(AppNotification.UpdateDownloadingException, exception);
            }
        }

        private void ProgressChanged(object? sender, double e)
        {
            Progress = e;
        }

        private void Cancel()
        {
            // The token is signalled only during a download; in the other states the window is
            // simply dismissed.
            if (IsDownload)
            {
                _cts?.Cancel();
            }

            if (_isShowingOnStartup)
            {
                _owner.Hide(false);
            }
            else
            {
                _owner.Close(false);
            }
        }

        private void OpenUpdateDetailsUrl()
        {
            // Blank or missing URLs are ignored, so the command does nothing in that case.
            if (!string.IsNullOrWhiteSpace(ProgramCore.UpdateManager.UpdateDetailsUrl))
            {
                HttpUtility.OpenUrl(ProgramCore.UpdateManager.UpdateDetailsUrl);
            }
        }


        #endregion //Logic
    }
}
