/*
 * Talks to the Braroro messages endpoints with signed requests that use signature version V1. One
 * call fetches the message list with a GET request and deserializes the UTF-8 JSON body. The
 * others post to the read endpoint to mark messages as read. Each call creates and disposes its
 * own multi-endpoint client. No exception escapes: any exception is logged under the same
 * notification and turned into null or false.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK;

namespace TradeApp.TradingSystem.Braroro;

internal static class BraroroMessagesService
{
	internal static async Task<BraroroMessagesResponse?> LoadMessagesAsync(
		string servicePublicKey,
		string serviceSecretKey,
		CancellationToken cancellationToken = default)
	{
		try
		{
			using var apiClient = new BraroroMultiEndpointApiClient();
			using var response = await apiClient.SendSignedAsync(
				defaultURL: "/v2/messages/",
				queryParamsStr: string.Empty,
				servicePublicKey: servicePublicKey,
				serviceSecretKey: serviceSecretKey,
				method: HttpMethod.Get,
				signatureVersion: BraroroSignatureVersion.V1,
				cancellationToken: cancellationToken).ConfigureAwait(false);

			// A null response or a non-success status both fall through to the null return, so
			// callers cannot tell them apart.
			if (response?.IsSuccessStatusCode == true)
			{
				var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
				// SpanJson deserializes straight from the UTF-8 bytes, without first decoding them
				// into a string.
				var responseFromJson = JsonSerializer.Generic.Utf8.Deserialize<BraroroMessagesResponse>(bytes);
				return responseFromJson;
			}

			return null;
		}
		catch (Exception ex)
		{
			LogManager.Logging(AppNotification.BraroroMessagesException, ex);
			return null;
		}
	}

	internal static Task<bool> ReadMessagesAsync(
		string servicePublicKey,
		string serviceSecretKey,
		CancellationToken cancellationToken = default)
	{
		// Delegates to the overload below, passing a null message id.
		return ReadMessagesAsync(
			messageUuid: null,
			servicePublicKey: servicePublicKey,
			serviceSecretKey: serviceSecretKey,
			cancellationToken: cancellationToken);
	}

	internal static async Task<bool> ReadMessagesAsync(
		Guid? messageUuid,
		string servicePublicKey,
		string serviceSecretKey,
		CancellationToken cancellationToken = default)
	{
		try
		{
			using var apiClient = new BraroroMultiEndpointApiClient();
			using var response = await apiClient.SendSignedAsync(
				defaultURL: "/v2/messages/read",
				queryParamsStr: string.Empty,
				servicePublicKey: servicePublicKey,
				serviceSecretKey: serviceSecretKey,
				method: HttpMethod.Post,
				signatureVersion: BraroroSignatureVersion.V1,
				cancellationToken: cancellationToken).ConfigureAwait(false);

			// True only when a response exists and its status code is 2xx.
			return response?.IsSuccessStatusCode == true;
		}
		catch (Exception ex)
		{
			LogManager.Logging(AppNotification.BraroroMessagesException, ex);
			return false;
		}
	}
}
