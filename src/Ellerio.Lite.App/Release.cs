/*
 * Describes one downloadable release entry, mapping lowercase JSON fields to product, channel,
 * version, download location, SHA-256 digest and byte size.
 */
using System.Text.Json.Serialization;

namespace Ellerio.Lite.App;

internal sealed record Release(
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("bytes")] long Bytes);
