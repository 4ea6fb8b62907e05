/*
 * Drives the phone app end to end, one test per owner job. Each test creates an owner, and often
 * businesses, on the shared hub server through the Hub helpers. It then starts a Phone against the
 * server's BaseUrl, issues host commands (tap, type, tab, back) and waits for the expected screen
 * texts. Expected amounts are not written into the test: they are read from the same API endpoints
 * the app calls and formatted with the app's own formatter, so the screen must agree with the
 * server. All tests share the "phone" collection and so one HubServerProcess. Server changes made
 * through disposable scopes (Down, SetSource) last only while their scope is open, so each scope
 * wraps just the steps that need it.
 */
using Android.Content;
using Android.Content.PM;
using Xunit;

namespace LorsaBex.Hub.Tests;

/// <summary>One test a job of the phone app, driven through its screens as an owner would.</summary>
[Collection("phone")]
public sealed class JobTests(HubServerProcess server)
{
    /// <summary>
    /// Uses the app's own money formatter, so the expected text matches the screen character for
    /// character.
    /// </summary>
    static string Money(decimal amount) => Formats.MoneyText(amount);

    /// <summary>
    /// Reads totals.revenue as the given owner for a number of days. Home's period buttons are
    /// checked against it: the default against 7, "Сегодня" against 1, "30 дней" against 30.
    /// </summary>
    decimal PortfolioRevenue(Owner owner, int days) =>
        Hub.Get(server, owner, $"/api/hub/portfolio/summary?days={days}").GetProperty("totals").GetProperty("revenue").GetDecimal();

    [Fact]
    public void Start_WithoutToken_ShowsLogin_WithSavedToken_RefreshesIntoHub()
    {
        // A named owner, because only the name on Home can show that the later token refresh
        // worked.
        var owner = Hub.NewOwner(server, "Стартовый Владелец");
        // The second phone reuses this phone's DataDir, and with it the saved token. Disposal runs
        // in reverse order, so only this phone, the owner of the folder, deletes it, after the
        // second phone is done.
        using var first = new Phone(server.BaseUrl);
        first.WaitFor("=== LoginPage", "Вход в аккаунт");
        first.SignIn(owner);

        // Started again on the same phone: the saved token is refreshed, and only the refresh
        // brings back the owner's name.
        using var again = new Phone(server.BaseUrl, first.DataDir);
        // No login step is taken, so reaching Home with the greeting shows the restart skipped
        // sign-in.
        again.WaitFor("=== HomePage", "Здравствуйте, Стартовый Владелец", "tabs: 1.Главная*");
    }

    [Fact]
    public void Login_RefusesEmptyWrongAndSuspended_GatesNewerRelease_ThenHub()
    {
        var owner = Hub.NewOwner(server);
        // Version 1.0.0 is below the server's release 1.1.0, so a successful sign-in leads to the
        // update gate.
        using var phone = new Phone(server.BaseUrl, version: "1.0.0");
        phone.WaitFor("Вход в аккаунт");
        // Both fields are still empty, so the first tap must give the prompt for e-mail and
        // password.
        phone.Do("tap Войти", "Введите e-mail и пароль.");
        phone.Do("type E-mail " + owner.Email);
        phone.Do("type Пароль wrong-password");
        phone.Do("tap Войти", "Неверный e-mail или пароль.");
        // The suspended account is part of the server's fixed data, not created by the test.
        phone.Do("type E-mail blocked@lorsabex.example");
        phone.Do("type Пароль Blocked-2025!");
        phone.Do("tap Войти", "Аккаунт приостановлен. Свяжитесь с поддержкой MELVIVIK.");
        phone.Do("type E-mail " + owner.Email);
        phone.Do("type Пароль " + owner.Password);
        // The gate appears only after the valid credentials, and it names the offered version.
        phone.Do("tap Войти", "=== UpdateGatePage", "1.1.0");
        // "Позже" leaves the gate without installing, so the hub opens.
        phone.Do("tap Позже", "=== HomePage", "tabs: 1.Главная*");
    }

    [Fact]
    public void Register_Onboarding_PharmacyOffersIxrotoLink_SkipLeadsToHub()
    {
        using var phone = new Phone(server.BaseUrl);
        phone.WaitFor("Вход в аккаунт");
        phone.Do("tap Создать аккаунт", "=== RegisterPage");
        phone.Do("type Ваше Новый Владелец");
        // A fresh Guid keeps the e-mail unique on the shared server, so registration cannot hit
        // the already-registered refusal.
        phone.Do($"type E-mail new-{Guid.NewGuid():N}@test.example");
        phone.Do("type Пароль Secret-123");
        phone.Do("tap Создать аккаунт", "=== OnboardingPage", "Готово, Новый Владелец!");
        phone.Do("tap Далее", "Добавьте первый бизнес");
        phone.Do("type Название Аптека Тест");
        phone.Do("tap Аптека");
        // Choosing the pharmacy kind makes onboarding offer linking the pharmacy's source app.
        phone.Do("tap Добавить бизнес", "Подключите IXROTO", "У вас аптека на IXROTO?", "Подключить IXROTO");
        // Skipping leaves the business unlinked, so Home lists it as "Не подключено".
        phone.Do("tap Пропустить", "=== HomePage", "Аптека Тест · Аптека · Не подключено");
    }

    [Fact]
    public void Home_ShowsPortfolioPerPeriod_KeepsCopyWhenServerDown_TapOpensBusiness()
    {
        var owner = Hub.NewOwner(server);
        // The business is added already linked with these source credentials, so Home shows it
        // online.
        Hub.AddBusiness(server, owner, "Шифо", "Pharmacy", "ixroto", "owner@shifo.example", "Shifo-2025!");
        using var phone = new Phone(server.BaseUrl).SignIn(owner);
        // The default period is 7 days, so the first check uses PortfolioRevenue(owner, 7).
        phone.WaitFor("1 бизнес", "Шифо · Аптека · Онлайн", Money(PortfolioRevenue(owner, 7)));
        phone.Do("tap Сегодня", Money(PortfolioRevenue(owner, 1)));
        // The 30-day figure is read before the server goes down, because the cached screen must
        // still show it afterwards.
        var month = Money(PortfolioRevenue(owner, 30));
        phone.Do("tap 30 дней", month);

        // While the Down scope is open, the refresh fails and the saved portfolio stays on screen,
        // labelled as saved. The scope ends before the tap on the business, so the dashboard loads
        // from a working server.
        using (Hub.Down(server))
            phone.Do("tap RefreshView", "Сервер недоступен — показаны сохранённые данные · сохранено", month, "Шифо · Аптека");

        phone.Do("tap Шифо", "=== BusinessDashboardPage: Шифо", "Выручка по дням");
    }

    [Fact]
    public void Businesses_AddInSheet_LinkUnlinkPlumber_AnalyticsStaffArchive()
    {
        var owner = Hub.NewOwner(server);
        using var phone = new Phone(server.BaseUrl).SignIn(owner);
        phone.Do("tab Бизнесы", "Нет бизнесов");
        phone.Do("tap Добавить бизнес", "Название бизнеса");
        phone.Do("type Название Маркет");
        phone.Do("tap Магазин");
        // A new business starts unlinked.
        phone.Do("tap Добавить", "Маркет · Магазин · Не подключено");

        phone.Do("tap Маркет", "Подключить PLUMBER");
        // The retail kind offers the other source app; the login and password below must be
        // accepted by the server's source data.
        phone.Do("tap Подключить PLUMBER", "=== LinkPlumberPage");
        phone.Do("type Логин sitora");
        phone.Do("type Пароль Sitora-2025!");
        phone.Do("tap Подключить", "=== BusinessesPage", "Маркет · Магазин · PLUMBER подключён");

        phone.Do("tap Маркет", "Отключить PLUMBER");
        // Unlinking asks for confirmation first; the tap on "Отключить" that follows answers the
        // alert.
        phone.Do("tap Отключить PLUMBER", "--- Alert: Отключить PLUMBER");
        phone.Do("tap Отключить", "Маркет · Магазин · Не подключено");

        phone.Do("tap Маркет", "Аналитика");
        // The business is now unlinked, so its dashboard has no data to show.
        phone.Do("tap Аналитика", "=== BusinessDashboardPage: Маркет", "Данных пока нет.");
        phone.Do("back", "=== BusinessesPage");
        phone.Do("tap Маркет", "Сотрудники");
        phone.Do("tap Сотрудники", "=== BusinessStaffPage: Маркет", "Сотрудники и зарплаты", "Активных");
        phone.Do("back", "=== BusinessesPage");

        phone.Do("tap Маркет", "Архивировать");
        // The same label serves twice: this tap opens the confirmation, and the next tap confirms
        // it. Archiving the only business empties the list again.
        phone.Do("tap Архивировать", "--- Alert: Архивировать");
        phone.Do("tap Архивировать", "Нет бизнесов");
    }

    [Fact]
    public void Dashboard_ShowsTotalsStoresAndSections_BannersForStaleAndCollecting()
    {
        var owner = Hub.NewOwner(server);
        // Three pharmacies linked to three source accounts, whose data gives three dashboard
        // states: live (Шифо), stale (Дармон) and still collecting (Навруз).
        var shifo = Hub.AddBusiness(server, owner, "Шифо", "Pharmacy", "ixroto", "owner@shifo.example", "Shifo-2025!");
        Hub.AddBusiness(server, owner, "Дармон", "Pharmacy", "ixroto", "owner@darmon.example", "Darmon-2025!");
        Hub.AddBusiness(server, owner, "Навруз", "Pharmacy", "ixroto", "owner@navruz.example", "Navruz-2025!");
        using var phone = new Phone(server.BaseUrl).SignIn(owner);

        // Expected totals come from the business analytics endpoint for 7 days, the dashboard's
        // default period.
        var summary = Hub.Get(server, owner, $"/api/hub/businesses/{shifo}/analytics/summary?days=7").GetProperty("totals");
        phone.Do("tap Шифо", "=== BusinessDashboardPage: Шифо", Money(summary.GetProperty("revenue").GetDecimal()),
            "Посетители", summary.GetProperty("visitors").GetInt32().ToString(), "Конверсия",
            "Button: Шифо на Рудаки", "Button: Шифо Сино", "Выручка по дням", "Часы пик",
            "Столбцы — чеки по часам, голубая линия — посетители", "Топ товаров", "Парацетамол",
            "Сотрудники (продуктивность)", "Мадина Саидова", "Лучший");
        // Switching to the second store must replace the first store's staff, so an employee
        // listed for the first store must disappear.
        var other = phone.Do("tap Шифо Сино", "Нигина Рахимова", "Чеки по часам за выбранный период.");
        Assert.DoesNotContain("Мадина Саидова", other);
        var month = Hub.Get(server, owner, $"/api/hub/businesses/{shifo}/analytics/summary?days=30").GetProperty("totals");
        phone.Do("tap 30 дней", Money(month.GetProperty("revenue").GetDecimal()));
        phone.Do("back", "=== HomePage");

        // The stale banner and the missing counting camera both follow from the second source
        // account's data.
        phone.Do("tap Дармон", "=== BusinessDashboardPage: Дармон", "Данные могли устареть", "источник давно не отвечал", "Нет камеры-счётчика");
        phone.Do("back", "=== HomePage");
        // The third account has only 3 of the 7 days needed, so the dashboard shows that it is
        // still collecting.
        phone.Do("tap Навруз", "=== BusinessDashboardPage: Навруз", "Собираем данные: день 3 из 7");
    }

    [Fact]
    public void Advisor_EmptyState_ThenInsightsAndCollectingChips()
    {
        var owner = Hub.NewOwner(server);
        using var phone = new Phone(server.BaseUrl).SignIn(owner);
        // With no businesses yet, the advisor's empty state is expected.
        phone.Do("tab Советник", "=== AdvisorPage", "Пока нет советов");

        Hub.AddBusiness(server, owner, "Шифо", "Pharmacy", "ixroto", "owner@shifo.example", "Shifo-2025!");
        Hub.AddBusiness(server, owner, "Навруз", "Pharmacy", "ixroto", "owner@navruz.example", "Navruz-2025!");
        // Read after both businesses exist: the first insight's title is what the refreshed screen
        // must show.
        var first = Hub.Get(server, owner, "/api/hub/advisor/insights").GetProperty("insights")[0];
        // The tap on RefreshView reloads the advisor with the businesses added after the page
        // first loaded.
        var screen = phone.Do("tap RefreshView", first.GetProperty("title").GetString()!, "Навруз: день 3/7", "Критичных");
        Assert.DoesNotContain("Пока нет советов", screen);
    }

    [Fact]
    public void Apps_ShowCatalogueAndSubscription_OpenInstalledApp_DownloadOther()
    {
        var owner = Hub.NewOwner(server);
        Hub.AddBusiness(server, owner, "Шифо", "Pharmacy", "ixroto", "owner@shifo.example", "Shifo-2025!");
        // The source account reports a trial subscription only while this scope is open, which
        // lasts until the test returns.
        using var trial = server.SetSource("owner@shifo.example", ("subscriptionStatus", "Trialing"), ("planName", "Пробный период"));
        // InstalledPackages is shared static state, so it is locked while edited. The finally
        // block removes the package again, so later tests run without it even if an assertion here
        // fails.
        lock (PackageManager.InstalledPackages) PackageManager.InstalledPackages.Add("store.melvivik.ixroto");
        try
        {
            using var phone = new Phone(server.BaseUrl).SignIn(owner);
            phone.Do("tab Приложения", "=== AppsPage", "IXROTO", "от 150 сомони/мес", "Пробный период", "Подключено: Шифо · до",
                "PLUMBER", "Button: Скачать PLUMBER", "Карго", "Скоро", "Button: Узнать первым (disabled)");
            // Counting first lets the check below look only at activities started by the next tap.
            var started = Context.StartedActivities.Count;
            phone.Do("tap Открыть IXROTO");
            // Single requires exactly one new activity, and it must target the installed package.
            Assert.Equal("store.melvivik.ixroto", Context.StartedActivities.Skip(started).Single().Package);
            phone.Do("tap Скачать PLUMBER");
            // The app that is not installed is offered by opening its download link through the
            // launcher.
            Assert.Contains("https://plumber.example/", phone.Platform.Essentials.Launcher.Opened);
        }
        finally
        {
            lock (PackageManager.InstalledPackages) PackageManager.InstalledPackages.Remove("store.melvivik.ixroto");
        }
    }

    [Fact]
    public void More_ProfileUpdateInstall_ChangePassword_Logout()
    {
        var owner = Hub.NewOwner(server, "Профиль Владелец");
        // Running 1.0.0 makes the server's 1.1.0 downloadable, so More and Settings show an update
        // ready to install.
        using var phone = new Phone(server.BaseUrl, version: "1.0.0");
        phone.WaitFor("Вход в аккаунт");
        phone.Do("type E-mail " + owner.Email);
        phone.Do("type Пароль " + owner.Password);
        phone.Do("tap Войти", "=== UpdateGatePage");
        phone.Do("tap Позже", "=== HomePage");

        phone.Do("tab Ещё", "=== MorePage", "Профиль Владелец", owner.Email, "Обновление 1.1.0 готово к установке");
        phone.Do("tap Настройки", "=== SettingsPage", "Текущая версия: 1.0.0", "Скачано 1.1.0");
        phone.Do("tap Установить");
        // Installing hands the downloaded .apk to the launcher under the Android package MIME
        // type.
        Assert.Contains(phone.Platform.Essentials.Launcher.Opened, o => o.Contains(".apk") && o.Contains("application/vnd.android.package-archive"));

        phone.Do("tap Сменить пароль", "Повторите новый пароль");
        phone.Do("type Текущий wrong-current");
        phone.Do("type Новый Changed-456");
        phone.Do("type Повторите Changed-456");
        // The "Button:" prefix targets the button rather than other text on screen with the same
        // label.
        phone.Do("tap Button: Сменить пароль", "Текущий пароль указан неверно.");
        phone.Do("type Текущий " + owner.Password);
        phone.Do("tap Button: Сменить пароль", "Пароль обновлён.");

        phone.Do("back", "=== MorePage");
        phone.Do("tap Выйти", "--- Alert: Выход");
        // After logout the login page still shows the owner's e-mail.
        phone.Do("tap 1", "=== LoginPage", owner.Email);
        // Logout must leave the hub_cache folder under the phone's files empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(phone.DataDir, "files", "hub_cache")));
        phone.Do("type Пароль Changed-456");
        // The new password signs in; the app is still 1.0.0, so the update gate appears again.
        phone.Do("tap Войти", "=== UpdateGatePage");
    }

    [Fact]
    public void Unauthorized_MidSession_ExpiresSessionOnce_EachSignIn()
    {
        var owner = Hub.NewOwner(server);
        using var phone = new Phone(server.BaseUrl).SignIn(owner);
        // Two rounds show that the expiry alert returns after each new sign-in, not only once per
        // run.
        for (var round = 0; round < 2; round++)
        {
            // The server no longer knows the token the app holds.
            phone.Platform.Loop.RunUntil(AppServices.Get<SessionState>().SaveTokenAsync("revoked").ContinueWith(_ => 0));
            // A different tab each round makes the app send a new request with the revoked token.
            phone.Do(round == 0 ? "tab Бизнесы" : "tab Советник", "--- Alert: Сессия истекла");
            phone.Do("tap Войти", "=== LoginPage");
            // Only the first round signs in again; the second ends on the login page.
            if (round == 0) phone.SignIn(owner);
        }
    }
}
