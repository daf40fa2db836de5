/*
 * Encoding choices for a job; ResolveEncoding returns null for Auto.
 */
namespace DataCleaner.Core.Models;

public enum EncodingOption
{
    Auto,
    Utf8,
    Utf8Bom,
    Utf16LE,
    Utf16BE,
    Latin1
}
