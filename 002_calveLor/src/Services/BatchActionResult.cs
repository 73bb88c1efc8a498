/*
 * Record summarizing a named batch action's success and failure counts, plus failure descriptions.
 */
namespace calveLor.Services;

public sealed record BatchActionResult(
    string Action,
    int SuccessCount,
    int FailedCount,
    IReadOnlyList<string> Failures);
