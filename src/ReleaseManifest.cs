/*
 * Target for deserializing a release manifest's JSON. Its attributes map the JSON keys onto
 * properties, and it resolves the package location against the manifest's own URI.
 */
using System;
using System.Text.Json.Serialization;

namespace ZalneRa.Bootstrapper;

/// <summary>
/// Missing JSON strings default to empty. LaunchExecutable defaults to
/// BootstrapperSettings.InstalledClientExecutableName.
/// </summary>
internal sealed record ReleaseManifest
{
    [JsonPropertyName("appId")]
    public string AppId { get; init; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("packageUrl")]
    public string PackageUrl { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>
    /// Absent numeric, date and flag keys take their type defaults: Size 0, PublishedAtUtc default,
    /// Mandatory false.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("publishedAtUtc")]
    public DateTimeOffset PublishedAtUtc { get; init; }

    [JsonPropertyName("minUpdaterVersion")]
    public string MinUpdaterVersion { get; init; } = string.Empty;

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }

    [JsonPropertyName("launchExecutable")]
    public string LaunchExecutable { get; init; } = BootstrapperSettings.InstalledClientExecutableName;

    /// <summary>
    /// A relative PackageUrl resolves against the manifest's location, so "pkg.zip" beside
    /// ".../stable/manifest.json" gives ".../stable/pkg.zip". An absolute PackageUrl replaces the
    /// base entirely.
    /// </summary>
    public Uri ResolvePackageUri(Uri manifestUri)
    {
        return new Uri(manifestUri, PackageUrl);
    }
}
