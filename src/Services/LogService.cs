/*
 * Appends lines in the form "timestamp [LEVEL] message" to one log file per local day under the
 * user's local application data folder. The lock serializes writes from concurrent callers, and a
 * failed write is swallowed, so a call to Log does not throw.
 */
namespace HelixPhone.Services;

public class LogService
{
    private static readonly string LogDir = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "HelixPhone", "logs");

    private readonly object _lock = new();

    public LogService()
    {
        System.IO.Directory.CreateDirectory(LogDir);
    }

    public void Log(string message, string level = "INFO")
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        try
        {
            lock (_lock)
            {
                var logFile = System.IO.Path.Combine(LogDir, $"helix_{DateTime.Now:yyyyMMdd}.log");
                System.IO.File.AppendAllText(logFile, line + Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>
    /// These helpers only choose the level tag; for example, Warn("x") writes a line ending in
    /// "[WARN] x".
    /// </summary>
    public void Error(string message) => Log(message, "ERROR");
    public void Warn(string message) => Log(message, "WARN");
    public void Debug(string message) => Log(message, "DEBUG");
}
