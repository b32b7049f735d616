/*
 * Applies colour themes to the main and settings windows and holds the window, layout, chart and
 * protection settings of this partial view model. ApplyColorScheme copies one row of the
 * ColorSchemes table into the _theme* and indicator fields. ApplyFullTheme then passes those
 * fields, plus a few derived colours, to ApplyMainThemeKey under fixed resource keys, and the
 * method raises change notifications, runs the chart style callback and saves.
 * ApplySettingsColorScheme fills the settings-window colours from a hard-coded switch, works out
 * the list colours from them, and pushes everything through ApplySettingsFullTheme before
 * notifying and saving. Most of the property setters write a field or the _settings object, raise
 * notifications for the computed properties that depend on it, and call SaveSettings.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Threading.Channels;
using System.Management;
using BRAVINO.MVVM;
using BRAVINO.Services;

namespace BRAVINO.ViewModels
{
    public partial class MainViewModel
    {
        // ==================== VISUAL TREE HELPERS ====================
        private static T? FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            // Searches depth first: each child is tested before its own subtree, so the first
            // match in pre-order wins. Returns null when nothing in the subtree is a T, and also
            // when obj has no children.
            int count = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                // The type test runs before the recursive call, so a T found at this level is
                // returned before any T deeper in the tree.
                if (child is T typed) return typed;
                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }
        /// <summary>
        /// Multiplies every channel by factor, clamps it to 0–255 and truncates on the byte cast;
        /// FromRgb gives full opacity. Example: 245 × 0.88 = 215.6, which becomes 215.
        /// </summary>
        private static Color DarkenColor(Color c, double factor) => Color.FromRgb(
            (byte)Math.Clamp(c.R * factor, 0, 255), (byte)Math.Clamp(c.G * factor, 0, 255), (byte)Math.Clamp(c.B * factor, 0, 255));
        /// <summary>
        /// Adds the same amount to every channel and caps each at 255, so 26 + 20 gives 46 and 250
        /// + 20 gives 255; the result is fully opaque.
        /// </summary>
        private static Color BrightenColor(Color c, int by) => Color.FromRgb(
            (byte)Math.Min(255, c.R + by), (byte)Math.Min(255, c.G + by), (byte)Math.Min(255, c.B + by));

        // ==================== COLOR SCHEMES ====================
        // index -> (name, mainBg, panelBg, cardBg, chartBg, border, text, textMuted, indicatorV, indicatorA, indicatorW, upDownBtnText, upDownBtnBg, iconColor, iconBtnBg, startBtnText, startBtnBg, connectBtnText, connectBtnBg)
        private static readonly (string Name, Color MainBg, Color PanelBg, Color CardBg, Color ChartBg, Color Border, Color Text, Color TextMuted,
            Color IndicatorV, Color IndicatorA, Color IndicatorW, Color UpDownBtnText, Color UpDownBtnBg, Color IconColor, Color IconBtnBg,
            Color StartBtnText, Color StartBtnBg, Color ConnectBtnText, Color ConnectBtnBg)[] ColorSchemes = new[]
        {
            // 0 Classic Dark
            ("Classic Dark", Color.FromRgb(26,26,26), Color.FromRgb(37,37,37), Color.FromRgb(30,30,30), Color.FromRgb(34,34,34),
             Color.FromRgb(51,51,51), Color.FromRgb(229,229,229), Color.FromRgb(153,153,153),
             Color.FromRgb(255,59,48), Color.FromRgb(255,149,0), Color.FromRgb(0,122,255),
             Color.FromRgb(20,20,20), Color.FromRgb(55,71,79), Color.FromRgb(100,100,100), Color.FromRgb(88,102,114),
             Color.FromRgb(20,20,20), Color.FromRgb(76,175,80), Color.FromRgb(20,20,20), Color.FromRgb(88,102,114)),
            // 1 Midnight
            ("Midnight", Color.FromRgb(10,10,24), Color.FromRgb(17,17,42), Color.FromRgb(6,6,16), Color.FromRgb(21,21,48),
             Color.FromRgb(42,42,85), Color.FromRgb(232,232,255), Color.FromRgb(111,120,176),
             Color.FromRgb(255,68,102), Color.FromRgb(255,170,68), Color.FromRgb(68,170,255),
             Color.FromRgb(232,232,255), Color.FromRgb(15,15,37), Color.FromRgb(0,170,170), Color.FromRgb(42,42,85),
             Color.FromRgb(6,6,16), Color.FromRgb(0,170,170), Color.FromRgb(232,232,255), Color.FromRgb(42,42,85)),
            // 2 Ocean
            ("Ocean Blue", Color.FromRgb(15,27,45), Color.FromRgb(20,37,58), Color.FromRgb(12,24,38), Color.FromRgb(17,34,53),
             Color.FromRgb(31,61,92), Color.FromRgb(208,229,255), Color.FromRgb(107,146,192),
             Color.FromRgb(255,107,107), Color.FromRgb(255,209,102), Color.FromRgb(78,205,196),
             Color.FromRgb(208,229,255), Color.FromRgb(15,31,53), Color.FromRgb(107,146,192), Color.FromRgb(31,61,92),
             Color.FromRgb(12,24,38), Color.FromRgb(46,134,171), Color.FromRgb(208,229,255), Color.FromRgb(31,61,92)),
            // 3 Light
            ("Light", Color.FromRgb(245,245,245), Color.FromRgb(235,235,235), Color.FromRgb(224,224,224), Color.FromRgb(240,240,240),
             Color.FromRgb(187,187,187), Color.FromRgb(34,34,34), Color.FromRgb(119,119,119),
             Color.FromRgb(214,48,49), Color.FromRgb(255,152,0), Color.FromRgb(30,144,255),
             Color.FromRgb(34,34,34), Color.FromRgb(204,212,232), Color.FromRgb(136,153,187), Color.FromRgb(187,187,187),
             Color.FromRgb(224,224,224), Color.FromRgb(136,153,187), Color.FromRgb(255,255,255), Color.FromRgb(136,153,187)),
            // 4 Warm
            ("Warm", Color.FromRgb(249,245,240), Color.FromRgb(245,240,234), Color.FromRgb(232,224,213), Color.FromRgb(245,241,236),
             Color.FromRgb(217,207,196), Color.FromRgb(45,34,24), Color.FromRgb(122,106,90),
             Color.FromRgb(211,84,0), Color.FromRgb(230,126,34), Color.FromRgb(44,62,80),
             Color.FromRgb(45,34,24), Color.FromRgb(212,192,168), Color.FromRgb(139,101,66), Color.FromRgb(217,207,196),
             Color.FromRgb(212,192,168), Color.FromRgb(139,101,66), Color.FromRgb(255,255,255), Color.FromRgb(139,101,66)),
            // 5 Light Gray
            ("Light Gray", Color.FromRgb(245,245,245), Color.FromRgb(245,245,245), Color.FromRgb(224,224,224), Color.FromRgb(240,240,240),
             Color.FromRgb(187,187,187), Color.FromRgb(34,34,34), Color.FromRgb(119,119,119),
             Color.FromRgb(136,136,136), Color.FromRgb(187,187,187), Color.FromRgb(136,136,136),
             Color.FromRgb(34,34,34), Color.FromRgb(187,187,187), Color.FromRgb(136,136,136), Color.FromRgb(187,187,187),
             Color.FromRgb(224,224,224), Color.FromRgb(136,136,136), Color.FromRgb(255,255,255), Color.FromRgb(136,136,136)),
        };

        /// <summary>
        /// Turns one ColorSchemes row into the live main-window theme; valid indices run from 0 to
        /// ColorSchemes.Length − 1.
        /// </summary>
        public void ApplyColorScheme(int index)
        {
            // An out-of-range index returns at once: no field changes, no notification is raised
            // and nothing is saved.
            if (index < 0 || index >= ColorSchemes.Length) return;
            var c = ColorSchemes[index];
            // Every field is written before ApplyFullTheme runs, because that method reads these
            // fields and not the tuple.
            _themeMainBg = c.MainBg;
            _themePanelBg = c.PanelBg;
            _themeCardBg = c.CardBg;
            _themeChartBg = c.ChartBg;
            _themeBorder = c.Border;
            _themeText = c.Text;
            _themeTextMuted = c.TextMuted;
            _indicatorVColor = c.IndicatorV;
            _indicatorAColor = c.IndicatorA;
            _indicatorWColor = c.IndicatorW;
            // The voltage, current and power colours take the same entries as the V, A and W
            // indicators, so the table has one column each for both uses.
            _voltageColor = c.IndicatorV;
            _currentColor = c.IndicatorA;
            _powerColor = c.IndicatorW;
            // The table has no separate button-text column, so button text always matches the
            // scheme's main text colour.
            _themeButtonText = c.Text;
            _themeUpDownButtonText = c.UpDownBtnText;
            _themeUpDownButtonBg = c.UpDownBtnBg;
            _themeIconButtonBg = c.IconBtnBg;
            _themeIconColor = c.IconColor;
            _themeStartButtonText = c.StartBtnText;
            _themeStartButtonBg = c.StartBtnBg;
            _themeConnectButtonText = c.ConnectBtnText;
            _themeConnectButtonBg = c.ConnectBtnBg;

            // The resource keys are handed the new colours before bindings are told to re-read.
            // ChartBackgroundBrush in particular looks up ThemeChartBg in the main window's
            // resources before it falls back to the field.
            ApplyFullTheme();
            OnPropertyChanged(nameof(ChartBackgroundBrush));
            OnPropertyChanged(nameof(ThemeMainBg));
            OnPropertyChanged(nameof(ThemePanelBg));
            OnPropertyChanged(nameof(ThemeCardBg));
            OnPropertyChanged(nameof(ThemeChartBg));
            OnPropertyChanged(nameof(ThemeBorderCol));
            OnPropertyChanged(nameof(ThemeText));
            OnPropertyChanged(nameof(ThemeTextMuted));
            OnPropertyChanged(nameof(ThemeButtonText));
            OnPropertyChanged(nameof(ThemeUpDownButtonText));
            OnPropertyChanged(nameof(ThemeUpDownButtonBg));
            OnPropertyChanged(nameof(ThemeIconButtonBg));
            OnPropertyChanged(nameof(ThemeIconColor));
            OnPropertyChanged(nameof(ThemeStartButtonText));
            OnPropertyChanged(nameof(ThemeStartButtonBg));
            OnPropertyChanged(nameof(ThemeConnectButtonText));
            OnPropertyChanged(nameof(ThemeConnectButtonBg));
            OnPropertyChanged(nameof(IndicatorVColor));
            OnPropertyChanged(nameof(IndicatorAColor));
            OnPropertyChanged(nameof(IndicatorWColor));
            OnPropertyChanged(nameof(VoltageColor));
            OnPropertyChanged(nameof(CurrentColor));
            OnPropertyChanged(nameof(PowerColor));
            // The callback is optional; when no handler has been set, the chart style step is
            // skipped.
            UpdateChartStyleAction?.Invoke();
            // Saving comes last, so it runs only after every field and resource has been updated.
            SaveSettings();
        }

        // Update all main window theme resources at once
        private void ApplyFullTheme()
        {
            // Each call pairs a fixed resource key string with a field, so renaming a key here
            // also requires renaming the matching resource lookup wherever it is used.
            ApplyMainThemeKey("ThemeMainBg", _themeMainBg);
            ApplyMainThemeKey("ThemePanelBg", _themePanelBg);
            ApplyMainThemeKey("ThemeCardBg", _themeCardBg);
            ApplyMainThemeKey("ThemeChartBg", _themeChartBg);
            ApplyMainThemeKey("ThemeBorder", _themeBorder);
            ApplyMainThemeKey("ThemeText", _themeText);
            ApplyMainThemeKey("ThemeTextMuted", _themeTextMuted);
            ApplyMainThemeKey("ThemeButtonText", _themeButtonText);
            ApplyMainThemeKey("ThemeUpDownButtonText", _themeUpDownButtonText);
            ApplyMainThemeKey("ThemeUpDownButtonBg", _themeUpDownButtonBg);
            ApplyMainThemeKey("ThemeIconButtonBg", _themeIconButtonBg);
            ApplyMainThemeKey("ThemeIconColor", _themeIconColor);
            ApplyMainThemeKey("ThemeStartButtonText", _themeStartButtonText);
            ApplyMainThemeKey("ThemeStartButtonBg", _themeStartButtonBg);
            ApplyMainThemeKey("ThemeConnectButtonText", _themeConnectButtonText);
            ApplyMainThemeKey("ThemeConnectButtonBg", _themeConnectButtonBg);
            // Indicator accent colors
            ApplyMainThemeKey("ThemeAccentRed",    _indicatorVColor);
            // The V, A and W indicator colours double as the red, orange and blue accent keys,
            // whatever hues the active scheme gives them.
            ApplyMainThemeKey("ThemeAccentOrange", _indicatorAColor);
            ApplyMainThemeKey("ThemeAccentBlue",   _indicatorWColor);
            // PresetLabelText and ListItemText are filled in by ApplySettingsColorScheme, not by
            // the ColorSchemes table, so the main window shows whatever the last settings scheme
            // chose for them.
            ApplyMainThemeKey("PresetLabelText", _presetLabelText);
            ApplyMainThemeKey("ListItemText", _listItemText);

            // Derive ThemeButtonBg / Hover / SettingsBg from _themeMainBg / _themeChartBg
            bool isLight = (_themeMainBg.R + _themeMainBg.G + _themeMainBg.B) > 382;
            // Schemes whose R+G+B sum exceeds 382 (about half of 765) count as light: their button
            // colours are darkened by a factor, while dark schemes are brightened by a fixed
            // amount. Classic Dark sums to 78, so it gets button 46,46,46 and hover 61,61,61.
            // Light sums to 735, so it gets button 215,215,215 (245 × 0.88) and hover 183,183,183
            // (245 × 0.75).
            ApplyMainThemeKey("ThemeButtonBg",     isLight ? DarkenColor(_themeMainBg, 0.88) : BrightenColor(_themeMainBg, 20));
            ApplyMainThemeKey("ThemeButtonHover",  isLight ? DarkenColor(_themeMainBg, 0.75) : BrightenColor(_themeMainBg, 35));
            // The settings background reuses the chart background rather than taking a table
            // column of its own.
            ApplyMainThemeKey("ThemeSettingsBg",   _themeChartBg);
            // Keeps the muted text RGB and sets alpha to 136 of 255, about 53% opacity.
            ApplyMainThemeKey("ThemeTextDim",      Color.FromArgb(136, _themeTextMuted.R, _themeTextMuted.G, _themeTextMuted.B));
        }
        /// <summary>
        /// Pushes every settings-window colour field to its resource key. It is public so the
        /// settings colours can be applied without picking a scheme, for example after they have
        /// been loaded.
        /// </summary>
        public void ApplySettingsFullTheme()
        {
            ApplySettingsThemeKey("SettingsThemeMainBg", _settingsThemeMainBg);
            ApplySettingsThemeKey("SettingsThemePanelBg",_settingsThemePanelBg);
            ApplySettingsThemeKey("SettingsThemeCardBg", _settingsThemeCardBg);
            ApplySettingsThemeKey("SettingsThemeChartBg",_settingsThemeChartBg);
            ApplySettingsThemeKey("SettingsThemeBorder", _settingsThemeBorder);
            ApplySettingsThemeKey("SettingsThemeText",   _settingsThemeText);
            ApplySettingsThemeKey("SettingsThemeTextMuted",_settingsThemeTextMuted);
            ApplySettingsThemeKey("SettingsThemeButtonBg", _settingsThemeButtonBg);
            ApplySettingsThemeKey("SettingsThemeButtonText",_settingsThemeButtonText);
            ApplySettingsThemeKey("SettingsThemeSchemaBg", _settingsThemeSchemaBg);
            ApplySettingsThemeKey("SettingsThemeTabText",  _settingsThemeTabText);
            ApplySettingsThemeKey("SettingsThemePresetText",_settingsThemePresetText);
            ApplySettingsThemeKey("SettingsThemePresetBg", _settingsThemePresetBg);
            // ListItemText is passed both here and in ApplyFullTheme, so the main and settings
            // windows share one list text colour.
            ApplySettingsThemeKey("ListItemText",         _listItemText);
            ApplySettingsThemeKey("ListItemUnselectedText", _listItemUnselectedText);
            ApplySettingsThemeKey("ListItemHoverBg",        _listItemHoverBg);
            ApplySettingsThemeKey("ListItemSelectedBg",     _listItemSelectedBg);
            ApplySettingsThemeKey("ListItemSelectedText",   _listItemSelectedText);
            ApplySettingsThemeKey("ListBoxBg",            _listBoxBg);
            ApplySettingsThemeKey("SettingsCheckBoxText",   _settingsCheckBoxText);
            // The Col1–Col8 values are passed through as they are; no scheme in
            // ApplySettingsColorScheme assigns them.
            ApplySettingsThemeKey("Col1", _col1); ApplySettingsThemeKey("Col2", _col2);
            ApplySettingsThemeKey("Col3", _col3); ApplySettingsThemeKey("Col4", _col4);
            ApplySettingsThemeKey("Col5", _col5); ApplySettingsThemeKey("Col6", _col6);
            ApplySettingsThemeKey("Col7", _col7); ApplySettingsThemeKey("Col8", _col8);
        }
/// <summary>
/// Sets the settings-window palette from one of six hard-coded schemes. The bound is the literal 6,
/// not ColorSchemes.Length, so adding a scheme means editing both this switch and the table.
/// </summary>
public void ApplySettingsColorScheme(int index)
        {
            if (index < 0 || index >= 6) return;
            // Lightness is decided by position rather than by colour values: indices 3, 4 and 5
            // are treated as light. Reordering the cases changes which list colours each scheme
            // gets.
            bool isLight = index >= 3;
            switch (index)
            {
                case 0: // Classic Dark
                    SettingsThemeMainBg = Color.FromRgb(26,26,26); SettingsThemePanelBg = Color.FromRgb(37,37,37); SettingsThemeCardBg = Color.FromRgb(30,30,30);
                    SettingsThemeChartBg = Color.FromRgb(34,34,34); SettingsThemeBorderCol = Color.FromRgb(51,51,51);
                    SettingsThemeText = Color.FromRgb(229,229,229); SettingsThemeTextMuted = Color.FromRgb(153,153,153);
                    // The button and schema colours here differ from the main table. For example,
                    // Classic Dark uses 15,15,32 for settings buttons, while the main window
                    // derives 46,46,46 from its background.
                    SettingsThemeButtonBg = Color.FromRgb(15,15,32); SettingsThemeButtonText = Color.FromRgb(229,229,229);
                    SettingsThemeSchemaBg = Color.FromRgb(42,42,58); SettingsThemeTabText = Color.FromRgb(153,153,153);
                    SettingsCheckBoxText = Color.FromRgb(229,229,229);
                    SettingsThemePresetBg = Color.FromRgb(30,30,30); SettingsThemePresetText = Color.FromRgb(229,229,229);
                    // PresetLabelText is passed to a resource key only by ApplyFullTheme, which
                    // this method does not call, so the main window's PresetLabelText resource
                    // changes only on a later ApplyColorScheme.
                    PresetLabelText = Color.FromRgb(229,229,229); ListItemText = Color.FromRgb(229,229,229);
                    break;
                case 1: // Midnight
                    SettingsThemeMainBg = Color.FromRgb(10,10,24); SettingsThemePanelBg = Color.FromRgb(17,17,42); SettingsThemeCardBg = Color.FromRgb(6,6,16);
                    SettingsThemeChartBg = Color.FromRgb(21,21,48); SettingsThemeBorderCol = Color.FromRgb(42,42,85);
                    SettingsThemeText = Color.FromRgb(232,232,255); SettingsThemeTextMuted = Color.FromRgb(111,120,176);
                    SettingsThemeButtonBg = Color.FromRgb(15,15,37); SettingsThemeButtonText = Color.FromRgb(208,216,255);
                    SettingsThemeSchemaBg = Color.FromRgb(31,31,69); SettingsThemeTabText = Color.FromRgb(111,120,176);
                    SettingsCheckBoxText = Color.FromRgb(232,232,255);
                    SettingsThemePresetBg = Color.FromRgb(6,6,16); SettingsThemePresetText = Color.FromRgb(232,232,255);
                    PresetLabelText = Color.FromRgb(232,232,255); ListItemText = Color.FromRgb(232,232,255);
                    break;
                case 2: // Ocean Blue
                    SettingsThemeMainBg = Color.FromRgb(15,27,45); SettingsThemePanelBg = Color.FromRgb(20,37,58); SettingsThemeCardBg = Color.FromRgb(12,24,38);
                    SettingsThemeChartBg = Color.FromRgb(17,34,53); SettingsThemeBorderCol = Color.FromRgb(31,61,92);
                    SettingsThemeText = Color.FromRgb(208,229,255); SettingsThemeTextMuted = Color.FromRgb(107,146,192);
                    SettingsThemeButtonBg = Color.FromRgb(15,31,53); SettingsThemeButtonText = Color.FromRgb(176,216,255);
                    SettingsThemeSchemaBg = Color.FromRgb(26,47,69); SettingsThemeTabText = Color.FromRgb(107,146,192);
                    SettingsCheckBoxText = Color.FromRgb(208,229,255);
                    SettingsThemePresetBg = Color.FromRgb(12,24,38); SettingsThemePresetText = Color.FromRgb(208,229,255);
                    PresetLabelText = Color.FromRgb(208,229,255); ListItemText = Color.FromRgb(208,229,255);
                    break;
                case 3: // Light
                    SettingsThemeMainBg = Color.FromRgb(245,245,245); SettingsThemePanelBg = Color.FromRgb(235,235,235); SettingsThemeCardBg = Color.FromRgb(224,224,224);
                    SettingsThemeChartBg = Color.FromRgb(240,240,240); SettingsThemeBorderCol = Color.FromRgb(187,187,187);
                    SettingsThemeText = Color.FromRgb(34,34,34); SettingsThemeTextMuted = Color.FromRgb(119,119,119);
                    SettingsThemeButtonBg = Color.FromRgb(136,153,187); SettingsThemeButtonText = Color.FromRgb(255,255,255);
                    SettingsThemeSchemaBg = Color.FromRgb(204,212,232); SettingsThemeTabText = Color.FromRgb(85,85,85);
                    SettingsCheckBoxText = Color.FromRgb(34,34,34);
                    SettingsThemePresetBg = Color.FromRgb(224,224,224); SettingsThemePresetText = Color.FromRgb(34,34,34);
                    PresetLabelText = Color.FromRgb(34,34,34); ListItemText = Color.FromRgb(34,34,34);
                    break;
                case 4: // Warm
                    SettingsThemeMainBg = Color.FromRgb(249,245,240); SettingsThemePanelBg = Color.FromRgb(245,240,234); SettingsThemeCardBg = Color.FromRgb(232,224,213);
                    SettingsThemeChartBg = Color.FromRgb(245,241,236); SettingsThemeBorderCol = Color.FromRgb(217,207,196);
                    SettingsThemeText = Color.FromRgb(45,34,24); SettingsThemeTextMuted = Color.FromRgb(122,106,90);
                    SettingsThemeButtonBg = Color.FromRgb(139,101,66); SettingsThemeButtonText = Color.FromRgb(255,255,255);
                    SettingsThemeSchemaBg = Color.FromRgb(212,192,168); SettingsThemeTabText = Color.FromRgb(102,85,68);
                    SettingsCheckBoxText = Color.FromRgb(45,34,24);
                    SettingsThemePresetBg = Color.FromRgb(232,224,213); SettingsThemePresetText = Color.FromRgb(45,34,24);
                    PresetLabelText = Color.FromRgb(45,34,24); ListItemText = Color.FromRgb(45,34,24);
                    break;
                case 5: // Light Gray
                    SettingsThemeMainBg = Color.FromRgb(245,245,245); SettingsThemePanelBg = Color.FromRgb(245,245,245); SettingsThemeCardBg = Color.FromRgb(224,224,224);
                    SettingsThemeChartBg = Color.FromRgb(240,240,240); SettingsThemeBorderCol = Color.FromRgb(187,187,187);
                    SettingsThemeText = Color.FromRgb(34,34,34); SettingsThemeTextMuted = Color.FromRgb(119,119,119);
                    SettingsThemeButtonBg = Color.FromRgb(136,136,136); SettingsThemeButtonText = Color.FromRgb(255,255,255);
                    SettingsThemeSchemaBg = Color.FromRgb(187,187,187); SettingsThemeTabText = Color.FromRgb(85,85,85);
                    SettingsCheckBoxText = Color.FromRgb(34,34,34);
                    SettingsThemePresetBg = Color.FromRgb(224,224,224); SettingsThemePresetText = Color.FromRgb(34,34,34);
                    PresetLabelText = Color.FromRgb(34,34,34); ListItemText = Color.FromRgb(34,34,34);
                    break;
            }
            // The two branches differ only in the hover and ListBox backgrounds: light schemes use
            // the card colour, dark ones the panel colour. Text and selected-background choices
            // are the same in both.
            if (isLight)
            {
                // preset ListBox on light themes: dark text on the card background
                ListItemUnselectedText = SettingsThemeText;   // item text
                // On Light this is 224,224,224, a step darker than the 245,245,245 main
                // background.
                ListItemHoverBg = SettingsThemeCardBg;   // hover background
                ListItemSelectedBg = SettingsThemeBorderCol;
                ListItemSelectedText = SettingsThemeText;   // selected text
                ListBoxBg = SettingsThemeCardBg;   // ListBox background
            }
            else
            {
                // keep dark
                ListItemUnselectedText = SettingsThemeText;
                // On Classic Dark this is 37,37,37, a step lighter than the 26,26,26 main
                // background.
                ListItemHoverBg = SettingsThemePanelBg;
                ListItemSelectedBg = SettingsThemeBorderCol;
                ListItemSelectedText = SettingsThemeText;
                ListBoxBg = SettingsThemePanelBg;
            }
            // Resources are updated first, then the property notifications are raised, then
            // settings are saved, matching the order used in ApplyColorScheme.
            ApplySettingsFullTheme();
            OnPropertyChanged(nameof(SettingsThemeMainBg)); OnPropertyChanged(nameof(SettingsThemePanelBg)); OnPropertyChanged(nameof(SettingsThemeCardBg));
            OnPropertyChanged(nameof(SettingsThemeChartBg)); OnPropertyChanged(nameof(SettingsThemeBorderCol)); OnPropertyChanged(nameof(SettingsThemeText));
            OnPropertyChanged(nameof(SettingsThemeTextMuted)); OnPropertyChanged(nameof(SettingsThemeButtonBg)); OnPropertyChanged(nameof(SettingsThemeButtonText));
            OnPropertyChanged(nameof(SettingsThemeSchemaBg)); OnPropertyChanged(nameof(SettingsThemeTabText));
            OnPropertyChanged(nameof(SettingsCheckBoxText));
            OnPropertyChanged(nameof(SettingsThemePresetBg)); OnPropertyChanged(nameof(SettingsThemePresetText));
            OnPropertyChanged(nameof(PresetLabelText)); OnPropertyChanged(nameof(ListItemText));
            // These five list colours are derived above, so each needs its own notification after
            // the branch has run.
            OnPropertyChanged(nameof(ListItemUnselectedText)); OnPropertyChanged(nameof(ListItemHoverBg)); OnPropertyChanged(nameof(ListItemSelectedBg)); OnPropertyChanged(nameof(ListItemSelectedText)); OnPropertyChanged(nameof(ListBoxBg));
            // Out-of-range indices returned before this point, so only a real scheme change is
            // saved.
            SaveSettings();
        }

        /// <summary>
        /// Unlike most properties here, this flag is not saved with the settings.
        /// </summary>
        public bool IsChartRecording { get => _isChartRecording; set => SetProperty(ref _isChartRecording, value); }

        // ====== Window mode + layout state ======
        public string WindowMode
        {
            get => _windowMode;
            // The return value of SetProperty is ignored, so ApplyWindowMode and SaveSettings run
            // even when the same mode is assigned again.
            set { SetProperty(ref _windowMode, value); ApplyWindowMode(value); SaveSettings(); }
        }

        /// <summary>Window's last left coordinate (px).</summary>
        public double WindowLeft { get => _settings.WindowLeft; set => _settings.WindowLeft = value; }
        /// <summary>Window's last top coordinate (px).</summary>
        public double WindowTop { get => _settings.WindowTop; set => _settings.WindowTop = value; }

        /// <summary>Floating window's last left coordinate (px).</summary>
        public double FloatLeft { get => _settings.FloatLeft; set => _settings.FloatLeft = value; }
        /// <summary>Floating window's last top coordinate (px).</summary>
        public double FloatTop { get => _settings.FloatTop; set => _settings.FloatTop = value; }

        /// <summary>Floating overlay's last drag position; saved on every change.</summary>
        public double FloatOverlayX
        {
            get => _settings.FloatOverlayX;
            set { _settings.FloatOverlayX = value; SaveSettings(); }
        }
        /// <summary>
        /// Like FloatOverlayX, this setter saves but raises no change notification.
        /// </summary>
        public double FloatOverlayY
        {
            get => _settings.FloatOverlayY;
            set { _settings.FloatOverlayY = value; SaveSettings(); }
        }

        public bool IsWindowCompact
        {
            // Derived from _windowMode, so it changes whenever WindowMode is set to any value, not
            // only through this setter.
            get => _windowMode == "compact";
            // Setting false only raises the notification; the mode stays as it was, so the UI
            // needs some other option to turn compact off.
            set { if (value) WindowMode = "compact"; OnPropertyChanged(nameof(IsWindowCompact)); }
        }

        public bool IsWindowNarrow
        {
            get => _windowMode == "narrow";
            // Same rule as IsWindowCompact: only true switches the mode, to "narrow".
            set { if (value) WindowMode = "narrow"; OnPropertyChanged(nameof(IsWindowNarrow)); }
        }

        public bool PresetsExpanded
        {
            get => _presetsExpanded;
            // The expanded state is not saved; only the glyph that depends on it is refreshed.
            set { SetProperty(ref _presetsExpanded, value); OnPropertyChanged(nameof(PresetsToggleGlyph)); }
        }

        /// <summary>
        /// Gives a down-pointing glyph when the presets are expanded and a right-pointing one when
        /// they are collapsed.
        /// </summary>
        public string PresetsToggleGlyph => _presetsExpanded ? "▼" : "►";

        public bool ShowPresetsInMain
        {
            get => _showPresetsInMain;
            // Both placement flags depend on this switch, so both are re-notified even though only
            // one can change its meaning.
            set { SetProperty(ref _showPresetsInMain, value); OnPropertyChanged(nameof(PresetsAtTop)); OnPropertyChanged(nameof(PresetsAtBottom)); SaveSettings(); }
        }

        public string PresetsPosition
        {
            get => _presetsPosition;
            set { SetProperty(ref _presetsPosition, value); OnPropertyChanged(nameof(PresetsAtTop)); OnPropertyChanged(nameof(PresetsAtBottom)); SaveSettings(); }
        }

        /// <summary>
        /// The comparisons are exact and case-sensitive: any position other than "Top" or "Bottom"
        /// makes both flags false, and so does hiding the presets.
        /// </summary>
        public bool PresetsAtTop => _presetsPosition == "Top" && _showPresetsInMain;
        public bool PresetsAtBottom => _presetsPosition == "Bottom" && _showPresetsInMain;

        public bool ShowMinMaxIndicator
        {
            get => _showMinMaxIndicator;
            // Turning the indicator off also forces ShowMinMax off. Turning it back on does not
            // restore ShowMinMax, which stays false until it is set again.
            set { SetProperty(ref _showMinMaxIndicator, value); if (!value) ShowMinMax = false; SaveSettings(); }
        }

        /// <summary>
        /// Live (real-time) min/max tracking toggle.
        /// </summary>
        public bool ShowMinMaxLive
        {
            get => _showMinMaxLive;
            set { SetProperty(ref _showMinMaxLive, value); SaveSettings(); }
        }

        /// <summary>
        /// Whether the last used setpoint is remembered.
        /// </summary>
        public bool RememberLastUsage
        {
            get => _rememberLastUsage;
            set { SetProperty(ref _rememberLastUsage, value); SaveSettings(); }
        }

        /// <summary>
        /// Master switch for the power panel; its column and the spacer
        /// column collapse to zero width when this is false.
        /// </summary>
        public bool ShowPowerPanel
        {
            get => _showPowerPanel;
            // Both grid widths are derived from this flag, so both are re-notified to collapse or
            // restore the columns together.
            set { SetProperty(ref _showPowerPanel, value); OnPropertyChanged(nameof(PowerColWidth)); OnPropertyChanged(nameof(SpacerColWidth)); SaveSettings(); }
        }

        /// <summary>0 hides the power panel column, * (Star) restores it.</summary>
        public GridLength PowerColWidth => _showPowerPanel ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        /// <summary>8 px spacer before the power panel; collapses in lockstep with the panel.</summary>
        public GridLength SpacerColWidth => _showPowerPanel ? new GridLength(8) : new GridLength(0);

        /// <summary>
        /// Y-axis lower bound: ON = -0.2, OFF = 0.
        /// </summary>
        public bool ChartYBelowZero
        {
            get => _chartYBelowZero;
            // ChartMinY is read-only and derived, so it has to be notified by hand when the flag
            // changes.
            set { SetProperty(ref _chartYBelowZero, value); OnPropertyChanged(nameof(ChartMinY)); SaveSettings(); }
        }

        /// <summary>Resolved Y-axis floor. Driven by <see cref="ChartYBelowZero"/>.</summary>
        public double ChartMinY => _chartYBelowZero ? -0.2 : 0.0;

        /// <summary>Upper Y-axis limit — recalculated from the set/actual voltage.</summary>
        public double ChartMaxVoltage
        {
            get => _chartMaxVoltage;
            // Only UpdateChartVoltageScale assigns this, so the axis limit is never set from
            // outside the view model.
            private set => SetProperty(ref _chartMaxVoltage, value);
        }

        /// <summary>
        /// Sizes the graph to the current set/actual voltage: picks the smallest
        /// step from <see cref="VoltageAxisSteps"/> that covers the set voltage
        /// with 25% headroom and the actual voltage.
        /// </summary>
        private void UpdateChartVoltageScale()
        {
            // Both values are read once, so the whole calculation works on a single consistent
            // pair of values.
            double setV = SetVoltage;
            double actualV = ActualVoltage;

            // A set voltage of zero or below falls back to a 6 V target. Otherwise 25% headroom is
            // added: 12 V set gives a target of 15.
            double target = setV > 0 ? setV * 1.25 : 6.0;
            // Starting from the first step ensures nominalV has a value even when the loop finds
            // no match.
            double nominalV = VoltageAxisSteps[0];
            foreach (double step in VoltageAxisSteps)
            {
                // Takes the first step at least as large as both the headroom target and the
                // actual voltage. If none qualifies, the check below sets nominalV.
                if (step >= Math.Max(target, actualV))
                {
                    nominalV = step;
                    break;
                }
            }
            // No step covers the target or the actual voltage, so the target is used, or the
            // actual voltage with 10% added above it when higher. Example: 70 V actual gives 77.
            if (nominalV < Math.Max(target, actualV))
            {
                nominalV = Math.Max(target, actualV * 1.1);
            }
            // The axis maximum is a twentieth of the nominal voltage, so a 20 V nominal gives 1.0
            // and the 77 V fallback gives 3.85.
            double newMax = nominalV / 20.0;
            // Changes of 0.01 or less are ignored, so small swings in the actual voltage do not
            // re-raise the property or redraw the axis.
            if (Math.Abs(newMax - ChartMaxVoltage) > 0.01)
            {
                ChartMaxVoltage = newMax;
            }
        }

        /// <summary>
        /// When ON, the graph background is Brushes.Transparent.
        /// </summary>
        public bool TransparentChartBg
        {
            get => _transparentChartBg;
            set
            {
                // ChartBackgroundBrush is computed, so it is notified here as well as the flag
                // itself.
                SetProperty(ref _transparentChartBg, value);
                OnPropertyChanged(nameof(ChartBackgroundBrush));
                SaveSettings();
            }
        }
        public Brush ChartBackgroundBrush
        {
            get
            {
                // Returns the shared transparent brush, ignoring the theme colour entirely.
                if (_transparentChartBg) return Brushes.Transparent;
                // Prefer the main window's theme resource
                var mw = Application.Current?.MainWindow as MainWindow;
                // Only a SolidColorBrush stored under ThemeChartBg is accepted; a missing key or
                // another brush type falls back to a new brush.
                if (mw != null &&
                    ((System.Windows.FrameworkElement)mw).Resources["ThemeChartBg"] is SolidColorBrush b)
                    return b;
                // A new brush is built from _themeChartBg on every read while the resource is
                // unavailable.
                return new SolidColorBrush(_themeChartBg);
            }
        }
        public bool OvpEnabled
        {
            get => _ovpEnabled;
            // The tooltip text and the icon visibility both depend on this flag, so both are
            // notified.
            set { SetProperty(ref _ovpEnabled, value); OnPropertyChanged(nameof(OvpTooltip)); OnPropertyChanged(nameof(OvpIconVisible)); SaveSettings(); }
        }

        public double OvpLimit
        {
            get => _ovpLimit;
            // The limit is saved before the device send starts. The send is not awaited, so the
            // setter returns before it finishes, and it runs even when the value is unchanged.
            set { SetProperty(ref _ovpLimit, value); OnPropertyChanged(nameof(OvpTooltip)); SaveSettings(); _ = SendOvpLimitAsync(); }
        }

        public bool OcpEnabled
        {
            get => _ocpEnabled;
            // Mirrors OvpEnabled for overcurrent: the tooltip and the icon are both refreshed.
            set { SetProperty(ref _ocpEnabled, value); OnPropertyChanged(nameof(OcpTooltip)); OnPropertyChanged(nameof(OcpIconVisible)); SaveSettings(); }
        }

        /// <summary>
        /// The icon shows only when connected, protection is enabled and no Riden device is in use.
        /// Disconnecting hides it even while the setting stays on.
        /// </summary>
        public bool OvpIconVisible => IsConnected && _ovpEnabled && !IsAnyRiden;
        public bool OcpIconVisible => IsConnected && _ocpEnabled && !IsAnyRiden;
        // With Riden, hide the lock button.
        public bool LockButtonVisible => !IsAnyRiden;

        // ====== Apply-during-Run gates ======
        public bool AllowVoltageAdjustDuringRun
        {
            get => _allowVoltageAdjustDuringRun;
            // The enabled state of the voltage buttons depends on this gate, so it is re-notified.
            set { SetProperty(ref _allowVoltageAdjustDuringRun, value); OnPropertyChanged(nameof(VoltageButtonsEnabled)); SaveSettings(); }
        }
        public bool AllowCurrentAdjustDuringRun
        {
            get => _allowCurrentAdjustDuringRun;
            set { SetProperty(ref _allowCurrentAdjustDuringRun, value); OnPropertyChanged(nameof(CurrentButtonsEnabled)); SaveSettings(); }
        }
        /// <summary>
        /// Needs a valid licence, and then either the output off or run-time adjustment allowed.
        /// With a valid licence, output on and the gate off, the buttons are disabled.
        /// </summary>
        public bool VoltageButtonsEnabled => IsLicenseValid && (!IsOutputOn || _allowVoltageAdjustDuringRun);
        public bool CurrentButtonsEnabled => IsLicenseValid && (!IsOutputOn || _allowCurrentAdjustDuringRun);

        public double OcpLimit
        {
            get => _ocpLimit;
            // Same order as OvpLimit: notify, save, then start the unawaited current-limit send.
            set { SetProperty(ref _ocpLimit, value); OnPropertyChanged(nameof(OcpTooltip)); SaveSettings(); _ = SendOcpLimitAsync(); }
        }

        /// <summary>
        /// The limit is formatted with three decimals in the current culture, so 5 becomes "5.000".
        /// That string is inserted into the localized enabled template, and the disabled text is
        /// used when OVP is off.
        /// </summary>
        public string OvpTooltip => _ovpEnabled ? string.Format(Lang["TIP_OVP_ENABLED"], _ovpLimit.ToString("F3")) : Lang["TIP_OVP_DISABLED"];
    }
}
