/*
 * Signs Bybit request payloads with HMAC-SHA256 keyed by the UTF-8 bytes of the secret and returns
 * the result as lowercase hex. The constructor throws AppException for a null, empty or whitespace
 * secret. It also copies the Referer from the Bybit exchange in storage.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit;

internal sealed class BybitSignatureService : ISignatureService {

	private readonly byte[] _key;

	private string? _referer;

	public BybitSignatureService(string secretKey) {
		if (String.IsNullOrWhiteSpace(secretKey))
			throw new AppException(AppNotification.ExchangeAuthEmptyCredentials,
				nameof(BybitSignatureService));

		_key = Encoding.UTF8.GetBytes(secretKey);
		Referer = TradingCore.ExchangeStorage[ExchangeType.Bybit].Referer;
	}

	public string? Referer {
		get => _referer;
		private set => _referer = value;
	}
	
	public string Sign(string payload) {
		var messageBytes = Encoding.UTF8.GetBytes(payload);
		// A new HMAC instance is created for each call and disposed when the method ends, so calls
		// share no hashing state.
		using var hmac = new HMACSHA256(_key);
		var hashMessage = hmac.ComputeHash(messageBytes);
		return Convert.ToHexStringLower(hashMessage);
	}
	
}
