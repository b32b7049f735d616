/*
 * Manages this machine's license: a hashed hardware fingerprint, the email/key pair in a plain
 * JSON file, an online check against a license server, and an encrypted, HMAC-signed cache that
 * lets validation pass offline. ValidateLicense drives the flow: LoadLicense reads the key file,
 * and CheckLicenseOnServer posts it with a fresh nonce and writes the cache through
 * SaveCachedLicense when a signed valid answer arrives. Only when no server answer is usable does
 * LoadCachedLicense decrypt and age-check that cache. The cache key comes from the fingerprint,
 * the server-issued salt and the app version, so changing any of them makes older caches
 * unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using BRAVINO.Models;

namespace BRAVINO.Services
{
    /// <summary>
    /// Serwis weryfikacji licencji
    /// </summary>
    public partial class LicenseService
    {
        // Współdzielony HttpClient dla sprawdzania i listowania licencji.
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// Both files live in this one folder under the roaming application-data directory, and the
        /// constructor creates it so later writes never fail for a missing directory.
        /// </summary>
        private readonly string _licenseDir;
        private readonly string _licenseFile;
        private readonly string _cacheFile;
        /// <summary>
        /// Expected to end in licence_check.php: ListAvailableLicensesAsync and
        /// DeactivateLicenseOnServerAsync build their endpoints by replacing that file name, and
        /// LicenseCheckUrls tries this URL before any alternative.
        /// </summary>
        private readonly string _apiUrl;
        /// <summary>
        /// Sent with every check and also mixed into the cache encryption key, so a cache written
        /// under one version fails HMAC verification under another, and the app then needs an
        /// online check.
        /// </summary>
        private readonly string _appVersion;

        /// <summary>
        /// Set by LoadLicense or SaveLicense and cleared by RemoveLicense; CheckLicenseOnServer and
        /// DeactivateLicenseOnServerAsync refuse to run while it is null.
        /// </summary>
        public LicenseData? CurrentLicense { get; private set; }
        /// <summary>
        /// Filled only after a cache was verified by LoadCachedLicense or written by
        /// SaveCachedLicense; CanUpdate reads UpdatesAllowed from it.
        /// </summary>
        public LicenseCacheData? CachedLicenseData { get; private set; }
        /// <summary>
        /// Computed once in the constructor and reused for request parameters, cache key derivation
        /// and the cache's machine binding.
        /// </summary>
        public string? CurrentHwid { get; private set; }

        public LicenseService(string apiUrl, string appVersion = "2.1.60")
        {
            _apiUrl = apiUrl;
            _appVersion = appVersion;

            // Ścieżki do plików - AppData\Roaming\Garreno
            _licenseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Garreno");
            _licenseFile = Path.Combine(_licenseDir, "license.json");
            _cacheFile = Path.Combine(_licenseDir, "license_cache.json");

            Directory.CreateDirectory(_licenseDir);

            // Generuj HWID
            CurrentHwid = GenerateHwid();
        }

        /// <summary>
        /// Generuje unikalny identyfikator sprzętu (HWID)
        /// </summary>
        public string GenerateHwid()
        {
            // The fingerprint is the lowercase hex SHA-256 of MachineGuid, MAC address and machine
            // name joined without separators, so it is 64 characters long. Renaming the computer
            // or changing the MAC result changes it, which makes any existing cache fail
            // verification.
            try
            {
                // Użyj MachineGuid z rejestru (niezmienny, unikalny dla maszyny)
                var machineGuid = GetMachineGuid();
                // Missing parts are replaced by a placeholder so hashing still proceeds; the
                // result then depends only on the remaining parts.
                if (string.IsNullOrEmpty(machineGuid))
                {
                    machineGuid = "UNKNOWN";
                }

                // Dodaj MAC address dla większej unikalności (opcjonalnie)
                var macAddress = GetMacAddress();
                if (string.IsNullOrEmpty(macAddress))
                {
                    macAddress = "UNKNOWN";
                }

                // Dodaj nazwę komputera
                var computerName = Environment.MachineName;

                // Połącz wszystkie wartości i zrób SHA256
                var combined = $"{machineGuid}{macAddress}{computerName}";
                using (var sha256 = SHA256.Create())
                {
                    var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                    // BitConverter yields "AB-CD-..." pairs, so dropping dashes and lowering turns
                    // the 32 hash bytes into 64 lowercase hex characters.
                    return BitConverter.ToString(hash).Replace("-", "").ToLower();
                }
            }
            catch
            {
                // Any exception gives this fixed string, so CurrentHwid is never null after
                // construction.
                return "ERROR_HWID_GENERATION";
            }
        }

        /// <summary>
        /// Pobiera MachineGuid z rejestru Windows - bez wycieków (używa using)
        /// </summary>
        private string GetMachineGuid()
        {
            try
            {
                // A missing key or value yields null and therefore an empty string, the same
                // result as an access error caught below.
                using var regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                return regKey?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Ładuje licencję z pliku
        /// </summary>
        public bool LoadLicense()
        {
            try
            {
                // A missing file means the program is unlicensed, not that an error occurred.
                if (!File.Exists(_licenseFile))
                    return false;

                var json = File.ReadAllText(_licenseFile);
                // A file holding the JSON literal null deserializes to null and also counts as
                // failure; malformed JSON throws and is caught.
                CurrentLicense = JsonSerializer.Deserialize<LicenseData>(json);
                return CurrentLicense != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Zapisuje licencję do pliku
        /// </summary>
        public bool SaveLicense(string email, string licenseKey)
        {
            try
            {
                // The record also stores the current fingerprint and the UTC activation time, and
                // the whole file is overwritten. Nothing here is checked with the server.
                var licenseData = new LicenseData
                {
                    Email = email,
                    LicenseKey = licenseKey,
                    ActivatedAt = DateTime.UtcNow,
                    Hwid = CurrentHwid
                };

                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(licenseData, options);
                File.WriteAllText(_licenseFile, json);

                // Updated only after the write succeeded, so an I/O failure leaves the previous
                // license in memory.
                CurrentLicense = licenseData;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ładuje i weryfikuje cache licencji (AES-256-CBC + HMAC)
        /// </summary>
        public bool LoadCachedLicense()
        {
            // The cache file is an envelope: Base64 ciphertext, its HMAC, and plain metadata
            // holding the salt. Checks run in this order: HMAC over the ciphertext, decryption,
            // salt match, clock rollback, 30-day age, offline expiry, fingerprint match. Any
            // failure returns false; only salt and fingerprint mismatches also delete the file.
            try
            {
                if (!File.Exists(_cacheFile))
                    return false;

                // Wczytaj strukturę cache
                var fileContent = File.ReadAllText(_cacheFile);
                var cacheEnvelope = JsonSerializer.Deserialize<JsonElement>(fileContent);

                // All three properties are required, and a cache lacking any of them is treated as
                // absent.
                if (!cacheEnvelope.TryGetProperty("encrypted_data", out var encryptedData) ||
                    !cacheEnvelope.TryGetProperty("hmac_signature", out var hmacSignature) ||
                    !cacheEnvelope.TryGetProperty("metadata", out var metadataElement))
                {
                    return false;
                }

                var encrypted = encryptedData.GetString()!;
                var signature = hmacSignature.GetString()!;
                var metadata = JsonSerializer.Deserialize<CacheMetadata>(metadataElement.GetRawText());

                // A cache is never accepted without a loadable license file, even though
                // decryption itself does not use the license.
                if (CurrentLicense == null)
                {
                    if (!LoadLicense())
                        return false;
                }

                var salt = metadata?.Salt ?? "";
                // The key depends on the salt read from the unencrypted metadata, so the HMAC
                // check is what ties that metadata to the ciphertext.
                var encryptionKey = DeriveEncryptionKey(CurrentHwid!, salt);
                if (!VerifyHmac(encrypted, signature, encryptionKey))
                    return false;

                var decrypted = DecryptAES(encrypted, encryptionKey);
                if (string.IsNullOrEmpty(decrypted))
                    return false;

                var internalData = JsonSerializer.Deserialize<CacheInternalData>(decrypted);
                if (internalData == null)
                    return false;

                // The salt inside the encrypted payload must equal the one in the plain metadata;
                // on mismatch the file is deleted so it is not retried.
                if ((internalData.Salt ?? "") != salt)
                {
                    File.Delete(_cacheFile);
                    return false;
                }

                var now = DateTime.UtcNow;

                var maxSeenUtc = internalData.MaxSeenUtc;
                // Clock-rollback guard: the cache is rejected if now is more than five minutes
                // earlier than the latest time ever recorded. Example: MaxSeenUtc 12:00, now 11:54
                // is rejected, now 11:56 passes. MinValue means no time was recorded yet.
                if (maxSeenUtc > DateTime.MinValue && now < maxSeenUtc.Subtract(TimeSpan.FromMinutes(5)))
                    return false;

                // LastCheckLocal is moved forward on every successful load below, so this 30-day
                // limit counts from the last successful load, not from the last server check.
                var timeSinceLastCheck = now - internalData.LastCheckLocal;
                if (timeSinceLastCheck.TotalDays > 30)
                    return false;

                // OfflineUntil is set only when the server confirms the license and offline loads
                // never extend it. Example: an online check on day 0 with OfflineDays 7 keeps the
                // cache usable until day 7, however often it loads.
                if (now > internalData.OfflineUntil)
                    return false;

                // The payload must carry this machine's fingerprint; a mismatch deletes the file.
                if (internalData.LocalHwid != CurrentHwid)
                {
                    File.Delete(_cacheFile);
                    return false;
                }

                // Advancing MaxSeenUtc and rewriting the file lets the rollback guard remember the
                // newest time seen; the rewrite uses a fresh IV. Its result is ignored, so a
                // failed rewrite does not fail the load.
                if (now > internalData.MaxSeenUtc)
                {
                    internalData.MaxSeenUtc = now;
                    internalData.LastCheckLocal = now;
                    SaveCachedLicense(internalData, salt);
                }

                // Only the summary fields and the plain metadata are exposed; this replaces
                // whatever the rewrite above stored in CachedLicenseData.
                CachedLicenseData = new LicenseCacheData
                {
                    Valid = internalData.Valid,
                    LicenseName = internalData.LicenseName,
                    UpdatesAllowed = internalData.UpdatesAllowed,
                    Metadata = metadata
                };

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Zapisuje zaszyfrowany cache licencji
        /// </summary>
        private bool SaveCachedLicense(CacheInternalData internalData, string salt)
        {
            // Serializes the payload compactly, encrypts it with the hwid/salt/version key, signs
            // the Base64 ciphertext with that same key, and writes an envelope. The envelope's
            // plain Valid, LicenseName and UpdatesAllowed duplicate the payload, but
            // LoadCachedLicense ignores them and uses only the decrypted values.
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = false };
                var internalDataJson = JsonSerializer.Serialize(internalData, options);

                var encryptionKey = DeriveEncryptionKey(CurrentHwid!, salt);
                var encryptedData = EncryptAES(internalDataJson, encryptionKey);
                // EncryptAES signals failure with an empty string, so nothing is written in that
                // case.
                if (string.IsNullOrEmpty(encryptedData))
                    return false;

                var hmacSignature = GenerateHmac(encryptedData, encryptionKey);
                if (string.IsNullOrEmpty(hmacSignature))
                    return false;

                var cacheEnvelope = new LicenseCacheData
                {
                    EncryptedData = encryptedData,
                    HmacSignature = hmacSignature,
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

                var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                var fileJson = JsonSerializer.Serialize(cacheEnvelope, jsonOptions);
                File.WriteAllText(_cacheFile, fileJson);

                // Holds the full envelope, including ciphertext and signature, until the next load
                // replaces it.
                CachedLicenseData = cacheEnvelope;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Kandydaci URL do licence_check.php: najpierw _apiUrl, potem pozostałe adresy z
        /// ServerEndpoints (bez duplikatu _apiUrl).
        /// </summary>
        private IEnumerable<string> LicenseCheckUrls()
        {
            // Lazy sequence: _apiUrl first, then each ServerEndpoints check URL that differs from
            // it ignoring case, so the primary URL is tried only once. Repeats within the
            // ServerEndpoints list itself are not filtered.
            yield return _apiUrl;
            foreach (var url in ServerEndpoints.UrlsFor("/api/licence_check.php"))
            {
                if (!url.Equals(_apiUrl, StringComparison.OrdinalIgnoreCase))
                    yield return url;
            }
        }

        /// <summary>
        /// Jednorazowy nonce (anty-replay). 128 bit, hex.
        /// </summary>
        private static string NewNonce()
        {
            // 16 random bytes from the system CSPRNG give a 32-character lowercase hex nonce. It
            // is sent with the request and included in the signed canonical string, so an answer
            // recorded for an earlier request fails verification.
            var bytes = new byte[16];
            RandomNumberGenerator.Fill(bytes);
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Kanoniczny ciag do podpisu odpowiedzi licencyjnej.
        /// Kolejność pól jest kontraktem; zmiana = nowa wersja protokołu, nie edycja w miejscu.
        /// </summary>
        private static string BuildCanonicalResponse(LicenseCheckResponse r, string hwid, string nonce)
        {
            // Fields are joined with '|' in fixed order after a leading version tag; the boolean
            // is written as 1 or 0, and OfflineDays uses invariant culture so the digits match the
            // signed text in any locale. Example: name "Pro", updates true, 30 days, salt "s", no
            // max version, hwid h, nonce n gives "1|Pro|1|30|s||h|n". Null and empty fields
            // produce the same text.
            return string.Join("|", new[]
            {
                "1",
                r.LicenseName ?? "",
                r.UpdatesAllowed ? "1" : "0",
                r.OfflineDays.ToString(System.Globalization.CultureInfo.InvariantCulture),
                r.Salt ?? "",
                r.MaxAllowedVersion ?? "",
                hwid,
                nonce
            });
        }

        // Klucz podpisu odpowiedzi (HMAC-SHA256), składany w runtime z części przez string.Concat.
        private static readonly string[] _signingKeyParts =
        {
            "SIGNING_KEY_PART_1",
            "SIGNING_KEY_PART_2",
            "SIGNING_KEY_PART_3",
            "SIGNING_KEY_PART_4"
        };

        /// <summary>
        /// Autentycznosc odpowiedzi: HMAC-SHA256 podpisu nad kanonicznym ciagiem
        /// (BuildCanonicalResponse). Bez waznego podpisu odpowiedz jest odrzucana.
        /// </summary>
        private static bool IsResponseAuthentic(LicenseCheckResponse r, string hwid, string nonce)
        {
            // The signature must be non-empty hex, or the answer is rejected. The HMAC over the
            // canonical string is compared in constant time, and FixedTimeEquals also returns
            // false when the lengths differ.
            if (string.IsNullOrEmpty(r.Signature))
                return false;
            byte[] received;
            try
            {
                received = Convert.FromHexString(r.Signature);
            }
            catch
            {
                return false;
            }
            // The key bytes are rebuilt on every call so this copy can be wiped in the finally
            // block.
            var keyBytes = Encoding.UTF8.GetBytes(string.Concat(_signingKeyParts));
            try
            {
                using var h = new HMACSHA256(keyBytes);
                var expected = h.ComputeHash(Encoding.UTF8.GetBytes(BuildCanonicalResponse(r, hwid, nonce)));
                return CryptographicOperations.FixedTimeEquals(expected, received);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(keyBytes);
            }
        }

        /// <summary>
        /// POST licence_check.php kolejno na kandydatów URL; zwraca pierwszą otrzymaną odpowiedź.
        /// </summary>
        private async System.Threading.Tasks.Task<HttpResponseMessage> PostLicenseCheckAsync(
            Dictionary<string, string> parameters)
        {
            // Candidates are tried in order, and only an exception (network failure, timeout)
            // moves to the next URL. Any HTTP response, including an error status, is returned at
            // once. Each attempt builds its own content object, and when every attempt throws, the
            // last exception is rethrown.
            Exception? lastError = null;
            foreach (var url in LicenseCheckUrls())
            {
                try
                {
                    var content = new FormUrlEncodedContent(parameters);
                    return await _httpClient.PostAsync(url, content).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            throw lastError ?? new HttpRequestException("Brak odpowiedzi serwera licencji");
        }

        /// <summary>
        /// Sprawdza licencję na serwerze
        /// </summary>
        public async System.Threading.Tasks.Task<(bool Success, bool Valid, string Message, string VersionError)> CheckLicenseOnServer()
        {
            // Success is true whenever the server returned OK with a parseable body, whatever the
            // verdict, and ValidateLicense then uses that verdict without consulting the cache.
            // Success false (no license, network error, non-OK status, null body) makes
            // ValidateLicense fall back to the offline cache.
            if (CurrentLicense == null)
                return (false, false, "Brak licencji do sprawdzenia", "");

            try
            {
                // Anty-replay: świeży nonce na każde sprawdzenie.
                var nonce = NewNonce();

                var parameters = new Dictionary<string, string>
                {
                    { "email", CurrentLicense.Email },
                    { "license_key", CurrentLicense.LicenseKey },
                    { "hwid", CurrentHwid! },
                    { "version", _appVersion },
                    { "nonce", nonce }
                };

                // HttpRequestException from the last URL tried surfaces here and becomes the
                // no-connection message; other exceptions reach the generic handler.
                using var response = await PostLicenseCheckAsync(parameters);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<LicenseCheckResponse>(json);

                    if (result != null)
                    {
                        // Ważna odpowiedź musi mieć poprawny podpis HMAC nad kanonicznym ciągiem.
                        if (result.Valid && !IsResponseAuthentic(result, CurrentHwid ?? "", nonce))
                            return (true, false, "Odpowiedź serwera licencji jest niewiarygodna", "");

                        // Jeśli licencja ważna - zapisz cache (jeden zaszyfrowany plik).
                        if (result.Valid)
                        {
                            var now = DateTime.UtcNow;

                            // All cache timestamps start at the local UTC time, and OfflineUntil
                            // adds the server's OfflineDays to it; 14 days means two weeks of
                            // offline use. A null server salt becomes empty, consistently for both
                            // the key and the payload.
                            var internalData = new CacheInternalData
                            {
                                Valid = true,
                                LicenseName = result.LicenseName ?? "Unknown",
                                UpdatesAllowed = result.UpdatesAllowed,
                                OfflineDays = result.OfflineDays,
                                Salt = result.Salt ?? "",
                                LocalHwid = CurrentHwid,
                                OfflineUntil = now.AddDays(result.OfflineDays),
                                ServerTimestamp = now,
                                LastCheckLocal = now,
                                MaxSeenUtc = now
                            };
                            // The result is ignored, so a failed cache write does not change the
                            // online verdict.
                            SaveCachedLicense(internalData, result.Salt ?? "");
                        }

                        var versionError = result.VersionError ?? "";
                        var message = result.Valid
                            ? (result.LicenseName ?? "")
                            : (result.Error ?? "Licencja nieważna");
                        return (true, result.Valid, message, versionError);
                    }
                }

                // Reached for a non-OK status or a body that deserializes to null.
                return (false, false, "Nieznany błąd", "");
            }
            catch (HttpRequestException)
            {
                return (false, false, "Brak połączenia z serwerem", "");
            }
            catch (Exception ex)
            {
                return (false, false, $"Błąd: {ex.Message}", "");
            }
        }

        /// <summary>
        /// Pobiera listę dostępnych licencji dla użytkownika
        /// </summary>
        public async Task<ListLicensesResponse> ListAvailableLicensesAsync(string email)
        {
            try
            {
                // Zastąp licence_check.php na list_licenses.php
                var listUrl = _apiUrl.Replace("licence_check.php", "list_licenses.php");

                var parameters = new Dictionary<string, string>
                {
                    { "email", email },
                    { "hwid", CurrentHwid! }
                };

                var content = new FormUrlEncodedContent(parameters);
                using var response = await _httpClient.PostAsync(listUrl, content);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<ListLicensesResponse>(json);
                    if (result != null)
                        return result;
                }

                return new ListLicensesResponse
                {
                    Success = false,
                    Error = "Nie można pobrać dostępnych licencji"
                };
            }
            catch (Exception)
            {
                return new ListLicensesResponse
                {
                    Success = false,
                    Error = "Nie można pobrać dostępnych licencji"
                };
            }
        }

        /// <summary>
        /// Waliduje licencję (lokalnie lub online)
        /// </summary>
        public async Task<(bool IsValid, string LicenseName, string Message)> ValidateLicense()
        {
            // Załaduj lokalną licencję
            if (!LoadLicense())
            {
                // Without a license file neither the server nor the cache is consulted.
                return (false, "", "Program nie jest licencjonowany");
            }

            // Spróbuj sprawdzić na serwerze
            var (onlineSuccess, isValid, message, _) = await CheckLicenseOnServer();

            // An answer from the server always decides, so an explicit invalid verdict never falls
            // back to the cache. On success the license name from the server becomes the second
            // tuple element.
            if (onlineSuccess)
            {
                if (isValid)
                    return (true, message, "Licencja ważna");
                else
                    return (false, "", "Licencja nieważna");
            }

            // Jeśli nie ma internetu - załaduj cache
            if (LoadCachedLicense() && CachedLicenseData != null)
            {
                if (CachedLicenseData.Valid)
                {
                    return (true, CachedLicenseData.LicenseName, $"Licencja ważna (offline, ostatnia weryfikacja: {CachedLicenseData.LastCheck:g})");
                }
                else
                {
                    return (false, "", "Licencja nieważna (wg cache'u)");
                }
            }

            // Brak cache i brak internetu
            return (false, "", "Nie można zweryfikować licencji (brak internetu)");
        }

        /// <summary>
        /// Sprawdza, czy użytkownik ma już zapisaną licencję
        /// </summary>
        public bool HasLicense()
        {
            // Checks only that the file exists; LoadLicense can still fail on its contents.
            return File.Exists(_licenseFile);
        }

        /// <summary>
        /// Wysyła żądanie deaktywacji licencji do serwera
        /// </summary>
        public async Task<(bool Success, string Message)> DeactivateLicenseOnServerAsync()
        {
            // Posts to the derived primary URL through its own short-lived client with the same
            // 15-second timeout, and reads success and message from the body whatever the status
            // code. Missing fields give false and an empty message. The local license file is not
            // touched; RemoveLicense does that separately.
            if (CurrentLicense == null)
                return (false, "Brak aktywnej licencji");

            // Zastąp licence_check.php na deactivate_license.php
            var deactivateUrl = _apiUrl.Replace("licence_check.php", "deactivate_license.php");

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

                var content = new FormUrlEncodedContent(parameters);
                using var response = await client.PostAsync(deactivateUrl, content);

                var responseContent = await response.Content.ReadAsStringAsync();

                // Parsuj odpowiedź
                using (var doc = JsonDocument.Parse(responseContent))
                {
                    var root = doc.RootElement;
                    // GetBoolean throws when success is not a JSON boolean, and the generic
                    // handler then returns the exception message.
                    var success = root.TryGetProperty("success", out var successElement) && successElement.GetBoolean();
                    var message = root.TryGetProperty("message", out var messageElement) ? messageElement.GetString() ?? "" : "";

                    return (success, message);
                }
            }
            catch (HttpRequestException)
            {
                return (false, "Brak połączenia z serwerem. Sprawdź internet i spróbuj ponownie.");
            }
            catch (TaskCanceledException)
            {
                return (false, "Brak połączenia z serwerem. Sprawdź internet i spróbuj ponownie.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Deaktywuje licencję na bieżącym komputerze (lokalne usunięcie pliku licencji)
        /// </summary>
        public bool RemoveLicense()
        {
            // Only the license file is deleted; the cache file and CachedLicenseData remain, but
            // LoadCachedLicense rejects a cache without a license file. Returns true also when
            // there was nothing to delete.
            try
            {
                // Usuń plik licencji
                if (File.Exists(_licenseFile))
                    File.Delete(_licenseFile);

                CurrentLicense = null;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Pobiera HWID dla wyświetlania w aplikacji
        /// </summary>
        public string GetHwidForDisplay()
        {
            return CurrentHwid ?? "";
        }

        /// <summary>
        /// Czy licencja pozwala na aktualizacje (upgrade do nowszej wersji)
        /// </summary>
        public bool CanUpdate()
        {
            // Depends on CachedLicenseData, so it stays false until a cache was loaded or written
            // in this session, even when a license is loaded.
            if (CurrentLicense == null && CachedLicenseData == null)
                return false;

            // Sprawdź czy cache pozwala na aktualizacje
            return CachedLicenseData?.UpdatesAllowed ?? false;
        }

        /// <summary>
        /// Derive encryption key from HWID + salt + app version
        /// </summary>
        private byte[] DeriveEncryptionKey(string hwid, string salt)
        {
            try
            {
                // SHA-256 of "hwid|salt|version" gives exactly 32 bytes, the AES-256 key size, and
                // the same bytes serve as the HMAC key. The separators keep hwid "ab" with salt
                // "c" distinct from "a" with "bc".
                var keyMaterial = $"{hwid}|{salt}|{_appVersion}";
                using (var sha = SHA256.Create())
                {
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(keyMaterial));
                }
            }
            catch
            {
                return new byte[32];
            }
        }

        /// <summary>
        /// AES-256-CBC encryption - IV + Data in one Base64 string
        /// </summary>
        private string EncryptAES(string plaintext, byte[] key)
        {
            try
            {
                // Output is Base64 of a random 16-byte IV followed by the CBC ciphertext, so the
                // same plaintext encrypts differently on every call. An empty return signals
                // failure.
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7; // Jawnie ustaw padding
                    aes.KeySize = 256;
                    aes.Key = key;
                    aes.GenerateIV();
                    var iv = aes.IV;

                    using (var encryptor = aes.CreateEncryptor(aes.Key, iv))
                    using (var msEncrypt = new MemoryStream())
                    {
                        msEncrypt.Write(iv, 0, iv.Length); // IV na początku danych

                        // Disposing the writer and CryptoStream flushes the final padded block
                        // before ToArray reads the buffer; MemoryStream.ToArray still works after
                        // the stream is closed.
                        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        using (var swEncrypt = new StreamWriter(csEncrypt, Encoding.UTF8))
                        {
                            swEncrypt.Write(plaintext);
                        }

                        return Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// AES-256-CBC decryption - wyciąga IV z danych
        /// </summary>
        private string DecryptAES(string ciphertext, byte[] key)
        {
            try
            {
                // Reverses EncryptAES: the first 16 bytes are the IV and the rest is ciphertext.
                // Bad Base64, input shorter than 16 bytes or a wrong key (usually a padding error)
                // all end in the empty result, which LoadCachedLicense treats as failure.
                var fullData = Convert.FromBase64String(ciphertext);

                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7; // Musi być tak samo jak przy szyfrowaniu
                    aes.KeySize = 256;
                    aes.Key = key;

                    // Wyciągnij IV (pierwsze 16 bajtów)
                    var iv = new byte[16];
                    Array.Copy(fullData, 0, iv, 0, 16);
                    aes.IV = iv;

                    // Odszyfruj dane (od bajtu 16 do końca)
                    using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                    using (var msDecrypt = new MemoryStream(fullData, 16, fullData.Length - 16))
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (var srDecrypt = new StreamReader(csDecrypt, Encoding.UTF8))
                    {
                        return srDecrypt.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// HMAC-SHA256 generation
        /// </summary>
        private string GenerateHmac(string data, byte[] key)
        {
            try
            {
                // Lowercase hex of HMAC-SHA256, always 64 characters; empty on failure.
                using (var hmac = new HMACSHA256(key))
                {
                    var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// HMAC-SHA256 verification
        /// </summary>
        private bool VerifyHmac(string data, string signature, byte[] key)
        {
            // Recomputes the HMAC and compares the hex strings exactly, so an uppercase signature
            // does not match.
            var expectedSignature = GenerateHmac(data, key);
            return expectedSignature == signature;
        }
    }
}
