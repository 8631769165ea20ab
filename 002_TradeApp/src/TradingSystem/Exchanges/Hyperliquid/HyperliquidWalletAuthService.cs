/*
 * Connects a user's wallet to Hyperliquid in two steps. GetApprovePayloadAsync creates a fresh
 * agent, fetches two nonces and returns a JSON array of two EIP-712 typed-data documents for the
 * wallet to sign: agent approval first, then builder fee approval. ApproveAgentOnExchangeAsync
 * takes the two resulting signatures, joined by a dot, and posts both approval actions to the
 * exchange endpoint at the same time. The agent, the wallet address and both nonces are kept in
 * fields between the two calls, so the signing call must come first on the same instance, and the
 * nonces sent must equal the ones that were signed. On success the wallet address and the agent's
 * key pair are written into the connection credentials.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using SpanJson;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid
{
    /// <summary>
    /// Holds the state of one approval flow. Calling GetApprovePayloadAsync again replaces the
    /// agent and the nonces, so signatures made over an earlier payload no longer match what gets
    /// sent.
    /// </summary>
    internal sealed class HyperliquidWalletAuthService : IWalletAuthService
    {
        /// <summary>
        /// Stays null until GetApprovePayloadAsync runs. Its address later becomes the API key and
        /// its private key the API secret.
        /// </summary>
        private HyperliquidAgent _agent;
        private string _walletAddress;

        /// <summary>
        /// Each nonce is a millisecond timestamp from GetServerTimeAsync. It is signed inside the
        /// typed data and sent again, unchanged, in the matching action.
        /// </summary>
        private long _agentNonce;
        private long _builderNonce;

        public HyperliquidWalletAuthService()
        {
            _walletAddress = string.Empty;
        }
        
        /// <summary>
        /// Returns true only when both responses have a success status, parse as
        /// HyperliquidRestResponse and do not carry status "err". The credentials are changed only
        /// in that case.
        /// </summary>
        public async Task<bool> ApproveAgentOnExchangeAsync(IExchange exchange, IUserConnectionSettings settings, string walletSignature)
        {
            // walletSignature must hold at least two dot-separated parts. The first signs the
            // agent payload and the second the builder fee payload, in the same order as the array
            // from GetApprovePayloadAsync.
            var parts = walletSignature.Split('.');
            var signature1 = parts[0];
            var signature2 = parts[1];

            using var handler = global::Braroro.Utils.HttpUtility.Create(null, exchange.Proxy);

            var successful = true;
            
            // Both requests run at the same time on one client. WhenAll keeps input order, so the
            // agent response is checked first.
            var responses = await Task.WhenAll(new List<Task<HttpResponseMessage>> { 
                ApproveAgent(handler, signature1),  
                ApproveBuilderFee(handler, signature2) }).ConfigureAwait(false);
            
            foreach (var response in responses)
            {
                using var content = response.Content;
                var content2 = await content.ReadAsByteArrayAsync().ConfigureAwait(false);

                // A failed HTTP status stops the loop without logging or notification.
                if (!response.IsSuccessStatusCode)
                {
                    successful = false;
                    break;
                }
                
                HyperliquidRestResponse? response2 = null;
                
                try
                {
                    response2 = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<HyperliquidRestResponse>(content2);
                }
                catch (Exception ex)
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnknownConnectionException, ex);
                }
                
                // A body that cannot be parsed counts as a failure; the parse exception has
                // already been logged above.
                if (response2 == null)
                {
                    successful = false;
                }
                else
                {
                    // The &= keeps a failure in place once it happens. Any status other than "err"
                    // counts as success.
                    successful &= !string.Equals(response2.Status, "err", StringComparison.Ordinal);
                }
                
                if (successful) continue;
                
                // The raw body text decides how the failure is reported. A message about
                // depositing first raises a user notification for this exchange type, and anything
                // else is logged as an exception.
                var response3 = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                
                if (response3.Contains("must deposit before", StringComparison.OrdinalIgnoreCase))
                {
                    var notifySettings = new NotificationSettings
                        (NotificationType.Both)
                            .WithExchange(settings.Type);
                    
                    ProgramCore.Notifier.Publish(AppNotification.HyperliquidAgentBalanceError, notifySettings);
                }
                else
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnknownConnectionException, new HttpRequestException(response3));
                }
                
                // The first failing response ends the loop, so when the agent approval fails the
                // builder response is never inspected.
                break;
            }

            if (successful)
            {
                // PublicWallet gets the address that was passed to GetApprovePayloadAsync, and the
                // agent's keys become the API key and secret.
                settings.Credential.PublicWallet = _walletAddress;
                settings.Credential.APIKey = _agent.Address;
                settings.Credential.APISecret = _agent.PrivateKey;
            }
            
            return successful;
        }
        
        /// <summary>
        /// Creates a new agent and returns a JSON array of two strings, each of them a serialized
        /// typed-data document. Both nonces are set here as a side effect.
        /// </summary>
        public async Task<string> GetApprovePayloadAsync(string walletAddress)
        {
            var approveStrings = new List<string>();
            
            _agent = HyperliquidAgent.Create();
            _walletAddress = walletAddress;
            
            approveStrings.Add(await GetApproveAgentPayloadAsync().ConfigureAwait(false));
            approveStrings.Add(await GetApproveBuilderFeePayloadAsync().ConfigureAwait(false));
            
            return JsonConvert.SerializeObject(approveStrings);
        }
        
        private async Task<string> GetApproveAgentPayloadAsync()
        {
            _agentNonce = await GetServerTimeAsync().ConfigureAwait(false);
            
            var payload = new
            {
                types = new
                {
                    EIP712Domain = new[]
                    {
                        new { name = "name", type = "string" },
                        new { name = "version", type = "string" },
                        new { name = "chainId", type = "uint256" },
                        new { name = "verifyingContract", type = "address" }
                    },
                    HyperliquidTransaction_ApproveAgent = new[]
                    {
                        new { name = "hyperliquidChain", type = "string" },
                        new { name = "agentAddress", type = "address" },
                        new { name = "agentName", type = "string" },
                        new { name = "nonce", type = "uint64" },
                    }
                },
                primaryType = "HyperliquidTransaction:ApproveAgent",
                domain = new { name = "HyperliquidSignTransaction", version = "1", chainId = 42161, verifyingContract = "0x0000000000000000000000000000000000000000" },
                message = new
                { 
                    hyperliquidChain = "Mainnet",
                    agentAddress = _agent.Address,
                    agentName = _agent.Name,
                    nonce = _agentNonce,
                }
            };
            
            // C# member names cannot contain ':', so the type is declared with '_'. The prefix is
            // rewritten after serialization so it matches primaryType and the domain's type
            // naming.
            return JsonConvert.SerializeObject(payload).Replace("HyperliquidTransaction_", "HyperliquidTransaction:", StringComparison.Ordinal);
        }
        
        private async Task<string> GetApproveBuilderFeePayloadAsync()
        {
            // Fetches its own server time after the agent nonce was taken, so the two nonces can
            // differ.
            _builderNonce = await GetServerTimeAsync().ConfigureAwait(false);
            
            var requestData = new
            {
                types = new
                {
                    EIP712Domain = new[]
                    {
                        new { name = "name", type = "string" },
                        new { name = "version", type = "string" },
                        new { name = "chainId", type = "uint256" },
                        new { name = "verifyingContract", type = "address" }
                    },
                    HyperliquidTransaction_ApproveBuilderFee = new[]
                    {
                        new { name = "hyperliquidChain", type = "string" },
                        new { name = "maxFeeRate", type = "string" },
                        new { name = "builder", type = "address" },
                        new { name = "nonce", type = "uint64" }
                    }
                },
                primaryType = "HyperliquidTransaction:ApproveBuilderFee",
                domain = new { name = "HyperliquidSignTransaction", version = "1", chainId = 42161, verifyingContract = "0x0000000000000000000000000000000000000000" },
                message = new
                {
                    hyperliquidChain = "Mainnet",
                    maxFeeRate = "0.02%",
                    builder = TradingCore.ExchangeStorage[ExchangeType.Hyperliquid].Referer,
                    nonce = _builderNonce
                }
            };
            
            // The same '_' to ':' rewrite as the agent payload, so the type key matches
            // primaryType.
            return JsonConvert.SerializeObject(requestData).Replace("HyperliquidTransaction_", "HyperliquidTransaction:", StringComparison.Ordinal);
        }
        
        /// <summary>
        /// Splits a 0x-prefixed hex signature of at least 132 characters into three parts: r is
        /// characters 2–65, s is 66–129, and v is the last two hex digits parsed as an integer. For
        /// example, a signature ending in "1b" gives v = 27.
        /// </summary>
        private static Dictionary<string, object> CreateSignature(string signature)
        {
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "r", string.Concat("0x".AsSpan(), signature.AsSpan(2, 64)) },
                { "s", string.Concat("0x".AsSpan(), signature.AsSpan(66, 64)) },
                { "v", int.Parse(signature.AsSpan(130, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) } // recovery byte
            };
        }
        
        /// <summary>
        /// The action repeats the signed message values (maxFeeRate, builder and nonce), read from
        /// the same sources as the payload, so the exchange can match them against the builder fee
        /// signature.
        /// </summary>
        private async Task<HttpResponseMessage> ApproveBuilderFee(HttpClient client, string signature)
        {
            var action = new
            {
                type = "approveBuilderFee",
                hyperliquidChain = "Mainnet",
                signatureChainId = "0xa4b1",
                maxFeeRate = "0.02%",
                builder = TradingCore.ExchangeStorage[ExchangeType.Hyperliquid].Referer,
                nonce = _builderNonce
            };

            var requestData = new
            {
                action,
                nonce = _builderNonce,
                signature = CreateSignature(signature)
            };

            return await SendPrivate(client, JsonConvert.SerializeObject(requestData)).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Sends the agent approval. agentAddress, agentName and nonce come from the same fields
        /// used to build the signed payload, so they agree with what the wallet signed.
        /// </summary>
        private async Task<HttpResponseMessage> ApproveAgent(HttpClient client, string signature)
        {
            var action = new
            {
                agentAddress = _agent.Address,
                agentName = _agent.Name,
                hyperliquidChain = "Mainnet",
                nonce = _agentNonce,
                signatureChainId = "0xa4b1",
                type = "approveAgent"
            };

            var requestData = new
            {
                action,
                nonce = _agentNonce,
                signature = CreateSignature(signature)
            };

            return await SendPrivate(client, JsonConvert.SerializeObject(requestData)).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks the exchange for its time through an exchangeStatus info request and returns it in
        /// Unix milliseconds. Any exception, including cancellation after 15 seconds, falls back to
        /// the local UTC clock.
        /// </summary>
        private static async Task<long> GetServerTimeAsync()
        {
            var proxy = TradingCore.ExchangeStorage[ExchangeType.Hyperliquid].Proxy;
            var handler = global::Braroro.Utils.HttpUtility.Create(null, proxy);
            using var rest = new HyperliquidRestService(handler, HyperliquidConsts.DefaultBaseRESTUrl, proxy != null);

            TradingCore.GetFastUnixTimeMs();

            var requst = new
            {
                type = "exchangeStatus"
            };

            try
            {

               using var cancellationTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
               
               var timeObj = await rest.SendPublicAsync<HyperliquidServerTime>
                   ("/info", HttpMethod.Post, cancellationTokenSource.Token, null, JsonConvert.SerializeObject(requst)).ConfigureAwait(false);
               
                // ConvertNixDateTime turns the server's timestamp into a DateTime, which is then
                // expressed again as Unix milliseconds for use as a nonce.
                return new DateTimeOffset(DateTimeUtility.ConvertNixDateTime(timeObj.ServerTime)).ToUnixTimeMilliseconds();
            }
            catch
            {
                return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }
        
        /// <summary>
        /// Posts the JSON body as UTF-8 application/json to the base URL plus the exchange path.
        /// The request message is disposed after sending, while the returned response is left to
        /// the caller, which disposes its content.
        /// </summary>
        private static async Task<HttpResponseMessage> SendPrivate(HttpClient client, string paramsDictString)
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, HyperliquidConsts.DefaultBaseRESTUrl + HyperliquidConsts.ExchangeUri);
            message.Content = new StringContent(paramsDictString, System.Text.Encoding.UTF8, "application/json");
            message.Headers.Add("User-Agent", "NodeApp/1.0");
            return await client.SendAsync(message).ConfigureAwait(false);
        }
    }
}
