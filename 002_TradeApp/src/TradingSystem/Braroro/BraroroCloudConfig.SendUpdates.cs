/*
 * Pushes a cloud-config change to the server, using the socket when it reports Connected and
 * otherwise a signed REST call run through a retry pipeline. Each entry point captures the
 * operation generation and network scope at the start and compares them after awaits, so results
 * that arrive for a replaced session are dropped. The updateRejected, updateAcked and
 * updateUnconfirmed flags are cleared before each send, and the outcome sets them. Most failure
 * paths, and the REST fallback, invalidate the levels snapshot so it is read again.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TradeApp.Core;
using TradeApp.Core.Net;
using TradeApp.Models.Exceptions;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket;
using BraroroCloudConfigAction = TradeApp.Models.TradingSystem.Enums.BraroroCloudConfigAction;

namespace TradeApp.TradingSystem.Braroro;

internal sealed partial class BraroroCloudConfig
{
    /// <summary>
    /// Returns true when the update went out and was either confirmed or accepted as unconfirmed
    /// (updateUnconfirmed set). Returns false when syncing is off, the session changed, the send
    /// was cancelled or rejected, or it failed. Callers tell these cases apart through the flags.
    /// </summary>
    private async Task<bool> SendCloudConfigUpdate(
        long version,
        BraroroCloudConfigSectionType section,
        BraroroCloudConfigAction action,
        object settingsData,
        PriceLevelSyncJournalEntry? entry = null)
        {
            // IsCurrentSession compares these two values after each await; a mismatch means
            // another operation or account took over while this call was suspended.
            var generation = this._operationGeneration;
            var account = this.CurrentNetworkScope();
            // Linking to the periodic sync token lets stopping periodic sync also abort this send.
            using var cts =
                CancellationTokenSource.CreateLinkedTokenSource(this._periodicSyncCancellation.Token);

            cts.CancelAfter(UpdateTimeout); // общий лимит
            // Clearing the flags here makes them describe only this call.
            this.updateRejected = false;
            this.updateAcked = false;
            this.updateUnconfirmed = false;

            try
            {
                var status = this._socketStatus();

                if (!this.CanSyncLevels)
                    return false;

                if (status == global::Braroro.Enums.ConnectionStatus.Connected)
                {
                    // The ordinal comparer keeps key matching exact and culture-independent.
                    var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["version"] = version,
                        ["section"] = section,
                        ["action"] = action,
                        ["body"] = settingsData
                    };

                    var request = new BraroroSocketRequest("cloud_config.client_update", payload);

                    var wsAck = await this._sendSocketUpdate(section, request, cts.Token)
                        .ConfigureAwait(false);

                    // If the overall timeout fired during the send, this throws to the outer
                    // OperationCanceledException handler, which returns false.
                    cts.Token.ThrowIfCancellationRequested();

                    if (!this.IsCurrentSession(generation, account) || !this.CanSyncLevels)
                        return false;

                    if (wsAck != null)
                    {
                        this.updateAcked = true;

                        // The ack may carry a newer version than the one sent, and only a larger
                        // one is adopted. If version 5 was sent and the ack says 7, 7 is applied;
                        // if it says 5, nothing changes.
                        if (wsAck.Value.NewVersion > version)
                            this.ApplyAckedVersion(section, wsAck.Value.NewVersion);

                        using var wsAckTimeout =
                            CancellationTokenSource.CreateLinkedTokenSource(cts.Token);

                        // This is a separate limit for waiting on server confirmation, linked so
                        // the overall limit still ends the wait.
                        wsAckTimeout.CancelAfter(AckWaitTimeout);

                        try
                        {
                            while (this.IsCurrentSession(generation, account) && this.CanSyncLevels)
                            {
                                wsAckTimeout.Token.ThrowIfCancellationRequested();

                                Task wait;

                                // Checking for confirmation and taking the signal task under the
                                // same gate means a signal raised between the check and the wait
                                // is not lost. The await itself happens outside the lock.
                                using (this._synchronizationGate.EnterScope())
                                {
                                    // With no entry nothing can confirm, so the loop ends only on
                                    // the ack-wait timeout or a session change.
                                    if (entry != null && this.IsConfirmedByServer(entry))
                                        return true;

                                    wait =
                                        this.appliedSignal.Task;
                                }

                                await wait.WaitAsync(wsAckTimeout.Token)
                                    .ConfigureAwait(false);
                            }

                            // Reached only when the session was replaced or syncing was disabled
                            // during the wait.
                            return false;
                        }
                        catch (OperationCanceledException) when (!cts.IsCancellationRequested)
                        {
                            // Only the ack-wait timeout lands here, because overall cancellation
                            // is filtered out and passes to the outer handler. An acked update
                            // with no confirmation still counts as sent, but it is flagged
                            // unconfirmed and the snapshot is dropped so the next read reconciles.
                            if (entry != null && this.IsConfirmedByServer(entry))
                                return true;

                            this.updateUnconfirmed = true;
                            this.InvalidateLevelsSnapshot();
                            return true;
                        }
                    }

                    // Without an ack, the journal entry may still already be confirmed by server
                    // state.
                    if (entry != null && this.IsConfirmedByServer(entry))
                    {
                        this.updateAcked = true;
                        return true;
                    }

                    this.updateUnconfirmed = true;
                    this.InvalidateLevelsSnapshot();
                    return true;
                }

                // The socket is not connected, so the cached levels are discarded and REST is used
                // instead.
                this.InvalidateLevelsSnapshot();

                return await this.SendSingleUpdateViaRestAsync(version, section, action,
                    settingsData, generation, account, cts.Token).ConfigureAwait(false);
            }
            catch (BraroroCloudConfigRejectedException vccRx)
            {
                // A rejection that belongs to a stale session changes no state and only yields
                // false.
                if (this.IsCurrentSession(generation, account))
                {
                    this.updateRejected = true;
                    this.InvalidateLevelsSnapshot();

                    // A limit rejection drops the cached user limits so they are fetched again.
                    if (vccRx.IsLimitExceeded)
                        this._LK.UserLimits.Invalidate();

                    this.SetSynchronizationError(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
                    ProgramCore.LogManager.Logging(Models.Notification.AppNotification.CloudConfigException, vccRx);
                }
                return false;
            }
            catch (OperationCanceledException)
            {
                // Covers the overall timeout and periodic sync cancellation.
                this.InvalidateLevelsSnapshot();
                return false;
            }
            catch (Exception ex)
            {
                this.InvalidateLevelsSnapshot();
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.CloudConfigException, ex);
                return false;
            }
        }

        /// <summary>
        /// Wraps one action into a single-item list for the batch REST path.
        /// </summary>
        private async Task<bool> SendSingleUpdateViaRestAsync(long version,
        BraroroCloudConfigSectionType section, BraroroCloudConfigAction action,
        object? settingsData, int generation, string account,
        CancellationToken cancellationToken)
        {
            var updates = new List<BraroroCloudConfigUpdateItem>
            {
                new()
                {
                    Action = action,
                    SettingsData = settingsData
                }
            };

            return await this.SendCloudConfigUpdatesViaRestAsync(version, section,
                updates, generation, account, cancellationToken).ConfigureAwait(false);
        }


        private async Task<bool> SendCloudConfigUpdatesViaRestAsync(
        long version,
        BraroroCloudConfigSectionType section,
        List<BraroroCloudConfigUpdateItem> updates,
        int generation,
        string account,
        CancellationToken cancellationToken,
        bool initializing = false)
        {
            // One config entry for the section carries every update under a single version.
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["configs"] = new List<BraroroCloudConfigClientUpdateRequest>
                {
                    new()
                    {
                        Section = section,
                        Version = version,
                        Data = updates.ToArray()
                    }
                }
            };

            // The credentials are read once so every retry signs with the same keys, even if they
            // change meanwhile.
            var apiKey = this.ApiKey;
            var secretKey = this.SecretKey;
            // One request id is shared by all retries so their diagnostics can be correlated.
            var requestId = Guid.NewGuid();

            // StrongBox lets the attempt counter persist across repeated executions of the retry
            // lambda.
            var attempt = new StrongBox<int>();
            var response = await PollyPolicies.CloudConfigRestFallbackPipeline.ExecuteAsync(async ct =>
                await this.TrySendCloudConfigUpdatesAsync(generation, account, initializing,
                    apiKey, secretKey, payload, requestId, attempt, ct).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            // A successful pipeline still yields false if updateRejected was set during the send.
            return response && !this.updateRejected;
        }

        /// <summary>
        /// Sends a signed request and logs one diagnostic record per call, whether it succeeds or
        /// throws. The response is returned to the caller, who then owns it.
        /// </summary>
        private static async Task<HttpResponseMessage?> SendSignedWithDiagnosticsAsync(BraroroMultiEndpointApiClient client,
        string endpoint, string query, string apiKey, string secretKey,
        HttpMethod method, Dictionary<string, object>? content, bool failOn400x,
        BraroroSignatureVersion signatureVersion, CancellationToken cancellationToken,
        [CallerMemberName] string? caller = null, int attempt = 0, Guid? requestId = null)
        {
            var startedAt = Stopwatch.GetTimestamp();
            // A caller-supplied id ties the retries together; otherwise each call gets its own id.
            var diagnosticRequestId = requestId ?? Guid.NewGuid();
            HttpResponseMessage? response = null;
            var resultSummary = "no response";
            try
            {
                response = await client
                    .SendSignedAsync(endpoint, query, apiKey, secretKey, method, content,
                    failOn400x, signatureVersion, cancellationToken).ConfigureAwait(false);
                if (response is not null)
                {
                    resultSummary = "accepted";
                    // Only failed responses have their body read, and it is summarized without the
                    // error text.
                    if (!response.IsSuccessStatusCode)
                    {
                        var responseBody = await response.Content.ReadAsByteArrayAsync(
                            cancellationToken).ConfigureAwait(false);
                        resultSummary = BraroroCloudDiagnostics.DescribeResponse(
                            responseBody, apiKey, secretKey, includeErrorText: false);
                    }
                }
                return response;
            }
            catch (Exception exception)
            {
                resultSummary = $"{BraroroCloudDiagnostics.DescribeException(exception)}; " +
                    $"cancellationRequested={cancellationToken.IsCancellationRequested}";
                // The response is disposed before rethrowing because the caller never receives it.
                response?.Dispose();
                throw;
            }
            finally
            {
                // Runs on success and on failure. The status is 0 when no response exists, and the
                // query is appended only when it is non-empty.
                ProgramCore.LogManager.Logging(
                    Models.Notification.AppNotification.CloudRestOutcomeDiagnostic, [
                        diagnosticRequestId, caller, method.Method,
                        string.IsNullOrEmpty(query)
                            ? endpoint
                            : endpoint + "?" + query,
                        attempt, (int?)response?.StatusCode ?? 0,
                        Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
                        resultSummary]);
            }
        }

        private async Task<bool> SendLevelUpdatesViaRestAsync(
        List<BraroroCloudConfigUpdateItem> updates, bool initializing = false)
        {
            // A null version means the levels are not known yet, so nothing is sent.
            var levelsVersion = this.LevelsVersion;

            if (!this.AllowLevelSync(initializing) || levelsVersion == null)
                return false;

            // Same session capture as the socket path, checked later by the REST sender.
            var startGeneration = this._operationGeneration;
            var startAccount = this.CurrentNetworkScope();

            using var cts =
                CancellationTokenSource.CreateLinkedTokenSource(this._periodicSyncCancellation.Token);

            cts.CancelAfter(UpdateTimeout);
            this.updateRejected = false;
            this.updateAcked = false;
            this.updateUnconfirmed = false;

            // There is no catch here, so cancellation and pipeline exceptions propagate to the
            // caller, unlike in SendCloudConfigUpdate.
            return await this.SendCloudConfigUpdatesViaRestAsync(levelsVersion.Value,
            BraroroCloudConfigSectionType.LEVELS,
            updates, startGeneration, startAccount,
                cts.Token, initializing).ConfigureAwait(false);
        }
    }
