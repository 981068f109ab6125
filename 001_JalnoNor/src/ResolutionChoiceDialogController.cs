/*
 * Chooses the working paint-texture resolution in two ways. For an imported model, ShowForModel
 * scans the shared materials of every renderer under it, including inactive ones, for a base
 * texture. It records the largest width, the largest height and how many materials were textured,
 * then writes 0 (source size) or the textureless default into paintEngine.paintResolutionOverride
 * without asking. For a fresh canvas, ShowForFreshCanvas builds a 1K/2K/4K modal under the app
 * root and hands the pick to a one-shot callback held in freshChosen. Initialize must run first;
 * while appRoot is null, the fresh-canvas path answers at once with the normalized default.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Picks painted-texture resolution on import instead of a fixed default.</summary>
public class ResolutionChoiceDialogController : MonoBehaviour
{
    // Size used for models that carry no base texture at all.
    public const int TexturelessDefaultResolution = 2048;

    public PaintEngine paintEngine;

    public Color choiceBorderColor = new Color(0.204f, 0.878f, 0.408f, 1f);
    public float choiceBorderWidth = 2f;
    public bool IsAwaiting;
    /// <summary>
    /// Filled by ShowForModel with the largest width and the largest height, each taken on its own,
    /// so they may come from different textures.
    /// </summary>
    public int lastSourceWidth;
    public int lastSourceHeight;
    public int lastTexturedMaterialCount;

    // The value the last decision resolved to - 0 = "Source", otherwise the chosen pixel
    // size. -1 = no decision yet.
    public int lastChosenOverride = -1;

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private VisualElement overlay;
    /// <summary>
    /// The callback for the open fresh-canvas modal; ChooseFresh and CancelIfShowing clear it, so a
    /// pick is delivered at most once.
    /// </summary>
    private Action<int> freshChosen;
    /// <summary>
    /// GetBaseTexture tries _BaseMap first and then _MainTex, so materials that expose either
    /// property are covered.
    /// </summary>
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        var root = uiDocument.rootVisualElement;
        // Queries by USS class "app", not by element name, and falls back to the document root
        // when no element has that class.
        appRoot = root.Q(null, "app") ?? root;
    }

    // Decides the working resolution for a just-imported single model. No decision
    // modal: a textured model gets its source resolution (paintResolutionOverride 0),
    // a model with no textures at all gets TexturelessDefaultResolution.
    public void ShowForModel(GameObject model)
    {
        if (model == null || paintEngine == null) return;
        // A nonzero override means a size is already set, and it is left alone; only an override
        // of 0 leads to the scan.
        if (paintEngine.paintResolutionOverride != 0) return;

        int maxWidth = 0;
        int maxHeight = 0;
        int texturedCount = 0;
        bool uniform = true;

        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            Material[] mats = renderers[r] != null ? renderers[r].sharedMaterials : null;
            if (mats == null) continue;
            for (int m = 0; m < mats.Length; m++)
            {
                Texture baseMap = GetBaseTexture(mats[m]);
                if (baseMap == null) continue;
                // uniform only feeds the log line. It turns false once a texture differs from the
                // running maxima, so 2048x2048 followed by 1024x1024 is logged as MIXED.
                if (texturedCount > 0 && (baseMap.width != maxWidth || baseMap.height != maxHeight))
                    uniform = false;
                texturedCount++;
                if (baseMap.width > maxWidth) maxWidth = baseMap.width;
                if (baseMap.height > maxHeight) maxHeight = baseMap.height;
            }
        }

        lastSourceWidth = maxWidth;
        lastSourceHeight = maxHeight;
        lastTexturedMaterialCount = texturedCount;

        // Example: textures of 1024x2048 and 2048x1024 give maxWidth 2048 and maxHeight 2048, and
        // chosen is 0 (source). A model with no base texture keeps both at 0 and gets 2048.
        int chosen = (texturedCount > 0 && maxWidth > 0 && maxHeight > 0)
            ? 0
            : TexturelessDefaultResolution;

        paintEngine.paintResolutionOverride = chosen;
        lastChosenOverride = chosen;

        Debug.Log("[ResolutionChoice] Working resolution: " +
            (chosen == 0
                ? "Source (" + maxWidth + " x " + maxHeight + " across " + texturedCount +
                  (uniform ? " material(s), uniform)" : " material(s), MIXED)")
                : "no texture, " + chosen + " default") +
            ". No ask - change it in Meshes > RESOLUTION.");
    }

    // Fresh-canvas start: ask the 1K/2K/4K question and hand the chosen pixel size to
    // chosen. defaultPx snaps to 1024 / 2048 / 4096, gets the highlighted button and is
    // picked by the keyboard shortcuts.
    public void ShowForFreshCanvas(int defaultPx, Action<int> chosen)
    {
        // Snapping first means the immediate callback and the highlighted button both use a preset
        // size.
        int normalized = NormalizeFreshDefault(defaultPx);
        if (appRoot == null)
        {
            if (chosen != null) chosen(normalized);
            return;
        }
        freshChosen = chosen;
        // Reset to -1 so readers see no decision until a button or a key makes one.
        lastChosenOverride = -1;
        BuildFreshOverlay(normalized);
    }

    // Dismisses the modal without choosing.
    public void CancelIfShowing()
    {
        IsAwaiting = false;
        freshChosen = null;
        RemoveOverlay();
    }

    private void RemoveOverlay()
    {
        if (overlay == null) return;
        overlay.RemoveFromHierarchy();
        overlay = null;
    }

    private void BuildFreshOverlay(int defaultPx)
    {
        // Dropping any earlier overlay first keeps only one modal on screen.
        RemoveOverlay();

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.focusable = true;
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Escape, Enter and Ctrl/Cmd+Period all pick the marked default.
            bool enter = evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter;
            bool defaultCombo = evt.keyCode == KeyCode.Period &&
                                (evt.commandKey || evt.ctrlKey);
            if (evt.keyCode == KeyCode.Escape || enter || defaultCombo)
            {
                ChooseFresh(defaultPx);
                evt.StopPropagation();
            }
        });

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.borderTopColor = choiceBorderColor;
        box.style.borderBottomColor = choiceBorderColor;
        box.style.borderLeftColor = choiceBorderColor;
        box.style.borderRightColor = choiceBorderColor;
        box.style.borderTopWidth = choiceBorderWidth;
        box.style.borderBottomWidth = choiceBorderWidth;
        box.style.borderLeftWidth = choiceBorderWidth;
        box.style.borderRightWidth = choiceBorderWidth;
        overlay.Add(box);

        Label title = new Label("Texture Size");
        title.AddToClassList("modal-title");
        box.Add(title);

        Label msg = new Label(
            "Pick the size of the texture to create and paint on. " +
            "Bigger holds more detail but uses more memory; you can export at this size later.");
        msg.AddToClassList("modal-message");
        box.Add(msg);

        VisualElement btnRow = new VisualElement();
        btnRow.AddToClassList("modal-buttons");
        box.Add(btnRow);

        AddFreshButton(btnRow, "1K", 1024, defaultPx == 1024);
        // Only the 2K and 4K buttons are kept for focusing; when the default is 1K, the overlay
        // itself takes focus.
        Button btn2k = AddFreshButton(btnRow, "2K", TexturelessDefaultResolution, defaultPx == TexturelessDefaultResolution);
        Button btn4k = AddFreshButton(btnRow, "4K", 4096, defaultPx == 4096);

        appRoot.Add(overlay);
        // Moves the overlay to the end of appRoot's children so it draws above its siblings.
        overlay.BringToFront();

        // Pre-focus the marked default; key presses bubble up to the overlay.
        if (defaultPx == 4096) btn4k.Focus();
        else if (defaultPx == TexturelessDefaultResolution) btn2k.Focus();
        else overlay.Focus();
    }

    private Button AddFreshButton(VisualElement host, string label, int px, bool isDefault)
    {
        Button b = new Button();
        b.text = label;
        b.AddToClassList("modal-btn");
        if (isDefault) b.AddToClassList("modal-btn-default");
        b.clicked += () => ChooseFresh(px);
        host.Add(b);
        return b;
    }

    private void ChooseFresh(int px)
    {
        lastChosenOverride = px;
        // freshChosen is cleared before the callback runs. A callback that opens a new modal
        // therefore keeps the new callback it stored.
        Action<int> cb = freshChosen;
        freshChosen = null;
        RemoveOverlay();
        Debug.Log("[ResolutionChoice] Fresh-canvas texture size: " + px + ".");
        if (cb != null) cb(px);
    }

    // Any non-preset value normalizes to the nearest bucket at or above it.
    private static int NormalizeFreshDefault(int px)
    {
        // Examples: 0 or 800 give 1024, 1500 gives 2048, and 3000 or 8192 give 4096.
        if (px <= 1024) return 1024;
        if (px <= 2048) return 2048;
        return 4096;
    }

    private static Texture GetBaseTexture(Material mat)
    {
        if (mat == null) return null;
        if (mat.HasProperty(BaseMapId))
        {
            Texture t = mat.GetTexture(BaseMapId);
            if (t != null) return t;
        }
        if (mat.HasProperty(MainTexId))
        {
            Texture t = mat.GetTexture(MainTexId);
            if (t != null) return t;
        }
        return null;
    }
}
