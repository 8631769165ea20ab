/*
 * Holds the active UI language and its string table, which is loaded from JSON assets bundled with
 * the app, and serves lookups through the indexer. SwitchLanguage loads a new table under a lock,
 * records the first loaded language as a fallback and refreshes dependent values. It then raises
 * change events so that bindings to the indexer re-read their text. A lookup falls back from the
 * current table to the fallback table, then to the key itself.
 */
using Avalonia.Platform;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using TradeApp.Core;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Windows.DOM.Elements.Deals;

namespace TradeApp.Core.Localization
{
    internal sealed class Localizer : INotifyPropertyChanged
    {

        #region Variables

        internal const string RussianCode = "ru-RU", EnglishCode = "en-US", UkrainianCode = "uk-UA", SpanishCode = "es-LA";
        internal static readonly List<string> AvailableLanguages = [EnglishCode, RussianCode, UkrainianCode, SpanishCode];
        /// <summary>
        /// Maps two-letter codes to the full culture codes used for asset names; LangMapReversed is
        /// its inverse.
        /// </summary>
        internal static readonly Dictionary<string, string> LangMap = new(StringComparer.Ordinal)
        {
            ["ru"] = RussianCode,
            ["en"] = EnglishCode,
            ["uk"] = UkrainianCode,
            ["es"] = SpanishCode
        };

        internal static readonly Dictionary<string, string> LangMapReversed = new(StringComparer.Ordinal)
        {
            ["ru-RU"] = "ru",
            ["en-US"] = "en",
            ["uk-UA"] = "uk",
            ["es-LA"] = "es"
        };

        private readonly Lock OnLanguageChangedLocker = new Lock();
        private Dictionary<string, string> Data = null!;
        private Dictionary<string, string> _defaultData = null!;
        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler<string>? OnLanguageChanged;
        private string _lKLanguage = string.Empty;
        internal static readonly string LocalizationPath = $"avares://{Program.DefaultAppName}/Assets/Localization";
        public string Language
        {
            get => _lKLanguage;
            private set => _lKLanguage = value;
        }
        private CultureInfo _culture = CultureInfo.InvariantCulture;
        public CultureInfo Culture
        {
            get => _culture;
            private set => _culture = value;
        }

        /// <summary>
        /// Short code of the current language, such as "uk" for uk-UA; an unknown or not-yet-set
        /// Language gives "en".
        /// </summary>
        public string LKLanguage
        {
            get
            {
                if (!LangMapReversed.TryGetValue(Language, out string? value))
                    value = "en";
                return value;
            }
        }

        private string _defaultLanguage = string.Empty;

        public string DefaultLanguage
        {
            get => _defaultLanguage;
            private set => _defaultLanguage = value;
        }

        private readonly Dictionary<string, string> _knowledgeBaseLinks = new(StringComparer.Ordinal);

        public Dictionary<string, string> KnowledgebaseLinks
        {
            get => _knowledgeBaseLinks;
        }


        #endregion

        #region Public

        /// <summary>
        /// E.g. with uk-UA active and en-US as the fallback, a key missing from the Ukrainian table
        /// returns the English text, and a key absent from both returns the key itself. Before any
        /// switch, Data is null and every key comes back unchanged.
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (Data == null) return key;

                if (Data.TryGetValue(key, out string? value))
                    return value;

                if (!DefaultLanguage.Equals(Language) &&
                    _defaultData?.TryGetValue(key, out value) == true)
                    return value;

                return key;
            }
        }

        /// <summary>
        /// Accepts only exact matches of the four supported culture names; e.g. en-GB or es-ES
        /// falls back to en-US.
        /// </summary>
        public static string DetectLocale()
        {
            string localInPC = Thread.CurrentThread.CurrentCulture.Name, currentLocale;
            if (localInPC == RussianCode || localInPC == EnglishCode ||
                localInPC == UkrainianCode || localInPC == SpanishCode)
                currentLocale = localInPC;
            else
                currentLocale = EnglishCode;
            return currentLocale;
        }

        /// <summary>
        /// Returns true whenever it returns; a missing or unreadable package ends in an exception
        /// instead. Theme-change suppression is lifted in finally, so it is restored on failure
        /// too.
        /// </summary>
        public bool SwitchLanguage(string languageCode)
        {
            ProgramCore.ThemesManager.DisableThemeChangeEvent = true;
            try
            {
                lock (OnLanguageChangedLocker)
                {
                    Data = LoadData(languageCode);
                    Language = languageCode;
                    Culture = CultureInfo.GetCultureInfo(languageCode);

                    // Only the first successful switch sets the default; later switches never
                    // replace the fallback set. It is set before the lookups below, which read it.
                    if (string.IsNullOrWhiteSpace(DefaultLanguage))
                    {
                        DefaultLanguage = Language;
                        _defaultData = new Dictionary<string, string>(Data, StringComparer.Ordinal);
                    }

                    DealsArea.MDTitle = this["MDTitle"];
                    UpdateKnowledgebaseLink();

                }
                // Raised after the lock is released, so event handlers run without holding it.
                RaiseSwitchLanguage();

            }
            finally
            {
                ProgramCore.ThemesManager.DisableThemeChangeEvent = false;
            }

            return true;
        }
        #endregion

        #region Private

        /// <summary>
        /// path is a language code; e.g. "ru-RU" reads Assets/Localization/ru-RU.json from the
        /// app's resources. JSON that deserializes to null, such as the literal null, raises
        /// AppException.
        /// </summary>
        private static Dictionary<string, string> LoadData(string path)
        {
            string fileUri = LocalizationPath + $"/{path}.json";
            using (StreamReader sr = new StreamReader(AssetLoader.Open(new Uri(fileUri)), Encoding.UTF8))
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(sr.ReadToEnd() ??
                    throw new AppException(AppNotification.LocalizationPackageIncorrect, path)) ??
                    throw new AppException(AppNotification.LocalizationPackageIncorrect, path);
            }
        }

        private void RaiseSwitchLanguage()
        {
            // Announces the indexer under both names, "Item" and "Item[]", so that indexer
            // bindings refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            OnLanguageChanged?.Invoke(this, Language);
        }

        /// <summary>
        /// Picks the link for the current language, then the en-US link, then a fixed default
        /// address; empty entries count as absent. Keys are full culture codes compared ordinally.
        /// </summary>
        public void UpdateKnowledgebaseLink()
        {
            bool en = _knowledgeBaseLinks.TryGetValue(Language, out string? link);
            bool us = _knowledgeBaseLinks.TryGetValue(EnglishCode, out string? linkUS);

            if (en && !string.IsNullOrEmpty(link))
                ProgramCore.KnowledgeBaseURL = link;
            else if (us && !string.IsNullOrEmpty(linkUS))
                ProgramCore.KnowledgeBaseURL = linkUS;
            else
                ProgramCore.KnowledgeBaseURL = "https://knowledgebase.example/docs/terminal/";

        }

        #endregion

    }

}
