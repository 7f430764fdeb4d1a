using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telvalio.Core.Update
{
    /// <summary>
    /// Manifesto pubblicato dal sistema di update.
    /// </summary>
    public sealed class UpdateFeed
    {
        [JsonPropertyName("updatedAt")]
        public string? UpdatedAt { get; set; }

        /// <summary>
        /// canale → architettura → release. Architetture tipiche: "x64", "arm64".
        /// </summary>
        [JsonPropertyName("channels")]
        public Dictionary<string, Dictionary<string, UpdateRelease>?>? Channels { get; set; }
    }

    /// <summary>
    /// Version, Url and Sha256 are all required by the checker; a release missing any of them
    /// yields an Error result.
    /// </summary>
    public sealed class UpdateRelease
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        /// <summary>Pacchetto: url assoluto o relativo alla cartella del feed.</summary>
        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        /// <summary>
        /// Size is carried to callers through the release but is not checked here.
        /// </summary>
        [JsonPropertyName("sizeBytes")]
        public long? SizeBytes { get; set; }

        /// <summary>Versione minima supportata; se la corrente è sotto, l'update diventa obbligatorio.</summary>
        [JsonPropertyName("minSupportedVersion")]
        public string? MinSupportedVersion { get; set; }

        /// <summary>
        /// A missing "mandatory" value deserializes to false, so then only minSupportedVersion can
        /// force the update.
        /// </summary>
        [JsonPropertyName("mandatory")]
        public bool Mandatory { get; set; }

        [JsonPropertyName("notes")]
        public string? Notes { get; set; }
    }
}
