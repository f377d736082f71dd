/*
 * Enumerates six session states, with Unknown as the zero default.
 */
namespace MegaMudManager.Native;

public enum SessionState
{
    Unknown = 0,
    Offline = 1,
    Online = 2,
    Active = 3,
    Manual = 4,
    Connecting = 5,
}
