namespace LorsaBex.Hub.WinUI;

/// <summary>
/// Visitors and ConversionPct are nullable: the server sends null when no store has a counter
/// camera, so a missing value stays distinct from 0 visitors and 0%.
/// </summary>
public sealed record HubAnalyticsTotalsDto(
    decimal  Revenue,
    int      Receipts,
    decimal  AvgReceipt,
    int?     Visitors,
    decimal? ConversionPct);
