/*
 * Carries the result of one version check into the commit step.
 */
namespace Play_Runtime;

public sealed record BuildUpdate(string Version, string? PreviousVersion, bool RequiresCacheReset,
    string Reason);
