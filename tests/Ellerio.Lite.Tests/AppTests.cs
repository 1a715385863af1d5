/*
 * Tests update-manifest checks and locale lookup. One 2048-bit RSA key, made once per run, signs
 * test manifests, and its public key goes to VerifyManifest as base64 SubjectPublicKeyInfo
 * together with the running version. Manifest base64-encodes a release JSON as the payload and
 * signs it; its signed argument lets the signature cover other bytes than the payload.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ellerio.Lite.App;

namespace Ellerio.Lite.Tests;

public class AppTests
{
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    private static byte[] Release(string version = "1.2.0", string product = "DalnoTra", string? url = null) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            product, channel = "lite-stable", version,
            url = url ?? $"https://updates.example/downloads/tweaker-lite/{version}/DalnoTraSetup.exe",
            sha256 = new string('a', 64), bytes = 1000,
        });

    private static byte[] Manifest(byte[] payload, byte[]? signed = null) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        payload = Convert.ToBase64String(payload),
        signature = Convert.ToBase64String(Key.SignData(signed ?? payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
    });

    [Fact]
    public void UpdateCheckTakesOnlyANewerSignedReleaseOfThisProduct()
    {
        // Only a strictly newer version is returned; the same version or an older one gives null.
        Assert.Equal("1.2.0", UpdateService.VerifyManifest(Manifest(Release()), PublicKey, "1.1.9")?.Version);
        Assert.Null(UpdateService.VerifyManifest(Manifest(Release()), PublicKey, "1.2.0"));
        Assert.Null(UpdateService.VerifyManifest(Manifest(Release()), PublicKey, "1.3.0"));

        // Here the payload says 1001 bytes while the signature covers the original 1000, so
        // verification throws CryptographicException.
        var changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Release()).Replace("1000", "1001"));
        Assert.Throws<CryptographicException>(() => UpdateService.VerifyManifest(Manifest(changed, Release()), PublicKey, "1.0.0"));
        // A valid signature is not enough: a different host, a different download path or another
        // product each throws InvalidDataException.
        foreach (var other in new[]
                 {
                     Release(url: "https://elsewhere.example/downloads/tweaker-lite/1.2.0/DalnoTraSetup.exe"),
                     Release(url: "https://updates.example/downloads/other/1.2.0/DalnoTraSetup.exe"),
                     Release(product: "Other"),
                 })
            Assert.Throws<InvalidDataException>(() => UpdateService.VerifyManifest(Manifest(other), PublicKey, "1.0.0"));
    }

    [Fact]
    public void LocaleTranslatesFallsBackAndFormats()
    {
        var locale = new Locale();

        locale.Set("de");
        Assert.Equal("Konto", locale.Text("Account"));
        // The extra argument is put into the translated text.
        Assert.Equal("GTA V Legacy boosten", locale.Text("Boost", "GTA V Legacy"));
        // An unknown key comes back unchanged, and an unknown language falls back to the English
        // text.
        Assert.Equal("NoSuchKey", locale.Text("NoSuchKey"));
        locale.Set("xx");
        Assert.Equal("Account", locale.Text("Account"));
    }
}
