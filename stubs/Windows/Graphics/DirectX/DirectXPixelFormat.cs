/*
 * Stand-in for Windows.Graphics.DirectX.DirectXPixelFormat: the pixel format a capture frame pool
 * is made with. Frames here are 32-bit blue, green, red, alpha.
 */
namespace Windows.Graphics.DirectX;

public enum DirectXPixelFormat
{
    B8G8R8A8UIntNormalized = 87,
}
