/*
 * Enumerates two safety responses, with ReportAndKeepSessions as the zero default.
 */
namespace MegaMudManager.Core;

public enum SafetyResponse
{
    ReportAndKeepSessions = 0,
    ReleaseEverything = 1,
}
