/*
 * Checks a remote version.json for a newer release, downloads the installer it names, then starts
 * that installer and shuts the WPF application down. CheckAsync returns the parsed UpdateInfo only
 * when its installer URL is HTTPS on a host accepted by ServerEndpoints.IsTrustedHost and its
 * version is greater than the running entry assembly's. Callers then pass info.Url to
 * DownloadAsync. DownloadAsync checks the URL again, streams the file to a fixed temp path while
 * reporting progress, and returns that path for InstallAndExit. Every request goes through one
 * static HttpClient, which the static constructor builds once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using BRAVINO.Models;

namespace BRAVINO.Services;

/// <summary>
/// Serwis do sprawdzania i pobierania aktualizacji oprogramowania.
/// </summary>
public class UpdateService
{
    /// <summary>
    /// Shared by version checks and installer downloads alike. It is created in the static
    /// constructor before any method here runs, so the 30-second timeout and the User-Agent header
    /// always apply.
    /// </summary>
    private static readonly HttpClient _http;

    /// <summary>
    /// Plik installera aktualizacji musi pochodzić z zaufanego serwera programu.
    /// Walidacja adresu z version.json (tylko HTTPS i zaufany host).
    /// </summary>
    private static bool IsTrustedInstallerUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        return ServerEndpoints.IsTrustedHost(uri.Host);
    }

    static UpdateService()
    {
        _http = BuildHttpClient();
    }

    private static HttpClient BuildHttpClient()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        var versionString = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "0";
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.Add("User-Agent", $"GarreNo/{versionString}");
        return client;
    }

    /// <summary>
    /// Sprawdzenie dostępności aktualizacji.
    /// </summary>
    /// <returns>UpdateInfo jeśli aktualizacja jest dostępna, null w przeciwnym razie.</returns>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            // Appending the ticks as ?t= gives every check a distinct URL, so a cache keyed on the
            // URL cannot hand back an earlier version.json.
            var timestamp = DateTime.Now.Ticks.ToString();

            // Pobranie version.json — próbujemy kolejno wszystkie serwery.
            // .ConfigureAwait(false) na każdym await: serwis pracuje w taskach backgroundowych,
            // przywracanie kontekstu synchronizacji WPF byłoby zbędne.
            string? json = null;
            // Endpoints are tried in order, and the first successful download ends the loop. An
            // exception from one endpoint is logged and swallowed so the next one is tried, which
            // means json stays null only when every endpoint failed.
            foreach (var url in ServerEndpoints.UrlsFor("/version.json"))
            {
                try
                {
                    LogService.Write($"[UpdateService] Checking for updates from {url}...");
                    json = await _http.GetStringAsync($"{url}?t={timestamp}").ConfigureAwait(false);
                    break;
                }
                catch (Exception ex)
                {
                    LogService.Write($"[UpdateService] {url} unreachable: {ex.Message}");
                }
            }
            if (json == null)
            {
                LogService.Write("[UpdateService] No server responded");
                return null;
            }

            LogService.Write($"[UpdateService] Response received: {json}");

            // With case-insensitive matching, lower-case JSON keys such as "version" and "url"
            // still fill the Version and Url properties.
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (info == null || string.IsNullOrWhiteSpace(info.Version))
            {
                LogService.Write("[UpdateService] Invalid response: version is null or empty");
                return null;
            }

            // An untrusted installer URL rejects the whole update even when the version is newer.
            // Callers therefore never receive an UpdateInfo whose Url failed this check.
            if (!IsTrustedInstallerUrl(info.Url))
            {
                LogService.Write($"[UpdateService] Rejected untrusted installer URL: {info.Url}");
                return null;
            }

            // This throws for a string that is not a dotted number list. That exception lands in
            // the last catch, and the check returns null.
            var remoteVersion = new Version(info.Version);

            var currentVersionFull = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version("0.0.0");
            var currentVersion = new Version(currentVersionFull.Major, currentVersionFull.Minor, currentVersionFull.Build);

            LogService.Write($"[UpdateService] Current: {currentVersion}, Remote: {remoteVersion}");

            bool hasUpdate = remoteVersion > currentVersion;
            LogService.Write($"[UpdateService] Update available: {hasUpdate}");

            return hasUpdate ? info : null;
        }
        catch (HttpRequestException ex)
        {
            LogService.WriteError($"[UpdateService] HTTP error: {ex.Message}", ex);
            return null;
        }
        catch (JsonException ex)
        {
            LogService.WriteError($"[UpdateService] JSON parse error: {ex.Message}", ex);
            return null;
        }
        catch (Exception ex)
        {
            LogService.WriteError($"[UpdateService] Unexpected error: {ex.Message}", ex);
            return null;
        }
    }

    /// <summary>
    /// Pobieranie pliku installera.
    /// </summary>
    /// <param name="url">Adres do pobrania.</param>
    /// <param name="progress">Raportowanie postępu (0-100).</param>
    /// <returns>Ścieżka do pobranego pliku.</returns>
    public static async Task<string> DownloadAsync(string url, IProgress<int> progress)
    {
        // Ponowna walidacja na ujściu — chroni przed wywołaniem z innej ścieżki kodu
        // (np. ręczne ustawienie UpdateInfo.Url w pamięci).
        if (!IsTrustedInstallerUrl(url))
        {
            LogService.Write($"[UpdateService] Refused to download from untrusted URL: {url}");
            throw new InvalidOperationException("Odmowa pobrania aktualizacji — adres spoza zaufanych serwerów programu.");
        }

        // The file name in the temp folder is fixed. FileMode.Create overwrites any earlier
        // download, and the catch below deletes a partial file at this same path.
        var dest = Path.Combine(Path.GetTempPath(), "garreno_update.exe");
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // in 64 KB chunks below rather than buffered whole. A non-success status throws into
            // the catch.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            // A value of -1 marks an unknown length. In that case no intermediate progress is
            // reported, the completeness check is skipped, and only the final 100 appears.
            var total = response.Content.Headers.ContentLength ?? -1L;

            using var src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);

            var buffer = new byte[65536];
            long downloaded = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                downloaded += read;

                // The percentage is computed in long before the cast, so large files cannot
                // overflow the multiplication. For example, 65536 of 200000 bytes reports 32.
                if (total > 0)
                    progress.Report((int)(downloaded * 100 / total));
            }

            // Walidacja pełności pliku — chroni przed zerwaniem połączenia w trakcie
            // pobierania, gdy chunked-transfer kończy się po cichu bez 0-bajtowego
            // chunku. Bez tej kontroli użytkownik uruchamiałby ucięty installer.
            if (total > 0 && downloaded != total)
            {
                LogService.WriteError(
                    $"[UpdateService] Incomplete download: {downloaded}/{total} B",
                    null);
                throw new IOException(
                    $"Pobieranie przerwane — otrzymano {downloaded} z {total} bajtów. " +
                    "Aktualizacja anulowana.");
            }

            progress.Report(100);
            return dest;
        }
        catch (Exception ex)
        {
            LogService.WriteError($"[UpdateService] Download error: {ex.Message}", ex);
            // This cleanup runs for every failure, including the incomplete-download IOException
            // above. A delete error is ignored, so the original exception is the one rethrown to
            // the caller.
            try { if (File.Exists(dest)) File.Delete(dest); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Uruchamia installer i zamyka aplikację.
    /// </summary>
    public static void InstallAndExit(string installerPath, Action<string>? progressCallback = null)
    {
        try
        {
            LogService.Write($"[UpdateService] Launching installer: {installerPath}");

            progressCallback?.Invoke("Uruchamiam instalator — poczekaj chwilę...");

            // The setup log goes under the application's AppData folder. If that folder cannot be
            // created, the installer is still started.
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Garreno", "garreno_setup.log");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            }
            catch { }

            // UseShellExecute has the OS open the installer file the way it would open a
            // double-clicked file. The arguments ask for a silent install with no reboot and pass
            // the log path in quotes, so spaces in the AppData path survive.
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = $"/VERYSILENT /NORESTART /LOG=\"{logPath}\"",
                UseShellExecute = true
            });

            LogService.Write("[UpdateService] Installer process launched. Shutting down app...");
            progressCallback?.Invoke("Instalator uruchomiony — zamykam aplikację...");

            // This blocks the calling thread for 1.5 seconds after launch. Shutdown then goes
            // through the dispatcher, so the method can be called from a background thread.
            System.Threading.Thread.Sleep(1500);
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
        catch (System.Exception ex)
        {
            LogService.WriteError($"[UpdateService] InstallAndExit failed: {ex.Message}", ex);
            progressCallback?.Invoke($"⚠ Błąd: {ex.Message}");
            // On failure the application keeps running. The error is reported through the callback
            // and in a message box shown on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
                System.Windows.MessageBox.Show(
                    $"Błąd uruchamiania instalatora:\n{ex.Message}",
                    ".: K0R@Dus :.",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error));
        }
    }
}
