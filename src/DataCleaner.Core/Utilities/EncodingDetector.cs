using System;
using System.Buffers;
using System.IO;
using System.Text;
using System.Text.Unicode;
using DataCleaner.Core.Models;

namespace DataCleaner.Core.Utilities;

public static class EncodingDetector
{
    /// <summary>
    /// 64 KiB is read from the start of the file; only these bytes decide the encoding.
    /// </summary>
    internal const int SampleSize = 64 * 1024;

    /// <summary>
    /// Detects a file's encoding from its byte order mark, else from whether the
    /// sample at its start is valid UTF-8 (UTF-8 without BOM) or not (Latin-1).
    /// </summary>
    public static (Encoding Encoding, string Label) Detect(string path)
    {
        byte[] sample = new byte[SampleSize];
        int length;
        using (FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // A shorter file just gives a smaller length. An empty file has no BOM and no invalid
            // bytes, so it comes out Utf8.
            length = stream.ReadAtLeast(sample, SampleSize, throwOnEndOfStream: false);
        }

        ReadOnlySpan<byte> bytes = sample.AsSpan(0, length);
        EncodingOption option;
        // Checked in this order: UTF-8 BOM, then FF FE, then FE FF. The first match wins.
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            option = EncodingOption.Utf8Bom;
        else if (bytes.StartsWith(new byte[] { 0xFF, 0xFE }))
            option = EncodingOption.Utf16LE;
        else if (bytes.StartsWith(new byte[] { 0xFE, 0xFF }))
            option = EncodingOption.Utf16BE;
        else
        {
            // Not a final block: a character cut at the sample's end is no error.
            OperationStatus status = Utf8.ToUtf16(bytes, new char[length], out _, out _, replaceInvalidSequences: false, isFinalBlock: false);
            // UTF-8 never decodes to more chars than bytes, so the buffer is always big enough.
            // Only InvalidData selects Latin1.
            option = status == OperationStatus.InvalidData ? EncodingOption.Latin1 : EncodingOption.Utf8;
        }

        return (DedupJob.ResolveEncoding(option)!, option.ToString());
    }
}
