/*
 * Immutable result of an install or update run: the version, the executable path, and whether it
 * updated and launched.
 */
namespace ZalneRa.Bootstrapper;

internal sealed record InstallWorkflowResult(
    string Version,
    string ExecutablePath,
    bool Updated,
    bool Launched);
