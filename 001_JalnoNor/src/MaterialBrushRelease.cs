using UnityEngine;
using XDPaint;

/// <summary>
/// The brush puts itself down whenever the user switches to drawing an ordinary colour.
/// Callers report the change through <see cref="UserChangedWhatIsDrawn"/> with their own
/// wording for the cause; a release with nothing armed is silent.
/// </summary>
public class MaterialBrushRelease : MonoBehaviour
{
    public static MaterialBrushRelease Instance;

    /// <summary>The armed-material owner this component observes.</summary>
    public MaterialBrushController materialBrush;
    /// <summary>Banner for the release explanation; may be left unset.</summary>
    public StatusBarController statusBar;

    /// <summary>Wires the back-reference and registers this instance as <see cref="Instance"/> (called by the app initializer).</summary>
    public void Initialize(MaterialBrushController brush, StatusBarController bar)
    {
        materialBrush = brush;
        statusBar = bar;
        // The most recent Initialize wins as the static instance that UserChangedWhatIsDrawn
        // reaches.
        Instance = this;
    }

    public void OnDestroy()
    {
        // A later instance that already replaced this one is left registered.
        if (Instance == this) { Instance = null; }
    }

    /// <summary>
    /// The single entry point for every call site that changes what the next stroke paints.
    /// A no-op unless the brush is armed - everything else already means ordinary colour.
    /// </summary>
    public static void UserChangedWhatIsDrawn(string what)
    {
        if (Instance == null) { return; }
        Instance.Release(what);
    }

    public void Release(string what)
    {
        // An armed set that cannot paint is left armed and produces no message.
        if (materialBrush == null || !materialBrush.IsActive) { return; }
        // The name is read before Disarm, because once disarmed ActiveMaterialName returns "".
        string materialName = materialBrush.ActiveMaterialName;
        materialBrush.Disarm();
        if (statusBar != null)
        {
            statusBar.SetStatus("The brush put " + materialName + " down because " +
                (string.IsNullOrEmpty(what) ? "you changed what it paints" : what) + ".");
        }
    }
}
