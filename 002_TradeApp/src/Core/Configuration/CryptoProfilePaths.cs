/*
 * Builds the folder and file paths of one Crypto account profile under
 * "<root>/Accounts/<accountKey>", with Settings, Cache and the credentials file inside it. It only
 * computes strings and creates no folders.
 */
using System.IO;

namespace TradeApp.Core.Configuration;

internal sealed class CryptoProfilePaths
{
    internal CryptoProfilePaths(string rootPath, string accountKey)
    {
        AccountKey = accountKey;
        RootPath = System.IO.Path.Combine(rootPath, "Accounts", accountKey);
        SettingsPath = System.IO.Path.Combine(RootPath, "Settings");
        CachePath = System.IO.Path.Combine(RootPath, "Cache");
        // Sounds sit under the shared root rather than the account folder, so every account uses
        // the same sound folder.
        SoundsPath = System.IO.Path.Combine(rootPath, "Sound");
        CredentialsPath = System.IO.Path.Combine(RootPath, "DO_NOT_SHARE.securedata");
    }

    internal string AccountKey { get; }

    internal string RootPath { get; }

    internal string SettingsPath { get; }

    internal string CachePath { get; }

    internal string SoundsPath { get; }

    internal string CredentialsPath { get; }
}
