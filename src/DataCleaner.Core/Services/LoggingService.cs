/*
 * Appends timestamped lines, tagged INFO or ERROR, to one log file and recreates its directory on
 * every write. A lock serializes writes from threads sharing an instance. Error appends the
 * exception's full ToString text after the message.
 */
using System;
using System.IO;

namespace DataCleaner.Core.Services;

public sealed class LoggingService
{
    private readonly string _logFilePath;
    private readonly string _logDirectory;
    private readonly object _sync = new();

    public LoggingService(string logFilePath)
    {
        _logFilePath = Path.GetFullPath(logFilePath);
        _logDirectory = Path.GetDirectoryName(_logFilePath)!;
    }

    public void Info(string message) => Write("INFO", message);

    public void Error(string message, Exception ex) => Write("ERROR", $"{message} {ex}");

    private void Write(string level, string message)
    {
        string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}";
        lock (_sync)
        {
            Directory.CreateDirectory(_logDirectory);
            File.AppendAllText(_logFilePath, line);
        }
    }
}
