/*
 * Runs the two-step approval that registers a freshly generated agent key for a user's wallet on
 * the Aster futures API. GetApprovePayloadAsync creates the agent, takes a nonce from the server
 * time and returns EIP-712 ApproveAgent typed data for the wallet to sign.
 * ApproveAgentOnExchangeAsync then posts the same values plus that signature and, on success,
 * writes the wallet and agent keys into the user's credentials. Both calls share the agent,
 * wallet, nonce and expiry fields, so they must run in that order on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nethereum.Util;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Utils;
using Network = TradeApp.Models.TradingSystem.Enums.NetworkType;

namespace TradeApp.TradingSystem.Exchanges.Aster
{
	internal sealed class AsterWalletAuthService : IWalletAuthService
	{
		private const string BuilderWalletAddress = "0x1234567890AbcdEF1234567890aBcdef12345678";

		/// <summary>
		/// Set by GetApprovePayloadAsync and read by ApproveAgentOnExchangeAsync; it is null until
		/// the payload has been built.
		/// </summary>
		private AsterAgent _agentCredentials;
		private string _walletAddress = string.Empty;
		private long _nonce;
		private long _expired;
		/// <summary>
		/// Chain ID chosen by the constructor. It goes into both the signed domain and the
		/// signatureChainId request parameter, so the two always agree.
		/// </summary>
		private readonly long _chainID;
		private static readonly string _builderAddress;
		private static readonly string _maxFeeRate = "0.001";
		private static readonly string _feeRate = "0.0001";

		/// <summary>
		/// BNB maps to 56, ETH to 1 and ARB to 42161; any other network value leaves _chainID at
		/// its default of 0.
		/// </summary>
		public AsterWalletAuthService(Network network)
		{
			switch (network)
			{
				case Network.BNB:
					this._chainID = 56;
					break;
				case Network.ETH:
					this._chainID = 1;
					break;
				case Network.ARB:
					this._chainID = 42161;
					break;
			}
		}

		public static string BuilderAddress => _builderAddress;

		public static string BuliderMaxFeeRate => _maxFeeRate;

		public static string CurrentFeeRate => _feeRate;

		static AsterWalletAuthService()
		{
			// Normalized once to its EIP-55 checksum form, used by both the signed message and
			// the request.
			_builderAddress = AddressUtil.Current.ConvertToChecksumAddress(BuilderWalletAddress);
		}

		/// <summary>
		/// Each call creates a new agent and overwrites the shared state, so a signature over an
		/// earlier payload no longer matches what ApproveAgentOnExchangeAsync sends. The expiry is
		/// one year from now, in Unix milliseconds.
		/// </summary>
		public async Task<string> GetApprovePayloadAsync(string walletAddress)
		{
			this._agentCredentials = AsterAgent.Create();
			this._walletAddress = walletAddress;

			this._nonce = await GetServerNonceAsync().ConfigureAwait(false);

			DateTimeOffset dateTimeOffset = DateTimeOffset.UtcNow;
			dateTimeOffset = dateTimeOffset.AddYears(1);

			this._expired = dateTimeOffset.ToUnixTimeMilliseconds();

			var payloadObject = new
			{
				types = new
				{
					EIP712Domain = new[]
					{
						new { name = "name", type = "string" },
						new { name = "version", type = "string" },
						new { name = "chainId", type = "uint256" },
						new { name = "verifyingContract", type = "address" },
					},
					ApproveAgent = new[]
					{
						new { name = "AgentName", type = "string" },
						new { name = "AgentAddress", type = "string" },
						new { name = "IpWhitelist", type = "string" },
						new { name = "Expired", type = "uint256" },
						new { name = "CanSpotTrade", type = "bool" },
						new { name = "CanPerpTrade", type = "bool" },
						new { name = "CanWithdraw", type = "bool" },
						new { name = "Builder", type = "string" },
						new { name = "MaxFeeRate", type = "string" },
						new { name = "BuilderName", type = "string" },
						new { name = "AsterChain", type = "string" },
						new { name = "User", type = "string" },
						new { name = "Nonce", type = "uint256" },
					},
				},
				primaryType = "ApproveAgent",
				domain = new
				{
					name = "AsterSignTransaction",
					version = "1",
					chainId = this._chainID,
					verifyingContract = "0x0000000000000000000000000000000000000000",
				},
				message = new
				{
					AgentName = this._agentCredentials.Name,
					AgentAddress = this._agentCredentials.Address,
					IpWhitelist = string.Empty,
					Expired = this._expired,
					CanSpotTrade = true,
					CanPerpTrade = true,
					CanWithdraw = false,
					Builder = BuilderAddress,
					MaxFeeRate = BuliderMaxFeeRate,
					BuilderName = "Braroro",
					AsterChain = "Mainnet",
					User = walletAddress,
					Nonce = this._nonce,
				},
			};

			// The typed data is serialized as a one-element JSON array wrapping the object.
			return JsonConvert.SerializeObject(new[]
			{
				payloadObject,
			});
		}

		/// <summary>
		/// Sends every approval field as a query string on a POST. The values must equal those in
		/// the signed payload, so the flags, builder fields and chain name mirror the message built
		/// earlier.
		/// </summary>
		public async Task<bool> ApproveAgentOnExchangeAsync(IExchange exchange, IUserConnectionSettings settings, string walletSignature)
		{
			using HttpClient httpClient = HttpUtility.Create(null, exchange.Proxy);
			using HttpRequestMessage request = new(HttpMethod.Post, AsterConsts.DefaultFuturesRESTUrl + "/fapi/v3/approveAgent?" + string.Join('&', new Dictionary<string, object>(StringComparer.Ordinal)
			{
				{ "agentName", this._agentCredentials.Name },
				{ "agentAddress", this._agentCredentials.Address },
				{ "ipWhitelist", string.Empty },
				{ "expired", this._expired },
				{ "canSpotTrade", "True" },
				{ "canPerpTrade", "True" },
				{ "canWithdraw", "False" },
				{ "builder", BuilderAddress },
				{ "maxFeeRate", BuliderMaxFeeRate },
				{ "builderName", "Braroro" },
				{ "asterChain", "Mainnet" },
				{ "user", this._walletAddress },
				{ "nonce", this._nonce },
				{ "signature", walletSignature },
				{ "signatureChainId", this._chainID.ToString(CultureInfo.InvariantCulture) },
				{ "recvWindow", "90000" },
			}.Select(p => $"{p.Key}={p.Value}")));

			// The body is empty; all parameters travel in the URL.
			request.Content = new StringContent(string.Empty, Encoding.UTF8, "application/x-www-form-urlencoded");
			request.Headers.Add("User-Agent", ProgramCore.UserAgent);

			using HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);

			// On success the agent's address is stored as the API key and its private key as the
			// API secret, alongside the user's wallet address.
			if (response.IsSuccessStatusCode)
			{
				settings.Credential.PublicWallet = this._walletAddress;
				settings.Credential.APIKey = this._agentCredentials.Address;
				settings.Credential.APISecret = this._agentCredentials.PrivateKey;
				return true;
			}

			// Any exception in the try, whether from deserializing the error body or from
			// ProcessException, falls through to logging the raw response text instead.
			try
			{
				var rawError = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
				var jsonError = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<AsterAPIException>(rawError);

				DefaultRestException restException = new(string.Empty, new HttpRequestException())
				{
					ApiException = jsonError,
				};

				restException.ProcessException(global::Braroro.Enums.ExchangeType.Aster, global::Braroro.Enums.SymbolType.Spot);
			}
			catch 
			{
				string error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				ProgramCore.LogManager.Logging(AppNotification.UnknownConnectionException, new HttpRequestException(error));
			}

			// This is reached only after a failed status, so it returns false.
			return response.IsSuccessStatusCode;
		}

		/// <summary>
		/// Uses the exchange server time as the nonce, in Unix milliseconds times 1000; for
		/// example, 1,234 ms becomes 1,234,000. If the request fails or exceeds the 15-second
		/// timeout, the local UTC clock is used the same way.
		/// </summary>
		private async Task<long> GetServerNonceAsync()
		{
			var proxy = TradingCore.ExchangeStorage[global::Braroro.Enums.ExchangeType.Aster].Proxy;
			var client = HttpUtility.Create(null, proxy);

			using AsterApiRestService restClient = new AsterApiRestService(client, global::Braroro.Enums.SymbolType.Future, proxy != null);
			using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

			try
			{
				var time = await restClient.SendPublicAsync<AsterServerTime>("/fapi/v3/time", HttpMethod.Get, cts.Token).ConfigureAwait(false);

				return ((DateTimeOffset)time.ServerTime).ToUnixTimeMilliseconds() * 1000;
			}
			catch
			{
				return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;
			}
		}
	}
}
