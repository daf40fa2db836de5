/*
 * Removes duplicate lines across one or more text files using an external merge sort, so the input
 * never has to fit in memory at once. Lines are trimmed and filtered, then normalized: keys are
 * lowercased invariantly when matching is case-insensitive. They are buffered until an estimated
 * memory budget is spent, sorted by ordinal key and written to temp run files as length-prefixed
 * UTF-8 records. The runs are merged in groups of at most the fan-in, level by level, through a
 * priority queue until no more than the fan-in remain. A final merge writes each distinct key once
 * to a .tmp file, which then replaces the output. RunAsync fixes the call order and shares one
 * mutable DedupeProgress and one temp-byte tracker with every stage; drained run files are deleted
 * as soon as they are consumed, and finally blocks remove whatever is left.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DataCleaner.Core.Models;
using DataCleaner.Core.Utilities;

namespace DataCleaner.Core.Services;

/// <summary>
/// Holds no state besides the logger; everything for one run (temp directory, run list, progress
/// object, tracker) is created inside RunAsync and passed down as arguments.
/// </summary>
internal sealed class ManagedDedupService
{
    /// <summary>
    /// 4 MiB buffer used for every FileStream, the input StreamReader, the output StreamWriter and
    /// each RunCursor.
    /// </summary>
    private const int DefaultBufferSize = 4 * 1024 * 1024;
    /// <summary>
    /// Fixed bytes EstimateRecordSize adds per record on top of two bytes per char of both strings.
    /// </summary>
    private const int RunRecordOverhead = 64;
    /// <summary>
    /// Floor for the run buffer budget, so a MemoryBudgetMegabytes of 0, negative, or 2 (2 MiB)
    /// still yields 4 MiB.
    /// </summary>
    private const long MinBufferBudgetBytes = 4 * 1024 * 1024;

    private readonly LoggingService _logging;

    public ManagedDedupService(LoggingService logging)
    {
        _logging = logging;
    }

    /// <summary>
    /// Cancellation that surfaces as OperationCanceledException is turned into a normal result with
    /// Cancelled set and zeroed counts. Any other exception is logged and rethrown. In every
    /// outcome the finally block removes leftover run files and the temp directory.
    /// </summary>
    public async Task<DedupResultModel> RunAsync(DedupJob job, IProgress<DedupeProgress>? progress, CancellationToken cancellationToken)
    {
        DateTimeOffset start = DateTimeOffset.UtcNow;

        // ── Maximize LOH space before any large allocations ──
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        // CompactOnce applies only to the next blocking full collection, which is this forced,
        // blocking, compacting one, after which the setting resets by itself.
        GC.Collect(2, GCCollectionMode.Forced, true, true);

        // One progress instance is mutated in place and reported again and again, so a consumer
        // reading it later sees the latest values rather than a snapshot. MergeFanIn is clamped to
        // at least 2 the same way MergeRunsAsync clamps it.
        DedupeProgress progressState = new()
        {
            Stage = DedupeStage.Preparing,
            BytesRead = 0,
            TotalBytes = 0,
            TempBytes = 0,
            CurrentFile = null,
            EngineLabel = "ManagedExternalSort",
            MergeFanIn = Math.Max(2, job.MergeFanIn)
        };

        // Stays null until a directory is prepared, so the finally block deletes a directory only
        // when one was created for this call.
        string? tempDirectory = null;
        // Filled by GenerateRunsAsync as each run is written, so the outer finally can delete them
        // even if generation fails partway.
        List<string> runFiles = new();

        try
        {
            // ── Validate and resolve encoding before any I/O ──
            ValidateJob(job);
            // Must run before generation: the encoding chosen here is used to read every input and
            // to write the final output.
            ResolveEncoding(job);

            tempDirectory = PrepareTempDirectory(job.TempDirectory);

            _logging.Info("=== Deduplication started (external sort) ===");
            _logging.Info($"ENGINE_SELECTED: ManagedExternalSort fanIn={progressState.MergeFanIn} memBudget={job.MemoryBudgetMegabytes}MB");
            LogJob(job, tempDirectory);

            // Only files that exist now are summed; missing ones add 0 and are skipped during
            // generation.
            progressState.TotalBytes = CalculateTotalBytes(job);
            progressState.TempDirectoryPath = tempDirectory;
            // -1 means the free space could not be determined.
            progressState.FreeDiskBytes = GetFreeDiskBytes(tempDirectory);
            progress?.Report(progressState);

            // Stage is set before the call because GenerateRunsAsync reports progress itself and
            // those reports should already say GeneratingRuns.
            progressState.Stage = DedupeStage.GeneratingRuns;
            (RunStatistics generationStats, ulong currentTempBytes) = await GenerateRunsAsync(job, tempDirectory, runFiles, progressState, progress, cancellationToken).ConfigureAwait(false);

            progressState.Stage = DedupeStage.MergingRuns;
            progress?.Report(progressState);
            // The generation byte count keeps BytesRead pinned at its final value during merging,
            // and the summed run sizes seed the temp tracker.
            MergeStatistics mergeStats = await MergeRunsAsync(job, tempDirectory, runFiles, generationStats.BytesRead, currentTempBytes, progressState, progress, cancellationToken).ConfigureAwait(false);

            // A cancellation requested after the last ThrowIfCancellationRequested does not throw;
            // the output has already been renamed, so counts are kept but the result is flagged
            // Cancelled.
            progressState.Stage = cancellationToken.IsCancellationRequested ? DedupeStage.Cancelled : DedupeStage.Completed;
            progress?.Report(progressState);

            DedupResultModel result = new()
            {
                InputLines = generationStats.InputLines,
                UniqueLines = mergeStats.UniqueLines,
                DuplicateLines = mergeStats.DuplicateLines,
                BytesRead = generationStats.BytesRead,
                BytesWritten = mergeStats.BytesWritten,
                Elapsed = DateTimeOffset.UtcNow - start,
                Cancelled = cancellationToken.IsCancellationRequested,
                SanitizedErrorMessage = null,
                PeakTempBytes = mergeStats.PeakTempBytes,
                EngineName = "ManagedExternalSort"
            };

            _logging.Info($"=== Deduplication completed in {result.Elapsed.TotalSeconds:F2}s ===");
            _logging.Info($"Input lines: {result.InputLines:N0}");
            _logging.Info($"Unique lines: {result.UniqueLines:N0}");
            _logging.Info($"Duplicates removed: {result.DuplicateLines:N0}");
            _logging.Info($"Bytes read: {result.BytesRead:N0}, Bytes written: {result.BytesWritten:N0}");
            _logging.Info($"Temp usage peak: {mergeStats.PeakTempBytes:N0} bytes");

            return result;
        }
        catch (OperationCanceledException)
        {
            // Also catches TaskCanceledException, which derives from OperationCanceledException;
            // the caller gets a result, not an exception.
            progressState.Stage = DedupeStage.Cancelled;
            progress?.Report(progressState);

            DedupResultModel result = new()
            {
                InputLines = 0,
                UniqueLines = 0,
                DuplicateLines = 0,
                BytesRead = 0,
                BytesWritten = 0,
                Elapsed = DateTimeOffset.UtcNow - start,
                Cancelled = true,
                SanitizedErrorMessage = null
            };

            _logging.Info("Deduplication cancelled by user.");
            return result;
        }
        catch (Exception ex)
        {
            // Reports Failed and logs, then rethrows with the original stack trace; the finally
            // block still runs first.
            progressState.Stage = DedupeStage.Failed;
            progress?.Report(progressState);

            DedupResultModel result = new()
            {
                InputLines = 0,
                UniqueLines = 0,
                DuplicateLines = 0,
                BytesRead = 0,
                BytesWritten = 0,
                Elapsed = DateTimeOffset.UtcNow - start,
                Cancelled = false,
                SanitizedErrorMessage = ex.Message
            };

            _logging.Error("Managed deduplication failed.", ex);
            throw;
        }
        finally
        {
            // Forced cleanup of run files, also in the cancel/error path
            foreach (var runFile in runFiles)
            {
                // Most run files were already deleted by the merge; SafeDelete checks existence
                // and swallows errors, so one locked file does not stop the rest.
                SafeDelete(runFile);
            }

            if (tempDirectory is not null)
            {
                // Recursive delete of whatever PrepareTempDirectory returned; errors are ignored.
                SafeDeleteDirectory(tempDirectory);
            }

            // Reporting zero temp bytes last means the final report shows no temp usage in the
            // success, cancel and failure paths alike.
            progressState.TempBytes = 0;
            progress?.Report(progressState);
        }
    }

    /// <summary>
    /// Checks only that inputs and an output path are given; inputs that do not exist are tolerated
    /// and skipped later.
    /// </summary>
    private static void ValidateJob(DedupJob job)
    {
        if (job.InputFiles.Count == 0)
        {
            throw new InvalidOperationException("At least one input file is required.");
        }

        if (string.IsNullOrWhiteSpace(job.OutputFile))
        {
            throw new InvalidOperationException("Output file path is required.");
        }
    }

    /// <summary>
    /// An explicit option is mapped by DedupJob.ResolveEncoding, and if that yields null the job
    /// keeps its existing Encoding. Auto probes only the first existing input and applies the
    /// result to all of them, though the StreamReader may still switch encodings when a file starts
    /// with a byte order mark.
    /// </summary>
    private void ResolveEncoding(DedupJob job)
    {
        if (job.EncodingOption != EncodingOption.Auto)
        {
            var resolved = DedupJob.ResolveEncoding(job.EncodingOption);
            if (resolved is not null)
            {
                job.Encoding = resolved;
                _logging.Info($"ENCODING: {job.EncodingOption} → {resolved.EncodingName}");
            }

            return;
        }

        // Auto: detect from first existing input file
        string? firstFile = null;
        // List order decides which file is probed.
        foreach (string file in job.InputFiles)
        {
            if (File.Exists(file))
            {
                firstFile = file;
                break;
            }
        }

        if (firstFile is null)
        {
            _logging.Info("ENCODING: Auto → UTF-8 (no input files found for detection)");
            // BOM-less UTF-8 fallback; with no existing inputs, generation skips every file and
            // the output ends up empty.
            job.Encoding = new UTF8Encoding(false);
            return;
        }

        var (encoding, label) = EncodingDetector.Detect(firstFile);
        job.Encoding = encoding;
        _logging.Info($"ENCODING: Auto-detected from {Path.GetFileName(firstFile)} → {label} ({encoding.EncodingName})");
    }

    /// <summary>
    /// A custom root gets a fresh dedup_&lt;guid&gt; subfolder per call. Otherwise a fixed folder
    /// under LocalApplicationData is returned, the same path for every call; run and merge file
    /// names carry their own GUIDs.
    /// </summary>
    private static string PrepareTempDirectory(string? customTempDirectory)
    {
        if (!string.IsNullOrWhiteSpace(customTempDirectory))
        {
            string runDirectory = Path.Combine(customTempDirectory, $"dedup_{Guid.NewGuid():N}");
            Directory.CreateDirectory(runDirectory);
            return runDirectory;
        }

        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataCleaner", "temp");
        Directory.CreateDirectory(baseDir);
        return baseDir;
    }

    /// <summary>
    /// Relative paths are logged as resolved by GetFullPath against the current directory, numbered
    /// from 1.
    /// </summary>
    private void LogJob(DedupJob job, string tempDirectory)
    {
        _logging.Info("Output file: " + Path.GetFullPath(job.OutputFile));
        _logging.Info("Temp directory: " + tempDirectory);
        _logging.Info($"Case sensitive: {job.CaseSensitive}");
        _logging.Info($"Trim whitespace: {job.TrimWhitespace}");
        _logging.Info($"Ignore empty lines: {job.IgnoreEmptyLines}");
        _logging.Info($"Memory budget: {job.MemoryBudgetMegabytes} MB");
        _logging.Info($"Input files: {job.InputFiles.Count}");

        for (int i = 0; i < job.InputFiles.Count; i++)
        {
            string path = Path.GetFullPath(job.InputFiles[i]);
            _logging.Info($"  [{i + 1}] {path}");
        }
    }

    /// <summary>
    /// Sums on-disk sizes, BOMs included, as the TotalBytes figure that BytesRead is compared
    /// against.
    /// </summary>
    private static ulong CalculateTotalBytes(DedupJob job)
    {
        ulong total = 0;
        foreach (string file in job.InputFiles)
        {
            if (File.Exists(file))
            {
                FileInfo info = new(file);
                total += (ulong)info.Length;
            }
        }

        return total;
    }

    /// <summary>
    /// Reads inputs in order and collects records until their estimated size uses up 90% of the
    /// budget, then sorts and writes them as a run. For example, 256 MB gives 268,435,456 budget
    /// bytes and a target of 268,435,456 − 26,843,545 = 241,591,911. Runs are always written as
    /// BOM-less UTF-8, whatever the job encoding is, and the merge reads them with the same
    /// settings.
    /// </summary>
    private async Task<(RunStatistics Stats, ulong TotalTempBytes)> GenerateRunsAsync(
        DedupJob job,
        string tempDirectory,
        List<string> runFiles,
        DedupeProgress progressState,
        IProgress<DedupeProgress>? progress,
        CancellationToken cancellationToken)
    {
        RunStatistics stats = new();
        ulong tempBytes = 0;
        long bufferBudgetBytes = Math.Max(MinBufferBudgetBytes, (long)job.MemoryBudgetMegabytes * 1024L * 1024L);
        long targetBytes = bufferBudgetBytes - (bufferBudgetBytes / 10); // 10% encoding overhead margin

        // One list is reused for every run; Clear keeps its grown capacity.
        List<LineRecord> records = new(1024);
        // Used only for the lowercase scratch buffer in TryNormalize.
        ArrayPool<char> pool = ArrayPool<char>.Shared;

        // Shared UTF-8 encoding for run file serialization
        var runEncoding = new UTF8Encoding(false);

        // Records are not flushed at file boundaries, so one run may hold lines from several input
        // files.
        foreach (string inputFile in job.InputFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A missing file is logged and skipped rather than failing the job.
            if (!File.Exists(inputFile))
            {
                _logging.Info("Skipping missing file: " + inputFile);
                continue;
            }

            progressState.CurrentFile = inputFile;
            _logging.Info("Reading: " + inputFile);
            progress?.Report(progressState);

            using FileStream stream = new(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultBufferSize, FileOptions.SequentialScan);
            using StreamReader reader = new(stream, job.Encoding, detectEncodingFromByteOrderMarks: true, bufferSize: DefaultBufferSize, leaveOpen: false);

            string? rawLine;
            // ReadLineAsync strips the \r\n, \n or \r terminator, so rawLine never includes it.
            while ((rawLine = await reader.ReadLineAsync().ConfigureAwait(false)) is not null)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Counts every line read, skipped ones too, so the every-10,000 progress checks
                // follow the total line count.
                stats.InputLines++;
                // With TrimWhitespace a whitespace-only line counts as empty; otherwise only a
                // zero-length line does. Such lines add a flat 2 to BytesRead for the terminator,
                // not their own length.
                if (job.IgnoreEmptyLines && (job.TrimWhitespace ? string.IsNullOrWhiteSpace(rawLine) : string.IsNullOrEmpty(rawLine)))
                {
                    // Progress is reported every 10000 input lines, also
                    // for skipped empty lines
                    stats.BytesRead += 2;
                    progressState.BytesRead = stats.BytesRead;
                    if (stats.InputLines % 10000 == 0)
                    {
                        progress?.Report(progressState);
                    }

                    continue;
                }

                // Count line bytes before filters so BytesRead
                // reflects real file progress
                stats.BytesRead += (ulong)(rawLine.Length + 2);
                // The sum just added is UTF-16 chars plus 2 per line, for example "abc" adds 5, so
                // it tracks the real file size closely only for one-byte-per-char text with
                // two-byte line endings.
                progressState.BytesRead = stats.BytesRead;
                progressState.InputLinesProcessed = stats.InputLines;

                // MaxLineLength filter
                if (job.MaxLineLength > 0 && rawLine.Length > job.MaxLineLength)
                {
                    _logging.Info($"WARN: Skipping oversized line {stats.InputLines:N0} in {Path.GetFileName(inputFile)} — length {rawLine.Length:N0} chars exceeds limit {job.MaxLineLength:N0}");
                    if (stats.InputLines % 10000 == 0)
                    {
                        progress?.Report(progressState);
                    }

                    continue;
                }

                // Unlike the other skips, a rejection here reports progress immediately rather
                // than every 10,000 lines.
                if (!TryNormalize(rawLine, job, pool, out string normalized, out string output))
                {
                    progress?.Report(progressState);
                    continue;
                }

                LineRecord record = new(Normalized: normalized, Output: output);
                records.Add(record);
                // For example, a 10-char line costs 10·2 + 10·2 + 64 = 104 bytes of budget.
                targetBytes -= EstimateRecordSize(record);

                // The check follows each Add, so a run overshoots the 90% target by at most one
                // record.
                if (targetBytes <= 0)
                {
                    // WriteRunAsync sorts the list in place before writing it.
                    string path = await WriteRunAsync(records, tempDirectory, runEncoding, cancellationToken).ConfigureAwait(false);
                    // Temp accounting uses the real file size, not the in-memory estimate.
                    ulong fileSize = (ulong)new FileInfo(path).Length;
                    tempBytes += fileSize;
                    runFiles.Add(path);
                    _logging.Info($"Created run #{runFiles.Count}: {path}");
                    progressState.RunFilesCount = runFiles.Count;
                    records.Clear();
                    // Reset to the same 90% target used initially.
                    targetBytes = bufferBudgetBytes - (bufferBudgetBytes / 10);
                }

                if (stats.InputLines % 10000 == 0)
                {
                    progress?.Report(progressState);
                }
            }
        }

        // Leftover records form the last run. If no line survived the filters there are no runs at
        // all, and the merge writes an empty output.
        if (records.Count > 0)
        {
            string path = await WriteRunAsync(records, tempDirectory, runEncoding, cancellationToken).ConfigureAwait(false);
            ulong fileSize = (ulong)new FileInfo(path).Length;
            tempBytes += fileSize;
            runFiles.Add(path);
            _logging.Info($"Created final run #{runFiles.Count}: {path}");
            progressState.RunFilesCount = runFiles.Count;
            records.Clear();
        }

        // The total run size becomes the temp tracker's starting value in MergeRunsAsync.
        return (stats, tempBytes);
    }

    /// <summary>
    /// Two bytes per UTF-16 char for both strings plus the fixed overhead. In case-sensitive mode
    /// both are the same string but are still counted twice; "Hello" costs 5·2 + 5·2 + 64 = 84.
    /// </summary>
    private static int EstimateRecordSize(LineRecord record)
    {
        return record.Normalized.Length * 2 + record.Output.Length * 2 + RunRecordOverhead;
    }

    /// <summary>
    /// Sorts by ordinal key, then writes each Output as a 4-byte little-endian Int32 byte count
    /// followed by its encoded bytes. Normalized is not stored, since RunCursor rebuilds it from
    /// Output. List.Sort is unstable, so among case variants sharing a key, which one comes first
    /// is not fixed.
    /// </summary>
    private async Task<string> WriteRunAsync(List<LineRecord> records, string tempDirectory, Encoding encoding, CancellationToken cancellationToken)
    {
        records.Sort(_recordComparison);

        // GUID names keep runs from colliding in the shared default temp folder.
        string runPath = Path.Combine(tempDirectory, $"run_{Guid.NewGuid():N}.bin");
        using FileStream stream = new(runPath, FileMode.Create, FileAccess.Write, FileShare.None, DefaultBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using BinaryWriter writer = new(stream, encoding, leaveOpen: false);

        // Grows only and is reused across records; the 512-byte minimum avoids many tiny
        // reallocations.
        byte[] encodingBuffer = Array.Empty<byte>();
        foreach (LineRecord record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Grow encoding buffer if needed
            int maxByteCount = encoding.GetMaxByteCount(record.Output.Length);
            // For UTF-8, GetMaxByteCount(n) is (n + 1)·3, so a 100-char line needs room for 303
            // bytes.
            if (encodingBuffer.Length < maxByteCount)
            {
                encodingBuffer = new byte[Math.Max(maxByteCount, 512)];
            }

            int encodedByteCount = encoding.GetBytes(record.Output, 0, record.Output.Length, encodingBuffer, 0);
            // RunCursor reads this prefix back with ReadInt32.
            writer.Write(encodedByteCount);
            writer.Write(encodingBuffer, 0, encodedByteCount);
        }

        // Flushes BinaryWriter into the stream and then the stream itself, so the file length is
        // final when the caller measures it.
        writer.Flush();
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        return runPath;
    }

    /// <summary>
    /// Merges runs level by level until at most fanIn files remain, then runs a final deduplicating
    /// pass into &lt;output&gt;.tmp and renames it over the output. Every temp file it creates or
    /// consumes is tracked so its finally block can delete it, including the temp directory.
    /// </summary>
    private async Task<MergeStatistics> MergeRunsAsync(
        DedupJob job,
        string tempDirectory,
        List<string> runFiles,
        ulong bytesReadSoFar,
        ulong initialTempBytes,
        DedupeProgress progressState,
        IProgress<DedupeProgress>? progress,
        CancellationToken cancellationToken)
    {
        MergeStatistics stats = new();
        // Same BOM-less UTF-8 settings the runs were written with.
        var runEncoding = new UTF8Encoding(false);
        // Starts from the total run size; Add counts each new merged file and Remove subtracts a
        // file's size before it is deleted.
        TempBytesTracker tempTracker = new(initialTempBytes);
        // A fan-in of 0 or 1 becomes 2, so every pass shrinks the file count.
        int fanIn = Math.Max(2, job.MergeFanIn);

        // Ensure output directory exists
        string? outputDirectory = Path.GetDirectoryName(job.OutputFile);
        // A bare file name gives an empty directory name, which is skipped.
        if (!string.IsNullOrWhiteSpace(outputDirectory) && !Directory.Exists(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        // The output is built under a .tmp name and renamed only after a complete merge; a stale
        // .tmp from an earlier run is removed first.
        string tempOutputPath = job.OutputFile + ".tmp";
        if (File.Exists(tempOutputPath))
            File.Delete(tempOutputPath);

        // ── Track all temp/merged files so cleanup works ──
        var allTempFiles = new HashSet<string>(runFiles, StringComparer.Ordinal);

        try
        {
            // A copy, so passes never mutate runFiles, which RunAsync's finally still uses for
            // cleanup.
            var currentLevel = new List<string>(runFiles);
            int mergeLevel = 0;

            // ── Multi-pass merge — termination invariant ──
            // Continues while more than fanIn input files exist.
            // When only fanIn or fewer remain, the final direct
            // output pass runs. No recursion, no alternating sizes.
            while (currentLevel.Count > fanIn)
            {
                cancellationToken.ThrowIfCancellationRequested();

                mergeLevel++;
                // Capacity is ceil(count / fanIn): 10 files at fanIn 4 give 3 next-level files (4
                // + 4 + 2).
                var nextLevel = new List<string>((currentLevel.Count + fanIn - 1) / fanIn);

                _logging.Info($"MERGE_LEVEL_START: level={mergeLevel} files={currentLevel.Count} fanIn={fanIn}");

                int groupIndex = 0;
                // For example, 17 runs at fanIn 4 become groups 4,4,4,4,1, giving 5 files; the
                // next level gives groups 4,1, leaving 2 files for the final merge.
                for (int i = 0; i < currentLevel.Count; i += fanIn)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Only the last group can be smaller than fanIn.
                    int count = Math.Min(fanIn, currentLevel.Count - i);

                    // ── Single-file pass-through ──
                    // No rewrite. File passes unchanged to next level.
                    if (count == 1)
                    {
                        nextLevel.Add(currentLevel[i]);
                        continue;
                    }

                    // ── Bounded group merge ──
                    var group = currentLevel.GetRange(i, count);
                    // Intermediate merges keep duplicates; inputs are deleted inside as they are
                    // drained.
                    var mergedPath = await MergeGroupIntoBinaryAsync(
                        group, tempDirectory, runEncoding, job.CaseSensitive,
                        tempTracker, allTempFiles, mergeLevel, groupIndex++,
                        cancellationToken).ConfigureAwait(false);

                    // Counted after the group finishes, when its inputs are already subtracted.
                    tempTracker.Add((ulong)new FileInfo(mergedPath).Length);
                    // Registered so it is deleted if any later step fails.
                    allTempFiles.Add(mergedPath);

                    nextLevel.Add(mergedPath);
                    progressState.TempBytes = tempTracker.Current;
                    progressState.PeakTempBytes = tempTracker.Peak;
                    // The number of temp files still tracked, which shrinks as inputs are
                    // consumed.
                    progressState.RunFilesCount = allTempFiles.Count;
                    progressState.MergeLevel = mergeLevel;
                    progressState.FilesDeletedCount = tempTracker.FilesDeleted;
                    // Free space is sampled once per group.
                    progressState.FreeDiskBytes = GetFreeDiskBytes(tempDirectory);

                    // Report temp stats explicitly so UI reflects current/peak immediately
                    _logging.Info($"TEMP_BYTES_CURRENT={tempTracker.Current:N0} TEMP_BYTES_PEAK={tempTracker.Peak:N0}");
                    progress?.Report(progressState);
                }

                currentLevel = nextLevel;
                _logging.Info($"MERGE_LEVEL_FINISH: level={mergeLevel} remaining_files={currentLevel.Count} " +
                              $"temp={tempTracker.Current:N0} bytes");
            }

            // ── Total input bytes before the final direct merge ──
            long totalInputBytes = currentLevel.Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
            // Files whose size cannot be read count as 0 in the total, which only affects this log
            // line.
            _logging.Info($"FINAL_DIRECT_OUTPUT_MERGE_START: files={currentLevel.Count} total_input_bytes={totalInputBytes:N0}");

            // Final output is written directly to .tmp,
            // no binary .bin → text conversion.
            using (var outputStream = new FileStream(tempOutputPath, FileMode.Create, FileAccess.Write, FileShare.None, DefaultBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
            using (var writer = new StreamWriter(outputStream, job.Encoding, bufferSize: DefaultBufferSize, leaveOpen: false))
            {
                // With no runs at all neither branch runs and the output is an empty file.
                if (currentLevel.Count == 1)
                {
                    // Single file remaining — direct write (no k-way merge needed)
                    await FinalPassSingleFileAsync(
                        currentLevel[0], writer, runEncoding, job, stats,
                        tempTracker, allTempFiles,
                        progressState, bytesReadSoFar, progress, cancellationToken).ConfigureAwait(false);
                }
                else if (currentLevel.Count > 1)
                {
                    await FinalPassKWayAsync(
                        currentLevel, writer, runEncoding, job.CaseSensitive,
                        stats, tempTracker, allTempFiles,
                        mergeLevel,
                        progressState, bytesReadSoFar, progress,
                        cancellationToken).ConfigureAwait(false);
                }

                // Flushes before the writer is disposed and before the rename.
                await writer.FlushAsync().ConfigureAwait(false);

                // Report final merge completion with accurate temp stats
                progressState.TempBytes = tempTracker.Current;
                progressState.PeakTempBytes = tempTracker.Peak;
                progressState.RunFilesCount = allTempFiles.Count;
                progressState.FilesDeletedCount = tempTracker.FilesDeleted;
                _logging.Info($"FINAL_DIRECT_OUTPUT_MERGE_FINISH: unique={stats.UniqueLines:N0} dupes={stats.DuplicateLines:N0}");
                _logging.Info($"TEMP_BYTES_CURRENT={tempTracker.Current:N0} TEMP_BYTES_PEAK={tempTracker.Peak:N0}");
                progress?.Report(progressState);
            }

            // Rename to final output
            if (File.Exists(job.OutputFile))
                File.Delete(job.OutputFile);
            // Deletes first because File.Move without an overwrite flag throws when the
            // destination exists.
            File.Move(tempOutputPath, job.OutputFile);
        }
        finally
        {
            // Clean up every temp/merge file
            foreach (string temp in allTempFiles)
            {
                // SafeDelete ignores files already removed during the merge.
                SafeDelete(temp);
            }

            // After a successful Move the .tmp is gone; on failure this removes the partial
            // output.
            SafeDelete(tempOutputPath);

            // RunAsync's finally tries the same directory again, which is harmless because
            // existence is checked.
            SafeDeleteDirectory(tempDirectory);
            progressState.TempBytes = 0;
            progress?.Report(progressState);
        }

        // Reached only when nothing threw.
        stats.PeakTempBytes = tempTracker.Peak;
        return stats;
    }

    /// <summary>
    /// DIRECT FINAL OUTPUT: Single file remaining at last level.
    /// Read sorted records, write unique lines directly to output.
    /// No binary merge needed — single file is already sorted.
    /// </summary>
    private async Task FinalPassSingleFileAsync(
        string runFile,
        StreamWriter writer,
        Encoding encoding,
        DedupJob job,
        MergeStatistics stats,
        TempBytesTracker tempTracker,
        HashSet<string> allTempFiles,
        DedupeProgress progressState,
        ulong bytesReadSoFar,
        IProgress<DedupeProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Null rather than empty, so the first record is always written even when its key is an
        // empty string.
        string? lastWritten = null;

        try
        {
            // The file is a run or merge output, so records arrive in ordinal key order.
            using var cursor = new RunCursor(runFile, encoding, job.CaseSensitive, cancellationToken);

            while (cursor.TryReadNext(out var record))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Ordinal comparison on the normalized value
                bool writeToOutput = false;
                if (lastWritten is null)
                {
                    writeToOutput = true;
                }
                else
                {
                    // Equal keys are adjacent in sorted input, so comparing only with the last
                    // written key finds every duplicate: "Apple", "APPLE", "apple" without case
                    // sensitivity all share "apple", so the first is written and the other two are
                    // counted as duplicates.
                    if (!string.Equals(lastWritten, record.Normalized, StringComparison.Ordinal))
                    {
                        writeToOutput = true;
                    }
                }

                if (writeToOutput)
                {
                    await writer.WriteLineAsync(record.Output).ConfigureAwait(false);
                    stats.UniqueLines++;
                    // BytesWritten below counts encoded bytes in the job encoding plus 2 per line
                    // for the terminator.
                    lastWritten = record.Normalized;

                    // Track bytes written
                    stats.BytesWritten += (ulong)(job.Encoding.GetByteCount(record.Output) + 2);
                }
                else
                {
                    stats.DuplicateLines++;
                }

                // Progress reporting
                if ((stats.UniqueLines + stats.DuplicateLines) % 5000 == 0)
                {
                    // Runs once every 5,000 records; BytesRead stays at the generation total.
                    progressState.BytesRead = bytesReadSoFar;
                    progressState.TempBytes = tempTracker.Current;
                    progressState.PeakTempBytes = tempTracker.Peak;
                    progressState.UniqueLinesWritten = stats.UniqueLines;
                    progressState.DuplicatesFound = stats.DuplicateLines;
                    progress?.Report(progressState);
                }
            }
        }
        finally
        {
            // Clean up the single run file after consumption
            tempTracker.Remove(runFile);
            // The tracker must stat the file before this delete; reversing the order would leave
            // Current too high.
            SafeDeleteWithLog(runFile);
            // Dropped from the set so the caller's finally does not try to delete it again.
            allTempFiles.Remove(runFile);
        }
    }

    /// <summary>
    /// Final-level k-way merge directly to output file.
    /// </summary>
    private async Task FinalPassKWayAsync(
        IReadOnlyList<string> inputFiles,
        StreamWriter writer,
        Encoding encoding,
        bool caseSensitive,
        MergeStatistics stats,
        TempBytesTracker tempTracker,
        HashSet<string> allTempFiles,
        int mergeLevel,
        DedupeProgress progressState,
        ulong bytesReadSoFar,
        IProgress<DedupeProgress>? progress,
        CancellationToken cancellationToken)
    {
        _logging.Info($"MERGE_GROUP_START: level={mergeLevel} group=FINAL_DIRECT files={inputFiles.Count}");

        // Every cursor is kept, even ones already disposed, so the finally can dispose them all;
        // Dispose is idempotent.
        List<RunCursor> cursors = new(inputFiles.Count);
        // Min-heap on ordinal key, matching the run sort order; PriorityQueue does not order equal
        // priorities, so which file's copy of a key comes first is not fixed.
        PriorityQueue<RunCursor, string> heap = new(Comparer<string>.Create((a, b) => string.CompareOrdinal(a, b)));

        try
        {
            foreach (string path in inputFiles)
            {
                var cursor = new RunCursor(path, encoding, caseSensitive, cancellationToken);
                // Each cursor is primed with its first record before entering the heap; a file
                // with no records is released and deleted right away.
                if (cursor.TryReadNext(out var record))
                {
                    cursor.Current = record;
                    heap.Enqueue(cursor, record.Normalized);
                }
                else
                {
                    cursor.Dispose();
                    tempTracker.Remove(path);
                    SafeDeleteWithLog(path);
                    allTempFiles.Remove(path);
                }
                cursors.Add(cursor);
            }

            string? lastWritten = null;

            // The smallest key is taken from the heap, then written or counted as a duplicate, and
            // its cursor is refilled. Each input is sorted, so equal keys from all files come out
            // together and the last-written check removes duplicates across files.
            while (heap.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // TryDequeue can fail only on an empty heap, which the loop condition already
                // rules out.
                if (!heap.TryDequeue(out var cursor, out _))
                    break;

                var current = cursor.Current;
                if (lastWritten is null || !string.Equals(lastWritten, current.Normalized, StringComparison.Ordinal))
                {
                    // Write directly in final format
                    await writer.WriteLineAsync(current.Output).ConfigureAwait(false);
                    stats.UniqueLines++;
                    lastWritten = current.Normalized;
                    // Counted with the run encoding here, not the job encoding.
                    stats.BytesWritten += (ulong)(encoding.GetByteCount(current.Output) + 2);
                }
                else
                {
                    stats.DuplicateLines++;
                }

                if (cursor.TryReadNext(out var next))
                {
                    cursor.Current = next;
                    heap.Enqueue(cursor, next.Normalized);
                }
                else
                {
                    // Use the run file path for temp/deletion tracking
                    string runPath = cursor.FilePath;
                    cursor.Dispose();
                    // Same order as the single-file pass: measure with the tracker, then delete.
                    tempTracker.Remove(runPath);
                    SafeDeleteWithLog(runPath);
                    allTempFiles.Remove(runPath);
                }

                // Once every 5,000 records, as in the single-file pass.
                if ((stats.UniqueLines + stats.DuplicateLines) % 5000 == 0)
                {
                    progressState.BytesRead = bytesReadSoFar;
                    progressState.TempBytes = tempTracker.Current;
                    progressState.PeakTempBytes = tempTracker.Peak;
                    progressState.RunFilesCount = allTempFiles.Count;
                    progressState.FilesDeletedCount = tempTracker.FilesDeleted;
                    progressState.UniqueLinesWritten = stats.UniqueLines;
                    progressState.DuplicatesFound = stats.DuplicateLines;
                    progress?.Report(progressState);
                }
            }
        }
        finally
        {
            foreach (var cursor in cursors)
                cursor.Dispose();
        }
    }

    /// <summary>
    /// Bounded group merge → binary .bin file.
    /// Returns binary path (not converted to text).
    /// </summary>
    private async Task<string> MergeGroupIntoBinaryAsync(
        IReadOnlyList<string> inputFiles,
        string tempDirectory,
        Encoding encoding,
        bool caseSensitive,
        TempBytesTracker tempTracker,
        HashSet<string> allTempFiles,
        int mergeLevel,
        int groupIndex,
        CancellationToken cancellationToken)
    {
        // Track input bytes for this merge group
        long totalInputBytes = inputFiles.Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
        // Unreadable sizes count as 0 in this logged total.
        _logging.Info($"MERGE_GROUP_START: level={mergeLevel} group={groupIndex} files={inputFiles.Count} total_input_bytes={totalInputBytes:N0}");

        // A GUID name, so merge outputs never collide with runs or with each other.
        var mergedPath = Path.Combine(tempDirectory, $"merged_{Guid.NewGuid():N}.bin");
        List<RunCursor> cursors = new(inputFiles.Count);
        PriorityQueue<RunCursor, string> heap = new(Comparer<string>.Create((a, b) => string.CompareOrdinal(a, b)));

        // Stays false until the output is fully flushed; otherwise the finally deletes the partial
        // file and the exception propagates.
        bool success = false;
        try
        {
            foreach (string path in inputFiles)
            {
                var cursor = new RunCursor(path, encoding, caseSensitive, cancellationToken);
                // Priming works as in the final pass; empty inputs are deleted at once.
                if (cursor.TryReadNext(out var record))
                {
                    cursor.Current = record;
                    heap.Enqueue(cursor, record.Normalized);
                }
                else
                {
                    cursor.Dispose();
                    tempTracker.Remove(path);
                    SafeDeleteWithLog(path);
                    allTempFiles.Remove(path);
                }
                cursors.Add(cursor);
            }

            // Write sorted binary output directly
            using (var stream = new FileStream(mergedPath, FileMode.Create, FileAccess.Write, FileShare.None, DefaultBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
            using (var writer = new BinaryWriter(stream, encoding, leaveOpen: false))
            {
                // Grows only and is reused for every record in this group.
                byte[] buffer = Array.Empty<byte>();

                while (heap.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!heap.TryDequeue(out var cursor, out _))
                        break;

                    var current = cursor.Current;

                    // Write the record (no cross-file dedup here — final pass handles dedup)
                    int maxBytes = encoding.GetMaxByteCount(current.Output.Length);
                    if (buffer.Length < maxBytes) buffer = new byte[Math.Max(maxBytes, 512)];
                    int byteCount = encoding.GetBytes(current.Output, 0, current.Output.Length, buffer, 0);
                    // Same length-prefixed format as WriteRunAsync, so the next level or the final
                    // pass can read it with RunCursor, which rebuilds keys from Output.
                    writer.Write(byteCount);
                    writer.Write(buffer, 0, byteCount);

                    // Refilling from the cursor just dequeued keeps the heap holding one record
                    // per unfinished file.
                    if (cursor.TryReadNext(out var next))
                    {
                        cursor.Current = next;
                        heap.Enqueue(cursor, next.Normalized);
                    }
                    else
                    {
                        string pathDone = cursor.FilePath;
                        cursor.Dispose();
                        // Subtract the size before deleting, as elsewhere.
                        tempTracker.Remove(pathDone);
                        SafeDeleteWithLog(pathDone);
                        allTempFiles.Remove(pathDone);
                    }
                }

                writer.Flush();
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                success = true;
            }
        }
        finally
        {
            foreach (var cursor in cursors)
                cursor.Dispose();

            // Runs on failure only; the exception still propagates, so the return below is reached
            // only with success true.
            if (!success)
                SafeDelete(mergedPath);
        }

        if (success)
        {
            long mergedFileSize = 0;
            try { mergedFileSize = new FileInfo(mergedPath).Length; } catch { }
            _logging.Info($"MERGE_GROUP_FINISH: level={mergeLevel} group={groupIndex} merged_size={mergedFileSize:N0}");
        }

        return mergedPath;
    }

    /// <summary>
    /// Returns the freed byte count, or 0 when the file is missing or cannot be stat'd or deleted.
    /// A failed delete gets one retry after a 50 ms pause, and a failure is logged, not thrown.
    /// </summary>
    private ulong SafeDeleteWithLog(string path)
    {
        ulong freedBytes = 0;
        try
        {
            var fi = new FileInfo(path);
            // Already gone counts as nothing freed and is not logged.
            if (!fi.Exists)
                return 0;

            freedBytes = (ulong)fi.Length;

            try
            {
                fi.Delete();
            }
            catch (Exception ex)
            {
                Thread.Sleep(50);
                try
                {
                    File.Delete(path);
                }
                catch (Exception ex2)
                {
                    // The caller still drops the path from its tracked set, so the recursive
                    // directory delete at the end is the remaining chance to remove it.
                    _logging.Info($"WARN: Could not delete temp file (giving up): {path} — {ex.Message}; {ex2.Message}");
                    return 0;
                }
            }
        }
        catch (Exception ex)
        {
            _logging.Info("WARN: Could not stat temp file for deletion: " + path + " — " + ex.Message);
            return 0;
        }

        _logging.Info($"RUN_CONSUMED_AND_DELETED: {path} size={freedBytes:N0}");
        return freedBytes;
    }

    /// <summary>
    /// Silent best-effort delete, with no logging and no retry.
    /// </summary>
    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best effort cleanup.
        }
    }

    /// <summary>
    /// Recursive, and errors are ignored.
    /// </summary>
    private static void SafeDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch
        {
            // Best effort cleanup.
        }
    }

    /// <summary>
    /// A relative path is resolved against the current directory first; -1 is returned on any
    /// failure.
    /// </summary>
    private static long GetFreeDiskBytes(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            if (root is null)
                return -1;
            var drive = new DriveInfo(root);
            return drive.AvailableFreeSpace;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Produces the sort key and the text to write. With case sensitivity they are one string.
    /// Otherwise the key is lowercased per char with the invariant culture while the output keeps
    /// its casing: "  Hello " with trimming gives output "Hello" and key "hello". Returns false
    /// only when IgnoreEmptyLines is set and nothing is left.
    /// </summary>
    private static bool TryNormalize(string line, DedupJob job, ArrayPool<char> pool, out string normalized, out string output)
    {
        normalized = string.Empty;
        output = string.Empty;

        ReadOnlySpan<char> span = job.TrimWhitespace ? line.AsSpan().Trim() : line.AsSpan();
        if (job.IgnoreEmptyLines && span.IsEmpty)
            return false;

        if (job.CaseSensitive)
        {
            // Trim removes only from the ends, so equal length means nothing was removed and the
            // original string is reused without a copy.
            string value = span.Length == line.Length ? line : new string(span);
            normalized = value;
            output = value;
            return true;
        }

        // Rent may hand back a larger array; only the first span.Length slots are used. An empty
        // span gives an empty key.
        char[] buffer = pool.Rent(span.Length);
        for (int i = 0; i < span.Length; i++)
        {
            // RunCursor applies the same per-char mapping to Output, so the keys it rebuilds match
            // those the runs were sorted by.
            buffer[i] = char.ToLowerInvariant(span[i]);
        }

        normalized = new string(buffer, 0, span.Length);
        // Returned only after the key string has copied the chars out.
        pool.Return(buffer);

        output = span.Length == line.Length ? line : new string(span);
        return true;
    }

    /// <summary>
    /// Must agree with the ordinal comparer of the merge heaps; a different ordering here would
    /// break the merge's assumption that every input is sorted.
    /// </summary>
    private static readonly Comparison<LineRecord> _recordComparison = static (a, b) =>
        string.CompareOrdinal(a.Normalized, b.Normalized);

    /// <summary>
    /// Plain fields, incremented within one sequential async flow.
    /// </summary>
    private sealed class RunStatistics
    {
        public ulong InputLines;
        public ulong BytesRead;
    }

    private sealed class MergeStatistics
    {
        public ulong UniqueLines;
        public ulong DuplicateLines;
        public ulong BytesWritten;
        public ulong PeakTempBytes;
    }

    /// <summary>
    /// Current never drops below 0 and Peak only rises: starting at 300, Add(120) gives 420/420,
    /// then removing a 100-byte file gives 320 with Peak still 420.
    /// </summary>
    private sealed class TempBytesTracker
    {
        public ulong Current { get; private set; }
        public ulong Peak { get; private set; }
        public int FilesDeleted { get; private set; }

        public TempBytesTracker(ulong initial)
        {
            Current = initial;
            Peak = initial;
        }

        public void Add(ulong bytes)
        {
            Current += bytes;
            if (Current > Peak) Peak = Current;
        }

        /// <summary>
        /// Measures the file at call time; if the stat fails Current stays unchanged, but
        /// FilesDeleted still increments.
        /// </summary>
        public void Remove(string path)
        {
            try
            {
                ulong fileSize = (ulong)new FileInfo(path).Length;
                Current = Current >= fileSize ? Current - fileSize : 0;
            }
            catch { }
            FilesDeleted++;
        }
    }

    /// <summary>
    /// Normalized drives ordering and equality; Output is what gets written.
    /// </summary>
    private sealed record LineRecord(string Normalized, string Output);

    /// <summary>
    /// Reads one length-prefixed record at a time from a run or merge file. Current is set by the
    /// caller after each successful read and is used only for heap bookkeeping.
    /// </summary>
    private sealed class RunCursor : IDisposable
    {
        private readonly FileStream _stream;
        private readonly BinaryReader _reader;
        private readonly Encoding _encoding;
        private readonly CancellationToken _cancellation;
        private readonly bool _caseSensitive;
        private bool _disposed;
        /// <summary>
        /// Grown on demand and kept, so each cursor holds memory up to its largest record.
        /// </summary>
        private byte[] _readBuffer = Array.Empty<byte>();
        private char[] _charBuffer = Array.Empty<char>();

        public RunCursor(string path, Encoding encoding, bool caseSensitive, CancellationToken cancellationToken)
        {
            FilePath = path;
            _encoding = encoding;
            _caseSensitive = caseSensitive;
            _cancellation = cancellationToken;
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultBufferSize, FileOptions.SequentialScan);
            _reader = new BinaryReader(_stream, encoding, leaveOpen: false);
        }

        /// <summary>
        /// Null until a caller assigns the first record read; TryReadNext does not set it.
        /// </summary>
        public LineRecord Current { get; set; } = null!;

        public string FilePath { get; }

        /// <summary>
        /// Returns false exactly at end of stream and throws on a bad length or truncated data;
        /// cancellation is checked on every call.
        /// </summary>
        public bool TryReadNext(out LineRecord record)
        {
            _cancellation.ThrowIfCancellationRequested();

            // A file ending partway through a 4-byte prefix passes this check, and ReadInt32 then
            // throws.
            if (_stream.Position >= _stream.Length)
            {
                record = null!;
                return false;
            }

            int length = _reader.ReadInt32();
            // Lengths above 128 MiB (134,217,728 bytes) or below zero are treated as corruption;
            // Position − 4 points back at the prefix.
            if (length < 0 || length > 128 * 1024 * 1024)
            {
                throw new InvalidDataException($"Run file corrupt: invalid record length {length} at position {_stream.Position - 4}.");
            }

            if (_readBuffer.Length < length)
            {
                _readBuffer = new byte[Math.Max(length, 512)];
            }

            // Read may return fewer bytes than asked, so it loops until the full record is in.
            int bytesRead = 0;
            while (bytesRead < length)
            {
                int read = _reader.Read(_readBuffer, bytesRead, length - bytesRead);
                if (read == 0)
                {
                    throw new EndOfStreamException($"Run file truncated: expected {length} bytes, got {bytesRead}.");
                }
                bytesRead += read;
            }

            string raw = _encoding.GetString(_readBuffer, 0, bytesRead);
            string normalized;
            if (_caseSensitive)
            {
                normalized = raw;
            }
            else
            {
                if (_charBuffer.Length < raw.Length)
                {
                    _charBuffer = new char[Math.Max(raw.Length, 256)];
                }
                for (int i = 0; i < raw.Length; i++)
                {
                    // The mapping must stay identical to TryNormalize so rebuilt keys sort and
                    // compare like the originals.
                    _charBuffer[i] = char.ToLowerInvariant(raw[i]);
                }
                normalized = new string(_charBuffer, 0, raw.Length);
            }

            record = new LineRecord(normalized, raw);
            return true;
        }

        public void Dispose()
        {
            // Idempotent, since cursors are disposed early when drained and then again in the
            // callers' finally blocks.
            if (_disposed)
                return;

            _disposed = true;
            // Exceptions during disposal are ignored so the stream dispose still runs.
            try { _reader.Dispose(); } catch { }
            try { _stream.Dispose(); } catch { }
        }
    }
}
