using System.Collections.Generic;
using System.Text;

namespace DataCleaner.Core.Models;

/// <summary>
/// Settings for one run. The service overwrites Encoding while running, so a reused job keeps the
/// encoding resolved by the previous run.
/// </summary>
public sealed class DedupJob
{
    public List<string> InputFiles { get; set; } = new();

    public string OutputFile { get; set; } = string.Empty;

    public string? TempDirectory { get; set; }

    public bool CaseSensitive { get; set; } = true;

    public bool TrimWhitespace { get; set; }

    public bool IgnoreEmptyLines { get; set; }

    /// <summary>
    /// The service raises values below 4 to a 4 MB floor, so zero or a negative value still sorts
    /// in 4 MB batches.
    /// </summary>
    public int MemoryBudgetMegabytes { get; set; } = 256;

    /// <summary>
    /// The service treats values below 2 as 2.
    /// </summary>
    public int MergeFanIn { get; set; } = 16;

    /// <summary>Longest line kept, in characters; 0 means no limit.</summary>
    public int MaxLineLength { get; set; }

    /// <summary>
    /// Auto reads the encoding from the first input file that exists.
    /// </summary>
    public EncodingOption EncodingOption { get; set; } = EncodingOption.Auto;

    /// <summary>Encoding used to read the inputs and write the output; set by the service before reading.</summary>
    public Encoding Encoding { get; set; } = new UTF8Encoding(false);

    /// <summary>The encoding an explicit option names, or null for <see cref="EncodingOption.Auto"/>.</summary>
    public static Encoding? ResolveEncoding(EncodingOption option) => option switch
    {
        EncodingOption.Utf8 => new UTF8Encoding(false),
        EncodingOption.Utf8Bom => new UTF8Encoding(true),
        EncodingOption.Utf16LE => new UnicodeEncoding(bigEndian: false, byteOrderMark: true),
        EncodingOption.Utf16BE => new UnicodeEncoding(bigEndian: true, byteOrderMark: true),
        EncodingOption.Latin1 => Encoding.Latin1,
        _ => null
    };
}
