/*
 * Holds a character's window position and size, with a derived Rectangle that JSON serialization
 * skips.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MegaMudManager.Core;

public sealed record PlacedWindow(string Character, int X, int Y, int Width, int Height)
{
    [JsonIgnore]
    public Rectangle Bounds => new(X, Y, Width, Height);
}
