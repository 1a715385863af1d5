using System.Security.Cryptography;

namespace Ellerio.Lite.Account;

/// <summary>
/// Result of an account check: signed in and allowed to use the app, answered from the last check
/// because the server was out of reach, and whether the full edition is owned (null: unknown).
/// </summary>
public sealed record LiteAccess(bool Allowed, bool Offline, bool? OwnsFull);

/// <summary>An offer shown on the home page; the address has passed LiteAccount.ApprovedUrl.</summary>
public sealed record Promotion(string Header, string Body, string Button, Uri Url);

/// <summary>Settings of the account service; the address and key can be pointed elsewhere from the environment.</summary>
public static class LiteConfig
{
    /// <summary>How long an account check result is reused before the server is asked again.</summary>
    public static readonly TimeSpan OnlineRefresh = TimeSpan.FromMinutes(10);

    /// <summary>Base address of the auth service (ELLERIO_AUTH_URL), ending in a slash.</summary>
    public static Uri AuthUrl => new(Environment.GetEnvironmentVariable("ELLERIO_AUTH_URL") ?? "https://auth.vendor.example/");

    /// <summary>The service's public (anon) key (ELLERIO_AUTH_KEY), sent as the apikey header.</summary>
    public static string AnonKey => Environment.GetEnvironmentVariable("ELLERIO_AUTH_KEY") ?? "";
}

/// <summary>The offline copy of an account check, of which only its removal is used.</summary>
internal sealed record OfflineSession;

/// <summary>Holds the public key that entitlement tokens are signed with.</summary>
internal sealed class EntitlementTokenVerifier : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create();

    public EntitlementTokenVerifier(string publicKeyPem) => _key.ImportFromPem(publicKeyPem);

    public void Dispose() => _key.Dispose();
}

/// <summary>Opens an address in the default browser.</summary>
public sealed class SystemBrowser : IBrowserLauncher
{
    public void Open(Uri uri) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
}
