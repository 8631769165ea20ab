/*
 * Holds the client-side state for team alerts: the user's teams, each team's alert presets and the
 * alerts seen so far, and it builds outgoing alert payloads. Initialize wipes that state, fetches
 * teams and, only when the user is approved in at least one team, presets and alert history
 * through three signed GET requests, then applies them through UpdateTeams, UpdatePresets and
 * UpdateAlertsHistory. UpdateTeams recomputes the sendable teams and, outside Initialize, starts a
 * preset refresh, while every preset change rebuilds AlertsTemplates. Send picks target teams and
 * hands a key-value payload to the socket. Initialized becomes true only through RaiseInitialized,
 * which is a separate call from Initialize.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Braroro;

internal sealed class BraroroTeams
{
    /// <summary>
    /// Lookup from team uuid to team, rebuilt by UpdateTeams and read by GetTeam.
    /// </summary>
    private readonly ConcurrentDictionary<string, BraroroTeam> _teams;
    /// <summary>
    /// Team uuid to that team's presets keyed by preset id. Send uses it to find which teams own a
    /// preset, and ProcessInitializedPresets turns it into templates.
    /// </summary>
    private readonly ConcurrentDictionary<string,
        Dictionary<string, BraroroTeamAlertPreset>> _teamsAlertsPresets;
    /// <summary>
    /// Alerts keyed by alert uuid, filled from the fetched history and from RaiseAlert. The first
    /// alert stored under a uuid is kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, BraroroTeamAlert> _childAlerts;
    /// <summary>
    /// Every team from the last update, including teams that cannot send alerts.
    /// BraroroTeamsAvailable reads its count.
    /// </summary>
    private ImmutableList<BraroroTeam> _braroroTeams;
    /// <summary>
    /// True while Initialize runs, so that UpdateTeams called from Initialize does not start a
    /// second preset fetch while Initialize loads presets itself.
    /// </summary>
    private bool _isReInitializingAlertsPresets;
    internal event Action<BraroroTeamAppAlert>? OnAlertReceived;
    internal event Action? OnBraroroTeamsInitialized;
    internal event Action? OnAvailableTeamsChanged;
    /// <summary>
    /// Shared by all instances: Send passes the global settings save through it after each change
    /// of the remembered team.
    /// </summary>
    private static readonly DeferredExecutor _lastUsedTeamSaveExecutor = new(2000);
    /// <summary>
    /// Sentinel uuid that stands for "all teams", both as the remembered team in Send and as the
    /// key of the combined template list in AlertsTemplates.
    /// </summary>
    public static string DefaultTeamUid => Guid.Empty.ToString();

    /// <summary>
    /// Builds a new team object on each access, with a localized title and the sentinel uuid, so
    /// callers do not share one instance.
    /// </summary>
    public static BraroroTeam DefaultBraroroTeam => new()
    {
        Title = ProgramCore.Localizer["TeamAlertsContextMenuAllTeams"],
        IsActive = true,
        TeamUuid = DefaultTeamUid
    };
    public bool Initialized { get; private set; } = false;
    /// <summary>
    /// Only teams whose CanSendAlert is set, recomputed on each UpdateTeams.
    /// </summary>
    internal ImmutableList<BraroroTeam> AvailableTeamsToSend { get; private set; }
    /// <summary>
    /// Team uuid to the templates offered for that team, plus one combined entry under
    /// DefaultTeamUid. It is replaced whole, never edited in place.
    /// </summary>
    internal ImmutableDictionary<string, IEnumerable<BraroroTeamAlertTemplate>> AlertsTemplates { get; private set; }
    internal bool BraroroTeamsAvailable => _braroroTeams.Count > 0;
    /// <summary>
    /// Needs both a sendable team and a prior RaiseInitialized call, because Initialize leaves
    /// Initialized false.
    /// </summary>
    internal bool SendAlertsAvailable => AvailableTeamsToSend.Count > 0 && Initialized;

    public BraroroTeams()
    {
        // Ordinal comparers on every map mean uuids and preset ids match only with exact case.
        _teams = new ConcurrentDictionary<string, BraroroTeam>(StringComparer.Ordinal);
        _teamsAlertsPresets = new ConcurrentDictionary<string,
            Dictionary<string, BraroroTeamAlertPreset>>(StringComparer.Ordinal);
        _childAlerts = new ConcurrentDictionary<string, BraroroTeamAlert>(StringComparer.Ordinal);
        _braroroTeams = ImmutableList<BraroroTeam>.Empty;
        AvailableTeamsToSend = ImmutableList<BraroroTeam>.Empty;
        AlertsTemplates = ImmutableDictionary<string, IEnumerable<BraroroTeamAlertTemplate>>.Empty;
    }

    /// <summary>
    /// Returns true only when all three fetches succeed. Any failure is logged and gives false,
    /// with the state left cleared by ResetTeamData. The flag set next is reset in finally on every
    /// path.
    /// </summary>
    internal async Task<bool> Initialize(BraroroMultiEndpointApiClient client, string servicePublicKey,
        string serviceSecretKey, CancellationTokenSource? cancellationToken)
    {
        _isReInitializingAlertsPresets = true;

        try
        {
            // Clearing first means a failed initialization leaves no teams, presets or alerts from
            // an earlier run.
            ResetTeamData();
            bool success = true;
            BraroroTeam[]? teams = await GetTeamsAsync(client, servicePublicKey,
                serviceSecretKey, cancellationToken).ConfigureAwait(false);
            success &= (teams != null);
            // Presets and history are fetched only for a user approved in at least one team;
            // otherwise empty arrays stand in, so success depends on the teams request alone.
            bool hasApprovedTeam = teams != null && teams.Length > 0 && teams.Any(item => item.UserStatus == BraroroTeamUserStatus.approved);

            BraroroTeamAlertPreset[]? presets = hasApprovedTeam
                ? await GetAlertsPresetsAsync(client, servicePublicKey,
                    serviceSecretKey, cancellationToken).ConfigureAwait(false)
                : Array.Empty<BraroroTeamAlertPreset>();
            success &= (presets != null);

            BraroroTeamAlert[]? alertsHistory = hasApprovedTeam
                ? await GetAlertsHistoryAsync(client, servicePublicKey,
                    serviceSecretKey, cancellationToken).ConfigureAwait(false)
                : Array.Empty<BraroroTeamAlert>();
            success &= (alertsHistory != null);
            if (success)
            {
                // Cancellation is checked only after all requests finish and before any state is
                // applied, so a cancelled run applies nothing; the exception lands in the catch
                // below and the method returns false.
                cancellationToken?.Token.ThrowIfCancellationRequested();

                // Teams go first: UpdatePresets rebuilds templates from the preset map alone, and
                // the history merge depends on neither.
                UpdateTeams(teams!);
                UpdatePresets(presets!);
                UpdateAlertsHistory(alertsHistory!);
            }
            else
            {
                // A null from any fetch turns into this exception, which the catch below logs
                // before the method returns false.
                throw new ConnectionLostException();
            }

            return success;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BraroroTeamsException, ex);
        }
        finally
        {
            _isReInitializingAlertsPresets = false;
        }

        return false;
    }

    internal BraroroTeam? GetTeam(string teamUid)
    {
        return _teams.TryGetValue(teamUid, out BraroroTeam? team) ? team : null;
    }

    internal List<BraroroTeamAlert> GetAlerts()
    {
        return _childAlerts.Values.ToList();
    }

    /// <summary>
    /// The team choice is remembered even for a call that ends up with no target teams. Only the
    /// early return below skips both remembering and sending.
    /// </summary>
    internal void Send(BraroroTeamAlertOptions options)
    {
        Symbol? symbol = options.Symbol;
        BraroroTeamAlertTemplate template = options.Template;
        // A BREAKING alert without a symbol is dropped before anything else, including the
        // remembered-team update.
        if (symbol == null && template.Type == BraroroTeamAlertType.BREAKING)
        {
            return;
        }

        string? teamUuid = options.TeamUId;
        // A null TeamUId is stored as DefaultTeamUid, which switches to all-teams mode for this
        // send and later ones.
        if (!string.Equals(teamUuid, ProgramCore.ConfigManager.General.LastUsedBraroroTeam, StringComparison.Ordinal))
        {
            ProgramCore.ConfigManager.General.LastUsedBraroroTeam = teamUuid ?? DefaultTeamUid;
            _lastUsedTeamSaveExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
        }

        List<string> teamUuids = [];

        // With a specific team remembered, only that team is targeted, whether or not it appears
        // in AvailableTeamsToSend.
        if (!string.Equals(ProgramCore.ConfigManager.General.LastUsedBraroroTeam, DefaultTeamUid, StringComparison.Ordinal))
        {
            teamUuids.Add(ProgramCore.ConfigManager.General.LastUsedBraroroTeam);
        }
        else
        {
            // In all-teams mode with a preset, only sendable teams whose own preset map holds that
            // preset id are targeted. For example, with sendable teams A and B and preset p stored
            // only under A, team_uuids becomes [A]. Without a preset, every sendable team is
            // targeted.
            string? presetId = options.Template.Preset?.Id;
            if (presetId != null)
            {
                foreach (BraroroTeam team in AvailableTeamsToSend)
                {
                    string uuid = team.TeamUuid;
                    if (_teamsAlertsPresets.TryGetValue(uuid, out Dictionary<string, BraroroTeamAlertPreset>? teamPresets)
                        && teamPresets.ContainsKey(presetId))
                    {
                        teamUuids.Add(uuid);
                    }
                }
            }
            else
            {
                teamUuids.AddRange(AvailableTeamsToSend.Select(x => x.TeamUuid));
            }
        }

        // Each call creates a new uuid for the outgoing alert.
        Guid guid =  GuidUtility.GenerateNotCryptoQualityGuid();
        
        Dictionary<string, object> jsonContent = new(StringComparer.Ordinal)
        {
            { "uuid", guid },
            { "team_uuids", teamUuids },
            { "type", template.Type.ToString() }
        };

        if (template.Preset != null)
        {
            jsonContent.Add("preset_id", template.Preset.Id);
        }

        if (symbol != null)
        {
            // Without a preset every field is sent. With a preset, each group of fields is sent
            // only when the preset requires it.
            if (template.Preset == null ||
                template.Preset.IsRequired(BraroroPresetRequiredParam.symbol))
            {
                // The symbol is sent as base and quote joined with no separator, so base BTC and
                // quote USDT give BTCUSDT.
                jsonContent.Add("symbol", symbol.BaseAsset + symbol.QuoteAsset);
                jsonContent.Add("name", symbol.Name);

                // Price, volume and volume_usd are sent together, and only when both price and
                // volume are positive; volume_usd is not checked.
                if (options.Price > 0 && options.Volume > 0)
                {
                    jsonContent.Add("price", options.Price);
                    jsonContent.Add("volume", options.Volume);
                    jsonContent.Add("volume_usd", options.VolumeUsd);
                }
            }
            if (template.Preset == null ||
                template.Preset.IsRequired(BraroroPresetRequiredParam.exchange))
            {
                jsonContent.Add("exchange", ExchangeTypeUtility.GetLK(symbol.Exchange));
            }

            if (template.Preset == null ||
                template.Preset.IsRequired(BraroroPresetRequiredParam.section))
            {
                // Any symbol type other than Spot is reported as futures.
                jsonContent.Add("section", symbol.Type == SymbolType.Spot ? "spot" : "futures");
            }
        }

        if (options.Timeframe != null)
        {
            if (template.Preset == null ||
                template.Preset.IsRequired(BraroroPresetRequiredParam.timeframe))
            {
                jsonContent.Add("timeframe", KlineIntervalTypeUtility.GetLK(options.Timeframe.Value));
            }
        }

        // The payload goes out over the socket; the team lists and templates held here are not
        // changed by sending.
        TradingCore.BraroroLK.BraroroSocket.SendAlert(jsonContent);
    }

    internal void UpdateTeams(BraroroTeam[] newTeams)
    {
        // The lookup is cleared and refilled rather than merged, so teams missing from newTeams
        // drop out.
        _teams.Clear();

        foreach (BraroroTeam team in newTeams)
        {
            // A repeated TeamUuid keeps the first team in the lookup, while _braroroTeams still
            // holds every entry.
            _teams.TryAdd(team.TeamUuid, team);
        }

        _braroroTeams = newTeams.ToImmutableList();
        AvailableTeamsToSend = _braroroTeams.Where(t => t.CanSendAlert).ToImmutableList();

        // Runs after AvailableTeamsToSend is updated, because the preset refresh and the logged
        // count both read it.
        ProcessInitializedTeams();
    }

    internal void UpdatePresets(BraroroTeamAlertPreset[] newPresets)
    {
        // A full replace: presets of teams absent from newPresets are dropped.
        _teamsAlertsPresets.Clear();

        foreach (BraroroTeamAlertPreset preset in newPresets)
        {
            if (!_teamsAlertsPresets.ContainsKey(preset.TeamUuid))
            {
                _teamsAlertsPresets.TryAdd(preset.TeamUuid, new Dictionary<string, BraroroTeamAlertPreset>(StringComparer.Ordinal));
            }

            // Add throws on a repeated preset id within one team, so a duplicate stops the rebuild
            // part-way. Inside Initialize this is caught and logged.
            _teamsAlertsPresets[preset.TeamUuid].Add(preset.Id, preset);
        }

        ProcessInitializedPresets();
    }

    /// <summary>
    /// Replaces one team's presets, taking the team from the first element; all entries are filed
    /// under that team. A repeated preset id keeps the first entry.
    /// </summary>
    internal void UpdatePresetsByTeam(BraroroTeamAlertPreset[] newPresets)
    {
        // An empty array returns at once, because no team can be read from it. This path therefore
        // cannot clear a team's presets.
        if (newPresets.Length == 0)
        {
            return;
        }

        Dictionary<string, BraroroTeamAlertPreset> presets = new(StringComparer.Ordinal);
        foreach (BraroroTeamAlertPreset preset in newPresets)
        {
            presets.TryAdd(preset.Id, preset);
        }

        string teamUuid = newPresets[0].TeamUuid;
        _teamsAlertsPresets[teamUuid] = presets;
        ProcessInitializedPresets();
    }

    /// <summary>
    /// Merges into the existing alerts without clearing; an alert whose uuid is already stored
    /// keeps the stored copy.
    /// </summary>
    internal void UpdateAlertsHistory(BraroroTeamAlert[] alertsHistory)
    {
        foreach (BraroroTeamAlert alert in alertsHistory)
        {
            _childAlerts.TryAdd(alert.Uuid, alert);
        }
    }

    /// <summary>
    /// Listeners are notified before the alert is stored, and they are notified even when its uuid
    /// is already present and the store keeps the earlier alert.
    /// </summary>
    internal void RaiseAlert(BraroroTeamAlert receivedAlert)
    {
        BraroroTeamAppAlert appAlert = new(receivedAlert);
        OnAlertReceived?.Invoke(appAlert);
        _childAlerts.TryAdd(receivedAlert.Uuid, receivedAlert);
    }

    internal void RaiseInitialized()
    {
        Initialized = true;
        OnBraroroTeamsInitialized?.Invoke();
    }

    internal async Task ReInitializePresets(string servicePublicKey, string serviceSecretKey)
    {
        using BraroroMultiEndpointApiClient apiClient = new();

        // When no team can send, an empty collection takes the place of the request. A failed
        // request gives null, and then the current presets are kept.
        var presents =
            AvailableTeamsToSend.Count > 0
            ? await GetAlertsPresetsAsync(apiClient, servicePublicKey, serviceSecretKey).ConfigureAwait(false)
            : [];


        if (presents == null)
        {
            return;
        }

        UpdatePresets(presents);
    }

    /// <summary>
    /// Leaves Initialized false until RaiseInitialized is called again and drops the alert history
    /// as well as the teams and presets.
    /// </summary>
    private void ResetTeamData()
    {
        Initialized = false;
        _childAlerts.Clear();
        _teams.Clear();
        _teamsAlertsPresets.Clear();
        _braroroTeams = _braroroTeams.Clear();
        AvailableTeamsToSend = AvailableTeamsToSend.Clear();
        AlertsTemplates = AlertsTemplates.Clear();
    }

    private void ProcessInitializedTeams()
    {
        if (!_isReInitializingAlertsPresets)
        {
            // The returned task is not awaited, so UpdateTeams returns and raises
            // OnAvailableTeamsChanged before the new presets arrive. Failures inside it are logged
            // by GetAlertsPresetsAsync.
            ReInitializePresets(TradingCore.BraroroLK.ApiKey, TradingCore.BraroroLK.SecretKey).ConfigureAwait(false);
        }

        ProgramCore.LogManager.Logging(AppNotification.BraroroTeamAvailableTeamsCount, AvailableTeamsToSend.Count);
        OnAvailableTeamsChanged?.Invoke();
    }

    /// <summary>
    /// Each team's list is the breaking template, one REGULAR template per preset, then the ticker
    /// template. For example, presets p1 (DEFAULT) and p2 give [breaking, p1, p2, ticker]. The
    /// DefaultTeamUid entry collects breaking, every DEFAULT preset across teams and ticker.
    /// </summary>
    private void ProcessInitializedPresets()
    {
        Dictionary<string, BraroroTeamAlertTemplate> availableAlertsTemplates
        = new Dictionary<string, BraroroTeamAlertTemplate>(StringComparer.Ordinal);
        Dictionary<string, IEnumerable<BraroroTeamAlertTemplate>> presetsByTeams
            = new Dictionary<string, IEnumerable<BraroroTeamAlertTemplate>>(StringComparer.Ordinal);
        availableAlertsTemplates.TryAdd("BREAKING", BraroroTeamAlertTemplate.BreakingTemplate);
        foreach (var teamPresets in _teamsAlertsPresets)
        {
            string teamUuid = teamPresets.Key;
            Dictionary<string, BraroroTeamAlertPreset> alertsPresets = teamPresets.Value;
            
            List<BraroroTeamAlertTemplate> presetsTemplates = new();
            presetsTemplates.Add(BraroroTeamAlertTemplate.BreakingTemplate);
            foreach (BraroroTeamAlertPreset preset in alertsPresets.Values)
            {
                BraroroTeamAlertTemplate newTemplate = new(BraroroTeamAlertType.REGULAR, preset);
                presetsTemplates.Add(newTemplate);

                if (preset.PresetType == BraroroTeamPresetType.DEFAULT)
                {
                    // Keyed by preset id, so a DEFAULT preset id found in several teams appears
                    // once in the combined list, from the first team enumerated.
                    availableAlertsTemplates.TryAdd(preset.Id, newTemplate);
                }
            }

            presetsTemplates.Add(BraroroTeamAlertTemplate.TickerTemplate);
            presetsByTeams.Add(teamUuid, presetsTemplates);
        }

        // The ticker template is added to the combined list after all presets, under a fixed key
        // that no preset id is expected to take.
        availableAlertsTemplates.TryAdd("REGULAR", BraroroTeamAlertTemplate.TickerTemplate);
        presetsByTeams.Add(DefaultTeamUid, availableAlertsTemplates.Values);
        
        // Built in locals and swapped in at once, so readers never see a half-built template map.
        AlertsTemplates = presetsByTeams.ToImmutableDictionary();
    }

    /// <summary>
    /// Returns null on a non-success status, a null response or any exception, which is logged.
    /// Initialize reads that null as failure.
    /// </summary>
    private async Task<BraroroTeam[]?> GetTeamsAsync(BraroroMultiEndpointApiClient client,
        string servicePublicKey, string serviceSecretKey, CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            using CancellationTokenSource cts = (cancellationTokenSource == null)
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            // таймаут целиком (сеть + чтение тела)
            cts.CancelAfter(TimeSpan.FromSeconds(120));

            using HttpResponseMessage? response =
                await client.SendSignedAsync("/v1/teams/", string.Empty,
                    servicePublicKey, serviceSecretKey, HttpMethod.Get, null, false,
                    BraroroSignatureVersion.V1, cts.Token).ConfigureAwait(false);
            // The body is read as bytes and parsed with SpanJson's UTF-8 deserializer, under the
            // same linked token that carries the caller's cancellation and the 120-second limit.
            if (response?.IsSuccessStatusCode == true)
            {
                byte[] bytes = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                return SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroTeam[]>(bytes);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BraroroTeamsException, ex);
        }

        return null;
    }

    /// <summary>
    /// Same request pattern as GetTeamsAsync, on the presets endpoint. Null signals failure to both
    /// Initialize and ReInitializePresets.
    /// </summary>
    private async Task<BraroroTeamAlertPreset[]?> GetAlertsPresetsAsync(BraroroMultiEndpointApiClient client,
        string servicePublicKey, string serviceSecretKey, CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            using CancellationTokenSource cts = (cancellationTokenSource == null)
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            // таймаут целиком (сеть + чтение тела)
            cts.CancelAfter(TimeSpan.FromSeconds(120));

            using HttpResponseMessage? response =
                await client.SendSignedAsync("/v1/teams/alert_presets/", string.Empty,
                    servicePublicKey, serviceSecretKey, HttpMethod.Get, null, false,
                    BraroroSignatureVersion.V1, cts.Token).ConfigureAwait(false);

            if (response?.IsSuccessStatusCode == true)
            {
                byte[] bytes = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                return SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroTeamAlertPreset[]>(bytes);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BraroroTeamsException, ex);
        }

        return null;
    }

    /// <summary>
    /// Same request pattern on the alert history endpoint. The result is merged by
    /// UpdateAlertsHistory without replacing alerts already stored.
    /// </summary>
    private async Task<BraroroTeamAlert[]?> GetAlertsHistoryAsync(BraroroMultiEndpointApiClient client,
        string servicePublicKey, string serviceSecretKey, CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            using CancellationTokenSource cts = (cancellationTokenSource == null)
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            // таймаут целиком (сеть + чтение тела)
            cts.CancelAfter(TimeSpan.FromSeconds(120));

            using HttpResponseMessage? response =
                await client.SendSignedAsync("/v1/teams/alerts/history/", string.Empty,
                    servicePublicKey, serviceSecretKey, HttpMethod.Get, null, false,
                    BraroroSignatureVersion.V1, cts.Token).ConfigureAwait(false);

            if (response?.IsSuccessStatusCode == true)
            {
                byte[] bytes = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                return SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroTeamAlert[]>(bytes);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BraroroTeamsException, ex);
        }

        return null;
    }
}
