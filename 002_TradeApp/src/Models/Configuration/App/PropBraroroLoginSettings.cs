/*
 * Keeps a separate login and encrypted password for each Prop Braroro environment, and swaps them
 * into one shared credentials object when the selected environment changes. The selected
 * environment is saved as a settings row through the DbContext. The credentials for each
 * environment are loaded and exported as lists by separate calls. The dictionary holds snapshots
 * that are refreshed from the shared object before every switch and every export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.Credentials;
using TradeApp.ViewModels;

namespace TradeApp.Models.Configuration.App
{
    /// <summary>
    /// Настройки выбора контура Prop Braroro.
    /// </summary>
    internal sealed class PropBraroroLoginSettings : ViewModelBase, IDBSettings, IDBData
    {
        /// <summary>
        /// The live object edited by the login window; this class overwrites its Login and
        /// PasswordEncrypted whenever the environment is switched or credentials are loaded.
        /// </summary>
        private readonly IApplicationCredentials activeCredentials;
        /// <summary>
        /// Holds at most one entry per environment; the entry for the selected environment can lag
        /// behind the live fields until SaveActiveFields runs.
        /// </summary>
        private readonly Dictionary<PropBraroroLoginEnvironment, PropBraroroLoginCredentialData> savedCredentials;
        private PropBraroroLoginEnvironment selectedEnvironment;

        /// <summary>
        /// Создает группу настроек.
        /// </summary>
        /// <param name="activeCredentials">Активные данные окна авторизации.</param>
        internal PropBraroroLoginSettings(IApplicationCredentials activeCredentials)
        {
            savedCredentials = new Dictionary<PropBraroroLoginEnvironment, PropBraroroLoginCredentialData>();
            this.activeCredentials = activeCredentials ?? throw new ArgumentNullException(nameof(activeCredentials));
        }

        /// <summary>
        /// Выбранный контур Prop Braroro.
        /// </summary>
        internal PropBraroroLoginEnvironment SelectedEnvironment
        {
            get => selectedEnvironment;

            set
            {
                // Rejects integers cast to the enum that are not members, so dictionary keys only
                // hold defined environments.
                if (!Enum.IsDefined(typeof(PropBraroroLoginEnvironment), value))
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Prop login environment is not supported.");
                }

                if (selectedEnvironment == value)
                {
                    return;
                }

                // The order matters: saving before the field changes stores the current fields
                // under the old environment, and loading afterwards fills the fields for the new
                // one.
                SaveActiveFields();
                selectedEnvironment = value;
                LoadActiveFields();
                RaisePropertyChanged(nameof(SelectedEnvironment));
            }
        }

        /// <summary>
        /// Возвращает идентификатор свойства в системе настроек.
        /// </summary>
        /// <param name="keys">Ключи свойства.</param>
        /// <returns>Сформированный идентификатор.</returns>
        public string GetPropertyID(params object[] keys)
        {
            // Only the first key is used, giving for example
            // "PropBraroroLoginSettings.SelectedEnvironment". Calling with no keys throws.
            return $"{nameof(PropBraroroLoginSettings)}.{keys[0]}";
        }

        /// <summary>
        /// Сохраняет настройки в базу данных.
        /// </summary>
        /// <param name="context">Контекст базы данных.</param>
        public void SaveToDB(DbContext context)
        {
            // Stores the member name, which LoadFromDB parses back ignoring case.
            context.Add(new DBSettingItem(GetPropertyID(nameof(SelectedEnvironment)), SelectedEnvironment.ToString()));
        }

        /// <summary>
        /// Загружает настройки из базы данных.
        /// </summary>
        /// <param name="context">Контекст базы данных.</param>
        public void LoadFromDB(DbContext context)
        {
            DBSettingItem? selectedItem = context.Find<DBSettingItem>(GetPropertyID(nameof(SelectedEnvironment)));
            PropBraroroLoginEnvironment environment;
            // A missing row, unparsable text or a numeric string that names no member falls back
            // to default. Going through the setter means a real change first saves the current
            // fields under the previous environment.
            SelectedEnvironment = selectedItem != null
                                  && Enum.TryParse(selectedItem.Data, true, out environment)
                                  && Enum.IsDefined(typeof(PropBraroroLoginEnvironment), environment)
                ? environment
                : default;
        }

        /// <summary>
        /// Загружает сохраненные учетные данные по контурам.
        /// </summary>
        /// <param name="credentials">Сохраненные данные учетных данных.</param>
        /// <param name="selectedEnvironment">Сохраненный выбранный контур.</param>
        internal void LoadCredentials(IEnumerable<PropBraroroLoginCredentialData> credentials, int? selectedEnvironment = null)
        {
            // Discards all existing snapshots, including any taken earlier from the live fields.
            savedCredentials.Clear();
            if (credentials != null)
            {
                foreach (PropBraroroLoginCredentialData credential in credentials)
                {
                    if (credential != null
                        && Enum.IsDefined(typeof(PropBraroroLoginEnvironment), credential.Environment))
                    {
                        PropBraroroLoginEnvironment environment = (PropBraroroLoginEnvironment)credential.Environment;
                        // A later entry for the same environment replaces an earlier one, and the
                        // copy turns a null login or password into an empty string.
                        savedCredentials[environment] = Copy(credential);
                    }
                }
            }

            if (selectedEnvironment.HasValue
                && Enum.IsDefined(typeof(PropBraroroLoginEnvironment), selectedEnvironment.Value))
            {
                PropBraroroLoginEnvironment environment = (PropBraroroLoginEnvironment)selectedEnvironment.Value;
                // Sets the field directly instead of using the setter, so the live fields are not
                // saved under the old environment; the loaded snapshots take priority here.
                if (this.selectedEnvironment != environment)
                {
                    this.selectedEnvironment = environment;
                    RaisePropertyChanged(nameof(SelectedEnvironment));
                }
            }

            // If the loaded list has no entry for the current environment but the window already
            // holds a login or password, those values become that environment's entry instead of
            // being blanked below. For example, if the list covers only another environment and
            // the window shows login "a", then "a" is saved and reloaded unchanged.
            if (!savedCredentials.ContainsKey(SelectedEnvironment)
                && (!string.IsNullOrWhiteSpace(activeCredentials.Login) || !string.IsNullOrWhiteSpace(activeCredentials.PasswordEncrypted)))
            {
                SaveActiveFields();
            }

            LoadActiveFields();
        }

        /// <summary>
        /// Экспортирует учетные данные по контурам.
        /// </summary>
        /// <returns>Сохраненные данные учетных данных.</returns>
        internal List<PropBraroroLoginCredentialData> ExportCredentials()
        {
            // Captures current edits first, so the selected environment's entry matches what the
            // window shows.
            SaveActiveFields();
            // Sorted by the enum's numeric value; returning copies keeps callers from changing the
            // stored snapshots.
            return savedCredentials
                .OrderBy(item => item.Key)
                .Select(item => Copy(item.Value))
                .ToList();
        }

        private static PropBraroroLoginCredentialData Copy(PropBraroroLoginCredentialData credential)
        {
            return new PropBraroroLoginCredentialData
            {
                Environment = credential.Environment,
                Login = credential.Login ?? string.Empty,
                PasswordEncrypted = credential.PasswordEncrypted ?? string.Empty
            };
        }

        private void SaveActiveFields()
        {
            // Replaces any earlier entry and takes the live values as they are, without the
            // null-to-empty conversion that Copy applies.
            savedCredentials[SelectedEnvironment] = new PropBraroroLoginCredentialData
            {
                Environment = (int)SelectedEnvironment,
                Login = activeCredentials.Login,
                PasswordEncrypted = activeCredentials.PasswordEncrypted
            };
        }

        private void LoadActiveFields()
        {
            PropBraroroLoginCredentialData credential;
            if (savedCredentials.TryGetValue(SelectedEnvironment, out credential))
            {
                activeCredentials.Login = credential.Login;
                activeCredentials.PasswordEncrypted = credential.PasswordEncrypted;
            }
            else
            {
                // An environment without a saved entry gets blank fields, so the previous
                // environment's login is not carried over.
                activeCredentials.Login = string.Empty;
                activeCredentials.PasswordEncrypted = string.Empty;
            }
        }
    }
}
