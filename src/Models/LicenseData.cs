using System;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Management;

namespace BRAVINO.Models
{
    /// <summary>
    /// Local license data model.
    /// </summary>
    public class LicenseData
    {
        public string? Email { get; set; }
        /// <summary>
        /// Non-nullable but with no initializer, so it can be null after deserialization when the
        /// stored data lacks it.
        /// </summary>
        public string LicenseKey { get; set; }
        public DateTime ActivatedAt { get; set; }
        /// <summary>
        /// Hardware identifier recorded when the licence was activated.
        /// </summary>
        public string Hwid { get; set; }
    }

    /// <summary>
    /// Encrypted cache wrapper for offline license validation.
    /// </summary>
    public class LicenseCacheData
    {
        /// <summary>
        /// Cache schema version for compatibility tracking.
        /// </summary>
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// Plaintext cache metadata.
        /// </summary>
        [JsonPropertyName("metadata")]
        public CacheMetadata Metadata { get; set; } = new();

        /// <summary>
        /// Encrypted cache data.
        /// </summary>
        [JsonPropertyName("encrypted_data")]
        public string EncryptedData { get; set; }

        /// <summary>
        /// HMAC signature of the cached data.
        /// </summary>
        [JsonPropertyName("hmac_signature")]
        public string HmacSignature { get; set; }

        // Computed properties (not serialized)
        [JsonIgnore] public bool Valid { get; set; }
        /// <summary>
        /// The properties from here down are marked JsonIgnore and so are never written to the
        /// cache file; they must be filled in at runtime, for example from CacheInternalData.
        /// </summary>
        [JsonIgnore] public string? LicenseName { get; set; }
        [JsonIgnore] public bool UpdatesAllowed { get; set; }
        [JsonIgnore] public DateTime LastCheck { get; set; }
        [JsonIgnore] public string? AppVersion { get; set; }
    }

    /// <summary>
    /// Internal data inside encrypted cache.
    /// </summary>
    public class CacheInternalData
    {
        public bool Valid { get; set; }
        public string? LicenseName { get; set; }
        public bool UpdatesAllowed { get; set; }
        /// <summary>
        /// OfflineDays and OfflineUntil describe how long the licence may be used without
        /// contacting the server.
        /// </summary>
        public int OfflineDays { get; set; }
        public string? Salt { get; set; }
        public string? LocalHwid { get; set; }
        public DateTime OfflineUntil { get; set; }
        public DateTime ServerTimestamp { get; set; }
        public DateTime LastCheckLocal { get; set; }
        /// <summary>
        /// Latest UTC time seen so far, kept alongside the local and server timestamps.
        /// </summary>
        public DateTime MaxSeenUtc { get; set; }
    }

    /// <summary>
    /// Server error response for deserialization.
    /// </summary>
    public class ApiErrorResponse
    {
        public bool Valid { get; set; }
    }

    /// <summary>
    /// Represents an available license from the server.
    /// </summary>
    public class AvailableLicense
    {
        [JsonPropertyName("license_key")]
        public string LicenseKey { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("updates_until")]
        public string UpdatesUntil { get; set; }

        [JsonPropertyName("hwid_hash")]
        public string HwidHash { get; set; }

        /// <summary>
        /// Field names in this class are snake_case to match the server's JSON; renaming a
        /// JsonPropertyName breaks deserialization.
        /// </summary>
        [JsonPropertyName("is_registered_to_this_pc")]
        public bool IsRegisteredToThisPc { get; set; }

        [JsonPropertyName("blocked")]
        public bool Blocked { get; set; }
    }
}
