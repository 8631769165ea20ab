/*
 * Sends one signed batch request that sets the configured margin mode on every futures symbol from
 * the symbol storage, then reports any per-symbol errors through the connection's exception
 * handling. The method returns false only when the REST service is null or disposed, or when the
 * request throws. Per-symbol errors in a successful response are processed, but the method still
 * returns true.
 */
#nullable enable
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using Braroro.Enums;

  namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading;
  internal sealed partial class KucoinFuturesUserConnection
    : KucoinBaseUserConnection
  {
    internal async Task<bool> SwitchMarginMode(CancellationTokenSource? cancellationTokenSource = null)
    {
      // A null RestService is treated like a disposed one: the null-conditional falls back to true
      // and leads to the early false return.
      if (RestService?.IsDisposed ?? true)
      {
        ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Kucoin.{SymbolType}.SwitchMarginMode");
        return false;
      }

      List<Symbol> symbols = Exchange.SymbolStorage.GetSymbols(SymbolType.Future, true);
      // The converted enum's ToString() becomes the marginMode value in the request body, so the
      // enum member names must match what the endpoint accepts.
      KucoinMarginMode marginMode = KucoinEnumConverters.ConvertMarginMode(Owner.Settings.MarginMode);

      int symbolsCount = symbols.Count;
      var symbolNames = new List<string>(symbolsCount);

      for (int i = 0; i < symbolsCount; i++)
        symbolNames.Add(symbols[i].Name);

      var body = new Dictionary<string, object>(StringComparer.Ordinal)
      {
        { "marginMode", marginMode.ToString() },
        { "symbols", symbolNames }
      };

      try
      {
        string requestBody = JsonConvert.SerializeObject(body);
        // A linked source lets a caller's cancellation reach the request, while the using
        // declaration disposes only the source created here. Without a caller source, a fresh one
        // is created just to supply a token.
        using var source = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

        KucoinRestResponse<KucoinMarginModeData> response = await RestService
          .SendSignedAsync<KucoinRestResponse<KucoinMarginModeData>>("/api/v2/position/batchChangeMarginMode", HttpMethod.Post, SyncDateTime, 45000, source.Token, null, requestBody)
          .ConfigureAwait(false);

        // Each error entry is wrapped in a DefaultRestException and processed in place rather than
        // thrown. This way every failed symbol is reported and control still reaches the true
        // return.
        if (response.Data?.Errors != null &&
            response.Data.Errors.Count > 0)
        {
          foreach (KucoinMarginModeErrorData item in response.Data.Errors)
          {
            new DefaultRestException(item.Message).ProcessException(ExchangeType, SymbolType, this);
          }
        }
      }
      catch (DefaultRestException exception)
      {
        exception.ProcessException(ExchangeType, SymbolType, this);
        return false;
      }
      catch (Exception exception)
      {
        // Any other failure, such as serialization or transport errors, is logged as an
        // account-load failure with the owner type, symbol type and settings title.
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadAccountFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exception);
        return false;
      }

      return true;
    }
  }
