/*
 * Loads the UI texts for one language and serves them through a string indexer that bindings can
 * observe. Texts come from three layers: an editable .ini file in the user's ApplicationData
 * folder, a shipped copy under Languages next to the executable, and the built-in Polish and
 * English dictionaries at the end of the class. Load merges these layers, writes the merged set
 * back to ApplicationData, then raises a change for the indexer. GetAvailableLanguages seeds
 * ApplicationData from the shipped files and built-ins, then lists the .ini files whose names look
 * like language codes. Parse and ExportFile share one key=value format, with newlines stored as
 * the two characters backslash and n.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;

namespace BRAVINO.Services
{
    #pragma warning disable CS1591 // Brak komentarza XML — metody sa samoopisujace

    /// <summary>
    /// Implements INotifyPropertyChanged only so that XAML bindings to the indexer refresh after
    /// Load swaps the table; no other property raises the event.
    /// </summary>
    public class LangService : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Shared instance used through the static field. Its table stays empty until Load is
        /// called on it, so every lookup before that returns the bracketed key.
        /// </summary>
        public static readonly LangService Instance = new();
        /// <summary>
        /// Case-insensitive, so "btn_ok" and "BTN_OK" find the same entry. Load replaces the whole
        /// dictionary rather than editing it in place, and the indexer reads whichever dictionary
        /// is current.
        /// </summary>
        private Dictionary<string, string> _texts = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing key yields the key wrapped in brackets, e.g. "[BTN_SAVE]", so an untranslated
        /// label shows up on screen instead of failing. A null key throws, because
        /// Dictionary.TryGetValue rejects null.
        /// </summary>
        public string this[string key] =>
            _texts.TryGetValue(key, out var v) ? v : $"[{key}]";

        // Pliki projektowe — nie języki UI
        private static readonly HashSet<string> NonLanguageIniNames =
            new(StringComparer.OrdinalIgnoreCase) { "garreno", "voice", "colors", "settings" };

        /// <summary>
        /// Replaces the current texts with those for lang and writes the merged set back to AppData
        /// before notifying bindings. The precedence is user file over shipped file over built-ins,
        /// with the shipped file and built-ins filling only gaps. File errors are not caught here and reach the caller.
        /// </summary>
        public void Load(string lang)
        {
            // A null, empty or blank code, or one of the non-language file names such as "colors",
            // falls back to Polish. Without this, Load("settings") would merge settings.ini into
            // the text table and rewrite that file in the text format.
            if (string.IsNullOrWhiteSpace(lang) ||
                NonLanguageIniNames.Contains(lang))
                lang = "pl";
            // The per-user folder that holds the editable language files. GetAvailableLanguages
            // builds the same path, and both methods must agree on it.
            var appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno");
            // CreateDirectory does nothing if the folder already exists, so it is safe to call on
            // every load; it makes sure the later write has a target.
            Directory.CreateDirectory(appDataDir);

            // The file name is lowercased, so Load("EN") and Load("en") read and write the same
            // en.ini.
            var iniPath   = Path.Combine(appDataDir, lang.ToLowerInvariant() + ".ini");
            // Only "pl" gets Polish built-ins; every other code, e.g. "de", gets the English set
            // to fill its gaps, so a partial German file shows English for the keys it lacks.
            var hardcoded = lang.Equals("pl", StringComparison.OrdinalIgnoreCase)
                            ? GetDefaultPl() : GetDefaultEn();

            // Uzupelnij brakujace klucze z pliku w bin/Languages/
            // (poprawki ktore moglyby byc w pliku zainstalowanym lub brakowac w ogole)
            var binLangFile = Path.Combine(AppContext.BaseDirectory,
                                           "Languages", lang.ToLowerInvariant() + ".ini");
            // Stays empty when no shipped file exists, which makes the fill loop below do nothing.
            var binDefaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Parse replaces the empty dictionary with the shipped file's entries; a shipped file
            // with no valid lines also leaves Count at 0.
            if (File.Exists(binLangFile))
                binDefaults = Parse(binLangFile);

            // Brak pliku w AppData: plik z bin/Languages/, a gdy go brak — zasoby hardcoded
            if (!File.Exists(iniPath))
            {
                // In this branch the two sources are not merged: a non-empty shipped file is used
                // alone, so keys it lacks show as "[KEY]" until a later Load takes the else branch
                // and fills them from the built-ins.
                _texts = binDefaults.Count > 0 ? binDefaults : hardcoded;
                // Writing the file here makes the next Load take the else branch, where shipped
                // and built-in keys are merged into the user's copy.
                ExportFile(iniPath, _texts);
            }
            else
            {
                // The user's file is the base, so a manual edit survives. Keys it lacks are taken
                // from the shipped Languages file, and built-in texts fill only the keys still
                // missing after both.
                _texts = Parse(iniPath);

                // Uzupelnij wpisami z bin/Languages/, ktorych nie ma w pliku
                foreach (var kv in binDefaults) if (!_texts.ContainsKey(kv.Key)) _texts[kv.Key] = kv.Value;

                // Dodaj ewentualne wpisy hardcoded ktore nadal brakuja
                foreach (var kv in hardcoded)
                    if (!_texts.ContainsKey(kv.Key)) _texts[kv.Key] = kv.Value;

                // The merged set is written back, so keys filled from the shipped file or
                // built-ins become part of the user's file. The file is fully rewritten with the
                // standard header, which drops any comment lines, section headers or layout the
                // user added by hand, while their values are kept.
                ExportFile(iniPath, _texts);
            }

            // "Item[]" is the property name WPF bindings listen on for indexer changes; raising it
            // refreshes every binding of the form [KEY] at once. It fires only after _texts and
            // the file are both updated.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        }

        /// <summary>
        /// Raised only by Load, with the indexer name; subscribers receive this instance as the
        /// sender.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Gets the language code.
        /// Gets the display name.
        /// </summary>
        public record LangEntry(string Code, string DisplayName)
        {
            /// <summary>
            /// Returns a text representation of the object.
            /// </summary>
            public override string ToString() => DisplayName;
        }

        /// Zwraca listę dostępnych języków (rozpoznanych po plikach *.ini)
        public List<LangEntry> GetAvailableLanguages()
        {
            // Same folder as in Load; both methods create it if it is missing, so either may run
            // first.
            var appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno");
            // Needed before the copy loop and EnsureDefault write into the folder.
            Directory.CreateDirectory(appDataDir);

            // Skopiuj pliki z bin/Languages/ do AppData (przy pierwszym starcie nowej wersji)
            var binDir = Path.Combine(AppContext.BaseDirectory, "Languages");
            // A missing Languages folder is skipped, and the listing then relies on what is
            // already in ApplicationData plus the two built-in defaults.
            if (Directory.Exists(binDir))
            {
                // Every .ini file is copied, including non-language ones such as colors.ini; those
                // are filtered out later by name, not here.
                foreach (var srcPath in Directory.GetFiles(binDir, "*.ini"))
                {
                    // Only the file name is kept, so each shipped file lands directly in the
                    // ApplicationData folder under the same name.
                    var fn   = Path.GetFileName(srcPath);
                    // Target path in the user's folder for this shipped file.
                    var dest = Path.Combine(appDataDir, fn);
                    // Files the user already has are never overwritten, so local edits survive;
                    // newer shipped keys still reach them through the merge in Load.
                    if (!File.Exists(dest)) File.Copy(srcPath, dest);
                }
            }

            // Runs after the copy, so a shipped pl.ini takes priority and the built-in set is
            // written only when no Polish file exists at all. With pl.ini and en.ini guaranteed,
            // the returned list always holds at least pl and en.
            EnsureDefault(appDataDir, "pl", GetDefaultPl());
            // Same as above for English.
            EnsureDefault(appDataDir, "en", GetDefaultEn());

            // Filled with one entry per language file that passes the name checks below.
            var list = new List<LangEntry>();
            // Reads the ApplicationData folder after seeding, so it sees copied files, built-in
            // defaults and any files the user added by hand.
            foreach (var path in Directory.GetFiles(appDataDir, "*.ini"))
            {
                // The file name without ".ini" serves as the language code, e.g. "pt-br.ini" gives
                // "pt-br".
                var code = Path.GetFileNameWithoutExtension(path);
                // Only names of 2 to 5 characters count as language codes, e.g. "pl" or "pt-br".
                // "garreno", "colors" and "settings" already fail this length test, but "voice"
                // has five letters, so the name check below is still needed.
                if (code.Length < 2 || code.Length > 5) continue;
                // Catches "voice", the only non-language name that passes the length test.
                if (NonLanguageIniNames.Contains(code)) continue;
                // Odczytaj LANG_NAME z pliku
                var d        = Parse(path);
                // Each candidate file is fully parsed just to read LANG_NAME; without it the
                // uppercased code is shown, e.g. "it.ini" lists as "IT".
                var dispName = d.TryGetValue("LANG_NAME", out var ln) ? ln : code.ToUpperInvariant();
                // The code is lowercased so that "DE.ini" matches the lowercase entries of the
                // preferred order and the file name Load builds.
                list.Add(new LangEntry(code.ToLowerInvariant(), dispName));
            }

            // Sortuj: pl, en, reszta alfabetycznie
            var preferred = new[] { "pl", "en", "es", "ua", "ru", "fr", "vi", "ro", "de", "cz" };
            // Orders entries by their position in the preferred array, then by display name. For
            // example pl, en, it ("Italiano") and nl ("Nederlands") sort as pl, en, Italiano,
            // Nederlands, because it and nl both rank int.MaxValue and tie on rank.
            list.Sort((a, b) =>
            {
                // IndexOf returns -1 for codes not in the preferred array.
                int ia = Array.IndexOf(preferred, a.Code);
                int ib = Array.IndexOf(preferred, b.Code);
                // Unlisted codes are pushed after all preferred ones by giving them the largest
                // rank.
                if (ia < 0) ia = int.MaxValue;
                if (ib < 0) ib = int.MaxValue;
                // CompareTo is used instead of subtraction, which would overflow when comparing a
                // rank of int.MaxValue with a small one.
                int cmp = ia.CompareTo(ib);
                // Equal ranks happen only among unlisted codes, since each preferred code has a
                // unique index; those are sorted by display name, ignoring case.
                return cmp == 0 ? string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase) : cmp;
            });
            // The list is rebuilt on each call, so a language file added while the program runs
            // appears the next time this is called.
            return list;
        }

        /// <summary>
        /// Writes the given built-in texts as lang.ini only when the file is missing, leaving an
        /// existing user or shipped file untouched.
        /// </summary>
        static void EnsureDefault(string dir, string lang,
                                   Dictionary<string, string> defaults)
        {
            // lang is used exactly as passed; both callers pass lowercase codes, matching the file
            // names Load builds.
            var path = Path.Combine(dir, lang + ".ini");
            // Existence is the only check; a file that exists but is empty or partial is left as
            // is, and Load fills its gaps later.
            if (!File.Exists(path))
                ExportFile(path, defaults);
        }

        /// <summary>
        /// Reads a key=value file into a case-insensitive dictionary. File errors such as a missing
        /// file or denied access propagate to the caller.
        /// </summary>
        static Dictionary<string, string> Parse(string path)
        {
            // Same comparer as _texts, so a parsed dictionary can be assigned to _texts directly.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The file is read as UTF-8, matching the encoding ExportFile writes, so Polish
            // diacritics survive a round trip.
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                // Only leading whitespace is removed, so indented lines are still recognised as
                // comments or entries, while trailing spaces in a value are kept.
                var trim = line.TrimStart();
                // Lines starting with '#' or ';' are comments, and '[' marks an INI section
                // header; sections are ignored, so all keys share one namespace.
                if (trim.StartsWith('#') || trim.StartsWith(';') || trim.StartsWith('[')) continue;
                // Only the first '=' splits the line, so a value may itself contain '=', e.g.
                // "A=x=y" gives key "A" and value "x=y".
                int eq = trim.IndexOf('=');
                // Skips lines without '=' (IndexOf gives -1), blank lines, and lines starting with
                // '=' (index 0), which would give an empty key.
                if (eq < 1) continue;
                // Spaces before '=' are trimmed from the key, so "KEY = v" and "KEY=v" give the
                // same key.
                var key = trim[..eq].TrimEnd();
                // The value is not trimmed: "KEY = v" gives " v" with the leading space. Each
                // backslash-n pair becomes a real newline, e.g. "A\nB" yields two lines of text.
                var val = trim[(eq + 1)..].Replace("\\n", "\n");
                // A later line with the same key, compared without regard to case, overwrites an
                // earlier one, so the last occurrence wins.
                dict[key] = val;
            }
            // An empty or comment-only file yields an empty dictionary.
            return dict;
        }

        /// <summary>
        /// Writes the dictionary in the format Parse reads, replacing any existing file. Write
        /// errors propagate to the caller.
        /// </summary>
        static void ExportFile(string path, Dictionary<string, string> d)
        {
            // Header lines start with '#' and the blank line has no '=', so Parse skips all of
            // them when the file is read back.
            var lines = new List<string>
            {
                "# K0R@Dus - plik jezykowy / language file",
                "# Mozna edytowac recznie. Restart programu wymagany po zmianach.",
                "# Escape: \\n = nowa linia / newline",
                ""
            };
            // Entries are written in the dictionary's enumeration order, which need not match the
            // order of the user's original file.
            foreach (var kv in d)
                lines.Add($"{kv.Key}={kv.Value.Replace("\n", "\\n")}");
            // Real newlines in values were turned back into backslash-n above, so each entry stays
            // on one line and Parse reads the same value back.
            File.WriteAllLines(path, lines, Encoding.UTF8);
        }

        // ------------------------------------------------------------------ PL
        static Dictionary<string, string> GetDefaultPl() => new(StringComparer.OrdinalIgnoreCase)
        {
            ["CHK_SHOW_SETPOINTS"]       = "Pokazuj zadane napięcie i limit prądu pod odczytami podczas pomiaru",
            ["LBL_UI_SKIN"]              = "Skórka interfejsu:",
            ["LBL_READING_PRECISION"]    = "Precyzja wyświetlania odczytów:",
            ["PRECISION_DEVICE"]         = "Zgodna z urządzeniem (domyślnie)",
            ["PRECISION_ONE"]            = "1 miejsce po przecinku",
            ["PRECISION_TWO"]            = "2 miejsca po przecinku",
            ["PRECISION_THREE"]          = "3 miejsca po przecinku",
            ["TIP_READING_PRECISION"]    = "Zmienia tylko wygląd odczytów V/A/W i min/max. Nastawy, dane wykresu i eksport zachowują pełną precyzję.",
            ["TIP_VOICE_MUTED"]          = "Sterowanie głosowe wyciszone — kliknij, aby wznowić",
            ["TIP_VOICE_ACTIVE"]         = "Sterowanie głosowe aktywne — kliknij, aby wyciszyć",
            ["TIP_RANGE_6A"]             = "Zakres 6 A — rozdzielczość 0.0001 A\nKliknij, aby przełączyć na 12 A",
            ["TIP_RANGE_12A"]            = "Zakres 12 A — rozdzielczość 0.001 A\nKliknij, aby przełączyć na 6 A",
            ["TIP_PANEL_LOCK_LOCKED"]    = "Panel urządzenia zablokowany — kliknij, aby odblokować",
            ["TIP_PANEL_LOCK_UNLOCKED"]  = "Panel urządzenia odblokowany — kliknij, aby zablokować",
            ["UI_FONT_HELP"]             = "Czcionka cyfr V / A / W",
            ["UI_FONT_DEFAULT"]          = "Domyślna (Consolas)",
            ["UI_AXIS_FONT_HELP"]        = "Wybierz z listy lub wpisz nazwę. Puste = domyślna.",
            ["UI_SCHEMES"]               = "Schematy:",
            ["SOUND_ALERTS"]             = "ALERTY DŹWIĘKOWE",
            ["SOUND_CURRENT_LIMIT"]      = "Dźwięk przy zbliżaniu się prądu do limitu ISET",
            ["SOUND_WARNING_THRESHOLD"]  = "Próg ostrzeżenia:",
            ["SOUND_ISET_HINT"]          = "% ISET → sygnał",
            ["SOUND_CRITICAL_INFO"]      = "Przy 98% ISET → podwójny sygnał. Powtarzanie co 8 s.",
            ["SOUND_EVENTS"]             = "DŹWIĘKI ZDARZEŃ",
            ["SOUND_START"]              = "Dźwięk przy włączeniu wyjścia",
            ["SOUND_STOP"]               = "Dźwięk przy wyłączeniu wyjścia",
            ["PRESET_VISIBLE"]           = "Widoczny w głównym oknie",
            ["PERFORMANCE_TITLE"]        = "Wydajność i odczyty",
            ["CHART_INTERVAL"]           = "Interwał odczytu na wykresie (ms):",
            ["VOICE_LANGUAGE_TITLE"]     = "JĘZYK ROZPOZNAWANIA",
            ["VOICE_PL_CODE"]            = "Polski (PL)",
            ["VOICE_EN_CODE"]            = "Angielski (EN)",
            ["VOICE_PL_MISSING"]         = "Model PL — brak",
            ["VOICE_PL_INSTALLED"]       = "Model PL — zainstalowany",
            ["VOICE_EN_MISSING"]         = "Model EN — brak",
            ["VOICE_EN_INSTALLED"]       = "Model EN — zainstalowany",
            ["BTN_UNINSTALL"]            = "Odinstaluj",
            ["VOICE_INSTALL_REQUIRED"]   = "Zainstaluj wybrany model głosowy, aby włączyć tę opcję.",
            ["VOICE_SENSITIVITY"]        = "CZUŁOŚĆ ROZPOZNAWANIA",
            ["VOICE_CONFIDENCE_INFO"]    = "Minimalna pewność komendy: 0.10–0.95; domyślnie 0.35. Niższa wartość zwiększa liczbę rozpoznań i fałszywych trafień. Wyniki Vosk: panel diagnostyczny CTRL+ALT+0.",
            ["VOICE_DEBOUNCE"]           = "ODSTĘP MIĘDZY KOMENDAMI",
            ["VOICE_DEBOUNCE_INFO"]      = "Minimalny odstęp między komendami: 200–30000 ms. Domyślnie: 2000.",
            ["VOICE_OUTPUT_ON"]          = "WŁĄCZ WYJŚCIE:",
            ["VOICE_OUTPUT_OFF"]         = "WYŁĄCZ WYJŚCIE:",
            ["ABOUT_VERSION"]            = "Wersja: ",
            ["COLOR_PICKER_TITLE"]       = "Wybierz kolor",
            ["COLOR_PICKER_PALETTE"]     = "Paleta",
            ["TIP_COLOR_PALETTE"]        = "Kliknij, aby rozwinąć paletę",
            ["BTN_OK"]                   = "OK",
            ["TIP_FLOAT_CLOSE"]          = "Przeciągnij, aby przenieść; dwuklik zamyka okno",
            ["TIP_FLOAT_MOVE"]           = "Przeciągnij, aby zmienić pozycję",
            ["BTN_CLEAR"]                = "Wyczyść",
            ["VOICE_DEBUG_CLOSE_NOTE"]   = "CTRL+ALT+0 zamyka",
            ["VOICE_LISTENING"]          = "Nasłuchiwanie...",
            ["EXPORT_TIMESTAMP"] = "Czas (s)",
            ["EXPORT_VOLTAGE"]   = "Napięcie (V)",
            ["EXPORT_CURRENT"]       = "Prąd (A)",
            ["EXPORT_POWER"]         = "Moc (W)",
            ["EXPORT_NO_DATA"]       = "Brak danych do eksportu.",
            ["EXPORT_SUCCESS"]       = "Dane wyeksportowane pomyślnie.",
            ["EXPORT_ERROR"]         = "Błąd eksportu:",
            ["CHK_AUTO_MEASUREMENT_UNITS"] = "Automatyczny dobór jednostek pomiaru (A/mA i W/mW)",
            ["LABEL_CURRENT_AUTO"]   = "PRĄD [A/mA]",
            ["LABEL_POWER_AUTO"]     = "MOC [W/mW]",
            ["LABEL_VOLTAGE_TARGET"] = "Zadane:",
            ["LABEL_CURRENT_LIMIT"]  = "Limit:",
            ["LANG_NAME"]        = "Polski",
            ["LABEL_VOLTAGE"]    = "NAPIECIE  [V]",
            ["LABEL_CURRENT"]    = "PRAD  [A]",
            ["LABEL_POWER"]      = "MOC  [W]",
            ["LABEL_VSET"]       = "VSET [V]",
            ["LABEL_ISET"]       = "ISET [A]",
            ["LABEL_QUICK_PRESETS"] = "SZYBKIE PRESETY",
            ["FOOTER_HINT"]      = "F15 / SPACJA — włącz / wyłącz wyjście",
            ["TIP_SETTINGS"]     = "Ustawienia",
            ["STATUS_CONNECTED"]    = "Połączono",
            ["STATUS_DISCONNECTED"] = "Rozłączono",
            ["STATUS_ERROR"]        = "Błąd połączenia",
            ["BTN_CONNECT"]      = "Połącz",
            ["BTN_DISCONNECT"]   = "Rozłącz",
            ["BTN_START"]        = "START",
            ["BTN_STOP"]         = "STOP",
            ["TIP_STOP_BEFORE_DISCONNECT"] = "Zatrzymaj wykres aby rozłączyć",
            ["TIP_DISCONNECT_BEFORE_CLOSE"] = "Rozłącz połączenie z portem COM przed zamknięciem",
            ["UPDATE_AVAILABLE"]         = "Dostępna aktualizacja {0} — kliknij aby zainstalować",
            ["UPDATE_DOWNLOADING"]       = "Pobieranie aktualizacji {0}...",
            ["UPDATE_ONLY_STOPPED"]      = "Zatrzymaj zasilanie przed aktualizacją",
            ["LBL_CURRENT_VERSION"]      = "Aktualna wersja programu:",
            ["CHK_AUTO_UPDATE"]          = "Włącz automatyczne aktualizacje",
            ["BTN_CHECK_UPDATE"]         = "Sprawdź aktualizacje",
            ["BTN_INSTALL_UPDATE"]       = "Zaktualizuj do wersji {0}",
            ["UPDATE_ASK_BODY"]          = "Dostępna jest aktualizacja {0}.\nCzy chcesz zainstalować teraz?",
            ["UPD_CHECKING"]             = "Sprawdzanie aktualizacji...",
            ["UPD_NO_UPDATE"]            = "Program jest aktualny",
            ["CHART_VOLTAGE"]    = "Napięcie [V]",
            ["CHART_CURRENT"]    = "Prąd [A]",
            ["EXPORT_TIMESTAMP"] = "Czas (s)",
            ["EXPORT_VOLTAGE"]   = "Napięcie (V)",
            ["EXPORT_CURRENT"]   = "Prąd (A)",
            ["EXPORT_POWER"]     = "Moc (W)",
            ["EXPORT_SUCCESS"]   = "Dane wyeksportowane pomyślnie!",
            ["EXPORT_NO_DATA"]   = "Brak danych do eksportu!",
            ["EXPORT_ERROR"]     = "Błąd eksportu:",
            ["NET_READING"]      = "Odczytywanie...",
            ["NET_NO_RESPONSE"]  = "Brak odpowiedzi",
            ["NET_READ_ERROR"]   = "Błąd odczytu",
            ["NET_SAVING"]       = "Zapisywanie...",
            ["NET_SAVED"]        = "Zapisano. Uruchom ponownie urządzenie.",
            ["SETTINGS_TITLE"]   = "Ustawienia",
            ["TAB_APPEARANCE"]   = "Wygląd",
            ["TAB_PRESETS"]      = "Presety",
            ["TAB_CONNECTION"]   = "Połączenie",
            ["TAB_MANUAL"]       = "Instrukcja",
            ["TAB_ABOUT"]        = "O programie",
            ["TAB_UPDATES"]      = "Aktualizacje",
            ["TIP_UPDATE_BELL"] = "Dostępna aktualizacja {0}",
            ["UPDATE_CONFIRM_Q"] = "Zaktualizować teraz?",
            ["BTN_YES"]       = "Tak",
            ["BTN_NO"]        = "Nie",
            ["SEC_APPEARANCE"]   = "WYGLĄD PANELU",
            ["CHK_SHOW_POWER"]   = "Pokazuj MOC na panelu",
            ["CHK_SHOW_PRESETS"]  = "Pokazuj panel presetów",
            ["CHK_REMEMBER_LAST"]= "Pamiętaj ostatnie ustawienia V/A",
            ["SEC_CHARTS"]       = "WYKRESY",
            ["CHK_Y_BELOW_ZERO"] = "Margines poniżej zera na wykresie",
            ["CHK_TOOLTIP"]      = "Tooltip na wykresie",
            ["CHK_X_LABELS"]     = "Wartości na osi X (czas)",
            ["CHK_SHOW_V"]       = "Pokaż linię napięcia [V]",
            ["CHK_SHOW_A"]       = "Pokaż linię prądu [A]",
            ["CHK_SHOW_GRID"]    = "Pokaż linie pomocnicze",
            ["LBL_LINE_THICKNESS"] = "Grubość linii",
            ["SEC_LINE_COLORS"]  = "KOLORY LINII",
            ["LBL_COLOR_V"]      = "Napięcie",
            ["LBL_COLOR_A"]      = "Prąd",
            ["LBL_COLOR_W"]      = "Moc",
            ["BTN_CHANGE_COLOR"] = "Zmień",
            ["SEC_LANGUAGE"]     = "Język",
            ["SEC_PRESETS_EDIT"]    = "EDYCJA PRESETÓW  (F1–F8)",
            ["SEC_PROTECTIONS"]  = "Zabezpieczenia",
            ["CHK_ENABLE_OVP"]   = "Włącz OVP (Over Voltage Protection)",
            ["CHK_ENABLE_OCP"]   = "Włącz OCP (Over Current Protection)",
            ["LBL_OVP_LIMIT"]    = "Próg OVP [V]",
            ["LBL_OCP_LIMIT"]    = "Próg OCP [A]",
            ["CHK_ENABLE_VMAX"]  = "Programowy limit napięcia VMAX (zabezpieczenie programowe)",
            ["CHK_ENABLE_IMAX"]  = "Programowy limit prądu IMAX (zabezpieczenie programowe)",
            ["LBL_VMAX_LIMIT"]   = "Limit VMAX [V]",
            ["LBL_IMAX_LIMIT"]   = "Limit IMAX [A]",
            ["TIP_OVP_ENABLED"]  = "OVP: Włączony (próg: {0} V)",
            ["TIP_OVP_DISABLED"] = "OVP: Wyłączony",
            ["TIP_OCP_ENABLED"]  = "OCP: Włączony (próg: {0} A)",
            ["TIP_OCP_DISABLED"] = "OCP: Wyłączony",
            ["SEC_DEVICE_MODEL"] = "MODEL ZASILACZA",
            ["SEC_CONN_MODE"]    = "TRYB POŁĄCZENIA",
            ["RADIO_USB"]        = "USB / COM port",
            ["RADIO_LAN"]        = "LAN (UDP)",
            ["LBL_COM_PORT"]     = "Port COM",
            ["BTN_REFRESH"]      = "Odśwież",
            ["LBL_IP_ADDR"]      = "Adres IP urządzenia",
            ["LBL_UDP_PORT"]     = "Port UDP",
            ["LBL_UDP_DEFAULT"]  = "Domyślny port: 18190",
            ["SEC_NETWORK_SETTINGS"] = "USTAWIENIA SIECIOWE",
            ["BTN_READ_NETWORK"] = "Odczytaj z urządzenia",
            ["CHK_DHCP"]         = "Tryb DHCP (IP przypisywane automatycznie)",
            ["LBL_NET_IP"]       = "Adres IP",
            ["LBL_NET_MASK"]     = "Maska podsieci",
            ["LBL_NET_GW"]       = "Brama domyślna",
            ["LBL_NET_PORT"]     = "Port TCP",
            ["BTN_APPLY_NETWORK"]= "Zastosuj ustawienia",
            ["TXT_RESTART_REQUIRED"] = "Po zmianie wymagany restart urządzenia.",
            ["BTN_SAVE"]         = "Zapisz",
            ["BTN_CANCEL"]       = "Anuluj",
            ["ABOUT_DESC1"]      = "Aplikacja umożliwia zdalne sterowanie oraz monitorowanie pracy zasilaczy laboratoryjnych Quarator KA3005P / KA3005PS / KWR102 / Stamos SL-S-58 poprzez interfejs komunikacyjny COM (USB/RS232) lub Ethernet.",
            ["ABOUT_DESC2"]      = "Program pozwala na ustawianie parametrów wyjściowych, odczyt aktualnych wartości napięcia i prądu, a także wykorzystanie zasilacza w automatyce, testach oraz pracach serwisowych i diagnostycznych.",
            ["ABOUT_DESC3"]      = "Oprogramowanie zostało stworzone z myślą o ułatwieniu pracy w warsztatach elektronicznych oraz laboratoriach, a także jako narzędzie pomocnicze dla osób zajmujących się naprawą i diagnostyką elektroniki.",
            ["ABOUT_DISCLAIMER"] = "K0R@Dus stanowi alternatywę dla oficjalnej aplikacji producenta zasilaczy QUARATOR. Program jest projektem hobbystycznym i może zawierać błędy. Autor nie ponosi odpowiedzialności za ewentualne szkody wynikające z jego użycia.",
            ["ABOUT_COMMUNITY"]  = "Projekt został przygotowany z myślą o społeczności serwera Discord \"BenchCrew\".",
            ["ABOUT_AUTHOR"]     = "Autor:",
            ["ABOUT_CONTACT"]    = "Kontakt:",
            ["ABOUT_WEBSITE"]    = "Strona WWW:",
            ["ABOUT_COPYRIGHT"]  = "© 2026 Wszelkie prawa zastrzeżone.",
        };

        // ------------------------------------------------------------------ EN
        static Dictionary<string, string> GetDefaultEn() => new(StringComparer.OrdinalIgnoreCase)
        {
            ["CHK_SHOW_SETPOINTS"]       = "Show target voltage and current limit below readings while measuring",
            ["LBL_UI_SKIN"]              = "Interface skin:",
            ["LBL_READING_PRECISION"]    = "Readout decimal places:",
            ["PRECISION_DEVICE"]         = "Device default",
            ["PRECISION_ONE"]            = "1 decimal place",
            ["PRECISION_TWO"]            = "2 decimal places",
            ["PRECISION_THREE"]          = "3 decimal places",
            ["TIP_READING_PRECISION"]    = "Only changes V/A/W readouts and min/max. Setpoints, chart data and exports keep full precision.",
            ["TIP_VOICE_MUTED"]          = "Voice control muted — click to resume",
            ["TIP_VOICE_ACTIVE"]         = "Voice control active — click to mute",
            ["TIP_RANGE_6A"]             = "6 A range — resolution 0.0001 A\nClick to switch to 12 A",
            ["TIP_RANGE_12A"]            = "12 A range — resolution 0.001 A\nClick to switch to 6 A",
            ["TIP_PANEL_LOCK_LOCKED"]    = "Device panel locked — click to unlock",
            ["TIP_PANEL_LOCK_UNLOCKED"]  = "Device panel unlocked — click to lock",
            ["UI_FONT_HELP"]             = "Font for V / A / W values",
            ["UI_FONT_DEFAULT"]          = "Default (Consolas)",
            ["UI_AXIS_FONT_HELP"]        = "Choose from the list or enter a name. Empty = default.",
            ["UI_SCHEMES"]               = "Schemes:",
            ["SOUND_ALERTS"]             = "SOUND ALERTS",
            ["SOUND_CURRENT_LIMIT"]      = "Sound when current approaches the ISET limit",
            ["SOUND_WARNING_THRESHOLD"]  = "Warning threshold:",
            ["SOUND_ISET_HINT"]          = "% ISET → beep",
            ["SOUND_CRITICAL_INFO"]      = "At 98% ISET → double beep. Repeated every 8 s.",
            ["SOUND_EVENTS"]             = "EVENT SOUNDS",
            ["SOUND_START"]              = "Sound when output starts",
            ["SOUND_STOP"]               = "Sound when output stops",
            ["PRESET_VISIBLE"]           = "Visible in main window",
            ["PERFORMANCE_TITLE"]        = "Performance and polling",
            ["CHART_INTERVAL"]           = "Chart sampling interval (ms):",
            ["VOICE_LANGUAGE_TITLE"]     = "RECOGNITION LANGUAGE",
            ["VOICE_PL_CODE"]            = "Polish (PL)",
            ["VOICE_EN_CODE"]            = "English (EN)",
            ["VOICE_PL_MISSING"]         = "PL model — missing",
            ["VOICE_PL_INSTALLED"]       = "PL model — installed",
            ["VOICE_EN_MISSING"]         = "EN model — missing",
            ["VOICE_EN_INSTALLED"]       = "EN model — installed",
            ["BTN_UNINSTALL"]            = "Uninstall",
            ["VOICE_INSTALL_REQUIRED"]   = "Install the selected voice model to enable this option.",
            ["VOICE_SENSITIVITY"]        = "RECOGNITION SENSITIVITY",
            ["VOICE_CONFIDENCE_INFO"]    = "Minimum command confidence: 0.10–0.95; default 0.35. Lower values increase recognition and false positives. Vosk results: debug panel CTRL+ALT+0.",
            ["VOICE_DEBOUNCE"]           = "COMMAND DEBOUNCE",
            ["VOICE_DEBOUNCE_INFO"]      = "Minimum interval between commands: 200–30000 ms. Default: 2000.",
            ["VOICE_OUTPUT_ON"]          = "ENABLE OUTPUT:",
            ["VOICE_OUTPUT_OFF"]         = "DISABLE OUTPUT:",
            ["ABOUT_VERSION"]            = "Version: ",
            ["COLOR_PICKER_TITLE"]       = "Choose color",
            ["COLOR_PICKER_PALETTE"]     = "Palette",
            ["TIP_COLOR_PALETTE"]        = "Click to expand palette",
            ["BTN_OK"]                   = "OK",
            ["TIP_FLOAT_CLOSE"]          = "Drag to move; double-click to close",
            ["TIP_FLOAT_MOVE"]           = "Drag to reposition",
            ["BTN_CLEAR"]                = "Clear",
            ["VOICE_DEBUG_CLOSE_NOTE"]   = "CTRL+ALT+0 to close",
            ["VOICE_LISTENING"]          = "Listening...",
            ["EXPORT_TIMESTAMP"] = "Time (s)",
            ["EXPORT_VOLTAGE"]   = "Voltage (V)",
            ["EXPORT_CURRENT"]       = "Current (A)",
            ["EXPORT_POWER"]         = "Power (W)",
            ["EXPORT_NO_DATA"]       = "No data to export.",
            ["EXPORT_SUCCESS"]       = "Data exported successfully.",
            ["EXPORT_ERROR"]         = "Export error:",
            ["CHK_AUTO_MEASUREMENT_UNITS"]= "Automatic measurement units (A/mA and W/mW)",
            ["LABEL_CURRENT_AUTO"]   = "CURRENT [A/mA]",
            ["LABEL_POWER_AUTO"]     = "POWER [W/mW]",
            ["LABEL_VOLTAGE_TARGET"] = "Setpoint:",
            ["LABEL_CURRENT_LIMIT"]  = "Limit:",
            ["LANG_NAME"]        = "English",
            ["LABEL_VOLTAGE"]    = "VOLTAGE  [V]",
            ["LABEL_CURRENT"]    = "CURRENT  [A]",
            ["LABEL_POWER"]      = "POWER  [W]",
            ["LABEL_VSET"]       = "VSET [V]",
            ["LABEL_ISET"]       = "ISET [A]",
            ["LABEL_QUICK_PRESETS"] = "QUICK PRESETS",
            ["FOOTER_HINT"]      = "F15 / SPACE — toggle output",
            ["TIP_SETTINGS"]     = "Settings",
            ["STATUS_CONNECTED"]    = "Connected",
            ["STATUS_DISCONNECTED"] = "Disconnected",
            ["STATUS_ERROR"]        = "Connection error",
            ["BTN_CONNECT"]      = "Connect",
            ["BTN_DISCONNECT"]   = "Disconnect",
            ["BTN_START"]        = "START",
            ["BTN_STOP"]         = "STOP",
            ["TIP_STOP_BEFORE_DISCONNECT"] = "Stop the chart before disconnecting",
            ["TIP_DISCONNECT_BEFORE_CLOSE"] = "Disconnect from COM port before closing",
            ["UPDATE_AVAILABLE"]         = "Update {0} available — click to install",
            ["UPDATE_DOWNLOADING"]       = "Downloading update {0}...",
            ["UPDATE_ONLY_STOPPED"]      = "Stop the output before updating",
            ["LBL_CURRENT_VERSION"]      = "Current program version:",
            ["CHK_AUTO_UPDATE"]          = "Enable automatic updates",
            ["BTN_CHECK_UPDATE"]         = "Check for updates",
            ["BTN_INSTALL_UPDATE"]       = "Update to version {0}",
            ["UPDATE_ASK_BODY"]          = "Update {0} is available.\nDo you want to install it now?",
            ["UPD_CHECKING"]             = "Checking for updates...",
            ["UPD_NO_UPDATE"]            = "Program is up to date",
            ["CHART_VOLTAGE"]    = "Voltage [V]",
            ["CHART_CURRENT"]    = "Current [A]",
            ["EXPORT_TIMESTAMP"] = "Time (s)",
            ["EXPORT_VOLTAGE"]   = "Voltage (V)",
            ["EXPORT_CURRENT"]   = "Current (A)",
            ["EXPORT_POWER"]     = "Power (W)",
            ["EXPORT_SUCCESS"]   = "Data exported successfully!",
            ["EXPORT_NO_DATA"]   = "No data to export!",
            ["EXPORT_ERROR"]     = "Export error:",
            ["NET_READING"]      = "Reading...",
            ["NET_NO_RESPONSE"]  = "No response",
            ["NET_READ_ERROR"]   = "Read error",
            ["NET_SAVING"]       = "Saving...",
            ["NET_SAVED"]        = "Saved. Restart the device.",
            ["SETTINGS_TITLE"]   = "Settings",
            ["TAB_APPEARANCE"]   = "Appearance",
            ["TAB_PRESETS"]      = "Presets",
            ["TAB_UPDATES"]      = "Updates",
            ["TIP_UPDATE_BELL"] = "Update {0} available",
            ["UPDATE_CONFIRM_Q"] = "Update now?",
            ["BTN_YES"]       = "Yes",
            ["BTN_NO"]        = "No",
            ["TAB_CONNECTION"]   = "Connection",
            ["TAB_MANUAL"]       = "Manual",
            ["TAB_ABOUT"]        = "About",
            ["SEC_APPEARANCE"]   = "PANEL APPEARANCE",
            ["CHK_SHOW_POWER"]   = "Show POWER on panel",
            ["CHK_SHOW_PRESETS"]  = "Show presets panel",
            ["CHK_REMEMBER_LAST"]= "Remember last V/A settings",
            ["SEC_CHARTS"]       = "CHARTS",
            ["CHK_Y_BELOW_ZERO"] = "Chart margin below zero",
            ["CHK_TOOLTIP"]      = "Chart tooltip",
            ["CHK_X_LABELS"]     = "X axis labels (time)",
            ["CHK_SHOW_V"]       = "Show voltage line [V]",
            ["CHK_SHOW_A"]       = "Show current line [A]",
            ["CHK_SHOW_GRID"]    = "Show auxiliary lines",
            ["LBL_LINE_THICKNESS"] = "Line thickness",
            ["SEC_LINE_COLORS"]  = "LINE COLORS",
            ["LBL_COLOR_V"]      = "Voltage",
            ["LBL_COLOR_A"]      = "Current",
            ["LBL_COLOR_W"]      = "Power",
            ["BTN_CHANGE_COLOR"] = "Change",
            ["SEC_LANGUAGE"]     = "Language",
            ["SEC_PRESETS_EDIT"]    = "EDIT PRESETS  (F1–F8)",
            ["SEC_PROTECTIONS"]  = "Protections",
            ["CHK_ENABLE_OVP"]   = "Enable OVP (Over Voltage Protection)",
            ["CHK_ENABLE_OCP"]   = "Enable OCP (Over Current Protection)",
            ["LBL_OVP_LIMIT"]    = "OVP Threshold [V]",
            ["LBL_OCP_LIMIT"]    = "OCP Threshold [A]",
            ["CHK_ENABLE_VMAX"]  = "Software voltage limit VMAX (software protection)",
            ["CHK_ENABLE_IMAX"]  = "Software current limit IMAX (software protection)",
            ["LBL_VMAX_LIMIT"]   = "VMAX Limit [V]",
            ["LBL_IMAX_LIMIT"]   = "IMAX Limit [A]",
            ["TIP_OVP_ENABLED"]  = "OVP: Enabled (threshold: {0} V)",
            ["TIP_OVP_DISABLED"] = "OVP: Disabled",
            ["TIP_OCP_ENABLED"]  = "OCP: Enabled (threshold: {0} A)",
            ["TIP_OCP_DISABLED"] = "OCP: Disabled",
            ["SEC_DEVICE_MODEL"] = "DEVICE MODEL",
            ["SEC_CONN_MODE"]    = "CONNECTION MODE",
            ["RADIO_USB"]        = "USB / COM port",
            ["RADIO_LAN"]        = "LAN (UDP)",
            ["LBL_COM_PORT"]     = "COM Port",
            ["BTN_REFRESH"]      = "Refresh",
            ["LBL_IP_ADDR"]      = "Device IP address",
            ["LBL_UDP_PORT"]     = "UDP Port",
            ["LBL_UDP_DEFAULT"]  = "Default port: 18190",
            ["SEC_NETWORK_SETTINGS"] = "NETWORK SETTINGS",
            ["BTN_READ_NETWORK"] = "Read from device",
            ["CHK_DHCP"]         = "DHCP mode (IP assigned automatically)",
            ["LBL_NET_IP"]       = "IP Address",
            ["LBL_NET_MASK"]     = "Subnet mask",
            ["LBL_NET_GW"]       = "Default gateway",
            ["LBL_NET_PORT"]     = "TCP Port",
            ["BTN_APPLY_NETWORK"]= "Apply settings",
            ["TXT_RESTART_REQUIRED"] = "Device restart required after change.",
            ["BTN_SAVE"]         = "Save",
            ["BTN_CANCEL"]       = "Cancel",
            ["ABOUT_DESC1"]      = "The application enables remote control and monitoring of Quarator KA3005P / KA3005PS / KWR102 / Stamos SL-S-58 laboratory power supplies via COM (USB/RS232) or Ethernet interface.",
            ["ABOUT_DESC2"]      = "The program allows setting output parameters, reading current voltage and current values, as well as using the power supply in automation, testing, and service and diagnostic work.",
            ["ABOUT_DESC3"]      = "The software was created to facilitate work in electronics workshops and laboratories, and as an auxiliary tool for people involved in electronics repair and diagnostics.",
            ["ABOUT_DISCLAIMER"] = "K0R@Dus is an alternative to the official QUARATOR power supply application. The program is a hobby project and may contain bugs. The author is not responsible for any damage resulting from its use.",
            ["ABOUT_COMMUNITY"]  = "The project was created for the Discord server community \"BenchCrew\".",
            ["ABOUT_AUTHOR"]     = "Author:",
            ["ABOUT_CONTACT"]    = "Contact:",
            ["ABOUT_WEBSITE"]    = "Website:",
            ["ABOUT_COPYRIGHT"]  = "© 2026 All rights reserved.",
        };
    }
}
