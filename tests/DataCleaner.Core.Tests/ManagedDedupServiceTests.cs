/*
 * xUnit tests that drive ManagedDedupService end to end on files in a fresh temporary directory,
 * which Dispose deletes. Each test builds its DedupJob through Job, so every job gets its own
 * output path and a shared temp folder. Tests then check the output lines, the result counts, the
 * log text and the stages a StageRecorder captured. The EncodingDetector test writes raw bytes and
 * checks only the detected label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DataCleaner.Core.Models;
using DataCleaner.Core.Services;
using DataCleaner.Core.Utilities;
using Xunit;

namespace DataCleaner.Core.Tests;

public sealed class ManagedDedupServiceTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("dedup-tests").FullName;

    private string LogPath => Path.Combine(_directory, "logs", "dedup.log");

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task TwoFiles_WritesOrdinalSortedDistinctLines()
    {
        // The missing file sits between the two real inputs and is expected to be skipped and
        // logged, not to fail the run. The 4 + 3 lines give 7 inputs, and ordinal order puts
        // "Apple" before "apple" because uppercase letters have lower code points.
        DedupJob job = Job(Write("a.txt", "pear\nApple\napple\npear\n"), Path.Combine(_directory, "missing.txt"), Write("b.txt", "banana\napple\nApple\n"));

        DedupResultModel result = await RunAsync(job);

        Assert.Equal(new[] { "Apple", "apple", "banana", "pear" }, File.ReadAllLines(job.OutputFile));
        Assert.Equal((7UL, 4UL, 3UL), (result.InputLines, result.UniqueLines, result.DuplicateLines));
        Assert.Equal("ManagedExternalSort", result.EngineName);
        // The temp folder must be empty afterwards, so no run files may be left behind.
        Assert.Empty(Directory.GetFileSystemEntries(job.TempDirectory!));
        Assert.Contains("Skipping missing file", File.ReadAllText(LogPath));
    }

    [Fact]
    public async Task ManyRuns_MergeInLevelsThenKWayFinalPass()
    {
        // 160,000 lines of 12 chars fill the 4 MiB minimum buffer five times.
        string input = string.Concat(Enumerable.Range(0, 160_000).Select(i => $"line{i * 7919 % 50_000:D8}\n"));
        DedupJob job = Job(Write("big.txt", input));
        // A 1 MB budget and a fan-in of 2 force many runs, so the log is expected to show a second
        // merge level and a final direct pass over two files.
        job.MemoryBudgetMegabytes = 1;
        job.MergeFanIn = 2;

        DedupResultModel result = await RunAsync(job);

        Assert.Equal(Enumerable.Range(0, 50_000).Select(i => $"line{i:D8}"), File.ReadAllLines(job.OutputFile));
        Assert.Equal((160_000UL, 50_000UL, 110_000UL), (result.InputLines, result.UniqueLines, result.DuplicateLines));
        string log = File.ReadAllText(LogPath);
        Assert.Contains("MERGE_LEVEL_START: level=2", log);
        Assert.Contains("group=FINAL_DIRECT files=2", log);
    }

    [Fact]
    public async Task Options_IgnoreCaseTrimSkipEmptyAndOversizedLines()
    {
        // Seven input lines: trimmed and case-folded, the apple and banana lines form two pairs.
        // The two blank lines are skipped, and the 14-character line is over the limit of 8 and
        // dropped, leaving 2 unique lines and 2 duplicates.
        DedupJob job = Job(Write("a.txt", "Apple\n  apple \n\n   \nBANANA\nbanana\t\nwaytoolongline\n"));
        job.CaseSensitive = false;
        job.TrimWhitespace = true;
        job.IgnoreEmptyLines = true;
        job.MaxLineLength = 8;

        DedupResultModel result = await RunAsync(job);

        // Output is compared lower-cased, so either kept spelling of each pair passes.
        Assert.Equal(new[] { "apple", "banana" }, File.ReadAllLines(job.OutputFile).Select(line => line.ToLowerInvariant()));
        Assert.Equal((7UL, 2UL, 2UL), (result.InputLines, result.UniqueLines, result.DuplicateLines));
    }

    [Fact]
    public async Task Encodings_ExplicitOptionAndAutoDetectedLatin1()
    {
        // This input is written as UTF-16 without a BOM, so the test names Utf16LE explicitly, and
        // the output is expected to start with the little-endian BOM.
        DedupJob utf16 = Job(Write("utf16.txt", "zeta\nälpha\nzeta\n", new UnicodeEncoding(false, false)));
        utf16.EncodingOption = EncodingOption.Utf16LE;
        await RunAsync(utf16);
        Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(utf16.OutputFile)[..2]);
        Assert.Equal(new[] { "zeta", "älpha" }, File.ReadAllLines(utf16.OutputFile, Encoding.Unicode));

        // The Latin-1 bytes for é and ï are invalid UTF-8, so Auto detection is expected to choose
        // Latin1 and write the output back in it byte for byte.
        DedupJob latin1 = Job(Write("latin1.txt", "café\nnaïve\ncafé\n", Encoding.Latin1));
        await RunAsync(latin1);
        Assert.Equal(Encoding.Latin1.GetBytes("café" + Environment.NewLine + "naïve" + Environment.NewLine), File.ReadAllBytes(latin1.OutputFile));
    }

    [Fact]
    public void EncodingDetector_ReadsBomsAndToleratesCharacterCutAtSampleEnd()
    {
        Assert.Equal("Utf8Bom", Detect(0xEF, 0xBB, 0xBF, 0x61));
        Assert.Equal("Utf16LE", Detect(0xFF, 0xFE, 0x61, 0x00));
        Assert.Equal("Utf16BE", Detect(0xFE, 0xFF, 0x00, 0x61));
        // SampleSize−1 'a' bytes followed by the two-byte é leave only é's first byte inside the
        // sample. The sample must still count as UTF-8 because it is checked as a non-final block.
        byte[] cut = Enumerable.Repeat((byte)'a', EncodingDetector.SampleSize - 1).Concat(Encoding.UTF8.GetBytes("é")).ToArray();
        Assert.Equal("Utf8", Detect(cut));
    }

    [Fact]
    public async Task Cancellation_DuringMerge_ReturnsCancelledWithoutOutput()
    {
        using CancellationTokenSource cancellation = new();
        DedupJob job = Job(Write("a.txt", "b\na\n"));
        // Cancelling from inside the report for MergingRuns sets the token partway through the
        // run.
        StageRecorder progress = new(stage => { if (stage == DedupeStage.MergingRuns) cancellation.Cancel(); });

        DedupResultModel result = await RunAsync(job, progress, cancellation.Token);

        Assert.True(result.Cancelled);
        // After a cancel, neither the output nor its .tmp file should exist.
        Assert.False(File.Exists(job.OutputFile));
        Assert.False(File.Exists(job.OutputFile + ".tmp"));
        Assert.Empty(Directory.GetFileSystemEntries(job.TempDirectory!));
        Assert.Equal(DedupeStage.Cancelled, progress.Stages.Last());
    }

    [Fact]
    public async Task NoInputFiles_ThrowsAndReportsFailed()
    {
        StageRecorder progress = new();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(Job(), progress));

        Assert.Equal("At least one input file is required.", error.Message);
        Assert.Equal(DedupeStage.Failed, progress.Stages.Last());
        Assert.Contains("[ERROR] Managed deduplication failed.", File.ReadAllText(LogPath));
    }

    private string Write(string name, string text, Encoding? encoding = null)
    {
        string path = Path.Combine(_directory, name);
        File.WriteAllText(path, text, encoding ?? new UTF8Encoding(false));
        return path;
    }

    private string Detect(params byte[] bytes)
    {
        string path = Path.Combine(_directory, "detect.txt");
        File.WriteAllBytes(path, bytes);
        return EncodingDetector.Detect(path).Label;
    }

    /// <summary>
    /// A new GUID file name for each job keeps two runs in one test from writing to the same
    /// output.
    /// </summary>
    private DedupJob Job(params string[] inputs) => new()
    {
        InputFiles = inputs.ToList(),
        OutputFile = Path.Combine(_directory, "out", Guid.NewGuid().ToString("N") + ".txt"),
        TempDirectory = Directory.CreateDirectory(Path.Combine(_directory, "temp")).FullName
    };

    private Task<DedupResultModel> RunAsync(DedupJob job, IProgress<DedupeProgress>? progress = null, CancellationToken cancellationToken = default) =>
        new ManagedDedupService(new LoggingService(LogPath)).RunAsync(job, progress, cancellationToken);

    /// <summary>
    /// Records every reported stage in order and calls onReport synchronously with each one, so a
    /// test can cancel at a chosen stage.
    /// </summary>
    private sealed class StageRecorder(Action<DedupeStage>? onReport = null) : IProgress<DedupeProgress>
    {
        public List<DedupeStage> Stages { get; } = new();

        public void Report(DedupeProgress value)
        {
            Stages.Add(value.Stage);
            onReport?.Invoke(value.Stage);
        }
    }
}
