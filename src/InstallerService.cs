/*
 * Keeps a per-user client install in step with a remote release manifest, and removes it on
 * request. InstallOrUpdateAsync copies the launcher and makes shortcuts, then fetches and
 * validates the manifest and compares it with the JSON state file. On a mismatch it downloads and
 * hash-checks the zip, extracts it into a version folder, saves new state, writes the uninstall
 * registry entry and prunes other versions, and in every case it launches the client.
 * UninstallAsync reverses this and finishes with a detached script that deletes the install root.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ZalneRa.Bootstrapper;

internal sealed class InstallerService
{
    /// <summary>
    /// Web defaults read manifest properties case-insensitively; indentation only affects the state
    /// file written by SaveState.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly HttpClient _httpClient = new();

    /// <summary>
    /// True only when the state file exists, deserializes to a non-null record and its executable
    /// is still on disk; malformed JSON throws instead of returning false.
    /// </summary>
    public bool HasExistingInstall()
    {
        var state = LoadState();
        return state is not null && File.Exists(ResolveInstalledExecutablePath(state));
    }

    public async Task<InstallWorkflowResult> InstallOrUpdateAsync(
        string currentExecutablePath,
        IProgress<InstallerProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Folders, launcher copy and shortcuts come before any network call, so a failed manifest
        // download still leaves them in place.
        EnsureInstallDirectories();
        await EnsureLauncherCopiedAsync(currentExecutablePath, cancellationToken);
        EnsureShortcuts();

        // Reported percentages run 4, 12, then 12 to 70 while downloading, 78, 96 and 100.
        progress?.Report(new InstallerProgress("Checking release manifest...", 4));
        var manifest = await DownloadManifestAsync(cancellationToken);
        EnsureUpdaterVersionCompatible(manifest);

        var state = LoadState();
        var installedExecutablePath = state is null ? string.Empty : ResolveInstalledExecutablePath(state);
        // The version test is textual, not numeric: "1.2" against "1.2.0" differs and triggers a
        // reinstall, while equal strings with the executable present skip straight to launch.
        var needsInstall =
            state is null ||
            !File.Exists(installedExecutablePath) ||
            !string.Equals(state.InstalledVersion, manifest.Version, StringComparison.OrdinalIgnoreCase);

        if (needsInstall)
        {
            progress?.Report(new InstallerProgress($"Downloading ZalneRa {manifest.Version}...", 12));

            var packagePath = await EnsurePackageDownloadedAsync(manifest, progress, cancellationToken);
            progress?.Report(new InstallerProgress($"Installing ZalneRa {manifest.Version}...", 78));
            installedExecutablePath = await ExtractPackageAsync(manifest, packagePath);
            // Both timestamps take the current time, so an earlier InstalledAtUtc is not carried
            // over; the executable is stored relative to the install root.
            state = new InstallState
            {
                InstalledVersion = manifest.Version,
                InstalledExecutableRelativePath = Path.GetRelativePath(BootstrapperSettings.InstallRoot, installedExecutablePath),
                InstalledAtUtc = DateTimeOffset.UtcNow,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };

            // Other versions and cached downloads are deleted only after the new install is
            // recorded in state and registry.
            SaveState(state);
            EnsureProgramsAndFeaturesEntry(state);
            CleanupOldVersions(manifest.Version);
            CleanupDownloads();
        }
        else
        {
            // needsInstall being false already means state is non-null; re-registering here
            // refreshes the entry's size estimate on each run.
            if (state is not null)
            {
                EnsureProgramsAndFeaturesEntry(state);
            }

            // Clears the downloads folder even when nothing was installed, dropping packages left
            // by an earlier run that stopped after downloading.
            CleanupDownloads();
        }

        progress?.Report(new InstallerProgress("Launching ZalneRa...", 96));
        LaunchInstalledClient(installedExecutablePath);
        progress?.Report(new InstallerProgress("Launch request sent.", 100));

        return new InstallWorkflowResult(manifest.Version, installedExecutablePath, needsInstall, true);
    }

    /// <summary>
    /// Does its work synchronously and returns a completed task; the token is checked only once, so
    /// cancelling mid-way does not stop later steps.
    /// </summary>
    public Task UninstallAsync(
        string currentExecutablePath,
        IProgress<InstallerProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report(new InstallerProgress("Stopping running ZalneRa processes...", 15));
        // Clients are stopped first so their files are not locked when RemoveInstalledFiles
        // deletes the version folders.
        StopRunningClients();

        progress?.Report(new InstallerProgress("Removing shortcuts...", 35));
        RemoveShortcuts();

        progress?.Report(new InstallerProgress("Removing installed files...", 55));
        RemoveInstalledFiles();

        progress?.Report(new InstallerProgress("Removing uninstall registration...", 75));
        RemoveProgramsAndFeaturesEntry();

        progress?.Report(new InstallerProgress("Scheduling launcher cleanup...", 92));
        // The install root as a whole is removed by a detached script; when the current executable
        // path is blank or missing this step is skipped and the root stays.
        ScheduleSelfDelete(currentExecutablePath);

        progress?.Report(new InstallerProgress("Uninstall complete.", 100));
        return Task.CompletedTask;
    }

    private static void EnsureInstallDirectories()
    {
        Directory.CreateDirectory(BootstrapperSettings.InstallRoot);
        Directory.CreateDirectory(BootstrapperSettings.LauncherDirectory);
        Directory.CreateDirectory(BootstrapperSettings.VersionsDirectory);
        Directory.CreateDirectory(BootstrapperSettings.DownloadsDirectory);
    }

    /// <summary>
    /// Gives shortcuts and the uninstall entry a fixed launcher path. Skipped when the source is
    /// missing or already is the launcher, since File.Create truncates the target first and copying
    /// a file onto itself would empty it.
    /// </summary>
    private static async Task EnsureLauncherCopiedAsync(string currentExecutablePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(currentExecutablePath) || !File.Exists(currentExecutablePath))
        {
            return;
        }

        var currentFullPath = Path.GetFullPath(currentExecutablePath);
        var launcherFullPath = Path.GetFullPath(BootstrapperSettings.LauncherPath);
        if (currentFullPath.Equals(launcherFullPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await using var source = File.Open(currentExecutablePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await using var target = File.Create(BootstrapperSettings.LauncherPath);
        await source.CopyToAsync(target, cancellationToken);
    }

    private async Task<ReleaseManifest> DownloadManifestAsync(CancellationToken cancellationToken)
    {
        // The millisecond timestamp query plus no-cache and no-store headers keep intermediate
        // caches from serving an older manifest.
        var manifestUri = new Uri($"{BootstrapperSettings.ManifestUri}?t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUri);
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A JSON null body becomes an exception here; malformed JSON throws from the deserializer
        // itself.
        var manifest = await JsonSerializer.DeserializeAsync<ReleaseManifest>(stream, JsonOptions, cancellationToken)
                       ?? throw new InvalidOperationException("Unable to read release manifest.");

        if (!string.Equals(manifest.AppId, BootstrapperSettings.ProductName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Manifest points to a different application.");
        }

        return manifest;
    }

    private static void EnsureUpdaterVersionCompatible(ReleaseManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.MinUpdaterVersion))
        {
            return;
        }

        if (!Version.TryParse(manifest.MinUpdaterVersion, out var minimumVersion))
        {
            return;
        }

        var currentVersion = typeof(InstallerService).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
        if (currentVersion < minimumVersion)
        {
            throw new InvalidOperationException(
                $"Updater {currentVersion} is too old for release {manifest.Version}. Required updater: {minimumVersion}.");
        }
    }

    /// <summary>
    /// Reuses a cached zip whose hash matches the manifest; otherwise downloads the package again
    /// and returns the verified cached path.
    /// </summary>
    private async Task<string> EnsurePackageDownloadedAsync(
        ReleaseManifest manifest,
        IProgress<InstallerProgress>? progress,
        CancellationToken cancellationToken)
    {
        var packageFileName = $"zalnera-{manifest.Version}.zip";
        var cachedPackagePath = Path.Combine(BootstrapperSettings.DownloadsDirectory, packageFileName);

        if (File.Exists(cachedPackagePath))
        {
            var hashMatches = await VerifySha256Async(cachedPackagePath, manifest.Sha256, cancellationToken);
            if (hashMatches)
            {
                return cachedPackagePath;
            }
        }

        // Writing to a ".download" sibling keeps partial or bad data from ever sitting under the
        // cached name; a stale partial is removed first.
        var temporaryPath = cachedPackagePath + ".download";
        if (File.Exists(temporaryPath))
        {
            File.Delete(temporaryPath);
        }

        var packageUri = manifest.ResolvePackageUri(BootstrapperSettings.ManifestUri);
        using var response = await _httpClient.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Content-Length is preferred and the manifest size is the fallback; if the result is not
        // positive, no per-chunk progress is reported.
        var totalBytes = response.Content.Headers.ContentLength ?? manifest.Size;
        var downloadedBytes = 0L;

        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = File.Create(temporaryPath))
        {
            var buffer = new byte[128 * 1024];
            while (true)
            {
                var bytesRead = await input.ReadAsync(buffer, cancellationToken);
                if (bytesRead == 0)
                {
                    break;
                }

                await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                downloadedBytes += bytesRead;

                if (totalBytes > 0)
                {
                    // Maps bytes onto 12 to 70 percent: 5 MB of 20 MB gives 12 + 14.5 = 26.5, and
                    // Math.Min holds it at 70 if more bytes arrive than expected.
                    var progressPercentage = 12d + Math.Min(58d, downloadedBytes * 58d / totalBytes);
                    progress?.Report(new InstallerProgress($"Downloading package {manifest.Version}...", progressPercentage));
                }
            }
        }

        // A blank manifest hash makes this return true, so the package is accepted unchecked.
        var valid = await VerifySha256Async(temporaryPath, manifest.Sha256, cancellationToken);
        if (!valid)
        {
            File.Delete(temporaryPath);
            throw new InvalidOperationException("Downloaded package hash does not match the manifest.");
        }

        File.Move(temporaryPath, cachedPackagePath, overwrite: true);
        return cachedPackagePath;
    }

    /// <summary>
    /// Deletes any earlier folder for this version, then extracts into its "app" subfolder. The
    /// executable is the manifest's LaunchExecutable, or the default client name when blank; if it
    /// is absent after extraction, FileNotFoundException is thrown. Runs synchronously and returns
    /// a completed task.
    /// </summary>
    private static Task<string> ExtractPackageAsync(ReleaseManifest manifest, string packagePath)
    {
        var targetDirectory = Path.Combine(BootstrapperSettings.VersionsDirectory, manifest.Version);
        var appDirectory = Path.Combine(targetDirectory, "app");

        if (Directory.Exists(targetDirectory))
        {
            Directory.Delete(targetDirectory, recursive: true);
        }

        Directory.CreateDirectory(targetDirectory);
        ZipFile.ExtractToDirectory(packagePath, appDirectory, overwriteFiles: true);

        var executableFileName = string.IsNullOrWhiteSpace(manifest.LaunchExecutable)
            ? BootstrapperSettings.InstalledClientExecutableName
            : manifest.LaunchExecutable;
        var executablePath = Path.Combine(appDirectory, executableFileName);
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException("Client executable was not found after extraction.", executablePath);
        }

        return Task.FromResult(executablePath);
    }

    /// <summary>
    /// Null when there is no state file, and also when the file holds a JSON null.
    /// </summary>
    private static InstallState? LoadState()
    {
        if (!File.Exists(BootstrapperSettings.StatePath))
        {
            return null;
        }

        var json = File.ReadAllText(BootstrapperSettings.StatePath);
        return JsonSerializer.Deserialize<InstallState>(json, JsonOptions);
    }

    private static void SaveState(InstallState state)
    {
        var json = JsonSerializer.Serialize(state, JsonOptions);
        File.WriteAllText(BootstrapperSettings.StatePath, json);
    }

    private static string ResolveInstalledExecutablePath(InstallState state)
    {
        return Path.Combine(BootstrapperSettings.InstallRoot, state.InstalledExecutableRelativePath);
    }

    /// <summary>
    /// Starts the client through the shell as an independent process, with the executable's folder
    /// as working directory.
    /// </summary>
    private static void LaunchInstalledClient(string executablePath)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? BootstrapperSettings.InstallRoot,
            UseShellExecute = true
        };

        Process.Start(startInfo);
    }

    /// <summary>
    /// Blank expected hashes count as a match. Otherwise Convert.ToHexString gives uppercase hex
    /// and the comparison ignores case, so lowercase manifest hashes also match.
    /// </summary>
    private static async Task<bool> VerifySha256Async(string filePath, string expectedHex, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(expectedHex))
        {
            return true;
        }

        await using var stream = File.OpenRead(filePath);
        var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
        var actualHex = Convert.ToHexString(hashBytes);
        return string.Equals(actualHex, expectedHex, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes each version folder whose name differs from keepVersion, ignoring case; a folder
    /// that cannot be deleted, such as one in use, simply remains.
    /// </summary>
    private static void CleanupOldVersions(string keepVersion)
    {
        var root = new DirectoryInfo(BootstrapperSettings.VersionsDirectory);
        if (!root.Exists)
        {
            return;
        }

        foreach (var child in root.EnumerateDirectories())
        {
            if (string.Equals(child.Name, keepVersion, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                child.Delete(recursive: true);
            }
            catch
            {
                // Ignore cleanup failures.
            }
        }
    }

    /// <summary>
    /// Removes every top-level file, cached zips and ".download" partials alike; locked files stay.
    /// </summary>
    private static void CleanupDownloads()
    {
        if (!Directory.Exists(BootstrapperSettings.DownloadsDirectory))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(BootstrapperSettings.DownloadsDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                File.Delete(file);
            }
            catch
            {
                // Ignore cleanup failures.
            }
        }
    }

    /// <summary>
    /// Writes under HKEY_CURRENT_USER, so no elevation is needed. Both uninstall strings quote the
    /// launcher path to allow spaces and add the uninstall argument; NoModify and NoRepair set to 1
    /// leave only Uninstall offered. Each call overwrites the values, refreshing version and size.
    /// </summary>
    private static void EnsureProgramsAndFeaturesEntry(InstallState state)
    {
        using var subKey = Registry.CurrentUser.CreateSubKey(
                               BootstrapperSettings.UninstallRegistryKeyPath,
                               writable: true)
                           ?? throw new InvalidOperationException("Unable to create uninstall registry key.");

        subKey.SetValue("DisplayName", BootstrapperSettings.ProductName);
        subKey.SetValue("Publisher", BootstrapperSettings.Publisher);
        subKey.SetValue("DisplayVersion", state.InstalledVersion);
        subKey.SetValue("InstallLocation", BootstrapperSettings.InstallRoot);
        subKey.SetValue("DisplayIcon", BootstrapperSettings.LauncherPath);
        subKey.SetValue("UninstallString", $"\"{BootstrapperSettings.LauncherPath}\" {BootstrapperSettings.UninstallArgument}");
        subKey.SetValue("QuietUninstallString", $"\"{BootstrapperSettings.LauncherPath}\" {BootstrapperSettings.UninstallArgument}");
        subKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
        subKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        subKey.SetValue("EstimatedSize", EstimateInstalledSizeKb(), RegistryValueKind.DWord);
    }

    /// <summary>
    /// Not throwing on a missing key lets uninstall run again after the entry is gone.
    /// </summary>
    private static void RemoveProgramsAndFeaturesEntry()
    {
        Registry.CurrentUser.DeleteSubKeyTree(
            BootstrapperSettings.UninstallRegistryKeyPath,
            throwOnMissingSubKey: false);
    }

    private static void EnsureShortcuts()
    {
        CreateShortcut(BootstrapperSettings.DesktopShortcutPath);
        CreateShortcut(BootstrapperSettings.StartMenuShortcutPath);
    }

    private static void RemoveShortcuts()
    {
        TryDeleteFile(BootstrapperSettings.DesktopShortcutPath);
        TryDeleteFile(BootstrapperSettings.StartMenuShortcutPath);
    }

    /// <summary>
    /// Creates missing parent folders, then uses the WScript.Shell COM object through late binding
    /// to save a shortcut targeting the launcher, with the launcher folder as working directory and
    /// its first icon.
    /// </summary>
    private static void CreateShortcut(string shortcutPath)
    {
        var shortcutDirectory = Path.GetDirectoryName(shortcutPath);
        if (!string.IsNullOrWhiteSpace(shortcutDirectory))
        {
            Directory.CreateDirectory(shortcutDirectory);
        }

        var shellType = Type.GetTypeFromProgID("WScript.Shell")
                        ?? throw new InvalidOperationException("Unable to resolve WScript.Shell.");
        dynamic shell = Activator.CreateInstance(shellType)
                       ?? throw new InvalidOperationException("Unable to create WScript.Shell.");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = BootstrapperSettings.LauncherPath;
        shortcut.WorkingDirectory = BootstrapperSettings.LauncherDirectory;
        shortcut.IconLocation = $"{BootstrapperSettings.LauncherPath},0";
        shortcut.Save();
    }

    /// <summary>
    /// Removes versions, downloads and the state file only; the launcher folder is left untouched
    /// here.
    /// </summary>
    private static void RemoveInstalledFiles()
    {
        TryDeleteDirectory(BootstrapperSettings.VersionsDirectory);
        TryDeleteDirectory(BootstrapperSettings.DownloadsDirectory);
        TryDeleteFile(BootstrapperSettings.StatePath);
    }

    /// <summary>
    /// Sums file sizes under the versions and launcher folders and rounds up to kilobytes: 1025
    /// bytes gives (1025 + 1023) / 1024 = 2. The clamp keeps the int cast from overflowing.
    /// </summary>
    private static int EstimateInstalledSizeKb()
    {
        long totalBytes = 0;

        foreach (var root in new[] { BootstrapperSettings.VersionsDirectory, BootstrapperSettings.LauncherDirectory })
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            totalBytes += Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(file => new FileInfo(file).Length)
                .Sum();
        }

        return (int)Math.Clamp((totalBytes + 1023) / 1024, 0, int.MaxValue);
    }

    /// <summary>
    /// Kills every process named like the client executable along with its child processes, waiting
    /// up to 5 seconds for each. The current process id is skipped so the uninstaller never kills
    /// itself when it shares that name; errors such as already-exited processes are ignored.
    /// </summary>
    private static void StopRunningClients()
    {
        var currentPid = Environment.ProcessId;
        var processName = Path.GetFileNameWithoutExtension(BootstrapperSettings.InstalledClientExecutableName);
        foreach (var process in Process.GetProcessesByName(processName))
        {
            try
            {
                if (process.Id == currentPid)
                {
                    continue;
                }

                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch
            {
                // Ignore failures while stopping the client.
            }
        }
    }

    /// <summary>
    /// Writes a temporary batch script and launches it through a minimized "start", so it keeps
    /// running after this process ends. The script retries rmdir on the install root once per
    /// second until the folder is gone, then deletes its own file via %~f0.
    /// </summary>
    private static void ScheduleSelfDelete(string currentExecutablePath)
    {
        if (string.IsNullOrWhiteSpace(currentExecutablePath) || !File.Exists(currentExecutablePath))
        {
            return;
        }

        var scriptPath = Path.Combine(Path.GetTempPath(), $"zalnera-uninstall-{Guid.NewGuid():N}.cmd");
        var script = "@echo off\n"
                     + $"set \"TARGET={BootstrapperSettings.InstallRoot}\"\n"
                     + ":retry\n"
                     + "rmdir /s /q \"%TARGET%\" >nul 2>nul\n"
                     + "if exist \"%TARGET%\" (\n"
                     + "    timeout /t 1 /nobreak >nul\n"
                     + "    goto retry\n"
                     + ")\n"
                     + "del /f /q \"%~f0\" >nul 2>nul";

        File.WriteAllText(scriptPath, script, Encoding.ASCII);

        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c start \"\" /min \"{scriptPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        Process.Start(startInfo);
    }

    /// <summary>
    /// Missing folders are ignored and deletion errors are swallowed, so uninstall carries on with
    /// its remaining steps.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Ignore cleanup failures.
        }
    }

    private static void TryDeleteFile(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch
        {
            // Ignore cleanup failures.
        }
    }
}
