/*
 * Selects whether the main window removes the client or installs and updates it.
 */
namespace ZalneRa.Bootstrapper;

public enum BootstrapperMode
{
    InstallOrUpdate,
    Uninstall
}
