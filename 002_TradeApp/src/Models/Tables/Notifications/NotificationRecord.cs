using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Braroro.Enums;

using TradeApp.TradingSystem;
using TradeApp.ViewModels;

namespace TradeApp.Models.Tables.Notifications;

/// <summary> A notification info record. </summary>
internal class NotificationRecord : ViewModelBase
{
	#pragma warning disable SA1600
	#pragma warning restore SA1600

	private object? _exchangeIcon;
	private DateTime _date;
	private ExchangeType _exchange;
	private string _error;
	private string _id;
	private readonly bool _isBraroro;

	/// <summary> Initializes a new instance of the <see cref="NotificationRecord"/> class. </summary>
	/// <param name="date">Dispatching date.</param>
	/// <param name="exchangeType">Exception exchange type.</param>
	/// <param name="id">Id of exception.</param>
	/// <param name="message">Exception message.</param>
	/// <param name="link">Link to notification (if any)</param>
	/// <param name="showLinkButton">Represents whether the notification have a clickable link to external resource</param>
	/// <summary>
	/// A record raised now, in local time (the table loads the records of the local day).
	/// </summary>
	public NotificationRecord(ExchangeType exchangeType, string id, string message, string link, bool showLinkButton)
		: this(DateTime.Now, exchangeType, id, message, link, showLinkButton)
	{
	}

	public NotificationRecord(
		DateTime date,
		ExchangeType exchangeType,
		string id,
		string message,
		string link,
		bool showLinkButton)
	{
		// Backing fields start empty so they are non-null before the setters below compare against
		// them.
		_error = string.Empty;
		_id = string.Empty;

		Date = date;
		// we need to show bitget exceptions for bitget
		exchangeType =
			exchangeType == ExchangeType.BitgetBraroro ?
				ExchangeType.Bitget :
				exchangeType;

		// The lookup uses the remapped type, so a BitgetBraroro record takes the Bitget icon and
		// the Bitget Braroro flag.
		var exchange = TradingCore.ExchangeStorage[exchangeType];

		// Exchange stores the remapped value as well, so a record built from BitgetBraroro never
		// holds BitgetBraroro.
		Exchange = exchangeType;
		ExchangeIconPath = exchange.Icon;
		// The flag is captured once here; it has no setter and does not follow later changes to
		// Exchange.
		_isBraroro = exchange.IsBraroro;
		ExceptionID = id;
		ExceptionMessage = message;
		Link = link;
		ShowLinkButton = showLinkButton;
	}

	#pragma warning disable SA1600
	#pragma warning restore SA1600

	public DateTime Date
	{
		get => _date;
		set => RaiseAndSetIfChanged(ref _date, value);
	}

	public ExchangeType Exchange
	{
		get => _exchange;
		set => RaiseAndSetIfChanged(ref _exchange, value);
	}

	/// <summary>
	/// Icon path and Braroro flag come from the exchange storage at runtime, so they are kept out
	/// of the database mapping.
	/// </summary>
	[NotMapped]
	public object? ExchangeIconPath
	{
		get => _exchangeIcon;
		set => RaiseAndSetIfChanged(ref _exchangeIcon, value);
	}

	[NotMapped]
	public bool IsBraroro => _isBraroro;

	public string ExceptionID
	{
		get => _id;
		set => RaiseAndSetIfChanged(ref _id, value);
	}

	public string ExceptionMessage
	{
		get => _error;
		set => RaiseAndSetIfChanged(ref _error, value);
	}

	/// <summary> Represents a link to external resource </summary>
	public string Link { get; init; }

	/// <summary> Represents whether the notification have a clickable link to external resource </summary>
	public bool ShowLinkButton { get; init; }
}
