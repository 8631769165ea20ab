/*
 * Stores candle data for one symbol and timeframe on disk as fixed-size 53-byte records in a
 * memory-mapped .bin file, with a separate .idx file mapping each candle's start time to its byte
 * offset. The constructor loads or creates both files, checks the header (write-complete flag,
 * format version, tick and step sizes) and wipes the cache through Clear when a check fails; a
 * loading event and the _fileLoaded flag gate the later public calls. WriteKlines overwrites known
 * start times in place and appends new ones, and calls OverflowFile to compact out expired records
 * when space runs out. ReadFirstKline and ReadKlines binary-search a sorted timestamp list and
 * decode records through the symbol's price and quantity conversions. A decode failure or
 * start-time mismatch clears _fileLoaded, which makes later reads return empty lists, makes writes
 * return early and makes Dispose delete both files.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Cache;
using Braroro.Enums;
using Braroro.Utils;
using static TradeApp.TradingSystem.Cache.KlinesCache;

namespace TradeApp.Models.TradingSystem.Cache;

/// <summary>
/// An instance owns its mapping and must be disposed to release it; access is coordinated by a
/// reader-writer lock plus interlocked int flags for lifecycle state.
/// </summary>
internal sealed class KlinesCacheFile : IDisposable
{
    /// <summary>
    /// WriteKlines takes the write lock and the read methods take the read lock, so a write cannot
    /// change the index, sorted list or view while a read method is using them.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock;
    /// <summary>
    /// Set in LoadCacheFile's finally block whether loading succeeded or not, so callers waiting on
    /// it are released once construction finishes.
    /// </summary>
    private readonly ManualResetEventSlim _loadingEvent;

    private readonly string _binPath;
    private readonly string _idxPath;
    private readonly Symbol _symbol;
    private readonly KlineIntervalType _timeframe;
    private readonly FileHeader _header;

    /// <summary>
    /// Maps a candle start time in milliseconds to the byte offset of its 53-byte record in the
    /// .bin file, and is persisted to the .idx file.
    /// </summary>
    private Dictionary<long, long> _timeIndex;
    private MemoryMappedFile? _memoryMappedFile;
    private MemoryMappedViewAccessor? _accessor;
    /// <summary>
    /// Append position for the next new record; starts at 128, just past the reserved header area,
    /// and grows by 53 per appended record.
    /// </summary>
    private long _nextKlineOffset;
    /// <summary>
    /// Ascending copy of the index keys used for binary search; it has to be rebuilt whenever
    /// _timeIndex changes, or the read methods miss or misorder records.
    /// </summary>
    private List<long>? _sortedTimestamps;
    /// <summary>
    /// Becomes 1 only after LoadCacheFile completes; at 0, reads return empty lists, writes return
    /// early and Dispose deletes both cache files.
    /// </summary>
    private int _fileLoaded;
    private int _disposed;
    /// <summary>
    /// Is 1 while WriteKlines is using the mapped view, so Dispose can wait before disposing the
    /// accessor.
    /// </summary>
    private int _accessorInUse;
    /// <summary>
    /// Capacity of the current mapping in bytes; WriteKlines compares it with the append position
    /// to decide when to compact or grow the file.
    /// </summary>
    private long _fileSize;

    public KlinesCacheFile(Symbol symbol, KlineIntervalType timeframe)
    {
        _lock = new ReaderWriterLockSlim();
        _loadingEvent = new ManualResetEventSlim();
        _header = new FileHeader();

        _symbol = symbol;
        _timeframe = timeframe;

        // Folders are nested by exchange, symbol type description and the symbol's hash code, and
        // the file name is the timeframe's numeric value, so each symbol and timeframe pair gets
        // its own .bin and .idx pair.
        var folderPath = Path.Combine(CachePath,
                                      _symbol.Exchange.ToString(),
                                      _symbol.Type.GetDescription(),
                                      _symbol.GetHashCode().ToString());
        var fileName = Path.Combine(folderPath, GetCacheFileName(_timeframe));
        _binPath = fileName + ".bin";
        _idxPath = fileName + ".idx";
        // Loading runs synchronously here, so the loading event is already set when the
        // constructor returns.
        LoadCacheFile(folderPath);
    }

    public void Dispose()
    {
        try
        {
            // The exchange lets the body run at most once even when Dispose is called repeatedly
            // or concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

            // The index is saved before the mapping is released so the .idx offsets match the .bin
            // contents on the next load.
            BinaryCacheUtility.SaveDictionaryToFile(_timeIndex, _idxPath);

            // A CompareExchange whose value and comparand are equal only reads the flag
            // atomically; this polls every 500 ms until a running WriteKlines releases the
            // accessor.
            while (Interlocked.CompareExchange(ref _accessorInUse, 1, 1) == 1)
                Thread.Sleep(500);

            _accessor?.Dispose();
            _memoryMappedFile?.Dispose();
            _lock.Dispose();

            // A cache that never loaded, or that a read marked as corrupt, is deleted with its
            // index so the next instance starts fresh.
            if (Interlocked.CompareExchange(ref _fileLoaded, 0, 0) == 0)
            {
                if (File.Exists(_binPath)) File.Delete(_binPath);
                if (File.Exists(_idxPath)) File.Delete(_idxPath);
            }
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.CacheException, ex);
        }
    }

    public void WriteKlines(ICollection<Kline> klines)
    {
        // Blocks until loading has finished, then the flags stop writes to a cache that failed to
        // load, was marked corrupt or is disposed.
        _loadingEvent.Wait();

        if (Interlocked.CompareExchange(ref _fileLoaded, 0, 0) == 0 || Interlocked.CompareExchange(ref _disposed, 1, 1) == 1) return;

        try
        {
            _lock.EnterWriteLock();
            Interlocked.Exchange(ref _accessorInUse, 1);
            // Worst-case space assuming every candle is new: 10 candles need 530 bytes, so with
            // the append position at 9,800 in a 10,000-byte file the overflow path runs.
            var bufferSize = klines.Count * FileHeader.OffsetFileSize;

            if (_nextKlineOffset + bufferSize > _fileSize)
            {
                OverflowFile();
            }

            // OverflowFile clears _fileLoaded when it cannot remap; returning here still runs the
            // finally block, which releases the lock and the in-use flag.
            if (Interlocked.CompareExchange(ref _fileLoaded, 0, 0) == 0) return;

            Span<byte> buffer = stackalloc byte[FileHeader.OffsetFileSize];
            // Cutoff in milliseconds: candles starting at or before now minus the timeframe's TTL
            // are skipped, the same cutoff OverflowFile uses to drop records.
            var       ttl     = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow.Subtract(KlinesCache.TTLMap[_timeframe].TTL)).Value;
            // The header's last-write flag is cleared before records change and set again only
            // after the index is saved; if the process stops in between, the next load reads 0 and
            // clears the whole cache.
            _accessor.Write(0, (byte)0);


            foreach (var kline in klines.Cast<Kline>())
            {
                if (kline.StartTime <= ttl) continue;

                WriteKlineToBuffer(kline, buffer);

                // A known start time is overwritten in place, so rewriting an open candle updates
                // it without growing the file; new start times are appended and the position
                // advances by 53.
                if (_timeIndex.TryGetValue(kline.StartTime, out var offset)) { _accessor.WriteArray(offset, buffer.ToArray(), 0, buffer.Length); }
                else
                {
                    _accessor.WriteArray(_nextKlineOffset, buffer.ToArray(), 0, buffer.Length);
                    _timeIndex[kline.StartTime] =  _nextKlineOffset;
                    _nextKlineOffset            += FileHeader.OffsetFileSize;
                }
            }

            // Rebuilt after each batch because new start times can arrive in any order and both
            // read methods rely on ascending order.
            _sortedTimestamps = _timeIndex.Keys.Order().ToList();
            BinaryCacheUtility.SaveDictionaryToFile(_timeIndex, _idxPath);
            _accessor.Write(0, (byte)1);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.CacheException, ex);
        }
        finally
        {
            Interlocked.Exchange(ref _accessorInUse, 0);
            if (_lock.IsWriteLockHeld) _lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Returns a list with at most one candle, the earliest cached one starting at or after the
    /// condition.
    /// </summary>
    public List<Kline> ReadFirstKline(long startTimeCondition)
    {
        _loadingEvent.Wait();

        var result = new List<Kline>();

        if (Interlocked.CompareExchange(ref _fileLoaded, 0, 0) == 0 || Interlocked.CompareExchange(ref _disposed, 1, 1) == 1) return result;

        _lock.EnterReadLock();

        try
        {
            var startTimeIndex = _sortedTimestamps.BinarySearch(startTimeCondition);

            // BinarySearch returns the bitwise complement of the insertion point when there is no
            // exact match; for cached times 100, 200 and 300, a condition of 150 becomes index 1
            // and selects 200, while 400 becomes index 3, past the end, giving an empty list.
            if (startTimeIndex < 0) startTimeIndex = ~startTimeIndex;

            if (startTimeIndex >= 0 && startTimeIndex < _sortedTimestamps.Count)
            {
                var startTime = _sortedTimestamps[startTimeIndex];

                if (_timeIndex.TryGetValue(startTime, out var offset))
                {
                    var kline = ReadKlineFromOffset(offset);

                    if (kline != null)
                    {
                        result.Add(kline);

                        // A stored start time that differs from its index key means the index and
                        // data file disagree; the cache is disabled and an empty list returned.
                        if (kline.StartTime != startTime)
                        {
                            LogManager.Logging(AppNotification.KlinesCacheCorrupted, _binPath, null);

                            Interlocked.Exchange(ref _fileLoaded, 0);

                            return [];
                        }
                    }
                    else
                    {
                        // A null record comes from an offset beyond the written data or a failed
                        // decode, and is handled like a mismatch.
                        Interlocked.Exchange(ref _fileLoaded, 0);

                        return [];
                    }
                }
            }
        }
        finally { _lock.ExitReadLock(); }

        return result;
    }

    /// <summary>
    /// Rebuilds an empty default-size file with a fresh header; the .idx file is only rewritten on
    /// the next write or on Dispose.
    /// </summary>
    public void Clear()
    {
        ResetFile();
    }

    /// <summary>
    /// Returns cached candles whose start times fall in the inclusive range, in ascending order;
    /// one bad record discards the whole result and disables the cache.
    /// </summary>
    public List<Kline> ReadKlines(long startTimeCondition, long endTimeCondition)
    {
        _loadingEvent.Wait();

        var result = new List<Kline>();

        if (Interlocked.CompareExchange(ref _fileLoaded, 0, 0) == 0 || Interlocked.CompareExchange(ref _disposed, 1, 1) == 1) return result;

        _lock.EnterReadLock();

        try
        {
            var startTimeIndex = _sortedTimestamps.BinarySearch(startTimeCondition);

            if (startTimeIndex < 0) startTimeIndex = ~startTimeIndex;

            var endTimeIndex = _sortedTimestamps.BinarySearch(endTimeCondition);

            // For times 100, 200 and 300, an end of 300 is found at index 2 and bumped to 3 so 300
            // is included, while 250 is not found and its insertion point 2 already excludes 300;
            // with a start of 150 these give 200 and 300, or only 200.
            if (endTimeIndex < 0) endTimeIndex = ~endTimeIndex;
            else endTimeIndex++;

            for (var i = startTimeIndex; i < endTimeIndex && i < _timeIndex.Keys.Count; i++)
            {
                var startTime = _sortedTimestamps[i];

                var offset = _timeIndex[startTime];

                var kline = ReadKlineFromOffset(offset);

                if (kline != null)
                {
                    result.Add(kline);

                    if (kline.StartTime != startTime)
                    {
                        LogManager.Logging(AppNotification.KlinesCacheCorrupted, _binPath, null);

                        Interlocked.Exchange(ref _fileLoaded, 0);

                        return [];
                    }
                }
                else
                {
                    Interlocked.Exchange(ref _fileLoaded, 0);

                    return [];
                }
            }
        }
        finally { _lock.ExitReadLock(); }

        return result;
    }

    /// <summary>
    /// Formatting with the invariant culture keeps file names independent of the machine's locale.
    /// </summary>
    internal static string GetCacheFileName(KlineIntervalType timeframe) => ((int)timeframe).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Each record constant marks the end of a field: start time at bytes 0 to 7, open 8 to 15,
    /// close 16 to 23, high 24 to 31, low 32 to 39, volume 40 to 47, closed flag at 48 and interval
    /// type 49 to 52, all little-endian; prices and volume are stored as 64-bit integers from the
    /// symbol's conversion methods.
    /// </summary>
    private void WriteKlineToBuffer(Kline data, Span<byte> buffer)
    {
        BinaryPrimitives.WriteInt64LittleEndian(buffer[..FileHeader.OffsetStartTime],                                                    data.StartTime);
        BinaryPrimitives.WriteInt64LittleEndian(buffer[FileHeader.OffsetStartTime..FileHeader.OffsetOpen],                               _symbol.GetLongPrice(data.OpenPrice));
        BinaryPrimitives.WriteInt64LittleEndian(buffer[FileHeader.OffsetOpen..FileHeader.OffsetClose],                                  _symbol.GetLongPrice(data.ClosePrice));
        BinaryPrimitives.WriteInt64LittleEndian(buffer[FileHeader.OffsetClose..FileHeader.OffsetHigh],                                  _symbol.GetLongPrice(data.HighPrice));
        BinaryPrimitives.WriteInt64LittleEndian(buffer[FileHeader.OffsetHigh..FileHeader.OffsetLow],                                    _symbol.GetLongPrice(data.LowPrice));
        BinaryPrimitives.WriteInt64LittleEndian(buffer[FileHeader.OffsetLow..FileHeader.OffsetVolume],                                  _symbol.GetLongQuantity(data.Volume));
        buffer[FileHeader.OffsetVolume]                                                                                                 = (byte)(data.IsClosed ? 1 : 0);
        BinaryPrimitives.WriteInt32LittleEndian(buffer[(FileHeader.OffsetVolume + 1)..FileHeader.OffsetType], (int)data.IntervalType);
    }

    private Kline? ReadKlineFromOffset(long offset)
    {
        try
        {
            // Reads past the last written record give null, which callers treat as corruption; a
            // record at 128 is readable only once the append position reaches at least 181.
            if (offset + FileHeader.OffsetFileSize > _nextKlineOffset) return null;

            var bytes = new byte[FileHeader.OffsetFileSize];

            _accessor.ReadArray(offset, bytes, 0, FileHeader.OffsetFileSize);

            if (bytes.Length != FileHeader.OffsetFileSize) return null;

            var startTime = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(0, FileHeader.OffsetStartTime));
            var open      = _symbol.GetRealPrice(BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(FileHeader.OffsetStartTime, FileHeader.OffsetOpen - FileHeader.OffsetStartTime)));
            var close     = _symbol.GetRealPrice(BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(FileHeader.OffsetOpen,       FileHeader.OffsetClose - FileHeader.OffsetOpen)));
            var high      = _symbol.GetRealPrice(BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(FileHeader.OffsetClose,     FileHeader.OffsetHigh - FileHeader.OffsetClose)));
            var low       = _symbol.GetRealPrice(BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(FileHeader.OffsetHigh,      FileHeader.OffsetLow - FileHeader.OffsetHigh)));
            var volume    = _symbol.GetRealQuantity(BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(FileHeader.OffsetLow,    FileHeader.OffsetVolume - FileHeader.OffsetLow)));
            // Any nonzero byte decodes as true.
            var isClosed  = BitConverter.ToBoolean(bytes, FileHeader.OffsetVolume);

            var intervalType = (KlineIntervalType)
                BinaryPrimitives
                   .ReadInt32LittleEndian(bytes.AsSpan(FileHeader.OffsetVolume + 1, FileHeader.OffsetType - (FileHeader.OffsetVolume + 1)));

            return new Kline(open, close, startTime, high, low, volume, intervalType) { IsClosed = isClosed };
        }
        catch
        {
            // The failure is logged as corruption and turned into null so the calling read method
            // disables the cache.
            LogManager.Logging(AppNotification.KlinesCacheCorrupted, _binPath, null);

            return null;
        }
    }

    private void LoadCacheFile(string folderPath)
    {
        try
        {
            // The index is loaded first because CreateInitialFile derives the append position from
            // the largest stored offset.
            LoadIndexFile();

            var exists = File.Exists(_binPath);
            CreateInitialFile(exists);

            // The directory has to exist before the mapping is created from the file path.
            if (!exists) Directory.CreateDirectory(folderPath);

            LoadOrCreateMemoryMappedFile();

            if (exists)
            {
                _header.LastWriteSuccessful = _accessor.ReadByte(FileHeader.OffsetLastWriteSucces);
                _header.LastCleanupDate     = _accessor.ReadInt64(FileHeader.OffsetLastCleanupDate);
                var fileVersion = (byte)1;

                // Files shorter than the 42-byte header are treated as version 1.
                if (new FileInfo(_binPath).Length >= FileHeader.HeaderSize) fileVersion = _accessor.ReadByte(FileHeader.OffsetVersion);

                var isV1 = fileVersion < 2;

                // Version 2 files also store tick and step sizes as 16-byte decimals at bytes 10
                // and 26.
                if (!isV1)
                {
                    var bytes1 = new byte[16];
                    _accessor.ReadArray(FileHeader.OffsetTickSizeDecimal, bytes1, 0, 16);
                    _header.TickSizeDecimal = BinaryPrimitivesUtility.ReadDecimal(bytes1.AsSpan());
                    var bytes2 = new byte[16];
                    _accessor.ReadArray(FileHeader.OffsetStepSizeDecimal, bytes2, 0, 16);
                    _header.StepSizeDecimal = BinaryPrimitivesUtility.ReadDecimal(bytes2.AsSpan());
                    _header.Version = fileVersion;
                }

                // The cache is wiped when the last write did not complete, the file is version 1,
                // or the stored tick or step size differs from the symbol's current value.
                if (_header.LastWriteSuccessful == 0 ||
                    isV1                            ||
                    _header.TickSizeDecimal != _symbol.TickSize ||
                    _header.StepSizeDecimal != _symbol.StepSize) Clear();
            }
            else FillingHeader();

            Interlocked.Exchange(ref _fileLoaded, 1);
        }
        catch (Exception ex) { LogManager.Logging(AppNotification.CacheException, ex); }
        finally
        {
            // Exceptions above leave _fileLoaded at 0, so the instance stays disabled, but the
            // event is still set to release waiting callers.
            _loadingEvent.Set();
        }
    }

    private void LoadIndexFile()
    {
        _timeIndex       = BinaryCacheUtility.LoadDictionaryFromFile(_idxPath);
        // The .idx file holds only the dictionary; the sorted list is derived from its keys on
        // every load.
        _sortedTimestamps = _timeIndex.Keys.Order().ToList();
    }

    /// <summary>
    /// For an existing file the capacity is its current length and the append position is one
    /// record past the highest stored offset, or 128 with an empty index; otherwise it takes the
    /// timeframe's default size and fills the in-memory header from the symbol.
    /// </summary>
    private void CreateInitialFile(bool exist)
    {
        if (exist)
        {
            _fileSize       = new FileInfo(_binPath).Length;
            // Example: with the largest offset at 128 + 53 × 9 = 605, the next record goes at 658.
            _nextKlineOffset = _sortedTimestamps.Count == 0 ? FileHeader.KlineOffset : _timeIndex.Values.Max() + FileHeader.OffsetFileSize;
        }
        else
        {
            _fileSize       = KlinesCache.TTLMap[_timeframe].DefaultFileSize;
            _nextKlineOffset = FileHeader.KlineOffset;
            _header.Version = 2;
            _header.LastWriteSuccessful = 1;
            _header.LastCleanupDate     = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow).Value;
            _header.TickSizeDecimal     = _symbol.TickSize;
            _header.StepSizeDecimal     = _symbol.StepSize;
        }
    }

    private void LoadOrCreateMemoryMappedFile()
    {
        // A capacity larger than the file extends the file to that size, and a view size of 0 maps
        // the whole file.
        _memoryMappedFile = MemoryMappedFile.CreateFromFile(_binPath, FileMode.OpenOrCreate, null, _fileSize, MemoryMappedFileAccess.ReadWrite);
        _accessor         = _memoryMappedFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
    }

    /// <summary>
    /// Writes the in-memory header at fixed positions: flag at 0, cleanup time at 1, version at 9,
    /// tick size at 10 and step size at 26.
    /// </summary>
    private void FillingHeader()
    {
        _accessor.Write(FileHeader.OffsetLastWriteSucces, _header.LastWriteSuccessful);
        _accessor.Write(FileHeader.OffsetLastCleanupDate, _header.LastCleanupDate);
        _accessor.Write(FileHeader.OffsetVersion,         _header.Version);
        var bytes1 = new byte[16];
        BinaryPrimitivesUtility.WriteDecimal(bytes1.AsSpan(), _header.TickSizeDecimal);
        _accessor.WriteArray(FileHeader.OffsetTickSizeDecimal, bytes1, 0, bytes1.Length);
        var bytes2 = new byte[16];
        BinaryPrimitivesUtility.WriteDecimal(bytes2.AsSpan(), _header.StepSizeDecimal);
        _accessor.WriteArray(FileHeader.OffsetStepSizeDecimal, bytes2, 0, bytes2.Length);
    }

    private void ResetFile()
    {
        // The view and mapping are released before the file is deleted and recreated, and
        // CreateInitialFile(false) resets the capacity, append position and header to defaults.
        _accessor?.Dispose();
        _memoryMappedFile?.Dispose();
        _timeIndex.Clear();
        _sortedTimestamps.Clear();
        CreateInitialFile(false);

        try
        {
            if (File.Exists(_binPath)) File.Delete(_binPath);
        }
        catch
        {
            // ignored
        }

        try
        {
            // File errors here are ignored; the mapping call below opens or creates the file at
            // the default size itself.
            using var fs = new FileStream(_binPath, FileMode.Create, FileAccess.ReadWrite);
            fs.SetLength(_fileSize);
            Span<byte> header = stackalloc byte[FileHeader.KlineOffset];
            fs.Write(header);
            fs.Flush();
        }
        catch
        {
            // ignored
        }

        LoadOrCreateMemoryMappedFile();
        FillingHeader();
    }

    /// <summary>
    /// Live records are copied into a temporary file with consecutive offsets, which then replaces
    /// the mapped file, so expired records are dropped and the capacity recomputed.
    /// </summary>
    private void OverflowFile()
    {
        string tempFile = _binPath + ".tmp";

        try
        {
            var newTimeIndex = new Dictionary<long, long>();
            var ttl          = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow.Subtract(KlinesCache.TTLMap[_timeframe].TTL)).Value;
            var maxFileSize  = KlinesCache.TTLMap[_timeframe].DefaultFileSize;

            using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
            {
                byte[] header = new byte[FileHeader.KlineOffset];
                fs.Write(header, 0, header.Length);

                long currentOffset = FileHeader.KlineOffset;

                foreach (var timestamp in _sortedTimestamps)
                {
                    if (timestamp <= ttl) continue;

                    byte[] buffer = new byte[FileHeader.OffsetFileSize];
                    var    offset = _timeIndex[timestamp];
                    _accessor.ReadArray(offset, buffer, 0, FileHeader.OffsetFileSize);
                    fs.Write(buffer, 0, FileHeader.OffsetFileSize);

                    // Records keep their ascending start-time order, packed from 128 in steps of
                    // 53.
                    newTimeIndex.Add(timestamp, currentOffset);
                    currentOffset += FileHeader.OffsetFileSize;
                }

                // The file is padded back to the default size when the live data is smaller.
                // Otherwise it is extended by one default size beyond the live records.
                if (currentOffset < maxFileSize)
                {
                    // With a default size of 10,000 bytes and records ending at 6,000, 4,000 zero
                    // bytes are added.
                    var remainingSpace = new byte[maxFileSize - currentOffset];
                    fs.Write(remainingSpace, 0, remainingSpace.Length);
                }
                else
                {
                    // With the same default and records ending at 12,000, the file becomes 22,000
                    // bytes.
                    var extraSpace = new byte[maxFileSize];
                    fs.Write(extraSpace, 0, extraSpace.Length);
                }

                fs.Flush(true);
                fs.Dispose();

                // The view and mapping are disposed and finalizers run before the copy so that no
                // open handle keeps the .bin file from being overwritten.
                _accessor.Dispose();
                _memoryMappedFile.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                File.Copy(tempFile, _binPath, true);
                _timeIndex        = newTimeIndex;
                // Keys were added in ascending order by the loop above, so no sort happens here.
                _sortedTimestamps = newTimeIndex.Keys.ToList();
                _header.Version   = 2;
                _header.LastWriteSuccessful = 1;
                _header.LastCleanupDate     = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow).Value;
                _header.StepSizeDecimal     = _symbol.StepSize;
                _header.TickSizeDecimal     = _symbol.TickSize;
                // Capacity is reread from the new file's length and the append position recomputed
                // from the new offsets, then the header bytes the temporary file left blank are
                // written.
                CreateInitialFile(true);
                LoadOrCreateMemoryMappedFile();
                FillingHeader();
            }
        }
        catch(Exception ex)
        {
            LogManager.Logging(AppNotification.CacheException, ex);
            
            // The mapping is recreated from the current file at the current capacity; if that also
            // fails, the cache is disabled.
            try
            {
                _accessor.Dispose();
                _memoryMappedFile.Dispose();
                LoadOrCreateMemoryMappedFile();
            }
            catch(Exception rex)
            {
                LogManager.Logging(AppNotification.CacheException, rex);
                Interlocked.Exchange(ref _fileLoaded, 0);
            } 
        }
    }

    /// <summary>
    /// Header constants are positions within the first 128 bytes of the file; record constants are
    /// field end positions within each 53-byte record, and OffsetFileSize is the record length.
    /// </summary>
    private sealed record FileHeader
    {
        public const int OffsetLastWriteSucces = 0;
        public const int OffsetLastCleanupDate = 1;
        public const int OffsetVersion         = 9;
        public const int OffsetTickSizeDecimal = 10;
        public const int OffsetStepSizeDecimal = 26;
        /// <summary>
        /// HeaderSize is where the step-size decimal ends; bytes 42 to 127 stay unused and records
        /// start at 128.
        /// </summary>
        public const int HeaderSize            = 42;
        public const int KlineOffset           = 128;

        public const int OffsetStartTime = 8;
        public const int OffsetOpen      = 16;
        public const int OffsetClose     = 24;
        public const int OffsetHigh      = 32;
        public const int OffsetLow       = 40;
        public const int OffsetVolume    = 48;
        /// <summary>
        /// The interval type is the last field, so it ends at the record length of 53.
        /// </summary>
        public const int OffsetType      = 53;
        public const int OffsetFileSize  = 53;

        public byte LastWriteSuccessful { get; set; } = 1;

        public long LastCleanupDate { get; set; }

        public byte Version { get; set; } = 2;

        public decimal TickSizeDecimal { get; set; }

        public decimal StepSizeDecimal { get; set; }
    }
}
