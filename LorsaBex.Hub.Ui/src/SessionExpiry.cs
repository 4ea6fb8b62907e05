using LorsaBex.Hub.Pages;

namespace LorsaBex.Hub;

/// <summary>Централизованная обработка 401/сессии: возвращает на авторизацию по AccessToken (не Hub).</summary>
public static class SessionExpiry
{
    /// <summary>
    /// Stays 1 after the first redirect until Reset is called, so repeated 401s in one session
    /// redirect only once.
    /// </summary>
    private static int fired;

    /// <summary>После входа — снова разрешить автоматическое перенаправление при 401.</summary>
    public static void Reset() => Interlocked.Exchange(ref fired, 0);

    /// <summary>Сессия истекла (сервер вернул 401). Срабатывает один раз; показывает причину и уводит на вход.</summary>
    public static void OnUnauthorized()
    {
        SessionState session;
        // If SessionState cannot be resolved, nothing happens and the flag is not set.
        try { session = AppServices.Get<SessionState>(); }
        catch { return; }

        // На экране входа токена нет (там 401 это неверный пароль) — защита на случай гонок/рассылок.
        if (string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return;
        }

        // Only the first caller to swap 0 to 1 continues; concurrent 401s return here.
        if (Interlocked.Exchange(ref fired, 1) == 1)
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await session.ClearTokenAsync();
                var page = Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0].Page : null;
                if (page is not null)
                {
                    await page.DisplayAlert("Сессия истекла", "Войдите заново, чтобы продолжить работу.", "Войти");
                }
            }
            catch { }
            finally
            {
                // Runs even if clearing the token or the alert throws, so the user always lands on
                // the login root.
                AppRoot.SetRoot(RootKind.Login);
            }
        });
    }
}
