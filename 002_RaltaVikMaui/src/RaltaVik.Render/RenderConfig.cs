namespace RaltaVik.Render;

public class RenderConfig
{
    public static RenderConfig Default => new RenderConfig();
}
