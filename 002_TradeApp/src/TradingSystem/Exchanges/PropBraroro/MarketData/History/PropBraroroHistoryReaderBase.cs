using System;
using System.IO;
using System.Text;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History
{
    /// <summary>
    /// Базовый читатель элементов данных PlazaHistory
    /// </summary>
    internal abstract class PropBraroroHistoryReaderBase<T> : IDisposable
    {
        private readonly BinaryReader _reader;
        private readonly bool _isEmpty;
        private readonly int _length;
        private T _item;

        /// <summary>
        /// Десериализует элемент данных.
        /// </summary>
        protected abstract T ReadItem();

        /// <summary>
        /// Инициализирует экземпляр.
        /// </summary>
        protected PropBraroroHistoryReaderBase(byte[]? data)
        {
            // Null is replaced by an empty array, so a reader and stream always exist and Dispose
            // never meets null.
            var stream = new MemoryStream(data ?? Array.Empty<byte>(), writable: false);
            _reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
            _length = data?.Length ?? 0;
            // Derived readers check IsEmpty before reading a header, so null or zero-length data
            // reads nothing.
            _isEmpty = data == null || Length == 0;
        }

        /// <summary>
        /// Данные пустые
        /// </summary>
        public bool IsEmpty => _isEmpty;

        /// <summary>
        /// Длина данных
        /// </summary>
        public int Length => _length;

        /// <summary>
        /// Последний элемент данных
        /// </summary>
        public T LastItem
        {
            get => _item;
            private set => _item = value;
        }

        /// <summary>
        /// Базовый бинарный читатель
        /// </summary>
        protected BinaryReader Reader => _reader;

        /// <summary>
        /// Читает следующий элемент данных.
        /// </summary>
        public bool Read()
        {
            if (IsEmpty)
            {
                return false;
            }

            try
            {
                // At exactly the end, the method returns false without trying to read another
                // item.
                if (Length == _reader.BaseStream.Position)
                {
                    return false;
                }

                // LastItem changes only when a whole item has been read.
                LastItem = ReadItem();
                return true;
            }
            catch (EndOfStreamException)
            {
                // A truncated trailing item ends reading; LastItem keeps the previous item. Other
                // exceptions pass through.
                return false;
            }
        }

        /// <summary>
        /// Освобождает ресурсы.
        /// </summary>
        public void Dispose()
        {
            // The stream was opened with leaveOpen false, so this disposes it too.
            _reader.Dispose();
        }
    }
}
