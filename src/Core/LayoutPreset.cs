/*
 * Pairs a preset name with the list of windows it places.
 */
namespace MegaMudManager.Core;

/// <summary>
/// Record equality compares Windows by list reference, not by its contents.
/// </summary>
public sealed record LayoutPreset(string Name, IReadOnlyList<PlacedWindow> Windows);
