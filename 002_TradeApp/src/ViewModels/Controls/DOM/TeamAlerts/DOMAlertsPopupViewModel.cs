using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Styling;
using ReactiveUI;
using System;
using System.Linq;
using TradeApp.Core;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.TradingSystem.Braroro;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Utils;

namespace TradeApp.ViewModels.Controls.DOM.TeamAlerts
{
    /// <summary>
    /// View model of the DOM team alerts popup.
    /// </summary>
    internal sealed class DOMAlertsPopupViewModel : ViewModelBase
    {
        /// <summary>
        /// DOM view model.
        /// </summary>
        private readonly DomViewModel mOwnerVm;

        /// <summary>
        /// Selected team model backing property.
        /// </summary>
        private BraroroTeam? mSelectedTeam;

        /// <summary>
        /// Flag indicating whether the team selector should be shown backing property.
        /// </summary>
        private bool mShowTeamSelector = false;

        /// <summary>
        /// Command that is used for selecting a team on alert template team dropdown button.
        /// </summary>
        private readonly ReactiveCommand<BraroroTeam, Unit> mSelectAlertTeamCommand;

        /// <summary>
        /// Available alert templates.
        /// </summary>
        private readonly AvaloniaList<BraroroTeamAlertTemplate> mAlertsTemplates = [];
        
        /// <summary>
        /// Teams list that the current subscription level has access to.
        /// </summary>
        private readonly AvaloniaList<BraroroTeam> mTeams = [];

        /// <summary>
        /// Initializes a new instance of the <see cref="DOMAlertsPopupViewModel"/> class.
        /// </summary>
        public DOMAlertsPopupViewModel(DomViewModel ownerVm)
        {
            this.mOwnerVm = ownerVm;
            this.mSelectAlertTeamCommand = ReactiveCommand.Create<BraroroTeam>(this.HandleSelectAlertTeam);
            this.InitTeamSelector();
        }

        /// <summary>
        /// Command that is used for selecting a team on alert template team dropdown button.
        /// </summary>
        public ReactiveCommand<BraroroTeam, Unit> SelectAlertTeamCommand
            => this.mSelectAlertTeamCommand;

        #region Syncing with the owner DOM VM

        /// <summary>
        /// Secondary background brush from the owner VM.
        /// </summary>
        internal SolidColorBrush? ThemeBackground2Brush => this.mOwnerVm.ThemeBackground2Brush;

        /// <summary>
        /// Alpha-1 background brush from the owner VM.
        /// </summary>
        internal SolidColorBrush? ThemeBackgroundAlpha1Brush => this.mOwnerVm.ThemeBackgroundAlpha1Brush;

        /// <summary>
        /// Alpha-2 background brush from the owner VM.
        /// </summary>
        internal SolidColorBrush? ThemeBackgroundAlpha2Brush => this.mOwnerVm.ThemeBackgroundAlpha2Brush;

        /// <summary>
        /// Theme from the owner VM.
        /// </summary>
        internal ThemeVariant DOMTheme => this.mOwnerVm.DOMTheme;

        #endregion

        /// <summary>
        /// Available alert templates.
        /// </summary>
        internal AvaloniaList<BraroroTeamAlertTemplate> AlertsTemplates
            => this.mAlertsTemplates;

        /// <summary>
        /// Teams list that the current subscription level has access to.
        /// </summary>
        internal AvaloniaList<BraroroTeam> Teams
            => this.mTeams;

        /// <summary>
        /// Flag indicating whether the team selector should be shown.
        /// </summary>
        internal bool ShowTeamSelector
        {
            get => this.mShowTeamSelector;
            set => this.RaiseAndSetIfChanged(ref this.mShowTeamSelector, value);
        }

        /// <summary>
        /// Selected team model.
        /// </summary>
        internal BraroroTeam? SelectedTeam
        {
            get => this.mSelectedTeam;
            set
            {
                // Templates are reloaded only on a real change of team, and cleared first so no
                // template of the previous team remains.
                if (this.RaiseAndSetIfChanged(ref this.mSelectedTeam, value))
                {
                    this.AlertsTemplates.Clear();
                    if (this.mSelectedTeam != null)
                    {
                        var templates = TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.AlertsTemplates[this.mSelectedTeam.TeamUuid];
                        foreach (var template in templates)
                        {
                            this.AlertsTemplates.Add(template);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles team selection from the dropdown button.
        /// </summary>
        private void HandleSelectAlertTeam(BraroroTeam team)
        {
            this.SelectedTeam = team;
        }

        /// <summary>
        /// Initializes team selector
        /// </summary>
        private void InitTeamSelector()
        {
            var availableTeams = TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.AvailableTeamsToSend;
            // The selector is shown only with more than one team; the default team is then put
            // first in the list.
            if (availableTeams.Count > 1)
            {
                this.ShowTeamSelector = true;
                this.Teams.Add(BraroroTeams.DefaultBraroroTeam);
                foreach (var team in availableTeams)
                {
                    // The last used team is preselected when its identifier matches exactly.
                    if (string.Equals(team.TeamUuid, ProgramCore.ConfigManager.General.LastUsedBraroroTeam, StringComparison.Ordinal))
                    {
                        this.SelectedTeam = team;
                    }

                    this.Teams.Add(team);
                }

                if (this.SelectedTeam == null)
                {
                    // With no match, the default team at index 0 is selected.
                    this.SelectedTeam = this.Teams[0];
                }
            }
            else
            {
                this.ShowTeamSelector = false;
                if (this.SelectedTeam == null)
                {
                    // Assumes at least one available team; an empty list throws here.
                    this.SelectedTeam = availableTeams[0];
                }
            }
        }
    }
}
