/*
 * Record pairing a business with its subscription status, optional plan and optional period end.
 */
namespace LorsaBex.Hub;

public sealed record CatalogSubscriptionDto(
    Guid BusinessId,
    string BusinessName,
    string Status,
    string? PlanName,
    DateTime? CurrentPeriodEndsAtUtc);
