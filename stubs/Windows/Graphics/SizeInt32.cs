/*
 * Stand-in for Windows.Graphics.SizeInt32: a size in whole pixels.
 */
namespace Windows.Graphics;

public struct SizeInt32
{
    public int Width;
    public int Height;
}
