using System.Text.Json.Serialization;

namespace Apartments.Models {
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(global::App.Region.ContentManifest))]
internal partial class ManifestJsonContext2: JsonSerializerContext {
}
}
