/*
 * Checks a set of update servers for a newer release, downloads the installer and starts it
 * silently before closing the WPF application. CheckAsync fetches version.json from each address
 * that ServerEndpoints gives until one answers, parses it into UpdateInfo, and returns it only
 * when its installer URL passes IsTrustedInstallerUrl and its version is above the running one.
 * The caller then passes UpdateInfo.Url to DownloadAsync, which checks the URL again and writes
 * the file to the temp folder, and hands the returned path to InstallAndExit. All requests share
 * one static HttpClient built in the static constructor.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;

namespace BRAVINO.Services
{
    /// <summary>
    /// Filled from version.json with case-insensitive property names; fields absent from the JSON
    /// stay empty strings instead of null.
    /// </summary>
    public class UpdateInfo
    {
        public string Version   { get; set; } = string.Empty;
        public string Url       { get; set; } = string.Empty;
        public string Changelog { get; set; } = string.Empty;
    }

    public class UpdateService
    {
        /// <summary>
        /// Weryfikuje że adres pochodzi z zaufanego serwera programu i używa HTTPS.
        /// Zabezpieczenie przed podmiotowaniem adresu instalatora w odpowiedzi version.json.
        /// </summary>
        private static bool IsTrustedInstallerUrl(string? url)
        {
            // Relative URLs, other schemes such as http or file, and empty input are all rejected;
            // the host decision itself is left to ServerEndpoints.IsTrustedHost.
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return false;
            return ServerEndpoints.IsTrustedHost(uri.Host);
        }

        /// <summary>
        /// One client is reused for every check and download, so its timeout and User-Agent header
        /// apply to all of them.
        /// </summary>
        private static readonly HttpClient _http;

        static UpdateService()
        {
            try
            {
                // An exception here escapes the static constructor, which makes every later use of
                // UpdateService fail with a type initialization error.
                _http = BuildHttpClient();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static HttpClient BuildHttpClient()
        {
            // Only Major.Minor.Build goes into the header, for example "GarreNo/1.4.2"; without an
            // entry assembly it becomes "GarreNo/0".
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            string appVersion = version != null
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : "0";
                
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            client.DefaultRequestHeaders.Add("User-Agent", $"GarreNo/{appVersion}");
            
            return client;
        }

        /// <summary>
        /// Pobiera plik version.json z serwera i zwraca informację o aktualizacji.
        /// Zwraca null jeśli program jest aktualny lub wystąpił błąd.
        /// </summary>
        public static async Task<UpdateInfo?> CheckAsync()
        {
            try
            {
                // The ticks value goes into the query string, so each check requests a different
                // URL and an HTTP cache cannot return an older copy.
                string timestamp = DateTime.Now.Ticks.ToString();

                // Próbuj po kolei wszystkie dozwolone serwery aktualizacji
                string? json = null;
                // Servers are tried in the order UrlsFor returns them; a failure on one is logged
                // and the next is tried.
                foreach (string baseUrl in ServerEndpoints.UrlsFor("/version.json"))
                {
                    try
                    {
                        LogService.Write($"[UpdateService] Checking for updates from {baseUrl}...");
                        json = await _http.GetStringAsync($"{baseUrl}?t={timestamp}")
                                          .ConfigureAwait(false);
                        // The first server that answers wins, even if its JSON later turns out to
                        // be invalid; the remaining servers are not asked.
                        break; // sukces
                    }
                    catch (Exception ex)
                    {
                        LogService.Write($"[UpdateService] {baseUrl} unreachable: {ex.Message}");
                        continue;
                    }
                }
                if (json == null)
                {
                    LogService.Write("[UpdateService] No server responded");
                    return null;
                }

                LogService.Write($"[UpdateService] Response received: {json}");

                // Malformed JSON throws JsonException, caught below; a JSON null literal gives
                // null and is rejected on the next check.
                var info = JsonSerializer.Deserialize<UpdateInfo>(json,
                               new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (info == null || string.IsNullOrWhiteSpace(info.Version))
                {
                    LogService.Write("[UpdateService] Invalid response: version is null or empty");
                    return null;
                }

                // Sprawdź czy URL instalatora wskazuje na zaufany serwer (HTTPS)
                if (!IsTrustedInstallerUrl(info.Url))
                {
                    // The installer URL is checked before the version comparison, so an untrusted
                    // URL gives null even when the release would be newer.
                    LogService.Write($"[UpdateService] Rejected untrusted installer URL: {info.Url}");
                    return null;
                }

                // A version string that cannot be parsed throws here and ends in the general
                // catch, which also returns null.
                var remote = new Version(info.Version);
                // Porównujemy tylko Major.Minor.Build — Revision (ostatni segment) jest pomijany.
                var fullVer = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
                              ?? new Version("0.0.0");
                var current = new Version(fullVer.Major, fullVer.Minor, fullVer.Build);

                LogService.Write($"[UpdateService] Current: {current}, Remote: {remote}");

                bool available = remote > current;
                LogService.Write($"[UpdateService] Update available: {available}");
                
                // A null result therefore covers both "already up to date" and every failure; only
                // the log tells them apart.
                return available ? info : null;
            }
            catch (HttpRequestException ex)
            {
                LogService.WriteError("[UpdateService] HTTP error: " + ex.Message, ex);
                return null;
            }
            catch (JsonException ex)
            {
                LogService.WriteError("[UpdateService] JSON parse error: " + ex.Message, ex);
                return null;
            }
            catch (Exception ex)
            {
                LogService.WriteError("[UpdateService] Unexpected error: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Pobiera instalator .exe z podanego adresu do katalogu tymczasowego.
        /// Raportuje postep przez IProgress (0-100).
        /// Zwraca pełną ścieżkę do pobranego pliku.
        /// </summary>
        public static async Task<string> DownloadAsync(
            string url,
            IProgress<int> progress)
        {
            // Ostatnia linia obrony: nigdy nie pobieraj instalatora spoza zaufanych serwerów/HTTPS
            if (!IsTrustedInstallerUrl(url))
            {
                LogService.Write($"[UpdateService] Refused to download from untrusted URL: {url}");
                throw new InvalidOperationException(
                    "Odmowa pobrania aktualizacji — adres spoza zaufanych serwerów programu.");
            }

            // The file name is fixed, so each download replaces any earlier installer left in the
            // temp folder.
            string dest = Path.Combine(Path.GetTempPath(), "garreno_update.exe");

            try
            {
                // Reading only the headers first lets the body be streamed to disk in chunks
                // instead of being held in memory; a non-success status throws on the next line.
                using var response = await _http.GetAsync(
                    url, HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);

                response.EnsureSuccessStatusCode();

                // A value of -1 means the server sent no Content-Length, which turns off both the
                // percentage reports and the size check below.
                long total = response.Content.Headers.ContentLength ?? -1L;

                using var src = await response.Content.ReadAsStreamAsync()
                                     .ConfigureAwait(false);
                using var dst = new FileStream(dest, FileMode.Create,
                                               FileAccess.Write, FileShare.None,
                                               bufferSize: 65536, useAsync: true);

                byte[] buffer = new byte[65536];
                long downloaded = 0;
                int read;

                while ((read = await src.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    downloaded += read;
                    // For example, 32768 bytes received of 65536 reports 50; the multiplication is
                    // done in long, so large files do not overflow before the division.
                    if (total > 0)
                        progress.Report((int)(downloaded * 100L / total));
                }

                // Weryfikacja integralności pobranego pliku
                if (total > 0 && downloaded != total)
                {
                    // The short-download exception is caught by the catch below, which deletes the
                    // partial file and rethrows it to the caller.
                    LogService.WriteError($"[UpdateService] Incomplete download: {downloaded}/{total} B", null);
                    throw new System.IO.IOException(
                        $"Pobieranie przerwane — otrzymano {downloaded} z {total} bajtów. Aktualizacja anulowana.");
                }

                progress.Report(100);
                return dest;
            }
            catch (Exception ex)
            {
                LogService.WriteError("[UpdateService] Download error: " + ex.Message, ex);
                
                // Usuń ewentualnie uszkodzony plik
                try
                {
                    // A failure to delete is ignored so that the original download exception is
                    // the one the caller sees.
                    if (File.Exists(dest)) File.Delete(dest);
                }
                catch { }
                
                // Unlike CheckAsync, download errors reach the caller, who must handle them.
                throw;
            }
        }

        /// <summary>
        /// Uruchamia instalator w trybie cichym i zamyka aplikację.
        /// /VERYSILENT  — brak jakichkolwiek okien dialogowych
        /// /NORESTART   — nie restartuje po instalacji
        /// /LOG         — zapisuje log instalacji do pliku
        /// </summary>
        public static void InstallAndExit(string installerPath,
                                          Action<string>? progressCallback = null)
        {
            try
            {
                LogService.Write($"[UpdateService] Launching installer: {installerPath}");
                
                if (progressCallback != null)
                    progressCallback("Uruchamiam instalator — poczekaj chwilę...");

                // Log instalacji do pliku w katalogu danych aplikacji
                string logPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Garreno", "garreno_setup.log");

                // Upewnij się że katalog istnieje
                try
                {
                    System.IO.Directory.CreateDirectory(
                        Path.GetDirectoryName(logPath)!);
                }
                catch { }

                // UseShellExecute lets Windows start the installer through the shell; the
                // arguments request a silent run with no restart and write the setup log next to
                // garreno.ini.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = installerPath,
                    Arguments       = $"/VERYSILENT /NORESTART /LOG=\"{logPath}\"",
                    UseShellExecute = true
                };
                // If the launch fails, for example when the user cancels an elevation prompt, the
                // exception skips the shutdown and the application keeps running.
                System.Diagnostics.Process.Start(psi);

                LogService.Write("[UpdateService] Installer process launched. Shutting down app...");
                
                if (progressCallback != null)
                    progressCallback("Instalator uruchomiony — zamykam aplikację...");

                // Blocks the calling thread for 1.5 seconds so the installer can start before the
                // application closes.
                System.Threading.Thread.Sleep(1500);
                // Shutdown must run on the UI thread, so it is marshalled through the dispatcher;
                // from the UI thread itself the call runs directly.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Application.Current.Shutdown());
            }
            catch (Exception ex)
            {
                LogService.WriteError("[UpdateService] InstallAndExit failed: " + ex.Message, ex);
                
                if (progressCallback != null)
                    progressCallback("⚠ Błąd: " + ex.Message);
                
                // The error dialog is also marshalled to the UI thread, so this method can be
                // called from a background thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.MessageBox.Show(
                        "Błąd uruchamiania instalatora:\n" + ex.Message,
                        ".: K0R@Dus :.",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error));
            }
        }
    }
}
