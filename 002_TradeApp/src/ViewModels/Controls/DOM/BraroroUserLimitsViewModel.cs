/*
 * Turns the limits held by a BraroroUserLimitsService into three display strings for DOM alert
 * hints and keeps them current. The constructor subscribes to the service's PropertyChanged and
 * the localizer's OnLanguageChanged, then fills the strings once. Both handlers go through
 * RuntimePost, which moves the work to the Avalonia UI thread. There UpdateTexts rebuilds the
 * strings and raises change notifications for all three properties.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Threading;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.TradingSystem.Braroro;

namespace TradeApp.ViewModels.Controls.DOM
{
    /// <summary>
    /// Exposes account-owned Braroro limits for DOM alert hints.
    /// </summary>
    internal sealed class BraroroUserLimitsViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Limit provider.
        /// </summary>
        private readonly BraroroUserLimitsService mService;

        /// <summary>
        /// Disposal flag.
        /// </summary>
        private bool mDisposed;

        /// <summary>
        /// Mobile notification hint.
        /// </summary>
        private string mMobileNotificationHint = string.Empty;

        /// <summary>
        /// Mobile notification disable hint.
        /// </summary>
        private string mMobileNotificationDisableHint = string.Empty;

        /// <summary>
        /// Limit summary.
        /// </summary>
        private string mSummary = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="BraroroUserLimitsViewModel"/> class.
        /// </summary>
        internal BraroroUserLimitsViewModel(BraroroUserLimitsService service)
        {
            this.mService = service;
            this.mService.PropertyChanged += this.Service_PropertyChanged;
            ProgramCore.Localizer.OnLanguageChanged += this.Localizer_OnLanguageChanged;
            // Fills the strings immediately; until then every property returns the empty initial
            // value.
            this.UpdateTexts();
        }

        public string MobileNotificationHint => this.mMobileNotificationHint;

        public string MobileNotificationDisableHint => this.mMobileNotificationDisableHint;

        public string Summary => this.mSummary;

        /// <summary>
        /// Stops observing the limit provider.
        /// </summary>
        public void Dispose()
        {
            // The flag is set before unsubscribing, so a RuntimePost already queued on the
            // dispatcher returns without reading the service.
            this.mDisposed = true;
            this.mService.PropertyChanged -= this.Service_PropertyChanged;
            ProgramCore.Localizer.OnLanguageChanged -= this.Localizer_OnLanguageChanged;
        }

        private void Service_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change of Limits matters; other property names, including a null name, are
            // ignored.
            if (string.Equals(e.PropertyName, nameof(BraroroUserLimitsService.Limits), StringComparison.Ordinal))
            {
                this.RuntimePost();
            }
        }

        private void Localizer_OnLanguageChanged(object? sender, string e)
        {
            this.RuntimePost();
        }

        private void RuntimePost()
        {
            if (this.mDisposed)
            {
                return;
            }

            // Off the UI thread the method posts itself and returns, and the posted call checks
            // the disposed flag again before building the texts.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(this.RuntimePost);
                return;
            }

            this.UpdateTexts();
        }

        private void UpdateTexts()
        {
            if (this.mDisposed)
            {
                return;
            }

            var limits = this.mService.Limits;
            // The lifted comparison is false when Limits is null or CrossingLimit is negative, so
            // then no counter is appended. With CrossingsCreated 3 and CrossingLimit 10 both hints
            // end in " (3/10)".
            var trackedCounter = limits?.CrossingLimit >= 0
                ? string.Format(CultureInfo.InvariantCulture, " ({0}/{1})", limits.CrossingsCreated, limits.CrossingLimit)
                : string.Empty;

            this.mMobileNotificationHint = ProgramCore.Localizer["SignalMobileNotification"] + trackedCounter;
            this.mMobileNotificationDisableHint = ProgramCore.Localizer["SignalMobileNotificationDisable"] + trackedCounter;

            var storedSummary = limits?.SignalLimit >= 0
                ? string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer["SignalStoredLimitFormat"], limits.SignalsCreated, limits.SignalLimit)
                : string.Empty;

            var trackedSummary = limits?.CrossingLimit >= 0
                ? string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer["SignalTrackedLimitFormat"], limits.CrossingsCreated, limits.CrossingLimit)
                : string.Empty;

            // With both parts present the result is "stored · tracked", with one present only that
            // part, and with neither an empty string.
            this.mSummary = string.IsNullOrEmpty(storedSummary)
                ? trackedSummary
                : string.IsNullOrEmpty(trackedSummary)
                    ? storedSummary
                    : $"{storedSummary} · {trackedSummary}";

            // The properties have no setters, so these notifications are how bound views learn of
            // the new texts.
            this.RaisePropertyChanged(nameof(this.MobileNotificationHint));
            this.RaisePropertyChanged(nameof(this.MobileNotificationDisableHint));
            this.RaisePropertyChanged(nameof(this.Summary));
        }
    }
}
