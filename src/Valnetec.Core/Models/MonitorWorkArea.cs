/*
 * Monitor work-area rectangle. IsUsable rejects any zero or negative width or height.
 */
namespace Valnetec.Core.Models;

public readonly record struct MonitorWorkArea(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;
    public int Bottom => Top + Height;
    public bool IsUsable => Width > 0 && Height > 0;
}
