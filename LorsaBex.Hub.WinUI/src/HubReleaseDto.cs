using System;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// Latest release of one channel (hub-win, hub-android, IXROTO's stable): the package's address,
/// its SHA-256 in hex, and the detached signature beside it at DownloadUrl + ".sig".
/// </summary>
public sealed record HubReleaseDto(string Version, string DownloadUrl, string Sha256, string? ReleaseNotes, DateTimeOffset? PublishedAtUtc);
