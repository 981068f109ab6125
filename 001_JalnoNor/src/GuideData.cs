/// <summary>
/// One ruler guide over the viewport, saved with the project: a horizontal or vertical line at a
/// position given as a fraction (0..1) of the viewport's height or width.
/// </summary>
public class GuideData
{
    public bool horizontal = true;
    public float position = 0.5f;
}
