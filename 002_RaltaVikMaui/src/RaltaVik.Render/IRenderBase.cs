namespace RaltaVik.Render;

public interface IRenderBase
{
    void Initialize(RenderConfig config);

    /// <summary>
    /// Draws the mesh of BaseFile.ToVBO (8 floats a vertex: x y z, normal x y z, colour, height) as PNG bytes
    /// </summary>
    byte[] Render(float[] vbo);
}
