using System;
using SkiaSharp;

namespace RaltaVik.Render.SkiaSharp;

/// <summary>
/// The tyre render: the scan's mesh seen from above as a 2D colour image, drawn with SkiaSharp.
/// Surface grey, grooves green / amber / red by their depth against the workshop's thresholds,
/// brighter where higher and shaded by the slope.
/// </summary>
public class SkiaRender : IRenderBase
{
    private const int FloatsPerVertex = 8;
    private const float MeshWidth = 175f, MeshHeight = 65f; // mm, as BaseFile.ToVBO lays the mesh out

    private static readonly SKColor[] Palette =
    {
        new SKColor(40, 40, 40),    // 0 base
        new SKColor(170, 170, 170), // 1 tyre surface
        new SKColor(40, 190, 60),   // 2 groove above the warning threshold
        new SKColor(240, 170, 20),  // 3 groove above the fail threshold
        new SKColor(220, 40, 40),   // 4 groove below the fail threshold
    };

    private RenderConfig config = RenderConfig.Default;

    public void Initialize(RenderConfig config)
    {
        this.config = config;
    }

    public byte[] Render(float[] vbo)
    {
        int nVerts = vbo.Length / FloatsPerVertex;
        float minZ = float.MaxValue, maxZ = float.MinValue;
        for (int i = 0; i < nVerts; i++)
        {
            float z = vbo[i * FloatsPerVertex + 2];
            if (z > 0)
            {
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
            }
        }
        float rangeZ = maxZ > minZ ? maxZ - minZ : 1f;

        var points = new SKPoint[nVerts];
        var colors = new SKColor[nVerts];
        float sx = config.Width / MeshWidth, sy = config.Height / MeshHeight;
        for (int i = 0; i < nVerts; i++)
        {
            int p = i * FloatsPerVertex;
            points[i] = new SKPoint(vbo[p + 1] * sx, vbo[p] * sy);

            float level = Math.Clamp((vbo[p + 2] - minZ) / rangeZ, 0f, 1f);
            float slope = Math.Abs(vbo[p + 5]);
            float shade = (0.35f + 0.65f * level) * (0.5f + 0.5f * (float.IsNaN(slope) ? 1f : slope));
            SKColor c = Palette[Math.Clamp((int)vbo[p + 6], 0, Palette.Length - 1)];
            colors[i] = new SKColor((byte)(c.Red * shade), (byte)(c.Green * shade), (byte)(c.Blue * shade));
        }

        using var surface = SKSurface.Create(new SKImageInfo(config.Width, config.Height));
        surface.Canvas.Clear(SKColors.Black);
        using (var paint = new SKPaint { IsAntialias = true, Color = SKColors.White }) // white: the vertex colours are modulated by it
        {
            surface.Canvas.DrawVertices(SKVertexMode.Triangles, points, colors, paint);
        }
        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
