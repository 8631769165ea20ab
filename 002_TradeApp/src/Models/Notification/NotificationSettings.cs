using Braroro.Enums;

using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Models.Notification;

/// <summary> A notification settings. </summary>
internal readonly struct NotificationSettings
{
	/// <summary> Initializes a new instance of the <see cref="NotificationSettings"/> class. </summary>
	/// <param name="type">Notification type.</param>
	public NotificationSettings(NotificationType type)
	{
		// Every property must be assigned in a struct constructor; all optional fields start
		// unset.
		Host = null;
		Expiration = null;

		Type = type;
		Exchange = null;
		KBAnchor = null;
		ShowKBLink = false;
		Symbol = null;
		ErrorCode = null;
	}

	/// <summary>
	/// Each optional argument left null keeps the source value, so a null argument cannot clear a
	/// field that is already set.
	/// </summary>
	private NotificationSettings(
		NotificationSettings source,
		ExchangeType? exchange = null,
		string? kbAnchor = null,
		bool? showKb = null,
		object? errorCode = null,
		Symbol? symbol = null,
		INotifiable? host = null,
		TimeSpan? expiration = null)
	{
		Type = source.Type;
		Exchange = exchange ?? source.Exchange;
		KBAnchor = kbAnchor ?? source.KBAnchor;
		ShowKBLink = showKb ?? source.ShowKBLink;
		ErrorCode = errorCode ?? source.ErrorCode;
		Symbol = symbol ?? source.Symbol;

		// Host and Expiration are kept from the source unless a new value is given.
		Host = host ?? source.Host;
		Expiration = expiration ?? source.Expiration;
	}

	#pragma warning disable SA1600
	#pragma warning restore SA1600

	public ExchangeType? Exchange { get; }
	public string? KBAnchor { get; }
	public bool ShowKBLink { get; }
	public object? ErrorCode { get; }
	public NotificationType Type { get; }
	public INotifiable? Host { get; }
	public Symbol? Symbol { get; }
	public TimeSpan? Expiration { get; }

	#pragma warning restore SA1600

	/// <summary> Create a copy with exchange defined. </summary>
	/// <param name="exchange">Exchange.</param>
	public NotificationSettings WithExchange(ExchangeType? exchange) =>
		exchange != null ? new(this, exchange: exchange) : this;

	/// <summary> Create a copy with host defined. </summary>
	/// <param name="host">Host.</param>
	public NotificationSettings WithHost(INotifiable host) => new(this, host: host);

	/// <summary> Create a copy with knowledge base's link anchor defined. </summary>
	/// <param name="linkAnchor">Link anchor, like "#SomeTitle".</param>
	/// <param name="show">Show the KB link.</param>
	public NotificationSettings WithKBAnchor(string linkAnchor, bool show = true) =>
		new(this, kbAnchor: linkAnchor, showKb: show);

	/// <summary> Create a copy with error code defined. </summary>
	/// <param name="errorCode">Error code as an object. Could be <see cref="Enum"/>.</param>
	public NotificationSettings WithErrorCode(object errorCode) => new(this, errorCode: errorCode);

	/// <summary> Create a copy with symbol defined. </summary>
	/// <param name="symbol">Symbol.</param>
	public NotificationSettings WithSymbol(Symbol symbol) => new(this, symbol: symbol);

	/// <summary> Create a copy with expiration defined. </summary>
	/// <param name="expiration">Expiration.</param>
	public NotificationSettings WithExpiration(TimeSpan? expiration) => new(this, expiration: expiration);
}
