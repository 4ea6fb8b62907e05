/*
 * Immutable positional records that carry request and response data: password change, business
 * create, update and read with the status of two service links, link credentials, and a pair of
 * day counts.
 */
using System;
using System.Text.Json.Serialization;

namespace LorsaBex.Hub.WinUI;

public sealed record HubChangePasswordRequest(string CurrentPassword, string NewPassword);
public sealed record LinkStatusDto(string Status, string? IxrotoBusinessName,
    DateTimeOffset? LinkedAtUtc, DateTimeOffset? LastSyncAtUtc, string? LastError);
/// <summary>
/// Each business nests two link statuses, so both links are read in one object.
/// </summary>
public sealed record BusinessDto(Guid Id, string Name, string Type, string? Notes,
    DateTimeOffset CreatedAtUtc, LinkStatusDto IxrotoLink, LinkStatusDto PlumberLink);
public sealed record CreateBusinessRequest(string Name, string Type, string? Notes);
/// <summary>
/// Holds the same fields as the create request, so an update replaces all three values.
/// </summary>
public sealed record UpdateBusinessRequest(string Name, string Type, string? Notes);
public sealed record LinkIxrotoRequest(string OwnerEmail, string Password);
public sealed record LinkPlumberRequest(string UserName, string Password);

public sealed record HubCollectionDto(int DayN, int RequiredDays);
