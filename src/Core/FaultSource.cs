/*
 * Enumerates four fault sources with fixed values from zero to three.
 */
namespace MegaMudManager.Core;

public enum FaultSource
{
    UiThread = 0,
    Unhandled = 1,
    ProcessExit = 2,
    SessionEnding = 3,
}
