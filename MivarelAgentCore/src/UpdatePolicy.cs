namespace Mivarel.Agent.Core;

/// <summary>Pure decision logic for the auto-updater.</summary>
public static class UpdatePolicy
{
    /// <summary>Portal poll cadence.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>Same version after a failed apply: do not retry inside this window.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(24);

    /// <summary>Present-and-newer; the same version counts as failed within the window.</summary>
    public static bool ShouldAutoInstall(bool autoUpdate, string current, UpdateManifest? m,
                                         string? lastTriedVersion, DateTime? lastTriedUtc, DateTime nowUtc)
    {
        // Only a strictly newer, verified manifest qualifies; the same or older version never
        // installs.
        if (!autoUpdate || m is null || !UpdateCheck.IsNewer(m.Version, current)) return false;
        // Blocks a retry only for the same version inside 24 hours; e.g. a failure at 08:00 allows
        // a new attempt from 08:00 next day, and a newer version skips the wait.
        return !(lastTriedVersion == m.Version && lastTriedUtc is { } t && nowUtc - t < RetryAfterFailure);
    }
}
