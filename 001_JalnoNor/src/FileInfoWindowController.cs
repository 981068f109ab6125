/*
 * Builds a read-only report, in a UI Toolkit window, of what the currently loaded model file
 * delivered: path, size on disk, channel layout, the distinct textures the importer handed over
 * and, per material, which maps came from the file and which paint channels were seeded from them.
 * Initialize must run first; it looks up the window elements, puts a close button in the header,
 * hooks header dragging, geometry and Escape handling, then hides the window. Every open rebuilds
 * the contents from capture, seeder and paintEngine. The window is centred on open until the user
 * drags it, after which userMoved keeps the dragged position for later opens.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// The File > File Info window: what the open model actually gave us.
///
/// It only opens when asked. It reports, per material, which PBR maps the importer
/// delivered and which paint channels were seeded from them, so "the file had no map"
/// can be told apart from "the map was captured but never pushed into the paint layers".
/// </summary>
public class FileInfoWindowController : MonoBehaviour
{
    [SerializeField]
    [Tooltip("Drives the menu item.")]
    public ModelImporter modelImporter;

    /// <summary>
    /// When null, Rebuild assumes the Unity layout and lists no textures or materials.
    /// </summary>
    [Tooltip("Holds the Godot glTF-lineage PBR sets and their per-map flags (UsesDefaultMetallic etc).")]
    public ImportedPbrMapCapture capture;

    /// <summary>
    /// Together with paintEngine, needed for SeedReport to say anything beyond "seeding state
    /// unknown".
    /// </summary>
    [Tooltip("Writes the maps into the paint layers; this is what answers 'was it used'.")]
    public ImportedPbrChannelSeeder seeder;

    [Tooltip("Maps the captured renderer/submesh back to a paint manager.")]
    public PaintEngine paintEngine;

    /// <summary>
    /// The element with class "app", or the document root when none exists; the Escape listener is
    /// registered here.
    /// </summary>
    private VisualElement appRoot;
    private VisualElement window;
    private VisualElement header;
    private Button closeBtn;
    private ScrollView scroll;
    /// <summary>
    /// Mirrors the window's display style; Escape only acts while this is true.
    /// </summary>
    private bool open;

    // Move state.
    private bool dragging;
    /// <summary>
    /// -1 means no pointer is dragging; move and up events from any other pointer are ignored.
    /// </summary>
    private int dragPointerId = -1;
    /// <summary>
    /// Set by the first drag move and never cleared, so centring stops for the rest of this
    /// component's life.
    /// </summary>
    private bool userMoved;
    /// <summary>
    /// A pending centring request that survives until layout reports real sizes.
    /// </summary>
    private bool wantCenter;

    /// <summary>Hooks the window up to the live document.</summary>
    public void Initialize(UIDocument doc)
    {
        VisualElement root = doc.rootVisualElement;
        // Q(null, "app") matches by class name, not by element name.
        appRoot = root.Q(null, "app") ?? root;
        window = root.Q("file-info-window");
        header = root.Q("file-info-header");
        scroll = root.Q<ScrollView>("file-info-scroll");
        closeBtn = WindowChromeButtons.CreateCloseButton(null, "Close the File Info window");
        // Index 0 places the close button before any existing header content; without a header the
        // button is created but never shown.
        if (header != null) header.Insert(0, closeBtn);
        if (closeBtn != null)
        {
            closeBtn.clicked += () => SetOpen(false);
        }
        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }
        if (window != null)
        {
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }
        if (appRoot != null)
        {
            // TrickleDown lets this handler see Escape before focused descendants handle it.
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        }
        // Starts hidden; closing does not call Rebuild.
        SetOpen(false);
    }

    // --- open state ---

    public void Toggle()
    {
        SetOpen(!open);
    }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (open)
        {
            // Contents are rebuilt only on open, so a model imported while the window stays open
            // is not shown until Rebuild is called again.
            Rebuild();
            // Centred until the user moves it - reopening returns to where the
            // user left it.
            if (!userMoved) { wantCenter = true; CenterWindow(); }
        }
    }

    public void Open()
    {
        SetOpen(true);
    }

    // --- contents ---

    public void Rebuild()
    {
        // Without the scroll view there is nowhere to add lines, so nothing is drawn.
        if (scroll == null) { return; }
        scroll.Clear();
        string path = modelImporter != null ? modelImporter.currentFilePath : "";
        if (string.IsNullOrEmpty(path))
        {
            AddLine("No model file is loaded.", "file-info-line");
            return;
        }

        AddLine("FILE", "file-info-headline");
        AddLine(Path.GetFileName(path), "file-info-line");
        AddLine(path, "file-info-dim");
        try
        {
            // FileInfo can throw on a malformed path or denied access; any exception just omits
            // the size line.
            FileInfo info = new FileInfo(path);
            if (info.Exists)
            {
                // Bytes to MiB, e.g. 5,242,880 / 1,048,576 gives "5.00 MB on disk".
                AddLine((info.Length / (1024f * 1024f)).ToString("0.00") + " MB on disk", "file-info-dim");
            }
        }
        catch (System.Exception) { /* unreadable */ }
        // With no capture this reports the Unity layout.
        PbrMapLayout layout = capture != null ? capture.LayoutForCurrentImport() : PbrMapLayout.Unity;
        // glTF's channel layout differs from Unity's; the capture records which one it read.
        AddLine(
            layout == PbrMapLayout.Gltf
                ? "Read in glTF channel layout (roughness in G, metallic in B)."
                : "Read in Unity channel layout (metallic in R, smoothness in A).",
            "file-info-dim");

        List<ImportedPbrMapSet> mapSets = capture != null ? capture.captured : null;
        AddLine("TEXTURES", "file-info-headline");
        // The distinct textures the importer actually handed over, across all materials.
        List<Texture> distinct = new List<Texture>();
        // Each texture maps to its comma-joined roles, so one texture used as Base Color and
        // Occlusion is listed once as "Base Color, Occlusion".
        Dictionary<Texture, string> roles = new Dictionary<Texture, string>();
        if (mapSets != null)
        {
            for (int i = 0; i < mapSets.Count; i++)
            {
                ImportedPbrMapSet s = mapSets[i];
                if (s == null) { continue; }
                Note(distinct, roles, s.baseColorMap, "Base Color");
                Note(distinct, roles, s.metallicRoughnessMap, "Metal/Rough");
                Note(distinct, roles, s.normalMap, "Normal");
                Note(distinct, roles, s.occlusionMap, "Occlusion");
            }
        }
        if (distinct.Count == 0)
        {
            AddLine("The importer delivered NO textures from this file.", "file-info-line");
        }
        else
        {
            AddLine(distinct.Count.ToString() + " texture(s) delivered by the importer:", "file-info-line");
            for (int i = 0; i < distinct.Count; i++)
            {
                Texture t = distinct[i];
                string name = string.IsNullOrEmpty(t.name) ? "(unnamed)" : t.name;
                // roles[t] cannot miss here because Note adds every texture to distinct and roles
                // together.
                AddLine("  " + name + "  -  " + t.width + "x" + t.height + "  -  " + roles[t]
                    + (PbrMapRepacker.IsSrgb(t) ? "  -  flagged sRGB" : "  -  linear"), "file-info-dim");
            }
        }

        AddLine("MATERIALS", "file-info-headline");
        // This early return also skips the closing "not listed" note.
        if (mapSets == null || mapSets.Count == 0)
        {
            AddLine("No material carried any texture. Everything on screen - metallic, roughness, normals - is JalnoNor's own values, not the file's.", "file-info-line");
            return;
        }
        else
        {
            for (int i = 0; i < mapSets.Count; i++)
            {
                ImportedPbrMapSet s = mapSets[i];
                if (s == null) { continue; }
                // subMesh is shown 1-based (subMesh 0 reads "slot 1"); "(gone)" appears when the
                // renderer has been destroyed since capture.
                string who = (s.renderer != null ? s.renderer.gameObject.name : "(gone)") + "  slot " + (s.subMesh + 1);
                AddLine(who, "file-info-line");
                AddLine("  Base color: " + Describe(s.baseColorMap, null), "file-info-dim");
                if (s.metallicRoughnessMap != null)
                {
                    // FROM FILE = the importer delivered this map itself; whether it
                    // was written into the paint channels is the seed line below.
                    AddLine(
                        "  Metal/Rough: FROM FILE - " + Describe(s.metallicRoughnessMap, null)
                        + "  (metallic factor " + s.metallicFactor.ToString("0.00") + ", roughness factor "
                        + s.roughnessFactor.ToString("0.00") + ")",
                        "file-info-dim");
                }
                else
                {
                    AddLine("  Metal/Rough: NOT IN FILE - JalnoNor's values.", "file-info-dim");
                }
                AddLine("  Normal: " + (s.normalMap != null ? "FROM FILE - " + Describe(s.normalMap, null) + "  (strength " + s.normalScale.ToString("0.00") + ")" : "NOT IN FILE."), "file-info-dim");
                AddLine("  Occlusion: " + (s.occlusionMap != null ? "FROM FILE - " + Describe(s.occlusionMap, null) : "NOT IN FILE."), "file-info-dim");
                // The one line that separates "not in the file" from "never pushed":
                AddLine("  " + SeedReport(s), "file-info-dim");
            }
        }
        AddLine("Materials that carried no textures at all are not listed.", "file-info-dim");
    }

    /// <summary>
    /// Deduplicates by texture reference in order of first appearance; a repeated role on the same
    /// texture is not appended twice (checked by substring).
    /// </summary>
    private static void Note(List<Texture> distinct, Dictionary<Texture, string> roles, Texture t, string role)
    {
        if (t == null) { return; }
        if (roles.TryGetValue(t, out string prior))
        {
            if (!prior.Contains(role)) { roles[t] = prior + ", " + role; }
            return;
        }
        distinct.Add(t);
        roles[t] = role;
    }

    /// <summary>
    /// Every caller passes null, so a missing texture reads "none.".
    /// </summary>
    private static string Describe(Texture t, string noneText)
    {
        if (t == null) { return noneText ?? "none."; }
        string name = string.IsNullOrEmpty(t.name) ? "(unnamed)" : t.name;
        return "'" + name + "' " + t.width + "x" + t.height;
    }

    /// <summary>
    /// Reads the seeder's bit mask for the matching paint manager: 2 Normal, 4 Metallic, 8 Rough,
    /// 16 AO. Mask 12 yields "Metallic, Rough"; names always come out in Metallic, Rough, AO,
    /// Normal order. A zero mask is explained by seedEnabled.
    /// </summary>
    private string SeedReport(ImportedPbrMapSet s)
    {
        if (!s.HasAnyMap()) { return "Nothing to seed."; }
        if (seeder == null || paintEngine == null) { return "Captured; seeding state unknown."; }
        PaintManager pm = FindAlbedoPm(s);
        int seeded = seeder.SeededMaskFor(pm);
        if (seeded == 0)
        {
            return "Captured but NOT seeded into paint channels"
                + (seeder.seedEnabled ? " (attach pending or refused)." : " (Import PBR Maps is off).");
        }
        List<string> got = new List<string>();
        if ((seeded & 4) != 0) { got.Add("Metallic"); }
        if ((seeded & 8) != 0) { got.Add("Rough"); }
        if ((seeded & 16) != 0) { got.Add("AO"); }
        if ((seeded & 2) != 0) { got.Add("Normal"); }
        return "Seeded into paint channels: " + string.Join(", ", got.ToArray()) + ". Turn PBR Display on to see them.";
    }

    /// <summary>
    /// Matches on both submesh index and the renderer on ObjectForPainting; the first match wins,
    /// and null comes back when none matches.
    /// </summary>
    private PaintManager FindAlbedoPm(ImportedPbrMapSet s)
    {
        if (paintEngine == null || s == null || s.renderer == null) { return null; }
        List<PaintManager> pms = paintEngine.activePaintManagers;
        for (int i = 0; i < pms.Count; i++)
        {
            PaintManager pm = pms[i];
            if (pm == null || pm.ObjectForPainting == null) { continue; }
            if (pm.SubMesh == s.subMesh && pm.ObjectForPainting.GetComponent<Renderer>() == s.renderer) { return pm; }
        }
        return null;
    }

    private void AddLine(string text, string className)
    {
        Label label = new Label(text);
        label.AddToClassList(className);
        label.pickingMode = PickingMode.Ignore; // lines never take input
        if (scroll != null) { scroll.Add(label); }
    }

    // --- centring and dragging ---

    private void CenterWindow()
    {
        // Runs only while a centring request is pending and the user has not dragged the window.
        if (window == null || userMoved || !wantCenter) { return; }
        VisualElement parent = window.parent;
        if (parent == null) { return; }
        float w = window.layout.width;
        float h = window.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;
        // Not laid out yet: leave wantCenter set and retry on the next geometry pass.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f) { return; }
        // Example: parent 1000 wide and window 400 gives left 300; a window wider than its parent
        // is pinned at 0 instead of going negative.
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (ph - h) * 0.5f);
        // Cleared only after a successful placement, so a failed attempt retries on the next
        // geometry change.
        wantCenter = false;
    }

    /// <summary>
    /// Each layout pass retries until CenterWindow finds measured sizes.
    /// </summary>
    private void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        // Pending centring resolves on the first measured frame.
        if (wantCenter) { CenterWindow(); }
    }

    private void OnHeaderDown(PointerDownEvent evt)
    {
        // A press on the close button must not start a drag.
        if (IsWithin(evt.target as VisualElement, closeBtn)) { return; }
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing keeps move and up events coming to the header even when the pointer leaves it
        // mid-drag.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) { return; }
        // deltaPosition is movement since the previous event, so each step is added to the
        // window's current position rather than to the drag's start.
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) { return; }
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
        {
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        }
        evt.StopPropagation();
    }

    /// <summary>
    /// Starts from resolvedStyle left/top, falling back to layout x/y when they are NaN, then
    /// clamps to [0, parent size minus window size]. Example: parent 800 wide, window 300, left 450
    /// plus dx 100 gives 550, clamped to 500.
    /// </summary>
    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) { return; }
        userMoved = true; // no longer centre-on-open
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) { left = window.layout.x; }
        if (float.IsNaN(top)) { top = window.layout.y; }
        left += dx;
        top += dy;
        VisualElement parent = window.parent;
        if (parent != null)
        {
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }
        window.style.left = left;
        window.style.top = top;
    }

    // Escape closes the window and stops the event so it does not reach the
    // canvas/scene.
    private void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape while closed is left untouched for other handlers.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }

    /// <summary>
    /// Walks up from node; true when node is ancestor or inside it. A null ancestor (no close
    /// button) always yields false.
    /// </summary>
    private static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        while (ancestor != null && node != null)
        {
            if (node == ancestor) { return true; }
            node = node.parent;
        }
        return false;
    }
}
