// Hub server stand-in (stubs/HubServer): its in-memory state.
using System.Security.Cryptography;
using System.Text;

namespace HubServer;

// What the hub server keeps while it runs: accounts, bearer tokens and businesses with their links.
// All of it lives in memory; a restart starts from the data files again.

public sealed class Account
{
    public Guid Id { get; init; }
    public required string OwnerName { get; set; }
    public required string Email { get; init; }
    public required string Password { get; set; }
    public string? Phone { get; set; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    /// <summary>Accounts taken from sources.json read their suspended flag from the data each time.</summary>
    public bool Seeded { get; init; }
}

/// <summary>A link to a source account, by its login (IXROTO e-mail or PLUMBER user name) and the password it was made with.</summary>
public sealed record SourceLink(string Kind, string Login, DateTimeOffset LinkedAtUtc, string Password);

public sealed class Business
{
    public Guid Id { get; init; }
    public Guid OwnerId { get; init; }
    public required string Name { get; init; }
    public required string Type { get; init; }
    public string? Notes { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public bool Archived { get; set; }
    public SourceLink? Ixroto { get; set; }
    public SourceLink? Plumber { get; set; }
    /// <summary>The clients show the IXROTO link when both are set; analytics follow the same one.</summary>
    public SourceLink? Source => Ixroto ?? Plumber;
}

public sealed class HubState
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(12);

    readonly Lock gate = new();
    readonly List<Account> accounts = new();
    readonly Dictionary<string, (Guid AccountId, DateTimeOffset ExpiresAtUtc)> tokens = new();
    readonly List<Business> businesses = new();

    public Account? FindAccount(string email, HubData data)
    {
        lock (gate)
        {
            var found = accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
            if (found is not null) return found;
            var seed = data.Sources.HubAccounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
            if (seed is null) return null;
            found = new Account
            {
                Id = StableGuid("hub-account/" + seed.Email.ToLowerInvariant()),
                OwnerName = seed.OwnerName, Email = seed.Email, Password = seed.Password, Phone = seed.Phone,
                CreatedAtUtc = DateTimeOffset.UtcNow, Seeded = true,
            };
            accounts.Add(found);
            return found;
        }
    }

    public bool IsSuspended(Account account, HubData data)
        => account.Seeded && data.Sources.HubAccounts.Any(a =>
            a.Suspended && string.Equals(a.Email, account.Email, StringComparison.OrdinalIgnoreCase));

    public Account? Register(string ownerName, string email, string password, string? phone, HubData data)
    {
        lock (gate)
        {
            if (FindAccount(email, data) is not null) return null;
            var account = new Account
            {
                Id = Guid.NewGuid(), OwnerName = ownerName.Trim(), Email = email.Trim(), Password = password,
                Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(), CreatedAtUtc = DateTimeOffset.UtcNow,
            };
            accounts.Add(account);
            return account;
        }
    }

    public (string Token, DateTimeOffset ExpiresAtUtc) IssueToken(Account account)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var expires = DateTimeOffset.UtcNow + TokenLifetime;
        lock (gate) tokens[token] = (account.Id, expires);
        return (token, expires);
    }

    public Account? FromToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        lock (gate)
        {
            if (!tokens.TryGetValue(token, out var entry)) return null;
            if (entry.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                tokens.Remove(token);
                return null;
            }
            return accounts.FirstOrDefault(a => a.Id == entry.AccountId);
        }
    }

    public List<Business> BusinessesOf(Account account)
    {
        lock (gate)
            return businesses.Where(b => b.OwnerId == account.Id && !b.Archived).OrderBy(b => b.CreatedAtUtc).ToList();
    }

    public Business? FindBusiness(Account account, Guid id)
    {
        lock (gate)
            return businesses.FirstOrDefault(b => b.Id == id && b.OwnerId == account.Id && !b.Archived);
    }

    public Business AddBusiness(Account account, string name, string type, string? notes)
    {
        var business = new Business
        {
            Id = Guid.NewGuid(), OwnerId = account.Id, Name = name.Trim(), Type = type.Trim(), Notes = notes,
            CreatedAtUtc = DateTimeOffset.UtcNow,
        };
        lock (gate) businesses.Add(business);
        return business;
    }

    public void Update(Action change)
    {
        lock (gate) change();
    }

    /// <summary>A Guid that is the same on every run for the same text (stores, products, staff).</summary>
    public static Guid StableGuid(string text) => new(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}
