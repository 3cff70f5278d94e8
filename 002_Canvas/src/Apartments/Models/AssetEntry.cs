/*
 * Holds one asset's record from JSON: language, path, hash, size and role, each bound to a short
 * lowercase JSON key.
 */
using System.Text.Json.Serialization;

namespace Apartments.Models;

public sealed class AssetEntry {
    [JsonPropertyName("lang")]
    public string Language { get; set; } = "";

    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("role")]
    public string Role { get; set; } = "";
}
