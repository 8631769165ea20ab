/*
 * Edits one ExchangeProxy. Title, host, port, login and password read from and write to the source
 * directly, and the password is stored encrypted through ProgramCore.CryptoProvider. The class
 * also builds a market-data checklist. Index 0 is an "all quotes" three-state entry, followed by
 * one entry for each registered exchange that is not Braroro and has no user connections on itself
 * or on its Braroro counterpart. Each entry is checked when its exchange's market-data provider
 * uses this proxy. The all entry and the single entries update each other inside
 * Begin/EndInternalInit, and MarketDataProxyTitle then summarises which exchanges use the proxy.
 */
#nullable enable

#region Using Directives

using Avalonia.Data;

using ReactiveUI;

using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Localization;
using ExchangeProxy = TradeApp.TradingSystem.Exchanges.ExchangeProxy;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.TradingSystem.TradingCore;

using Braroro.Enums;
using Braroro.Utils;

using EnumsNET;

#endregion

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class ProxySettingsViewModel : ViewModelBase
{
	private readonly ExchangeProxy _source;
	private readonly List<MarketDataProxyViewModel> _marketData;

	private bool _isMarketDataProxyMenuVisible;
	private string? _marketDataProxyTitle;
	/// <summary>
	/// Nesting depth of Begin/EndInternalInit calls. IsInternalInit reports whether any pair is
	/// still open.
	/// </summary>
	private int _initById;
	/// <summary>
	/// Holds one state per exchange type; a later update for the same type replaces the earlier
	/// value.
	/// </summary>
	private Dictionary<ExchangeType, bool> _changedMarketDataProxy;

	public ProxySettingsViewModel(ExchangeProxy source)
	{
		_marketDataProxyTitle = string.Empty;
		_marketData = new List<MarketDataProxyViewModel>(16);
		_changedMarketDataProxy = [];

		_source = source;
	}

	public ExchangeProxy Source => _source;

	public string? Header
	{
		// Falls back to the localized empty-title text, so a proxy with a blank title still has a
		// label.
		get
		{
			if (!string.IsNullOrWhiteSpace(Source.Title))
			{
				return Source.Title;
			}

			return ProgramCore.Localizer["EmptyProxyTitle"];
		}
	}

	[RequiredLocalized(ErrorMessage = "ProxyTitleRequired")]
	public string? Title
	{
		get => Source.Title;
		set
		{
			if (string.Equals(Source.Title, value, StringComparison.Ordinal))
			{
				return;
			}

			// Throwing DataValidationException lets Avalonia show the required and duplicate-title
			// messages on the field, and the source title stays unchanged.
			if (string.IsNullOrWhiteSpace(value))
			{
				throw new DataValidationException(ProgramCore.Localizer["ProxyTitleRequired"]);
			}

			// An identical title has already returned above, so any match here is another proxy.
			// The comparison is ordinal, so titles that differ only in case are accepted.
			foreach (var exchangeProxy in ProgramCore.ConfigManager.Proxies)
			{
				if (exchangeProxy.Title.Equals(value, StringComparison.Ordinal))
				{
					throw new DataValidationException(ProgramCore.Localizer["ProxyDuplicatesHint"]);
				}
			}

			Source.Title = value;

			RaisePropertyChanged(nameof(Title));
			RaisePropertyChanged(nameof(Header));
		}
	}

	[RequiredLocalized(ErrorMessage = "ProxyHostRequired")]
	public string? Host
	{
		get => Source.Host;
		set
		{
			if (string.Equals(Source.Host, value, StringComparison.Ordinal))
			{
				return;
			}

			// As the duplicate title above: the required-address message shows on the field, and
			// the source keeps its address.
			if (string.IsNullOrWhiteSpace(value))
			{
				throw new DataValidationException(ProgramCore.Localizer["ProxyHostRequired"]);
			}

			Source.Host = value;

			RaisePropertyChanged(nameof(Host));
		}
	}

	public int? Port
	{
		get => Source.Port;
		set
		{
			if (Source.Port == value)
			{
				return;
			}

			// A cleared field is stored as 0, so the getter then returns 0 rather than null.
			Source.Port = value ?? 0;

			RaisePropertyChanged(nameof(Port));
		}
	}

	public string? Login
	{
		get => Source.Login;
		set
		{
			if (string.Equals(Source.Login, value, StringComparison.Ordinal))
			{
				return;
			}

			Source.Login = value;

			RaisePropertyChanged(nameof(Login));
		}
	}

	public string? Password
	{
		get
		{
			return Source.PasswordEncrypted is null
				? null
				: ProgramCore.CryptoProvider.Decrypt(Source.PasswordEncrypted, CryptoDataType.Pass);
		}
		set
		{
			if (string.Equals(value, Source.PasswordEncrypted, StringComparison.Ordinal))
			{
				return;
			}

			// A blank password is stored as null, and the getter then returns null without calling
			// Decrypt.
			Source.PasswordEncrypted = string.IsNullOrWhiteSpace(value)
				? null
				: ProgramCore.CryptoProvider.Encrypt(value, CryptoDataType.Pass);

			RaisePropertyChanged(nameof(Password));
		}
	}

	public bool IsProxyLk
	{
		// Compares with Equals, so the box is checked whenever the proxy of BraroroLK equals this
		// source.
		get => Equals(BraroroLK.Proxy, Source);
		set
		{
			// Unchecking clears the proxy of BraroroLK even if a different proxy was assigned to
			// it.
			BraroroLK.Proxy = value ? Source : null;
			RaisePropertyChanged(nameof(IsProxyLk));
		}
	}

	public bool IsMarketDataProxyMenuVisible
	{
		get => _isMarketDataProxyMenuVisible;
		set
		{
			if (value == _isMarketDataProxyMenuVisible)
			{
				return;
			}

			_isMarketDataProxyMenuVisible = value;
			RaisePropertyChanged(nameof(IsMarketDataProxyMenuVisible));
		}
	}

	internal List<MarketDataProxyViewModel> MarketData => _marketData;

	internal string? MarketDataProxyTitle
	{
		get => _marketDataProxyTitle;
		set => _ = this.RaiseAndSetIfChanged(ref _marketDataProxyTitle, value);
	}

	internal bool IsInternalInit => _initById > 0;

	internal Dictionary<ExchangeType, bool> ChangedMarketDataProxy
	{
		get => _changedMarketDataProxy;
		private set => _changedMarketDataProxy = value;
	}

	internal void BeginInternalInit()
	{
		_initById++;
	}

	internal void EndInternalInit()
	{
		// The guard stops the counter from going below zero when End is called without a matching
		// Begin.
		if (_initById != 0)
		{
			_initById--;
		}
	}

	/// <summary>
	/// Sets every single-exchange entry and skips the all entry at index 0. A null value puts them
	/// in the undetermined state.
	/// </summary>
	internal void UpdateAllSingleExchangesState(bool? value)
	{
		BeginInternalInit();

		try
		{
			foreach (var exchange in _marketData.Skip(1))
			{
				exchange.IsChecked = value;
			}
		}
		finally
		{
			EndInternalInit();
		}
	}

	/// <summary>
	/// Derives the all entry from the single entries. Example: states true, false, true give null;
	/// all true gives true; all false gives false. With no single entries, TrueForAll returns true,
	/// so the all entry becomes checked. Index 0 must exist, so InitMarketData has to run first.
	/// </summary>
	internal void UpdateAllMarketDataState()
	{
		BeginInternalInit();

		try
		{
			var temp = _marketData.Skip(1).ToList();

			var state = temp.TrueForAll(static x => x.IsChecked.GetValueOrDefault()) ?
				true :
				temp.TrueForAll(static x => x.IsChecked is false) ? false : default(bool?);

			_marketData[0].UpdateThreeState(state);
		}
		finally
		{
			EndInternalInit();
		}
	}

	internal void UpdateMarketDataFiltersState()
	{
		// When the all entry is checked, the summary is the localized "all connections" text and
		// the exchange scan is skipped.
		var ischecked = _marketData[0].IsChecked;
		if (ischecked is true)
		{
			MarketDataProxyTitle = ProgramCore.Localizer["AllUserConnectionsTitle"];
			return;
		}

		var list = new List<string>();
		foreach (var exchangeType in Enums.GetValues<ExchangeType>())
		{
			if (!ExchangeStorage.Contains(exchangeType))
			{
				continue;
			}

			IExchange exchange = ExchangeStorage[exchangeType];
			// Exchanges that have user connections, whether on their own side or on the Braroro
			// side, are left out. This is the same filter InitMarketData uses.
			if (exchange.IsBraroro ||
				(exchange.UserConnections.HasConnections ||
				 ExchangeStorage.GetBraroro(exchangeType).UserConnections.HasConnections))
			{
				continue;
			}

			var relatedExType = exchangeType.GetRelatedExchangeType();
			// An exchange counts when either its own provider or the provider of its related
			// exchange type uses this proxy.
			if (Equals(ExchangeStorage[exchangeType].MarketDataProvider.Proxy, Source) ||
				Equals(ExchangeStorage[relatedExType].MarketDataProvider.Proxy, Source))
			{
				list.Add(exchangeType.GetDescription());
			}
		}

		// Example: two matching exchanges give their descriptions joined as "A, B". No match gives
		// the localized empty text.
		MarketDataProxyTitle = list.Count == 0 ?
			ProgramCore.Localizer["MarketDataEmpty"] :
			string.Join(", ", list);
	}

	internal void UpdateChangedMarketDataProxy(ExchangeType marketType, bool state)
	{
		ChangedMarketDataProxy[marketType] = state;
	}

	internal void OnLanguageChanged()
	{
		// Raises change notifications for Title and Host so their bindings re-read them after a
		// language change.
		RaisePropertyChanged(nameof(Title));
		RaisePropertyChanged(nameof(Host));
	}

	/// <summary>
	/// Refreshes the checked states of the existing entries without rebuilding the list. Index 0
	/// and entries without an exchange type are left alone.
	/// </summary>
	internal void ReinitMarketData()
	{
		for (var i = 0; i < MarketData.Count; i++)
		{
			var item = MarketData[i];
			if (i == 0)
			{
				continue;
			}

			if (item.Exchange is not null)
			{
				var exch = ExchangeStorage[item.Exchange.Value];
				item.IsChecked = Equals(exch.MarketDataProvider.Proxy, Source);
			}
		}

		UpdateAllMarketDataState();
		UpdateMarketDataFiltersState();
	}

	internal void InitMarketData()
	{
		// Rebuilds the list from scratch, putting the all entry at index 0 before adding the
		// eligible exchanges.
		MarketData.Clear();
		MarketData.Insert(0, new MarketDataProxyViewModel(this, ProgramCore.Localizer["AllQuotes"], false, true));
		foreach (var exchangeType in Enums.GetValues<ExchangeType>())
		{
			if (!ExchangeStorage.Contains(exchangeType))
			{
				continue;
			}

			IExchange exchange = ExchangeStorage[exchangeType];
			if (exchange.IsBraroro ||
				(exchange.UserConnections.HasConnections ||
				 ExchangeStorage.GetBraroro(exchangeType).UserConnections.HasConnections))
			{
				continue;
			}

			MarketData.Add(new MarketDataProxyViewModel(
				this, exchangeType, Equals(exchange.MarketDataProvider.Proxy, Source), false));
		}

		UpdateAllMarketDataState();
		UpdateMarketDataFiltersState();
	}
}
