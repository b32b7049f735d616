using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace BRAVINO.Services
{
    /// <summary>
    /// Serwis odpowiedzialny za enforcement jedynej instancji programu.
    /// Implementuje mechanizm single instance poprzez system mutexów.
    /// </summary>
    public class SingleInstanceService
    {
        private static Mutex? _instanceMutex;
        private static string _mutexName = "BRAVINO_SingleInstance_Mutex_UniqueId";
        private static bool _allowMultiple = false;

        /// <summary>
        /// Próbuje utworzyć pierwszą instancję programu.
        /// </summary>
        /// <returns>true jeśli to pierwsza instancja, false jeśli program jest już uruchomiony</returns>
        public static bool TryCreateSingleInstance()
        {
            // Odczytaj ustawienie allow_multiple z pliku garreno.ini
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno");
                string configPath = System.IO.Path.Combine(dir, "garreno.ini");
                
                if (System.IO.File.Exists(configPath))
                {
                    foreach (string line in System.IO.File.ReadAllLines(configPath))
                    {
                        // The key match ignores case but must start at column 0, so a line with
                        // leading spaces is not recognised.
                        if (line.StartsWith("ALLOW_MULTIPLE=", StringComparison.OrdinalIgnoreCase))
                        {
                            string val = line.Substring("ALLOW_MULTIPLE=".Length).Trim().ToLower();
                            // Only "true" or "1" in any case enable this. Anything else, including
                            // an empty value, disables it, and the first matching line wins.
                            _allowMultiple = val == "true" || val == "1";
                            break;
                        }
                    }
                }
            }
            catch
            {
                // An unreadable file leaves single-instance mode in force.
                _allowMultiple = false;
            }

            // Jeśli dopuszcza się wiele instancji, zmieniamy nazwę muteksu na unikalną
            if (_allowMultiple)
            {
                // A per-process name means no two processes share a mutex, so each one's WaitOne
                // succeeds.
                _mutexName = $"BRAVINO_Instance_Mutex_{Process.GetCurrentProcess().Id}";
            }

            // If a previous holder exited without releasing, WaitOne throws
            // AbandonedMutexException even though it acquires the mutex. The catch below then lets
            // startup proceed.
            try
            {
                // Próbuj utworzyć mutex - jeśli istnieje, inny proces już żyje
                _instanceMutex = new Mutex(false, _mutexName);
                
                // WaitOne z zerowym czasem oczekiwania próbuje przejąć mutex bez blokowania
                bool firstInstance = _instanceMutex.WaitOne(TimeSpan.Zero, false);
                
                if (firstInstance)
                {
                    return true;
                }

                // Jeśli to druga instancja, ale pozwalamy na wiele instancji
                if (_allowMultiple)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // Jeśli wystąpi błąd z mutexem, zezwól na ewentualne uruchomienie
                return true;
            }
        }

        /// <summary>
        /// Zwalnia mutex i czyści zasoby przy zamknięciu aplikacji.
        /// </summary>
        public static void ReleaseSingleInstance()
        {
            // ReleaseMutex throws if the calling thread does not hold the mutex, for example after
            // WaitOne returned false. The catch absorbs that.
            try
            {
                if (_instanceMutex != null)
                {
                    _instanceMutex.ReleaseMutex();
                    _instanceMutex.Dispose();
                }
            }
            catch
            {
                // Ignoruj wyjątki przy zamykaniu
            }
        }

        /// <summary>
        /// Wyświetla komunikat o tym, że aplikacja jest już uruchomiona w odpowiednim języku.
        /// </summary>
        public static void ShowAlreadyRunningMessage()
        {
            // The fallback text is Polish whatever the culture.
            try
            {
                string title = GetLocalizedMessage("Title");
                string message = GetLocalizedMessage("Message");
                
                MessageBox.Show(message, title, 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch
            {
                // Fallback w przypadku błędu
                MessageBox.Show(
                    "Aplikacja BRAVINO jest już uruchomiona.\nJedno okno programu może być aktywne jednocześnie.",
                    "BRAVINO - Jedyna instancja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Zwraca lokalizowany tekst wiadomości na podstawie CurrentCulture.
        /// </summary>
        private static string GetLocalizedMessage(string key)
        {
            // CurrentCulture is the formatting culture, not CurrentUICulture, so regional settings
            // pick the language.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The ISO name check alone already covers regional variants such as de-AT, beyond the
            // single LCID listed.
            int lcid = culture.LCID;

            // Polski (1045) / pl
            if (lcid == 1045 || culture.TwoLetterISOLanguageName == "pl")
            {
                // Any key other than "Title" gets the message body.
                return key == "Title" 
                    ? "BRAVINO - Jedyna instancja" 
                    : "Aplikacja BRAVINO jest już uruchomiona.\nJedno okno programu może być aktywne jednocześnie.";
            }
            // Angielski (1033) / en
            else if (lcid == 1033 || culture.TwoLetterISOLanguageName == "en")
            {
                return key == "Title" 
                    ? "BRAVINO - Single Instance" 
                    : "BRAVINO application is already running.\nOnly one instance of the program can be active at a time.";
            }
            // Ukraiński (1058) / uk
            else if (lcid == 1058 || culture.TwoLetterISOLanguageName == "uk")
            {
                return key == "Title" 
                    ? "BRAVINO - Одна копія" 
                    : "Додаток BRAVINO вже запущений.\nЛише одне вікно програми може бути активним одночасно.";
            }
            // Niemiecki (1031) / de
            else if (lcid == 1031 || culture.TwoLetterISOLanguageName == "de")
            {
                return key == "Title" 
                    ? "BRAVINO - Einzelne Instanz" 
                    : "Die Anwendung BRAVINO wird bereits ausgeführt.\nEs kann nur eine Instanz des Programms gleichzeitig aktiv sein.";
            }
            // Czeski (1029) / cs
            else if (lcid == 1029 || culture.TwoLetterISOLanguageName == "cs")
            {
                return key == "Title" 
                    ? "BRAVINO - Jediná instance" 
                    : "Aplikace BRAVINO je již spuštěna.\nSoučasně může být aktivní pouze jedno okno programu.";
            }
            // Rosyjski (1049) / ru
            else if (lcid == 1049 || culture.TwoLetterISOLanguageName == "ru")
            {
                return key == "Title" 
                    ? "BRAVINO - Одна копия" 
                    : "Приложение BRAVINO уже запущено.\nОдновременно может быть активно только одно окно программы.";
            }

            // Domyślnie angielski
            return key == "Title" 
                ? "BRAVINO - Single Instance" 
                : "BRAVINO application is already running.\nOnly one instance of the program can be active at a time.";
        }
    }
}
