/*
 * Lets the user tap connected model pieces while painting and writes them into the
 * per-paint-manager mask render textures as tape. Update watches pointer press and release, and
 * passes short, nearly stationary presses that began off the UI and outside camera navigation to
 * ToggleAt. ToggleAt raycasts and resolves the hit into a triangle set. In mask edit mode it flips
 * that piece directly in the mask by sampling its current coverage. Otherwise it adds or removes a
 * SelectedPiece and has ApplySelectionToMask rebuild every mask from the list, drawing through one
 * shared scratch mesh and a solid-colour fill material. A UI Toolkit bar shows the selection count
 * and a Clear button, and the list is emptied when the paint engine reports a clear.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// "Select" mode for the paint-mask tape: tap a model piece (a single
/// submesh — one disconnected mesh fragment of the source file) and it (and any other pieces
/// you've tapped) get taped off. Tap again to untape.
/// </summary>
public class ConnectedSelectController : MonoBehaviour
{
    /// <summary>
    /// Update does nothing unless appManager, paintEngine, components and paintMask are set;
    /// viewCamera falls back to Camera.main when left empty.
    /// </summary>
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public MeshComponentResolver components; 
    public PaintMask paintMask;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public UIThemeController theme;

    /// <summary>
    /// Set through SetActive; while false Update returns at once and no taps are processed.
    /// </summary>
    public bool selectToolActive;

    // Fixes gutters showing through
    // on angled shallow surfaces (the hard-masked stencil writes the geometric surface with
    // no uv bleed, so a texel can have no triangle anywhere on its own surface when the
    // GPU rasterizes at a higher uv density than the mesh bake — always the "wrong" edge
    // for shallow angles no matter which way you nudge).
    public bool dilateSelectionGutters = true;

    /// <summary>
    /// Recorded on press and compared on release to decide whether the gesture was a tap.
    /// </summary>
    Vector2 pressScreen;
    float pressTime;
    bool pressHitModel;

    /// <summary>
    /// Created lazily by EnsureTapeMaterial; its _Color is set before each batch of draws.
    /// </summary>
    Material tapeMaterial;
    /// <summary>
    /// scratchSource remembers whose vertex data is loaded into scratchMesh, so repeated draws from
    /// the same source mesh only swap triangles.
    /// </summary>
    Mesh scratchMesh; 
    Mesh scratchSource;
    /// <summary>
    /// Reused as the GetUVs target so each source change does not allocate a new list.
    /// </summary>
    readonly List<Vector2> scratchUVs = new List<Vector2>(); 

    /// <summary>
    /// One selected piece: its renderer, mesh, per-submesh triangle vertex indices and
    /// the set of triangle keys used to recognise it when tapped again.
    /// </summary>
    public class SelectedPiece
    {
        public Renderer renderer;
        public Mesh mesh;
        public List<int>[] trisPerSubmesh;
        /// <summary>
        /// One key per triangle, made of the submesh index and its three vertex indices; a tap
        /// whose first triangle is in this set on the same renderer counts as this piece.
        /// </summary>
        public HashSet<(int submesh, int i0, int i1, int i2)> triKeys; 
    }
    /// <summary>
    /// ApplySelectionToMask rebuilds the masks from this list alone, so it must hold every piece
    /// that should be taped.
    /// </summary>
    public List<SelectedPiece> selectedPieces = new List<SelectedPiece>();

    void OnEnable()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared += HandlePaintCleared;
    }
    void OnDisable()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared -= HandlePaintCleared;
    }

    /// <summary>
    /// Removing before adding keeps a single subscription when this runs after OnEnable has already
    /// subscribed.
    /// </summary>
    public void Initialize()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintCleared -= HandlePaintCleared;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    /// <summary>
    /// Empties the list and label only; the mask textures are left as the engine's clear left them.
    /// </summary>
    void HandlePaintCleared()
    {
        selectedPieces.Clear();
        RefreshCountLabel();
    }

    /// <summary>
    /// Also tells the input blocker the tool is active; the bar is built lazily on first
    /// activation.
    /// </summary>
    public void SetActive(bool on)
    {
        selectToolActive = on;
        if (paintInputBlocker != null) paintInputBlocker.connectedSelectToolActive = on;
        if (on) { EnsureBar(); ShowBar(); }
        else HideBar();
    }

    void Update()
    {
        if (!selectToolActive) return;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (paintEngine == null || components == null || paintMask == null) return;

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        // Input System only — Active Input Handling is "Input System Package (New)".
        if (!PointerInput.HasDevice()) return;

        Vector2 shot = PointerInput.Position();

        bool navBusy = orbitCamera != null &&
                       (orbitCamera.isRotating || orbitCamera.isRecentering ||
                        orbitCamera.paintSuppressedByNav);
        // Taps that start inside the orbit camera's magic area are not treated as piece picks.
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(shot);

        if (PointerInput.WasPressedThisFrame())
        {
            pressScreen = shot;
            pressTime = Time.time;
            // The decision is fixed at press time, so a press that begins on the UI or during
            // navigation never toggles, even if released over the model.
            pressHitModel = !navBusy && !inMagicArea && !IsPointerOverUI(shot);
        }
        else if (PointerInput.WasReleasedThisFrame())
        {
            // A tap needs under 6 pixels of travel and under 1 second; pressing at (100,100) and
            // releasing at (104,103) is 5 pixels apart, so it toggles.
            if (pressHitModel
                && Vector2.Distance(pressScreen, shot) < TapuMax
                && Time.time - pressTime < TapHoldMax)
            {
                // Uses the press position rather than the release position, so small drift does
                // not change the piece picked.
                ToggleAt(pressScreen);
            }
            pressHitModel = false;
        }
    }

    const float TapuMax = 6f;
    const float TapHoldMax = 1f;

    /// <summary>Resolve the single piece under a screen point and toggle it in/out of
    /// the tape-off set.</summary>
    public void ToggleAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        // Prefers the engine's own raycast; the physics fallback uses the same layer mask.
        bool hitSomething = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hitSomething || hit.collider == null) return;

        MeshComponentResolver.HitComponent hc = components.Resolve(hit);
        if (hc == null || hc.TriangleCount == 0) return;

        // Mask edit mode edits the render textures directly and commits the edit, leaving
        // selectedPieces and the count label untouched.
        if (paintMask != null && paintMask.maskEditMode)
        {
            TapePieceToggle(hc);
            return;
        }

        // Only the first triangle of the hit is looked up; since every triangle of a stored piece
        // is keyed, any hit whose first triangle lies inside that piece matches it.
        var key = FirstTriKey(hc.triangleIndicesPerSubmesh);
        int existing = -1;
        for (int i = 0; i < selectedPieces.Count; i++)
        {
            SelectedPiece sp = selectedPieces[i];
            if (sp.renderer == hc.renderer && sp.triKeys.Contains(key)) { existing = i; break; }
        }

        if (existing >= 0)
        {
            selectedPieces.RemoveAt(existing);
        }
        else
        {
            SelectedPiece sp = new SelectedPiece();
            sp.renderer = hc.renderer;
            sp.mesh = hc.mesh;
            sp.trisPerSubmesh = hc.triangleIndicesPerSubmesh;
            sp.triKeys = BuildTriKeys(hc.triangleIndicesPerSubmesh);
            selectedPieces.Add(sp);
        }

        // Any add or remove rebuilds all masks, so untaping one piece restores areas it shared
        // with others.
        ApplySelectionToMask();
        RefreshCountLabel();
    }

    /// <summary>Deselect everything and wipe the tape from the current mask RTs. Stays
    /// in Select mode (the tap-to-toggle UI) for further taps.</summary>
    public void ClearSelection()
    {
        // Unlike ApplySelectionToMask with an empty list, this also pushes a tape history entry.
        selectedPieces.Clear();
        if (paintMask != null)
        {
            paintMask.ClearAllTape();
            paintMask.PushTapeHistory();
        }
        RefreshCountLabel();
    }

    /// <summary>Representative triangle (first one of the first non-empty submesh) used as
    /// each piece's stable identity for tap-to-same-piece detection.</summary>
    static (int, int, int, int) FirstTriKey(List<int>[] trisPerSubmesh)
    {
        // Example: submesh 0 empty, submesh 1 starting 7,8,9 gives (1,7,8,9). The all -1 key is
        // never produced by BuildTriKeys, so it matches no piece.
        for (int s = 0; s < trisPerSubmesh.Length; s++)
        {
            List<int> tris = trisPerSubmesh[s];
            if (tris != null && tris.Count >= 3)
                return (s, tris[0], tris[1], tris[2]);
        }
        return (-1, -1, -1, -1);
    }

    static HashSet<(int, int, int, int)> BuildTriKeys(List<int>[] trisPerSubmesh)
    {
        var keys = new HashSet<(int, int, int, int)>();
        for (int s = 0; s < trisPerSubmesh.Length; s++)
        {
            List<int> tris = trisPerSubmesh[s];
            if (tris == null) continue;
            // Trailing indices that do not form a full triangle are skipped; with 7 indices, keys
            // come from positions 0 and 3 only.
            for (int i = 0; i + 2 < tris.Count; i += 3)
                keys.Add((s, tris[i], tris[i + 1], tris[i + 2]));
        }
        return keys;
    }

    /// <summary>Recompute the tape-off set from scratch: every active PM's mask RT gets
    /// cleared, then each selected piece is re-rasterized back in. Covers both
    /// "all of a piece's PMs get the tape" and "untaping a piece actually restores the
    /// other pieces it shared PMs with". Stays in Select mode.</summary>
    public void ApplySelectionToMask()
    {
        if (paintMask == null || paintEngine == null) return;

        // The empty case clears tape and returns without MarkTapeChanged, unlike the non-empty
        // path.
        if (selectedPieces.Count == 0)
        {
            paintMask.ClearAllTape();
            return;
        }

        if (!EnsureTapeMaterial()) return;
        paintMask.EnsureMasks();

        // Clear all RTs first.
        RenderTexture prevRT = RenderTexture.active;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            RenderTexture rt = paintMask.GetMaskRTByIndex(i);
            if (rt == null) continue;
            RenderTexture.active = rt;
            // Clears colour only, not depth, to opaque black, so every mask starts at alpha 1
            // before pieces are drawn.
            GL.Clear(false, true, new Color(0f, 0f, 0f, 1f));
        }
        RenderTexture.active = prevRT;

        var pmsTouched = new HashSet<int>();
        // Set once for the whole loop: every selected piece is drawn with alpha 0 over the alpha 1
        // background.
        tapeMaterial.SetColor("_Color", new Color(0f, 0f, 0f, 0f));
        for (int p = 0; p < selectedPieces.Count; p++)
        {
            SelectedPiece sp = selectedPieces[p];
            if (sp == null || sp.renderer == null || sp.mesh == null) continue;

            // The renderer's transform is passed to DrawMeshNow so the piece is drawn where the
            // renderer places it.
            Matrix4x4 m = sp.renderer.transform.localToWorldMatrix;
            for (int s = 0; s < sp.trisPerSubmesh.Length; s++)
            {
                List<int> tris = sp.trisPerSubmesh[s];
                if (tris == null || tris.Count < 3) continue;
                // Submeshes with no matching paint manager on the renderer's object are skipped.
                int pmIdx = FindPaintManagerIndex(sp.renderer, s);
                if (pmIdx < 0) continue;
                RenderTexture dst = paintMask.GetMaskRTByIndex(pmIdx);
                if (dst == null) continue;

                // Reusing one scratch mesh works because DrawMeshNow draws immediately, before the
                // next iteration overwrites its triangles.
                Mesh selMesh = GetScratchMesh(sp.mesh, tris);

                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = dst;
                // SetPass must come right before DrawMeshNow for the material to be used.
                tapeMaterial.SetPass(0);
                Graphics.DrawMeshNow(selMesh, m, 0);
                RenderTexture.active = prev;
                // The set keeps each paint manager once, so its texture is dilated once even when
                // several pieces drew into it.
                pmsTouched.Add(pmIdx);
            }
        }

        // Dilate each PM's stencil AFTER the full selection-draw loop for that PM, since
        // one PM's mask RT can receive draws from multiple pieces.
        if (dilateSelectionGutters)
        {
            foreach (int pmIdx in pmsTouched)
            {
                var pm = paintEngine.activePaintManagers[pmIdx];
                if (pm == null) continue;
                Mesh pmMesh = PaintEngine.GetPaintManagerMesh(pm);
                RenderTexture dst = paintMask.GetMaskRTByIndex(pmIdx);
                if (pmMesh == null || dst == null) continue;
                PaintIn3D.CwDilate.Dilate(dst, MeshGhoster.DilateMeshFor(pmMesh), 0, 0);
            }
        }

        // Signals the mask change only after all draws and dilation are done.
        paintMask.MarkTapeChanged();
    }

    void TapePieceToggle(MeshComponentResolver.HitComponent hc)
    {
        if (paintMask == null || paintEngine == null || hc == null) return;
        if (!EnsureTapeMaterial()) return;
        paintMask.EnsureMasks();

        // Current state is read back from the texture rather than from selectedPieces; a taped
        // piece gets coverage 0, an untaped one 1.
        bool isTaped = PieceIsTaped(hc);
        float coverage = isTaped ? 0f : 1f;

        FillPieceCoverage(hc, coverage);

        // Commits after the fill so the edit lands as a single change.
        paintMask.CommitTapeEdit();
    }

    void FillPieceCoverage(MeshComponentResolver.HitComponent hc, float coverage)
    {
        // All four channels get the coverage value, so alpha reads back as 0 or 1 in PieceIsTaped.
        tapeMaterial.SetColor("_Color", new Color(coverage, coverage, coverage, coverage));
        Matrix4x4 m = hc.renderer.transform.localToWorldMatrix;

        // Same per-submesh routing as ApplySelectionToMask, but nothing is cleared first and no
        // dilation follows.
        for (int s = 0; s < hc.triangleIndicesPerSubmesh.Length; s++)
        {
            List<int> tris = hc.triangleIndicesPerSubmesh[s];
            if (tris == null || tris.Count < 3) continue;
            int pmIdx = FindPaintManagerIndex(hc.renderer, s);
            if (pmIdx < 0) continue;
            RenderTexture dst = paintMask.GetMaskRTByIndex(pmIdx);
            if (dst == null) continue;

            Mesh selMesh = GetScratchMesh(hc.mesh, tris);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = dst;
            tapeMaterial.SetPass(0);
            Graphics.DrawMeshNow(selMesh, m, 0);
            RenderTexture.active = prev;
        }
    }

    /// <summary>
    /// Samples only the centroid of the first triangle of the first usable submesh. Example: UVs
    /// (0,0), (0.3,0), (0,0.3) give (0.1,0.1).
    /// </summary>
    bool PieceIsTaped(MeshComponentResolver.HitComponent hc)
    {
        var uvs = hc.mesh != null ? hc.mesh.uv : null;
        if (uvs == null || uvs.Length == 0) return false;

        for (int s = 0; s < hc.triangleIndicesPerSubmesh.Length; s++)
        {
            List<int> tris = hc.triangleIndicesPerSubmesh[s];
            if (tris == null || tris.Count < 3) continue;
            int i0 = tris[0], i1 = tris[1], i2 = tris[2];
            // Indices beyond the UV array move on to the next submesh instead of throwing.
            if (i0 >= uvs.Length || i1 >= uvs.Length || i2 >= uvs.Length) continue;

            int pmIdx = FindPaintManagerIndex(hc.renderer, s);
            if (pmIdx < 0) continue;
            RenderTexture src = paintMask.GetMaskRTByIndex(pmIdx);
            if (src == null) continue;

            Vector2 uv = (uvs[i0] + uvs[i1] + uvs[i2]) / 3f;
            // Returns after the first sampled submesh; alpha above 0.5 counts as taped.
            return SampleCoverage(src, uv) > 0.5f;
        }
        return false;
    }

    float SampleCoverage(RenderTexture rt, Vector2 uv)
    {
        // Repeat wraps UVs into [0,1) and the clamp keeps the pixel in range; uv.x 1.25 with width
        // 1024 gives 0.25, so pixel 256.
        int px = Mathf.Clamp((int)(Mathf.Repeat(uv.x, 1f) * rt.width), 0, rt.width - 1);
        int py = Mathf.Clamp((int)(Mathf.Repeat(uv.y, 1f) * rt.height), 0, rt.height - 1);

        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        // A 1x1 readback texture is created per call and destroyed before returning, so nothing is
        // kept between samples.
        var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(px, py, 1, 1), 0, 0);
        tex.Apply();
        RenderTexture.active = prev;
        var c = tex.GetPixel(0, 0);
        Destroy(tex);
        return c.a;
    }

    /// <summary>
    /// Returns the paint manager on the renderer's GameObject whose SubMesh matches. Failing that,
    /// it returns the first initialized one on that object in list order, and -1 if there is none.
    /// Example: managers for submeshes 0 and 2, asked for 1, return the submesh 0 manager if it
    /// comes first.
    /// </summary>
    int FindPaintManagerIndex(Renderer rend, int submesh)
    {
        int firstSubmesh = -1;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;
            if (pm.gameObject != rend.gameObject) continue;
            if (pm.SubMesh == submesh) return i;
            if (firstSubmesh < 0) firstSubmesh = i;
        }
        return firstSubmesh;
    }

    bool EnsureTapeMaterial()
    {
        // When the shader is missing it logs and returns false, and both draw paths then return
        // without drawing.
        if (tapeMaterial != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/SolidColorFill");
        if (shader == null)
        {
            Debug.LogError("[ConnectedSelectController] Shader 'Hidden/SMP/SolidColorFill' not found.");
            return false;
        }
        tapeMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>One reusable scratch mesh rewritten per selected
    /// PM via Clear() + SetTriangles() + SetUVs() + upload, instead of allocating a
    /// brand-new Mesh per submesh per hit.</summary>
    Mesh GetScratchMesh(Mesh src, List<int> triVertexIndices)
    {
        if (scratchMesh == null)
        {
            scratchMesh = new Mesh { name = "SMP_ConnectedSelectScratch", hideFlags = HideFlags.HideAndDontSave };
            scratchMesh.MarkDynamic();
        }
        // Vertex, UV and normal data is reloaded only when the source mesh changes; otherwise only
        // the triangles are replaced.
        if (scratchSource != src)
        {
            scratchMesh.Clear();
            // 32-bit indices let the scratch mesh address source meshes with more than 65535
            // vertices.
            scratchMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            scratchMesh.vertices = src.vertices;
            src.GetUVs(0, scratchUVs);
            scratchMesh.SetUVs(0, scratchUVs);
            var normals = src.normals;
            // Normals are copied only when their count matches the vertex count.
            if (normals != null && normals.Length == src.vertexCount) 
                scratchMesh.normals = normals;
            scratchSource = src;
        }
        // Writes submesh 0 without recalculating bounds.
        scratchMesh.SetTriangles(triVertexIndices, 0, false);
        return scratchMesh;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel p = uiDocument.rootVisualElement.panel;
        if (p == null) return false;
        // The y coordinate is flipped from the pointer's bottom-left origin to the top-left
        // convention before converting to panel space; any picked element then counts as UI.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(p, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return p.Pick(panelPos) != null;
    }

    static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    VisualElement bar;
    Label countLabel;
    Button clearBtn;

    void EnsureBar()
    {
        if (bar != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // The bar goes into the first of these containers that exists, falling back to the root.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        bar = new VisualElement();
        bar.name = "connected-select-bar";
        // The outer row ignores picking, so only the inner panel and its controls block taps
        // through IsPointerOverUI.
        bar.pickingMode = PickingMode.Ignore;
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.justifyContent = Justify.Center;
        bar.style.alignItems = Align.Center;

        var inner = new VisualElement();
        inner.style.flexDirection = FlexDirection.Row;
        inner.style.alignItems = Align.Center;
        inner.style.paddingLeft = 10;
        inner.style.paddingRight = 8;
        inner.style.paddingTop = 5;
        inner.style.paddingBottom = 5;
        inner.style.height = 48 + 0;
        inner.style.backgroundColor = new Color(0.050f, 0.070f, 0.090f, 0.92f);
        inner.style.borderTopLeftRadius = inner.style.borderTopRightRadius =
        inner.style.borderBottomLeftRadius = inner.style.borderBottomRightRadius = 10;
        var edgeCol = new Color(1f, 1f, 1f, 0.14f);
        inner.style.borderTopWidth = inner.style.borderBottomWidth =
        inner.style.borderLeftWidth = inner.style.borderRightWidth = 1;
        inner.style.borderTopColor = inner.style.borderBottomColor =
        inner.style.borderLeftColor = inner.style.borderRightColor = edgeCol;

        var label = new Label("Click to toggle paintable");
        label.style.color = BarText;
        label.style.marginRight = 12;
        inner.Add(label);

        countLabel = new Label("");
        countLabel.style.color = BarText;
        countLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        countLabel.style.marginRight = 12;
        inner.Add(countLabel);

        // Clear wipes the list and tape but keeps the tool active.
        clearBtn = new Button(() => ClearSelection()) { text = "Clear" };
        clearBtn.AddToClassList("seg-btn");
        clearBtn.style.flexGrow = 0;
        clearBtn.style.minWidth = 56;
        clearBtn.style.paddingLeft = 10;
        clearBtn.style.paddingRight = 10;
        inner.Add(clearBtn);

        bar.Add(inner);
        host.Add(bar);
        // Built hidden; ShowBar makes it visible.
        bar.style.display = DisplayStyle.None;
        RefreshCountLabel();
    }

    void RefreshCountLabel()
    {
        if (countLabel == null) return;
        int count = selectedPieces.Count;
        countLabel.text = "Selected: " + count;
    }

    void ShowBar()
    {
        EnsureBar();
        if (bar != null) bar.style.display = DisplayStyle.Flex;
        RefreshCountLabel();
    }

    void HideBar()
    {
        if (bar != null) bar.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// The material and scratch mesh were created with HideAndDontSave, so they are destroyed here
    /// explicitly; the bar is also removed from its host.
    /// </summary>
    void OnDestroy()
    {
        if (bar != null && bar.parent != null) bar.parent.Remove(bar);
        if (tapeMaterial != null) { Destroy(tapeMaterial); tapeMaterial = null; }
        if (scratchMesh != null) { Destroy(scratchMesh); scratchMesh = null; }
    }
}
