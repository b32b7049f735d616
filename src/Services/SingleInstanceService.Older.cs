/*
 * Decides at startup whether this process may keep running, using a named system-wide mutex as the
 * lock, and shows a localized warning when it may not. TryCreateSingleInstance first reads
 * ALLOW_MULTIPLE from garreno.ini in the roaming application data folder, then creates or opens
 * the mutex and tries to take it without waiting. ReleaseSingleInstance frees the mutex at exit.
 * The three static fields are shared by these calls, so TryCreateSingleInstance must run before
 * ReleaseSingleInstance. ShowAlreadyRunningMessage is for the false result and picks its text by
 * the current culture through GetLocalizedMessage.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace BRAVINO.Services
{
    /// <summary>
    /// Zapewnia pojedyncze działanie instancji programu lub zezwala na wiele instancji.
    /// </summary>
    public class SingleInstanceService
    {
        /// <summary>
        /// Shared by every process of the application, which is what makes the lock work across
        /// processes; it is replaced with a per-process name when multiple instances are allowed.
        /// </summary>
        private static string _mutexName = "BRAVINO_SingleInstance_Mutex_UniqueId";
        /// <summary>
        /// Set by TryCreateSingleInstance and read by ReleaseSingleInstance; it stays null if the
        /// mutex could not be created.
        /// </summary>
        private static Mutex? _instanceMutex;
        /// <summary>
        /// Defaults to single-instance mode; it becomes true only if the ini file holds a matching
        /// ALLOW_MULTIPLE line.
        /// </summary>
        private static bool _allowMultiple = false;

        /// <summary>
        /// Odczytuje ustawienie ALLOW_MULTIPLE z pliku konfiguracyjnego i tworzy Mutex.
        /// </summary>
        /// <returns>True - jeśli to pierwsza instancja (lub dozwolone wiele); False - jeśli blokada aktywna.</returns>
        public static bool TryCreateSingleInstance()
        {
            // 1. Spróbuj odczytać plik ini w folderze ApplicationData
            try
            {
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string config_dir = Path.Combine(appDataPath, "Garreno");
                string iniPath = Path.Combine(config_dir, "garreno.ini");

                // A missing file is not an error: the setting keeps its default of false.
                if (File.Exists(iniPath))
                {
                    string[] lines = File.ReadAllLines(iniPath);
                    foreach (var line in lines)
                    {
                        // The key must start the line, so leading spaces before it stop the match;
                        // only the first matching line counts because of the break below.
                        if (line.StartsWith("ALLOW_MULTIPLE=", StringComparison.OrdinalIgnoreCase))
                        {
                            // For example, "allow_multiple= True " yields "true" and enables
                            // multiple instances, while "yes" or "on" leaves the setting false.
                            string valStr = line.Substring("ALLOW_MULTIPLE=".Length).Trim().ToLower();
                            _allowMultiple = valStr == "true" || valStr == "1";
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Any read failure, such as a locked file, falls back to single-instance mode.
                _allowMultiple = false;
            }

            // 2. Jeśli multipla jest dozwolona, dodajemy PID do nazwy Mutexa (bo PID zawsze jest unikalny dla każdej procesowej sesji)
            if (_allowMultiple)
            {
                // The process ID differs for each running process, so every process creates its
                // own fresh mutex and never finds it already held.
                _mutexName = $"BRAVINO_Instance_Mutex_{Process.GetCurrentProcess().Id}";
            }

            // 3. Próba zablokowania Mutexa
            try
            {
                // Opens the mutex if another process already created it under this name, otherwise
                // creates it without taking ownership yet.
                _instanceMutex = new Mutex(false, _mutexName);
                // A zero timeout makes this a non-blocking test: true means this process now owns
                // the mutex, false means another process holds it.
                if (_instanceMutex.WaitOne(TimeSpan.Zero, false))
                {
                    return true; // Mutex zablokowany pomyślnie! Pierwsza instancja
                }
                else
                {
                    // With per-process names this branch is not normally reached, but the result
                    // is still true when multiple instances are allowed.
                    if (_allowMultiple)
                    {
                        return true; // Mutex zajęty, ale i tak pozwalamy na działanie wielu okien
                    }
                    return false; // Mutex ma inny właściciel i multipla jest zabroniona
                }
            }
            catch (Exception)
            {
                // Jeśli coś pójdzie nie tak (np. brak uprawnien), pozwól na otwarcie
                return true;
            }
        }

        /// <summary>
        /// Zwalnia zasoby Mutexa przy zamykaniu programu.
        /// </summary>
        public static void ReleaseSingleInstance()
        {
            try
            {
                // ReleaseMutex works only for the thread that acquired the mutex; if this process
                // never took it, the call throws and the empty catch absorbs the exception.
                if (_instanceMutex != null)
                {
                    _instanceMutex.ReleaseMutex();
                    _instanceMutex.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Wyświetla komunikat o blokadzie jedynej instancji w języku zależnym od ustawień systemu.
        /// </summary>
        public static void ShowAlreadyRunningMessage()
        {
            try
            {
                // Any exception while building or showing the localized text falls through to the
                // fixed Polish message below.
                string title = GetLocalizedMessage("Title");
                MessageBox.Show(GetLocalizedMessage("Message"), title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch
            {
                MessageBox.Show("Aplikacja BRAVINO jest już uruchomiona.\nJedno okno programu może być aktywne jednocześnie.", "BRAVINO - Jedyna instancja", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Any key other than "Title" returns the body text, so only the two keys used above make
        /// sense here.
        /// </summary>
        private static string GetLocalizedMessage(string key)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            int lcid = culture.LCID;

            // Each branch matches either the culture's LCID or its two-letter language code, so a
            // regional variant of a language still gets that language's text.
            if (lcid == 1045 || culture.TwoLetterISOLanguageName == "pl") // Polish
            {
                if (key == "Title") return "BRAVINO - Jedyna instancja";
                return "Aplikacja BRAVINO jest już uruchomiona.\nJedno okno programu może być aktywne jednocześnie.";
            }
            else if (lcid == 1033 || culture.TwoLetterISOLanguageName == "en") // English
            {
                if (key == "Title") return "BRAVINO - Single Instance";
                return "BRAVINO application is already running.\nOnly one instance of the program can be active at a time.";
            }
            else if (lcid == 1058 || culture.TwoLetterISOLanguageName == "uk") // Ukrainian
            {
                if (key == "Title") return "BRAVINO - Одна копія";
                return "Додаток BRAVINO вже запущений.\nЛише одне вікно програми може бути активним одночасно.";
            }
            else if (lcid == 1031 || culture.TwoLetterISOLanguageName == "de") // German
            {
                if (key == "Title") return "BRAVINO - Einzelne Instanz";
                return "Die Anwendung BRAVINO wird bereits ausgeführt.\nEs kann nur eine Instanz des Programms gleichzeitig aktiv sein.";
            }
            else if (lcid == 1029 || culture.TwoLetterISOLanguageName == "cs") // Czech
            {
                if (key == "Title") return "BRAVINO - Jediná instance";
                return "Aplikace BRAVINO je již spuštěna.\nSoučasně může být aktivní pouze jedno okno programu.";
            }
            else if (lcid == 1049 || culture.TwoLetterISOLanguageName == "ru") // Russian
            {
                if (key == "Title") return "BRAVINO - Одна копия";
                return "Приложение BRAVINO уже запущено.\nОдновременно может быть активно только одно окно программы.";
            }
            else
            {
                // Cultures that match none of the listed languages get the English text.
                if (key == "Title") return "BRAVINO - Single Instance";
                return "BRAVINO application is already running.\nOnly one instance of the program can be active at a time.";
            }
        }
    }
}
