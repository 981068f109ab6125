/*
 * Connects the Visual Details section of a UIDocument to the bounds overlay and the display
 * tonemap. Initialize, called with the document, finds two checkboxes and a button by element
 * name, builds a tonemap dropdown into a slot element, and registers the callbacks. The overlay is
 * resolved lazily from the OrbitCamera and is added to it if missing, so the controls work before
 * any overlay exists. The dropdown maps indices 0, 1 and 2 to off, ACES and Neutral on the
 * PbrDisplayTonemap.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

/// <summary>
/// Brush Settings -> Visual Details: checkbox rows that don't belong to any one tool
/// (model bounds box, all-geometry box, renderer dump) plus the display tonemap picker.
/// </summary>
public class VisualDetailsSettingsPanel : MonoBehaviour
{
    [Tooltip("MP's OrbitCamera - also the home of the submesh model bounds.")]
    public OrbitCamera orbitCamera;

    [Tooltip("Discovered from the scene if left empty.")]
    public VisibleBoundsDebugOverlay boundsOverlay;

    [Tooltip("The scene's PbrDisplayTonemap. Discovered if left empty. Absent means the picker is not " +
             "built - a model with no URP tonemapper (see PbrDisplayTonemap) simply never sees this rig.")]
    public PbrDisplayTonemap tonemap;

    [Tooltip("UIThemeController for the Bounds Box checkbox's drawn mark (CheckboxToggle.Attach).")]
    public UIThemeController mpCheckboxTheme;

    private Toggle boxToggle;
    private Toggle allBoxToggle;
    private Button dumpBtn;
    private DarkDropdown tonemapDrop;

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        // A null cam keeps whatever camera was assigned in the inspector.
        if (cam != null) orbitCamera = cam;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        boxToggle = root.Q<Toggle>("visual-details-bounds-box");
        // Passing true lets the search also find a theme controller on an inactive object.
        if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        CheckboxToggle.Attach(boxToggle, mpCheckboxTheme);

        allBoxToggle = root.Q<Toggle>("visual-details-all-box");
        CheckboxToggle.Attach(allBoxToggle, mpCheckboxTheme);

        dumpBtn = root.Q<Button>("visual-details-dump-btn");

        BuildTonemapPicker(root);

        // Bounds Box starts off; All Geometry starts on.
        if (boxToggle != null)
        {
            // Initial values are set without notification, and the mark is redrawn with Refresh,
            // before any callback is registered.
            boxToggle.SetValueWithoutNotify(false);
            CheckboxToggle.Refresh(boxToggle, mpCheckboxTheme);
            boxToggle.RegisterValueChangedCallback(evt => SetBoxVisible(evt.newValue));
        }

        if (allBoxToggle != null)
        {
            allBoxToggle.SetValueWithoutNotify(true);
            CheckboxToggle.Refresh(allBoxToggle, mpCheckboxTheme);
            // Only flips the overlay's field; whether the box is shown at all stays with the
            // Bounds Box checkbox.
            allBoxToggle.RegisterValueChangedCallback(evt =>
            {
                VisibleBoundsDebugOverlay o = ResolveOverlay();
                if (o != null) o.showAllGeometryBox = evt.newValue;
            });
        }

        if (dumpBtn != null) dumpBtn.clicked += DumpToConsole;
    }

    public void SetBoxVisible(bool on)
    {
        VisibleBoundsDebugOverlay overlay = ResolveOverlay();
        if (overlay == null)
        {
            Debug.LogWarning("[VisualDetails] no OrbitCamera yet - load a model first.");
            return;
        }
        // Copies the All Geometry checkbox first, so an overlay that ResolveOverlay has just added
        // matches the checkbox rather than its own field default.
        if (allBoxToggle != null) overlay.showAllGeometryBox = allBoxToggle.value;
        overlay.showBox = on;
    }

    public void DumpToConsole()
    {
        VisibleBoundsDebugOverlay overlay = ResolveOverlay();
        if (overlay == null)
        {
            Debug.LogWarning("[VisualDetails] no OrbitCamera yet - load a model first.");
            return;
        }
        overlay.DumpRenderers();
    }

    public VisibleBoundsDebugOverlay ResolveOverlay()
    {
        // Resolution order: cached field, then camera (searched in the scene if unset), then the
        // camera's component, adding one if missing. Returns null only when no OrbitCamera exists.
        if (boundsOverlay != null) return boundsOverlay;
        if (orbitCamera == null) orbitCamera = FindFirstObjectByType<OrbitCamera>();
        if (orbitCamera == null) return null;
        boundsOverlay = orbitCamera.GetComponent<VisibleBoundsDebugOverlay>();
        if (boundsOverlay == null)
        {
            boundsOverlay = orbitCamera.gameObject.AddComponent<VisibleBoundsDebugOverlay>();
        }
        return boundsOverlay;
    }

    //------------------- tonemap picker -------------------

    private static readonly string[] TonemapChoices = { "Off", "ACES", "Neutral" };

    private void BuildTonemapPicker(VisualElement root)
    {
        if (tonemap == null) tonemap = FindObjectOfType<PbrDisplayTonemap>(true);

        VisualElement slot = root.Q<VisualElement>("visual-details-tonemap-slot");
        // Without a slot or a tonemap no picker is built and tonemapDrop stays null.
        if (slot == null || tonemap == null) return;
        // Clearing first keeps a repeated Initialize from stacking dropdowns in the slot.
        slot.Clear();

        tonemapDrop = new DarkDropdown();
        tonemapDrop.theme = mpCheckboxTheme;
        tonemapDrop.SetChoices(new List<string>(TonemapChoices));
        tonemapDrop.SetIndex(CurrentTonemapIndex());
        tonemapDrop.tooltip = "The curve between the lit result and your screen. ACES matches most PBR " +
            "viewers but desaturates strong warm colors; Neutral keeps more of the original color; Off " +
            "is the raw lit values. A view setting - it changes nothing you painted and nothing you export.";
        tonemapDrop.style.width = 120f;
        tonemapDrop.style.flexShrink = 0f;
        tonemapDrop.onIndexChanged += SetTonemapIndex;
        slot.Add(tonemapDrop);
    }

    /// <summary>Which UI index the tonemap picker shows for the tonemap's current render mode.</summary>
    public int CurrentTonemapIndex()
    {
        if (tonemap == null || !tonemap.IsActive()) return 0;
        // An inactive tonemap shows as Off, and any active mode other than Neutral shows as ACES.
        return tonemap.mode == TonemappingMode.Neutral ? 2 : 1;
    }

    public void SetTonemapIndex(int index)
    {
        if (tonemap == null) return;
        // Zero or negative turns the tonemap off; 2 selects Neutral and any other positive index
        // selects ACES, with ApplyMode run after the fields are set.
        if (index <= 0)
        {
            tonemap.tonemapEnabled = false;
            tonemap.SetActive(false);
            return;
        }
        tonemap.mode = index == 2 ? TonemappingMode.Neutral : TonemappingMode.ACES;
        tonemap.tonemapEnabled = true;
        tonemap.SetActive(true);
        tonemap.ApplyMode();
    }
}
