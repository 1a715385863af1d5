/*
 * Finds a newer Lite release in a signed feed, then downloads, verifies and starts its installer.
 * CheckAsync passes the fetched manifest bytes to VerifyManifest. VerifyManifest checks an RSA
 * signature, using a key embedded as assembly metadata, before reading any field, and returns the
 * release only if it is newer. InstallAsync streams that release's installer into a temp staging
 * folder, checks its size, SHA-256 and version info, then launches it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ellerio.Lite.App;

static class UpdateService
{
    const string ProductId = "DalnoTra", Channel = "lite-stable";
    const long MaxInstallerBytes = 250_000_000;
    static readonly Uri Feed = new("https://updates.example/downloads/tweaker-lite/release.json");
    /// <summary>
    /// Redirects come back as 3xx responses instead of being followed, so EnsureSuccessStatusCode
    /// rejects them in both downloads.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler{AllowAutoRedirect=false}) { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Read once at type initialization; SingleOrDefault throws if more than one attribute has this
    /// key.
    /// </summary>
    static readonly string? PublicKey = typeof(UpdateService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .SingleOrDefault(item => item.Key == "LiteUpdatePublicKey")?.Value;

    public static bool Configured => !string.IsNullOrWhiteSpace(PublicKey);
    public static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version!.ToString(3);

    public static async Task<Release?> CheckAsync()
    {
        if (!Configured) throw new InvalidOperationException();
        using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        using var response = await Http.GetAsync(Feed, HttpCompletionOption.ResponseHeadersRead, requestTimeout.Token);
        response.EnsureSuccessStatusCode();
        // Buffers at most 8 KiB of manifest; a larger body fails here, before any parsing.
        await response.Content.LoadIntoBufferAsync(8 * 1024, requestTimeout.Token);
        return VerifyManifest(await response.Content.ReadAsByteArrayAsync(requestTimeout.Token), PublicKey!, CurrentVersion);
    }

    internal static Release? VerifyManifest(byte[] bytes, string encodedPublicKey, string currentVersion)
    {
        using var document = JsonDocument.Parse(bytes);
        var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
        var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
        using RSA key = RSA.Create();
        var publicKey = Convert.FromBase64String(encodedPublicKey);
        key.ImportSubjectPublicKeyInfo(publicKey, out var consumed);
        // The key blob must parse with no trailing bytes and be at least 2048 bits; the signature
        // is PKCS#1 v1.5 with SHA-256 over the raw payload bytes.
        if (consumed != publicKey.Length || key.KeySize < 2048 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Invalid update manifest signature.");
        var release = JsonSerializer.Deserialize<Release>(payload) ?? throw new InvalidDataException();
        if (release.Product != ProductId || release.Channel != Channel || !Version.TryParse(release.Version, out var version)
            || version.Build < 0 || version.Revision >= 0 || release.Bytes <= 0 || release.Bytes > MaxInstallerBytes
            || release.Sha256?.Length != 64 || Convert.FromHexString(release.Sha256).Length != 32
            || !Uri.TryCreate(release.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || url.IdnHost != Feed.IdnHost || !url.IsDefaultPort
            || url.UserInfo.Length != 0 || url.Query.Length != 0 || url.Fragment.Length != 0 || url.AbsolutePath != $"/downloads/tweaker-lite/{version}/DalnoTraSetup.exe")
            throw new InvalidDataException("Invalid Lite update release.");
        // Only a strictly newer version counts: with current "2.4.1", release 2.5.0 is returned
        // and 2.4.1 gives null.
        return version > Version.Parse(currentVersion) ? release : null;
    }

    public static async Task InstallAsync(Release release)
    {
        var folder = Path.Combine(Path.GetTempPath(), "DalnoTra");
        Directory.CreateDirectory(folder);
        // Rejects a staging folder that is a reparse point, such as a symbolic link or junction.
        if (File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Unsafe staging folder.");
        // A fresh GUID per call keeps runs apart, and CreateNew below fails instead of overwriting
        // an existing file.
        var prefix = Path.Combine(folder, $"verified-update-{Guid.NewGuid():N}");
        var temp = prefix + ".tmp";
        var installer = prefix + ".exe";
        bool launched = false;
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(8));
        try
        {
            using (var response = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
            {
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                // Content-Length is optional; when present it must equal the manifest size, and
                // otherwise the loop's running total enforces the size.
                if (length is { } size && size != release.Bytes) throw new InvalidDataException();
                await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
                await using var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                long total = 0; var buffer = new byte[128 * 1024]; int read;
                while ((read = await source.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    total += read;
                    // Aborts as soon as the body overruns the declared size.
                    if (total > release.Bytes) throw new InvalidDataException("Unexpected installer size.");
                    await target.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                }
                if (total != release.Bytes) throw new InvalidDataException("Incomplete installer.");
            }
            File.Move(temp, installer);
            // This read handle with FileShare.Read stays open through hashing, the version check
            // and the launch, so no other handle can open the file for writing meanwhile.
            using var locked = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] hash = await SHA256.HashDataAsync(locked, timeout.Token);
            if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(release.Sha256!))) throw new CryptographicException("Unexpected installer contents.");
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(installer);
            // ProductVersion is compared with the manifest's version string as written, not with
            // the parsed Version.
            if (info.ProductName != "DalnoTra" || info.ProductVersion != release.Version) throw new InvalidDataException("This installer does not match the Lite release.");
            using var install = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer) { UseShellExecute = false, WorkingDirectory = folder });
            if (install is null) throw new InvalidOperationException("The update could not be started.");
            launched = true;
        }
        finally
        {
            File.Delete(temp);
            // Deleting a temp file that was moved or never created does nothing; the installer is
            // kept only once its process has started.
            if (!launched) File.Delete(installer);
        }
    }
}
