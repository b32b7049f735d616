using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRAVINO.Models
{
    /// <summary>
    /// Plaintext part of the legacy licence cache file.
    /// </summary>
    public class CacheMetadata
    {
        [JsonPropertyName("last_check")]
        public DateTime LastCheck { get; set; }

        [JsonPropertyName("app_version")]
        public string? AppVersion { get; set; }

        [JsonPropertyName("salt")]
        public string? Salt { get; set; }
    }

    /// <summary>
    /// Answer of the legacy licence check (licence_check.php). The JSON names are the server's.
    /// </summary>
    public class LicenseCheckResponse
    {
        [JsonPropertyName("valid")]
        public bool Valid { get; set; }

        [JsonPropertyName("license_name")]
        public string? LicenseName { get; set; }

        [JsonPropertyName("updates_allowed")]
        public bool UpdatesAllowed { get; set; }

        [JsonPropertyName("offline_days")]
        public int OfflineDays { get; set; }

        [JsonPropertyName("salt")]
        public string? Salt { get; set; }

        [JsonPropertyName("max_allowed_version")]
        public string? MaxAllowedVersion { get; set; }

        [JsonPropertyName("signature")]
        public string? Signature { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("version_error")]
        public string? VersionError { get; set; }
    }

    /// <summary>
    /// Answer of list_licenses.php: the licences registered to an e-mail address.
    /// </summary>
    public class ListLicensesResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("licenses")]
        public List<AvailableLicense> Licenses { get; set; } = new();
    }
}
