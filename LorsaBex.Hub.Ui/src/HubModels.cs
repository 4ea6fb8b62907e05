/*
 * Immutable request and response records for registering, logging in, changing a password, reading
 * a profile and reading a link status; they hold data only, with no validation or behavior.
 */
namespace LorsaBex.Hub;

public sealed record RegisterRequest(
    string OwnerName,
    string Email,
    string Password,
    string Phone);

public sealed record LoginRequest(string Email, string Password);

public sealed record AuthResponse(
    Guid AccountId,
    string OwnerName,
    string Email,
    string AccessToken,
    DateTime ExpiresAtUtc);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

public sealed record ProfileResponse(
    Guid AccountId,
    string OwnerName,
    string Email,
    string Phone,
    DateTime CreatedAtUtc);

/// <summary>
/// Only Status is non-nullable; every other member here may be null.
/// </summary>
public sealed record LinkStatusDto(
    string Status,
    string? IxrotoBusinessName,
    DateTime? LinkedAtUtc,
    DateTime? LastSyncAtUtc,
    string? LastError);
