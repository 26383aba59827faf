/*
 * Opens the main window in uninstall mode when the uninstall argument is passed, and otherwise in
 * install-or-update mode.
 */
using System;
using System.Linq;
using System.Windows;

namespace ZalneRa.Bootstrapper;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        ShutdownMode = ShutdownMode.OnMainWindowClose;

        var mode = BootstrapperMode.InstallOrUpdate;
        // Case is ignored and position doesn't matter, so "--UNINSTALL" anywhere among the
        // arguments selects uninstall.
        if (e.Args.Any(argument => string.Equals(argument, BootstrapperSettings.UninstallArgument, StringComparison.OrdinalIgnoreCase)))
        {
            mode = BootstrapperMode.Uninstall;
        }

        var window = new MainWindow(mode);
        MainWindow = window;
        window.Show();
    }
}
