// Stand-in for the hub's v2 server (the API behind MELVIVIK_HUB_API_URL that the desktop program
// and the phone app call) and for IXROTO's release service (IXROTO_API_URL,
// /api/launcher/releases/latest). It serves every call the two clients make, in the JSON shapes
// their records read, and computes each answer from its in-memory state and the data files in
// Data/ (or --data <dir>). Not the real server: accounts, tokens and businesses live only while it
// runs. Start: dotnet run --project stubs/HubServer -- --port 5080 [--data <dir>]
using System.Globalization;
using HubServer;

var port = 5080;
var dataDir = Path.Combine(AppContext.BaseDirectory, "Data");
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i], CultureInfo.InvariantCulture);
    else if (args[i] == "--data") dataDir = Path.GetFullPath(args[++i]);
}

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var state = new HubState();
var releases = new Releases(Path.Combine(AppContext.BaseDirectory, "Keys"));
HubData Data() => HubData.Load(dataDir);

static IResult Error(int status, string? error, string? message = null) => error is null
    ? Results.Json(new { message }, statusCode: status)
    : Results.Json(new { error, message }, statusCode: status);

static object AuthDto(Account a, (string Token, DateTimeOffset ExpiresAtUtc) t)
    => new { accountId = a.Id, ownerName = a.OwnerName, email = a.Email, accessToken = t.Token, expiresAtUtc = t.ExpiresAtUtc };

// Resolves the Bearer token of the request: 401 without a valid one, 403 for a suspended account.
(Account? Account, HubData Data, IResult? Fail) Authorize(HttpRequest request)
{
    var data = Data();
    var header = request.Headers.Authorization.ToString();
    var account = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? state.FromToken(header[7..].Trim()) : null;
    if (account is null) return (null, data, Error(401, "unauthorized", "Сессия истекла. Войдите снова."));
    if (state.IsSuspended(account, data)) return (null, data, Error(403, "suspended"));
    return (account, data, null);
}

static int? ParseDays(HttpRequest request)
{
    var raw = request.Query["days"].ToString();
    if (raw.Length == 0) return 7;
    return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var days) && days is >= 1 and <= 90 ? days : null;
}

// ---------- auth ----------

app.MapPost("/api/hub/auth/login", (LoginIn body) =>
{
    var data = Data();
    var account = string.IsNullOrWhiteSpace(body.Email) ? null : state.FindAccount(body.Email, data);
    if (account is null || account.Password != body.Password) return Error(401, "invalid_credentials");
    if (state.IsSuspended(account, data)) return Error(403, "suspended");
    return Results.Ok(AuthDto(account, state.IssueToken(account)));
});

app.MapPost("/api/hub/auth/register", (RegisterIn body) =>
{
    if (string.IsNullOrWhiteSpace(body.OwnerName) || string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password))
        return Error(400, null, "Заполните имя, e-mail и пароль.");
    if (!body.Email.Contains('@')) return Error(400, null, "Некорректный e-mail.");
    var account = state.Register(body.OwnerName, body.Email, body.Password, body.Phone, Data());
    if (account is null) return Error(409, null, "Этот e-mail уже зарегистрирован. Войдите или восстановите пароль.");
    return Results.Ok(AuthDto(account, state.IssueToken(account)));
});

app.MapPost("/api/hub/auth/refresh", (HttpRequest request) =>
{
    var (account, _, fail) = Authorize(request);
    return fail ?? Results.Ok(AuthDto(account!, state.IssueToken(account!)));
});

app.MapPut("/api/hub/auth/password", (HttpRequest request, PasswordIn body) =>
{
    var (account, _, fail) = Authorize(request);
    if (fail is not null) return fail;
    // Both fields carry the text: the phone shows "error", the desktop "message".
    const string bad = "Текущий пароль указан неверно.";
    if (account!.Password != body.CurrentPassword) return Error(400, bad, bad);
    if (string.IsNullOrWhiteSpace(body.NewPassword)) return Error(400, "Введите новый пароль.", "Введите новый пароль.");
    state.Update(() => account.Password = body.NewPassword);
    return Results.Ok(new { message = "Пароль обновлён." });
});

app.MapGet("/api/hub/profile", (HttpRequest request) =>
{
    var (account, _, fail) = Authorize(request);
    return fail ?? Results.Ok(new
    {
        accountId = account!.Id, ownerName = account.OwnerName, email = account.Email,
        phone = account.Phone ?? "", createdAtUtc = account.CreatedAtUtc,
    });
});

// ---------- businesses and links ----------

app.MapGet("/api/hub/businesses", (HttpRequest request) =>
{
    var (account, data, fail) = Authorize(request);
    if (fail is not null) return fail;
    var analytics = new Analytics(data, DateTimeOffset.UtcNow);
    return Results.Ok(state.BusinessesOf(account!).Select(analytics.ToDto));
});

app.MapPost("/api/hub/businesses", (HttpRequest request, BusinessIn body) =>
{
    var (account, data, fail) = Authorize(request);
    if (fail is not null) return fail;
    if (string.IsNullOrWhiteSpace(body.Name)) return Error(400, null, "Введите название бизнеса.");
    if (string.IsNullOrWhiteSpace(body.Type)) return Error(400, null, "Выберите тип бизнеса.");
    var business = state.AddBusiness(account!, body.Name, body.Type, body.Notes);
    return Results.Created($"/api/hub/businesses/{business.Id}", new Analytics(data, DateTimeOffset.UtcNow).ToDto(business));
});

app.MapDelete("/api/hub/businesses/{id:guid}", (HttpRequest request, Guid id) =>
{
    var (account, _, fail) = Authorize(request);
    if (fail is not null) return fail;
    var business = state.FindBusiness(account!, id);
    if (business is null) return Error(404, "not_found", "Бизнес не найден.");
    state.Update(() => business.Archived = true);
    return Results.NoContent();
});

// Checks the login against the source accounts in the data: 401 unknown login or wrong password,
// 503 a source marked unavailable, 403 a suspended account.
IResult Link(HttpRequest request, Guid id, string kind, string? login, string? password)
{
    var (account, data, fail) = Authorize(request);
    if (fail is not null) return fail;
    var business = state.FindBusiness(account!, id);
    if (business is null) return Error(404, "not_found", "Бизнес не найден.");
    var source = string.IsNullOrWhiteSpace(login) ? null : data.FindSource(kind, login);
    if (source is null) return Error(401, "invalid_credentials");
    if (source.Unavailable) return Error(503, "source_unavailable");
    if (source.Password != password) return Error(401, "invalid_credentials");
    if (source.Suspended) return Error(403, "suspended");
    var link = new SourceLink(kind, source.Login, DateTimeOffset.UtcNow, source.Password);
    state.Update(() => { if (kind == "ixroto") business.Ixroto = link; else business.Plumber = link; });
    return Results.Ok(new Analytics(data, DateTimeOffset.UtcNow).ToDto(business));
}

IResult Unlink(HttpRequest request, Guid id, string kind)
{
    var (account, _, fail) = Authorize(request);
    if (fail is not null) return fail;
    var business = state.FindBusiness(account!, id);
    if (business is null) return Error(404, "not_found", "Бизнес не найден.");
    state.Update(() => { if (kind == "ixroto") business.Ixroto = null; else business.Plumber = null; });
    return Results.NoContent();
}

app.MapPost("/api/hub/businesses/{id:guid}/link/ixroto", (HttpRequest request, Guid id, LinkIxrotoIn body)
    => Link(request, id, "ixroto", body.OwnerEmail, body.Password));
app.MapPost("/api/hub/businesses/{id:guid}/link/plumber", (HttpRequest request, Guid id, LinkPlumberIn body)
    => Link(request, id, "plumber", body.UserName, body.Password));
app.MapDelete("/api/hub/businesses/{id:guid}/link", (HttpRequest request, Guid id) => Unlink(request, id, "ixroto"));
app.MapDelete("/api/hub/businesses/{id:guid}/link/plumber", (HttpRequest request, Guid id) => Unlink(request, id, "plumber"));

// ---------- analytics ----------

app.MapGet("/api/hub/businesses/{id:guid}/analytics/summary", (HttpContext context, Guid id) =>
{
    var (account, data, fail) = Authorize(context.Request);
    if (fail is not null) return fail;
    var business = state.FindBusiness(account!, id);
    if (business is null) return Error(404, "not_found", "Бизнес не найден.");
    if (ParseDays(context.Request) is not { } days) return Error(400, null, "days: от 1 до 90.");
    var analytics = new Analytics(data, DateTimeOffset.UtcNow);
    var view = analytics.View(business);
    switch (view.State)
    {
        case "no_source": return Error(404, "no_data");
        case "suspended": return Error(403, "suspended");
        case "unavailable": return Error(503, "source_unavailable");
    }
    context.Response.Headers["X-Hub-Data-State"] = view.State;
    context.Response.Headers["X-Hub-Data-As-Of"] = view.AsOfUtc!.Value.ToString("o", CultureInfo.InvariantCulture);
    return Results.Ok(analytics.Summary(view, days));
});

app.MapGet("/api/hub/businesses/{id:guid}/staff", (HttpRequest request, Guid id) =>
{
    var (account, data, fail) = Authorize(request);
    if (fail is not null) return fail;
    var business = state.FindBusiness(account!, id);
    if (business is null) return Error(404, "not_found", "Бизнес не найден.");
    return Results.Ok(new Analytics(data, DateTimeOffset.UtcNow).Staff([business]));
});

app.MapGet("/api/hub/staff", (HttpRequest request) =>
{
    var (account, data, fail) = Authorize(request);
    return fail ?? Results.Ok(new Analytics(data, DateTimeOffset.UtcNow).Staff(state.BusinessesOf(account!)));
});

app.MapGet("/api/hub/portfolio/summary", (HttpRequest request) =>
{
    var (account, data, fail) = Authorize(request);
    if (fail is not null) return fail;
    if (ParseDays(request) is not { } days) return Error(400, null, "days: от 1 до 90.");
    return Results.Ok(new Analytics(data, DateTimeOffset.UtcNow).Portfolio(state.BusinessesOf(account!), days));
});

app.MapGet("/api/hub/advisor/insights", (HttpRequest request) =>
{
    var (account, data, fail) = Authorize(request);
    return fail ?? Results.Ok(new Analytics(data, DateTimeOffset.UtcNow).Advisor(state.BusinessesOf(account!)));
});

app.MapGet("/api/hub/catalog", (HttpRequest request) =>
{
    var (account, data, fail) = Authorize(request);
    return fail ?? Results.Ok(new Analytics(data, DateTimeOffset.UtcNow).Catalog(state.BusinessesOf(account!)));
});

// ---------- releases ----------

// The package address is absolute and built from the request's host, so a client downloads from
// the server it asked; the signature sits beside it at <downloadUrl>.sig.
IResult Latest(HttpRequest request, Dictionary<string, ReleaseInfo> channels)
{
    var channel = request.Query["channel"].ToString();
    if (!channels.TryGetValue(channel, out var info)) return Error(404, "no_release", "Выпусков нет.");
    var package = releases.Get(channel, info.Version);
    var url = $"{request.Scheme}://{request.Host}{request.PathBase}/downloads/{Uri.EscapeDataString(channel)}/{package.FileName}";
    return Results.Ok(new ReleaseOut(info.Version, url, package.Sha256, info.Notes,
        new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero).AddDays(-info.PublishedDaysAgo)));
}

app.MapGet("/api/hub/releases/latest", (HttpRequest request) => Latest(request, Data().Releases.Hub));
app.MapGet("/api/launcher/releases/latest", (HttpRequest request) => Latest(request, Data().Releases.Launcher));

app.MapGet("/downloads/{channel}/{file}", (string channel, string file) =>
{
    var releasesFile = Data().Releases;
    var info = releasesFile.Hub.GetValueOrDefault(channel) ?? releasesFile.Launcher.GetValueOrDefault(channel);
    if (info is null) return Results.NotFound();
    var package = releases.Get(channel, info.Version);
    if (file == package.FileName) return Results.Bytes(package.Bytes, "application/octet-stream", package.FileName);
    if (file == package.FileName + ".sig") return Results.Text(package.Signature, "text/plain");
    return Results.NotFound();
});

Console.WriteLine($"Hub server stand-in on http://127.0.0.1:{port} (data: {dataDir})");
app.Run();

record LoginIn(string? Email, string? Password);
record RegisterIn(string? OwnerName, string? Email, string? Password, string? Phone);
record PasswordIn(string? CurrentPassword, string? NewPassword);
record BusinessIn(string? Name, string? Type, string? Notes);
record LinkIxrotoIn(string? OwnerEmail, string? Password);
record LinkPlumberIn(string? UserName, string? Password);
