using System;
using System.IO;

namespace DataCleaner.Core.Services;

public sealed class LoggingService
{
    private readonly string _logFilePath;
    private readonly object _sync = new();

    public LoggingService(string logFilePath)
    {
        _logFilePath = logFilePath;
    }

    public void Info(string message) => Write("INFO", message);

    public void Error(string message, Exception ex) => Write("ERROR", $"{message} {ex}");

    private void Write(string level, string message)
    {
        string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}";
        lock (_sync)
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(_logFilePath));
            if (directory is not null)
                Directory.CreateDirectory(directory);
            File.AppendAllText(_logFilePath, line);
        }
    }
}
