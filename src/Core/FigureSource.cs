/*
 * Enumerates three figure sources, with Unknown as the zero default.
 */
namespace MegaMudManager.Core;

public enum FigureSource
{
    Unknown = 0,
    MegaMud = 1,
    Relay = 2,
}
