namespace RaltaVik.Render;

public interface IRenderBase
{
    void Initialize(RenderConfig config);
}
