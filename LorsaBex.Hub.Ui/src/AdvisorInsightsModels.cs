/*
 * Records for an advisor insights payload: a response with window, currency and total, wrapping
 * lists of insights and of businesses still collecting baseline days.
 */
namespace LorsaBex.Hub;

public sealed record AdvisorInsightsResponse(
    DateTime GeneratedAtUtc,
    int WindowDays,
    string Currency,
    decimal TotalOpportunityTjs,
    List<AdvisorInsightDto> Insights,
    List<AdvisorCollectingDto> Collecting);

/// <summary>
/// Nullable business fields let an insight name no business.
/// </summary>
public sealed record AdvisorInsightDto(
    string Title,
    string Detail,
    decimal EstimatedImpactTjs,
    string Severity,
    string Category,
    Guid? BusinessId,
    string? BusinessName);

// One entry per business that is still collecting its baseline days.
public sealed record AdvisorCollectingDto(Guid BusinessId, string BusinessName, int DayN, int RequiredDays);
