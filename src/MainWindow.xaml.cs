/*
 * Code-behind for the main window, which attaches itself to a MainViewModel whenever the
 * DataContext changes. Attach installs DrawChart as every chart callback the view model raises,
 * applies the skin and window mode, selects the model in the combo and restores a stored position.
 * DrawChart maps the view model's sample arrays onto two polylines. A 100 ms timer drives the LCD
 * readout, keys send setpoints or toggle the output, and closing stores the window position and
 * saves the settings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BRAVINO.Models;
using BRAVINO.ViewModels;

namespace BRAVINO
{
    /// <summary>
    /// The main window: readings, setpoints, output, presets, the chart and the side panel.
    /// The chart is drawn with plain WPF polylines from the view model's chart arrays.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs at Render priority for the whole life of the window; only Window_Closing stops it.
        /// </summary>
        private readonly DispatcherTimer _lcdTimer;

        /// <summary>
        /// Null until a MainViewModel is set as DataContext, which is why every handler checks it
        /// first.
        /// </summary>
        private MainViewModel? Vm => DataContext as MainViewModel;

        public MainWindow()
        {
            InitializeComponent();
            // Every DeviceModel value becomes a combo entry.
            DeviceModelBox.ItemsSource = Enum.GetValues<DeviceModel>();
            // The view model is usually assigned after construction, so attaching is deferred to
            // DataContextChanged.
            DataContextChanged += (_, _) => Attach();
            _lcdTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(100) };
            // Each tick asks the view model to refresh the LCD texts; nothing happens while no
            // view model is attached.
            _lcdTimer.Tick += (_, _) => Vm?.UpdateLcdDisplay();
            _lcdTimer.Start();
        }

        private void Attach()
        {
            var vm = Vm;
            if (vm == null) return;
            // Clearing, restyling, reskinning and new data all just redraw, because DrawChart
            // reads colours and data fresh each time.
            vm.RefreshChart = DrawChart;
            vm.ClearChartAction = DrawChart;
            vm.UpdateChartStyleAction = DrawChart;
            vm.RefreshChartSkin = DrawChart;
            vm.ApplySkinToWindow(this);
            vm.ApplyWindowMode(vm.WindowMode);
            // An RD6018 selection wins over KWR102; any other model leaves the combo empty.
            // SelectionChanged ignores this assignment because the combo has no keyboard focus
            // yet.
            DeviceModelBox.SelectedItem = vm.IsRD6018 ? DeviceModel.RD6018 : vm.IsKWR102 ? DeviceModel.KWR102 : (object?)null;
            if (!double.IsNaN(vm.WindowLeft) && !double.IsNaN(vm.WindowTop))
            {
                // A stored position off every screen is ignored.
                var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                      SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                // The window counts as visible only if a point 40 px in from the left and 20 px
                // down from the top edge, roughly on the title bar, lies inside the virtual
                // screen.
                if (screen.Contains(new Point(vm.WindowLeft + 40, vm.WindowTop + 20)))
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = vm.WindowLeft;
                    Top = vm.WindowTop;
                }
            }
            // Draws once at once; the canvas may still be zero-sized, in which case
            // ChartCanvas_SizeChanged draws again later.
            DrawChart();
        }

        private void DrawChart()
        {
            var vm = Vm;
            if (vm == null) return;
            // ActualWidth and ActualHeight are zero before layout, and then the points stay empty.
            double width = ChartCanvas.ActualWidth, height = ChartCanvas.ActualHeight;
            VoltageLine.Stroke = new SolidColorBrush(vm.VoltageColor);
            CurrentLine.Stroke = new SolidColorBrush(vm.CurrentColor);
            var voltagePoints = new PointCollection();
            var currentPoints = new PointCollection();
            // At least two samples are needed, since x divides by count - 1.
            int count = vm.ChartCount;
            if (count > 1 && width > 0 && height > 0)
            {
                double[] volts = vm.ChartVoltageScaled, amps = vm.ChartCurrentData;
                // The top of the scale is the higher of the two maxima plus 10%, and never below
                // 0.1. For example, peaks of 12 V and 3 A give a top of 13.2.
                double top = Math.Max(0.1, Math.Max(volts.Take(count).Max(), amps.Take(count).Max()) * 1.1);
                // ChartMinY is used unchanged as the bottom of the scale.
                double bottom = vm.ChartMinY;
                // At most one point per pixel column.
                int step = Math.Max(1, (int)(count / Math.Max(1, width)));
                // Example: 3000 samples on a 600 px canvas give step 5, so 600 points are drawn.
                for (int i = 0; i < count; i += step)
                {
                    // Samples spread evenly from 0 to the canvas width by index, not by time.
                    double x = i * width / (count - 1);
                    // WPF y grows downwards, hence the subtraction. With height 200, bottom 0 and
                    // top 13.2, a value of 6.6 lands at y = 100.
                    voltagePoints.Add(new Point(x, height - (volts[i] - bottom) / (top - bottom) * height));
                    currentPoints.Add(new Point(x, height - (amps[i] - bottom) / (top - bottom) * height));
                }
            }
            // New collections are assigned each time rather than edited, so each line is refreshed
            // as a whole.
            VoltageLine.Points = voltagePoints;
            CurrentLine.Points = currentPoints;
        }

        private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawChart();

        private async void VoltageInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter sends; other keys go on to the text box as normal typing.
            if (e.Key != Key.Enter || Vm == null) return;
            await Vm.SendVoltageAsync();
            e.Handled = true;
        }

        private async void CurrentInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || Vm == null) return;
            await Vm.SendCurrentAsync();
            e.Handled = true;
        }

        private void Input_FocusChanged(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            // Both flags are recomputed on every focus change, so moving focus from one input to
            // the other clears the first flag.
            Vm.VoltageInputFocused = VoltageInput.IsKeyboardFocusWithin;
            Vm.CurrentInputFocused = CurrentInput.IsKeyboardFocusWithin;
        }

        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Vm == null) return;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if ((key == Key.D0 || key == Key.NumPad0) &&
                Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                Vm.ToggleVoiceDebugPanel();
                e.Handled = true;
            }
            // Space toggles the output unless a text box is being typed in; F15 always does.
            else if (key == Key.F15 || (key == Key.Space && Keyboard.FocusedElement is not TextBox))
            {
                // Handled is set before the await, because once the handler yields, routing of
                // this key continues without it.
                e.Handled = true;
                await Vm.ToggleOutputHotkeyAsync();
            }
        }

        private void DeviceModelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The keyboard-focus test lets only a user's choice change the model, not the
            // programmatic selection made in Attach.
            if (Vm != null && DeviceModelBox.SelectedItem is DeviceModel model && DeviceModelBox.IsKeyboardFocusWithin)
                Vm.SetDeviceModel(model);
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            var settings = new SettingsWindow { Owner = this, DataContext = Vm };
            // The dialog gets the same view model and skin as the main window, so its edits act on
            // the same state.
            Vm.ApplySkinToWindow(settings);
            settings.ShowDialog();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Stopped first, so no LCD tick runs while the window is going away.
            _lcdTimer.Stop();
            // A maximized or minimized window saves neither its position nor the settings here.
            if (Vm == null || WindowState != WindowState.Normal) return;
            Vm.WindowLeft = Left;
            Vm.WindowTop = Top;
            Vm.SaveSettings();
        }
    }
}
