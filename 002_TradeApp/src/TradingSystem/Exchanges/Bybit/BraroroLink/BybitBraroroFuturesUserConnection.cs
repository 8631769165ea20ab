/*
 * Extends the Bybit futures connection with Braroro leverage and risk tiers, both obtained through
 * TradingCore.BraroroLK. LoadRiskTiersAsync empties the tier map and loads it only when the key
 * belongs to the authenticated user. If loading fails, it marks the status Failed and starts a
 * background loop that retries every two seconds until a load succeeds or the loop is cancelled.
 * GetMaxPositionByLeverage reads the tier map and ApplyRiskTiers writes it, both under _tiersLock.
 * The _cancelLock and the _tiersLoadRunning flag coordinate the single retry loop and its token
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Leverages;
using TradeApp.Models.TradingSystem.BraroroLK.Leverages;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.TradingSystem.Exchanges.Bybit.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Messages;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bybit.BraroroLink;

internal sealed class BybitBraroroFuturesUserConnection : BybitFuturesUserConnection {
	/// <summary>
	/// For each symbol, tiers are keyed by their Leverage and sorted in ascending order, so
	/// enumeration runs from the lowest leverage to the highest.
	/// </summary>
	private readonly Dictionary<Symbol, SortedDictionary<decimal, BraroroRiskTier>> _tiersBySymbol = new();
	private readonly Lock _tiersLock = new();
	private readonly Lock _cancelLock = new();
	/// <summary>
	/// Holds 1 while a retry loop runs and 0 otherwise; it is changed only through Interlocked.
	/// </summary>
	private int _tiersLoadRunning;
	private CancellationTokenSource? _tiersRetryCts;
	private RiskTiersLoadStatus _riskTiersLoadStatus = RiskTiersLoadStatus.Loaded;

	public BybitBraroroFuturesUserConnection(IExchangeUserConnection owner,
		HttpMessageHandler? handler = null) : base(owner, handler) {
		// Any retry in progress stops once the connection is disconnected or disabled.
		OnStatusChanged += (_, _) => {
			switch (Status) {
				case ConnectionStatus.Disconnected:
				case ConnectionStatus.Disabled:
					CancelTiersRetryLoop();
					break;
			}
		};
	}

	public override RiskTiersLoadStatus RiskTiersLoadStatus {
		get => _riskTiersLoadStatus;
		protected set => _riskTiersLoadStatus = value;
	}

	public override async Task<bool> SetLeverageAsync(Symbol symbol, object leverage,
		CancellationTokenSource? cancellationTokenSource = null) {
		var userConnection = (BybitUserConnection)Owner;
		// Marks the leverage as awaited before the request is sent. A LeverageSetupType value is
		// stored as is, and any other value is stored as the enum's zero value.
		userConnection.WaitedLeverages.TryAdd(symbol, leverage is LeverageSetupType lst ? lst : 0);
		// An enum value is sent as its description text; any other value is passed through
		// unchanged.
		if (await TradingCore.BraroroLK.SetLeverageAsync(
				symbol, leverage is LeverageSetupType llst ? llst.GetDescription() : leverage, cancellationTokenSource).ConfigureAwait(false))
			return true;
		// On failure the awaited entry is dropped so it does not stay pending.
		userConnection.WaitedLeverages.Remove(symbol);
		return false;
	}

	/// <summary>
	/// Returns null when the balance, the last tick or the GetQMax limit is missing. With tiers
	/// present, it picks the first tier whose leverage is at least the target, or else the highest
	/// tier, and caps the base limit by that tier's MaxPosition. For example, with qMax 5000 and
	/// tiers 10x (max 20000) and 25x (max 4000), a target of 20 picks 25x and gives 4000. At price
	/// 100 in quantity mode, that is 40.
	/// </summary>
	public override decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage) {
		decimal? balance = Owner.Account.TotalAvailableUsdBalance;
		if (balance == null) return null;
		long? price = symbol.LastTick?.Price;
		if (price == null) return null;
		decimal realPrice = symbol.GetRealPrice(price.Value);
		decimal? qMaxBase = GetQMax(symbol, targetLeverage, realPrice, balance.Value);
		if (qMaxBase == null) return null;

		using (_tiersLock.EnterScope()) {
			if (_tiersBySymbol.TryGetValue(symbol, out var tiers) && tiers.Count > 0) {
				BraroroRiskTier? chosen = tiers.Values
					.FirstOrDefault(x => x.Leverage >= targetLeverage) ?? tiers.Values.Last();
				decimal tierLimit = Math.Min(qMaxBase.Value, chosen.MaxPosition);
				return ConfigManager.DOM.OrdersInDollars ? tierLimit : tierLimit / realPrice;
			}

			return ConfigManager.DOM.OrdersInDollars ? qMaxBase : qMaxBase / realPrice;
		}
	}

	protected override async Task<bool> LoadRiskTiersAsync(CancellationTokenSource? cancellationTokenSource = null) {
		// The map is cleared before the ownership check, so with a foreign key no tiers remain and
		// position limits fall back to the base value.
		using (_tiersLock.EnterScope())
			_tiersBySymbol.Clear();
		if (Owner.Settings.IsKeyBelongsToAuthUser != KeyBelongsToAuthUserEnum.IsBelongs)
			return true;

		BraroroLeveragesResponse? response = await TradingCore.BraroroLK.LoadRiskTiersAsync(
				ExchangeType, cancellationTokenSource).ConfigureAwait(false);
		if (response != null) {
			ApplyRiskTiers(response);
			RiskTiersLoadStatus = RiskTiersLoadStatus.Loaded;
			TradingCore.BraroroLK.ResetRiskTiersLoadFailedNotification();
			CancelTiersRetryLoop();
			return true;
		}

		// A failure still returns true. Later success is reported through the status and
		// RiskTiersLoadedMessage from the retry loop.
		RiskTiersLoadStatus = RiskTiersLoadStatus.Failed;
		TradingCore.BraroroLK.NotifyRiskTiersLoadFailedOnce();
		// Fire-and-forget: the caller does not wait for the retries.
		_ = EnsureTiersRetryLoopAsync();
		return true;
	}

	private Task EnsureTiersRetryLoopAsync() {
		// Returns immediately when a loop is already running, so at most one runs.
		if (Interlocked.Exchange(ref _tiersLoadRunning, 1) == 1)
			return Task.CompletedTask;

		var cts = new CancellationTokenSource();
		// Cancels and disposes any leftover token source before the new one is stored.
		CancelTiersRetryLoop();
		using (_cancelLock.EnterScope()) {
			_tiersRetryCts = cts;
		}

		return Task.Run(async () => {
			CancellationToken token = cts.Token;
			try {
				while (!token.IsCancellationRequested) {
					BraroroLeveragesResponse? response = await TradingCore.BraroroLK
						.LoadRiskTiersAsync(ExchangeType, cts).ConfigureAwait(false);
					if (response != null) {
						ApplyRiskTiers(response);
						RiskTiersLoadStatus = RiskTiersLoadStatus.Loaded;
						TradingCore.BraroroLK.ResetRiskTiersLoadFailedNotification();
						NotifyAboutLoadedTiers(response);
						break;
					}

					RiskTiersLoadStatus = RiskTiersLoadStatus.Failed;
					TradingCore.BraroroLK.NotifyRiskTiersLoadFailedOnce();
					// When cancelled, the delay throws OperationCanceledException, which the catch
					// below absorbs.
					await Task.Delay(2000, token).ConfigureAwait(false);
				}
			} catch (OperationCanceledException) {
			} finally {
				using (_cancelLock.EnterScope()) {
					// Disposes only if the field still holds this loop's source. If
					// CancelTiersRetryLoop already cleared it, that method has disposed it
					// instead.
					if (ReferenceEquals(_tiersRetryCts, cts)) {
						_tiersRetryCts?.Dispose();
						_tiersRetryCts = null;
					}
				}
				// The flag is reset last so that a new loop can start only after cleanup is done.
				Interlocked.Exchange(ref _tiersLoadRunning, 0);
			}
		});
	}

	private void CancelTiersRetryLoop() {
		using (_cancelLock.EnterScope()) {
			_tiersRetryCts?.Cancel();
			_tiersRetryCts?.Dispose();
			_tiersRetryCts = null;
		}
	}

	private void ApplyRiskTiers(BraroroLeveragesResponse response) {
		using (_tiersLock.EnterScope()) {
			IExchange exchange = TradingCore.ExchangeStorage[Owner.Type];
			foreach (BraroroLeverageItem item in response.Leverages) {
				// Items whose symbol is not known as a future on this exchange are skipped.
				Symbol? symbol = exchange.SymbolStorage[item.Symbol, SymbolType.Future];
				if (symbol == null) continue;
				Owner.Account.AddOrUpdateLeverage(symbol, item.MinLeverage, item.MaxLeverage, item.Leverage, false,
					LeverageSetupType.User);
				foreach (BraroroRiskTier tier in item.RiskTiers) {
					if (!_tiersBySymbol.TryGetValue(symbol, out SortedDictionary<decimal, BraroroRiskTier>? bySymbol)) {
						bySymbol = new SortedDictionary<decimal, BraroroRiskTier>();
						_tiersBySymbol.Add(symbol, bySymbol);
					}

					// TryAdd keeps the first tier seen for a given leverage; later duplicates are
					// ignored.
					bySymbol.TryAdd(tier.Leverage, tier);
				}
			}
		}
	}

	private void NotifyAboutLoadedTiers(BraroroLeveragesResponse response) {
		IExchange exchange = TradingCore.ExchangeStorage[Owner.Type];
		foreach (BraroroLeverageItem item in response.Leverages) {
			Symbol? symbol = exchange.SymbolStorage[item.Symbol, SymbolType.Future];
			if (symbol == null) continue;
			// Sends one message per known symbol to DomViewModel, using the symbol's hash code as
			// the key.
			BusService.SendMessage(this, typeof(DomViewModel),
				new RiskTiersLoadedMessage(symbol, Owner), symbol.GetHashCode());
		}
	}
}
