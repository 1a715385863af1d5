/*
 * Persists one object as camel-case JSON encrypted with Windows DPAPI for the current user, and
 * reads it back. Save serializes the object, protects it with entropy derived from a purpose
 * string, writes a temporary file and moves it over the target. Load reverses those steps, and
 * deletes the file when reading, decryption or parsing fails. SecureSessionStore forwards to one
 * such file for account sessions, using a fixed purpose.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Ellerio.Lite.Account;

/// <summary>
/// Thread-safe, crash-resistant, DPAPI-protected JSON file store.
/// Owns the canonical protect → atomic write/move, unprotect → deserialize patterns.
/// </summary>
public sealed class ProtectedJsonFile<T> where T : class
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _path;
    private readonly ILog? _log;
    /// <summary>
    /// Bytes protected under one purpose fail to unprotect under another, so Load treats them as
    /// unreadable and deletes them.
    /// </summary>
    private readonly byte[] _entropy;
    /// <summary>
    /// Serializes calls on this instance only; separate instances for the same path do not share
    /// it.
    /// </summary>
    private readonly Lock _lock = new();

    public ProtectedJsonFile(string path, string purpose, ILog? log = null)
    {
        _path = path;
        _log = log;
        _entropy = Encoding.UTF8.GetBytes(purpose);
    }

    /// <summary>Returns null if file is missing or unreadable (corrupted/wrong user).</summary>
    public T? Load()
    {
        lock (_lock)
        {
            if (!File.Exists(_path)) return null;

            try
            {
                var protectedBytes = File.ReadAllBytes(_path);
                // CurrentUser scope makes a file written by another Windows account throw
                // CryptographicException here.
                var plain = ProtectedData.Unprotect(protectedBytes, _entropy, DataProtectionScope.CurrentUser);
                try
                {
                    return JsonSerializer.Deserialize<T>(plain, Options);
                }
                finally
                {
                    // Wipes the decrypted JSON whether or not deserialization throws.
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException
                                          or IOException or UnauthorizedAccessException)
            {
                _log?.Warn($"{Path.GetFileName(_path)} unreadable, discarded ({ex.GetType().Name})");
                // Removes the bad file so later loads return null without retrying it.
                TryDelete();
                return null;
            }
        }
    }

    public void Save(T value)
    {
        lock (_lock)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(value, Options);
            try
            {
                var protectedBytes = ProtectedData.Protect(plain, _entropy, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var tmp = _path + ".tmp";
                // Writing to a side file, then replacing the target, means an interrupted write
                // leaves the previous file whole instead of truncated.
                File.WriteAllBytes(tmp, protectedBytes);
                File.Move(tmp, _path, overwrite: true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    public void Clear()
    {
        lock (_lock) { TryDelete(); }
    }

    private void TryDelete()
    {
        try
        {
            File.Delete(_path);
            // Also removes a temporary file left by an interrupted Save.
            File.Delete(_path + ".tmp");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.Warn($"could not delete {Path.GetFileName(_path)}", ex);
        }
    }
}

/// <summary>
/// Stores current-user DPAPI-protected session tokens.
/// Thin façade over ProtectedJsonFile.
/// </summary>
public sealed class SecureSessionStore
{
    private readonly ProtectedJsonFile<AccountSession> _file;

    public SecureSessionStore(string path, ILog? log = null)
    {
        // Changing this string makes existing session files fail to unprotect, so Load discards
        // them.
        _file = new(path, "Ellerio.Lite.AccountSession.v1", log);
    }

    /// <summary>Returns null if file is missing or unreadable (corrupted/wrong user).</summary>
    public AccountSession? Load() => _file.Load();

    public void Save(AccountSession session) => _file.Save(session);

    public void Clear() => _file.Clear();
}
