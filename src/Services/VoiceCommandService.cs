/*
 * Captures one microphone through NAudio and feeds each 100 ms buffer of 16 kHz mono audio to one
 * or two Vosk recognizers, chosen by VoiceLanguage, to turn finalized speech into "start" or
 * "stop" actions. Start takes a cross-process file lock, loads the models, reads the phrases from
 * voice.ini and only then opens the device. OnDataAvailable runs under _audioLock and hands each
 * final result to ProcessResult. ProcessResult normalizes the text, resolves an action from user
 * phrases or from alias-plus-keyword auto-phrases, and filters by mean word confidence and
 * per-action debounce before raising CommandRecognized. Stop and Dispose release the audio device,
 * the models and the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vosk;
using NAudio.Wave;

namespace BRAVINO.Services;

/// <summary>
/// Dwujęzyczny silnik głosowy: modele Voska (PL i/lub EN, wg <see cref="VoiceLanguage"/>)
/// słuchają tego samego mikrofonu, akcja odpala się gdy którykolwiek z modeli rozpozna komendę.
/// Dzięki temu kordus może reagować na polskie i angielskie komendy na tym samym mikrofonie.
/// </summary>
public sealed class VoiceCommandService : IDisposable
{
    // Foldery modeli w AppData
    private const string ModelDirNamePl = "c29f4ab8e3d1";
    private const string ModelDirNameEn = "e4a8f12c9b3d";
    private const string DataSubDir = "res";

    // Klucz deobfuskacji modelu.
    public const byte ObfuscationKey = 0x5A;

    /// <summary>
    /// Each language has two candidate folders: one in the data subfolder under AppData, which is
    /// checked first, and a fallback under Models next to the executable.
    /// </summary>
    private static readonly string ModelPathPlAppData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno",
        DataSubDir, ModelDirNamePl);
    private static readonly string ModelPathPlBase = Path.Combine(
        AppContext.BaseDirectory, "Models", "vosk-model-small-pl-0.22");
    private static readonly string ModelPathEnAppData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno",
        DataSubDir, ModelDirNameEn);
    private static readonly string ModelPathEnBase = Path.Combine(
        AppContext.BaseDirectory, "Models", "vosk-model-small-en-us-0.15");

    /// <summary>Szuka zdeobfuskowanego modelu PL: AppData\res\c29f4ab8e3d1\ → Models\ fallback.</summary>
    public static string? FindModelPathPl() {
        // The AppData copy wins when both folders exist. Null means neither is present, and Start
        // turns that into a status message.
        if (Directory.Exists(ModelPathPlAppData)) return ModelPathPlAppData;
        if (Directory.Exists(ModelPathPlBase)) return ModelPathPlBase;
        return null;
    }

    /// <summary>Szuka zdeobfuskowanego modelu EN: AppData\res\e4a8f12c9b3d\ → Models\ fallback.</summary>
    public static string? FindModelPathEn() {
        if (Directory.Exists(ModelPathEnAppData)) return ModelPathEnAppData;
        if (Directory.Exists(ModelPathEnBase)) return ModelPathEnBase;
        return null;
    }

    /// <summary>Czy model PL jest dostępny.</summary>
    public static bool ModelExistsPl => FindModelPathPl() != null;

    /// <summary>Czy model EN jest dostępny.</summary>
    public static bool ModelExistsEn => FindModelPathEn() != null;

    /// <summary>Kompatybilność wsteczna — sprawdza czy jakikolwiek model PL jest.</summary>
    public static string? FindModelPath() => FindModelPathPl();
    /// <summary>Kompatybilność wsteczna — czy model PL jest dostępny.</summary>
    public static bool ModelExists => ModelExistsPl;

    /// <summary>Katalog docelowy pobierania modelu — AppData\res\.</summary>
    public static string ModelDownloadTargetDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno", DataSubDir);

    /// <summary>Docelowy katalog rozpakowanego modelu PL w AppData.</summary>
    public static string ModelExtractedPathPl => ModelPathPlAppData;

    /// <summary>Docelowy katalog rozpakowanego modelu EN w AppData.</summary>
    public static string ModelExtractedPathEn => ModelPathEnAppData;

    /// <summary>Kompatybilność wsteczna — katalog rozpakowanego modelu PL.</summary>
    public static string ModelExtractedPath => ModelPathPlAppData;

    /// <summary>
    /// Wczytuje aktywne frazy z pliku %AppData%\Garreno\voice.ini.
    /// Zwraca parę (startPhrases, stopPhrases) — pusty plik/brak pliku = puste listy.
    /// </summary>
    public static (List<string> Start, List<string> Stop) ReadVoiceIniPhrases()
    {
        // Unlike LoadUserPhrases, this returns lines only trimmed, keeping any PL:/EN: prefix and
        // skipping Normalize. Lines before the first header, or under sections other than the four
        // listed, are ignored.
        var start = new List<string>();
        var stop = new List<string>();
        try
        {
            var iniPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno", "voice.ini");
            if (!File.Exists(iniPath)) return (start, stop);
            string? currentSection = null;
            foreach (var rawLine in File.ReadAllLines(iniPath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Header names are trimmed and upper-cased, so "[ start ]" selects START.
                    // OUTPUT_ON and OUTPUT_OFF are accepted as synonyms for START and STOP.
                    currentSection = line[1..^1].Trim().ToUpperInvariant();
                    continue;
                }
                switch (currentSection)
                {
                    case "START":
                    case "OUTPUT_ON":
                        start.Add(line);
                        break;
                    case "STOP":
                    case "OUTPUT_OFF":
                        stop.Add(line);
                        break;
                }
            }
        }
        catch { /* Missing/corrupt voice.ini nie powinien blokować UI */ }
        return (start, stop);
    }

    /// <summary>Lista dostępnych mikrofonów.</summary>
    public static List<(int Index, string Name)> GetMicrophones()
    {
        var list = new List<(int, string)>();
        // Indexes run from 0 to DeviceCount-1 and match the DeviceNumber that Start assigns from
        // MicrophoneDeviceIndex.
        for (int i = 0; i < WaveIn.DeviceCount; i++)
            list.Add((i, WaveIn.GetCapabilities(i).ProductName));
        return list;
    }

    // Aliasy nazwy aplikacji — różne sposoby Voska zapisania "kordus".
    private static readonly string[] AppAliases = new[]
    {
        "garreno", "koardus", "korados", "kora dus", "koradys", "koradis", "korradus",
    };

    // ── Lock wyłączności do mikrofonu ────────────────────────────────
    // Wszystkie instancje garreno.exe (GUI + headless) współdzielą jeden plik
    // lock. TryAcquire pierwszej instancji trzyma zamek do Stop()/shutdown,
    // kolejne instancje dostają false i nie otwierają mikrofonu

    private static readonly object _ownershipGate = new();
    /// <summary>
    /// This is static, so every service instance in one process shares one lock. Once it is held,
    /// later acquire calls in this process succeed at once, and a release from any instance frees
    /// it for all of them.
    /// </summary>
    private static FileStream? _ownershipLock;

    /// <summary>
    /// CommandRecognized and PartialResult are raised from NAudio's recording callback while
    /// _audioLock is held. StatusChanged is also raised from Start, Stop and OnRecordingStopped on
    /// whichever thread calls them.
    /// </summary>
    public event Action<string>? CommandRecognized;
    public event Action<string>? StatusChanged;
    public event Action<string>? PartialResult;

    /// <summary>
    /// Podgląd debug — raport (rozpoznany tekst, pewność, decyzja), wywoływany
    /// dla każdej sfinalizowanej frazy z rozpoznanym tekstem.
    /// </summary>
    public event Action<string, float, string>? DebugResult;

    /// <summary>
    /// Tryb debug — loguje każdą rozpoznaną frazę i powód decyzji
    /// (brak dopasowania) oraz pokazuje podgląd na żywo w statusie.
    /// </summary>
    public bool DebugMode { get; set; }

    /// <summary>
    /// A value of -1 means no device was chosen, and Start then opens device 0.
    /// </summary>
    public int MicrophoneDeviceIndex { get; set; } = -1;
    /// <summary>
    /// ProcessResult compares this against the mean of the per-word conf values. A result at or
    /// above the threshold passes.
    /// </summary>
    public float ConfidenceThreshold { get; set; } = 0.25f;
    /// <summary>
    /// This is the minimum gap in milliseconds between two firings of the same action. "start" and
    /// "stop" are timed separately.
    /// </summary>
    public int DebouncingMs { get; set; } = 1000;

    // Frazy użytkownika z voice.ini (znormalizowane).
    private List<string> _userStartPhrases = new();
    private List<string> _userStopPhrases = new();

    /// <summary>
    /// Język rozpoznawania: "pl" → tylko model PL, "en" → tylko model EN, "both" → oba (domyślnie "pl").
    /// Filtruje też frazy z voice.ini po prefiksie PL:/EN:.
    /// </summary>
    public string VoiceLanguage { get; set; } = "pl";

    // ── Modele Voska — PL i/lub EN na tym samym mikrofonie ──
    // Każdy model przetwarza audio niezależnie; komendę odpala wynik
    // z dowolnego z nich.

    private Model? _modelPl;
    private Model? _modelEn;
    private VoskRecognizer? _recognizerPl;
    private VoskRecognizer? _recognizerEn;

    private WaveInEvent? _waveIn;
    private bool _running;
    private bool _disposed;
    /// <summary>
    /// OnDataAvailable and DisposeModels both take this lock, so a recognizer is never disposed
    /// while a buffer is being fed to it.
    /// </summary>
    private readonly object _audioLock = new();

    // Debouncing — ostatni czas wystrzelenia każdej akcji (ms, Environment.TickCount64)
    private readonly Dictionary<string, long> _lastFiredMs = new();

    // ── Wyłączność do mikrofonu ───────────────────────────────────────

    private static bool TryAcquireVoiceOwnership()
    {
        lock (_ownershipGate)
        {
            // If the lock is already held in this process, that counts as success, so a second
            // Start in the same process does not compete with the first.
            if (_ownershipLock != null) return true;
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno");
            try
            {
                Directory.CreateDirectory(dir);
                // FileShare.None makes any other process's open fail with IOException while this
                // handle lives. With OpenOrCreate, a voice.lock file left on disk does not block
                // anything; only a live handle does. DeleteOnClose removes the file when the
                // handle is disposed.
                _ownershipLock = new FileStream(
                    Path.Combine(dir, "voice.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                    1, FileOptions.DeleteOnClose);
                return true;
            }
            catch (IOException)
            {
                // Zamek trzyma inna instancja
                _ownershipLock = null;
                return false;
            }
            catch (Exception ex)
            {
                // Inny błąd — nie blokujemy sterowania głosowego
                LogService.WriteError("[Voice] Nie udało się założyć blokady wyłączności", ex);
                _ownershipLock = null;
                // Errors other than a sharing conflict, such as access being denied, still allow
                // voice control, just without exclusivity.
                return true;
            }
        }
    }

    private static void ReleaseVoiceOwnership()
    {
        lock (_ownershipGate)
        {
            try { _ownershipLock?.Dispose(); } catch { }
            _ownershipLock = null;
        }
    }

    // ── Start / Stop ──────────────────────────────────────────────────

    public void Start()
    {
        // Calls made while already running, or after Dispose, do nothing.
        if (_running || _disposed) return;

        // Wyłączność do mikrofonu — kolejna instancja garreno.exe obsługuje
        // RS232/GUI, ale mikrofon tylko dla tej, która trzyma zamek
        if (!TryAcquireVoiceOwnership())
        {
            RaiseStatus("Sterowanie głosowe działa już w innej instancji programu");
            LogService.Write("[Voice] Start pominięty — mikrofon obsługuje inna instancja");
            return;
        }

        if (DebugMode)
            LogService.Write($"[Voice] Start — język={VoiceLanguage}, próg={ConfidenceThreshold:F2}");

        try
        {
            // A negative level suppresses Vosk's own native log output.
            Vosk.Vosk.SetLogLevel(-1);

            // For example, "both" sets both flags and loads PL first, then EN, while "en" loads
            // only the EN model.
            bool loadPl = VoiceLanguage == "pl" || VoiceLanguage == "both";
            bool loadEn = VoiceLanguage == "en" || VoiceLanguage == "both";

            if (loadPl)
            {
                var path = FindModelPathPl();
                if (path == null)
                {
                    RaiseStatus("Brak modelu PL — pobierz w Ustawieniach → Voice");
                    LogService.WriteError("[Voice] Brak modelu PL", null);
                    ReleaseVoiceOwnership();
                    return;
                }
                LogService.Write($"[Voice] Ładowanie modelu PL: {path}");
                _modelPl = new Model(path);
                // The sample rate of 16000.0f must match the 16 kHz WaveFormat opened below,
                // because the recognizers receive the raw capture buffers without conversion.
                _recognizerPl = new VoskRecognizer(_modelPl, 16000.0f);
            }

            if (loadEn)
            {
                var path = FindModelPathEn();
                if (path == null)
                {
                    RaiseStatus("Brak modelu EN — pobierz w Ustawieniach → Voice");
                    LogService.WriteError("[Voice] Brak modelu EN", null);
                    // PL may already be loaded when the EN model turns out to be missing, so it is
                    // disposed before returning.
                    DisposeModels();
                    ReleaseVoiceOwnership();
                    return;
                }
                LogService.Write($"[Voice] Ładowanie modelu EN: {path}");
                _modelEn = new Model(path);
                _recognizerEn = new VoskRecognizer(_modelEn, 16000.0f);
            }

            // Frazy użytkownika z voice.ini → _userStartPhrases/_userStopPhrases
            LoadUserPhrases();

            // A negative index falls back to the first device, 0.
            int deviceIdx = MicrophoneDeviceIndex >= 0 ? MicrophoneDeviceIndex : 0;
            // 100 ms bufor
            _waveIn = new WaveInEvent
            {
                DeviceNumber = deviceIdx,
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 100
            };
            // Both handlers are attached before StartRecording, so no buffer or stop notification
            // arrives without a handler.
            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.RecordingStopped += OnRecordingStopped;
            _waveIn.StartRecording();

            // This flag is set only after recording has started. OnDataAvailable drops any buffer
            // delivered before that point.
            _running = true;
            string langMode = VoiceLanguage switch
            {
                "pl" => "PL",
                "en" => "EN",
                _ => "PL+EN",
            };
            LogService.Write($"[Voice] Nasłuchuję — [{langMode}] urządzenie #{deviceIdx}");
            RaiseStatus("Nasłuchuję...");
        }
        catch (Exception ex)
        {
            LogService.WriteError("[Voice] Błąd startu", ex);
            RaiseStatus($"Błąd: {ex.Message}");
            // Whatever was created before the exception is released: the audio device, recognizers
            // and models, along with the lock.
            CleanupAudio();
            DisposeModels();
            ReleaseVoiceOwnership();
        }
    }

    public void Stop()
    {
        // There is nothing to release if Start never completed, because its failure paths already
        // cleaned up.
        if (!_running) return;
        // The flag is cleared first, so OnDataAvailable ignores any buffer delivered during
        // teardown.
        _running = false;
        CleanupAudio();
        DisposeModels(); // Start wczytuje modele ponownie
        ReleaseVoiceOwnership(); // zwalnia zamek pliku, pozwala następnej instancji zacząć nasłuch
        RaiseStatus("Wyłączone");
        LogService.Write("[Voice] Zatrzymano");
    }

    // ── Przetwarzanie audio ──────────────────────────────────────────

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_audioLock)
        {
            // The check sits inside the lock, so a buffer that arrives after Stop or Dispose has
            // begun is dropped rather than fed to recognizers that are being released.
            if (!_running || _disposed) return;
            // Każdy model przetwarza ten sam bufor niezależnie; wynik końcowy
            // z danego modelu przetwarzamy osobno.
            bool plFinal = _recognizerPl?.AcceptWaveform(e.Buffer, e.BytesRecorded) ?? false;
            bool enFinal = _recognizerEn?.AcceptWaveform(e.Buffer, e.BytesRecorded) ?? false;
            // Both recognizers receive the same bytes, so in "both" mode one utterance can
            // finalize in each and be processed twice. The debounce in ProcessResult then drops
            // the second firing of the same action within DebouncingMs.
            if (plFinal && _recognizerPl != null) ProcessResult(_recognizerPl.Result());
            if (enFinal && _recognizerEn != null) ProcessResult(_recognizerEn.Result());

            // Podgląd live słyszanego audio — z obu recognizerów pokazujemy ten niepusty
            if (!plFinal && !enFinal)
            {
                // The PL partial text is preferred. EN's partial is consulted only when there is
                // no PL recognizer or its text is blank, and Vosk's "[unk]" placeholder is never
                // shown.
                string partial = _recognizerPl != null ? ExtractJsonText(_recognizerPl.PartialResult(), "partial") : "";
                if (string.IsNullOrWhiteSpace(partial) && _recognizerEn != null)
                    partial = ExtractJsonText(_recognizerEn.PartialResult(), "partial");
                if (!string.IsNullOrEmpty(partial) && partial != "[unk]")
                {
                    if (DebugMode) RaiseStatus($"[DEBUG live] {partial}");
                    PartialResult?.Invoke(partial);
                }
            }
        }
    }

    private void ProcessResult(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("text", out var textEl)) return;

            string rawText = textEl.GetString()?.Trim() ?? "";
            string normalized = Normalize(rawText);

            if (DebugMode)
            {
                LogService.Write($"[Voice-DEBUG] RAW: '{rawText}' | NORM: '{normalized}'");
                if (!string.IsNullOrWhiteSpace(normalized) && normalized != "[unk]")
                    RaiseStatus($"[DEBUG] {rawText}");
            }

            // Empty text and the "[unk]" token stop here without any DebugResult report.
            if (string.IsNullOrEmpty(normalized) || normalized == "[unk]") return;

            // Dopasowanie do fraz użytkownika i auto-fraz
            string? action = TryResolveAction(normalized);

            // Unmatched text is reported with a fixed 1.0, because confidence is computed only
            // after an action is found.
            if (action == null)
            {
                if (DebugMode) LogService.Write($"[Voice-DEBUG] Brak dopasowania dla: '{normalized}'");
                DebugResult?.Invoke(rawText, 1.0f, "brak komendy");
                return;
            }

            // Pewność = średnia z słów (pole "result" z Voska)
            float confidence = 1.0f;
            // For example, words with conf 0.9 and 0.1 average to 0.5, which passes the default
            // 0.25 threshold. With no "result" array, or no conf fields in it, confidence stays
            // 1.0 and only the phrase match decides.
            if (root.TryGetProperty("result", out var words) && words.GetArrayLength() > 0)
            {
                float sum = 0;
                int count = 0;
                foreach (var w in words.EnumerateArray())
                {
                    if (w.TryGetProperty("conf", out var c))
                    {
                        sum += c.GetSingle();
                        count++;
                    }
                }
                if (count > 0) confidence = sum / count;
            }

            if (confidence < ConfidenceThreshold)
            {
                LogService.Write($"[Voice] Odrzucono '{normalized}' → '{action}' — pewność {confidence:F2} < {ConfidenceThreshold:F2}");
                DebugResult?.Invoke(rawText, confidence, $"odrzucono ({confidence:F2}<{ConfidenceThreshold:F2})");
                return;
            }

            long now = Environment.TickCount64;
            // Debounce is tracked per action. For example, with DebouncingMs at 1000, a "start"
            // that fired at tick 5000 and is heard again at 5400 is dropped with "debounce
            // (600ms)", while a "stop" at 5400 still fires. Rejected and debounced results leave
            // the stored time unchanged.
            if (_lastFiredMs.TryGetValue(action, out long last) && now - last < DebouncingMs)
            {
                long remain = DebouncingMs - (now - last);
                DebugResult?.Invoke(rawText, confidence, $"debounce ({remain}ms)");
                return;
            }
            // The time is stored before the handlers run. An exception from a CommandRecognized
            // handler is caught below and logged as a parse error, and the debounce still applies
            // to that action.
            _lastFiredMs[action] = now;

            LogService.Write($"[Voice] ✓ Akcja: '{action}' ← '{rawText}' (pewność: {confidence:F2})");
            DebugResult?.Invoke(rawText, confidence, $"→ {action}");
            CommandRecognized?.Invoke(action);
        }
        catch (Exception ex)
        {
            LogService.WriteError("[Voice] Błąd parsowania wyniku", ex);
        }
    }

    /// <summary>
    /// Dopasowuje tekst najpierw do fraz użytkownika z voice.ini, potem do auto-frazy
    /// (alias nazwy aplikacji + słowo kluczowe).
    /// </summary>
    private string? TryResolveAction(string normalized)
    {
        // User phrases take priority, and START is checked before STOP, so text that matches both
        // lists resolves to "start". Auto-phrases need an alias and a keyword anywhere in the
        // text, in any order; if both a start and a stop keyword appear with an alias, the result
        // is "start".
        if (_userStartPhrases.Any(p => ContainsPhrase(normalized, p))) return "start";
        if (_userStopPhrases.Any(p => ContainsPhrase(normalized, p))) return "stop";
        // Auto-fraza: alias nazwy aplikacji + jedno słowo-keyword → komenda,
        // np. "garreno start" / "garreno stop".
        if (AppAliases.Any(a => ContainsWord(normalized, a)))
        {
            if (StartKeywords.Any(k => ContainsWord(normalized, k))) return "start";
            if (StopKeywords.Any(k => ContainsWord(normalized, k))) return "stop";
        }
        return null;
    }

    // Keywordy auto-frazy — match na CAŁY WYRAZ (nie substring), bo inaczej "start"
    // złapałoby "restart" a "on" złapałoby "one"/"wrong"/"something".
    private static readonly string[] StartKeywords = new[] { "start", "wlacz", "rozpocznij", "on" };
    /// <summary>
    /// These entries are already in Normalize form, lower case and without Polish diacritics,
    /// because they are compared with normalized text.
    /// </summary>
    private static readonly string[] StopKeywords  = new[] { "stop", "wylacz", "zatrzymaj", "zakoncz", "off" };

    /// <summary>True jeżeli fraza występuje w tekście na granicy wyrazów — nie wewnątrz innego słowa.</summary>
    private static bool ContainsPhrase(string text, string phrase) => ContainsWord(text, phrase);

    /// <summary>
    /// Match na całe wyrazy w tekście — frazy słupkowe jak "kora dus" działają na stykach spacji.
    /// </summary>
    private static bool ContainsWord(string text, string word)
    {
        // An empty word would match at every position, so it is rejected up front.
        if (string.IsNullOrEmpty(word)) return false;

        // Każde wystąpienie — pierwsze może leżeć wewnątrz dłuższego słowa.
        for (int i = text.IndexOf(word, StringComparison.Ordinal); i >= 0; i = text.IndexOf(word, i + 1, StringComparison.Ordinal))
        {
            // For example, in "restart now" the word "start" is found at index 2 but is preceded
            // by 'e'. The search resumes at index 3 and finds nothing, so there is no match. Only
            // a single space or the string edge counts as a boundary; punctuation does not.
            bool beforeOk = i == 0 || text[i - 1] == ' ';
            bool afterOk  = i + word.Length == text.Length || text[i + word.Length] == ' ';
            if (beforeOk && afterOk) return true;
        }
        return false;
    }

    // ── Czytanie frazy użytkownika z voice.ini ──────────────────────
    // Plik %AppData%\Garreno\voice.ini — sekcje [START] i [STOP];
    // każda linia w sekcji to alternatywna fraza użytkownika (z opcjonalnym
    // prefiksem PL:/EN:).

    /// <summary>
    /// Normalizacja tekstu rozpoznawania do porównań: małe litery, bez polskich znaków,
    /// pojedyncze spacje — identyczne dla rozpoznanego tekstu i fraz użytkownika.
    /// </summary>
    internal static string Normalize(string text)
    {
        // For example, " Włącz  Zasilacz " is trimmed and lower-cased, ł and ą map to l and a, and
        // the double space collapses, giving "wlacz zasilacz". Only runs of spaces are collapsed;
        // tabs pass through unchanged.
        if (string.IsNullOrEmpty(text)) return "";
        text = text.Trim().ToLowerInvariant();
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char c in text)
            sb.Append(c switch { 'ą' => 'a', 'ć' => 'c', 'ę' => 'e', 'ł' => 'l', 'ń' => 'n', 'ó' => 'o', 'ś' => 's', 'ź' => 'z', 'ż' => 'z', _ => c });
        string result = sb.ToString();
        while (result.Contains("  ")) result = result.Replace("  ", " ");
        return result;
    }

    /// <summary>
    /// Wczytuje frazy START/STOP z %AppData%\Garreno\voice.ini. Brak pliku lub plik bez sekcji
    /// fraz → tworzony jest plik domyślny.
    /// </summary>
    private void LoadUserPhrases()
    {
        // The lists are cleared first so each Start reloads voice.ini instead of appending to the
        // previous phrases.
        _userStartPhrases.Clear();
        _userStopPhrases.Clear();
        try
        {
            string iniPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno", "voice.ini");
            // A missing file is replaced by the default set. If writing it failed, the lists stay
            // empty and only auto-phrases work.
            if (!File.Exists(iniPath))
            {
                CreateDefaultVoiceIni(iniPath);
                if (!File.Exists(iniPath)) return;
            }
            else
            {
                // Plik może być pusty / nieparsowalny — sprawdź czy ma sekcję fraz (frazy PL:, EN: lub bez prefiksu).
                string existing = File.ReadAllText(iniPath);
                // Multiline makes ^ match at every line start, so a START, STOP, OUTPUT_ON or
                // OUTPUT_OFF header on any line, in any case, keeps the file. Without one, the
                // file is copied to .bak, overwriting an older backup and ignoring copy errors,
                // and then rewritten with the defaults.
                if (!System.Text.RegularExpressions.Regex.IsMatch(existing, @"^\s*\[\s*(START|STOP|OUTPUT_ON|OUTPUT_OFF)\s*\]",
                        System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // Brak fraz → podmień plik na domyślny (user nie musi ręcznie usuwać)
                    string backup = iniPath + ".bak";
                    try { File.Copy(iniPath, backup, overwrite: true); } catch { }
                    CreateDefaultVoiceIni(iniPath);
                    LogService.Write($"[Voice] Stary voice.ini zastąpiony nowym (backup: {backup})");
                }
            }
            // Lines before the first header fall into section "" and are ignored by the switch, as
            // are sections with other names.
            string currentSection = "";
            foreach (string rawLine in File.ReadAllLines(iniPath))
            {
                string line = rawLine.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line[1..^1].Trim().ToUpperInvariant();
                    continue;
                }
                // Frazy z optional prefiksem PL:/EN:
                string? prefix = null;
                // The prefix is matched case-insensitively and removed. For example, with
                // VoiceLanguage "pl", "EN:power on" is skipped, "PL:zasilacz start" becomes
                // "zasilacz start", and an unprefixed line is kept in every mode.
                string phrase = line;
                if (line.StartsWith("PL:", StringComparison.OrdinalIgnoreCase))
                {
                    prefix = "pl";
                    phrase = line[3..].Trim();
                }
                else if (line.StartsWith("EN:", StringComparison.OrdinalIgnoreCase))
                {
                    prefix = "en";
                    phrase = line[3..].Trim();
                }

                // VoiceLanguage = "both" → akceptuj każdą frazę
                // VoiceLanguage = "pl" lub "en" → akceptuj tylko tę w aktywnym języku
                // Bez prefiksu (generic) → traktuj jako uniwersalną (akceptuj w obu trybach)
                if (prefix != null && VoiceLanguage != "both" && prefix != VoiceLanguage) continue;
                // A bare "PL:" leaves an empty phrase, and text that normalizes to empty is
                // dropped too, so no empty phrase ever reaches ContainsWord.
                if (string.IsNullOrEmpty(phrase)) continue;

                string norm = Normalize(phrase);
                if (string.IsNullOrEmpty(norm)) continue;

                switch (currentSection)
                {
                    case "START":
                    case "OUTPUT_ON":
                        _userStartPhrases.Add(norm);
                        break;
                    case "STOP":
                    case "OUTPUT_OFF":
                        _userStopPhrases.Add(norm);
                        break;
                }
            }

            LogService.Write($"[Voice] Wczytano z voice.ini [{VoiceLanguage}]: {_userStartPhrases.Count} START + {_userStopPhrases.Count} STOP");
        }
        catch (Exception ex)
        {
            // A read error keeps any phrases added before the failure, and Start continues with
            // auto-phrases still active.
            LogService.WriteError("[Voice] Błąd wczytywania voice.ini", ex);
        }
    }

    /// <summary>
    /// Tworzy domyślny voice.ini z frazami komend. Użytkownik edytuje po uruchomieniu programu.
    /// </summary>
    private static void CreateDefaultVoiceIni(string path)
    {
        try
        {
            // The file is written as UTF-8 with CRLF line ends. The defaults cover both languages,
            // so which lines load depends on VoiceLanguage. A write failure is only logged, and
            // LoadUserPhrases rechecks that the file exists.
            string dir = Path.GetDirectoryName(path)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            File.WriteAllText(path,
                "[START]\r\n" +
                "PL:zasilacz start\r\n" +
                "PL:rozpocznij zasilanie\r\n" +
                "EN:power on\r\n" +
                "EN:output on\r\n" +
                "\r\n" +
                "[STOP]\r\n" +
                "PL:zasilacz stop\r\n" +
                "PL:zakoncz zasilanie\r\n" +
                "EN:power off\r\n" +
                "EN:output off\r\n", System.Text.Encoding.UTF8);
            LogService.Write($"[Voice] Utworzono domyślny voice.ini: {path}");
        }
        catch (Exception ex)
        {
            LogService.WriteError("[Voice] Nie można utworzyć voice.ini", ex);
        }
    }

    /// <summary>Wyciąga wartość stringową z JSON po kluczu.</summary>
    private static string ExtractJsonText(string json, string key)
    {
        // Malformed JSON, a missing key or a non-string value all produce an empty string.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty(key, out var el))
                return el.GetString() ?? "";
        }
        catch { }
        return "";
    }

    // ── Pomocnicze ──────────────────────────────────────────────────

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Only a stop caused by an error is reported, so a normal stop through CleanupAudio stays
        // silent. _running is not changed here.
        if (e.Exception != null)
        {
            LogService.WriteError("[Voice] Nagrywanie zatrzymane z błędem", e.Exception);
            RaiseStatus($"Błąd mikrofonu: {e.Exception.Message}");
        }
    }

    private void RaiseStatus(string msg) => StatusChanged?.Invoke(msg);

    private void CleanupAudio()
    {
        // The device is stopped and then disposed, each step guarded so teardown continues even
        // when the device has already failed.
        try { _waveIn?.StopRecording(); } catch { }
        try { _waveIn?.Dispose(); } catch { }
        _waveIn = null;
    }

    private void DisposeModels()
    {
        // Holding _audioLock lets an in-flight buffer finish before any recognizer is disposed.
        // The recognizers are released before the models they were created from.
        lock (_audioLock)
        {
            try { _recognizerPl?.Dispose(); } catch { }
            try { _recognizerEn?.Dispose(); } catch { }
            try { _modelPl?.Dispose(); } catch { }
            try { _modelEn?.Dispose(); } catch { }
            _recognizerPl = null;
            _recognizerEn = null;
            _modelPl = null;
            _modelEn = null;
        }
    }

    public void Dispose()
    {
        // _disposed is set before Stop so OnDataAvailable rejects any buffer still arriving. The
        // repeated DisposeModels and ReleaseVoiceOwnership calls also cover a service that was not
        // running, in which case Stop returns early.
        if (_disposed) return;
        _disposed = true;
        Stop();
        DisposeModels();
        ReleaseVoiceOwnership(); // zwolnij zamek
        LogService.Write("[Voice] Zasoby zwolnione");
    }
}
