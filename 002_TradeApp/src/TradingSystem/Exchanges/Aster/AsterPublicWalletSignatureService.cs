/*
 * Signs request payloads for the exchange with an agent private key, using EIP-712 typed data. The
 * payload string becomes the single msg field of a Message struct under a fixed domain. That
 * structure is serialized to JSON and signed with Nethereum's V4 typed-data signer.
 */
using Nethereum.Signer.EIP712;
using Newtonsoft.Json;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Aster
{
	internal sealed class AsterPublicWalletSignatureService : ISignatureService
	{
		private readonly string _agentPrivateKey;

		public AsterPublicWalletSignatureService(string agentPrivateKey)
		{
			if (string.IsNullOrWhiteSpace(agentPrivateKey))
				throw new AppException(AppNotification.ExchangeAuthEmptyCredentials, nameof(AsterPublicWalletSignatureService));

			this._agentPrivateKey = agentPrivateKey;
		}

		public string Referer => null;

		public string Sign(string payload)
		{
			Eip712TypedDataSigner signer = new();

			// The domain uses the fixed chainId 1666 whatever the network is, unlike the approval
			// payload in AsterWalletAuthService, which takes its chain ID from the network.
			string jsonMessage = JsonConvert.SerializeObject(new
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
					Message = new[]
					{
						new { name = "msg", type = "string" },
					},
				},
				primaryType = "Message",
				domain = new
				{
					name = "AsterSignTransaction",
					version = "1",
					chainId = 1666,
					verifyingContract = "0x0000000000000000000000000000000000000000",
				},
				message = new
				{
					msg = payload,
				},
			});

			return signer.SignTypedDataV4(jsonMessage, new Nethereum.Signer.EthECKey(_agentPrivateKey));
		}
	}
}
