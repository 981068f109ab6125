using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Stamps the build's version onto the brand logo: a small bold grey label, as wide as the
/// logo, added inside #brand-logo.
///
/// Version only; when the application has no version, a "?" is shown.
/// </summary>
public class BrandVersionStamp : MonoBehaviour
{
    public UIDocument uiDocument;

    // Distance from the top edge of the logo, in pixels.
    public float topOffset = 3f;
    public float labelHeight = 8f;
    // Fixed pixel size rather than sized from the image.
    public int fontSize = 8;
    public Color textColor = new Color(0.5411765f, 0.5686275f, 0.627451f, 1f);

    // The string that was written, so a screenshot of the wrong build can be told apart.
    public string stampedText = "";

    public float warnAfterSeconds = 5f;
    // Logs the placement once, a few frames after it lands, so a missing stamp can be
    // diagnosed from the log.
    public bool logWhenPlaced = true;

    Label label;
    public bool stamped;
    bool warned;
    bool logged;
    int framesSinceStamp;
    public float searchTime;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // The first attempt may fail if the document or logo is not built yet; Update keeps
        // retrying until it succeeds.
        TryStamp();
    }

    void Update()
    {
        if (stamped)
        {
            // Once stamped, Update only waits to log, and ReportPlacement goes quiet after logging
            // once.
            ReportPlacement();
            return;
        }

        TryStamp();

        // The warning fires at most once, and never after a stamp succeeds, even if the stamp
        // arrives later.
        if (stamped || warned) return;

        // Unscaled time, so a paused or slowed time scale does not delay the warning.
        searchTime += Time.unscaledDeltaTime;
        if (searchTime < warnAfterSeconds) return;

        warned = true;
        bool haveRoot = uiDocument != null && uiDocument.rootVisualElement != null;
        Debug.LogWarning("[BrandVersionStamp] No version stamp on the logo after "
            + warnAfterSeconds + "s. uiDocument=" + (uiDocument != null)
            + " rootVisualElement=" + haveRoot
            + " #brand-logo found=" + (haveRoot && uiDocument.rootVisualElement.Q("brand-logo") != null)
            + ". Screenshots from this build will not say which build they are.");
    }

    // Insertion and layout are different events under UI Toolkit: the coordinates that tell
    // a drawn label from an undrawn one only exist after the first layout pass.
    void ReportPlacement()
    {
        if (logged || !logWhenPlaced) return;
        framesSinceStamp += 1;
        // The label's bound is only meaningful once layout has run, which is why this waits a
        // few frames.
        if (framesSinceStamp < 3) return;
        logged = true;

        var host = label != null ? label.parent : null;
        Debug.Log("[BrandVersionStamp] placed \"" + stampedText + "\""
            + " label=" + (label != null ? label.worldBound.ToString() : "null")
            + " host=" + (host != null ? host.name + " " + host.worldBound : "null")
            + " screen=" + Screen.width + "x" + Screen.height
            + " color=" + textColor + " fontSize=" + fontSize
            + ". If the number is not visible on screen, these rectangles say why: a zero-size "
            + "host, a host that is not the logo you are looking at, and a label above the top "
            + "of the window are three different bugs that look identical.");
    }

    public void TryStamp()
    {
        // Stamping happens once; a later change to Application.version or to the style fields is
        // not picked up.
        if (stamped) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement logo = uiDocument.rootVisualElement.Q("brand-logo");
        if (logo == null) return;

        // The label is created only once, so a retry after a failed attempt does not add a
        // duplicate to the logo.
        if (label == null)
        {
            label = new Label();
            label.name = "brand-version";
            label.pickingMode = PickingMode.Ignore;
            var s = label.style;
            // Absolute positioning keeps the label out of the logo's flex layout, so the logo's
            // own size and content are unaffected.
            s.position = Position.Absolute;
            s.left = 0;
            s.width = Length.Percent(100);
            s.top = topOffset;
            s.height = labelHeight;
            // A Label inherits UI Toolkit's default element margins; on a label that is as wide
            // as the logo they would push the text outward and mean nothing.
            s.marginLeft = 0;
            s.marginRight = 0;
            s.marginTop = 0;
            s.marginBottom = 0;
            s.paddingLeft = 0;
            s.paddingRight = 0;
            s.paddingTop = 0;
            s.paddingBottom = 0;
            s.fontSize = fontSize;
            s.color = textColor;
            s.unityTextAlign = TextAnchor.MiddleCenter;
            s.unityFontStyleAndWeight = FontStyle.Bold;
            // This has to be an existing child of the logo; if the logo element is later rebuilt,
            // the label goes with it and is not re-added because stamped stays true.
            logo.Add(label);
        }

        stampedText = VersionText();
        label.text = stampedText;
        stamped = true;
    }

    public static string VersionText()
    {
        string appVersion = Application.version;
        // An empty or null version shows "?" so the label is never blank.
        return string.IsNullOrEmpty(appVersion) ? "?" : appVersion;
    }
}
