using System.Windows;
using HelixPhone.Data;
using HelixPhone.Services;
using HelixPhone.ViewModels;

namespace HelixPhone;

public partial class App : Application
{
    private SipService? _sipService;
    private LogService? _logService;
    /// <summary>
    /// Shutdown can run from both Application_Exit and ProcessExit; this flag makes the second call
    /// a no-op.
    /// </summary>
    private bool _disposed;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Handle process exit (catches taskkill, console close, etc.)
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ShutdownCleanup();

        _logService = new LogService();
        _logService.Log("HelixPhone starting", "INFO");

        try
        {
            // A database failure is logged but does not stop startup, so the phone still runs
            // without history storage.
            AppDbContext.EnsureCreated();
        }
        catch (Exception ex)
        {
            _logService.Error($"Database init failed: {ex.Message}");
        }

        var settings = new SettingsService();
        var audio = new AudioService(_logService);
        var webhook = new WebhookService(settings, _logService);
        var history = new CallHistoryService(_logService);
        var recording = new CallRecordingService(settings, _logService);
        _sipService = new SipService(settings, audio, webhook, recording, _logService);

        var mainVm = new MainViewModel(_sipService, audio, webhook, history, settings, _logService);
        var window = new MainWindow();
        window.SetViewModel(mainVm);
        window.Show();

        // Runs after the window is shown, so startup work can update a visible UI.
        mainVm.InitializeOnStartup();

        _logService.Log("HelixPhone started", "INFO");
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        ShutdownCleanup();
    }

    /// <summary>
    /// Only the SIP service is disposed here; the other services are left to process teardown.
    /// </summary>
    private void ShutdownCleanup()
    {
        if (_disposed) return;
        _disposed = true;

        _logService?.Log("HelixPhone shutting down", "INFO");
        _sipService?.Dispose();
    }
}
