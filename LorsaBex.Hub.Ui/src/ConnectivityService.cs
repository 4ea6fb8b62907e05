namespace LorsaBex.Hub;

/// <summary>Сообщает о восстановлении сети (нужно, чтобы при входе без сети перечитать данные с сервера).</summary>
public sealed class ConnectivityService
{
    /// <summary>
    /// Prevents a second subscription, which would raise NetworkRestored twice per change.
    /// </summary>
    private bool hooked;

    public event Action? NetworkRestored;

    /// <summary>Однократно подключает обработчик смены доступности сети.</summary>
    public void EnsureHooked()
    {
        if (hooked)
        {
            return;
        }

        hooked = true;
        Connectivity.Current.ConnectivityChanged += (_, e) =>
        {
            if (e.NetworkAccess == NetworkAccess.Internet)
            {
                // Only a change to Internet access raises the event. Subscriber exceptions are
                // swallowed here.
                try { NetworkRestored?.Invoke(); } catch { }
            }
        };
    }
}
