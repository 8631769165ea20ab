using Avalonia.Collections;

namespace TradeApp.TradingSystem.Exchanges;

/// <summary>
/// Stores configured exchange proxies and provides lookup helpers for UI workflows.
/// </summary>
internal sealed class ExchangeProxyStorage : AvaloniaList<ExchangeProxy>
{
	/// <summary>
	/// Finds a proxy by identifier or, when the value is not a valid GUID, by host.
	/// </summary>
	public ExchangeProxy? this[string strId] 
	{
		get
		{
			// Null, empty or whitespace input never matches any proxy.
			if (string.IsNullOrWhiteSpace(strId)) return null;

			// When parsing fails, guidId is Guid.Empty and host matching is used.
			var notGuid = !Guid.TryParse(strId, out var guidId);
			foreach (var proxy in this)
			{
				// Because && binds tighter than ||, the ID comparison runs for every proxy whether
				// or not the input was a GUID; host matching is ordinal and case-sensitive, and
				// the first match in list order wins.
				if (notGuid && proxy.Host.Equals(strId, StringComparison.Ordinal) || proxy.ID.Equals(guidId))
					return proxy;
			}

			return null;
		}
	}
}
