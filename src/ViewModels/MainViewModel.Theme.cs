/*
 * Holds the main window's theme colours and pushes each one into WPF resource dictionaries as a
 * new SolidColorBrush, saving settings after each change. Each colour property asks SkinColor and
 * TrySetSkinColor first, and only falls back to its backing field when TrySetSkinColor returns
 * false. ApplyColorScheme copies a whole preset at once: into _premiumColors when IsDarkPremium is
 * set, otherwise into the fields, followed by ApplyFullTheme, change notifications, a chart
 * refresh and one save. The settings window is recoloured separately by ApplySettingsFullTheme,
 * which edits that window, its first TabControl and its ComboBoxItem foregrounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRAVINO.MVVM;

namespace BRAVINO.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// The getter hands the backing field to SkinColor, so the value bindings see is decided
        /// there, not by the field alone.
        /// </summary>
        public Color ThemeChartBg
        {
            get => SkinColor(nameof(ThemeChartBg), _themeChartBg);
            set
            {
                // A true result from TrySetSkinColor ends the setter, so the field, the resource
                // brush and the saved settings all stay as they were.
                if (TrySetSkinColor(nameof(ThemeChartBg), value)) return;
                // The result of SetProperty is ignored, so the resource update and the save below
                // run even when the value did not change.
                SetProperty(ref _themeChartBg, value, nameof(ThemeChartBg));
                ApplyMainThemeKey("ThemeChartBg", value);
                // ChartBackgroundBrush is derived from this colour, so its bindings need their own
                // notification.
                OnPropertyChanged(nameof(ChartBackgroundBrush));
                SaveSettings();
            }
        }

        /// <summary>
        /// The property name differs from its resource key: it writes "ThemeBorder", which is also
        /// the key ApplyFullTheme uses.
        /// </summary>
        public Color ThemeBorderCol
        {
            get => SkinColor(nameof(ThemeBorderCol), _themeBorder);
            set
            {
                if (TrySetSkinColor(nameof(ThemeBorderCol), value)) return;
                SetProperty(ref _themeBorder, value, nameof(ThemeBorderCol));
                ApplyMainThemeKey("ThemeBorder", value);
                SaveSettings();
            }
        }

        /// <summary>
        /// Besides the text brush, this setter recolours ThemeButtonBg from the text colour, which
        /// differs from the rule ApplyFullTheme uses for the same key.
        /// </summary>
        public Color ThemeText
        {
            get => SkinColor(nameof(ThemeText), _themeText);
            set
            {
                if (TrySetSkinColor(nameof(ThemeText), value)) return;
                SetProperty(ref _themeText, value, nameof(ThemeText));
                ApplyMainThemeKey("ThemeText", value);
                // A factor of 0.12 keeps 12% of each channel, so white text (255,255,255) gives a
                // button background of (30,30,30).
                ApplyMainThemeKey("ThemeButtonBg", DarkenColor(value, 0.12));
                SaveSettings();
            }
        }

        public Color ThemeTextMuted
        {
            get => SkinColor(nameof(ThemeTextMuted), _themeTextMuted);
            set
            {
                if (TrySetSkinColor(nameof(ThemeTextMuted), value)) return;
                SetProperty(ref _themeTextMuted, value, nameof(ThemeTextMuted));
                ApplyMainThemeKey("ThemeTextMuted", value);
                SaveSettings();
            }
        }

        /// <summary>
        /// The setters from here on follow the same sequence as above: the skin check, then the
        /// field, then the resource key with the same name, then a save.
        /// </summary>
        public Color ThemeButtonText
        {
            get => SkinColor(nameof(ThemeButtonText), _themeButtonText);
            set { if (TrySetSkinColor(nameof(ThemeButtonText), value)) return; SetProperty(ref _themeButtonText, value, nameof(ThemeButtonText)); ApplyMainThemeKey("ThemeButtonText", value); SaveSettings(); }
        }
        public Color ThemeUpDownButtonText
        {
            get => SkinColor(nameof(ThemeUpDownButtonText), _themeUpDownButtonText);
            set { if (TrySetSkinColor(nameof(ThemeUpDownButtonText), value)) return; SetProperty(ref _themeUpDownButtonText, value, nameof(ThemeUpDownButtonText)); ApplyMainThemeKey("ThemeUpDownButtonText", value); SaveSettings(); }
        }
        public Color ThemeUpDownButtonBg
        {
            get => SkinColor(nameof(ThemeUpDownButtonBg), _themeUpDownButtonBg);
            set { if (TrySetSkinColor(nameof(ThemeUpDownButtonBg), value)) return; SetProperty(ref _themeUpDownButtonBg, value, nameof(ThemeUpDownButtonBg)); ApplyMainThemeKey("ThemeUpDownButtonBg", value); SaveSettings(); }
        }
        public Color ThemeIconButtonBg
        {
            get => SkinColor(nameof(ThemeIconButtonBg), _themeIconButtonBg);
            set { if (TrySetSkinColor(nameof(ThemeIconButtonBg), value)) return; SetProperty(ref _themeIconButtonBg, value, nameof(ThemeIconButtonBg)); ApplyMainThemeKey("ThemeIconButtonBg", value); SaveSettings(); }
        }
        public Color ThemeIconColor
        {
            get => SkinColor(nameof(ThemeIconColor), _themeIconColor);
            set { if (TrySetSkinColor(nameof(ThemeIconColor), value)) return; SetProperty(ref _themeIconColor, value, nameof(ThemeIconColor)); ApplyMainThemeKey("ThemeIconColor", value); SaveSettings(); }
        }
        public Color ThemeStartButtonText
        {
            get => SkinColor(nameof(ThemeStartButtonText), _themeStartButtonText);
            set { if (TrySetSkinColor(nameof(ThemeStartButtonText), value)) return; SetProperty(ref _themeStartButtonText, value, nameof(ThemeStartButtonText)); ApplyMainThemeKey("ThemeStartButtonText", value); SaveSettings(); }
        }
        public Color ThemeStartButtonBg
        {
            get => SkinColor(nameof(ThemeStartButtonBg), _themeStartButtonBg);
            set { if (TrySetSkinColor(nameof(ThemeStartButtonBg), value)) return; SetProperty(ref _themeStartButtonBg, value, nameof(ThemeStartButtonBg)); ApplyMainThemeKey("ThemeStartButtonBg", value); SaveSettings(); }
        }
        public Color ThemeConnectButtonText
        {
            get => SkinColor(nameof(ThemeConnectButtonText), _themeConnectButtonText);
            set { if (TrySetSkinColor(nameof(ThemeConnectButtonText), value)) return; SetProperty(ref _themeConnectButtonText, value, nameof(ThemeConnectButtonText)); ApplyMainThemeKey("ThemeConnectButtonText", value); SaveSettings(); }
        }
        public Color ThemeConnectButtonBg
        {
            get => SkinColor(nameof(ThemeConnectButtonBg), _themeConnectButtonBg);
            set { if (TrySetSkinColor(nameof(ThemeConnectButtonBg), value)) return; SetProperty(ref _themeConnectButtonBg, value, nameof(ThemeConnectButtonBg)); ApplyMainThemeKey("ThemeConnectButtonBg", value); SaveSettings(); }
        }

        /// <summary>Apply a theme color to both the MainWindow animated resources and Application resources</summary>
        private void ApplyMainThemeKey(string key, Color color)
        {
            // With the premium skin active, resource brushes are left alone, so field changes made
            // while it is on reach the UI only after a later full apply.
            if (IsDarkPremium) return;
            // A key is replaced only where it already exists, so this never adds new entries, and
            // any exception from resource access is swallowed.
            try
            {
                // MainWindow resources take priority (animated StaticResource)
                if (Application.Current?.MainWindow is MainWindow mw &&
                    mw.Resources.Contains(key))
                {
                    // Swapping in a new brush object, rather than editing the old one, is what
                    // lets resource lookups bound to this key pick up the change.
                    mw.Resources[key] = new SolidColorBrush(color);
                    // Returning here means a key defined on MainWindow is never written into
                    // Application resources as well.
                    return; // MainWindow resources shadow Application resources
                }
            }
            catch { }

            // Fallback to Application resources
            try
            {
                // This is reached when there is no MainWindow, when it lacks the key, or when the
                // first block threw.
                if (Application.Current?.Resources.Contains(key) == true)
                    Application.Current.Resources[key] = new SolidColorBrush(color);
            }
            catch { }
        }

        /// <summary>
        /// Recolours the first open SettingsWindow found, and does nothing when no such window is
        /// open.
        /// </summary>
        private void ApplySettingsThemeKey(string key, Color color)
        {
            // This matches ApplyMainThemeKey: under the skin, nothing in the settings window is
            // overwritten.
            if (IsDarkPremium) return; // Skin active — do not override
            var settingsWindow = Application.Current?.Windows.Cast<Window>()
                                    .FirstOrDefault(w => w is SettingsWindow);
            // An entry is replaced only when it already holds a SolidColorBrush, because a missing
            // key reads as null and fails the type test, so no keys are added.
            if (settingsWindow != null)
            {
                // Update window-level resources
                if (settingsWindow.Resources[key] is SolidColorBrush)
                    settingsWindow.Resources[key] = new SolidColorBrush(color);

                // Directly update TabControl resources (TabItem tabs don't inherit window resources)
                var tabControl = FindVisualChild<System.Windows.Controls.TabControl>(settingsWindow);
                // FindVisualChild stops at the first TabControl in depth-first order, so any later
                // TabControls keep their old brushes.
                if (tabControl?.Resources[key] is SolidColorBrush)
                    tabControl.Resources[key] = new SolidColorBrush(color);

                // Update Foreground directly for ComboBoxItem (ContentPresenter doesn't inherit Resources)
                if (key == "SettingsThemeText" || key == "ListItemText")
                {
                    // A single brush is shared by every ComboBoxItem, and only items currently in
                    // the visual tree are reached, so items created later are not touched by this
                    // call.
                    var brush = new SolidColorBrush(color);
                    UpdateControlForeground<System.Windows.Controls.ComboBoxItem>(settingsWindow, brush);
                }
            }
        }

        /// <summary>
        /// Sets Foreground directly on every T below parent, which overrides inherited or styled
        /// values on those controls.
        /// </summary>
        private static void UpdateControlForeground<T>(DependencyObject parent, SolidColorBrush brush) where T : Control
        {
            foreach (var control in FindAllControls<T>(parent))
            {
                control.Foreground = brush;
            }
        }

        /// <summary>
        /// Does a depth-first, pre-order walk that leaves out obj itself and also collects matches
        /// nested inside other matches. Each level builds its own list and the caller merges it in.
        /// </summary>
        private static List<T> FindAllControls<T>(DependencyObject obj) where T : DependencyObject
        {
            var result = new List<T>();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T t) result.Add(t);
                result.AddRange(FindAllControls<T>(child));
            }
            return result;
        }

        /// <summary>
        /// Returns the first match in depth-first, pre-order, not counting obj itself, or null when
        /// the subtree has none.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T t) return t;
                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Scales each channel and truncates toward zero, and the result is always opaque because
        /// FromRgb drops the source alpha. For example, (200,100,50) at 0.88 gives (176,88,44), and
        /// a factor above 1 is capped at 255.
        /// </summary>
        private static Color DarkenColor(Color c, double factor) =>
            Color.FromRgb((byte)Math.Clamp(c.R * factor, 0, 255),
                          (byte)Math.Clamp(c.G * factor, 0, 255),
                          (byte)Math.Clamp(c.B * factor, 0, 255));

        /// <summary>
        /// Adds the same amount to each channel, capped at 255, and returns an opaque colour. For
        /// example, (240,30,30) brightened by 20 gives (255,50,50).
        /// </summary>
        private static Color BrightenColor(Color c, int by) =>
            Color.FromRgb((byte)Math.Min(255, c.R + by),
                          (byte)Math.Min(255, c.G + by),
                          (byte)Math.Min(255, c.B + by));

        /// <summary>
        /// An index outside ColorSchemes is ignored. Name is not read here. IndicatorV to
        /// IndicatorW feed both the indicator and the chart trace colours, and Text feeds both the
        /// text and the button text.
        /// </summary>
        public void ApplyColorScheme(int index)
        {
            // The bounds check makes an out-of-range index a silent no-op, with nothing saved.
            if (index < 0 || index >= ColorSchemes.Length) return;
            var s = ColorSchemes[index];

            // In skin mode the preset is stored as hex strings under property-style keys, and the
            // fields stay as they are. No property notifications are raised in this branch.
            if (IsDarkPremium)
            {
                _premiumColors["ThemeMainBg"] = ColorToHex(s.MainBg);
                _premiumColors["ThemePanelBg"] = ColorToHex(s.PanelBg);
                _premiumColors["ThemeCardBg"] = ColorToHex(s.CardBg);
                _premiumColors["ThemeChartBg"] = ColorToHex(s.ChartBg);
                _premiumColors["ThemeBorderCol"] = ColorToHex(s.Border);
                _premiumColors["ThemeText"] = ColorToHex(s.Text);
                _premiumColors["ThemeTextMuted"] = ColorToHex(s.TextMuted);
                _premiumColors["IndicatorVColor"] = ColorToHex(s.IndicatorV);
                _premiumColors["IndicatorAColor"] = ColorToHex(s.IndicatorA);
                _premiumColors["IndicatorWColor"] = ColorToHex(s.IndicatorW);
                // The chart trace colours reuse the indicator colours, so a preset cannot set them
                // separately.
                _premiumColors["VoltageColor"] = ColorToHex(s.IndicatorV);
                _premiumColors["CurrentColor"] = ColorToHex(s.IndicatorA);
                _premiumColors["PowerColor"] = ColorToHex(s.IndicatorW);
                _premiumColors["ThemeButtonText"] = ColorToHex(s.Text);
                _premiumColors["ThemeUpDownButtonText"] = ColorToHex(s.UpDownBtnText);
                _premiumColors["ThemeUpDownButtonBg"] = ColorToHex(s.UpDownBtnBg);
                _premiumColors["ThemeIconColor"] = ColorToHex(s.IconColor);
                _premiumColors["ThemeIconButtonBg"] = ColorToHex(s.IconBtnBg);
                _premiumColors["ThemeStartButtonText"] = ColorToHex(s.StartBtnText);
                _premiumColors["ThemeStartButtonBg"] = ColorToHex(s.StartBtnBg);
                _premiumColors["ThemeConnectButtonText"] = ColorToHex(s.ConnectBtnText);
                _premiumColors["ThemeConnectButtonBg"] = ColorToHex(s.ConnectBtnBg);
                // RefreshSkin runs after every entry is written, so the skin sees the whole preset
                // in one pass.
                RefreshSkin();
                SaveSettings();
                return;
            }

            // The backing fields are written directly instead of through the setters, which avoids
            // a resource update and a save for every single colour.
            _themeMainBg = s.MainBg;
            _themePanelBg = s.PanelBg;
            _themeCardBg = s.CardBg;
            _themeChartBg = s.ChartBg;
            _themeBorder = s.Border;
            _themeText = s.Text;
            _themeTextMuted = s.TextMuted;
            _indicatorVColor = s.IndicatorV;
            _indicatorAColor = s.IndicatorA;
            _indicatorWColor = s.IndicatorW;
            _voltageColor = s.IndicatorV;
            _currentColor = s.IndicatorA;
            _powerColor = s.IndicatorW;
            _themeButtonText = s.Text;
            _themeUpDownButtonText = s.UpDownBtnText;
            _themeUpDownButtonBg = s.UpDownBtnBg;
            _themeIconButtonBg = s.IconBtnBg;
            _themeIconColor = s.IconColor;
            _themeStartButtonText = s.StartBtnText;
            _themeStartButtonBg = s.StartBtnBg;
            _themeConnectButtonText = s.ConnectBtnText;
            _themeConnectButtonBg = s.ConnectBtnBg;

            // This must come after the field assignments because ApplyFullTheme reads the fields.
            // It also derives ThemeButtonBg and ThemeButtonHover, which overrides whatever the
            // ThemeText setter last wrote.
            ApplyFullTheme();
            OnPropertyChanged(nameof(ChartBackgroundBrush));

            // Notify all theme properties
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

            // Update the chart immediately
            UpdateChartStyleAction?.Invoke();

            // One save covers the whole scheme, whereas the individual setters save on every
            // change.
            SaveSettings();
        }

        /// <summary>
        /// Writes every main-window key from the current fields. Each call returns early under
        /// IsDarkPremium, so the whole method then changes nothing.
        /// </summary>
        private void ApplyFullTheme()
        {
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
            // Indicator colors (LED digits etc.)
            ApplyMainThemeKey("ThemeAccentRed", _indicatorVColor);
            ApplyMainThemeKey("ThemeAccentOrange", _indicatorAColor);
            ApplyMainThemeKey("ThemeAccentBlue", _indicatorWColor);
            // These two fields are not set by ApplyColorScheme, so they keep whatever value they
            // had before.
            ApplyMainThemeKey("PresetLabelText", _presetLabelText);
            ApplyMainThemeKey("ListItemText", _listItemText);
            // Derive button bg from main background brightness: a light bg gets darker tones, a dark bg gets lighter tones
            bool bgIsLight = _themeMainBg.R + _themeMainBg.G + _themeMainBg.B > 382; // avg > 127
            ApplyMainThemeKey("ThemeButtonBg", bgIsLight ? DarkenColor(_themeMainBg, 0.88) : BrightenColor(_themeMainBg, 20));
            ApplyMainThemeKey("ThemeButtonHover", bgIsLight ? DarkenColor(_themeMainBg, 0.75) : BrightenColor(_themeMainBg, 35));
            // Keep hard-coded settings keys in sync with the active theme
            ApplyMainThemeKey("ThemeSettingsBg", _themeChartBg);
            // The dim text reuses the muted RGB at alpha 0x88 (136 of 255, about 53% opaque).
            ApplyMainThemeKey("ThemeTextDim", Color.FromArgb(0x88, _themeTextMuted.R, _themeTextMuted.G, _themeTextMuted.B));
        }

        /// <summary>
        /// Public entry point that pushes every settings colour field to the open settings window.
        /// Each key is handled independently, so a key missing from the window is skipped without
        /// affecting the others.
        /// </summary>
        public void ApplySettingsFullTheme()
        {
            ApplySettingsThemeKey("SettingsThemeMainBg", _settingsThemeMainBg);
            ApplySettingsThemeKey("SettingsThemePanelBg", _settingsThemePanelBg);
            ApplySettingsThemeKey("SettingsThemeCardBg", _settingsThemeCardBg);
            ApplySettingsThemeKey("SettingsThemeChartBg", _settingsThemeChartBg);
            ApplySettingsThemeKey("SettingsThemeBorder", _settingsThemeBorder);
            // This key and ListItemText each trigger a separate walk over all ComboBoxItems with a
            // new brush, and since ListItemText comes later, its colour is the one those items end
            // up with.
            ApplySettingsThemeKey("SettingsThemeText", _settingsThemeText);
            ApplySettingsThemeKey("SettingsThemeTextMuted", _settingsThemeTextMuted);
            ApplySettingsThemeKey("SettingsThemeButtonBg", _settingsThemeButtonBg);
            ApplySettingsThemeKey("SettingsThemeButtonText", _settingsThemeButtonText);
            ApplySettingsThemeKey("SettingsThemeSchemaBg", _settingsThemeSchemaBg);
            ApplySettingsThemeKey("SettingsThemeTabText", _settingsThemeTabText);
            ApplySettingsThemeKey("SettingsThemePresetText", _settingsThemePresetText);
            ApplySettingsThemeKey("SettingsThemePresetBg", _settingsThemePresetBg);
            // ListItemText is also written to the main-window resources by ApplyFullTheme, so one
            // field colours both windows.
            ApplySettingsThemeKey("ListItemText", _listItemText);
            ApplySettingsThemeKey("ListItemUnselectedText", _listItemUnselectedText);
            ApplySettingsThemeKey("ListItemHoverBg", _listItemHoverBg);
            ApplySettingsThemeKey("ListItemSelectedBg", _listItemSelectedBg);
            ApplySettingsThemeKey("ListItemSelectedText", _listItemSelectedText);
            ApplySettingsThemeKey("ListBoxBg", _listBoxBg);
            ApplySettingsThemeKey("SettingsCheckBoxText", _settingsCheckBoxText);
            ApplySettingsThemeKey("Col1", _col1);
            ApplySettingsThemeKey("Col2", _col2);
            ApplySettingsThemeKey("Col3", _col3);
            ApplySettingsThemeKey("Col4", _col4);
            ApplySettingsThemeKey("Col5", _col5);
            ApplySettingsThemeKey("Col6", _col6);
            ApplySettingsThemeKey("Col7", _col7);
            ApplySettingsThemeKey("Col8", _col8);
        }
    }
}
