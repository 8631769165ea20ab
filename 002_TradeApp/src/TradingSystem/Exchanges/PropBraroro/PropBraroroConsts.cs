using System;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro;

/// <summary>
/// Contains constant values and message type markers related to the PropBraroro trading system protocol.
/// </summary>
/// <remarks>This class provides fixed sizes, message type identifiers, and timing definitions used for framing
/// and communication within the PropBraroro trading subsystem. The values defined here are intended for internal use and
/// must match the expectations of the underlying protocol implementation. Modifying these constants may result in
/// incompatibility or connection failures.</remarks>
internal static class PropBraroroConsts {
	#region Constants

	/// <summary>
	/// Size in bytes of the prefix before each frame body.
	/// </summary>
	public const int FrameHeaderSize = 4;
	/// <summary>
	/// Limit for a single market data frame, 16 * 1024 * 1024 = 16777216 bytes.
	/// </summary>
	public const int MarketDataMaxFrameSize = 16 * 1024 * 1024; // 16 MB

	/// <summary>
	/// Upper bound of symbols handled on one market data socket.
	/// </summary>
	public const int MaxSymbolsPerSocket = 512;

	// Market data client messages
	public const byte MdMsgClientLogin = 100;
	/// <summary>
	/// Client and server message ids share values on each channel, e.g. 100 is login from either
	/// side, so the direction decides the meaning.
	/// </summary>
	public const byte MdMsgClientSubscribe = 101;

	// Market data server messages
	public const byte MdMsgServerLoginResult = 100;
	public const byte MdMsgServerMarketData = 101;

	// Market data data types
	public const byte DataTypeTickers = 1;
	/// <summary>
	/// Data type markers within a market data message; the snapshot kinds use 4 to 6.
	/// </summary>
	public const byte DataTypeOrderBookUpdate = 2;
	public const byte DataTypeTrade = 3;
	public const byte DataTypeTickersSnapshot = 4;
	public const byte DataTypeOrderBookSnapshot = 5;
	public const byte DataTypeTradeSnapshot = 6;

	// Transactions
	public const int TransMaxFrameSize = 16 * 1024 * 1024; // 16 MB

	// Transactions client messages
	public const byte TransMsgClientLogin = 100;
	/// <summary>
	/// Client transaction message ids start at 100 and run in order.
	/// </summary>
	public const byte TransMsgClientRequestData = 101;
	public const byte TransMsgClientRequestBoardData = 102;
	public const byte TransMsgClientSendTrans = 103;
	public const byte TransMsgClientPoolFinRes = 104;

	// Transactions server messages
	public const byte TransMsgServerLoginResult = 100;
	public const byte TransMsgServerRequestDataFinish = 101;
	public const byte TransMsgServerRequestBoardDataFinish = 102;
	public const byte TransMsgServerTransReply = 103;
	/// <summary>
	/// Server id 104 has no constant here; the sequence goes from 103 straight to 105.
	/// </summary>
	public const byte TransMsgServerBoardData = 105;
	public const byte TransMsgServerSymbol = 106;
	public const byte TransMsgServerAccount = 107;
	public const byte TransMsgServerOrder = 108;
	public const byte TransMsgServerTrade = 109;
	public const byte TransMsgServerDeal = 110;
	public const byte TransMsgServerPosition = 111;
	public const byte TransMsgServerPortfolio = 112;
	public const byte TransMsgServerTime = 113;

	/// <summary>
	/// Channel names used as string keys for login and request-completion replies.
	/// </summary>
	public const string ChannelLoginResult = "LoginResult";
	public const string ChannelRequestDataFinish = "RequestDataFinish";

	// History
	public const int HistoryMaxFrameSize = 32 * 1024 * 1024; // 32 MB

	// History client messages
	public const byte HistClientMsgLogin = 100;
	public const byte HistClientMsgGetData = 101;

	// History server messages
	public const byte HistServerMsgLoginResult = 100;
	public const byte HistServerMsgGetDataResult = 101;

	// History data type request
	public const int DataTypeHistoryClusterDates = 101;
	public const int DataTypeHistoryClusterData = 102;
	public const int DataTypeHistoryBarDates = 201;
	public const int DataTypeHistoryBarData = 202;

	#endregion

	#region Static fields and constants

	/// <summary>
	/// Single-byte keepalive payloads; Ping and Pong differ only in that byte.
	/// </summary>
	public static readonly byte[] PingMessage = [0x01];
	public static readonly byte[] PongMessage = [0x02];

	// Timing
	public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(1);
	public static readonly TimeSpan MarketDataLoginTimeout = TimeSpan.FromSeconds(20);
	public static readonly TimeSpan TransLoginTimeout = TimeSpan.FromSeconds(20);
	public static readonly TimeSpan TransSendTimeout = TimeSpan.FromSeconds(120);
	public static readonly TimeSpan TransReconnectAccountInitTimeout = TimeSpan.FromSeconds(60);
	public static readonly TimeSpan HistoryRequestTimeout = TimeSpan.FromSeconds(60);
	/// <summary>
	/// Wait between reconnect attempts.
	/// </summary>
	public static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

	#endregion
}
