/*
 * Sends cloud-config changes to the REST endpoint one attempt at a time, either as a POST snapshot
 * of the levels section or as a PUT of section updates. Each attempt increments the caller's
 * shared attempt counter before sending, so an outer retry loop sees the running count. A true
 * result ends retrying, either after the server's acknowledged versions are applied or after a
 * non-429 client error is reported and flagged as rejected. False means the caller may try again,
 * and a stale session throws OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;

namespace TradeApp.TradingSystem.Braroro
{
	internal sealed partial class BraroroCloudConfig
	{
		/// <summary>
		/// Example: a 200 applies the returned levels version and returns true, a 404 sets rejected
		/// and returns true, and a 429, a 503 or a null response returns false.
		/// </summary>
		private async ValueTask<bool> TrySendSnapshotAsync(
			int generation,
			string account,
			List<BraroroPriceLevelConfig>? levels,
			string apiKey,
			string? secretKey,
			Dictionary<string, object> parameters,
			Guid requestId,
			StrongBox<int> attempt,
			StrongBox<bool> rejected,
			CancellationToken ct)
		{
			// When levels are supplied, the send is dropped while device sync is off; a null
			// levels list skips that check.
			if (!IsCurrentSession(generation, account) || levels != null && !IsDeviceSyncEnabled)
				throw new OperationCanceledException(ct);

			var api = GetApiClient();
			var urlPath = "/v1/terminal/cloud_config/";

			byte[] data = [];

			HttpResponseMessage? responseMessage = await SendRequestAsync(
					api,
					urlPath,
					null,
					apiKey,
					secretKey,
					HttpMethod.Post,
					parameters,
					false,
					BraroroSignatureVersion.V1,
					ct,
					requestId,
					++attempt.Value,
					"UploadCloudConfigSnapshotOfTypeAsync").ConfigureAwait(false);
			try
			{
				// The body is read before the status check so that a rejection report can include
				// it.
				if (responseMessage != null)
					data = await responseMessage.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

				// Rechecked after the awaits, since the generation or account may have moved on
				// during the round trip.
				if (!IsCurrentSession(generation, account))
					throw new OperationCanceledException(ct);

				if (responseMessage?.IsSuccessStatusCode == true)
				{
					ct.ThrowIfCancellationRequested();
					if (!IsCurrentSession(generation, account))
						throw new OperationCanceledException(ct);

					var settingsResponse = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroCloudConfigSettingsResponse>(data);
					ApplyLevelsVersion(BraroroCloudConfigSectionType.LEVELS, settingsResponse);

					return true;
				}

				if (responseMessage != null)
				{
					int statusCode = (int)responseMessage.StatusCode;
					// 429 is kept out of this branch so that rate limiting falls through to false
					// and stays retryable.
					if (statusCode >= 400 && statusCode < 500 && responseMessage.StatusCode != HttpStatusCode.TooManyRequests)
					{
						rejected.Value = true;
						ReportFailedResponse(responseMessage, data, generation, account, true);
						return true;
					}
				}
			}
			finally
			{
				// Disposed on every exit path, including the cancellation throws above.
				responseMessage?.Dispose();
			}
			return false;
		}
		/// <summary>
		/// One PUT attempt of individual section changes, with the same true/false retry contract
		/// as the snapshot send. Force is passed to AllowLevelSync at both checks.
		/// </summary>
		private async ValueTask<bool> TrySendCloudConfigUpdatesAsync(
	int generation,
	string account,
	bool force,
	string apiKey,
	string? secretKey,
	Dictionary<string, object> parameters,
	Guid requestId,
	StrongBox<int> attempt,
	CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			if (!IsCurrentSession(generation, account) || !AllowLevelSync(force))
				throw new OperationCanceledException(ct);

			var api = GetApiClient();
			var urlPath = "/v1/terminal/cloud_config/";

			byte[] data = [];

			HttpResponseMessage? responseMessage = await SendRequestAsync(
					api,
					urlPath,
					null,
					apiKey,
					secretKey,
					HttpMethod.Put,
					parameters,
					false,
					BraroroSignatureVersion.V1,
					ct,
					requestId,
					++attempt.Value,
					"SendCloudConfigUpdatesViaRestAsync").ConfigureAwait(false);
			try
			{
				ct.ThrowIfCancellationRequested();
				// Unlike the snapshot path, the session and sync permission are rechecked before
				// the body is read, so a stale response is dropped unread.
				if (!IsCurrentSession(generation, account) || !AllowLevelSync(force))
					throw new OperationCanceledException(ct);

				if (responseMessage != null)
					data = await responseMessage.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

				if (responseMessage?.IsSuccessStatusCode == true)
				{
					ct.ThrowIfCancellationRequested();
					if (!IsCurrentSession(generation, account))
						throw new OperationCanceledException(ct);

					var responses = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BraroroCloudConfigClientUpdateResponse[]>(data);
					// Each acknowledged section version is applied in the order the server
					// returned it.
					foreach (var response in responses)
						ApplyAckedVersion(response.Section, response.NewVersion);

					return true;
				}
				if (responseMessage != null)
				{
					int statusCode = (int)responseMessage.StatusCode;
					if (statusCode >= 400 && statusCode < 500 && responseMessage.StatusCode != HttpStatusCode.TooManyRequests)
					{
						// Recorded on the instance rather than through a StrongBox like the
						// snapshot's rejected flag.
						updateRejected = true;
						if (!IsCurrentSession(generation, account))
							throw new OperationCanceledException(ct);

						ReportFailedResponse(responseMessage, data, generation, account, true);
						return true;
					}
				}
			}
			finally
			{
				responseMessage?.Dispose();
			}
			return false;
		}
	}
}
