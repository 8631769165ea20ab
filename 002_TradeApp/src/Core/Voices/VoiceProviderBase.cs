using System.Collections.Concurrent;
using System.Text;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.Configuration;

namespace TradeApp.Core.Voices
{
    /// <summary>
    /// Предоставляет общую логику воспроизведения речи с локализованной фонетической подготовкой текста.
    /// </summary>
    public abstract class VoiceProviderBase : IDisposable
    {
        /// <summary>
        /// Tickers are spelled out letter by letter in Russian so the synthesizer does not read
        /// them as words; only Latin letters are mapped.
        /// </summary>
        private static readonly Dictionary<char, string> RussianPhoneticSymbols = new()
        {
            ['A'] = "эй",
            ['B'] = "би",
            ['C'] = "си",
            ['D'] = "ди",
            ['E'] = "и",
            ['F'] = "эф",
            ['G'] = "джи",
            ['H'] = "эйч",
            ['I'] = "ай",
            ['J'] = "джей",
            ['K'] = "кей",
            ['L'] = "эль",
            ['M'] = "эм",
            ['N'] = "эн",
            ['O'] = "оу",
            ['P'] = "пи",
            ['Q'] = "кью",
            ['R'] = "эр",
            ['S'] = "эс",
            ['T'] = "ти",
            ['U'] = "ю",
            ['V'] = "ви",
            ['W'] = "дабл ю",
            ['X'] = "икс",
            ['Y'] = "уай",
            ['Z'] = "зет",
        };

        /// <summary>
        /// Case-insensitive keys mean "btc" and "BTC" share one entry, which is correct because
        /// lookup uppercases every character anyway.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _preparedTextCache
            = new(StringComparer.OrdinalIgnoreCase);
        private VoiceInfo[] _installedVoicesCache;
        private bool _isDisposed;

        /// <summary>
        /// Воспроизводит текст выбранным голосом.
        /// </summary>
        /// <param name="selectedVoice">Имя выбранного голоса.</param>
        /// <param name="text">Текст для озвучивания.</param>
        /// <param name="finishedCallback">Callback, вызываемый после завершения или остановки озвучивания.</param>
        /// <returns>Задача воспроизведения текста.</returns>
        public abstract Task PlayAsync(string selectedVoice, string text, Action finishedCallback = null);

        /// <summary>
        /// Останавливает текущее озвучивание.
        /// </summary>
        public abstract void StopPlaying();

        /// <inheritdoc />
        protected VoiceProviderBase()
        {
            ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Подготавливает текст к озвучиванию с учетом текущего языка интерфейса.
        /// </summary>
        /// <param name="textToPrepare">Исходный текст.</param>
        /// <returns>Подготовленный текст.</returns>
        public string PrepareTicker(string textToPrepare)
        {
            if (string.IsNullOrEmpty(textToPrepare))
                return string.Empty;

            // Outside ru-RU the text passes through unchanged and is not cached.
            if (ProgramCore.Localizer.Language != "ru-RU")
                return textToPrepare;

            if (_preparedTextCache.TryGetValue(textToPrepare, out var prepared))
                return prepared;

            StringBuilder preparedBuilder = new();
            for (int i = 0; i < textToPrepare.Length; i++)
            {
                // Every character, mapped or not, is separated by a space, e.g. "BTC1" becomes "би
                // ти си 1".
                if (i > 0)
                    preparedBuilder.Append(' ');

                var symbol = textToPrepare[i];
                if (!RussianPhoneticSymbols.TryGetValue(char.ToUpperInvariant(symbol), out var replacement))
                {
                    preparedBuilder.Append(symbol);
                    continue;
                }

                preparedBuilder.Append(replacement);
            }

            prepared = preparedBuilder.ToString();
            // TryAdd keeps the first stored value if two threads prepare the same text at once;
            // both results are identical.
            _preparedTextCache.TryAdd(textToPrepare, prepared);
            return prepared;
        }

        /// <summary>
        /// Подготавливает название биржи для озвучивания с учетом текущего языка интерфейса.
        /// </summary>
        /// <param name="exchangeType">Тип биржи.</param>
        /// <returns>Подготовленное название биржи.</returns>
        public string PrepareExchangeName(ExchangeType exchangeType)
        {
            if (ProgramCore.Localizer.Language == "ru-RU")
            {
                // Unlisted exchange types yield an empty string in Russian instead of falling back
                // to the description.
                return exchangeType switch
                {
                    ExchangeType.Binance or ExchangeType.BinanceBraroro => "Бинанс",
                    ExchangeType.Bybit or ExchangeType.BybitBraroro => "Байбит",
                    ExchangeType.OKX => "Окекс",
                    ExchangeType.GateIo => "Гейт",
                    ExchangeType.Bitget => "Битгет",
                    ExchangeType.Mexc => "Мекс",
                    ExchangeType.Hyperliquid => "Хайперликвид",
                    ExchangeType.Kucoin => "Кукоин",
                    ExchangeType.UpBit => "Апбит",
                    ExchangeType.Aster => "Астер",
                    ExchangeType.BingX => "Бингикс",
                    ExchangeType.BinanceAlpha => "Бинанс альфа",
                    ExchangeType.Kraken => "Кракен",
                    ExchangeType.Coinbase => "Коинбейс",
                    _ => string.Empty
                };
            }
            // Other languages speak the base exchange's description, so variants of one exchange
            // share a single spoken name.
            return exchangeType.GetBaseExchangeType().GetDescription();
        }

        /// <summary>
        /// Подготавливает название раздела для озвучивания с учетом текущего языка интерфейса.
        /// </summary>
        /// <param name="sectionType">Тип торгового раздела.</param>
        /// <returns>Подготовленное название раздела.</returns>
        public string PrepareSectionName(SymbolType sectionType)
        {
            if (ProgramCore.Localizer.Language == "ru-RU")
            {
                return sectionType switch
                {
                    SymbolType.Spot => "Спот",
                    SymbolType.Future => "Фьючерс",
                    _ => string.Empty,
                };
            }
            return sectionType.GetDescription();
        }

        /// <summary>
        /// Обновляет внутренний кэш установленных голосов текущего провайдера.
        /// Должен вызываться после изменения состава установленных речевых ресурсов ОС.
        /// </summary>
        public void RefreshInstalledVoicesCache()
        {
            _installedVoicesCache = LoadInstalledVoices();
        }

        /// <summary>
        /// Получает кэшированный список установленных голосов текущего провайдера.
        /// </summary>
        /// <returns>Массив установленных голосов.</returns>
        public VoiceInfo[] GetVoices()
        {
            // Not synchronized: concurrent first calls may each load the voices, and the last
            // assignment wins.
            if (_installedVoicesCache is not null)
                return _installedVoicesCache;

            _installedVoicesCache = LoadInstalledVoices();
            return _installedVoicesCache;
        }

        /// <summary>
        /// Выполняет dispose текущего экземпляра провайдера и отписывается от глобальных событий.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Проверяет, был ли выполнен dispose провайдера.
        /// </summary>
        protected bool IsDisposed { get => _isDisposed; private set => _isDisposed = value; }

        /// <summary>
        /// Загружает список установленных голосов текущего провайдера.
        /// </summary>
        /// <returns>Массив установленных голосов.</returns>
        protected abstract VoiceInfo[] LoadInstalledVoices();

        /// <summary>
        /// Освобождает нативные и внутренние ресурсы конкретного провайдера.
        /// </summary>
        protected abstract void DisposeVoiceResources();

        /// <summary>
        /// Возвращает имя голоса для воспроизведения: выбранный голос или первый доступный, если выбор пуст.
        /// </summary>
        /// <param name="selectedVoice">Выбранный пользователем голос.</param>
        /// <returns>Имя голоса или <see langword="null"/>, если голоса недоступны.</returns>
        protected string ResolveSelectedVoice(string selectedVoice)
        {
            if (string.IsNullOrEmpty(selectedVoice))
                return GetVoices().Select(voice => voice.Name).FirstOrDefault();

            return selectedVoice;
        }

        /// <summary>
        /// Освобождает ресурсы провайдера.
        /// </summary>
        /// <param name="disposing"><see langword="true"/> при вызове из Dispose.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            if (disposing)
            {
                // Unsubscribing from the global localizer event is what lets the provider be
                // collected after disposal.
                ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;
                DisposeVoiceResources();
            }

            _isDisposed = true;
        }

        private void OnLanguageChanged(object sender, string _)
        {
            if (_isDisposed) return;
            // Both caches depend on the interface language, so both are rebuilt when it changes.
            _preparedTextCache.Clear();
            _installedVoicesCache = LoadInstalledVoices();
        }
    }
}
