/*
 * Keeps one login and encrypted password per Prop environment, and swaps them into a shared
 * active-credentials object whenever the selected environment changes. The selected environment is
 * stored as a settings row through a DbContext. Per-environment credentials come in through
 * LoadCredentials and go out through ExportCredentials. Before a switch or an export, the active
 * credentials are written back into the dictionary, so edits made on the active object are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.Credentials;
using TradeApp.ViewModels;

namespace TradeApp.Models.Configuration.App;

/// <summary>
/// Синхронизирует выбранное Prop окружение с активными учётными данными
/// приложения.
/// </summary>
internal sealed class PropLoginSettings : ViewModelBase, IDBSettings, IDBData
{
    /// <summary>
    /// This object is shared with other code, and its Login and PasswordEncrypted are overwritten
    /// on every environment switch and credential load.
    /// </summary>
    private readonly IApplicationCredentials _activeCredentials;
    /// <summary>
    /// Holds at most one entry per environment. Entries are new objects built here, so the callers'
    /// credential objects are never modified.
    /// </summary>
    private readonly Dictionary<PropLoginEnvironment, PropLoginCredentialData> _credentialsByEnvironment = new();
    /// <summary>
    /// Holds the enum's default value until LoadFromDB or the setter assigns another one.
    /// </summary>
    private PropLoginEnvironment _selectedEnvironment;

    /// <summary>
    /// Создает синхронизатор с активными учётными данными приложения.
    /// </summary>
    internal PropLoginSettings(IApplicationCredentials activeCredentials)
    {
        _activeCredentials = activeCredentials ?? throw new ArgumentNullException(nameof(activeCredentials));
    }

    /// <summary>
    /// Текущее окружение Prop-платформы.
    /// </summary>
    internal PropLoginEnvironment SelectedEnvironment
    {
        get => _selectedEnvironment;
        set
        {
            // Rejects cast integers that name no member, such as (PropLoginEnvironment)99, before
            // any credentials are moved.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Prop login environment is not supported.");
            }

            // Selecting the current environment again returns here, so the credentials are not
            // saved or reloaded and no change notification is raised.
            if (_selectedEnvironment == value)
            {
                return;
            }

            // The outgoing environment's credentials must be captured before the field changes.
            // Otherwise they would be filed under the new environment and the old environment's
            // edits would be lost.
            SaveCurrentCredentials();
            _selectedEnvironment = value;
            ApplySelectedCredentials();
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Возвращает идентификатор настройки по переданному ключу.
    /// </summary>
    public string GetPropertyID(params object[] keys)
    {
        // Only the first key is used, so "SelectedEnvironment" gives
        // "PropLoginSettings.SelectedEnvironment". An empty keys array throws.
        return $"{nameof(PropLoginSettings)}.{keys[0]}";
    }

    /// <summary>
    /// Добавляет текущее окружение в контекст сохранения настроек.
    /// </summary>
    public void SaveToDB(DbContext context)
    {
        // Stores the enum name, which LoadFromDB parses back ignoring case.
        context.Add(new DBSettingItem(
            GetPropertyID(nameof(SelectedEnvironment)),
            SelectedEnvironment.ToString()));
    }

    /// <summary>
    /// Загружает сохранённое окружение.
    /// </summary>
    public void LoadFromDB(DbContext context)
    {
        var item = context.Find<DBSettingItem>(GetPropertyID(nameof(SelectedEnvironment)));
        // A missing row, unparsable text, or a numeric string for an undefined value such as "99"
        // (which TryParse accepts) falls back to default. Assigning through the property runs the
        // credential swap whenever the value differs.
        SelectedEnvironment = item is not null && Enum.TryParse<PropLoginEnvironment>(item.Data, true, out var environment)
                              && Enum.IsDefined(environment)
            ? environment
            : default;
    }

    /// <summary>
    /// Загружает сохранённые учётные данные по окружениям и подставляет
    /// данные выбранного окружения в активные учётные данные.
    /// </summary>
    internal void LoadCredentials(IEnumerable<PropLoginCredentialData> credentials)
    {
        // Every earlier entry is discarded, so a null list leaves no environment with saved
        // credentials.
        _credentialsByEnvironment.Clear();

        if (credentials is not null)
        {
            foreach (var saved in credentials)
            {
                // Null entries and unknown environment numbers are skipped. When two entries share
                // an environment, the later one wins.
                if (saved is null || !Enum.IsDefined(typeof(PropLoginEnvironment), saved.Environment))
                {
                    continue;
                }

                var environment = (PropLoginEnvironment)saved.Environment;
                _credentialsByEnvironment[environment] = Copy(saved);
            }
        }

        // When the list has nothing for the selected environment but the active object already
        // holds a login or password, those values become that environment's entry instead of being
        // blanked below.
        if (!_credentialsByEnvironment.ContainsKey(SelectedEnvironment))
        {
            if (!string.IsNullOrWhiteSpace(_activeCredentials.Login)
                || !string.IsNullOrWhiteSpace(_activeCredentials.PasswordEncrypted))
            {
                SaveCurrentCredentials();
            }
        }

        ApplySelectedCredentials();
    }

    /// <summary>
    /// Возвращает копии учётных данных всех окружений для последующего
    /// шифрования и сохранения.
    /// </summary>
    internal List<PropLoginCredentialData> ExportCredentials()
    {
        // Unsaved edits on the active credentials are captured first, so the export includes them.
        SaveCurrentCredentials();

        // Sorting by environment gives a stable order. Returning copies keeps the dictionary
        // unaffected by changes to the list.
        return _credentialsByEnvironment
            .OrderBy(item => item.Key)
            .Select(item => Copy(item.Value))
            .ToList();
    }

    /// <summary>
    /// A null Login or PasswordEncrypted becomes an empty string.
    /// </summary>
    private static PropLoginCredentialData Copy(PropLoginCredentialData credential)
    {
        return new PropLoginCredentialData
        {
            Environment = credential.Environment,
            Login = credential.Login ?? string.Empty,
            PasswordEncrypted = credential.PasswordEncrypted ?? string.Empty
        };
    }

    private void SaveCurrentCredentials()
    {
        // Replaces any existing entry for the selected environment and copies the values as they
        // are, including nulls.
        _credentialsByEnvironment[SelectedEnvironment] = new PropLoginCredentialData
        {
            Environment = (int)SelectedEnvironment,
            Login = _activeCredentials.Login,
            PasswordEncrypted = _activeCredentials.PasswordEncrypted
        };
    }

    private void ApplySelectedCredentials()
    {
        // An environment without an entry gets an empty login and password, so another
        // environment's credentials never stay active.
        if (_credentialsByEnvironment.TryGetValue(SelectedEnvironment, out var saved))
        {
            _activeCredentials.Login = saved.Login;
            _activeCredentials.PasswordEncrypted = saved.PasswordEncrypted;
        }
        else
        {
            _activeCredentials.Login = string.Empty;
            _activeCredentials.PasswordEncrypted = string.Empty;
        }
    }
}
