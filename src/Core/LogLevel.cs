/*
 * Orders the levels Debug through Error with rising numeric values.
 */
namespace MegaMudManager.Core;

public enum LogLevel
{
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3,
}
