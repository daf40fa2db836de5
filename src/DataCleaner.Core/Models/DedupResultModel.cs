/*
 * Holds the outcome of one run: line and byte counts, elapsed time, whether it was cancelled, an
 * error message, peak temporary bytes and an engine name.
 */
using System;

namespace DataCleaner.Core.Models;

public sealed class DedupResultModel
{
    public ulong InputLines { get; set; }

    public ulong UniqueLines { get; set; }

    public ulong DuplicateLines { get; set; }

    public ulong BytesRead { get; set; }

    public ulong BytesWritten { get; set; }

    public TimeSpan Elapsed { get; set; }

    public bool Cancelled { get; set; }

    public string? SanitizedErrorMessage { get; set; }

    public ulong PeakTempBytes { get; set; }

    public string EngineName { get; set; } = string.Empty;
}
