using System.Windows;
using BRAVINO.Services;
using BRAVINO.ViewModels;

namespace BRAVINO
{
    /// <summary>
    /// Start: one instance (unless the settings allow more), logging from the DEBUG setting, one
    /// MainViewModel and the main window; on exit the view model shuts down and the log closes.
    /// </summary>
    public partial class App : Application
    {
        private MainViewModel? _viewModel;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (!SingleInstanceService.TryCreateSingleInstance())
            {
                SingleInstanceService.ShowAlreadyRunningMessage();
                Shutdown();
                return;
            }
            LogService.IsEnabled = new SettingsService().Load().DebugMode;

            // The window exists before the view model queues its first ApplyFullTheme.
            var window = new MainWindow();
            MainWindow = window;
            _viewModel = new MainViewModel();
            window.DataContext = _viewModel;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _viewModel?.Shutdown();
            SingleInstanceService.ReleaseSingleInstance();
            LogService.Close();
            base.OnExit(e);
        }
    }
}
