/*
 * Receives knowledge-base links from JSON and pushes them into shared state. Per-language root
 * links go into the localizer's link dictionary, and per-exchange URLs go onto exchange storage
 * entries. UpdateLinks copies whatever values the properties hold when it is called, so it must
 * run after they are filled.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TradeApp.Core;
using TradeApp.Core.Localization;
using TradeApp.TradingSystem;
using Braroro.Enums;

namespace TradeApp.Models.Authorization;

public class KnowledgebaseInfo
{
   /// <summary>
   /// In UpdateLinks, each entry's language code is looked up in Localizer.LangMap, and entries
   /// whose code is not in that map are skipped.
   /// </summary>
   [JsonPropertyName("root")] public List<KnowledgebaseLinkEntry> RootLinks { get; set; } = new List<KnowledgebaseLinkEntry>();
   [JsonPropertyName("binanceUrl")] public string BinanceUrl { get; set; } = string.Empty;
   [JsonPropertyName("bybitUrl")] public string BybitUrl { get; set; } = string.Empty;
   [JsonPropertyName("okx")] public string OKXUrl { get; set; } = string.Empty;
   [JsonPropertyName("bitget")] public string BitgetUrl { get; set; } = string.Empty;
   [JsonPropertyName("gateUrl")] public string GateioUrl { get; set; } = string.Empty;
   [JsonPropertyName("mexcUrl")] public string MexcUrl { get; set; } = string.Empty;
   [JsonPropertyName("kucoinUrl")] public string KucoinUrl { get; set; } = string.Empty;
   [JsonPropertyName("asterUrl")] public string AsterUrl { get; set; } = string.Empty;
   [JsonPropertyName("hyperliquidUrl")] public string HyperliquidUrl { get; set; } = string.Empty;

   internal void UpdateLinks()
   {
      // Clearing first keeps languages missing from the new list from holding stale links; when
      // two entries map to one key, the later entry wins.
      ProgramCore.Localizer.KnowledgebaseLinks.Clear();

      foreach (KnowledgebaseLinkEntry item in RootLinks)
      {
         if (Localizer.LangMap.TryGetValue(item.Lang, out string? dictKey))
            ProgramCore.Localizer.KnowledgebaseLinks[dictKey] = item.Url;
      }
      
      // The chained assignment gives Binance and BinanceBraroro the same URL, and the Bybit pair
      // below works the same way; an empty value still overwrites.
      TradingCore.ExchangeStorage[ExchangeType.Binance].BaseKnowledgeBaseURL =
      TradingCore.ExchangeStorage[ExchangeType.BinanceBraroro].BaseKnowledgeBaseURL = BinanceUrl;
      
      TradingCore.ExchangeStorage[ExchangeType.Bybit].BaseKnowledgeBaseURL =
      TradingCore.ExchangeStorage[ExchangeType.BybitBraroro].BaseKnowledgeBaseURL = BybitUrl;

      TradingCore.ExchangeStorage[ExchangeType.OKX].BaseKnowledgeBaseURL = OKXUrl;
      TradingCore.ExchangeStorage[ExchangeType.GateIo].BaseKnowledgeBaseURL = GateioUrl;
      TradingCore.ExchangeStorage[ExchangeType.Bitget].BaseKnowledgeBaseURL = BitgetUrl;
      TradingCore.ExchangeStorage[ExchangeType.Mexc].BaseKnowledgeBaseURL = MexcUrl;
      TradingCore.ExchangeStorage[ExchangeType.Kucoin].BaseKnowledgeBaseURL = KucoinUrl;
      TradingCore.ExchangeStorage[ExchangeType.Aster].BaseKnowledgeBaseURL = AsterUrl;
      TradingCore.ExchangeStorage[ExchangeType.Hyperliquid].BaseKnowledgeBaseURL = HyperliquidUrl;
      
      // Runs last so the localizer refreshes from the freshly rebuilt dictionary.
      ProgramCore.Localizer.UpdateKnowledgebaseLink();
   }

}
