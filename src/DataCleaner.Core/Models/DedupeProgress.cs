/*
 * Carries a snapshot of a run's progress: stage, bytes read out of a total, temporary-file usage,
 * free disk space, merge settings and level, run and deleted file counts, and line counters. The
 * console reporter in Program prints only Stage, BytesRead and TotalBytes.
 */
namespace DataCleaner.Core.Models;

public sealed class DedupeProgress
{
    public DedupeStage Stage { get; set; }

    public ulong BytesRead { get; set; }

    public ulong TotalBytes { get; set; }

    public ulong TempBytes { get; set; }

    public ulong PeakTempBytes { get; set; }

    public string? CurrentFile { get; set; }

    public string? TempDirectoryPath { get; set; }

    public long FreeDiskBytes { get; set; }

    public string EngineLabel { get; set; } = string.Empty;

    public int MergeFanIn { get; set; }

    public int MergeLevel { get; set; }

    public int RunFilesCount { get; set; }

    public int FilesDeletedCount { get; set; }

    public ulong InputLinesProcessed { get; set; }

    public ulong UniqueLinesWritten { get; set; }

    public ulong DuplicatesFound { get; set; }
}
