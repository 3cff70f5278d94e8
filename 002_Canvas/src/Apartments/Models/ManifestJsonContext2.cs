using System.Text.Json.Serialization;

namespace Apartments.Models {
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(global::App.Region.ContentManifest), TypeInfoPropertyName = "ManifestInfo")]
internal partial class ManifestJsonContext2: JsonSerializerContext {
}
[JsonSerializable(typeof(ManifestIndex), TypeInfoPropertyName = "ManifestInfo")]
[JsonSerializable(typeof(UpdateManifest), TypeInfoPropertyName = "ReleaseInfo")]
internal partial class ManifestJsonContext: JsonSerializerContext {
}
}
