/*
 * Keeps one colour in step across four ARGB sliders, the HexBox text and the Preview swatch, all
 * through ShowColor. SelectedColor always holds the last colour shown, and Ok_Click commits any
 * typed text before closing.
 */
using System.Windows;
using System.Windows.Media;

namespace BRAVINO
{
    /// <summary>Picks a colour (ARGB sliders or a hex value); SelectedColor holds it after OK.</summary>
    public partial class ColorPickerWindow : Window
    {
        /// <summary>
        /// True while ShowColor moves the sliders, so their ValueChanged events do not rebuild a
        /// colour from half-updated sliders.
        /// </summary>
        private bool _updating;

        public Color SelectedColor { get; private set; }

        public ColorPickerWindow(Color initial)
        {
            InitializeComponent();
            ShowColor(initial);
        }

        private void ShowColor(Color color)
        {
            _updating = true;
            SliderA.Value = color.A;
            SliderR.Value = color.R;
            SliderG.Value = color.G;
            SliderB.Value = color.B;
            _updating = false;
            SelectedColor = color;
            Preview.Background = new SolidColorBrush(color);
            HexBox.Text = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // HexBox can still be null while InitializeComponent is creating the controls. The
            // byte casts truncate, so a slider at 127.9 gives 127.
            if (_updating || HexBox == null) return;
            ShowColor(Color.FromArgb((byte)SliderA.Value, (byte)SliderR.Value, (byte)SliderG.Value, (byte)SliderB.Value));
        }

        private void HexBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Text that does not parse puts the previous SelectedColor back into the box.
            try { ShowColor((Color)ColorConverter.ConvertFromString(HexBox.Text.Trim())); }
            catch (System.FormatException) { ShowColor(SelectedColor); }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Commits the typed text first, so a value typed without leaving the box still becomes
            // SelectedColor.
            HexBox_LostFocus(sender, e);
            DialogResult = true;
        }
    }
}
