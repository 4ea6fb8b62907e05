namespace LorsaBex.Hub;

/// <summary>
/// GET /api/hub/businesses/{id}/analytics/summary: totals, one row per store, and the collection
/// progress while the business is still gathering its first week (null otherwise).
/// </summary>
public sealed record AnalyticsSummaryResponse(
    AnalyticsTotalsDto Totals,
    List<AnalyticsStoreDto> Stores,
    HubCollectionDto? Collection);
