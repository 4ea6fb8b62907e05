namespace LorsaBex.Hub.WinUI;

/// <summary>
/// ConversionPct alone is nullable, so a missing value stays distinct from 0%.
/// </summary>
public sealed record HubAnalyticsTotalsDto(
    decimal  Revenue,
    int      Receipts,
    decimal  AvgReceipt,
    int      Visitors,
    decimal? ConversionPct);
