/*
 * Immutable rectangle whose right and bottom edges are computed from origin plus size.
 */
namespace Valnetec.Core.Models;

public readonly record struct GameControlPanelBounds(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;
    public int Bottom => Top + Height;
}
