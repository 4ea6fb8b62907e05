/*
 * Declares two enums: the states of an app update and the two root kinds.
 */
namespace LorsaBex.Hub;

public enum UpdateState
{
    Idle,
    Available,
    Downloading,
    ReadyToInstall,
    UpToDate,
    Failed,
}

public enum RootKind
{
    Login,
    Hub,
}
