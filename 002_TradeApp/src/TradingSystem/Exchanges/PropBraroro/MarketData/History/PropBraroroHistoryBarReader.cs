/*
 * Decodes history bars from a byte buffer, which holds a leading double step and then, for each
 * bar, signed LEB128 values read through PropSignedLeb128; time and the four OHLC fields are
 * delta-encoded.
 */
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History;

internal sealed class PropBraroroHistoryBarReader : PropBraroroHistoryReaderBase<PropBraroroHistoryBar>
{
    private readonly double _step;
    private int _deltaLow;
    private long _deltaTime;

    public PropBraroroHistoryBarReader(byte[] data) : base(data)
    {
        // An empty buffer skips the header, which leaves the step at zero.
        if (IsEmpty) return;

        _step = Reader.ReadDouble();
    }

    protected override PropBraroroHistoryBar ReadItem()
    {
        return new PropBraroroHistoryBar(ReadTimestamp(), _step)
        {
            Open = ReadLow(),
            High = ReadLow(),
            Low = ReadLow(),
            Close = ReadLow(),
            Bid = checked((int)PropSignedLeb128.Read(Reader)),
            Ask = checked((int)PropSignedLeb128.Read(Reader)),
            Trades = checked((int)PropSignedLeb128.Read(Reader)),
            OpenPos = checked((int)PropSignedLeb128.Read(Reader))
        };
    }

    private DateTime ReadTimestamp()
    {
        // Time ticks accumulate across bars, so each stored value is the offset from the previous
        // bar's time.
        _deltaTime += PropSignedLeb128.Read(Reader);
        return new DateTime(_deltaTime);
    }

    private int ReadLow()
    {
        // One running total chains Open, High, Low and Close and carries into the next bar's Open;
        // deltas 100, 5, -8, 3 give 100, 105, 97, 100.
        _deltaLow += checked((int)PropSignedLeb128.Read(Reader));
        return _deltaLow;
    }
}
