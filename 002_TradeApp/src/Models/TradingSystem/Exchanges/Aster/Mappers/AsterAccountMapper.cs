/*
 * Converts Aster spot and futures balance payloads, from REST and from the socket, into the app's
 * Asset and AssetUpdate types as extension methods. Spot balances are built as locked plus
 * available followed by available, while futures use the wallet balance in that slot and also
 * carry unrealized PnL. Futures socket messages become AssetUpdate values that carry only the
 * wallet balance.
 */
using System.Buffers.Text;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net.Http;
using System.IO.MemoryMappedFiles;
using System.Net.Http.Json;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using System.Net.Http.Headers;
using MessagePack;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers
{
	/// <summary />
	internal static class AsterAccountMapper
	{
		/// <summary />
		public static Asset ToAsset(this AsterSpotAssetMessage asterAsset)
		{
			// Passes the sum of Locked and Available before Available; for example Locked 2 and
			// Available 3 give 5 then 3.
			return new Asset(asterAsset.Asset, AssetType.Spot, asterAsset.Locked + asterAsset.Available, asterAsset.Available);
		}
		
		/// <summary />
		public static Asset ToAsset(this AsterSpotAsset asterAsset)
		{
			// Same sum as the socket spot mapping, so REST and socket spot balances produce
			// matching Asset values.
			var totalBalance = asterAsset.Available + asterAsset.Locked;
			return new Asset(asterAsset.Asset, AssetType.Spot, totalBalance, asterAsset.Available);
		}

		/// <summary />
		public static Asset ToAsset(this AsterFuturesAsset asterAsset)
		{
			// Futures use WalletBalance directly rather than a sum; UnrealizedPnl is not a
			// constructor argument, so it is set through the initializer.
			return new Asset(asterAsset.Asset, AssetType.Future, asterAsset.WalletBalance, asterAsset.AvailableBalance)
			{
				UnrealizedPnl = asterAsset.UnrealizedPnl
			};
		}

		/// <summary />
		public static AssetUpdate ToAssetUpdate(this AsterFuturesAssetMessage asterAsset)
		{
			// Only WalletBalance is carried, with no available amount, so the result is a partial
			// update rather than a full Asset.
			return new AssetUpdate(asterAsset.Asset, AssetType.Future, asterAsset.WalletBalance);
		}
	}
}
