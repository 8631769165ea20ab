using System.ComponentModel.DataAnnotations.Schema;

using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.TradingSystem;

namespace TradeApp.Models.Tables.Notifications;

/// <summary>
/// Alert record.
/// </summary>
internal sealed class TeamAlertRecord : BaseAlertRecord
{
	private string _content = string.Empty;
	private string _priceVolume = string.Empty;
	private string _userUid = string.Empty;
	private string _teamName = string.Empty;

	/// <summary>
	/// Constructor that is using for conversion <paramref name="alert"/>.
	/// </summary>
	/// <param name="alert">The <see cref="BraroroTeamAlert"/> instance.</param>
	public TeamAlertRecord(BraroroTeamAlert alert)
	{
		// The BraroroTeamAlert is wrapped first so that both constructors share a single
		// conversion path.
		ConvertAlert(new BraroroTeamAppAlert(alert));
	}

	/// <summary>
	/// Constructor that is using for conversion <paramref name="alert"/>.
	/// </summary>
	/// <param name="alert">The <see cref="BraroroTeamAppAlert"/> instance.</param>
	public TeamAlertRecord(BraroroTeamAppAlert alert)
	{
		ConvertAlert(alert);
	}

	#pragma warning disable SA1300
	#pragma warning disable  CA1708

	/// <summary>
	/// Alert content (symbol title, trigger content).
	/// </summary>
	public string Content
	{
		get => _content;
		set => RaiseAndSetIfChanged(ref _content, value);
	}

	/// <summary>
	///	Price and volume string.
	/// </summary>
	public string PriceVolumeString
	{
		get => _priceVolume;
		set => RaiseAndSetIfChanged(ref _priceVolume, value);
	}

	/// <summary>
	/// User UID.
	/// </summary>
	public string UserUid
	{
		get => _userUid;
		set => RaiseAndSetIfChanged(ref _userUid, value);
	}

	/// <summary>
	/// Team title where alert sent.
	/// </summary>
	public string TeamTitle
	{
		get => _teamName;
		set => RaiseAndSetIfChanged(ref _teamName, value);
	}

	#pragma warning restore CA1708
	#pragma warning restore SA1300
	#pragma warning restore SA1600

	private void ConvertAlert(BraroroTeamAppAlert a)
	{
		Date = a.Date;

		var s = a.Symbol;
		// Without a symbol, exchange, icon, content and price-volume stay at their defaults, and
		// only the date, user and team are filled.
		if (s != null)
		{
			var e = TradingCore.ExchangeStorage[s.Exchange];
			Exchange = s.Exchange;
			ExchangeIconPath = e.Icon;
			IsBraroro = e.IsBraroro;
			Symbol = s;

			// Content builds as "title timeframe content", for example "BTCUSDT 1h crossed 50000";
			// the timeframe and its space are left out when empty.
			Content = s.Title + " ";
			if (!String.IsNullOrEmpty(a.Timeframe))
			{
				Content = Content + a.Timeframe + " ";
			}

			Content += a.Content;
			// Both price and volume must be non-empty to be shown, as "price | volume"; otherwise
			// a dash is displayed.
			PriceVolumeString = !String.IsNullOrEmpty(a.PriceString) && !String.IsNullOrEmpty(a.VolumeString) ? $"{a.PriceString} | {a.VolumeString}" : "—";
		}

		UserUid = a.UserUuid;
		// A team UUID that is not found gives an empty title rather than null.
		TeamTitle = TradingCore.BraroroLK.BraroroTeams.GetTeam(a.TeamUuid)?.Title ?? String.Empty;
	}
}
