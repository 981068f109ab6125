/// <summary>
/// One statement of the Art Critic: what stood out, what was measured, why it matters, the view
/// that shows it and, where one exists, a view that previews the change.
/// </summary>
public class ArtCriticFinding
{
    public readonly string title;
    public readonly string observation;
    public readonly string whyItMatters;

    /// <summary>The view that shows the finding, with its button label.</summary>
    public readonly ArtCriticView show;
    public readonly string showLabel;

    /// <summary>True when the finding is about the paint alone, so its views open on the albedo snapshot.</summary>
    public readonly bool showAlbedo;

    /// <summary>A view that previews the change; Off when there is none.</summary>
    public readonly ArtCriticView tryView;
    public readonly string tryLabel;

    public ArtCriticFinding(string title, string observation, string whyItMatters, ArtCriticView show, string showLabel,
        bool showAlbedo = false, ArtCriticView tryView = ArtCriticView.Off, string tryLabel = "")
    {
        this.title = title;
        this.observation = observation;
        this.whyItMatters = whyItMatters;
        this.show = show;
        this.showLabel = showLabel;
        this.showAlbedo = showAlbedo;
        this.tryView = tryView;
        this.tryLabel = tryLabel;
    }
}
