/*
 * Code-behind for a modal settings dialog whose DataContext is a MainViewModel; each handler
 * reaches it through Vm, most of them return early when it is null, and most wrap their work in a
 * try/catch that discards exceptions. Colour buttons open a ColorPickerWindow through Pick and
 * write the result into the view-model property named by the button or the handler, while the
 * export and import handlers move the same set of colours to and from a key=value text file. The
 * preset, OVP, OCP and soft-limit text boxes filter keystrokes, then parse, clamp and reformat
 * their text when focus leaves; Enter clears focus to trigger that step. The license handlers
 * forward the email, key and hardware id to async view-model calls and show the outcome in message
 * boxes. Pending settings are flushed on Save, on Cancel and in Closing, and OnClosed detaches the
 * view model, so any handler that runs afterwards sees a null Vm.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRAVINO.ViewModels;

namespace BRAVINO
{
    public partial class SettingsWindow : Window
    {
        // Settings are flushed on Save and on every close path (Close button,
        // the X button, alt+F4), so nothing can end up unsaved.
        private MainViewModel? Vm => DataContext as MainViewModel;
        /// <summary>
        /// Becomes true after the first Save whose flush did not throw, and is never reset to
        /// false.
        /// </summary>
        bool _savedAtLeastOnce = false;

        public SettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs after the window's first render, so the theme and the license data are loaded into
        /// a view model the controls are already bound to.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            try
            {
                // Both calls share one try block, so if ApplySettingsFullTheme throws,
                // LoadLicenseDataFromFile is skipped and nothing is reported.
                if (Vm != null)
                {
                    Vm.ApplySettingsFullTheme();
                    Vm.LoadLicenseDataFromFile();
                }
            }
            catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Clearing DataContext detaches this window's bindings from the view model; from here
            // on Vm returns null, so any handler still firing exits at its null check.
            DataContext = null;
            base.OnClosed(e);
        }

        /// <summary>
        /// Flushes without closing the window; a failure is reported in a message box, and the
        /// dialog stays open so the user can retry.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Vm?.FlushPendingSettings();
                // Reached only when FlushPendingSettings returned normally, or when Vm was null
                // and the call was skipped.
                _savedAtLeastOnce = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Błąd zapisywania ustawień:\n{ex.Message}", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The flush runs here and again in SettingsWindow_Closing, because setting DialogResult on
        /// a modal window closes it and raises Closing; the caller of ShowDialog receives true.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Vm?.FlushPendingSettings();
            DialogResult = true;
        }

        // Save on any other close path too (alt+F4). Never blocks the close.
        private void SettingsWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Runs for every close path, including the one started by Cancel_Click, so settings
            // are flushed at least once whichever way the window is closed.
            Vm?.FlushPendingSettings();
            // A DialogResult already set by Cancel_Click is left as it is; otherwise it is set to
            // true, so ShowDialog returns true whichever way the user closed the window.
            if (DialogResult == null)
                DialogResult = true;
        }

        // Ctrl+V w polach email i key
        private void LicenseEmailTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The email and key boxes share HandleCtrlV, which decides from the sender which
            // view-model property receives the text.
            if (sender is TextBox textBox)
                HandleCtrlV(textBox, e);
        }

        private void LicenseKeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox textBox)
                HandleCtrlV(textBox, e);
        }

        /// <summary>
        /// Handles Ctrl+V in the preview phase, writing the trimmed clipboard text straight to the
        /// view-model property instead of letting the TextBox insert it at the caret; the whole
        /// field is replaced, not appended to.
        /// </summary>
        private void HandleCtrlV(TextBox textBox, KeyEventArgs e)
        {
            // With no view model the event is left unhandled, so the TextBox's own paste runs.
            if (Vm == null) return;

            // Sprawdzenie CTRL+V
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.V)
            {
                try
                {
                    // Clipboard access can throw when another process holds the clipboard; the
                    // catch below discards that, e.Handled stays false and the default paste
                    // proceeds.
                    if (Clipboard.ContainsText())
                    {
                        // Trimming removes stray spaces and line breaks that often come with a
                        // copied email or key.
                        string clipboardText = Clipboard.GetText().Trim();

                        // Wstaw do odpowiedniego pola
                        if (textBox == LicenseEmailTextBox && !Vm.License.HasLicense)
                            Vm.LicenseEmail = clipboardText;
                        else if (textBox == LicenseKeyTextBox && !Vm.License.HasLicense)
                            Vm.LicenseKey = clipboardText;

                        // Set even when a license already exists and nothing was written, so
                        // Ctrl+V with text on the clipboard never pastes into these boxes in that
                        // state.
                        e.Handled = true;
                    }
                }
                catch (Exception) { }
            }
        }

        // Select the right tab on open (License tab if license not valid)
        private void SettingsTabControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Opens on the license tab when the license is not valid; otherwise the tab selected
            // in XAML stays selected.
            try
            {
                if (sender is not TabControl tabControl) return;
                // The Items.Count check below keeps index 6 (the seventh tab) from being set on a
                // control that has fewer tabs.
                if (DataContext is not MainViewModel vm) return;

                // If license is not valid, open License tab (index 6)
                if (!vm.IsLicenseValid && tabControl.Items.Count >= 7)
                {
                    tabControl.SelectedIndex = 6; // License tab
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Every Change*Color handler follows the same pattern: open the picker seeded with the
        /// current colour, and assign only if the user confirmed, so Cancel leaves the property
        /// untouched.
        /// </summary>
        private void ChangeVoltageColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                // Pick blocks until the modal picker closes; its null result means the dialog was
                // cancelled.
                var picked = Pick(Vm.VoltageColor);
                if (picked.HasValue) Vm.VoltageColor = picked.Value;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same pick-and-assign pattern as ChangeVoltageColor_Click, applied to
        /// DisplayOutlineColor.
        /// </summary>
        private void ChangeOutlineColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var picked = Pick(Vm.DisplayOutlineColor);
                if (picked.HasValue) Vm.DisplayOutlineColor = picked.Value;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same pick-and-assign pattern, applied to CurrentColor.
        /// </summary>
        private void ChangeCurrentColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var picked = Pick(Vm.CurrentColor);
                if (picked.HasValue) Vm.CurrentColor = picked.Value;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same pick-and-assign pattern, applied to PowerColor.
        /// </summary>
        private void ChangePowerColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var picked = Pick(Vm.PowerColor);
                if (picked.HasValue) Vm.PowerColor = picked.Value;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same pick-and-assign pattern, applied to ChartAxisColor.
        /// </summary>
        private void ChangeChartAxisColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var picked = Pick(Vm.ChartAxisColor);
                if (picked.HasValue) Vm.ChartAxisColor = picked.Value;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same pick-and-assign pattern for the indicator colours: this one and the next two write
        /// IndicatorVColor, IndicatorAColor and IndicatorWColor.
        /// </summary>
        private void ChangeIndicatorV_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var picked = Pick(Vm.IndicatorVColor);
                if (picked.HasValue) Vm.IndicatorVColor = picked.Value;
            }
            catch (Exception) { }
        }

        private void ChangeIndicatorA_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var picked = Pick(Vm.IndicatorAColor);
                if (picked.HasValue) Vm.IndicatorAColor = picked.Value;
            }
            catch (Exception) { }
        }

        private void ChangeIndicatorW_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var picked = Pick(Vm.IndicatorWColor);
                if (picked.HasValue) Vm.IndicatorWColor = picked.Value;
            }
            catch (Exception) { }
        }

        private void ApplyScheme_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                if (sender is not Button b) return;
                // The scheme number comes from the button Tag ("1"–"6") and scheme n is index n-1.
                // A non-numeric tag makes the click do nothing.
                if (!int.TryParse(b.Tag?.ToString(), out int n)) return;
                // For example, Tag "1" applies index 0 and Tag "6" applies index 5; the handler
                // does not check the range of n.
                Vm.ApplyColorScheme(n - 1);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The button's Tag names the view-model property to edit; the first switch reads its
        /// current colour to seed the picker, and the second writes the picked colour back.
        /// </summary>
        private void ChangeThemeColor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not Button b) return;
                if (Vm == null) return;

                // A missing Tag becomes the empty string, which matches no case: the picker then
                // opens on white, and nothing is assigned even if the user confirms.
                string theme = b.Tag?.ToString() ?? "";
                Color init = theme switch
                {
                    "ThemeMainBg" => Vm.ThemeMainBg,
                    "ThemePanelBg" => Vm.ThemePanelBg,
                    "ThemeCardBg" => Vm.ThemeCardBg,
                    "ThemeChartBg" => Vm.ThemeChartBg,
                    "ThemeBorderCol" => Vm.ThemeBorderCol,
                    "ThemeText" => Vm.ThemeText,
                    "ThemeTextMuted" => Vm.ThemeTextMuted,
                    "ThemeButtonText" => Vm.ThemeButtonText,
                    "ThemeUpDownButtonText" => Vm.ThemeUpDownButtonText,
                    "ThemeUpDownButtonBg" => Vm.ThemeUpDownButtonBg,
                    "ThemeIconButtonBg" => Vm.ThemeIconButtonBg,
                    "ThemeIconColor" => Vm.ThemeIconColor,
                    "ThemeStartButtonText" => Vm.ThemeStartButtonText,
                    "ThemeStartButtonBg" => Vm.ThemeStartButtonBg,
                    "ThemeConnectButtonText" => Vm.ThemeConnectButtonText,
                    "ThemeConnectButtonBg" => Vm.ThemeConnectButtonBg,
                    _ => Colors.White
                };

                // Returning on a null result keeps a cancelled pick from touching any property.
                Color? picked = Pick(init);
                if (!picked.HasValue) return;

                // Must list exactly the same tag strings as the switch above; a name present in
                // only one of them either seeds the picker with white or never saves the pick.
                switch (theme)
                {
                    case "ThemeMainBg": Vm.ThemeMainBg = picked.Value; break;
                    case "ThemePanelBg": Vm.ThemePanelBg = picked.Value; break;
                    case "ThemeCardBg": Vm.ThemeCardBg = picked.Value; break;
                    case "ThemeChartBg": Vm.ThemeChartBg = picked.Value; break;
                    case "ThemeBorderCol": Vm.ThemeBorderCol = picked.Value; break;
                    case "ThemeText": Vm.ThemeText = picked.Value; break;
                    case "ThemeTextMuted": Vm.ThemeTextMuted = picked.Value; break;
                    case "ThemeButtonText": Vm.ThemeButtonText = picked.Value; break;
                    case "ThemeUpDownButtonText": Vm.ThemeUpDownButtonText = picked.Value; break;
                    case "ThemeUpDownButtonBg": Vm.ThemeUpDownButtonBg = picked.Value; break;
                    case "ThemeIconButtonBg": Vm.ThemeIconButtonBg = picked.Value; break;
                    case "ThemeIconColor": Vm.ThemeIconColor = picked.Value; break;
                    case "ThemeStartButtonText": Vm.ThemeStartButtonText = picked.Value; break;
                    case "ThemeStartButtonBg": Vm.ThemeStartButtonBg = picked.Value; break;
                    case "ThemeConnectButtonText": Vm.ThemeConnectButtonText = picked.Value; break;
                    case "ThemeConnectButtonBg": Vm.ThemeConnectButtonBg = picked.Value; break;
                }
            }
            catch (Exception) { }
        }

        private void WatermarkBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Picking a watermark image copies it to the app data folder (files.png).
            try
            {
                if (Vm == null) return;

                // The "All files" filter entry means the chosen file may be of any type; it is
                // copied as is either way.
                var dlg = new OpenFileDialog
                {
                    Title = "Wybierz obraz watermarku",
                    Filter = "Obrazki (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Wszystkie pliki (*.*)|*.*"
                };
                // Passing this as owner keeps the file dialog modal to the settings window.
                if (dlg.ShowDialog(this) != true) return;

                string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garreno");
                // CreateDirectory does nothing when the folder already exists, so this is safe to
                // repeat on every pick.
                Directory.CreateDirectory(appData);
                string target = Path.Combine(appData, "files.png");
                try
                {
                    // The bytes are copied unchanged under the fixed name, so a JPEG is stored
                    // under the .png name too; overwrite replaces any earlier watermark.
                    File.Copy(dlg.FileName, target, overwrite: true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Nie można zapisać pliku:\n{ex.Message}", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Reached only after a successful copy; when the copy fails the message box above
                // is shown and the view model keeps its previous watermark.
                Vm.SetWatermarkImage(@"\files.png");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows the picker modally over this window; the result is the picked colour on OK and
        /// null on any other close, which every colour handler treats as "leave unchanged".
        /// </summary>
        private Color? Pick(Color init)
        {
            var dlg = new ColorPickerWindow(init) { Owner = this };
            return dlg.ShowDialog() == true ? dlg.SelectedColor : null;
        }

        private void WindowMode_Narrow_Click(object sender, RoutedEventArgs e) { }

        // Preset voltage/current inputs behave like numeric spinners rather than
        // free text: typed digits are inserted at the caret as long as the integer
        // or fraction part has room, only one decimal point is allowed, and leaving
        // the box clamps to [0, max] (voltage with 2 decimals, current with 3).

        private void PresetV_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Marked handled first so the TextBox never inserts the typed text itself; only
                // InsertChar changes the text, and with a null Vm a keystroke does nothing at all.
                e.Handled = true;
                var tb = (TextBox)sender;
                if (Vm == null) return;
                // Whole-number digits allowed by the device's maximum.
                int intDigits = Vm.MaxVoltage <= 9.999 ? 1 : 2;
                // For example, MaxVoltage 30.0 gives intDigits 2, so at most two whole digits can
                // be typed (up to 99 before the point); MaxVoltage 5.0 gives 1.
                InsertChar(tb, e.Text, Vm.VoltageFormat, intDigits);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same filtering as PresetV_PreviewTextInput, but the digit limits come from MaxCurrent
        /// and CurrentFormat.
        /// </summary>
        private void PresetA_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                e.Handled = true;
                var tb = (TextBox)sender;
                if (Vm == null) return;
                int intDigits = Vm.MaxCurrent <= 9.999 ? 1 : 2;
                InsertChar(tb, e.Text, Vm.CurrentFormat, intDigits);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Normalises the voltage preset when focus leaves; if the text does not parse, the box
        /// keeps what was typed and nothing is saved.
        /// </summary>
        private void PresetV_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var tb = (TextBox)sender;
                // Commas are turned into points and parsing uses the invariant culture, so "12,5"
                // and "12.5" read the same whatever the system culture.
                if (double.TryParse(tb.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out double v))
                {
                    // Clamped to [0, MaxVoltage], then rounded to 2 decimals: with MaxVoltage 30,
                    // "35.5" becomes 30.00, "-1" becomes 0.00 and "12.345" becomes 12.35 (rounding
                    // to even on an exact tie).
                    v = Math.Round(Math.Max(0, Math.Min(Vm.MaxVoltage, v)), 2);
                    tb.Text = v.ToString("0.00");
                    // The normalised text is pushed to the bound property explicitly, so the
                    // source holds the clamped value before SaveSettings runs.
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    Vm.SaveSettings();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same as PresetV_LostFocus, but clamped against MaxCurrent and rounded to 3 decimals:
        /// with MaxCurrent 5, "7" becomes 5.000.
        /// </summary>
        private void PresetA_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var tb = (TextBox)sender;
                if (double.TryParse(tb.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out double v))
                {
                    v = Math.Round(Math.Max(0, Math.Min(Vm.MaxCurrent, v)), 3);
                    tb.Text = v.ToString("0.000");
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    Vm.SaveSettings();
                }
            }
            catch (Exception) { }
        }

        // Enter = "zaakceptuj wpisana wartosc" (jak w spinboxie). Bez tego LostFocus
        // (clamp + zapis + odSWIEZENIE podgladu) nastepowalo dopiero po klikniecie
        // gdziekolwiek indziej.
        private void PresetV_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same as PresetV_KeyDown: clearing focus on Enter runs PresetA_LostFocus at once.
        /// </summary>
        private void PresetA_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Numeric "insert" entry: a digit (or a single decimal point) is inserted
        /// at the caret, shifting what's there to the right, as long as the integer
        /// part (intDigits) or the fraction part (2 / 3 digits) still has room.
        /// </summary>
        private static void InsertChar(TextBox tb, string ch, string format, int intDigits)
        {
            // Composed input longer than one character (for example an IME result) is ignored as a
            // whole.
            if (ch.Length != 1) return;
            char c = ch[0];
            // A typed comma acts as the decimal point, matching the comma-to-point conversion in
            // the LostFocus handlers.
            if (c == ',') c = '.';
            if (!char.IsDigit(c) && c != '.') return;

            // How many fraction digits this instrument shows (2 / 3) - typing past
            // the point beyond that is dropped.
            int fracDigits = format == "F2" ? 2 : 3;

            int start = tb.SelectionStart;
            int length = tb.SelectionLength;
            // Splitting around the selection makes a typed character replace selected text: in
            // "12.34" with "34" selected, before is "12." and after is empty.
            string before = tb.Text[..start];
            string after = tb.Text[(start + length)..];
            string content = before + after; // text with any selection removed
            // The dot is looked up in the text without the selection, so selecting the existing
            // point and typing "." moves it instead of being refused.
            int dot = content.IndexOf('.');

            if (c == '.')
            {
                if (dot >= 0) return; // only one decimal point allowed
                tb.Text = before + "." + after;
                tb.CaretIndex = start + 1;
                return;
            }

            if (dot < 0)
            {
                // Only digits count toward the limit; with intDigits 2 and text "1", typing 2
                // gives "12".
                int digits = content.Count(char.IsDigit);
                if (digits < intDigits)
                {
                    tb.Text = before + c + after; // insert, shift the rest right
                    tb.CaretIndex = start + 1;
                }
                else if (digits == intDigits && before.Count(char.IsDigit) == intDigits)
                {
                    // Integer part full with the caret at its end: start the fraction.
                    tb.Text = before + "." + c + after;
                    // Example: text "12", caret at 2, intDigits 2, typing 5 gives "12.5" with the
                    // caret at 4, just after the 5. With the caret at 1 instead, before holds one
                    // digit and the keystroke is dropped.
                    tb.CaretIndex = before.Length + 2;
                }
                return;
            }

            // A caret exactly on the dot counts as the integer part, because inserting there
            // places the digit just before the point.
            if (start <= dot)
            {
                // Inserting in the integer part - only while it has room.
                if (content[..dot].Count(char.IsDigit) >= intDigits) return;
                tb.Text = before + c + after;
                tb.CaretIndex = start + 1;
                return;
            }

            // Inserting in the fraction - dropped when it is already full.
            if (content[(dot + 1)..].Count(char.IsDigit) >= fracDigits) return;
            // Example with F2: "12.3" and the caret at 3, typing 9 gives "12.93"; with "12.34" and
            // the caret at 5 the fraction already has 2 digits, so the keystroke is dropped.
            tb.Text = before + c + after;
            tb.CaretIndex = start + 1;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the address to the shell so its default handler opens it;
            // without it Process.Start would try to run the URL as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// When the box holds no decimal point, for example empty or a bare integer, it is replaced
        /// on focus by the current OvpLimit in VoltageFormat, so editing starts from the full
        /// formatted value.
        /// </summary>
        private void OvpInput_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                if (sender is TextBox tb && !tb.Text.Contains('.'))
                {
                    tb.Text = Vm.OvpLimit.ToString(Vm.VoltageFormat);
                }
            }
            catch (Exception) { }
        }

        private void OvpInput_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var tb = (TextBox)sender;
                // Parsed the same way as the preset fields: commas become points and the invariant
                // culture is used; text that does not parse leaves the limit and the box
                // unchanged.
                if (double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
                {
                    // Clamped to [0, MaxVoltage] and rounded to 3 decimals before being stored:
                    // with MaxVoltage 30, "31.2" becomes 30.
                    parsed = Math.Round(Math.Max(0, Math.Min(Vm.MaxVoltage, parsed)), 3);
                    Vm.OvpLimit = parsed;
                    // OvpLimitInput and the box are both rewritten with the normalised value, so
                    // the bound text and the displayed text agree after focus leaves.
                    Vm.OvpLimitInput = parsed.ToString(Vm.VoltageFormat);
                    tb.Text = Vm.OvpLimitInput;
                }
            }
            catch (Exception) { }
        }

        private void OvpInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Update the sent limit while typing; clamping/normalizing happens on LostFocus.
            try
            {
                if (Vm == null) return;
                // Clamped but not rounded while typing; rounding and reformatting wait for
                // OvpInput_LostFocus, and text that does not parse mid-edit (such as "" or ".")
                // leaves the last limit in place.
                if (sender is TextBox tb && double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
                    Vm.OvpLimit = Math.Max(0, Math.Min(Vm.MaxVoltage, parsed));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Enter clears focus so OvpInput_LostFocus clamps and reformats at once.
        /// </summary>
        private void OvpInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The up and down buttons only step the text in OvpLimitInput; AdjustOvpField does not
        /// write OvpLimit itself.
        /// </summary>
        private void OvpUp_Click(object sender, RoutedEventArgs e)
        {
            AdjustOvpField(+1);
        }

        private void OvpDown_Click(object sender, RoutedEventArgs e)
        {
            AdjustOvpField(-1);
        }

        /// <summary>
        /// Steps one digit of OvpLimitInput by sign (+1 or -1); the digit chosen is always the last
        /// character of the text.
        /// </summary>
        private void AdjustOvpField(int sign)
        {
            try
            {
                if (Vm == null) return;
                string fmt = Vm.VoltageFormat;
                string raw = Vm.OvpLimitInput;
                // Input without a point is rebuilt from OvpLimit with VoltageFormat, so stepping
                // starts from a formatted value; if the result still has no point, the method
                // stops below.
                if (!raw.Contains('.')) raw = Vm.OvpLimit.ToString(fmt);

                int dotPos = raw.IndexOf('.');
                if (dotPos < 0) return;

                // The last character is used as the position to step; if it is not a digit, for
                // example a trailing point, nothing changes.
                int cursorPos = raw.Length - 1;
                if (cursorPos < 0 || !char.IsDigit(raw[cursorPos])) return;

                string newStr;
                if (cursorPos < dotPos)
                {
                    // Digit before dot — adjust whole-number part
                    if (!int.TryParse(raw[..dotPos], out int intPart)) intPart = 0;
                    // The whole part stays within [0, floor(MaxVoltage)]: with MaxVoltage 30.5,
                    // stepping 30 up stays 30 and stepping 0 down stays 0.
                    intPart = Math.Clamp(intPart + sign, 0, (int)Math.Floor(Vm.MaxVoltage));
                    newStr = intPart + raw[dotPos..];
                }
                else
                {
                    int curDigit = raw[cursorPos] - '0';
                    // The digit wraps within 0 to 9 without carrying into the digit to its left:
                    // "12.349" stepped up becomes "12.340", and "12.340" stepped down becomes
                    // "12.349".
                    int newDigit = (curDigit + sign + 10) % 10;
                    var arr = raw.ToCharArray();
                    arr[cursorPos] = (char)('0' + newDigit);
                    newStr = new string(arr);
                }

                Vm.OvpLimitInput = newStr;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same as OvpInput_GotFocus, using OcpLimit and CurrentFormat.
        /// </summary>
        private void OcpInput_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                if (sender is TextBox tb && !tb.Text.Contains('.'))
                {
                    tb.Text = Vm.OcpLimit.ToString(Vm.CurrentFormat);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Mirrors OvpInput_LostFocus for current: clamped to [0, MaxCurrent], rounded to 3
        /// decimals, and written to OcpLimit, OcpLimitInput and the box.
        /// </summary>
        private void OcpInput_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var tb = (TextBox)sender;
                if (double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
                {
                    parsed = Math.Round(Math.Max(0, Math.Min(Vm.MaxCurrent, parsed)), 3);
                    Vm.OcpLimit = parsed;
                    Vm.OcpLimitInput = parsed.ToString(Vm.CurrentFormat);
                    tb.Text = Vm.OcpLimitInput;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Mirrors OvpInput_TextChanged: while typing, the parsed value is clamped to [0,
        /// MaxCurrent] without rounding.
        /// </summary>
        private void OcpInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Update the sent limit while typing; clamping/normalizing happens on LostFocus.
            try
            {
                if (Vm == null) return;
                if (sender is TextBox tb && double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
                    Vm.OcpLimit = Math.Max(0, Math.Min(Vm.MaxCurrent, parsed));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Enter clears focus so OcpInput_LostFocus normalises the value at once.
        /// </summary>
        private void OcpInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        private void OcpUp_Click(object sender, RoutedEventArgs e)
        {
            AdjustOcpField(+1);
        }

        private void OcpDown_Click(object sender, RoutedEventArgs e)
        {
            AdjustOcpField(-1);
        }

        /// <summary>
        /// Same digit-stepping rules as AdjustOvpField, applied to OcpLimitInput with CurrentFormat
        /// and MaxCurrent: "1.999" stepped up becomes "1.990".
        /// </summary>
        private void AdjustOcpField(int sign)
        {
            try
            {
                if (Vm == null) return;
                string fmt = Vm.CurrentFormat;
                string raw = Vm.OcpLimitInput;
                if (!raw.Contains('.')) raw = Vm.OcpLimit.ToString(fmt);

                int dotPos = raw.IndexOf('.');
                if (dotPos < 0) return;

                int cursorPos = raw.Length - 1;
                if (cursorPos < 0 || !char.IsDigit(raw[cursorPos])) return;

                string newStr;
                if (cursorPos < dotPos)
                {
                    // Digit before dot — adjust whole-number part
                    if (!int.TryParse(raw[..dotPos], out int intPart)) intPart = 0;
                    intPart = Math.Clamp(intPart + sign, 0, (int)Math.Floor(Vm.MaxCurrent));
                    newStr = intPart + raw[dotPos..];
                }
                else
                {
                    int curDigit = raw[cursorPos] - '0';
                    int newDigit = (curDigit + sign + 10) % 10;
                    var arr = raw.ToCharArray();
                    arr[cursorPos] = (char)('0' + newDigit);
                    newStr = new string(arr);
                }

                Vm.OcpLimitInput = newStr;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only a lower bound of 0 is applied here; there is no upper clamp and no try/catch, so
        /// the soft limit can exceed MaxVoltage.
        /// </summary>
        private void VmaxInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            if (sender is TextBox tb && double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
            {
                Vm.SoftVoltageLimit = Math.Max(0, parsed);
                // The "00.000" format pads to at least two whole digits and three decimals: 5.5
                // becomes "05.500" and 123.4567 becomes "123.457".
                Vm.SoftVoltageLimitInput = Vm.SoftVoltageLimit.ToString("00.000");
                tb.Text = Vm.SoftVoltageLimitInput;
            }
        }

        /// <summary>
        /// Same as VmaxInput_LostFocus for current: negative input becomes 0 and the value is shown
        /// in "00.000" form.
        /// </summary>
        private void ImaxInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            if (sender is TextBox tb && double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
            {
                Vm.SoftCurrentLimit = Math.Max(0, parsed);
                Vm.SoftCurrentLimitInput = Vm.SoftCurrentLimit.ToString("00.000");
                tb.Text = Vm.SoftCurrentLimitInput;
            }
        }

        /// <summary>
        /// async void, as event handlers must be; the outer catch keeps an exception from escaping
        /// to the dispatcher, where it would end the application.
        /// </summary>
        private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                
                // Get email and key from ViewModel
                var email = Vm.LicenseEmail?.Trim();
                var key = Vm.LicenseKey?.Trim();

                // Both fields are trimmed first, so input made only of spaces counts as empty and
                // triggers the warning.
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(key))
                {
                    MessageBox.Show("Podaj email i klucz licencji", "Brakuje danych", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Disable button during activation
                if (sender is Button b) b.IsEnabled = false;

                try
                {
                    // The view model returns a tuple: success, the name the license is issued to,
                    // and an error text used when success is false.
                    var (success, licenseName, error) = await Vm.ActivateLicenseAsync(email, key);
                    
                    // On success the status line is set and RefreshLicenseAsync is started without
                    // being awaited, so the handler continues before the license card has been
                    // refreshed.
                    if (success)
                    {
                        MessageBox.Show($"Licencja aktywowana!\n\nLicencja dla: {licenseName}", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Update status message
                        Vm.LicenseStatusMessage = $"✓ Licencja aktyw na dla: {licenseName}";
                        // Refresh the license card
                        Vm.RefreshLicenseAsync();
                    }
                    else
                    {
                        // A failure reported by the call (as opposed to an exception) shows the
                        // returned error text in both a message box and the status line.
                        MessageBox.Show($"Błąd aktywacji:\n{error}", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                        Vm.LicenseStatusMessage = $"✗ Błąd: {error}";
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Wyjątek przy aktywacji:\n{ex.Message}", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                    Vm.LicenseStatusMessage = $"✗ Wyjątek: {ex.Message}";
                }
                finally
                {
                    // The finally block re-enables the button on success, on failure and on an
                    // exception, so a failed activation can be retried.
                    if (sender is Button b2) b2.IsEnabled = true;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Asks for confirmation, then awaits DeactivateLicenseAsync and chooses one of three
        /// messages from its success and serverOk flags.
        /// </summary>
        private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                
                // Confirm deactivation
                var result = MessageBox.Show(
                    "Czy na pewno chcesz deaktywować licencję na tym komputerze?\n\n" +
                    "Aplikacja połączy się z serwerem, zwolni slot HWID,\n" +
                    "a następnie usunie licencję lokalnie.\n\n" +
                    "Po deaktywacji będziesz mógł aktywować licencję na innym urządzeniu.",
                    "Deaktywacja licencji",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Any answer other than Yes, including closing the dialog, cancels without
                // contacting the view model.
                if (result != MessageBoxResult.Yes) return;

                // Disable button during deactivation
                if (sender is Button b) b.IsEnabled = false;

                try
                {
                    // Unlike activation there is no inner catch: an exception passes through the
                    // finally block, which re-enables the button, and is then discarded by the
                    // outer catch with no message.
                    var (success, serverOk, error) = await Vm.DeactivateLicenseAsync();

                    // Only this branch updates LicenseStatusMessage; the other two leave the
                    // previous status text in place.
                    if (success && serverOk)
                    {
                        MessageBox.Show(
                            "Licencja deaktywowana.\n" +
                            "Możesz teraz aktywować ją na innym urządzeniu.",
                            "Sukces",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        Vm.LicenseStatusMessage = "Licencja deaktywowana";
                    }
                    else if (!success)
                    {
                        MessageBox.Show(
                            $"Nie udało się deaktywować licencji na serwerze:\n\n{error}\n\n" +
                            "Licencja NIE została usunięta lokalnie.",
                            "Błąd deaktywacji",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    else
                    {
                        // The remaining case, success true with serverOk false, shows the returned
                        // error as a warning rather than an error.
                        MessageBox.Show(
                            $"Serwer: OK, ale błąd lokalny:\n{error}",
                            "Ostrzeżenie",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                finally
                {
                    if (sender is Button b2) b2.IsEnabled = true;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Copies the hardware id shown on the license tab so it can be passed on; a null License
        /// or an empty id does nothing and shows no message.
        /// </summary>
        private void CopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Vm == null) return;
                var hwid = Vm.License?.HWID ?? "";
                if (!string.IsNullOrEmpty(hwid))
                {
                    var dataObject = new DataObject();
                    dataObject.SetData(System.Windows.DataFormats.Text, hwid);
                    // The true argument keeps the text on the clipboard after the application
                    // exits.
                    Clipboard.SetDataObject(dataObject, true);
                    MessageBox.Show("HWID skopiowany do schowka", "Informacja", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Nie można skopiować: {ex.Message}", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unlike the main scheme handlers, this one changes only the Settings window's own theme.
        /// </summary>
        private void ApplySettingsScheme_Click(object sender, RoutedEventArgs e)
        {
            // Load scheme n (Tag "1"–"6", index n-1) into the Settings theme
            try
            {
                if (sender is not Button btn) return;
                if (!int.TryParse(btn.Tag?.ToString(), out int n)) return;
                if (Vm == null) return;
                Vm.ApplySettingsColorScheme(n - 1);
                // Forces a synchronous layout pass so the window shows the new scheme before the
                // handler returns.
                UpdateLayout();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The button's Tag names the property; as in ChangeThemeColor_Click, both switches must
        /// list the same names, and an unknown tag opens on white and assigns nothing.
        /// </summary>
        private void ChangeSettingsColor_Click(object sender, RoutedEventArgs e)
        {
            // Pick a color into the Settings theme
            try
            {
                if (sender is not Button btn) return;
                string name = btn.Tag?.ToString() ?? "";
                if (Vm == null) return;

                // Col1 to Col8 are tag names like the others; the export keys label them with the
                // roles they serve.
                Color init = name switch
                {
                    "SettingsThemeMainBg" => Vm.SettingsThemeMainBg,
                    "SettingsThemePanelBg" => Vm.SettingsThemePanelBg,
                    "SettingsThemeCardBg" => Vm.SettingsThemeCardBg,
                    "SettingsThemeChartBg" => Vm.SettingsThemeChartBg,
                    "SettingsThemeBorderCol" => Vm.SettingsThemeBorderCol,
                    "SettingsThemeText" => Vm.SettingsThemeText,
                    "SettingsThemeTextMuted" => Vm.SettingsThemeTextMuted,
                    "SettingsThemeButtonText" => Vm.SettingsThemeButtonText,
                    "SettingsThemeButtonBg" => Vm.SettingsThemeButtonBg,
                    "SettingsThemeSchemaBg" => Vm.SettingsThemeSchemaBg,
                    "SettingsThemeTabText" => Vm.SettingsThemeTabText,
                    "SettingsThemePresetText" => Vm.SettingsThemePresetText,
                    "SettingsThemePresetBg" => Vm.SettingsThemePresetBg,
                    "PresetLabelText" => Vm.PresetLabelText,
                    "ListItemText" => Vm.ListItemText,
                    "ListItemUnselectedText" => Vm.ListItemUnselectedText,
                    "ListItemHoverBg" => Vm.ListItemHoverBg,
                    "ListItemSelectedBg" => Vm.ListItemSelectedBg,
                    "ListItemSelectedText" => Vm.ListItemSelectedText,
                    "ListBoxBg" => Vm.ListBoxBg,
                    "SettingsCheckBoxText" => Vm.SettingsCheckBoxText,
                    "Col1" => Vm.Col1,
                    "Col2" => Vm.Col2,
                    "Col3" => Vm.Col3,
                    "Col4" => Vm.Col4,
                    "Col5" => Vm.Col5,
                    "Col6" => Vm.Col6,
                    "Col7" => Vm.Col7,
                    "Col8" => Vm.Col8,
                    _ => Colors.White
                };

                Color? picked = Pick(init);
                if (!picked.HasValue) return;

                switch (name)
                {
                    case "SettingsThemeMainBg": Vm.SettingsThemeMainBg = picked.Value; break;
                    case "SettingsThemePanelBg": Vm.SettingsThemePanelBg = picked.Value; break;
                    case "SettingsThemeCardBg": Vm.SettingsThemeCardBg = picked.Value; break;
                    case "SettingsThemeChartBg": Vm.SettingsThemeChartBg = picked.Value; break;
                    case "SettingsThemeBorderCol": Vm.SettingsThemeBorderCol = picked.Value; break;
                    case "SettingsThemeText": Vm.SettingsThemeText = picked.Value; break;
                    case "SettingsThemeTextMuted": Vm.SettingsThemeTextMuted = picked.Value; break;
                    case "SettingsThemeButtonText": Vm.SettingsThemeButtonText = picked.Value; break;
                    case "SettingsThemeButtonBg": Vm.SettingsThemeButtonBg = picked.Value; break;
                    case "SettingsThemeSchemaBg": Vm.SettingsThemeSchemaBg = picked.Value; break;
                    case "SettingsThemeTabText": Vm.SettingsThemeTabText = picked.Value; break;
                    case "SettingsThemePresetText": Vm.SettingsThemePresetText = picked.Value; break;
                    case "SettingsThemePresetBg": Vm.SettingsThemePresetBg = picked.Value; break;
                    case "PresetLabelText": Vm.PresetLabelText = picked.Value; break;
                    case "ListItemText": Vm.ListItemText = picked.Value; break;
                    case "ListItemUnselectedText": Vm.ListItemUnselectedText = picked.Value; break;
                    case "ListItemHoverBg": Vm.ListItemHoverBg = picked.Value; break;
                    case "ListItemSelectedBg": Vm.ListItemSelectedBg = picked.Value; break;
                    case "ListItemSelectedText": Vm.ListItemSelectedText = picked.Value; break;
                    case "ListBoxBg": Vm.ListBoxBg = picked.Value; break;
                    case "SettingsCheckBoxText": Vm.SettingsCheckBoxText = picked.Value; break;
                    case "Col1": Vm.Col1 = picked.Value; break;
                    case "Col2": Vm.Col2 = picked.Value; break;
                    case "Col3": Vm.Col3 = picked.Value; break;
                    case "Col4": Vm.Col4 = picked.Value; break;
                    case "Col5": Vm.Col5 = picked.Value; break;
                    case "Col6": Vm.Col6 = picked.Value; break;
                    case "Col7": Vm.Col7 = picked.Value; break;
                    case "Col8": Vm.Col8 = picked.Value; break;
                }
                // Runs only after a confirmed pick, forcing a layout pass so the change appears
                // right away.
                UpdateLayout();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unlike ApplyScheme_Click, the parsed Tag value is passed to ApplyColorScheme as is, so
        /// Tag "2" requests index 2.
        /// </summary>
        private void ApplyColorScheme_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not Button btn) return;
                if (!int.TryParse(btn.Tag?.ToString(), out int n)) return;
                if (Vm == null) return;
                Vm.ApplyColorScheme(n);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes every colour that can be edited in this window as KEY=#hex lines under a [COLORS]
        /// header; ImportColorScheme_Click reads the same key names back.
        /// </summary>
        private void ExportColorScheme_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Dialog wyboru pliku
                var saveDialog = new SaveFileDialog
                {
                    Title = "Eksportuj schemat kolorów",
                    Filter = "Pliki kolorów (*.ini)|*.ini|Wszystkie pliki (*.*)|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    FileName = "schemat_kolorow.ini"
                };

                // The dialog is shown before Vm is checked, so with no view model the user can
                // pick a file and still nothing is written.
                if (saveDialog.ShowDialog(this) != true) return;
                if (Vm == null) return;

                string filePath = saveDialog.FileName;
                // Each key here must match the one looked up in ImportColorScheme_Click; renaming
                // a key on one side only means that colour is no longer restored on import. Blank
                // lines only group entries and are skipped on import.
                var lines = new List<string>
                {
                    "[COLORS]",
                    "THEME_MAIN=" + Vm.ColorToHex(Vm.ThemeMainBg),
                    "THEME_PANEL=" + Vm.ColorToHex(Vm.ThemePanelBg),
                    "THEME_CARD=" + Vm.ColorToHex(Vm.ThemeCardBg),
                    "THEME_CHART=" + Vm.ColorToHex(Vm.ThemeChartBg),
                    "THEME_BORDER=" + Vm.ColorToHex(Vm.ThemeBorderCol),
                    "THEME_TEXT=" + Vm.ColorToHex(Vm.ThemeText),
                    "THEME_MUTED=" + Vm.ColorToHex(Vm.ThemeTextMuted),
                    "THEME_BTN_TXT=" + Vm.ColorToHex(Vm.ThemeButtonText),
                    "THEME_UP_DOWN_BTN_TXT=" + Vm.ColorToHex(Vm.ThemeUpDownButtonText),
                    "THEME_UP_DOWN_BTN_BG=" + Vm.ColorToHex(Vm.ThemeUpDownButtonBg),
                    "THEME_ICON_BTN_BG=" + Vm.ColorToHex(Vm.ThemeIconButtonBg),
                    "THEME_ICON=" + Vm.ColorToHex(Vm.ThemeIconColor),
                    "THEME_START_BTN_TXT=" + Vm.ColorToHex(Vm.ThemeStartButtonText),
                    "THEME_START_BTN_BG=" + Vm.ColorToHex(Vm.ThemeStartButtonBg),
                    "THEME_CONNECT_BTN_TXT=" + Vm.ColorToHex(Vm.ThemeConnectButtonText),
                    "THEME_CONNECT_BTN_BG=" + Vm.ColorToHex(Vm.ThemeConnectButtonBg),
                    "",
                    "CHART_VOLTAGE=" + Vm.ColorToHex(Vm.VoltageColor),
                    "CHART_CURRENT=" + Vm.ColorToHex(Vm.CurrentColor),
                    "CHART_POWER=" + Vm.ColorToHex(Vm.PowerColor),
                    "CHART_AXIS=" + Vm.ColorToHex(Vm.ChartAxisColor),
                    "",
                    "INDICATOR_VOLTAGE=" + Vm.ColorToHex(Vm.IndicatorVColor),
                    "INDICATOR_CURRENT=" + Vm.ColorToHex(Vm.IndicatorAColor),
                    "INDICATOR_POWER=" + Vm.ColorToHex(Vm.IndicatorWColor),
                    "",
                    "SETTINGS_MAIN_BG=" + Vm.ColorToHex(Vm.SettingsThemeMainBg),
                    "SETTINGS_PANEL_BG=" + Vm.ColorToHex(Vm.SettingsThemePanelBg),
                    "SETTINGS_TEXT=" + Vm.ColorToHex(Vm.SettingsThemeText),
                    "SETTINGS_BORDER=" + Vm.ColorToHex(Vm.SettingsThemeBorderCol),
                    "SETTINGS_TEXT_MUTED=" + Vm.ColorToHex(Vm.SettingsThemeTextMuted),
                    "SETTINGS_BTN_TXT=" + Vm.ColorToHex(Vm.SettingsThemeButtonText),
                    "SETTINGS_BTN_BG=" + Vm.ColorToHex(Vm.SettingsThemeButtonBg),
                    "SETTINGS_CARD_BG=" + Vm.ColorToHex(Vm.SettingsThemeCardBg),
                    "SETTINGS_CHART_BG=" + Vm.ColorToHex(Vm.SettingsThemeChartBg),
                    "SETTINGS_SCHEME_BG=" + Vm.ColorToHex(Vm.SettingsThemeSchemaBg),
                    "SETTINGS_TAB_TEXT=" + Vm.ColorToHex(Vm.SettingsThemeTabText),
                    "",
                    "SETTINGS_PRESET_TEXT=" + Vm.ColorToHex(Vm.SettingsThemePresetText),
                    "SETTINGS_PRESET_BG=" + Vm.ColorToHex(Vm.SettingsThemePresetBg),
                    "SETTINGS_CHECKBOX_TEXT=" + Vm.ColorToHex(Vm.SettingsCheckBoxText),
                    "",
                    "PRESET_LABEL_TEXT=" + Vm.ColorToHex(Vm.PresetLabelText),
                    "LIST_ITEM_TEXT=" + Vm.ColorToHex(Vm.ListItemText),
                    "",
                    "LIST_ITEM_UNSELECTED_TEXT=" + Vm.ColorToHex(Vm.ListItemUnselectedText),
                    "LIST_ITEM_HOVER_BG=" + Vm.ColorToHex(Vm.ListItemHoverBg),
                    "LIST_ITEM_SELECTED_BG=" + Vm.ColorToHex(Vm.ListItemSelectedBg),
                    "LIST_ITEM_SELECTED_TEXT=" + Vm.ColorToHex(Vm.ListItemSelectedText),
                    "LIST_BOX_BG=" + Vm.ColorToHex(Vm.ListBoxBg),
                    "",
                    "COL1_LICENSE_OK_BG=" + Vm.ColorToHex(Vm.Col1),
                    "COL2_LICENSE_OK_BORDER=" + Vm.ColorToHex(Vm.Col2),
                    "COL3_LICENSE_FAIL_BG=" + Vm.ColorToHex(Vm.Col3),
                    "COL4_LICENSE_FAIL_BORDER=" + Vm.ColorToHex(Vm.Col4),
                    "COL5_LICENSE_OK_TEXT=" + Vm.ColorToHex(Vm.Col5),
                    "COL6_LICENSE_FAIL_TEXT=" + Vm.ColorToHex(Vm.Col6),
                    "COL7_OVP_BUTTON_BG=" + Vm.ColorToHex(Vm.Col7),
                    "COL8_OVP_STATUS_GREEN=" + Vm.ColorToHex(Vm.Col8),
                    "",
                    "DISPLAY_OUTLINE_COLOR=" + Vm.ColorToHex(Vm.DisplayOutlineColor),
                };

                // Creates or overwrites the chosen file; Encoding.UTF8 writes a byte-order mark
                // first.
                File.WriteAllLines(filePath, lines, System.Text.Encoding.UTF8);
                MessageBox.Show("✓ Schemat kolorów zapisany.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"✗ Błąd eksportu: {ex.Message}", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads a KEY=value file such as the one ExportColorScheme_Click writes and applies each
        /// colour it can convert, leaving the current colour for keys that are absent or give no
        /// colour.
        /// </summary>
        private void ImportColorScheme_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Dialog wyboru pliku
                var openDialog = new OpenFileDialog
                {
                    Title = "Importuj schemat kolorów",
                    Filter = "Pliki kolorów (*.ini)|*.ini|Wszystkie pliki (*.*)|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (openDialog.ShowDialog(this) != true) return;
                if (Vm == null) return;

                string filePath = openDialog.FileName;
                // The file could be removed between selection and reading; this check covers that
                // and shows a warning instead of an exception.
                if (!File.Exists(filePath))
                {
                    MessageBox.Show("⚠ Plik nie znaleziony", "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var lines = File.ReadAllLines(filePath);
                // Keys are compared case-insensitively, so "theme_main" and "THEME_MAIN" address
                // the same entry.
                var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Parsuj klucz=wartość
                foreach (var line in lines)
                {
                    // Blank lines, section headers starting with "[" and comment lines starting
                    // with ";" are skipped; only lines that start with those characters exactly
                    // are skipped.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("[") || line.StartsWith(";")) continue;
                    // A line needs exactly one "=": "A=#112233" is kept, while a line with a
                    // second "=" or none is ignored; a repeated key keeps its last value.
                    var parts = line.Split('=');
                    if (parts.Length == 2)
                        colors[parts[0].Trim()] = parts[1].Trim();
                }

                // Zastosuj kolory
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_MAIN")) is { } themeMain) Vm.ThemeMainBg = themeMain;
                // Each lookup returns null for a missing key, and only a non-null result of
                // ColorFromHex is assigned, so an unconvertible entry keeps the current colour
                // while the rest of the file still applies.
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_PANEL")) is { } themePanel) Vm.ThemePanelBg = themePanel;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_CARD")) is { } themeCard) Vm.ThemeCardBg = themeCard;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_CHART")) is { } themeChart) Vm.ThemeChartBg = themeChart;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_BORDER")) is { } themeBorder) Vm.ThemeBorderCol = themeBorder;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_TEXT")) is { } themeText) Vm.ThemeText = themeText;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_MUTED")) is { } themeMuted) Vm.ThemeTextMuted = themeMuted;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_BTN_TXT")) is { } themeBtnTxt) Vm.ThemeButtonText = themeBtnTxt;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_UP_DOWN_BTN_TXT")) is { } themeUpDownBtnTxt) Vm.ThemeUpDownButtonText = themeUpDownBtnTxt;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_UP_DOWN_BTN_BG")) is { } themeUpDownBtnBg) Vm.ThemeUpDownButtonBg = themeUpDownBtnBg;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_ICON_BTN_BG")) is { } themeIconBtnBg) Vm.ThemeIconButtonBg = themeIconBtnBg;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_ICON")) is { } themeIcon) Vm.ThemeIconColor = themeIcon;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_START_BTN_TXT")) is { } themeStartBtnTxt) Vm.ThemeStartButtonText = themeStartBtnTxt;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_START_BTN_BG")) is { } themeStartBtnBg) Vm.ThemeStartButtonBg = themeStartBtnBg;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_CONNECT_BTN_TXT")) is { } themeConnectBtnTxt) Vm.ThemeConnectButtonText = themeConnectBtnTxt;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("THEME_CONNECT_BTN_BG")) is { } themeConnectBtnBg) Vm.ThemeConnectButtonBg = themeConnectBtnBg;

                if (Vm.ColorFromHex(colors.GetValueOrDefault("CHART_VOLTAGE")) is { } chartV) Vm.VoltageColor = chartV;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("CHART_CURRENT")) is { } chartA) Vm.CurrentColor = chartA;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("CHART_POWER")) is { } chartW) Vm.PowerColor = chartW;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("CHART_AXIS")) is { } chartAxis) Vm.ChartAxisColor = chartAxis;

                if (Vm.ColorFromHex(colors.GetValueOrDefault("INDICATOR_VOLTAGE")) is { } indV) Vm.IndicatorVColor = indV;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("INDICATOR_CURRENT")) is { } indA) Vm.IndicatorAColor = indA;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("INDICATOR_POWER")) is { } indW) Vm.IndicatorWColor = indW;

                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_MAIN_BG")) is { } setMain) Vm.SettingsThemeMainBg = setMain;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_PANEL_BG")) is { } setPanel) Vm.SettingsThemePanelBg = setPanel;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_TEXT")) is { } setText) Vm.SettingsThemeText = setText;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_BORDER")) is { } setBorder) Vm.SettingsThemeBorderCol = setBorder;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_TEXT_MUTED")) is { } setMuted) Vm.SettingsThemeTextMuted = setMuted;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_BTN_TXT")) is { } setBtnTxt) Vm.SettingsThemeButtonText = setBtnTxt;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_BTN_BG")) is { } setBtnBg) Vm.SettingsThemeButtonBg = setBtnBg;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_CARD_BG")) is { } setCard) Vm.SettingsThemeCardBg = setCard;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_CHART_BG")) is { } setChart) Vm.SettingsThemeChartBg = setChart;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_SCHEME_BG")) is { } setSchema) Vm.SettingsThemeSchemaBg = setSchema;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_TAB_TEXT")) is { } setTabText) Vm.SettingsThemeTabText = setTabText;

                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_PRESET_TEXT")) is { } setPresetText) Vm.SettingsThemePresetText = setPresetText;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_PRESET_BG")) is { } setPresetBg) Vm.SettingsThemePresetBg = setPresetBg;

                if (Vm.ColorFromHex(colors.GetValueOrDefault("SETTINGS_CHECKBOX_TEXT")) is { } checkBoxText) Vm.SettingsCheckBoxText = checkBoxText;

                if (Vm.ColorFromHex(colors.GetValueOrDefault("PRESET_LABEL_TEXT")) is { } presetLabel) Vm.PresetLabelText = presetLabel;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("LIST_ITEM_TEXT")) is { } listItem) Vm.ListItemText = listItem;

                if (Vm.ColorFromHex(colors.GetValueOrDefault("LIST_ITEM_UNSELECTED_TEXT")) is { } listItemUnsel) Vm.ListItemUnselectedText = listItemUnsel;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("LIST_ITEM_HOVER_BG")) is { } listItemHover) Vm.ListItemHoverBg = listItemHover;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("LIST_ITEM_SELECTED_BG")) is { } listItemSelBg) Vm.ListItemSelectedBg = listItemSelBg;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("LIST_ITEM_SELECTED_TEXT")) is { } listItemSelTxt) Vm.ListItemSelectedText = listItemSelTxt;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("LIST_BOX_BG")) is { } listBoxBg) Vm.ListBoxBg = listBoxBg;

                // INNY
                if (Vm.ColorFromHex(colors.GetValueOrDefault("COL1_LICENSE_OK_BG")) is { } col1) Vm.Col1 = col1;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("COL2_LICENSE_OK_BORDER")) is { } col2) Vm.Col2 = col2;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("COL3_LICENSE_FAIL_BG")) is { } col3) Vm.Col3 = col3;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("COL4_LICENSE_FAIL_BORDER")) is { } col4) Vm.Col4 = col4;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("COL5_LICENSE_OK_TEXT")) is { } col5) Vm.Col5 = col5;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("COL6_LICENSE_FAIL_TEXT")) is { } col6) Vm.Col6 = col6;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("COL7_OVP_BUTTON_BG")) is { } col7) Vm.Col7 = col7;
                if (Vm.ColorFromHex(colors.GetValueOrDefault("COL8_OVP_STATUS_GREEN")) is { } col8) Vm.Col8 = col8;

                // Assignments run in file-independent order, so if one throws, the colours already
                // set stay set and the catch below reports the error.
                if (Vm.ColorFromHex(colors.GetValueOrDefault("DISPLAY_OUTLINE_COLOR")) is { } outlineClr) Vm.DisplayOutlineColor = outlineClr;

                // Shown even when the file contained no usable keys, since nothing counts how many
                // colours were applied.
                MessageBox.Show("✓ Schemat kolorów załadowany.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"✗ Błąd importu: {ex.Message}", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on every text change in the email box; each change starts a new lookup of the
        /// licenses available for the email held in the view model.
        /// </summary>
        private async void LicenseEmailTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Auto-fetch available licenses when email changes
            try
            {
                if (DataContext is not MainViewModel vm) return;
                
                var email = vm.LicenseEmail;
                // An empty or whitespace-only email returns before the list is touched, so the
                // previous results stay visible.
                if (string.IsNullOrWhiteSpace(email)) return;

                var availableLicenses = await vm.GetAvailableLicensesAsync(email);
                // The list is cleared and refilled only after the await completes, so it changes
                // in one step per finished lookup; an exception leaves it as it was.
                vm.License.AvailableLicenses.Clear();
                foreach (var license in availableLicenses)
                {
                    vm.License.AvailableLicenses.Add(license);
                }
            }
            catch (Exception) { /* Silent fail */ }
        }
    }
}
