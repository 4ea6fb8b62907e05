// Hub server stand-in (stubs/HubServer): its computed answers.
namespace HubServer;

// Answers computed from the state and the data files: sales are generated per store and day from the
// data's fixed seed, so the same data and period always give the same figures.

public sealed record LinkStatusOut(string Status, string? IxrotoBusinessName, DateTimeOffset? LinkedAtUtc,
    DateTimeOffset? LastSyncAtUtc, string? LastError);
public sealed record BusinessOut(Guid Id, string Name, string Type, string? Notes, DateTimeOffset CreatedAtUtc,
    LinkStatusOut? IxrotoLink, LinkStatusOut? PlumberLink);
public sealed record CollectionOut(int DayN, int RequiredDays);
public sealed record TotalsOut(decimal Revenue, int Receipts, decimal AvgReceipt, int? Visitors, double? ConversionPct);
public sealed record DayPointOut(DateOnly Day, decimal Revenue, int Receipts);
public sealed record TopProductOut(Guid ProductId, string Name, decimal Qty, decimal Revenue);
public sealed record StaffStatOut(Guid UserId, string Name, int Receipts, decimal Revenue, decimal AvgReceipt, double? ReceiptsPerVisitor);
public sealed record StoreOut(Guid StoreId, string Name, string Type, bool HasCounter, decimal Revenue, int Receipts,
    decimal AvgReceipt, int? Visitors, double? ConversionPct, List<DayPointOut> RevenueByDay, List<int> ReceiptsByHour,
    List<int>? VisitorsByHour, List<TopProductOut> TopProducts, List<StaffStatOut> Staff);
public sealed record SummaryOut(Guid BusinessId, string BusinessName, int Days, string Currency, string State,
    DateTimeOffset? AsOfUtc, DateTimeOffset GeneratedAtUtc, TotalsOut Totals, CollectionOut? Collection, List<StoreOut> Stores);
public sealed record PortfolioTotalsOut(decimal Revenue, int Receipts, decimal AvgReceipt, int ActiveBusinesses,
    int LinkedBusinesses, int BusinessesWithData);
public sealed record PortfolioBusinessOut(Guid BusinessId, string Name, string BusinessType, string State,
    DateTimeOffset? AsOfUtc, decimal? Revenue, int? Receipts, decimal? AvgReceipt, List<DayPointOut> RevenueByDay,
    string SubscriptionStatus, CollectionOut? Collection);
public sealed record PortfolioOut(DateTimeOffset GeneratedAtUtc, int WindowDays, string Currency,
    PortfolioTotalsOut Totals, List<PortfolioBusinessOut> Businesses);
public sealed record StaffMemberOut(Guid Id, string Source, string SourceUserId, string Name, string Role,
    string StoreName, decimal? MonthlySalary, bool IsActive);
public sealed record StaffBusinessOut(Guid BusinessId, string BusinessName, string BusinessType, int ActiveCount,
    decimal MonthlyPayroll, List<StaffMemberOut> Members);
public sealed record StaffOut(int TotalActive, decimal TotalMonthlyPayroll, List<StaffBusinessOut> Businesses);
public sealed record InsightOut(string Title, string Detail, decimal EstimatedImpactTjs, string Severity,
    string Category, Guid? BusinessId, string? BusinessName);
public sealed record CollectingOut(Guid BusinessId, string BusinessName, int DayN, int RequiredDays);
public sealed record AdvisorOut(DateTimeOffset GeneratedAtUtc, int WindowDays, string Currency,
    decimal TotalOpportunityTjs, List<InsightOut> Insights, List<CollectingOut> Collecting);
public sealed record SubscriptionOut(Guid BusinessId, string BusinessName, string Status, string? PlanName,
    DateTimeOffset? CurrentPeriodEndsAtUtc);
public sealed record CatalogOut(string Code, string Name, string BusinessType, string? DescriptionRu,
    decimal? MonthlyPrice, string? Currency, string Availability, string? DownloadChannel, string? WebsiteUrl,
    SubscriptionOut? Subscription);

/// <summary>
/// Where a business's data stands. State is no_source, unavailable (the linked account is gone from
/// the data), suspended, collecting (less history than RequiredDays), stale (the source last answered
/// longer ago than StaleAfterMinutes) or live.
/// </summary>
public sealed record SourceView(Business Business, SourceLink? Link, SourceAccount? Account, string State,
    DateTimeOffset? AsOfUtc, CollectionOut? Collection)
{
    public bool HasData => State is "live" or "stale" or "collecting";
    public string SourceCode => Link?.Kind ?? "";
}

public sealed class Analytics(HubData data, DateTimeOffset now)
{
    const int AdvisorWindowDays = 30;
    readonly SourcesFile src = data.Sources;
    readonly DateOnly today = DateOnly.FromDateTime(now.UtcDateTime);

    public SourceView View(Business business)
    {
        var link = business.Source;
        if (link is null) return new(business, null, null, "no_source", null, null);
        var account = data.FindSource(link.Kind, link.Login);
        if (account is null) return new(business, link, null, "unavailable", null, null);
        var asOf = now.AddMinutes(-account.LastAnswerMinutesAgo);
        if (account.Suspended) return new(business, link, account, "suspended", asOf, null);
        var collection = account.HistoryDays < src.RequiredDays
            ? new CollectionOut(Math.Max(account.HistoryDays, 0), src.RequiredDays)
            : null;
        var state = collection is not null ? "collecting"
            : account.LastAnswerMinutesAgo > src.StaleAfterMinutes ? "stale"
            : "live";
        return new(business, link, account, state, asOf, collection);
    }

    // ---------- link status, subscription ----------

    public BusinessOut ToDto(Business b) =>
        new(b.Id, b.Name, b.Type, b.Notes, b.CreatedAtUtc, LinkStatus(b.Ixroto), LinkStatus(b.Plumber));

    LinkStatusOut? LinkStatus(SourceLink? link)
    {
        if (link is null) return null;
        var account = data.FindSource(link.Kind, link.Login);
        var error = account is null ? "Аккаунт источника не найден."
            : account.Suspended ? "Аккаунт источника приостановлен."
            : null;
        // The owner changed the source account's password since linking: the link needs a new sign-in.
        var status = account is not null && account.Password != link.Password ? "TokenExpired" : "Active";
        return new(status, account?.BusinessName, link.LinkedAtUtc,
            account is null ? null : now.AddMinutes(-account.LastAnswerMinutesAgo), error);
    }

    /// <summary>Only what the source account's data sets (none by default); a Trialing one ends trialDays after linking.</summary>
    public SubscriptionOut? Subscription(SourceView view)
    {
        if (view.Link is null || view.Account?.SubscriptionStatus is not { } status) return null;
        DateTimeOffset? ends = status == "Trialing" ? view.Link.LinkedAtUtc.AddDays(src.TrialDays) : null;
        return new(view.Business.Id, view.Business.Name, status, view.Account.PlanName, ends);
    }

    // ---------- sales ----------

    sealed class StoreTally
    {
        public readonly SortedDictionary<DateOnly, (decimal Revenue, int Receipts)> Days = new();
        public readonly int[] ReceiptsByHour = new int[24];
        public readonly int[] VisitorsByHour = new int[24];
        public readonly Dictionary<string, (decimal Qty, decimal Revenue)> Products = new();
        public readonly Dictionary<string, (int Receipts, decimal Revenue)> Staff = new();
        public decimal Revenue;
        public int Receipts;
    }

    /// <summary>The days of the window that the source holds: within its history and not after its last answer.</summary>
    IEnumerable<DateOnly> WindowDays(SourceAccount account, int days)
    {
        var lastDay = DateOnly.FromDateTime(now.AddMinutes(-account.LastAnswerMinutesAgo).UtcDateTime);
        for (var ago = days - 1; ago >= 0; ago--)
        {
            var day = today.AddDays(-ago);
            if (ago < account.HistoryDays && day <= lastDay) yield return day;
        }
    }

    StoreTally Tally(SourceAccount account, SourceStore store, int days)
    {
        var tally = new StoreTally();
        foreach (var day in WindowDays(account, days))
            Generate(account, store, day, tally);
        return tally;
    }

    void Generate(SourceAccount account, SourceStore store, DateOnly day, StoreTally tally)
    {
        var rng = new Random(Fnv($"{src.Seed}/{account.Login}/{store.Id}/{day.DayNumber}"));
        // Opening hours default to 8–22 when the data gives none.
        var (open, close) = store.CloseHour > store.OpenHour
            ? (Math.Max(store.OpenHour, 0), Math.Min(store.CloseHour, 24))
            : (8, 22);
        var hourWeights = Enumerable.Range(0, 24).Select(h => h < open || h >= close ? 0
            : 1 + 1.5 * Math.Exp(-Math.Pow(h - 12.5, 2) / 4) + 2 * Math.Exp(-Math.Pow(h - 18.5, 2) / 4)).ToArray();
        var weekday = day.DayOfWeek switch { DayOfWeek.Saturday => 1.15, DayOfWeek.Friday => 1.08, DayOfWeek.Sunday => 0.9, _ => 1.0 };
        var trend = Math.Pow(1 + store.TrendPctPerWeek / 100.0, -(today.DayNumber - day.DayNumber) / 7.0);
        var count = (int)Math.Round(store.ReceiptsPerDay * weekday * trend * (0.85 + rng.NextDouble() * 0.3));
        var staff = account.Staff.Where(s => s.StoreId == store.Id && s.IsActive).ToList();
        var products = account.Products;
        var productWeights = products.Select(p => p.Weight > 0 ? p.Weight : 1).ToArray();
        var hours = new int[24];
        decimal dayRevenue = 0;
        for (var i = 0; i < count && products.Count > 0; i++)
        {
            var hour = Pick(rng, hourWeights);
            var member = staff.Count > 0 ? staff[rng.Next(staff.Count)] : null;
            var items = 1 + rng.Next(3);
            if (member is { Basket: > 0 and < 1 } && rng.NextDouble() > member.Basket) items = 1;
            decimal receipt = 0;
            for (var j = 0; j < items; j++)
            {
                var product = products[Pick(rng, productWeights)];
                var qty = rng.NextDouble() < 0.8 ? 1m : 2m;
                var line = product.Price * qty;
                receipt += line;
                var p = tally.Products.GetValueOrDefault(product.Id);
                tally.Products[product.Id] = (p.Qty + qty, p.Revenue + line);
            }
            hours[hour]++;
            dayRevenue += receipt;
            if (member is not null)
            {
                var s = tally.Staff.GetValueOrDefault(member.Id);
                tally.Staff[member.Id] = (s.Receipts + 1, s.Revenue + receipt);
            }
        }
        var conversion = (store.ConversionPct > 0 ? store.ConversionPct : 35) * (0.9 + rng.NextDouble() * 0.2);
        for (var h = 0; h < 24; h++)
        {
            tally.ReceiptsByHour[h] += hours[h];
            if (store.HasCounter && hourWeights[h] > 0)
                tally.VisitorsByHour[h] += (int)Math.Round(hours[h] * 100 / conversion) + rng.Next(0, 3);
        }
        tally.Days[day] = (dayRevenue, hours.Sum());
        tally.Revenue += dayRevenue;
        tally.Receipts += hours.Sum();
    }

    static int Pick(Random rng, double[] weights)
    {
        var roll = rng.NextDouble() * weights.Sum();
        for (var i = 0; i < weights.Length; i++)
        {
            roll -= weights[i];
            if (roll < 0 && weights[i] > 0) return i;
        }
        return Array.FindLastIndex(weights, w => w > 0);
    }

    static int Fnv(string text)
    {
        unchecked
        {
            var hash = 2166136261u;
            foreach (var ch in text) hash = (hash ^ ch) * 16777619u;
            return (int)(hash & 0x7FFFFFFF);
        }
    }

    static decimal Avg(decimal revenue, int receipts) => receipts > 0 ? Math.Round(revenue / receipts, 2) : 0m;

    // ---------- summary ----------

    public SummaryOut Summary(SourceView view, int days)
    {
        var account = view.Account!;
        var stores = new List<StoreOut>();
        foreach (var store in account.Stores)
        {
            var t = Tally(account, store, days);
            int? visitors = store.HasCounter ? t.VisitorsByHour.Sum() : null;
            stores.Add(new StoreOut(
                HubState.StableGuid($"{view.SourceCode}/{account.Login}/store/{store.Id}"), store.Name,
                string.IsNullOrWhiteSpace(store.Type) ? "store" : store.Type, store.HasCounter,
                Math.Round(t.Revenue, 2), t.Receipts, Avg(t.Revenue, t.Receipts), visitors,
                visitors is > 0 ? Math.Round(t.Receipts * 100.0 / visitors.Value, 1) : null,
                t.Days.Select(d => new DayPointOut(d.Key, Math.Round(d.Value.Revenue, 2), d.Value.Receipts)).ToList(),
                t.ReceiptsByHour.ToList(),
                store.HasCounter ? t.VisitorsByHour.ToList() : null,
                t.Products.OrderByDescending(p => p.Value.Revenue).Take(10)
                    .Select(p => new TopProductOut(HubState.StableGuid($"{view.SourceCode}/{account.Login}/product/{p.Key}"),
                        account.Products.First(x => x.Id == p.Key).Name, p.Value.Qty, Math.Round(p.Value.Revenue, 2)))
                    .ToList(),
                t.Staff.OrderByDescending(s => s.Value.Revenue)
                    .Select(s => new StaffStatOut(StaffId(view, s.Key), account.Staff.First(x => x.Id == s.Key).Name,
                        s.Value.Receipts, Math.Round(s.Value.Revenue, 2), Avg(s.Value.Revenue, s.Value.Receipts),
                        visitors is > 0 ? Math.Round((double)s.Value.Receipts / visitors.Value, 3) : null))
                    .ToList()));
        }

        var revenue = stores.Sum(s => s.Revenue);
        var receipts = stores.Sum(s => s.Receipts);
        var counted = stores.Where(s => s.HasCounter).ToList();
        int? totalVisitors = counted.Count > 0 ? counted.Sum(s => s.Visitors ?? 0) : null;
        double? conversion = totalVisitors is > 0 ? Math.Round(counted.Sum(s => s.Receipts) * 100.0 / totalVisitors.Value, 1) : null;
        return new SummaryOut(view.Business.Id, view.Business.Name, days, src.Currency, view.State, view.AsOfUtc, now,
            new TotalsOut(revenue, receipts, Avg(revenue, receipts), totalVisitors, conversion), view.Collection, stores);
    }

    Guid StaffId(SourceView view, string sourceUserId)
        => HubState.StableGuid($"{view.SourceCode}/{view.Account!.Login}/staff/{sourceUserId}");

    // ---------- portfolio ----------

    public PortfolioOut Portfolio(List<Business> businesses, int days)
    {
        var rows = new List<PortfolioBusinessOut>();
        foreach (var business in businesses)
        {
            var view = View(business);
            var summary = view.HasData ? Summary(view, days) : null;
            var byDay = summary?.Stores.SelectMany(s => s.RevenueByDay).GroupBy(d => d.Day).OrderBy(g => g.Key)
                .Select(g => new DayPointOut(g.Key, g.Sum(d => d.Revenue), g.Sum(d => d.Receipts))).ToList() ?? new();
            rows.Add(new PortfolioBusinessOut(business.Id, business.Name, business.Type, view.State, view.AsOfUtc,
                summary?.Totals.Revenue, summary?.Totals.Receipts, summary?.Totals.AvgReceipt, byDay,
                Subscription(view)?.Status ?? "None", view.Collection));
        }
        var withData = rows.Where(r => r.Revenue is not null).ToList();
        var revenue = withData.Sum(r => r.Revenue ?? 0);
        var receipts = withData.Sum(r => r.Receipts ?? 0);
        return new PortfolioOut(now, days, src.Currency,
            new PortfolioTotalsOut(revenue, receipts, Avg(revenue, receipts), rows.Count,
                businesses.Count(b => b.Source is not null), withData.Count),
            rows);
    }

    // ---------- staff ----------

    public StaffOut Staff(List<Business> businesses)
    {
        var list = new List<StaffBusinessOut>();
        foreach (var business in businesses)
        {
            var view = View(business);
            var members = view.Account is not { } account ? new List<StaffMemberOut>()
                : account.Staff.Select(s => new StaffMemberOut(StaffId(view, s.Id), view.SourceCode, s.Id, s.Name, s.Role,
                    account.Stores.FirstOrDefault(x => x.Id == s.StoreId)?.Name ?? "", s.MonthlySalary, s.IsActive)).ToList();
            var active = members.Where(m => m.IsActive).ToList();
            list.Add(new StaffBusinessOut(business.Id, business.Name, business.Type, active.Count,
                active.Sum(m => m.MonthlySalary ?? 0), members));
        }
        return new StaffOut(list.Sum(b => b.ActiveCount), list.Sum(b => b.MonthlyPayroll), list);
    }

    // ---------- advisor ----------

    public AdvisorOut Advisor(List<Business> businesses)
    {
        var insights = new List<InsightOut>();
        var collecting = new List<CollectingOut>();
        var yearFactor = 365m / AdvisorWindowDays;
        foreach (var business in businesses)
        {
            var view = View(business);
            void Add(string severity, string category, string title, string detail, decimal impact)
                => insights.Add(new InsightOut(title, detail, Math.Max(Math.Round(impact, 0), 0), severity, category, business.Id, business.Name));

            switch (view.State)
            {
                case "no_source":
                    var app = business.Type.ToLowerInvariant() switch { "pharmacy" => "IXROTO", "retail" => "PLUMBER", _ => null };
                    if (app is not null)
                        Add("Info", "Подключение", $"Подключите {app}", $"«{business.Name}» не подключён к {app} — советнику не на чем строить выводы.", 0);
                    continue;
                case "suspended":
                    Add("Critical", "Подписка", "Аккаунт источника приостановлен",
                        $"Данные «{business.Name}» не обновляются: аккаунт {view.Link!.Kind.ToUpperInvariant()} приостановлен.", 0);
                    continue;
                case "unavailable":
                    Add("Warning", "Подключение", "Источник недоступен", $"Аккаунт источника «{business.Name}» не найден.", 0);
                    continue;
                case "collecting":
                    collecting.Add(new CollectingOut(business.Id, business.Name, view.Collection!.DayN, view.Collection.RequiredDays));
                    continue;
                case "stale":
                    Add("Warning", "Подключение", "Источник давно не отвечал",
                        $"Последние данные «{business.Name}» на {view.AsOfUtc:dd.MM HH:mm} UTC. Проверьте, что программа на точке включена.", 0);
                    break;
            }

            var summary = Summary(view, AdvisorWindowDays);
            var account = view.Account!;
            foreach (var store in summary.Stores)
            {
                if (store.RevenueByDay.Count >= 14)
                {
                    var last = store.RevenueByDay.TakeLast(7).Sum(d => d.Revenue);
                    var before = store.RevenueByDay.SkipLast(7).TakeLast(7).Sum(d => d.Revenue);
                    var drop = before > 0 ? 1 - last / before : 0;
                    if (drop >= 0.08m)
                        Add(drop >= 0.2m ? "Critical" : "Warning", "Выручка", $"Выручка падает: {store.Name}",
                            $"За последнюю неделю выручка точки на {drop * 100:0}% ниже, чем неделей раньше.", (before - last) * 52);
                }
                if (store.ConversionPct is { } conv && conv < 30 && store.Visitors is { } visitors)
                    Add(conv < 20 ? "Critical" : "Warning", "Конверсия", $"Низкая конверсия: {store.Name}",
                        $"Покупают {conv:0.#}% посетителей. Если довести до 30%, прибавится около {(int)((0.30 - conv / 100) * visitors)} чеков за {AdvisorWindowDays} дней.",
                        (decimal)(0.30 - conv / 100) * visitors * store.AvgReceipt * yearFactor);
                foreach (var member in store.Staff.Where(s => s.Receipts >= 20 && s.AvgReceipt < store.AvgReceipt * 0.85m))
                    Add("Warning", "Персонал", $"Средний чек ниже: {member.Name}",
                        $"Средний чек {member.Name} ({member.AvgReceipt:0.##}) на {(1 - member.AvgReceipt / store.AvgReceipt) * 100:0}% ниже среднего по точке «{store.Name}».",
                        (store.AvgReceipt - member.AvgReceipt) * member.Receipts * yearFactor);
                if (store.Revenue > 0 && store.TopProducts.Count > 1 && store.TopProducts[0].Revenue / store.Revenue > 0.35m)
                    Add("Info", "Ассортимент", $"Один товар держит выручку: {store.Name}",
                        $"«{store.TopProducts[0].Name}» даёт {store.TopProducts[0].Revenue / store.Revenue * 100:0}% выручки точки. Расширьте ассортимент рядом с ним.", 0);
            }

            var payroll = account.Staff.Where(s => s.IsActive).Sum(s => s.MonthlySalary ?? 0);
            var monthlyRevenue = summary.Totals.Revenue * 30 / AdvisorWindowDays;
            if (monthlyRevenue > 0 && payroll > monthlyRevenue * 0.2m)
                Add("Warning", "Расходы", "Высокая доля зарплат",
                    $"Фонд оплаты {payroll:0} — {payroll / monthlyRevenue * 100:0}% месячной выручки (ориентир — до 20%).",
                    (payroll - monthlyRevenue * 0.2m) * 12);
            if (summary.Stores.Count > 0 && summary.Stores.All(s => !s.HasCounter))
                Add("Info", "Посетители", "Нет камеры-счётчика",
                    $"В «{business.Name}» не считаются посетители, поэтому конверсию не посчитать. Поставьте камеру-счётчик у входа.", 0);
        }

        var ordered = insights
            .OrderBy(i => i.Severity switch { "Critical" => 0, "Warning" => 1, _ => 2 })
            .ThenByDescending(i => i.EstimatedImpactTjs).ToList();
        return new AdvisorOut(now, AdvisorWindowDays, src.Currency, ordered.Sum(i => i.EstimatedImpactTjs), ordered, collecting);
    }

    // ---------- catalog ----------

    public List<CatalogOut> Catalog(List<Business> businesses) => data.Catalog.Select(app =>
    {
        var view = app.Source is null ? null : businesses
            .Where(b => b.Source is { } link && string.Equals(link.Kind, app.Source, StringComparison.OrdinalIgnoreCase))
            .Select(View).FirstOrDefault();
        return new CatalogOut(app.Code, app.Name, app.BusinessType, app.DescriptionRu, app.MonthlyPrice, app.Currency,
            app.Availability, app.DownloadChannel, app.WebsiteUrl, view is null ? null : Subscription(view));
    }).ToList();
}
