/*
 * Calls HubApi directly against the shared hub server, checking the requests the desktop window
 * makes: sign-in, registration, refreshing a saved session, each section's endpoint, and the text
 * of failed calls. A client sends authorized requests only after AccessToken is set from a
 * sign-in, registration or refresh result. The tests run in the "hub server" collection, so one
 * HubServerProcess serves them all. Each test calls TestEnvironment.Reset with it before its first
 * request.
 */
using System.Net;
using LorsaBex.Hub.Tests;
using Xunit;

namespace LorsaBex.Hub.WinUI.Tests;

[Collection("hub server")]
public sealed class HubApiTests
{
    readonly HubServerProcess server;

    /// <summary>
    /// xUnit creates a new instance for each test, so this reset runs before every test and theory
    /// case.
    /// </summary>
    public HubApiTests(HubServerProcess server) => TestEnvironment.Reset(this.server = server);

    /// <summary>Sign-in as Login_Click and ApplySession do it: the token opens the owner's businesses.</summary>
    [Fact]
    public async Task Login_GivesTheTokenThatOpensTheOwnersBusinesses()
    {
        var api = new HubApi();
        var auth = await api.LoginAsync("demo@lorsabex.example", "Demo-2025!");
        // Without this assignment the businesses request below would go out without the token.
        api.AccessToken = auth.AccessToken;

        Assert.Equal("Демо Владелец", auth.OwnerName);
        Assert.NotNull(await api.GetAsync<List<BusinessDto>>("/api/hub/businesses"));
    }

    /// <summary>Register_Click (empty phone sent as null): a new owner lands in an empty registry.</summary>
    [Fact]
    public async Task Register_SignsInANewOwnerWithNoBusinesses()
    {
        var api = new HubApi();
        var email = $"new-{Guid.NewGuid():N}@lorsabex.example";
        // Passes null for the phone, as the window does when the phone field is empty.
        var auth = await api.RegisterAsync("Новый Владелец", email, "Secret-1", null!);
        api.AccessToken = auth.AccessToken;

        Assert.Equal(email, auth.Email);
        Assert.Empty(await api.GetAsync<List<BusinessDto>>("/api/hub/businesses"));
    }

    /// <summary>RestoreSessionAsync: the token saved by the last run is refreshed by a new client.</summary>
    [Fact]
    public async Task Refresh_WithTheSavedToken_GivesANewWorkingToken()
    {
        var auth = await new HubApi().LoginAsync("demo@lorsabex.example", "Demo-2025!");
        // Saving and loading the session stands for the previous run; the new client starts only
        // with the stored token.
        HubSessionStore.Save(new HubSession(auth.AccessToken, auth.OwnerName, auth.Email));

        var api = new HubApi { AccessToken = HubSessionStore.Load()!.AccessToken };
        var refreshed = await api.RefreshAsync();
        api.AccessToken = refreshed.AccessToken;

        // Refresh must issue a different token, and the profile call shows that the new token
        // works.
        Assert.NotEqual(auth.AccessToken, refreshed.AccessToken);
        Assert.Equal(auth.Email, (await api.GetAsync<HubProfileDto>("/api/hub/profile")).Email);
    }

    /// <summary>
    /// Each section's load, with the record the window reads, for an owner with one pharmacy linked
    /// to the live IXROTO account (as the add and link dialogs do it).
    /// </summary>
    [Theory]
    [InlineData("Portfolio")]
    [InlineData("Registry")]
    [InlineData("Staff")]
    [InlineData("Advisor")]
    [InlineData("Apps")]
    [InlineData("Settings")]
    [InlineData("BusinessDetail")]
    public async Task Section_LoadsItsEndpoint(string section)
    {
        var api = new HubApi();
        var email = $"owner-{Guid.NewGuid():N}@lorsabex.example";
        // Each theory case registers its own owner, so the single-item and count checks below see
        // only this owner's data.
        api.AccessToken = (await api.RegisterAsync("Владелец", email, "Secret-1", "+992900000009")).AccessToken;
        var business = await api.PostAsync<CreateBusinessRequest, BusinessDto>("/api/hub/businesses",
            new CreateBusinessRequest("Шифо", "Pharmacy", null));
        // Linking to a source account that is live gives the sections data to load.
        await api.PostAsync<object>($"/api/hub/businesses/{business.Id}/link/ixroto",
            new LinkIxrotoRequest("owner@shifo.example", "Shifo-2025!"));

        // The InlineData names must match HubNav members exactly, or Enum.Parse throws before any
        // check runs.
        switch (Enum.Parse<HubNav>(section))
        {
            case HubNav.Portfolio:
                var portfolio = await api.GetAsync<PortfolioSummaryDto>("/api/hub/portfolio/summary?days=7");
                Assert.Equal(1, portfolio.Totals.BusinessesWithData);
                Assert.Equal("live", Assert.Single(portfolio.Businesses).State);
                break;
            case HubNav.Registry:
                var list = await api.GetAsync<List<BusinessDto>>("/api/hub/businesses");
                Assert.Equal("Active", Assert.Single(list).IxrotoLink.Status);
                break;
            case HubNav.Staff:
                Assert.True((await api.GetAsync<StaffResponse>("/api/hub/staff")).TotalActive > 0);
                break;
            case HubNav.Advisor:
                Assert.Equal(30, (await api.GetAsync<AdvisorInsightsResponse>("/api/hub/advisor/insights")).WindowDays);
                break;
            case HubNav.Apps:
                // Without a subscription status on the source account, the catalogue has no
                // subscription for this app. Inside the scope it is Active and is tied to the new
                // business.
                Assert.Null((await api.GetAsync<List<CatalogItemDto>>("/api/hub/catalog")).Single(a => a.Code == "ixroto").Subscription);
                using (server.SetSource("owner@shifo.example", ("subscriptionStatus", "Active")))
                {
                    var catalog = await api.GetAsync<List<CatalogItemDto>>("/api/hub/catalog");
                    Assert.Equal(business.Id, catalog.Single(a => a.Code == "ixroto").Subscription?.BusinessId);
                }
                break;
            case HubNav.Settings:
                Assert.Equal(email, (await api.GetAsync<HubProfileDto>("/api/hub/profile")).Email);
                break;
            case HubNav.BusinessDetail:
                // Returns the summary together with its state and as-of time; the linked account
                // gives two stores.
                var (summary, state, asOf) = await api.GetBusinessAnalyticsAsync(business.Id, 7);
                Assert.Equal(("live", 2), (state, summary.Stores.Count));
                Assert.NotNull(asOf);
                break;
        }
    }

    /// <summary>
    /// The text of a failed call: the server's message first, then the text for its error code,
    /// then the default for the status when the body is empty.
    /// </summary>
    [Theory]
    [InlineData("register", HttpStatusCode.Conflict, null, "Этот e-mail уже зарегистрирован. Войдите или восстановите пароль.")]
    [InlineData("login", HttpStatusCode.Unauthorized, "invalid_credentials", "Неверный e-mail или пароль.")]
    [InlineData("empty", HttpStatusCode.NotFound, null, "Данные не найдены.")]
    public async Task FailedCall_ThrowsWithItsText(string call, HttpStatusCode status, string? code, string message)
    {
        var api = new HubApi();
        // The task starts here; ThrowsAsync awaits it and takes the HubApiException it fails with.
        Task work = call switch
        {
            "register" => api.RegisterAsync("Демо", "demo@lorsabex.example", "x", ""),
            "login" => api.LoginAsync("demo@lorsabex.example", "wrong"),
            _ => api.GetAsync<HubProfileDto>("/api/hub/no-such-path"),
        };
        var ex = await Assert.ThrowsAsync<HubApiException>(() => work);
        // Compares status, error code and message together, so a right text with a wrong status or
        // code still fails.
        Assert.Equal((status, code, message), (ex.StatusCode, ex.ErrorCode, ex.Message));
    }
}
