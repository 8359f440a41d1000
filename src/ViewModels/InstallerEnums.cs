namespace TelteRix.ViewModels;

/// <summary>
/// The wizard's pages in step order: MainWindow compares the values to mark past steps.
/// </summary>
public enum InstallerPage
{
    Welcome,
    Eula,
    Options,
    OcrLanguages,
    Progress,
    Finish,
    Repair,
}

public enum InstallerAction
{
    Install,
    Repair,
    Uninstall,
    Update,
}

public enum InstallState
{
    NotInstalled,
    Installed,
    Newer,
}
