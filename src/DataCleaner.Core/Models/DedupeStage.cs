/*
 * Phases reported as progress; tests expect Cancelled or Failed last.
 */
namespace DataCleaner.Core.Models;

public enum DedupeStage
{
    Preparing,
    GeneratingRuns,
    MergingRuns,
    Completed,
    Cancelled,
    Failed
}
