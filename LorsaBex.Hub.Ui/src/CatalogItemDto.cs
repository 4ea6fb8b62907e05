using System.Text.Json.Serialization;

namespace LorsaBex.Hub;

/// <summary>
/// Запись каталога услуг из GET /api/catalog.
/// </summary>
public sealed record CatalogItemDto(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("businessType")] string BusinessType,
    [property: JsonPropertyName("descriptionRu")] string? DescriptionRu,
    [property: JsonPropertyName("monthlyPrice")] decimal? MonthlyPrice,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("availability")] string Availability,
    [property: JsonPropertyName("downloadChannel")] string? DownloadChannel,
    [property: JsonPropertyName("websiteUrl")] string? WebsiteUrl,
    [property: JsonPropertyName("subscription")] CatalogSubscriptionDto? Subscription);
