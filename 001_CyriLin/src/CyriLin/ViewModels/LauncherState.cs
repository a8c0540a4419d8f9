namespace CyriLin.ViewModels;

public enum LauncherState
{
    Loading,
    Offline,
    LauncherTooOld,
    NeedsInstall,
    NeedsUpdate,
    ReadyToPlay,
    Working,
}
