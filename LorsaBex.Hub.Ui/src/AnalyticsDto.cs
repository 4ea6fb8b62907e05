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

/// <summary>
/// One store of a business for the period asked. Visitors, ConversionPct and VisitorsByHour are
/// null when the store has no counter camera (HasCounter false).
/// </summary>
public sealed record AnalyticsStoreDto(
    Guid StoreId,
    string Name,
    string Type,
    bool HasCounter,
    decimal Revenue,
    int Receipts,
    decimal AvgReceipt,
    int? Visitors,
    double? ConversionPct,
    List<AnalyticsDayPointDto> RevenueByDay,
    List<int> ReceiptsByHour,
    List<int>? VisitorsByHour,
    List<AnalyticsTopProductDto> TopProducts,
    List<AnalyticsStaffDto> Staff);
