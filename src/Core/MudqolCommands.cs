namespace MegaMudManager.Core;

using System.Linq;

/// <summary>
/// One MUDqol read-only command.
/// </summary>
public sealed record MudqolCommand(string Name, string Args, string Description)
{
    /// <summary>True when the command takes text after its name.</summary>
    public bool WantsArgs => Args.Length > 0;
}

/// <summary>
/// Name lookup ignores case. If two entries shared a name, only the first would ever be found.
/// </summary>
public static class MudqolCommands
{
    /// <summary>
    /// The commands offered, in panel order.
    /// </summary>
    public static readonly IReadOnlyList<MudqolCommand> All = new List<MudqolCommand>
    {
        //                 name        args                                     description
        new("INSIGHT",   "",                                      "Full character stat sheet with buff detection"),
        new("BUFFS",     "",                                      "Active spells and the abilities they grant"),
        new("ABILITIES", "",                                      "Your abilities grouped by source layer"),
        new("EFFECTS",   "",                                      "Combat and extended state flags"),
        new("SCAN",      "",                                      "Threat scan of the current room"),

        // Takes text: a number is a creature index (find it with THREAT *name*), anything
        // else is a name or pattern.
        new("THREAT",    "<id, name, *pattern*, or direction>",   "Full combat matchup vs a monster"),

        // MONSTER wants a number, found with THREAT *name*.
        new("MONSTER",   "<id>",                                  "Full monster data sheet (a number - find it with THREAT *name*)"),
        new("COMPARE",   "<I# [WITH I#]>",                        "Item stat delta vs equipped or a named item"),
        new("RM",        "",                                      "Room data: light, spawns, flags"),
        new("TRAIL",     "",                                      "Recent movement trail"),

        new("CODEX",     "<I# or S#>",                             "Item or spell data sheet (bare number = item)"),
        new("CLASS",     "",                                       "Your class template, with the hidden combat rating"),
        new("RACE",      "",                                       "Your race template, with the hidden HP bonus"),
        new("RANK",      "",                                       "Personal bests and the hall of records"),
        new("KEYS",      "",                                       "Your key ring"),
        new("CHRONICLE", "",                                       "This session: time, kills, XP, records"),
        new("MEMORIAL",  "",                                       "Your last 20 deaths"),
    };

    /// <summary>
    /// Returns null when there is no match. Leading or trailing spaces are not trimmed, so " scan"
    /// does not match.
    /// </summary>
    public static MudqolCommand? Find(string name) =>
        All.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}
