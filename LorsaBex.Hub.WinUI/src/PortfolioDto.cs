using System;
using System.Collections.Generic;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// One day of revenue for a business.
/// </summary>
public sealed record RevenuePointDto(
    DateOnly Day,
    decimal  Revenue,
    int      Receipts);

/// <summary>
/// Aggregate KPIs across every business the user has linked.
/// </summary>
public sealed record PortfolioTotalsDto(
    decimal  Revenue,
    int      Receipts,
    decimal  AvgReceipt,
    int      ActiveBusinesses,
    int      LinkedBusinesses,
    int      BusinessesWithData);

/// <summary>
/// Per-business row. Revenue/Receipts/AvgReceipt are nullable because a
/// business may have no data to aggregate from.
/// </summary>
public sealed record PortfolioBusinessDto(
    Guid                          BusinessId,
    string                        Name,
    string                        BusinessType,
    string                        State,
    DateTimeOffset?               AsOfUtc,
    decimal?                      Revenue,
    int?                          Receipts,
    decimal?                      AvgReceipt,
    IReadOnlyList<RevenuePointDto> RevenueByDay,
    string                        SubscriptionStatus,
    HubCollectionDto              Collection);

/// <summary>
/// Whole-portfolio snapshot for one window of WindowDays days. Money values in Totals and in every
/// business row carry no currency of their own; they are read in the single Currency given here.
/// GeneratedAtUtc stamps the summary, while each business keeps its own, possibly null, AsOfUtc.
/// </summary>
public sealed record PortfolioSummaryDto(
    DateTimeOffset                GeneratedAtUtc,
    int                           WindowDays,
    string                        Currency,
    PortfolioTotalsDto            Totals,
    IReadOnlyList<PortfolioBusinessDto> Businesses);
