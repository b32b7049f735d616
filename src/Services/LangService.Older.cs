/*
 * Loads interface label translations from key=value .ini files and writes the merged result back.
 * Three sources are merged: a per-user copy in an application-data subfolder, a copy shipped in a
 * Languages folder beside the executable, and built-in Polish or English tables. One shared
 * instance holds the active table. Its indexer returns the text for a key, or the key in brackets
 * when the key is absent, so every lookup shows brackets until Load has run. GetAvailableLanguages
 * seeds the user folder and lists the language files it finds there. Parse and ExportFile mirror
 * each other: export escapes newlines as \n and parse turns them back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace BRAVINO.Services;

/// <summary>
/// Usługa tłumaczeń oparta na plikach .ini w %AppData%\Garreno\.
/// Pliki językowe zawierają wszystkie etykiety interfejsu.
/// Można edytować ręcznie; restart programu wymagany po zmianach.
/// </summary>
public class LangService : INotifyPropertyChanged
{
    /// <summary>
    /// The constructor does nothing, so this shared instance starts with an empty table and stays
    /// that way until the first Load call.
    /// </summary>
    public static readonly LangService Instance = new();

    /// <summary>
    /// Holds the active translations. Load replaces the whole dictionary rather than editing it.
    /// Every dictionary assigned here is built with a case-insensitive comparer, so "btn_save" and
    /// "BTN_SAVE" find the same entry.
    /// </summary>
    private Dictionary<string, string> _d = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing key does not throw. It comes back wrapped in brackets, so this["FOO"] gives
    /// "[FOO]", which makes gaps visible on screen. A null key still throws, because
    /// Dictionary.TryGetValue rejects null.
    /// </summary>
    public string this[string key] => _d.TryGetValue(key, out var v) ? v : $"[{key}]";

    // Pliki użytkownika i presetów — nie są plikami językowymi
    private static readonly HashSet<string> NonLanguageIniNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "garreno", "voice", "colors", "settings"
    };

    /// <summary>
    /// Builds the table for one language code. The user file has the highest priority, then the
    /// shipped file, then the built-in defaults; a lower source only supplies keys that the higher
    /// ones lack. The merged table is then written back to the user file, and bindings are
    /// notified.
    /// </summary>
    public void Load(string lang)
    {
        // Empty codes and codes naming the application's other .ini files fall back to "pl".
        // Without this, ExportFile at the end would overwrite a file such as settings.ini with a
        // language table.
        if (string.IsNullOrWhiteSpace(lang) || NonLanguageIniNames.Contains(lang))
            lang = "pl";

        // CreateDirectory does nothing if the folder exists. Creating it here ensures that
        // ExportFile can write into it on first run.
        var dir  = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Garreno");
        Directory.CreateDirectory(dir);

        // The code is lower-cased for the file name, so "EN" and "en" both map to en.ini.
        string iniPath = Path.Combine(dir, lang.ToLowerInvariant() + ".ini");

        // Only "en" gets the English built-in table. Any other code, for example "de", uses the
        // Polish table as its last-resort source.
        var fallback = lang.Equals("en", System.StringComparison.OrdinalIgnoreCase)
                       ? GetDefaultEn() : GetDefaultPl();

        // Bundled new-format file (Languages/*.ini next to exe)
        string bundledIni = Path.Combine(
            System.AppContext.BaseDirectory, "Languages", lang.ToLowerInvariant() + ".ini");

        // Stays empty when no shipped file exists. In that case the first merge loop below adds
        // nothing, and the first-run branch picks the built-in table instead.
        Dictionary<string, string> bundled =
            new(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(bundledIni))
            bundled = Parse(bundledIni);

        // First run for this code. The shipped file is used as is if it has at least one entry;
        // otherwise the built-in table is used. In this branch the two are not merged, so keys
        // absent from the shipped file are only filled from the built-in table on a later Load,
        // through the other branch.
        if (!File.Exists(iniPath))
        {
            _d = bundled.Count > 0 ? bundled : fallback;
            // Writes the chosen table out so the user gets an editable copy for the next start.
            ExportFile(iniPath, _d);
        }
        else
        {
            // Every key the user file contains keeps the user's text, even if the shipped or
            // built-in sources have a different value.
            _d = Parse(iniPath);
            // bundled keys and defaults only fill keys missing from the user file
            foreach (var kv in bundled) if (!_d.ContainsKey(kv.Key)) _d[kv.Key] = kv.Value;
            // Built-in values fill whatever is still missing. For example, if neither the user
            // file nor the shipped file has BTN_SAVE, it takes "Save" for en or the Polish text
            // for any other code.
            foreach (var kv in fallback)    if (!_d.ContainsKey(kv.Key)) _d[kv.Key] = kv.Value;
            // The file is rewritten on every load, so keys added to the program appear in the
            // user's file. Any comments or [section] lines the user wrote are lost, because Parse
            // drops them and ExportFile writes only its own fixed header.
            ExportFile(iniPath, _d);
        }
        // "Item[]" is the property name that data binding treats as a change to the indexer.
        // Raising it makes every bound label re-read its key from the new table.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>
    /// Only Load raises this event.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    // ── Discovery ──────────────────────────────────────────────────────────────

    public List<LangEntry> GetAvailableLanguages()
    {
        // This is the same folder that Load reads from and writes to.
        var dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Garreno");
        Directory.CreateDirectory(dir);

        // Copy bundled .ini files (e.g. pl.ini, en.ini) to AppData on first run
        var bundleDir = Path.Combine(System.AppContext.BaseDirectory, "Languages");
        // Copies each shipped .ini only when no file of that name exists yet, so a user's edited
        // copy is never replaced.
        if (Directory.Exists(bundleDir))
            foreach (var src in Directory.GetFiles(bundleDir, "*.ini"))
            {
                var dst = Path.Combine(dir, Path.GetFileName(src));
                // File.Copy without the overwrite flag throws if the target exists, so the
                // existence check is what lets repeated runs pass.
                if (!File.Exists(dst)) File.Copy(src, dst);
            }

        // Ensure defaults always exist in AppData
        EnsureDefault(dir, "pl", GetDefaultPl());
        // Runs after the copy, so shipped pl.ini or en.ini files take priority. A built-in table
        // is written only when no file for that code exists at all.
        EnsureDefault(dir, "en", GetDefaultEn());

        var result = new List<LangEntry>();
        foreach (var path in Directory.GetFiles(dir, "*.ini"))
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            // Only names of 2 to 5 characters count as language codes. For example, "pl" and
            // "pt-br" pass, while "x" and "polish" are skipped.
            if (stem.Length < 2 || stem.Length > 5) continue;
            // Excludes the application's own non-language files that would pass the length filter.
            if (NonLanguageIniNames.Contains(stem)) continue;
            // Each candidate is parsed in full only to read its LANG_NAME entry.
            var dict        = Parse(path);
            // A file without LANG_NAME is listed under its upper-cased code, so de.ini shows as
            // "DE".
            var displayName = dict.TryGetValue("LANG_NAME", out var n)
                              ? n : stem.ToUpperInvariant();
            // The code is stored lower-cased to match how Load builds file names.
            result.Add(new LangEntry(stem.ToLowerInvariant(), displayName));
        }

        // Sort: pl first, en second, rest alphabetically
        result.Sort((a, b) =>
            a.Code == "pl" ? -1 : b.Code == "pl" ? 1 :
            a.Code == "en" ? -1 : b.Code == "en" ? 1 :
            string.Compare(a.DisplayName, b.DisplayName,
                           System.StringComparison.OrdinalIgnoreCase));
        // The sort puts "pl" first and "en" second. All other entries follow by display name,
        // compared ordinally and ignoring case. For example, "Deutsch" and "Francais" come after
        // the two defaults in that order, and names starting with accented letters sort after
        // plain ASCII ones.
        return result;
    }

    // ── .ini helpers ───────────────────────────────────────────────────────────

    private static void EnsureDefault(
        string dir, string lang, Dictionary<string, string> defaults)
    {
        // The code is used exactly as passed. Both callers pass lower-case codes, which keeps the
        // file names consistent with Load.
        var path = Path.Combine(dir, lang + ".ini");
        // Never overwrites an existing file, so the built-in table only seeds a missing language.
        if (!File.Exists(path))
            ExportFile(path, defaults);
    }

    /// <summary>
    /// Reads a flat key=value file into a case-insensitive table. Comment lines and section headers
    /// are skipped, and sections do not separate keys: all keys share one namespace.
    /// </summary>
    private static Dictionary<string, string> Parse(string path)
    {
        var d = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        // ReadAllLines strips line endings, so values never carry a trailing carriage return.
        // Trailing spaces are kept.
        foreach (var line in File.ReadAllLines(path, System.Text.Encoding.UTF8))
        {
            var trimmed = line.TrimStart();
            // Only leading whitespace is removed before these checks, so an indented "# note" is
            // still treated as a comment.
            if (trimmed.StartsWith('#') || trimmed.StartsWith(';') || trimmed.StartsWith('['))
                continue;
            // Only the first '=' splits the line, so a value may itself contain '=' characters.
            int sep = trimmed.IndexOf('=');
            // sep is -1 when there is no '=' and 0 when the line starts with '='. Both cases are
            // skipped, so a line like "=text" never creates an empty key.
            if (sep < 1) continue;
            // Only the key is trimmed. "BTN_SAVE = Save" gives key "BTN_SAVE" and value " Save",
            // with the leading space kept.
            var key = trimmed[..sep].TrimEnd();
            // The two-character sequence backslash-n becomes a real newline. This undoes the
            // escaping that ExportFile applies.
            var val = trimmed[(sep + 1)..]
                      .Replace("\\n", "\n");
            // A repeated key overwrites the earlier one, comparing case-insensitively, so the last
            // occurrence in the file wins.
            d[key] = val;
        }
        return d;
    }

    /// <summary>
    /// Writes a fixed comment header followed by one key=value line per entry, replacing the whole
    /// file. Parse skips the header lines when the file is read back.
    /// </summary>
    private static void ExportFile(string path, Dictionary<string, string> d)
    {
        var lines = new List<string>
        {
            "# K0R@Dus - plik jezykowy / language file",
            "# Mozna edytowac recznie. Restart programu wymagany po zmianach.",
            "# Escape: \\n = nowa linia / newline",
            ""
        };
        // Real newlines are written as backslash-n so that each entry stays on one line and
        // round-trips through Parse.
        foreach (var kv in d)
            lines.Add(kv.Key + "=" + kv.Value.Replace("\n", "\\n"));

        // Encoding.UTF8 writes a byte-order mark. ReadAllLines with UTF-8 recognises it, so Polish
        // diacritics survive the round trip.
        File.WriteAllLines(path, lines, System.Text.Encoding.UTF8);
    }

    // ── Defaults ───────────────────────────────────────────────────────────────

    private static Dictionary<string, string> GetDefaultPl() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["LANG_NAME"]             = "Polski",

        // MainWindow
        ["LABEL_VOLTAGE"]         = "NAPIECIE  [V]",
        ["LABEL_CURRENT"]         = "PRAD  [A]",
        ["LABEL_POWER"]           = "MOC  [W]",
        ["LABEL_VSET"]            = "VSET [V]",
        ["LABEL_ISET"]            = "ISET [A]",
        ["LABEL_QUICK_PRESETS"]   = "SZYBKIE PRESETY",
        ["FOOTER_HINT"]           = "F15 / SPACJA — włącz / wyłącz wyjście",
        ["TIP_SETTINGS"]          = "Ustawienia",

        // Status / buttons
        ["STATUS_CONNECTED"]      = "Połączono",
        ["STATUS_DISCONNECTED"]   = "Rozłączono",
        ["STATUS_ERROR"]          = "Błąd połączenia",
        ["BTN_CONNECT"]           = "Połącz",
        ["BTN_DISCONNECT"]        = "Rozłącz",
        ["BTN_START"]             = "START",
        ["BTN_STOP"]              = "STOP",
        ["TIP_STOP_BEFORE_DISCONNECT"]    = "Zatrzymaj wykres aby rozłączyć",
        ["TIP_DISCONNECT_BEFORE_CLOSE"]   = "Rozłącz połączenie z portem COM przed zamknięciem",

        // Updates
        ["UPDATE_AVAILABLE"]      = "Dostępna aktualizacja {0} — kliknij aby zainstalować",
        ["UPDATE_DOWNLOADING"]    = "Pobieranie aktualizacji {0}...",
        ["UPDATE_ONLY_STOPPED"]   = "Zatrzymaj zasilanie przed aktualizacją",
        // Updates tab
        ["LBL_CURRENT_VERSION"]   = "Aktualna wersja programu:",
        ["CHK_AUTO_UPDATE"]       = "Włącz automatyczne aktualizacje",
        ["BTN_CHECK_UPDATE"]      = "Sprawdź aktualizacje",
        ["BTN_INSTALL_UPDATE"]    = "Zaktualizuj do wersji {0}",
        ["UPDATE_ASK_BODY"]       = "Dostępna jest aktualizacja {0}.\nCzy chcesz zainstalować teraz?",
        ["UPD_CHECKING"]          = "Sprawdzanie aktualizacji...",
        ["UPD_NO_UPDATE"]         = "Program jest aktualny",

        // Chart
        ["CHART_VOLTAGE"]         = "Napięcie [V]",
        ["CHART_CURRENT"]         = "Prąd [A]",

        // Export
        ["EXPORT_TIMESTAMP"]      = "Czas (s)",
        ["EXPORT_VOLTAGE"]        = "Napięcie (V)",
        ["EXPORT_CURRENT"]        = "Prąd (A)",
        ["EXPORT_POWER"]          = "Moc (W)",
        ["EXPORT_SUCCESS"]        = "Dane wyeksportowane pomyślnie!",
        ["EXPORT_NO_DATA"]        = "Brak danych do eksportu!",
        ["EXPORT_ERROR"]          = "Błąd eksportu:",

        // Network
        ["NET_READING"]           = "Odczytywanie...",
        ["NET_NO_RESPONSE"]       = "Brak odpowiedzi",
        ["NET_READ_ERROR"]        = "Błąd odczytu",
        ["NET_SAVING"]            = "Zapisywanie...",
        ["NET_SAVED"]             = "Zapisano. Uruchom ponownie urządzenie.",

        // Settings window – frame title
        ["SETTINGS_TITLE"]        = "Ustawienia",
        // Settings – tabs
        ["TAB_APPEARANCE"]        = "Wygląd",
        ["TAB_PRESETS"]           = "Presety",
        ["TAB_CONNECTION"]        = "Połączenie",
        ["TAB_MANUAL"]            = "Instrukcja",
        ["TAB_ABOUT"]             = "O programie",
        ["TAB_UPDATES"]           = "Aktualizacje",
        // Bell / update overlay
        ["TIP_UPDATE_BELL"]       = "Dostępna aktualizacja {0}",
        ["UPDATE_CONFIRM_Q"]      = "Zaktualizować teraz?",
        ["BTN_YES"]               = "Tak",
        ["BTN_NO"]                = "Nie",

        // Settings – Appearance
        ["SEC_APPEARANCE"]        = "WYGLĄD PANELU",
        ["CHK_SHOW_POWER"]        = "Pokazuj MOC na panelu",
        ["CHK_SHOW_PRESETS"]      = "Pokazuj panel presetów",
        ["CHK_REMEMBER_LAST"]     = "Pamiętaj ostatnie ustawienia V/A",
        // Settings – Charts
        ["SEC_CHARTS"]            = "WYKRESY",
        ["CHK_Y_BELOW_ZERO"]      = "Margines poniżej zera na wykresie",
        ["CHK_TOOLTIP"]           = "Tooltip na wykresie",
        ["CHK_X_LABELS"]          = "Wartości na osi X (czas)",
        ["CHK_SHOW_V"]            = "Pokaż linię napięcia [V]",
        ["CHK_SHOW_A"]            = "Pokaż linię prądu [A]",
        ["CHK_SHOW_GRID"]         = "Pokaż linie pomocnicze",
        ["LBL_LINE_THICKNESS"]    = "Grubość linii",
        ["SEC_LINE_COLORS"]       = "KOLORY LINII",
        ["LBL_COLOR_V"]           = "Napięcie",
        ["LBL_COLOR_A"]           = "Prąd",
        ["LBL_COLOR_W"]           = "Moc",
        ["BTN_CHANGE_COLOR"]      = "Zmień",
        // Settings – Language
        ["SEC_LANGUAGE"]          = "Język",
        // Settings – Presets
        ["SEC_PRESETS_EDIT"]      = "EDYCJA PRESETÓW  (F1–F8)",
        // Settings – Protections
        ["SEC_PROTECTIONS"]       = "Zabezpieczenia",
        ["CHK_ENABLE_OVP"]        = "Włącz OVP (Over Voltage Protection)",
        ["CHK_ENABLE_OCP"]        = "Włącz OCP (Over Current Protection)",
        ["LBL_OVP_LIMIT"]         = "Próg OVP [V]",
        ["LBL_OCP_LIMIT"]         = "Próg OCP [A]",
        ["CHK_ENABLE_VMAX"]       = "Programowy limit napięcia VMAX (zabezpieczenie programowe)",
        ["CHK_ENABLE_IMAX"]       = "Programowy limit prądu IMAX (zabezpieczenie programowe)",
        ["LBL_VMAX_LIMIT"]        = "Limit VMAX [V]",
        ["LBL_IMAX_LIMIT"]        = "Limit IMAX [A]",
        ["TIP_OVP_ENABLED"]       = "OVP: Włączony (próg: {0} V)",
        ["TIP_OVP_DISABLED"]      = "OVP: Wyłączony",
        ["TIP_OCP_ENABLED"]       = "OCP: Włączony (próg: {0} A)",
        ["TIP_OCP_DISABLED"]      = "OCP: Wyłączony",
        // Settings – Connection
        ["SEC_DEVICE_MODEL"]      = "MODEL ZASILACZA",
        ["SEC_CONN_MODE"]         = "TRYB POŁĄCZENIA",
        ["RADIO_USB"]             = "USB / COM port",
        ["RADIO_LAN"]             = "LAN (UDP)",
        ["LBL_COM_PORT"]          = "Port COM",
        ["BTN_REFRESH"]           = "Odśwież",
        ["LBL_IP_ADDR"]           = "Adres IP urządzenia",
        ["LBL_UDP_PORT"]          = "Port UDP",
        ["LBL_UDP_DEFAULT"]       = "Domyślny port: 18190",
        ["SEC_NETWORK_SETTINGS"]  = "USTAWIENIA SIECIOWE",
        ["BTN_READ_NETWORK"]      = "Odczytaj z urządzenia",
        ["CHK_DHCP"]              = "Tryb DHCP (IP przypisywane automatycznie)",
        ["LBL_NET_IP"]            = "Adres IP",
        ["LBL_NET_MASK"]          = "Maska podsieci",
        ["LBL_NET_GW"]            = "Brama domyślna",
        ["LBL_NET_PORT"]          = "Port TCP",
        ["BTN_APPLY_NETWORK"]     = "Zastosuj ustawienia",
        ["TXT_RESTART_REQUIRED"]  = "Po zmianie wymagany restart urządzenia.",
        // Settings – Save / Cancel buttons
        ["BTN_SAVE"]              = "Zapisz",
        ["BTN_CANCEL"]            = "Anuluj",

        // About tab
        ["ABOUT_DESC1"]           = "Aplikacja umożliwia zdalne sterowanie oraz monitorowanie pracy zasilaczy laboratoryjnych Quarator KA3005P / KA3005PS / KWR102 / Stamos SL-S-58 poprzez interfejs komunikacyjny COM (USB/RS232) lub Ethernet.",
        ["ABOUT_DESC2"]           = "Program pozwala na ustawianie parametrów wyjściowych, odczyt aktualnych wartości napięcia i prądu, a także wykorzystanie zasilacza w automatyce, testach oraz pracach serwisowych i diagnostycznych.",
        ["ABOUT_DESC3"]           = "Oprogramowanie zostało stworzone z myślą o ułatwieniu pracy w warsztatach elektronicznych oraz laboratoriach, a także jako narzędzie pomocnicze dla osób zajmujących się naprawą i diagnostyką elektroniki.",
        ["ABOUT_DISCLAIMER"]      = "K0R@Dus stanowi alternatywę dla oficjalnej aplikacji producenta zasilaczy QUARATOR. Program jest projektem hobbystycznym i może zawierać błędy. Autor nie ponosi odpowiedzialności za ewentualne szkody wynikające z jego użycia.",
        ["ABOUT_COMMUNITY"]       = "Projekt został przygotowany z myślą o społeczności serwera Discord \"CaltaBex\".",
        ["ABOUT_AUTHOR"]          = "Autor:",
        ["ABOUT_CONTACT"]         = "Kontakt:",
        ["ABOUT_WEBSITE"]         = "Strona WWW:",
        ["ABOUT_COPYRIGHT"]       = "© 2026 Wszelkie prawa zastrzeżone.",
    };

    /// <summary>
    /// The English built-in table. Load uses it as the last-resort source only for the code "en",
    /// and GetAvailableLanguages uses it to seed en.ini when that file is missing.
    /// </summary>
    private static Dictionary<string, string> GetDefaultEn() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["LANG_NAME"]             = "English",

        // MainWindow
        ["LABEL_VOLTAGE"]         = "VOLTAGE  [V]",
        ["LABEL_CURRENT"]         = "CURRENT  [A]",
        ["LABEL_POWER"]           = "POWER  [W]",
        ["LABEL_VSET"]            = "VSET [V]",
        ["LABEL_ISET"]            = "ISET [A]",
        ["LABEL_QUICK_PRESETS"]   = "QUICK PRESETS",
        ["FOOTER_HINT"]           = "F15 / SPACE — toggle output",
        ["TIP_SETTINGS"]          = "Settings",

        // Status / buttons
        ["STATUS_CONNECTED"]      = "Connected",
        ["STATUS_DISCONNECTED"]   = "Disconnected",
        ["STATUS_ERROR"]          = "Connection error",
        ["BTN_CONNECT"]           = "Connect",
        ["BTN_DISCONNECT"]        = "Disconnect",
        ["BTN_START"]             = "START",
        ["BTN_STOP"]              = "STOP",
        ["TIP_STOP_BEFORE_DISCONNECT"]    = "Stop the chart before disconnecting",
        ["TIP_DISCONNECT_BEFORE_CLOSE"]   = "Disconnect from COM port before closing",

        // Updates
        ["UPDATE_AVAILABLE"]      = "Update {0} available — click to install",
        ["UPDATE_DOWNLOADING"]    = "Downloading update {0}...",
        ["UPDATE_ONLY_STOPPED"]   = "Stop the output before updating",
        // Updates tab
        ["LBL_CURRENT_VERSION"]   = "Current program version:",
        ["CHK_AUTO_UPDATE"]       = "Enable automatic updates",
        ["BTN_CHECK_UPDATE"]      = "Check for updates",
        ["BTN_INSTALL_UPDATE"]    = "Update to version {0}",
        ["UPDATE_ASK_BODY"]       = "Update {0} is available.\nDo you want to install it now?",
        ["UPD_CHECKING"]          = "Checking for updates...",
        ["UPD_NO_UPDATE"]         = "Program is up to date",

        // Chart
        ["CHART_VOLTAGE"]         = "Voltage [V]",
        ["CHART_CURRENT"]         = "Current [A]",

        // Export
        ["EXPORT_TIMESTAMP"]      = "Time (s)",
        ["EXPORT_VOLTAGE"]        = "Voltage (V)",
        ["EXPORT_CURRENT"]        = "Current (A)",
        ["EXPORT_POWER"]          = "Power (W)",
        ["EXPORT_SUCCESS"]        = "Data exported successfully!",
        ["EXPORT_NO_DATA"]        = "No data to export!",
        ["EXPORT_ERROR"]          = "Export error:",

        // Network
        ["NET_READING"]           = "Reading...",
        ["NET_NO_RESPONSE"]       = "No response",
        ["NET_READ_ERROR"]        = "Read error",
        ["NET_SAVING"]            = "Saving...",
        ["NET_SAVED"]             = "Saved. Restart the device.",

        // Settings window – frame title
        ["SETTINGS_TITLE"]        = "Settings",
        // Settings – tabs
        ["TAB_APPEARANCE"]        = "Appearance",
        ["TAB_PRESETS"]           = "Presets",
        ["TAB_UPDATES"]           = "Updates",
        // Bell / update overlay
        ["TIP_UPDATE_BELL"]       = "Update {0} available",
        ["UPDATE_CONFIRM_Q"]      = "Update now?",
        ["BTN_YES"]               = "Yes",
        ["BTN_NO"]                = "No",
        ["TAB_CONNECTION"]        = "Connection",
        ["TAB_MANUAL"]            = "Manual",
        ["TAB_ABOUT"]             = "About",

        // Settings – Appearance
        ["SEC_APPEARANCE"]        = "PANEL APPEARANCE",
        ["CHK_SHOW_POWER"]        = "Show POWER on panel",
        ["CHK_SHOW_PRESETS"]      = "Show presets panel",
        ["CHK_REMEMBER_LAST"]     = "Remember last V/A settings",
        // Settings – Charts
        ["SEC_CHARTS"]            = "CHARTS",
        ["CHK_Y_BELOW_ZERO"]      = "Chart margin below zero",
        ["CHK_TOOLTIP"]           = "Chart tooltip",
        ["CHK_X_LABELS"]          = "X axis labels (time)",
        ["CHK_SHOW_V"]            = "Show voltage line [V]",
        ["CHK_SHOW_A"]            = "Show current line [A]",
        ["CHK_SHOW_GRID"]         = "Show auxiliary lines",
        ["LBL_LINE_THICKNESS"]    = "Line thickness",
        ["SEC_LINE_COLORS"]       = "LINE COLORS",
        ["LBL_COLOR_V"]           = "Voltage",
        ["LBL_COLOR_A"]           = "Current",
        ["LBL_COLOR_W"]           = "Power",
        ["BTN_CHANGE_COLOR"]      = "Change",
        // Settings – Language
        ["SEC_LANGUAGE"]          = "Language",
        // Settings – Presets
        ["SEC_PRESETS_EDIT"]      = "EDIT PRESETS  (F1–F8)",
        // Settings – Protections
        ["SEC_PROTECTIONS"]       = "Protections",
        ["CHK_ENABLE_OVP"]        = "Enable OVP (Over Voltage Protection)",
        ["CHK_ENABLE_OCP"]        = "Enable OCP (Over Current Protection)",
        ["LBL_OVP_LIMIT"]         = "OVP Threshold [V]",
        ["LBL_OCP_LIMIT"]         = "OCP Threshold [A]",
        ["CHK_ENABLE_VMAX"]       = "Software voltage limit VMAX (software protection)",
        ["CHK_ENABLE_IMAX"]       = "Software current limit IMAX (software protection)",
        ["LBL_VMAX_LIMIT"]        = "VMAX Limit [V]",
        ["LBL_IMAX_LIMIT"]        = "IMAX Limit [A]",
        ["TIP_OVP_ENABLED"]       = "OVP: Enabled (threshold: {0} V)",
        ["TIP_OVP_DISABLED"]      = "OVP: Disabled",
        ["TIP_OCP_ENABLED"]       = "OCP: Enabled (threshold: {0} A)",
        ["TIP_OCP_DISABLED"]      = "OCP: Disabled",
        // Settings – Connection
        ["SEC_DEVICE_MODEL"]      = "DEVICE MODEL",
        ["SEC_CONN_MODE"]         = "CONNECTION MODE",
        ["RADIO_USB"]             = "USB / COM port",
        ["RADIO_LAN"]             = "LAN (UDP)",
        ["LBL_COM_PORT"]          = "COM Port",
        ["BTN_REFRESH"]           = "Refresh",
        ["LBL_IP_ADDR"]           = "Device IP address",
        ["LBL_UDP_PORT"]          = "UDP Port",
        ["LBL_UDP_DEFAULT"]       = "Default port: 18190",
        ["SEC_NETWORK_SETTINGS"]  = "NETWORK SETTINGS",
        ["BTN_READ_NETWORK"]      = "Read from device",
        ["CHK_DHCP"]              = "DHCP mode (IP assigned automatically)",
        ["LBL_NET_IP"]            = "IP Address",
        ["LBL_NET_MASK"]          = "Subnet mask",
        ["LBL_NET_GW"]            = "Default gateway",
        ["LBL_NET_PORT"]          = "TCP Port",
        ["BTN_APPLY_NETWORK"]     = "Apply settings",
        ["TXT_RESTART_REQUIRED"]  = "Device restart required after change.",
        // Settings – Save / Cancel buttons
        ["BTN_SAVE"]              = "Save",
        ["BTN_CANCEL"]            = "Cancel",

        // About tab
        ["ABOUT_DESC1"]           = "The application enables remote control and monitoring of Quarator KA3005P / KA3005PS / KWR102 / Stamos SL-S-58 laboratory power supplies via COM (USB/RS232) or Ethernet interface.",
        ["ABOUT_DESC2"]           = "The program allows setting output parameters, reading current voltage and current values, as well as using the power supply in automation, testing, and service and diagnostic work.",
        ["ABOUT_DESC3"]           = "The software was created to facilitate work in electronics workshops and laboratories, and as an auxiliary tool for people involved in electronics repair and diagnostics.",
        ["ABOUT_DISCLAIMER"]      = "K0R@Dus is an alternative to the official QUARATOR power supply application. The program is a hobby project and may contain bugs. The author is not responsible for any damage resulting from its use.",
        ["ABOUT_COMMUNITY"]       = "The project was created for the Discord server community \"CaltaBex\".",
        ["ABOUT_AUTHOR"]          = "Author:",
        ["ABOUT_CONTACT"]         = "Contact:",
        ["ABOUT_WEBSITE"]         = "Website:",
        ["ABOUT_COPYRIGHT"]       = "© 2026 All rights reserved.",
    };

    /// <summary>A language entry discovered from AppData (built-in or user-supplied .ini).</summary>
    public record LangEntry(string Code, string DisplayName)
    {
        /// <summary>
        /// List controls that display an entry without a template show the language name rather
        /// than the record's default text.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
