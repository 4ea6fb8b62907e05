/*
 * Records for staff grouped by business, read from JSON: each business carries its own active
 * count, monthly payroll and member list. Attributes on the positional parameters bind the
 * camelCase keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LorsaBex.Hub
{
    public sealed record StaffMemberDto(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("sourceUserId")] string SourceUserId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("storeName")] string StoreName,
    [property: JsonPropertyName("monthlySalary")] decimal? MonthlySalary,
    [property: JsonPropertyName("isActive")] bool IsActive
);

    /// <summary>
    /// ActiveCount and MonthlyPayroll are separate fields that nothing here derives from Members,
    /// so they can differ from the list.
    /// </summary>
    public sealed record StaffBusinessDto(
    [property: JsonPropertyName("businessId")] Guid BusinessId,
    [property: JsonPropertyName("businessName")] string BusinessName,
    [property: JsonPropertyName("businessType")] string BusinessType,
    [property: JsonPropertyName("activeCount")] int ActiveCount,
    [property: JsonPropertyName("monthlyPayroll")] decimal MonthlyPayroll,
    [property: JsonPropertyName("members")] List<StaffMemberDto> Members
);
}
