/// <summary>Which input a viewport gate blocks: camera navigation, painting, or both.</summary>
public enum ViewportGateScope
{
    Camera,
    Paint,
    Both,
}
