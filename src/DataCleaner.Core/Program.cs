/*
 * Runs one deduplication job from the command line. Main first fills a DedupJob from the
 * arguments. On a format or overflow error it prints the message and usage and returns 2.
 * Otherwise it builds the service with a log under the local application data folder and runs it
 * with a token that Ctrl+C cancels. A run that throws, or one that comes back cancelled, returns
 * 1. A finished run prints its counts and returns 0, and StageProgress prints one line each time
 * the stage changes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DataCleaner.Core.Models;
using DataCleaner.Core.Services;

namespace DataCleaner.Core;

internal static class Program
{
    /// <summary>
    /// Printed to standard error after any argument error.
    /// </summary>
    private const string Usage =
        "Usage: DataCleaner.Core [options] --output FILE INPUT...\n" +
        "Options: --ignore-case, --trim, --ignore-empty, --memory MB, --fan-in N, --max-line-length N,\n" +
        "         --temp DIR, --encoding Auto|Utf8|Utf8Bom|Utf16LE|Utf16BE|Latin1";

    public static async Task<int> Main(string[] args)
    {
        DedupJob job = new();
        try
        {
            ParseArguments(args, job);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(Usage);
            return 2;
        }

        string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataCleaner", "logs", "dedup.log");
        Console.WriteLine("Log: " + logPath);
        ManagedDedupService service = new(new LoggingService(logPath));

        using CancellationTokenSource cancellation = new();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting e.Cancel keeps the process from ending at Ctrl+C, so the run can see the
            // cancelled token and return a result marked Cancelled instead.
            e.Cancel = true;
            cancellation.Cancel();
        };

        DedupResultModel result;
        try
        {
            result = await service.RunAsync(job, new StageProgress(), cancellation.Token);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            return 1;
        }

        if (result.Cancelled)
        {
            Console.WriteLine("Cancelled.");
            return 1;
        }

        Console.WriteLine($"Input lines: {result.InputLines:N0}");
        Console.WriteLine($"Unique lines: {result.UniqueLines:N0}");
        Console.WriteLine($"Duplicates removed: {result.DuplicateLines:N0}");
        Console.WriteLine($"Bytes read: {result.BytesRead:N0}, bytes written: {result.BytesWritten:N0}");
        Console.WriteLine($"Elapsed: {result.Elapsed.TotalSeconds:F2}s");
        Console.WriteLine($"Peak temp bytes: {result.PeakTempBytes:N0}");
        Console.WriteLine("Engine: " + result.EngineName);
        return 0;
    }

    private static void ParseArguments(string[] args, DedupJob job)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // Value moves the shared loop index past the option's argument, so the loop's own i++
            // then lands on the next token. With nothing left it throws: a trailing "--memory"
            // gives "Missing value for --memory".
            string Value() => ++i < args.Length ? args[i] : throw new FormatException("Missing value for " + args[i - 1]);

            switch (args[i])
            {
                case "--output" or "-o": job.OutputFile = Value(); break;
                case "--ignore-case": job.CaseSensitive = false; break;
                case "--trim": job.TrimWhitespace = true; break;
                case "--ignore-empty": job.IgnoreEmptyLines = true; break;
                // int.Parse throws FormatException for text such as "abc" and OverflowException
                // for values beyond int, and Main catches both and returns 2.
                case "--memory": job.MemoryBudgetMegabytes = int.Parse(Value()); break;
                case "--fan-in": job.MergeFanIn = int.Parse(Value()); break;
                case "--max-line-length": job.MaxLineLength = int.Parse(Value()); break;
                case "--temp": job.TempDirectory = Value(); break;
                case "--encoding":
                    // Enum.IsDefined rejects numeric text such as "9", which TryParse would
                    // accept. The message uses args[i], which Value has already moved to the bad
                    // value, so "--encoding foo" reports "Unknown encoding: foo".
                    job.EncodingOption = Enum.TryParse(Value(), ignoreCase: true, out EncodingOption option) && Enum.IsDefined(option)
                        ? option
                        : throw new FormatException("Unknown encoding: " + args[i]);
                    break;
                // Any other token starting with '-' is rejected, so an input path cannot begin
                // with a dash. Everything else is added to the inputs in order.
                case string unknown when unknown.StartsWith('-'):
                    throw new FormatException("Unknown option: " + unknown);
                default: job.InputFiles.Add(args[i]); break;
            }
        }
    }

    /// <summary>Reports synchronously, one line each time the stage changes.</summary>
    private sealed class StageProgress : IProgress<DedupeProgress>
    {
        private DedupeStage? _lastStage;

        public void Report(DedupeProgress value)
        {
            // _lastStage starts as null, which never equals a stage, so the first report always
            // prints.
            if (value.Stage == _lastStage)
                return;

            _lastStage = value.Stage;
            Console.WriteLine($"{value.Stage}: {value.BytesRead:N0} of {value.TotalBytes:N0} bytes read");
        }
    }
}
