/*
 * Stored record of the installed version, its executable path relative to the install root, and
 * install and update times, serialized as JSON under fixed property names.
 */
using System.Text.Json.Serialization;

namespace ZalneRa.Bootstrapper;

internal sealed record InstallState
{
    [JsonPropertyName("installedVersion")]
    public string InstalledVersion { get; init; } = string.Empty;

    [JsonPropertyName("installedExecutableRelativePath")]
    public string InstalledExecutableRelativePath { get; init; } = string.Empty;

    [JsonPropertyName("installedAtUtc")]
    public DateTimeOffset InstalledAtUtc { get; init; }

    [JsonPropertyName("updatedAtUtc")]
    public DateTimeOffset UpdatedAtUtc { get; init; }
}
