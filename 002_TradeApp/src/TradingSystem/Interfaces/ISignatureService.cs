/*
 * Signs a payload string and exposes a Referer value.
 */
using System.Net.Http.Headers;

namespace TradeApp.TradingSystem.Interfaces {
	public interface ISignatureService {
		string Referer { get; }

		string Sign(string payload);
	}
}
