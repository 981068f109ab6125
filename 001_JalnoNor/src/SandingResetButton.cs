using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// TEMPORARY red R button added to the Sand tool bar, right after the
/// "More Settings..." button. Restores the Sand Surface settings to their
/// defaults: Edges 1.00, Flats 0.00, Corners x2.00, edge angle 12 deg,
/// soft range 26 deg, thickness 0.80, blobbiness 0, blob at corners 0.75,
/// scuff 0.35, scuff density 0.65, speed 0.04, focus 2. Delete this script
/// (or clear Show Button on it) once they're not needed.
/// </summary>
public class SandingResetButton : MonoBehaviour
{
    /// <summary>
    /// If no UIDocument is assigned, the first one found in the scene, inactive objects included,
    /// is used.
    /// </summary>
    public UIDocument uiDocument;
    public SandingToolController sandTool;

    public float defaultEdgeRate = 1f;
    public float defaultFlatRate = 0f;
    public float defaultCorner = 2f;
    public float defaultEdgeDegrees = 12f;
    public float defaultEdgeSoftDegrees = 26f;
    public float defaultThickness = 0.8f;
    public float defaultBlobbiness = 0f;
    public float defaultBlobCorner = 0.75f;
    public float defaultScratch = 0.35f;
    public float defaultGrainScale = 0.65f;
    public float defaultFlow = 0.04f;
    public float defaultProximity = 2f;
    /// <summary>
    /// Grit and Bite are reset on the tool but never saved, and they have no row on the options
    /// page.
    /// </summary>
    public float defaultGrit = 1f;
    public float defaultBite = 1f;

    public string barName          = "sanding-options";
    public string anchorButtonText = "More Settings...";

    // When false the button is taken off the bar and not attached again.
    public bool showButton = true;

    private Button button;

    /// <summary>
    /// The check runs every frame because the bar is created and destroyed as the tool opens and
    /// closes. A detached button is re-attached the next time the bar exists.
    /// </summary>
    void Update()
    {
        if (!showButton)
        {
            // The Button object is kept, so turning showButton back on re-inserts it without
            // rebuilding or adding a second click handler.
            if (button != null && button.parent != null) button.RemoveFromHierarchy();
            return;
        }
        if (button == null || button.parent == null)
            TryAttach();
    }

    public void TryAttach()
    {
        if (!showButton) return;

        if (uiDocument == null)
            uiDocument = Object.FindObjectOfType<UIDocument>(true);
        if (uiDocument == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        if (root == null) return;

        VisualElement sanderBar = root.Q<VisualElement>(barName);
        // The bar only exists while the sanding tool is open.
        if (sanderBar == null) return;

        // The first button on the bar carrying the anchor text.
        Button anchor = null;
        sanderBar.Query<Button>().ForEach(b =>
        {
            if (anchor == null && b != null && b.text == anchorButtonText)
                anchor = b;
        });
        // The anchor needs a parent, because the button is inserted into that same parent.
        if (anchor == null || anchor.parent == null) return;

        if (sandTool == null)
            sandTool = Object.FindObjectOfType<SandingToolController>(true);

        // The button is built only once. Building it again on each attach would stack another
        // click handler.
        if (button == null)
            BuildButton();

        VisualElement parent = anchor.parent;
        int index = parent.IndexOf(anchor);
        // Insert is used here even when the button is already in place. In UI Toolkit, inserting
        // an element first takes it out of its current parent, so it is never duplicated.
        parent.Insert(index + 1, button);
    }

    void BuildButton()
    {
        button = new Button();
        button.name = "sand-reset-temp";
        button.text = "R";
        button.tooltip = "TEMPORARY: reset every Sand setting to its default";
        button.AddToClassList("tbtn");
        button.AddToClassList("tbtn-edged");   // bar cells overflow the bar: keep the labelled-button edge
        button.style.marginLeft = 8;
        button.style.minWidth = 30;
        button.style.paddingLeft = 8;
        button.style.paddingRight = 8;
        // Red + bold so it's easy to spot, and easy to delete later.
        button.style.backgroundColor = new Color(0.78f, 0.11f, 0.11f, 1f);
        button.style.color = Color.white;
        button.style.unityFontStyleAndWeight = FontStyle.Bold;
        button.style.unityTextAlign = TextAnchor.MiddleCenter;
        // Added once in BuildButton, so one click runs exactly one reset.
        button.clicked += ResetSandSettings;
    }

    /// <summary>
    /// Restores every Sand Surface setting to its default, saves them to the user
    /// preferences and refreshes the options page and the tool bar.
    ///
    /// Grit / Bite are reset too, so no earlier change to them keeps taking hold
    /// after a reset.
    /// </summary>
    public void ResetSandSettings()
    {
        if (sandTool == null)
            sandTool = Object.FindObjectOfType<SandingToolController>(true);
        // Without a tool there is nothing to reset, so no preferences are touched either.
        if (sandTool == null) return;

        sandTool.edgeRate = defaultEdgeRate;
        sandTool.flatRate = defaultFlatRate;
        sandTool.corner = defaultCorner;
        sandTool.edgeDegrees = defaultEdgeDegrees;
        sandTool.edgeSoftDegrees = defaultEdgeSoftDegrees;
        sandTool.thickness = defaultThickness;
        sandTool.blobbiness = defaultBlobbiness;
        sandTool.blobCornerBias = defaultBlobCorner;
        sandTool.scratch = defaultScratch;
        sandTool.grainScale = defaultGrainScale;
        sandTool.flow = defaultFlow;
        sandTool.proximity = defaultProximity;
        sandTool.grit = defaultGrit;
        sandTool.bite = defaultBite;

        // Save calls are made only for the fields the options page exposes. Grit and Bite are set
        // on the tool but not saved.
        UserPreferences.SaveSandEdgeRate(defaultEdgeRate);
        UserPreferences.SaveSandFlats(defaultFlatRate);
        UserPreferences.SaveSandCornerMultiplier(defaultCorner);
        UserPreferences.SaveSandEdgeAngle(defaultEdgeDegrees);
        UserPreferences.SaveSandAngleRange(defaultEdgeSoftDegrees);
        UserPreferences.SaveSandThickness(defaultThickness);
        UserPreferences.SaveSandBlobbiness(defaultBlobbiness);
        UserPreferences.SaveSandBlobCorner(defaultBlobCorner);
        UserPreferences.SaveSandSpeed(defaultFlow);
        UserPreferences.SaveSandFocus(defaultProximity);
        UserPreferences.SaveSandGrain(defaultGrainScale);
        UserPreferences.SaveSandScratch(defaultScratch);

        // The page may never have been built. Refresh is also a no-op until the page is built.
        if (sandTool.optionsPanel != null)
            sandTool.optionsPanel.Refresh();
        // The bar is synced last, after the tool fields hold their defaults.
        sandTool.SyncBarFromFields();

        Debug.Log($"[SandReset] Sand settings restored to defaults: edges {defaultEdgeRate}, flats {defaultFlatRate}, corners x{defaultCorner}, edge angle {defaultEdgeDegrees} deg, range {defaultEdgeSoftDegrees} deg, thickness {defaultThickness}, blobbiness {defaultBlobbiness}, blob at corners {defaultBlobCorner}, speed {defaultFlow}, focus {defaultProximity}, scuff {defaultScratch}, density {defaultGrainScale}.");
    }
}
