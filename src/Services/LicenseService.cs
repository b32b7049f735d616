/*
 * Manages licensing for this machine. It stores the user's email and key, checks them with a
 * license server, and keeps signed offline state so the program stays licensed without a
 * connection. Two schemes coexist. The legacy one is keyed by a hash of machine GUID, MAC address
 * and machine name and keeps an AES-encrypted, HMAC-signed cache. The v2 one uses a per-user
 * installation identity and server-signed leases stored with DPAPI. CheckLicenseOnServer tries v2
 * first, falls back to the legacy check, and migrates a legacy activation by sending a signed
 * legacy answer. CurrentLicense must be loaded before any server or cache check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRAVINO.Models;
using Microsoft.Win32;

namespace BRAVINO.Services
{
    public partial class LicenseService
    {
        /// <summary>
        /// Shared client used when no transport is injected; the 15-second timeout applies to every
        /// request sent through it.
        /// </summary>
        private static readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// Joined in array order and UTF-8 encoded, these form the HMAC-SHA256 key that checks both
        /// legacy and v2 server signatures.
        /// </summary>
        private static readonly string[] _signingKeyParts = [
            "SIGNING_KEY_PART_1","SIGNING_KEY_PART_2","SIGNING_KEY_PART_3","SIGNING_KEY_PART_4"];
        /// <summary>
        /// Extra entropy for DPAPI; protected files only unprotect with these same bytes under the
        /// same Windows user.
        /// </summary>
        private static readonly byte[] ProtectionPurpose = Encoding.UTF8.GetBytes("GarreNo activation v2");
        /// <summary>
        /// Per-user v2 activation record persisted at IdentityPath. Initializers give a new
        /// instance a random installation ID and a 32-byte random credential, while deserialization
        /// overwrites them with the stored values.
        /// </summary>
        private sealed class ActivationIdentity
        {
            public string InstallationId { get; set; } = Guid.NewGuid().ToString("N");
            public string Credential { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            public string MachineHash { get; set; } = "";
            /// <summary>
            /// Fingerprints of licenses whose v2 activation the server has confirmed on this
            /// identity; membership is what IsV2Confirmed tests.
            /// </summary>
            public HashSet<string> ConfirmedLicenses { get; set; } = [];
        }
        /// <summary>
        /// Server answer of the v2 endpoint; the JSON names map wire fields, and the signature
        /// covers the fields in CanonicalV2 order plus the request nonce.
        /// </summary>
        private sealed class ActivationLease
        {
            [System.Text.Json.Serialization.JsonPropertyName("protocol")] public int Protocol { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("valid")] public bool Valid { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("code")] public string Code { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("license_fingerprint")] public string LicenseFingerprint { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("installation_id")] public string InstallationId { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("machine_hash")] public string MachineHash { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("legacy_hwid")] public string LegacyHwid { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("license_name")] public string LicenseName { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("updates_allowed")] public bool UpdatesAllowed { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("updates_until")] public string UpdatesUntil { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("max_app_version")] public string? MaxVersion { get; set; }
            /// <summary>
            /// Unix seconds, like OfflineUntil; AuthenticV2 requires OfflineUntil minus IssuedAt to
            /// lie between zero and 30 days.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("issued_at")] public long IssuedAt { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("offline_until")] public long OfflineUntil { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("signature")] public string Signature { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("version_error")] public string VersionError { get; set; } = "";
        }
        /// <summary>
        /// A lease is stored together with the nonce it answered, because its signature can only be
        /// rechecked offline with that nonce; MaxSeenUtc holds the latest Unix time observed, for
        /// clock-rollback detection.
        /// </summary>
        private sealed class StoredLease
        {
            public ActivationLease Lease { get; set; } = new();
            public string Nonce { get; set; } = "";
            public long MaxSeenUtc { get; set; }
        }

        private readonly string _licenseDir;
        private readonly string _licenseFile;
        private readonly string _cacheFile;
        private readonly string _apiUrl;
        private readonly string _appVersion;
        private readonly HttpClient _transport;

        /// <summary>
        /// Loaded lazily by Identity(); null until the first v2 operation.
        /// </summary>
        private ActivationIdentity _identity;

        public LicenseData? CurrentLicense { get; private set; }
        public LicenseCacheData? CachedLicenseData { get; private set; }
        /// <summary>
        /// Legacy hardware hash, computed once in the constructor; later hardware or name changes
        /// show up only in a new instance.
        /// </summary>
        public string CurrentHwid { get; private set; }

        /// <summary>
        /// Public entry: shared HttpClient, default folder under roaming application data, machine
        /// GUID read from the registry.
        /// </summary>
        public LicenseService(string apiUrl, string appVersion = "2.1.60")
            : this(apiUrl, appVersion, null, null, null)
        {
        }

        /// <summary>
        /// Lets only one CheckLicenseOnServer run at a time, so concurrent checks cannot interleave
        /// their identity and lease file writes.
        /// </summary>
        private readonly SemaphoreSlim _activationGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Overload that can replace the storage folder, the HTTP transport and the machine GUID
        /// source; each null argument takes the default.
        /// </summary>
        internal LicenseService(string apiUrl, string appVersion, string? storageDirectory,
                              HttpClient? transport, Func<string?>? machineGuidProvider)
        {
            _apiUrl = apiUrl;
            _appVersion = appVersion;
            _transport = transport ?? _httpClient;
            _machineGuidProvider = machineGuidProvider;
            _licenseDir = storageDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno");
            _licenseFile = Path.Combine(_licenseDir, "license.json");
            _cacheFile = Path.Combine(_licenseDir, "license_cache.json");

            if (!Directory.Exists(_licenseDir))
                Directory.CreateDirectory(_licenseDir);

            // Must run after _machineGuidProvider is assigned, because GenerateHwid reads the GUID
            // through it.
            CurrentHwid = GenerateHwid();
        }

        /// <summary>
        /// SHA-256 of machine GUID, MAC and machine name joined with no separator, returned as 64
        /// lowercase hex characters. Any exception yields a fixed error string instead, so every
        /// machine that fails here gets the same value.
        /// </summary>
        public string GenerateHwid()
        {
            try
            {
                // GetMachineGuid may return null from a provider or "" from the registry path;
                // both end up as "UNKNOWN".
                var cpuId = GetMachineGuid() ?? "UNKNOWN";
                if (string.IsNullOrEmpty(cpuId))
                    cpuId = "UNKNOWN";

                var macAddr = GetMacAddress() ?? "UNKNOWN";
                if (string.IsNullOrEmpty(macAddr))
                    macAddr = "UNKNOWN";

                var machineName = Environment.MachineName;
                var combined = cpuId + macAddr + machineName;

                using var sha256 = SHA256.Create();
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                // BitConverter produces dash-separated uppercase pairs, so dashes are stripped and
                // the text lowercased.
                return BitConverter.ToString(bytes).Replace("-", "").ToLower();
            }
            catch
            {
                return "ERROR_HWID_GENERATION";
            }
        }

        private readonly Func<string?>? _machineGuidProvider;

        /// <summary>
        /// An injected provider always wins, even when it returns null; otherwise a missing key or
        /// value and any registry error give "".
        /// </summary>
        private string? GetMachineGuid()
        {
            if (_machineGuidProvider != null)
                return _machineGuidProvider();
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// MAC address of the first physical network adapter, read through WMI; "" when WMI
        /// gives none or cannot be read.
        /// </summary>
        private static string GetMacAddress()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter = True AND MACAddress IS NOT NULL");
                // Returns the first non-empty MAC in WMI enumeration order; each adapter object is
                // disposed as it is visited.
                foreach (var adapter in searcher.Get())
                {
                    using (adapter)
                    {
                        var mac = adapter["MACAddress"]?.ToString();
                        if (!string.IsNullOrEmpty(mac))
                            return mac;
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Reads license.json into CurrentLicense. Returns false when the file is missing,
        /// unreadable or deserializes to null; a JSON "null" clears CurrentLicense, while a thrown
        /// error leaves the earlier value.
        /// </summary>
        public bool LoadLicense()
        {
            try
            {
                if (!File.Exists(_licenseFile))
                    return false;

                var json = File.ReadAllText(_licenseFile);
                CurrentLicense = JsonSerializer.Deserialize<LicenseData>(json);
                return CurrentLicense != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites license.json with the given credentials and the current hardware hash;
        /// nothing is sent to the server here.
        /// </summary>
        public bool SaveLicense(string email, string licenseKey)
        {
            try
            {
                var license = new LicenseData
                {
                    Email = email,
                    LicenseKey = licenseKey,
                    ActivatedAt = DateTime.UtcNow,
                    Hwid = CurrentHwid
                };

                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(license, options);
                File.WriteAllText(_licenseFile, json);

                CurrentLicense = license;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Restores offline licensing state without the server. A v2-confirmed license reads the
        /// DPAPI lease; otherwise the legacy cache file, which must contain encrypted_data,
        /// hmac_signature and metadata, is checked and decrypted. Every failure returns false.
        /// </summary>
        public bool LoadCachedLicense()
        {
            try
            {
                if (CurrentLicense == null && !LoadLicense())
                    return false;
                // IsV2Confirmed goes through Identity(), which may create activation_v2.dat on
                // first use and throws on a missing machine GUID or another installation's
                // identity; such exceptions end in false via the catch.
                if (IsV2Confirmed)
                    return LoadV2Cache();
                if (!File.Exists(_cacheFile))
                    return false;
                var json = File.ReadAllText(_cacheFile);
                var cache = JsonSerializer.Deserialize<JsonElement>(json);
                if (!cache.TryGetProperty("encrypted_data", out var encryptedDataEl) ||
                    !cache.TryGetProperty("hmac_signature", out var hmacSignatureEl) ||
                    !cache.TryGetProperty("metadata", out var metadataEl))
                    return false;
                var encryptedData = encryptedDataEl.GetString();
                var hmacSignature = hmacSignatureEl.GetString();
                var metadataJson = metadataEl.GetRawText();
                var metadata = JsonSerializer.Deserialize<CacheMetadata>(metadataJson);

                if (CurrentLicense == null && !LoadLicense())
                    return false;
                // The plain metadata salt must equal the salt inside the encrypted payload; since
                // the key depends on the salt, an edited salt normally fails the HMAC first.
                var salt = metadata?.Salt ?? "";
                var csalt = salt;
                // Key is SHA-256 of "hwid|salt|appVersion", so a different app version or hardware
                // hash cannot read an older cache.
                var key = DeriveEncryptionKey(CurrentHwid, csalt);

                // The HMAC covers the base64 ciphertext text and is checked before any decryption.
                if (!VerifyHmac(encryptedData!, hmacSignature!, key))
                    return false;
                var decryptedJson = DecryptAES(encryptedData!, key);
                if (string.IsNullOrEmpty(decryptedJson))
                    return false;
                var internalData = JsonSerializer.Deserialize<CacheInternalData>(decryptedJson);
                if (internalData == null)
                    return false;

                if ((internalData.Salt ?? "") != salt)
                {
                    File.Delete(_cacheFile);
                    return false;
                }

                var now = DateTime.UtcNow;
                var maxSeen = internalData.MaxSeenUtc;
                // Clock rollback check with 5 minutes of tolerance: if the latest seen time is
                // 12:00, a clock at 11:56 passes and one at 11:54 is rejected.
                if (maxSeen > DateTime.MinValue && now < maxSeen - TimeSpan.FromMinutes(5))
                    return false;

                // Independent of OfflineUntil, a cache last checked more than 30 days ago is
                // refused.
                var age = now - internalData.LastCheckLocal;
                if (age.TotalDays > 30)
                    return false;
                if (now > internalData.OfflineUntil)
                    return false;

                var currentHwid = CurrentHwid;
                // A cache written under another hardware hash is deleted, not just skipped.
                if (internalData.LocalHwid != currentHwid)
                {
                    File.Delete(_cacheFile);
                    return false;
                }

                // When time has moved forward, both MaxSeenUtc and LastCheckLocal become now and
                // the cache is rewritten, so each successful offline load restarts the 30-day age
                // window while OfflineUntil stays fixed.
                if (now > internalData.MaxSeenUtc)
                {
                    internalData.MaxSeenUtc = now;
                    internalData.LastCheckLocal = now;
                    SaveCachedLicense(internalData, salt);
                }

                // Replaces what SaveCachedLicense just assigned with the decrypted values plus the
                // metadata read from the file.
                CachedLicenseData = new LicenseCacheData
                {
                    Valid = internalData.Valid,
                    LicenseName = internalData.LicenseName,
                    UpdatesAllowed = internalData.UpdatesAllowed,
                    Metadata = metadata
                };
                return true;
            }
            catch (Exception _)
            {
                return false;
            }
        }

        /// <summary>
        /// Serializes the payload, encrypts it with the hardware/salt/version key, signs the
        /// ciphertext and writes a JSON wrapper. The wrapper also carries plain copies of Valid,
        /// LicenseName and UpdatesAllowed; LoadCachedLicense rebuilds its result from the decrypted
        /// payload instead of those copies. Callers ignore the returned flag.
        /// </summary>
        private bool SaveCachedLicense(CacheInternalData internalData, string salt)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = false };
                var jsonData = JsonSerializer.Serialize(internalData, options);
                var csalt = salt ?? "";
                var key = DeriveEncryptionKey(CurrentHwid, csalt);
                var encrypted = EncryptAES(jsonData, key);
                // EncryptAES and GenerateHmac return "" on failure; in that case nothing is
                // written and the old file remains.
                if (string.IsNullOrEmpty(encrypted))
                    return false;
                var hmac = GenerateHmac(encrypted, key);
                if (string.IsNullOrEmpty(hmac))
                    return false;

                var cache = new LicenseCacheData
                {
                    EncryptedData = encrypted,
                    HmacSignature = hmac,
                    SchemaVersion = 1,
                    Metadata = new CacheMetadata
                    {
                        LastCheck = DateTime.UtcNow,
                        AppVersion = _appVersion,
                        Salt = salt
                    },
                    Valid = internalData.Valid,
                    LicenseName = internalData.LicenseName,
                    UpdatesAllowed = internalData.UpdatesAllowed,
                    LastCheck = DateTime.UtcNow,
                    AppVersion = _appVersion
                };

                var optionsJson = new JsonSerializerOptions { WriteIndented = true };
                var jsonFile = JsonSerializer.Serialize(cache, optionsJson);
                File.WriteAllText(_cacheFile, jsonFile);

                CachedLicenseData = cache;
                return true;
            }
            catch (Exception _)
            {
                return false;
            }
        }

        /// <summary>
        /// Lazy sequence: the configured URL first, then alternates for the same path from
        /// ServerEndpoints, skipping any that equal it ignoring case.
        /// </summary>
        private IEnumerable<string> LicenseCheckUrls()
        {
            yield return _apiUrl;
            foreach (var alternate in ServerEndpoints.UrlsFor("/api/licence_check.php"))
            {
                if (!alternate.Equals(_apiUrl, StringComparison.OrdinalIgnoreCase))
                    yield return alternate;
            }
        }

        /// <summary>
        /// 16 random bytes as 32 lowercase hex characters; a signed answer is bound to the one
        /// request carrying this nonce.
        /// </summary>
        private static string NewNonce()
        {
            var raw = new byte[16];
            RandomNumberGenerator.Fill(raw);
            return Convert.ToHexString(raw).ToLowerInvariant();
        }

        /// <summary>
        /// Legacy signed text, fields joined by "|". Example: name "Pro", updates allowed, 14
        /// offline days, empty salt and max version gives
        /// "1|Pro|1|14|||&lt;hwid&gt;|&lt;nonce&gt;". Invariant culture keeps the number format
        /// fixed.
        /// </summary>
        private static string BuildCanonicalResponse(LicenseCheckResponse r, string hwid, string nonce)
        {
            var fields = new[]
            {
                "1", r.LicenseName ?? "",
                r.UpdatesAllowed ? "1" : "0",
                r.OfflineDays.ToString(System.Globalization.CultureInfo.InvariantCulture),
                r.Salt ?? "", r.MaxAllowedVersion ?? "", hwid, nonce
            };
            return string.Join("|", fields);
        }

        /// <summary>
        /// An empty or non-hex signature fails at once; otherwise the HMAC over the canonical text
        /// is compared in constant time, and the key bytes are zeroed afterwards even on error.
        /// </summary>
        private static bool IsResponseAuthentic(LicenseCheckResponse r, string hwid, string nonce)
        {
            if (string.IsNullOrEmpty(r.Signature)) return false;
            byte[] provided;
            try { provided = Convert.FromHexString(r.Signature); }
            catch { return false; }
            var key = Encoding.UTF8.GetBytes(string.Concat(_signingKeyParts));
            try
            {
                using var mac = new HMACSHA256(key);
                var expected = mac.ComputeHash(Encoding.UTF8.GetBytes(BuildCanonicalResponse(r, hwid, nonce)));
                return CryptographicOperations.FixedTimeEquals(expected, provided);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
        /// <summary>
        /// Tries each URL in turn and returns the first response of any status, which the caller
        /// disposes; only exceptions move on to the next URL. If every URL throws, the last
        /// exception is rethrown; with no URL at all an HttpRequestException is thrown.
        /// </summary>
        private async Task<HttpResponseMessage> PostLicenseCheckAsync(Dictionary<string, string> parameters)
        {
            Exception? lastError = null;
            foreach (var url in LicenseCheckUrls())
            {
                try
                {
                    using var formContent = new FormUrlEncodedContent(parameters);
                    return await _transport.PostAsync(url, formContent).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }
            throw lastError ?? new HttpRequestException("Brak odpowiedzi serwera licencji");
        }

        /// <summary>
        /// Returns (canConnect, isValid, message, versionError). Asks the v2 endpoint first; an
        /// unconfirmed license that gets no v2 answer uses the legacy check, and NOT_ENROLLED
        /// triggers migration. A valid signed lease confirms the license, is stored and becomes
        /// CachedLicenseData. canConnect is false only when the server could not be reached.
        /// </summary>
        public async Task<(bool canConnect, bool isValid, string message, string versionError)> CheckLicenseOnServer()
        {
            if (CurrentLicense == null)
                return (false, false, "Brak licencji do sprawdzenia", "");

            await _activationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var parameters = V2Parameters("check");
                var assertion = await RequestV2(parameters).ConfigureAwait(false);
                // Null means no endpoint gave a usable lease within the 5-second budget; once a
                // license is v2-confirmed it never falls back to the legacy check.
                if (assertion == null)
                {
                    if (IsV2Confirmed)
                        return (false, false, "Brak połączenia z serwerem", "");
                    return await CheckLegacyLicenseOnServer().ConfigureAwait(false);
                }
                if (!assertion.Valid && assertion.Code == "NOT_ENROLLED" && !IsV2Confirmed)
                {
                    parameters["action"] = "enroll";
                    parameters["migration_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                    parameters["legacy_hwid"] = CurrentHwid ?? "";
                    // Migration nonce: SHA-256 of "migrate-v2|installation|machine
                    // hash|SHA-256(credential)|time". Used as the legacy nonce, it ties the signed
                    // legacy answer to this enrolment request, and the credential enters only as a
                    // hash.
                    var migrationNonce = HashText(string.Join("|", "migrate-v2", parameters["installation_id"],
                        parameters["machine_hash"], HashText(parameters["credential"]), parameters["migration_time"]));
                    var legacyParameters = new Dictionary<string, string>
                    {
                        ["email"] = CurrentLicense.Email,
                        ["license_key"] = CurrentLicense.LicenseKey,
                        ["version"] = _appVersion,
                        ["hwid"] = CurrentHwid ?? "",
                        ["nonce"] = migrationNonce
                    };
                    using var proofResponse = await PostLicenseCheckAsync(legacyParameters).ConfigureAwait(false);
                    if (!proofResponse.IsSuccessStatusCode)
                        return (false, false, "Brak połączenia z serwerem", "");
                    var proofJson = await proofResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var proof = JsonSerializer.Deserialize<LicenseCheckResponse>(proofJson);
                    if (proof == null || !proof.Valid || !IsResponseAuthentic(proof, CurrentHwid ?? "", migrationNonce))
                        return (true, false, proof?.Error ?? "Nie można potwierdzić dotychczasowej aktywacji", proof?.VersionError ?? "");
                    // The raw legacy JSON goes with the enrol request so the server can check the
                    // same signature.
                    parameters["legacy_proof"] = proofJson;
                    // Same dictionary, so the nonce from V2Parameters is reused and AuthenticV2
                    // below checks against it.
                    assertion = await RequestV2(parameters).ConfigureAwait(false);
                    if (assertion == null)
                        return (false, false, "Migracja oczekuje na potwierdzenie serwera", "");
                }
                // Invalid answers are returned with their code before any signature check.
                if (!assertion.Valid)
                    return (true, false, "Licencja nieważna (" + assertion.Code + ")", assertion.VersionError);
                if (!AuthenticV2(assertion, parameters["nonce"]))
                    return (true, false, "Odpowiedź serwera licencji jest niewiarygodna", "");
                // Confirmation is written to the identity file before the lease, then the lease is
                // exposed to callers.
                ConfirmV2();
                // MaxSeenUtc starts at the server's IssuedAt, so later offline loads treat a clock
                // earlier than issue time, beyond 5 minutes, as rollback.
                WriteProtected(LeasePath, new StoredLease { Lease = assertion, Nonce = parameters["nonce"], MaxSeenUtc = assertion.IssuedAt });
                ExposeLease(assertion);
                return (true, true, assertion.LicenseName, "");
            }
            catch (Exception _) when (_ is HttpRequestException || _ is TaskCanceledException)
            {
                // Network errors and timeouts report canConnect false, so ValidateLicense goes on
                // to the offline cache.
                return (false, false, "Brak połączenia z serwerem", "");
            }
            catch (Exception _) when (_ is IOException || _ is CryptographicException ||
                                      _ is InvalidOperationException || _ is JsonException)
            {
                // Storage, crypto or identity errors report canConnect true, so ValidateLicense
                // treats them as invalid instead of trying the cache.
                return (true, false, "Nie można odczytać lub zapisać aktywacji. Przywróć kopię albo skontaktuj się z pomocą techniczną.", "");
            }
            finally
            {
                // Released on every path, including early returns inside the try.
                _activationGate.Release();
            }
        }

        /// <summary>
        /// Posts email and hardware hash to a URL made by renaming the file in _apiUrl; only that
        /// one endpoint is tried. Any failure or non-200 status yields Success false with a fixed
        /// error.
        /// </summary>
        public async Task<ListLicensesResponse> ListAvailableLicensesAsync(string email)
        {
            try
            {
                var listLicensesUrl = _apiUrl.Replace("licence_check.php", "list_licenses.php");

                var parameters = new Dictionary<string, string>
                {
                    { "email", email },
                    { "hwid", CurrentHwid }
                };

                var formContent = new FormUrlEncodedContent(parameters);
                using var response = await _transport.PostAsync(listLicensesUrl, formContent);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<ListLicensesResponse>(responseContent);
                    if (result != null)
                        return result;
                }
            }
            catch (Exception _)
            {
            }

            return new ListLicensesResponse
            {
                Success = false,
                Error = "Nie można pobrać dostępnych licencji"
            };
        }

        /// <summary>
        /// Reloads license.json, then asks the server. The offline cache is read only when the
        /// server could not be reached; a server that answered invalid is never overridden by the
        /// cache.
        /// </summary>
        public async Task<(bool isValid, string licenseName, string message)> ValidateLicense()
        {
            if (!LoadLicense())
                return (false, "", "Program nie jest licencjonowany");

            // The version error from the server is discarded here.
            var (canConnect, isValid, licenseName, versionError) = await CheckLicenseOnServer();

            if (canConnect)
            {
                if (isValid)
                    return (true, licenseName, "Licencja ważna");
                return (false, "", "Licencja nieważna");
            }
            else
            {
                if (LoadCachedLicense() && CachedLicenseData != null)
                {
                    if (CachedLicenseData.Valid)
                        return (true, CachedLicenseData.LicenseName,
                               $"Licencja ważna (offline, ostatnia weryfikacja: {CachedLicenseData.LastCheck:g})");
                    return (false, "", "Licencja nieważna (wg cache'u)");
                }
                return (false, "", "Nie można zweryfikować licencji (brak internetu)");
            }
        }

        /// <summary>
        /// Only tests that license.json exists; its contents are not read.
        /// </summary>
        public bool HasLicense()
        {
            return File.Exists(_licenseFile);
        }

        /// <summary>
        /// A v2-confirmed license is deactivated through the v2 endpoint; if reading the identity
        /// throws, a failure is returned without trying the legacy path.
        /// </summary>
        public async Task<(bool success, string message)> DeactivateLicenseOnServerAsync()
        {
            if (CurrentLicense == null)
                return (false, "Brak aktywnej licencji");
            try
            {
                if (IsV2Confirmed)
                    return await DeactivateV2();
            }
            catch
            {
                return (false, "Nie można odczytać aktywacji stanowiska");
            }
            // Legacy path: a single URL made by renaming the file in _apiUrl, posted with its own
            // new HttpClient instead of _transport.
            var baseUrl = _apiUrl.Replace("licence_check.php", "deactivate_license.php");
            try
            {
                var parameters = new Dictionary<string, string>
                {
                    { "email", CurrentLicense.Email },
                    { "license_key", CurrentLicense.LicenseKey },
                    { "hwid", CurrentHwid ?? "" }
                };

                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);
                var formContent = new FormUrlEncodedContent(parameters);
                using var response = await client.PostAsync(baseUrl, formContent);
                var responseContent = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseContent);
                var root = doc.RootElement;
                // A missing success field counts as false; a non-boolean one throws and ends in
                // the generic catch with the exception message.
                var success = root.TryGetProperty("success", out var s) && s.GetBoolean();
                var message = root.TryGetProperty("message", out var m) ? (m.GetString() ?? "") : "";
                return (success, message);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return (false, "Brak połączenia z serwerem. Sprawdź internet i spróbuj ponownie.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
        /// <summary>
        /// Legacy check. The signature is verified only for answers marked valid; invalid answers
        /// pass through with the server's error text. A valid answer writes a fresh cache whose
        /// offline window starts now.
        /// </summary>
        private async Task<(bool canConnect, bool isValid, string message, string versionError)> CheckLegacyLicenseOnServer()
        {
            if (CurrentLicense == null)
            {
                return (false, false, "Brak licencji do sprawdzenia", "");
            }

            try
            {
                var nonce = NewNonce();
                var parameters = new Dictionary<string, string>
                {
                    { "email", CurrentLicense.Email },
                    { "license_key", CurrentLicense.LicenseKey },
                    { "hwid", CurrentHwid },
                    { "version", _appVersion },
                    { "nonce", nonce }
                };

                using var response = await PostLicenseCheckAsync(parameters);

                // Any non-200 status reports canConnect false, so ValidateLicense falls back to
                // the offline cache.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return (false, false, "Nieznany błąd", "");
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                var licenseResponse = JsonSerializer.Deserialize<LicenseCheckResponse>(responseContent);

                if (licenseResponse == null)
                    return (false, false, "Nieznany błąd", "");

                // A valid-looking answer that fails signature checking is reported as reachable
                // but invalid.
                if (licenseResponse.Valid && !IsResponseAuthentic(licenseResponse, CurrentHwid ?? "", nonce))
                {
                    return (true, false, "Odpowiedź serwera licencji jest niewiarygodna", "");
                }

                if (licenseResponse.Valid)
                {
                    var now = DateTime.UtcNow;
                    var internalData = new CacheInternalData
                    {
                        Valid = true,
                        LicenseName = licenseResponse.LicenseName ?? "Unknown",
                        UpdatesAllowed = licenseResponse.UpdatesAllowed,
                        OfflineDays = licenseResponse.OfflineDays,
                        Salt = licenseResponse.Salt ?? "",
                        LocalHwid = CurrentHwid,
                        OfflineUntil = now.AddDays(licenseResponse.OfflineDays),
                        ServerTimestamp = now,
                        LastCheckLocal = now,
                        MaxSeenUtc = now
                    };
                    SaveCachedLicense(internalData, licenseResponse.Salt ?? "");
                }

                var versionError = licenseResponse.VersionError ?? "";
                var message = licenseResponse.Valid ? (licenseResponse.LicenseName ?? "") : (licenseResponse.Error ?? "Licencja nieważna");
                return (true, licenseResponse.Valid, message, versionError);
            }
            catch (HttpRequestException)
            {
                return (false, false, "Brak połączenia z serwerem", "");
            }
            catch (Exception ex)
            {
                // Every other exception, JSON errors included, also reports canConnect false.
                return (false, false, "Błąd: " + ex.Message, "");
            }
        }

        /// <summary>
        /// Removes this license's v2 confirmation and deletes the lease, the legacy cache and
        /// license.json. Identity() runs first, so if it throws nothing is deleted and false is
        /// returned; Fingerprint is read before CurrentLicense is cleared.
        /// </summary>
        public bool RemoveLicense()
        {
            try
            {
                var identity = Identity();
                identity.ConfirmedLicenses.Remove(Fingerprint);
                WriteProtected(IdentityPath, identity);
                File.Delete(LeasePath);
                File.Delete(_cacheFile);
                if (File.Exists(_licenseFile))
                    File.Delete(_licenseFile);
                CachedLicenseData = null;
                CurrentLicense = null;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shows the v2 installation ID for a confirmed license; otherwise, or when the identity
        /// cannot be read, the legacy hardware hash.
        /// </summary>
        public string GetHwidForDisplay()
        {
            try
            {
                if (CurrentLicense != null && IsV2Confirmed)
                    return Identity().InstallationId;
            }
            catch
            {
            }
            return CurrentHwid;
        }

        /// <summary>
        /// Depends only on CachedLicenseData, so it stays false until a cache load or server check
        /// has filled it with updates allowed.
        /// </summary>
        public bool CanUpdate()
        {
            if (CurrentLicense == null && CachedLicenseData == null)
                return false;
            return CachedLicenseData?.UpdatesAllowed == true;
        }

        /// <summary>
        /// 32-byte SHA-256 output, used as an AES-256 and HMAC key.
        /// </summary>
        private byte[] DeriveEncryptionKey(string hwid, string salt)
        {
            try
            {
                var material = $"{hwid}|{salt}|{_appVersion}";
                using var sha256 = SHA256.Create();
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(material));
            }
            catch
            {
                return new byte[32];
            }
        }

        /// <summary>
        /// Output is base64 of a fresh random 16-byte IV followed by the CBC ciphertext; any error
        /// yields "".
        /// </summary>
        private string EncryptAES(string plaintext, byte[] key)
        {
            try
            {
                using var aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.KeySize = 256;
                aes.Key = key;
                aes.GenerateIV();
                var iv = aes.IV;
                using var encryptor = aes.CreateEncryptor(aes.Key, iv);
                using var ms = new MemoryStream();
                ms.Write(iv, 0, iv.Length);
                // The writer and crypto stream are disposed before ms.ToArray(), which flushes the
                // final padded block into the buffer.
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                using (var writer = new StreamWriter(cs, Encoding.UTF8))
                {
                    writer.Write(plaintext);
                }

                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception _)
            {
                return "";
            }
        }

        /// <summary>
        /// Expects the EncryptAES layout: the first 16 bytes are the IV, the rest ciphertext. Short
        /// input, bad base64 or a padding failure throws and yields "".
        /// </summary>
        private string DecryptAES(string ciphertext, byte[] key)
        {
            try
            {
                var cipherBytes = Convert.FromBase64String(ciphertext);
                using var aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.KeySize = 256;
                aes.Key = key;
                var iv = new byte[16];
                Array.Copy(cipherBytes, 0, iv, 0, 16);
                aes.IV = iv;
                using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using var ms = new MemoryStream(cipherBytes, 16, cipherBytes.Length - 16);
                using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
                using var reader = new StreamReader(cs, Encoding.UTF8);
                return reader.ReadToEnd();
            }
            catch (Exception _)
            {
                return "";
            }
        }

        /// <summary>
        /// Lowercase hex HMAC-SHA256 of the UTF-8 text, or "" on error.
        /// </summary>
        private string GenerateHmac(string data, byte[] key)
        {
            try
            {
                using var hmac = new HMACSHA256(key);
                var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Exact string match, so the stored signature must be lowercase hex to verify.
        /// </summary>
        private bool VerifyHmac(string data, string signature, byte[] key)
        {
            var computed = GenerateHmac(data, key);
            return computed == signature;
        }
        /// <summary>
        /// DPAPI-protected JSON files kept beside the legacy files in the license folder.
        /// </summary>
        private string IdentityPath => Path.Combine(_licenseDir, "activation_v2.dat");
        private string LeasePath => Path.Combine(_licenseDir, "license_v2_cache.dat");
        private static string HashText(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        private string Fingerprint => HashText((CurrentLicense?.Email ?? "").Trim().ToLowerInvariant() + "|" + (CurrentLicense?.LicenseKey ?? "").Trim());
        /// <summary>
        /// Derived from the machine GUID alone, so MAC or machine name changes leave it unchanged;
        /// it reads the GUID on every access and throws when it is blank.
        /// </summary>
        private string StableMachineHash
        {
            get
            {
                var raw = GetMachineGuid();
                if (string.IsNullOrWhiteSpace(raw)) throw new InvalidOperationException("Windows installation identity unavailable");
                return HashText("garreno-v2|" + raw.Trim().ToLowerInvariant());
            }
        }
        /// <summary>
        /// Unprotects with CurrentUser scope and the fixed entropy; another user's file or altered
        /// bytes throw CryptographicException.
        /// </summary>
        private static T? ReadProtected<T>(string path)
        {
            var payload = ProtectedData.Unprotect(File.ReadAllBytes(path), ProtectionPurpose, DataProtectionScope.CurrentUser);
            return System.Text.Json.JsonSerializer.Deserialize<T>(payload);
        }
        /// <summary>
        /// Writes to a .tmp file and then replaces or moves it into place, so the target is never
        /// left half written.
        /// </summary>
        private static void WriteProtected<T>(string path, T value)
        {
            var encrypted = ProtectedData.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value), ProtectionPurpose, DataProtectionScope.CurrentUser);
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, encrypted);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        /// <summary>
        /// Loads the identity on first use or creates and persists a new one. Every call recomputes
        /// the machine hash and throws InvalidDataException when it differs from the stored one.
        /// </summary>
        private ActivationIdentity Identity()
        {
            if (_identity == null)
            {
                if (File.Exists(IdentityPath))
                {
                    _identity = ReadProtected<ActivationIdentity>(IdentityPath) ?? throw new InvalidDataException("Invalid activation identity");
                }
                else
                {
                    _identity = new ActivationIdentity { MachineHash = StableMachineHash };
                    WriteProtected(IdentityPath, _identity);
                }
            }
            if (_identity.MachineHash != StableMachineHash) throw new InvalidDataException("Activation belongs to another Windows installation");
            return _identity;
        }
        /// <summary>
        /// May create and write the identity file as a side effect on first call.
        /// </summary>
        private bool IsV2Confirmed => Identity().ConfirmedLicenses.Contains(Fingerprint);
        private void ConfirmV2()
        {
            var id = Identity();
            id.ConfirmedLicenses.Add(Fingerprint);
            WriteProtected(IdentityPath, id);
        }
        /// <summary>
        /// v2 signed text: "2|fingerprint|installation|machine hash|legacy
        /// hwid|name|updates|until|max version|issued|offline until|nonce", with numbers in
        /// invariant culture.
        /// </summary>
        private string CanonicalV2(ActivationLease p, string nonce)
        {
            var fields = new[] { "2", p.LicenseFingerprint, p.InstallationId, p.MachineHash, p.LegacyHwid,
                p.LicenseName, p.UpdatesAllowed ? "1" : "0", p.UpdatesUntil, p.MaxVersion ?? "",
                p.IssuedAt.ToString(System.Globalization.CultureInfo.InvariantCulture),
                p.OfflineUntil.ToString(System.Globalization.CultureInfo.InvariantCulture), nonce };
            return string.Join("|", fields);
        }
        /// <summary>
        /// Cheap field checks run first: the lease must be valid protocol 2 and bound to this
        /// license, installation and machine hash. The offline window may not exceed 2,592,000
        /// seconds; with IssuedAt 1000, OfflineUntil 2,593,000 passes and 2,593,001 fails. A
        /// non-hex signature gives false.
        /// </summary>
        private bool AuthenticV2(ActivationLease p, string nonce)
        {
            if (!p.Valid || p.Protocol != 2 || p.LicenseFingerprint != Fingerprint ||
                p.InstallationId != Identity().InstallationId || p.MachineHash != StableMachineHash ||
                p.OfflineUntil < p.IssuedAt || p.OfflineUntil - p.IssuedAt > 30L * 24 * 3600) return false;
            try
            {
                using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(string.Concat(_signingKeyParts)));
                return CryptographicOperations.FixedTimeEquals(mac.ComputeHash(Encoding.UTF8.GetBytes(CanonicalV2(p, nonce))), Convert.FromHexString(p.Signature));
            }
            catch (FormatException) { return false; }
        }
        /// <summary>
        /// Updates count as allowed only when the flag is set and UpdatesUntil is not before
        /// today's UTC date. Both are yyyy-MM-dd strings, which sort like dates under ordinal
        /// comparison, so a value equal to today still allows updates.
        /// </summary>
        private void ExposeLease(ActivationLease lease)
        {
            CachedLicenseData = new LicenseCacheData
            {
                Valid = true,
                LicenseName = lease.LicenseName,
                UpdatesAllowed = lease.UpdatesAllowed && string.CompareOrdinal(lease.UpdatesUntil,
                    DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) >= 0,
                LastCheck = DateTimeOffset.FromUnixTimeSeconds(lease.IssuedAt).UtcDateTime,
                AppVersion = _appVersion
            };
        }
        /// <summary>
        /// Offline v2 path. It decrypts the lease, rechecks its signature with the stored nonce,
        /// then applies time and version limits. It then records the current time as the new
        /// maximum and exposes the lease.
        /// </summary>
        private bool LoadV2Cache()
        {
            try
            {
                if (!File.Exists(LeasePath)) return false;
                var stored = ReadProtected<StoredLease>(LeasePath);
                if (stored == null || !AuthenticV2(stored.Lease, stored.Nonce)) return false;
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // 300 seconds of rollback tolerance: with MaxSeenUtc 10,000, a clock at 9,800
                // passes and one at 9,600 is refused; the lease also stops working at
                // OfflineUntil.
                if (now < stored.MaxSeenUtc - 300L || now < stored.Lease.IssuedAt - 300L ||
                    now >= stored.Lease.OfflineUntil) return false;
                // When updates are not currently allowed and a max version is set, both versions
                // must parse and the app may not exceed it. For example 2.1.60 fails against
                // "2.1.50" but passes against "2.2"; while updates are allowed the max version is
                // ignored.
                if (!(stored.Lease.UpdatesAllowed && string.CompareOrdinal(stored.Lease.UpdatesUntil,
                        DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) >= 0) &&
                    !string.IsNullOrEmpty(stored.Lease.MaxVersion) &&
                    (!Version.TryParse(_appVersion, out var current) || !Version.TryParse(stored.Lease.MaxVersion, out var maxVersion) || current > maxVersion))
                    return false;
                // MaxSeenUtc never moves backwards, and the lease is rewritten on each successful
                // load.
                stored.MaxSeenUtc = Math.Max(now, stored.MaxSeenUtc);
                WriteProtected(LeasePath, stored);
                ExposeLease(stored.Lease);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Needs CurrentLicense to be set. Every call draws a fresh nonce and sends the identity's
        /// credential along with the license details.
        /// </summary>
        private Dictionary<string, string> V2Parameters(string action)
        {
            var identity = Identity();
            return new Dictionary<string, string>
            {
                ["action"] = action,
                ["email"] = CurrentLicense!.Email,
                ["license_key"] = CurrentLicense.LicenseKey,
                ["version"] = _appVersion,
                ["installation_id"] = identity.InstallationId,
                ["machine_hash"] = identity.MachineHash,
                ["credential"] = identity.Credential,
                ["nonce"] = NewNonce()
            };
        }
        /// <summary>
        /// One 5-second budget covers all endpoints together. A non-success status, network error,
        /// timeout, JSON error or JSON null moves on to the next endpoint. Unlike
        /// PostLicenseCheckAsync it never throws for these; it returns null when no endpoint
        /// answers.
        /// </summary>
        private async Task<ActivationLease?> RequestV2(Dictionary<string, string> parameters)
        {
            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            foreach (var endpoint in LicenseCheckUrls())
            {
                if (budget.IsCancellationRequested) return null;
                try
                {
                    using var content = new FormUrlEncodedContent(parameters);
                    // The v2 address is made by renaming the file in each URL; a URL without that
                    // name is posted unchanged.
                    using var response = await _transport.PostAsync(endpoint.Replace("licence_check.php", "licence_v2.php"), content, budget.Token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) continue;
                    var lease = JsonSerializer.Deserialize<ActivationLease>(await response.Content.ReadAsStringAsync(budget.Token).ConfigureAwait(false));
                    if (lease != null) return lease;
                }
                catch (Exception _) when (_ is HttpRequestException || _ is TaskCanceledException || _ is JsonException)
                {
                }
            }
            return null;
        }
        /// <summary>
        /// Stops at the first endpoint that returns a success status with parseable JSON, whatever
        /// its success value; other failures try the next. Success deletes the lease and clears
        /// CachedLicenseData but keeps license.json and the confirmation.
        /// </summary>
        private async Task<(bool success, string message)> DeactivateV2()
        {
            // The enumerator is disposed by using, which ends the lazy URL sequence cleanly on
            // early return.
            var parameters = V2Parameters("deactivate"); using var urls = LicenseCheckUrls().GetEnumerator();
            while (urls.MoveNext())
            {
                try
                {
                    using var content = new FormUrlEncodedContent(parameters);
                    using var response = await _transport.PostAsync(urls.Current.Replace("licence_check.php", "licence_v2.php"), content);
                    if (!response.IsSuccessStatusCode) continue;
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    bool ok = doc.RootElement.TryGetProperty("success", out var s) && s.GetBoolean();
                    if (ok) { File.Delete(LeasePath); CachedLicenseData = null; }
                    return (ok, ok ? "Dezaktywowano stanowisko" : "Nie można dezaktywować stanowiska");
                }
                catch
                {
                }
            }
            return (false, "Brak połączenia z serwerem. Spróbuj ponownie.");
        }
    }

}
