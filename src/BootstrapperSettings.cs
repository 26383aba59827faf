/*
 * Holds the fixed product names, the release manifest address and the per-user paths the
 * bootstrapper installs into and puts shortcuts at. Each path property is recomputed from the
 * current user's local application data, desktop or Start menu folder on every access.
 */
using System;
using System.IO;

namespace ZalneRa.Bootstrapper;

internal static class BootstrapperSettings
{
    public const string ProductName = "ZalneRa";
    public const string Publisher = "ZalneRa";
    public const string Channel = "stable";
    public const string Runtime = "win-x64";
    public const string InstalledLauncherFileName = "ZalneRaLauncher.exe";
    public const string InstalledClientExecutableName = "ZalneRa.exe";
    public const string UninstallRegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalneRa";
    public const string UninstallArgument = "--uninstall";

    public static readonly Uri ManifestUri = new("https://downloads.example/releases/zalnera/stable/win-x64/manifest.json");

    /// <summary>
    /// The launcher, versions, downloads and state file paths below all derive from this root, so
    /// changing it moves them together.
    /// </summary>
    public static string InstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductName);

    public static string LauncherDirectory => Path.Combine(InstallRoot, "launcher");
    public static string VersionsDirectory => Path.Combine(InstallRoot, "versions");
    public static string DownloadsDirectory => Path.Combine(InstallRoot, "downloads");
    public static string StatePath => Path.Combine(InstallRoot, "install-state.json");
    public static string LauncherPath => Path.Combine(LauncherDirectory, InstalledLauncherFileName);

    public static string DesktopShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        $"{ProductName}.lnk");

    /// <summary>
    /// Goes in the Programs subfolder of the user's Start menu, alongside a desktop shortcut of the
    /// same name.
    /// </summary>
    public static string StartMenuShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
        "Programs",
        $"{ProductName}.lnk");
}
