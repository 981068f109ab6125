using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The camera "save this view" control: adopts the existing #camera-btn in the viewport
// button column, gives it a camera glyph, and lays out the newest saved-view chips in a
// row growing leftward from just left of the column.
//
// ALIGNMENT: the column's right offset comes from ViewportFabRowAligner (TryGetRightOffset)
// and the row bottom from aligner.ChipRowBottomPx, re-read on every rebuild and whenever
// the aligner reports that it moved the rows.
//
// Data hygiene: chip textures are destroyed on rebuild, and both handlers unsubscribe in
// OnDisable so a repeated Initialize does not stack duplicate chips and dead callbacks.
public class SavedViewFabRow : MonoBehaviour
{
    public UIDocument uiDocument;
    public SavedViewStore store;
    public ViewportFabRowAligner aligner; // supplies the column offset and aligner.ChipRowBottomPx
    public Button cameraButton;

    public string columnAnchorName = "lock-btn";
    public float  cameraRightPx    = 124f; // fallback only - replaced by the column's CURRENT offset on every rebuild
    public float  chipSizePx       = 28f;
    public float  chipGapPx        = 6f;
    public float  chipLeadGapPx    = 10f;

    public int   maxChips = 9;
    // Row bottom used until the aligner has measured.
    public float fallbackRowBottom = 33f;

    VisualElement root, chipHost;
    // Built chips, newest first.
    public List<VisualElement> chips = new List<VisualElement>();
    readonly List<Texture2D> chipTextures = new List<Texture2D>(); // destroyed + released on rebuild
    static Texture2D cameraIconFallback;

public void Initialize()
{
    if (uiDocument == null) return;
    root = uiDocument.rootVisualElement;
    if (root == null) return;

    cameraButton = root.Q<Button>("camera-btn");
    // Returns before any subscription, so a later Initialize can retry once the column exists.
    if (cameraButton == null) return; // column not present yet

    // Chips are added as siblings of the camera button so their absolute offsets share its parent.
    chipHost = cameraButton.parent;
    SyncColumn();
    SetGlyph(cameraButton, CameraIcon());
    // Unsubscribing before subscribing keeps one handler each when Initialize runs more than once.
    cameraButton.clicked -= OnCameraClicked;
    cameraButton.clicked += OnCameraClicked;

    if (store != null)
    {
        store.OnViewsChanged -= Rebuild;
        store.OnViewsChanged += Rebuild;
    }
    if (aligner != null)
    {
        aligner.OnRowsMoved -= OnRowsMoved;
        aligner.OnRowsMoved += OnRowsMoved;
    }
    Rebuild();
}

void OnDisable()
{
    if (store != null) store.OnViewsChanged -= Rebuild;
    if (aligner != null) aligner.OnRowsMoved -= OnRowsMoved;
}

void OnDestroy()
{
    // Textures made by DecodeThumbnail are destroyed here; OnDisable only unhooks the events.
    ClearChips();
}

void OnCameraClicked()
{
    if (store == null) return;
    store.SaveCurrent(null);
}

// Called by ViewportFabRowAligner whenever it re-measures and (if needed) moves the fab rows.
void OnRowsMoved()
{
    SyncColumn();
    LayoutChips();
}

// One measured pass: read the column's CURRENT right offset (the aligner has probably
// moved it) and pin the button there.
public void SyncColumn()
{
    if (cameraButton == null) return;
    // Keeps the last value when the aligner is missing or has no measure for the anchor.
    if (aligner != null && aligner.TryGetRightOffset(columnAnchorName, out float r)) cameraRightPx = r;
    cameraButton.style.right = cameraRightPx;
}

// The cap is enforced while building. Iterates newest-first.
public void Rebuild()
{
    // Clearing first drops the old chips and destroys their textures before any new ones are
    // decoded.
    ClearChips();
    if (root == null || chipHost == null || store == null) return;
    // Walks from the end of store.views, so newest views come first; null entries neither make a
    // chip nor use up the cap.
    for (int made = 0, i = store.views.Count - 1; i >= 0 && made < maxChips; i--)
    {
        var v = store.views[i];
        if (v == null) continue;
        chips.Add(MakeChip(v));
        made++;
    }
    LayoutChips();
}

VisualElement MakeChip(SavedCameraView v)
{
    var chip = new Button();
    chip.AddToClassList("view-chip");
    // The tooltip names the view and, for slots 1-9, its key.
    chip.tooltip = v.slot >= 1 && v.slot <= 9
        ? v.DisplayName() + "  (key " + v.slot + ")"
        : v.DisplayName();
    chip.style.width  = chipSizePx;
    chip.style.height = chipSizePx;

    var tex = store.DecodeThumbnail(v);
    if (tex != null)
    {
        // Kept so ClearChips can destroy it; textures not added here are never destroyed by this
        // class.
        chipTextures.Add(tex);
        chip.style.backgroundImage = new StyleBackground(tex);
    }

    if (v.slot >= 1 && v.slot <= 9)
    {
        var numLabel = new Label(v.slot.ToString());
        numLabel.AddToClassList("view-chip-num");
        // Ignores picks so a click on the number still reaches the chip button.
        numLabel.pickingMode = PickingMode.Ignore;
        chip.Add(numLabel);
    }

    // Captured per chip, so each click recalls its own view.
    var captured = v;
    chip.clicked += () => { if (store != null) store.Recall(captured); };

    chipHost.Add(chip);
    return chip;
}

// Column right: the column's current, measured offset.
// Row bottom: aligner.ChipRowBottomPx once aligned, else fallbackRowBottom, centred on the
// 34px cadence. Every chip sits at that ONE bottom; the row grows leftward from just left
// of the column, newest chip nearest.
void LayoutChips()
{
    // Centres the chip inside a 34px row: with 28px chips, (34 - 28) * 0.5 = 3px, so the bottom is
    // 3px above the row bottom.
    float chipRowBottom = ((aligner != null && aligner.aligned)
        ? aligner.ChipRowBottomPx
        : fallbackRowBottom) + (34f - chipSizePx) * 0.5f;
    // Starts past the 34px column button plus the lead gap: with defaults, 124 + 34 + 10 = 168px
    // from the right.
    float rightOffset = cameraRightPx + 34f + chipLeadGapPx;
    for (int i = 0; i < chips.Count; i++)
    {
        var chip = chips[i];
        if (chip == null) continue;
        chip.style.position = Position.Absolute;
        chip.style.bottom   = chipRowBottom;
        chip.style.right    = rightOffset;
        // Each later, older chip moves one pitch left: 28 + 6 = 34px.
        rightOffset        += chipSizePx + chipGapPx;
    }
}

void ClearChips()
{
    for (int i = 0; i < chips.Count; i++)
        if (chips[i] != null && chips[i].parent != null) chips[i].RemoveFromHierarchy();
    chips.Clear();
    for (int i = 0; i < chipTextures.Count; i++)
        if (chipTextures[i] != null) Destroy(chipTextures[i]);
    chipTextures.Clear();
}

static void SetGlyph(Button b, Texture2D tex)
{
    if (b == null || tex == null) return;
    b.text = "";
    var glyph = new VisualElement();
    glyph.AddToClassList("btn-glyph");
    glyph.pickingMode = PickingMode.Ignore; // let the click reach the button itself
    glyph.style.backgroundImage = new StyleBackground(tex);
    b.Add(glyph);
}

// Camera glyph, drawn white-on-clear. Prefer Resources/Icons/camera.png when it exists;
// otherwise synth the shape in code so the button is never blank.
public static Texture2D CameraIcon()
{
    var png = Resources.Load<Texture2D>("Icons/camera");
    if (png != null) return png;
    // The code-drawn icon is built once and reused; later calls return the same texture.
    if (cameraIconFallback != null) return cameraIconFallback;

    const int n = 64;
    var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
    var px = new Color32[n * n];
    var white = new Color32(255, 255, 255, 255);
    // Design path is y-down on a 64x64 viewbox; Unity textures are y-up - flip on plot.
    System.Action<int, int> dot = (x, y2) =>
    {
        if (x < 0 || y2 < 0 || x >= n || y2 >= n) return;
        // Flips y so the y-down drawing coordinates land upright in the y-up texture.
        px[(n - 1 - y2) * n + x] = white;
    };
    System.Action<int, int, int, int, int> seg = (x0, y0, x1, y1, halfW) =>
    {
        // Thick segment: plot a halfW-radius square at each step along the segment.
        int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        // A zero-length segment still plots one square, so a point gets drawn.
        if (steps <= 0) steps = 1;
        for (int s = 0; s <= steps; s++)
        {
            int cx = Mathf.RoundToInt(Mathf.Lerp(x0, x1, s / (float)steps));
            int cy = Mathf.RoundToInt(Mathf.Lerp(y0, y1, s / (float)steps));
            for (int ox = -halfW; ox <= halfW; ox++)
                for (int oy = -halfW; oy <= halfW; oy++) dot(cx + ox, cy + oy);
        }
    };
    System.Action<int, int, int, int> circle = (cx, cy, r, halfW) =>
    {
        int sides = 96;
        for (int s = 0; s < sides; s++)
        {
            float a = s / (float)sides * Mathf.PI * 2f;
            int px2 = cx + Mathf.RoundToInt(Mathf.Cos(a) * r);
            int py2 = cy + Mathf.RoundToInt(Mathf.Sin(a) * r);
            for (int ox = -halfW; ox <= halfW; ox++)
                for (int oy = -halfW; oy <= halfW; oy++) dot(px2 + ox, py2 + oy);
        }
    };

    // Body rect (8,20)-(56,50).
    seg(8, 20, 56, 20, 1);
    seg(8, 50, 56, 50, 1);
    seg(8, 20, 8, 50, 1);
    seg(56, 20, 56, 50, 1);
    // Viewfinder hump (16,13)-(30,13) with the two drops at x=16 and x=30.
    seg(16, 13, 30, 13, 1);
    seg(16, 13, 16, 20, 1);
    seg(30, 13, 30, 20, 1);
    // Lens ring centred at (32,35), r=11.
    circle(32, 35, 11, 1);

    // Apply uploads the pixels to the GPU; without it the texture stays blank.
    tex.SetPixels32(px);
    tex.Apply();
    cameraIconFallback = tex;
    return tex;
}
}
