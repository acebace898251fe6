using System.Diagnostics;
using System.Globalization;

namespace MivaTo.Agent;

/// <summary>
/// Simple two-channel logger for the agent.
/// Writes daily log files to C:\ProgramData\MivaTo\Agent\ (always visible,
/// no registration needed). When the file cannot be written, the entry goes to the
/// Windows Event Log under the source "MivaTo Agent" (visible in Event Viewer ▸ Windows Logs ▸ Application).
/// </summary>
internal static class AppLogger
{
    private const string EventSourceName = "MivaTo Agent";

    private static readonly object _lock = new object();

    /// <summary>Daily log directory visible to all users and administrators.</summary>
    public static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "MivaTo", "Agent");

    private static readonly bool _eventLogAvailable;

    static AppLogger()
    {
        try { Directory.CreateDirectory(LogDir); } catch { }
        _eventLogAvailable = TryEnsureEventSource();
        DeleteOldLogs();
    }

    public static void Info(string message) => Write("INFO", message, EventLogEntryType.Information);
    public static void Warn(string message) => Write("WARN", message, EventLogEntryType.Warning);
    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex != null ? $"{message}: {ex}" : message, EventLogEntryType.Error);

    private static void Write(string level, string message, EventLogEntryType eventLogType)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}";
        bool fileWritten = false;

        lock (_lock)
        {
            // Daily file log - always writable as long as the exe can create C:\ProgramData\MivaTo\Agent
            try
            {
                string logPath = Path.Combine(LogDir, $"{DateTime.Now:yyyy-MM-dd}.log");
                File.AppendAllText(logPath, line + Environment.NewLine);
                fileWritten = true;
            }
            catch
            {
                // File write failed (e.g. wrong folder permissions) — Event Log will still capture it.
            }
        }

        if (!fileWritten)
            if (_eventLogAvailable)
            {
                try { EventLog.WriteEntry(EventSourceName, "[file log unavailable] " + line, eventLogType); } catch { }
            }
    }

    private static bool TryEnsureEventSource()
    {
        try
        {
            if (!EventLog.SourceExists(EventSourceName))
                EventLog.CreateEventSource(EventSourceName, "Application");
            return true;
        }
        catch { return false; }
    }

    private static void DeleteOldLogs()
    {
        try
        {
            var cutoff = DateTime.Today.AddDays(-10);
            foreach (var file in Directory.GetFiles(LogDir, "????-??-??.log"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    && date < cutoff)
                    File.Delete(file);
            }
        }
        catch { }
    }
}
