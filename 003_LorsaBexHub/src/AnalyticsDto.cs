namespace LorsaBex.Hub;

/// <summary>
/// Visitors and ConversionPct are nullable, while revenue and receipt totals always carry a value.
/// </summary>
public sealed record AnalyticsTotalsDto(
    decimal Revenue,
    int Receipts,
    decimal AvgReceipt,
    int? Visitors,
    double? ConversionPct);

public sealed record AnalyticsDayPointDto(DateOnly Day, decimal Revenue, int Receipts);

/// <summary>
/// Qty is decimal, so quantities may be fractional.
/// </summary>
public sealed record AnalyticsTopProductDto(Guid ProductId, string Name, decimal Qty, decimal Revenue);

public sealed record AnalyticsStaffDto(
    Guid UserId,
    string Name,
    int Receipts,
    decimal Revenue,
    decimal AvgReceipt,
    double? ReceiptsPerVisitor);
