// Hub server stand-in (stubs/HubServer): the records of its data files.
using System.Text.Json;

namespace HubServer;

// The data files beside the stand-in (Data/ or the folder given with --data). They are read again
// on every request, so a test that edits its own copy sees the change at once.

/// <summary>sources.json: the hub's seeded accounts and the IXROTO / PLUMBER accounts linking checks.</summary>
public sealed record SourcesFile(
    int Seed,
    int RequiredDays,
    int StaleAfterMinutes,
    int TrialDays,
    string Currency,
    List<SeedAccount> HubAccounts,
    List<SourceAccount> Ixroto,
    List<SourceAccount> Plumber);

/// <summary>A hub account that exists before anyone registers (for example a suspended one).</summary>
public sealed record SeedAccount(string OwnerName, string Email, string Password, string? Phone, bool Suspended);

/// <summary>
/// One account in a source application. IXROTO accounts are found by Email, PLUMBER ones by UserName.
/// HistoryDays is how many days (up to today) the source holds; LastAnswerMinutesAgo is when it last
/// answered the hub. SubscriptionStatus / PlanName are its subscription; without them it has none.
/// </summary>
public sealed record SourceAccount(
    string? Email,
    string? UserName,
    string Password,
    string BusinessName,
    bool Suspended,
    bool Unavailable,
    int HistoryDays,
    int LastAnswerMinutesAgo,
    string? SubscriptionStatus,
    string? PlanName,
    List<SourceStore> Stores,
    List<SourceProduct> Products,
    List<SourceStaff> Staff)
{
    public string Login => Email ?? UserName ?? "";
}

/// <summary>TrendPctPerWeek moves sales week over week (negative: sales fall towards today).</summary>
public sealed record SourceStore(string Id, string Name, string Type, bool HasCounter, int ReceiptsPerDay,
    double ConversionPct, int OpenHour, int CloseHour, double TrendPctPerWeek);

public sealed record SourceProduct(string Id, string Name, decimal Price, double Weight);

/// <summary>Basket below 1 makes this member sell single-item receipts more often.</summary>
public sealed record SourceStaff(string Id, string Name, string Role, string StoreId, decimal? MonthlySalary,
    bool IsActive, double Basket);

/// <summary>catalog.json: one app of the platform; Source names the link its subscription follows.</summary>
public sealed record CatalogApp(string Code, string Name, string BusinessType, string? DescriptionRu,
    decimal? MonthlyPrice, string? Currency, string Availability, string? DownloadChannel, string? WebsiteUrl,
    string? Source);

/// <summary>releases.json: the hub's channels and IXROTO's launcher channels.</summary>
public sealed record ReleasesFile(Dictionary<string, ReleaseInfo> Hub, Dictionary<string, ReleaseInfo> Launcher);

public sealed record ReleaseInfo(string Version, string? Notes, int PublishedDaysAgo);

public sealed class HubData
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };

    public required SourcesFile Sources { get; init; }
    public required List<CatalogApp> Catalog { get; init; }
    public required ReleasesFile Releases { get; init; }

    public static HubData Load(string dir) => new()
    {
        Sources = Read<SourcesFile>(dir, "sources.json"),
        Catalog = Read<List<CatalogApp>>(dir, "catalog.json"),
        Releases = Read<ReleasesFile>(dir, "releases.json"),
    };

    static T Read<T>(string dir, string name)
        => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(dir, name)), Json)
           ?? throw new InvalidDataException(name + " is empty.");

    public SourceAccount? FindSource(string kind, string login) =>
        (kind == "ixroto" ? Sources.Ixroto : Sources.Plumber)
        .FirstOrDefault(a => string.Equals(a.Login, login.Trim(), StringComparison.OrdinalIgnoreCase));
}
