/*
 * Tests two installer rules. The first is that an existing install is reported only once a state
 * file exists and the executable it names is on disk. The first test points the per-user data
 * folder at a fresh temporary directory and restores it afterwards. The second is that a release
 * manifest fills in a default launch executable, resolves a relative package URL against the
 * manifest's own address and keeps an absolute one unchanged.
 */
using System.Text.Json;
using Xunit;

namespace ZalneRa.Bootstrapper.Tests;

// The tests of one class never run in parallel with each other, so the per-user folder that one
// test points elsewhere is not seen by another.
public class InstallerRulesTests
{
    [Fact]
    public void HasExistingInstall_NeedsTheStateAndTheExecutableItNames()
    {
        // On Linux LocalApplicationData follows XDG_DATA_HOME, and InstallRoot reads it on each access.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var dataHome = Directory.CreateTempSubdirectory("zalnera-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            var service = new InstallerService();
            // The install root starts as an empty temporary folder, so nothing counts as installed
            // yet.
            Assert.False(service.HasExistingInstall());

            var relativePath = Path.Combine("versions", "1.2.0", "app", "ZalneRa.exe");
            Directory.CreateDirectory(BootstrapperSettings.InstallRoot);
            File.WriteAllText(BootstrapperSettings.StatePath, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["installedVersion"] = "1.2.0",
                ["installedExecutableRelativePath"] = relativePath
            }));
            // A state file alone is not enough while the executable it names does not exist.
            Assert.False(service.HasExistingInstall());

            var executablePath = Path.Combine(BootstrapperSettings.InstallRoot, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(executablePath)!);
            File.WriteAllText(executablePath, string.Empty);
            // An empty file at the named path is enough, so only the file's presence is checked
            // here.
            Assert.True(service.HasExistingInstall());
        }
        finally
        {
            // Setting the previous value back also removes the variable when it was null before
            // the test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(dataHome, recursive: true);
        }
    }

    [Fact]
    public void ReleaseManifest_DefaultsTheClientAndResolvesThePackageBesideTheManifest()
    {
        // Web defaults bind camelCase JSON names such as appId to the manifest's properties.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        var relative = JsonSerializer.Deserialize<ReleaseManifest>(
            """{"appId":"ZalneRa","version":"1.2.0","packageUrl":"zalnera-1.2.0.zip"}""", options)!;
        // The JSON gives no launch executable, so this is the default value.
        Assert.Equal("ZalneRa.exe", relative.LaunchExecutable);
        // A relative packageUrl replaces the manifest's last path segment, so ".../manifest.json"
        // becomes ".../zalnera-1.2.0.zip".
        Assert.Equal(
            BootstrapperSettings.ManifestUri.AbsoluteUri.Replace("manifest.json", "zalnera-1.2.0.zip"),
            relative.ResolvePackageUri(BootstrapperSettings.ManifestUri).AbsoluteUri);

        var absolute = JsonSerializer.Deserialize<ReleaseManifest>(
            """{"appId":"ZalneRa","version":"1.2.0","packageUrl":"https://mirror.example/zalnera.zip"}""", options)!;
        Assert.Equal(
            "https://mirror.example/zalnera.zip",
            absolute.ResolvePackageUri(BootstrapperSettings.ManifestUri).AbsoluteUri);
    }
}
