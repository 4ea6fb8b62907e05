using System.Collections.Generic;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// Analytics of one business for the last Days days: totals, one row per store, and the
/// collection progress while the business is still gathering its first week (null otherwise).
/// </summary>
public sealed record HubAnalyticsSummaryDto(
    int                              Days,
    HubAnalyticsTotalsDto            Totals,
    IReadOnlyList<AnalyticsStoreDto> Stores,
    HubCollectionDto?                Collection);
