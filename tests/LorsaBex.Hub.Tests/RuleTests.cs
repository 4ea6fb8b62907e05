/*
 * Checks the rules the jobs rest on: what a section shows when the server fails, returns
 * unparsable answers or cannot be reached; which text each failed sign-in, registration or link
 * gives; and how Settings moves between up to date, a failed check and a downloaded update. Like
 * the job tests, it uses the shared server, Phone and the Hub scopes. Some steps start a new Phone
 * on an earlier phone's DataDir, which is the app restarted with its saved token and cache.
 */
using Xunit;

namespace LorsaBex.Hub.Tests;

/// <summary>The rules the jobs rest on: cache fallback, error texts, update states.</summary>
[Collection("phone")]
public sealed class RuleTests(HubServerProcess server)
{
    /// <summary>Nothing listens on port 1 of this machine: every request fails to connect.</summary>
    const string Unreachable = "http://127.0.0.1:1";

    [Fact]
    public void Sections_WithoutCopy_ShowRetryState_WithCopy_KeepItWhenUnreachable()
    {
        var owner = Hub.NewOwner(server);
        using var phone = new Phone(server.BaseUrl).SignIn(owner);
        // The server is down before the advisor has ever loaded, so there is no saved copy and the
        // retry state shows. The retry runs after the scope ends and succeeds.
        using (Hub.Down(server))
            phone.Do("tab Советник", "Сервер недоступен, попробуйте позже.", "Button: Повторить");
        phone.Do("tap Повторить", "Пока нет советов");

        // Started again on a server whose answers do not parse: the copy stays, not labelled as a lost connection.
        using (Hub.Garbled(out var garbled))
            new Phone(garbled, phone.DataDir).WaitFor("=== HomePage", "Не удалось обновить — показаны сохранённые данные · сохранено", "Пока нет бизнесов");

        // Started again with no way to the server: the token stays, the hub opens on the copy.
        using var offline = new Phone(Unreachable, phone.DataDir);
        // A connection failure is labelled "Нет связи", unlike the unparsable answers above, which
        // gave "Не удалось обновить".
        offline.WaitFor("=== HomePage", "Нет связи — показаны сохранённые данные · сохранено", "Пока нет бизнесов");
    }

    [Fact]
    public void AuthFailures_ShowShortPasswordRule_ServerMessage_OrHttpCode()
    {
        using var phone = new Phone(server.BaseUrl);
        phone.WaitFor("Вход в аккаунт");
        // Inside the Down scope, sign-in fails without a message from the server, so the text
        // falls back to the HTTP status.
        using (Hub.Down(server))
        {
            phone.Do("type E-mail demo@lorsabex.example");
            phone.Do("type Пароль Demo-2025!");
            phone.Do("tap Войти", "Вход не выполнен. HTTP 500");
        }
        phone.Do("tap Создать аккаунт", "=== RegisterPage");
        phone.Do("type Ваше Демо");
        // This e-mail already exists in the server's data, which is what makes the last step fail.
        phone.Do("type E-mail demo@lorsabex.example");
        phone.Do("type Пароль 12345");
        // Five characters are refused by the length rule; six pass it and reach the server, which
        // refuses the duplicate e-mail.
        phone.Do("tap Создать аккаунт", "Пароль должен быть не короче 6 символов.");
        phone.Do("type Пароль 123456");
        phone.Do("tap Создать аккаунт", "Этот e-mail уже зарегистрирован. Войдите или восстановите пароль.");
    }

    [Fact]
    public void LinkFailures_NameTheCause_AndKeepTheOwnerSignedIn()
    {
        var owner = Hub.NewOwner(server);
        // Added without link credentials, so the business starts unlinked.
        Hub.AddBusiness(server, owner, "Аптека", "Pharmacy");
        using var phone = new Phone(server.BaseUrl).SignIn(owner);
        phone.Do("tab Бизнесы", "Аптека · Аптека · Не подключено");
        phone.Do("tap Аптека · Аптека", "Подключить IXROTO");
        phone.Do("tap Подключить IXROTO", "=== LinkIxrotoPage");
        // Each source account fails in its own way, and each failure must give its own text.
        foreach (var (login, password, text) in new[]
        {
            ("owner@shifo.example", "wrong", "Неверный логин или пароль IXROTO. Нужны данные владельца."),
            ("owner@blocked-pharma.example", "Blocked-2025!", "Аккаунт IXROTO приостановлен — продлите тариф в IXROTO и попробуйте снова."),
            ("owner@offline.example", "Offline-2025!", "IXROTO временно недоступен — попробуйте позже."),
        })
        {
            phone.Do("type E-mail " + login);
            phone.Do("type Пароль " + password);
            var screen = phone.Do("tap Подключить", text);
            // No dialog and still on the link page: a failed link shows its text in place and
            // keeps the owner signed in.
            Assert.Null(phone.Platform.Dialog);
            Assert.Contains("=== LinkIxrotoPage", screen);
        }
        phone.Do("type E-mail owner@shifo.example");
        phone.Do("type Пароль Shifo-2025!");
        // After three failures, correct credentials still link the business.
        phone.Do("tap Подключить", "=== BusinessesPage", "Аптека · Аптека · IXROTO подключён");
    }

    [Fact]
    public void Link_AfterSourcePasswordChange_NeedsSignIn_RelinkRestoresIt()
    {
        var owner = Hub.NewOwner(server);
        Hub.AddBusiness(server, owner, "Маркет", "Retail", "plumber", "sitora", "Sitora-2025!");
        // The source password changes after linking, so the stored link no longer signs in and
        // needs a new sign-in.
        using var changed = server.SetSource("sitora", ("password", "Sitora-2026!"));
        using var phone = new Phone(server.BaseUrl).SignIn(owner);
        phone.Do("tab Бизнесы", "Маркет · Магазин · Требуется вход");
        phone.Do("tap Маркет", "Переподключить PLUMBER");
        phone.Do("tap Переподключить PLUMBER", "=== LinkPlumberPage");
        phone.Do("type Логин sitora");
        phone.Do("type Пароль Sitora-2026!");
        phone.Do("tap Подключить", "=== BusinessesPage", "Маркет · Магазин · PLUMBER подключён");
    }

    [Fact]
    public void UpdateArea_UpToDate_CheckFails_RetryDownloadsAndInstalls()
    {
        // Release data template; VERSION is replaced for each step.
        const string Releases = """{ "hub": { "hub-android": { "version": "VERSION", "notes": "Новое", "publishedDaysAgo": 0 } }, "launcher": {} }""";
        var owner = Hub.NewOwner(server);
        // "1.1" is the same version as the app's 1.1.0.
        using var _ = Hub.With(server, "releases.json", Releases.Replace("VERSION", "1.1"));
        using var phone = new Phone(server.BaseUrl).SignIn(owner);
        phone.Do("tab Ещё", "=== MorePage");
        phone.Do("tap Настройки", "=== SettingsPage", "Button: Проверить");
        phone.Do("tap Проверить", "У вас последняя версия", "Установлена актуальная версия 1.1.0.");

        // Only releases.json fails, so the check fails while the rest of the app keeps working.
        using (Hub.Down(server, "releases.json"))
            phone.Do("tap Проверить", "Не удалось проверить обновления: сервер недоступен.", "Button: Повторить");

        // Written straight into the server's data folder after the Down scope has ended;
        // "v1.2.0-beta", with its prefix and suffix, must still count as newer than 1.1.0.
        File.WriteAllText(Path.Combine(server.DataDir, "releases.json"), Releases.Replace("VERSION", "v1.2.0-beta"));
        phone.Do("tap Повторить", "Скачано v1.2.0-beta", "Button: Установить");
        phone.Do("tap Установить");
        // Installing opens the update through the launcher under the LORSABEX update title.
        Assert.Contains(phone.Platform.Essentials.Launcher.Opened, o => o.Contains("Обновление LORSABEX"));
    }
}
