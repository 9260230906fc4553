using System;

/// <summary>
/// Lets one alert sound through in a short span, so a burst of alerts plays a single sound.
/// </summary>
internal sealed class AlertSoundGate {
    private static readonly TimeSpan QuietSpan = TimeSpan.FromSeconds(3);
    private DateTimeOffset? last;

    internal bool ShouldPlay(DateTimeOffset now) {
        if (last.HasValue && now - last.Value < QuietSpan) {
            return false;
        }
        last = now;
        return true;
    }
}
