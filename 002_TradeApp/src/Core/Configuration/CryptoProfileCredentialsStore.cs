/*
 * Keeps two encrypted JSON files: a bootstrap file at a fixed path with login, password and
 * auto-login fields, and a per-account credentials file under the selected profile. Each read and
 * write happens under one lock. Each write encrypts into a uniquely named temporary file, flushes
 * it to disk, then moves it over the target. Account methods need a profile already selected in
 * the context. After ClearBootstrapLoginForRestart, SaveBootstrap does nothing for the rest of
 * this instance's life.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.Credentials;

namespace TradeApp.Core.Configuration;

/// <summary>
/// Stores exchange credentials under the selected Crypto account.
/// </summary>
internal sealed class CryptoProfileCredentialsStore
{
    private readonly string _bootstrapPath;
    private readonly CryptoProfileContext _context;
    private readonly CryptoProvider _crypto = new();
    private readonly Lock _syncRoot = new();
    /// <summary>
    /// Once set, this is never reset, so a later SaveBootstrap cannot restore the cleared login
    /// before a restart.
    /// </summary>
    private bool _bootstrapLoginCleared;

    internal CryptoProfileCredentialsStore(string bootstrapPath, CryptoProfileContext context)
    {
        _bootstrapPath = Path.GetFullPath(bootstrapPath);
        _context = context;
    }

    internal bool BootstrapLoginCleared
    {
        get
        {
            using var lockScope = _syncRoot.EnterScope();
            return _bootstrapLoginCleared;
        }
    }

    internal CredentialsData? LoadBootstrap()
    {
        using var lockScope = _syncRoot.EnterScope();
        var json = ReadProtected(_bootstrapPath);
        // A missing file gives null, while a file whose JSON deserializes to null throws.
        return json is null
            ? null
            : JsonSerializer.Deserialize<CredentialsData>(json)
              ?? throw new InvalidDataException("Invalid bootstrap credentials.");
    }

    internal CredentialsData LoadAccount()
    {
        // Current is read before the store lock is taken and throws when no profile is selected.
        var path = _context.Current.CredentialsPath;
        using var lockScope = _syncRoot.EnterScope();
        if (!File.Exists(path))
            return new CredentialsData();

        var data = JsonSerializer.Deserialize<CredentialsData>(
            _crypto.Decrypt(File.ReadAllText(path), CryptoDataType.File));
        if (data?.UserConnectionCredentials is null)
            throw new InvalidDataException("Invalid account exchange credentials.");

        // Only the connection credentials are returned, and any other fields in the file are
        // dropped.
        return new CredentialsData
        {
            UserConnectionCredentials = data.UserConnectionCredentials
        };
    }

    internal void SaveAccount(CredentialsData data)
    {
        var profile = _context.Current;
        if (data.UserConnectionCredentials is null)
            throw new InvalidDataException("Invalid account exchange credentials.");

        using var lockScope = _syncRoot.EnterScope();
        // Creates the profile root, which may not exist yet on the first save for an account.
        Directory.CreateDirectory(profile.RootPath);
        var account = new CredentialsData
        {
            UserConnectionCredentials = data.UserConnectionCredentials
        };
        WriteProtected(profile.CredentialsPath, JsonSerializer.Serialize(account));
    }

    /// <summary>Saves the bootstrap login without storing exchange credentials.</summary>
    internal void SaveBootstrap(string login, string passwordEncrypted, bool autoLogin)
    {
        using var lockScope = _syncRoot.EnterScope();
        if (_bootstrapLoginCleared)
            return;

        var json = ReadProtected(_bootstrapPath);
        // Editing a JsonObject keeps any other keys already in the bootstrap file, and content
        // that is not a JSON object throws.
        var bootstrap = json is null
            ? new System.Text.Json.Nodes.JsonObject()
            : System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject
              ?? throw new InvalidDataException("Invalid bootstrap credentials.");
        bootstrap["login"] = login;
        bootstrap["password"] = passwordEncrypted;
        bootstrap["auto_login"] = autoLogin;
        WriteProtected(_bootstrapPath, bootstrap.ToJsonString());
    }

    /// <summary>
    /// Removes the saved login for the current process.
    /// </summary>
    internal void ClearBootstrapLoginForRestart()
    {
        using var lockScope = _syncRoot.EnterScope();
        var json = ReadProtected(_bootstrapPath);
        var bootstrap = json is null
            ? new System.Text.Json.Nodes.JsonObject()
            : System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject
              ?? throw new InvalidDataException("Invalid bootstrap credentials.");
        // Blanks only login and password; auto_login and any other keys keep their values.
        bootstrap["login"] = string.Empty;
        bootstrap["password"] = string.Empty;
        WriteProtected(_bootstrapPath, bootstrap.ToJsonString());
        _bootstrapLoginCleared = true;
    }

    private string? ReadProtected(string path)
        => File.Exists(path)
            ? _crypto.Decrypt(File.ReadAllText(path), CryptoDataType.File)
            : null;

    private void WriteProtected(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The GUID gives each write its own temporary name. CreateNew then fails instead of
        // writing into a file that already exists.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var file = new FileStream(
            temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(file))
        {
            writer.Write(_crypto.Encrypt(json, CryptoDataType.File));
            writer.Flush();
            // Flush(true) forces the encrypted bytes to disk before the rename makes them visible
            // under the real name.
            file.Flush(true);
        }
        // With overwrite true, readers see either the whole old file or the whole new one.
        File.Move(temporary, path, true);
    }
}
