namespace AudioDuplex.Infrastructure;

/// <summary>Trend classification for connection health monitoring.</summary>
public enum HealthTrend
{
    /// <summary>Connection quality is recovering (e.g., RTT decreasing, loss clearing).</summary>
    Improving,
    /// <summary>Connection quality is stable within expected thresholds.</summary>
    Stable,
    /// <summary>Connection quality is degrading (e.g., RTT increasing, loss climbing).</summary>
    Degrading
}
