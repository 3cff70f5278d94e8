/*
 * Models the content manifest deserialized from JSON: version, generation text, base URL and a
 * list of asset entries, which starts empty rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Apartments.Models;

namespace App.Region;

public sealed class ContentManifest {
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("generated")]
    public string Generated { get; set; } = "";

    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";

    [JsonPropertyName("assets")]
    public List<AssetEntry> Assets { get; set; } = new List<AssetEntry>();
}
