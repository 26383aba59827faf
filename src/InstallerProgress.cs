/*
 * Progress update with a status message and an optional percent, null when unknown.
 */
namespace ZalneRa.Bootstrapper;

internal sealed record InstallerProgress(
    string Message,
    double? Percent = null);
