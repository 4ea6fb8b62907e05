/*
 * Records that model a portfolio summary received as JSON: a response with its generation time,
 * window length, currency, totals and one entry per business. Each JsonPropertyName attribute
 * targets the property generated from a positional parameter, so camelCase keys bind to these
 * records.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LorsaBex.Hub
{
    /// <summary>
    /// AsOfUtc, Revenue, Receipts and AvgReceipt are nullable, so a business can be listed without
    /// figures; System.Text.Json leaves them null when the key is missing or null.
    /// </summary>
    public sealed record PortfolioBusinessDto(
    [property: JsonPropertyName("businessId")] Guid BusinessId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("businessType")] string BusinessType,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("asOfUtc")] DateTime? AsOfUtc,
    [property: JsonPropertyName("revenue")] decimal? Revenue,
    [property: JsonPropertyName("receipts")] int? Receipts,
    [property: JsonPropertyName("avgReceipt")] decimal? AvgReceipt,
    [property: JsonPropertyName("revenueByDay")] List<RevenuePointDto> RevenueByDay,
    [property: JsonPropertyName("subscriptionStatus")] string SubscriptionStatus,
    [property: JsonPropertyName("collection")] HubCollectionDto Collection
);

    public sealed record PortfolioSummaryResponse(
    [property: JsonPropertyName("generatedAtUtc")] DateTime GeneratedAtUtc,
    [property: JsonPropertyName("windowDays")] int WindowDays,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("totals")] PortfolioTotalsDto Totals,
    [property: JsonPropertyName("businesses")] List<PortfolioBusinessDto> Businesses
);

}
