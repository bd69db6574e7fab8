/*
 * Holds the size in pixels of the image a renderer draws, 700 by 260 unless set.
 */
namespace RaltaVik.Render;

public class RenderConfig
{
    public static RenderConfig Default => new RenderConfig();

    // image size in pixels
    public int Width { get; set; } = 700;
    public int Height { get; set; } = 260;
}
