/*
 * Shared source of localized strings: the indexer looks keys up in the project resources for the
 * chosen culture. Changing the culture raises PropertyChanged with an empty name, which tells WPF
 * bindings such as LocalizeExtension that all values changed, indexer values included. It then
 * raises OnLanguageChanged with the culture name.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Text;

namespace TradeApp.Setup.BA.Localization
{
    using Properties;

    public class Localizer : INotifyPropertyChanged
    {
        internal const string RussianCode = "ru-RU";
        internal const string EnglishCode = "en-US";
        internal const string UkrainianCode = "uk-UA";
        internal const string SpanishCode = "es";

        public static readonly Localizer Instance = new Localizer();

        private readonly ResourceManager resourcesManager = Resources.ResourceManager;

        private CultureInfo currentCulture;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<string> OnLanguageChanged;

        /// <summary>
        /// Before any culture is set, currentCulture is null, and ResourceManager then uses the
        /// thread's current UI culture.
        /// </summary>
        public string this[string key] => resourcesManager.GetString(key, currentCulture);

        public static void SetLanguage()
        {
            string locale = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            // Only exact matches are kept. For example en-GB or es-ES falls back to en-US, while
            // plain es is kept.
            if (locale != RussianCode && locale != EnglishCode && locale != UkrainianCode && locale != SpanishCode)
            {
                locale = EnglishCode;
            }
            SetLanguage(locale);
        }

        public static void SetLanguage(string locale)
        {
            Instance.CurrentCulture = new CultureInfo(locale);
        }

        public CultureInfo CurrentCulture
        {
            get => currentCulture;
            set
            {
                if (currentCulture == value)
                {
                    return;
                }

                currentCulture = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
                OnLanguageChanged?.Invoke(this, CurrentCulture.Name);
            }
        }
    }
}
