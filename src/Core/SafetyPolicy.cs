namespace MegaMudManager.Core;

/// <summary>
/// What has to be turned off when something goes wrong.
///
/// A fault in our own process is reported and the sessions keep running; any other
/// fault releases everything.
/// </summary>
public static class SafetyPolicy
{
    public static SafetyResponse For(FaultSource source)
        => source == FaultSource.UiThread
            ? SafetyResponse.ReportAndKeepSessions
            : SafetyResponse.ReleaseEverything;
}
