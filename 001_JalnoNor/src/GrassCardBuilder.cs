using UnityEngine;
using JalnoNor.AssetForge;
using JalnoNor.Grass;

/// <summary>
/// Procedural grass-card builder.  Produces a set of crossing quads, a fan of
/// swept blade planes, or a scattered field of billboard clumps inside a master
/// frame, all sharing one cutout grass material, so the result can be painted
/// like any other object.
/// </summary>
public class GrassCardBuilder : MonoBehaviour
{
    // --- card parameters ---
    public GrassStyle style = GrassStyle.Field;
    public int planeCount = 3;
    public int bladeCount = 7;
    public float cardWidth = 1.0f;
    public float cardHeight = 1.0f;
    public float lean = 8.0f;     // degrees off vertical (BladeFan only)
    public float bend = 0.1f;     // horizontal curve fraction (BladeFan only)
    public int seed = 0;

    // --- Floating Grass Field (Scattered Billboard Clumps) ---
    // Clump counts, plane counts and blade sizes are picked between the min and max values.

    public int clumpCountMin = 225;
    public int clumpCountMax = 300;
    public int planesPerClumpMin = 5;
    public int planesPerClumpMax = 10;
    public float fieldRadius = 9.0f;
    public float clumpRadius = 0.25f;
    public float bladeMinWidth = 0.15f;
    public float bladeMaxWidth = 0.5f;
    public float bladeMinHeight = 0.4f;
    public float bladeMaxHeight = 1.2f;
    // Master billboard frame the clumps stay inside (XY in master-local units).
    public float masterWidth = 5.0f;
    public float masterHeight = 4.0f;
    public float masterBaseY = 4.5f;  // Y of the frame's bottom edge
    public bool showMasterEdge = true;
    public Color masterEdgeColor = Color.cyan;
    public float masterEdgeWidth = 0.012f;

    public float masterZ = 0f;

    
    public bool doubleSided = true;  // two-sided geometry

    public string cardName = "Grass Card";

    // Number of clumps the field mesh is built with; SetVisibleClumpCount
    // shows only the first of them.
    public int maxClumps = 780;

    // Texture-atlas cells across and down; each clump picks one cell.
    public int atlasCellsX = 1;
    public int atlasCellsY = 1;

    // ----- geometry access (used by export and Reshape) -----

    // The mesh the card was built with.  For the Field style lastMesh and
    // lastFieldMesh are the clump field, and lastColliderMesh is the master
    // frame quad.
    public Mesh lastMesh;
    public Mesh lastColliderMesh;
    public Mesh lastFieldMesh;
    public int[] fieldClumpIndexEnds;  // per-clump end index in the field's shared index buffer.
    // Mesh the wind animation works on: the field mesh, or the card mesh in card mode.
    public Mesh lastWindMesh;

    // Field UVs before the atlas offset, cached by SetAtlasLayout so a layout
    // change can be reapplied without losing the source.
    public Vector2[] baseFieldUVs;

    public GameObject lastMasterObject;   // Master frame GameObject (edge + grid); null for non-Field styles.

    // Material for the card.
    public Material lastMaterial;

    /// <summary>
    /// Builds the mesh and a preview GameObject under a new root.
    /// </summary>
    public GameObject BuildCard()
    {
        Material mat = new Material(QuadMeshFactory.BuildMaterial());
        mat.name = cardName;
        // _Cull 0 turns off back-face culling so both sides of a card render.
        if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0);
        ConfigureGrassCutout(mat);
        lastMaterial = mat;

        GameObject go = new GameObject(cardName);

        if (style == GrassStyle.Field)
        {
            // The field is built with maxClumps clumps; the visible count is set below.
            int[] ends;
            // The field is built with maxClumps clumps so SetVisibleClumpCount can later show more
            // of them without a rebuild.
            Mesh field = MeshBuild.MakeScatteredBillboardField(maxClumps, planesPerClumpMin, planesPerClumpMax, fieldRadius, clumpRadius, bladeMinWidth, bladeMaxWidth, bladeMinHeight, bladeMaxHeight, masterWidth, masterHeight, masterBaseY, masterZ, seed, doubleSided, false, out ends);

            fieldClumpIndexEnds = ends;
            // Master frame quad.
            Mesh master = MeshBuild.MakeZFacingQuad(0f, masterZ, masterBaseY, masterWidth, masterHeight, doubleSided);

            lastFieldMesh = field;
            lastMesh = field;
            lastColliderMesh = master;  
            lastWindMesh = field;
            // The count is clamped so it never exceeds the built clumps; a non-positive
            // clumpCountMax falls back to 90.
            int initial = Mathf.Clamp(clumpCountMax > 0 ? clumpCountMax : 90, 0, maxClumps);
            SetVisibleClumpCount(initial);
            

            // The field mesh is new, so any cached base UVs from an older mesh are stale and would
            // corrupt SetAtlasLayout.
            baseFieldUVs = null;

            // Master frame: the quad with its own renderer and collider.
            GameObject frameGo = new GameObject(cardName);
            lastMasterObject = frameGo;
            frameGo.transform.SetParent(go.transform, false);
            frameGo.AddComponent<MeshFilter>().sharedMesh = master;
            MeshRenderer frameRenderer = frameGo.AddComponent<MeshRenderer>();
            frameRenderer.sharedMaterial = mat;
            frameGo.AddComponent<MeshCollider>().sharedMesh = master;

            // Outline along the frame's border.
            if (showMasterEdge)
            {
                float halfW = masterWidth * 0.5f;
                Vector3 c0 = new Vector3(-halfW, masterBaseY, masterZ);
                Vector3 c1 = new Vector3(halfW, masterBaseY, masterZ);
                Vector3 c2 = new Vector3(halfW, masterBaseY + masterHeight, masterZ);
                Vector3 c3 = new Vector3(-halfW, masterBaseY + masterHeight, masterZ);
                QuadOutline.AddBorder(frameGo, c0, c1, c2, c3, masterEdgeColor, masterEdgeWidth, "Grass Card Edge");
            }

            GameObject fieldGo = new GameObject("Grass Field");
            fieldGo.transform.SetParent(go.transform, false);
            fieldGo.AddComponent<MeshFilter>().sharedMesh = field;
            // The field shares the card material and is excluded as a paint surface.
            MeshRenderer fieldRenderer = fieldGo.AddComponent<MeshRenderer>();
            fieldRenderer.sharedMaterial = mat;
            PaintSurfaceExclude exclude = fieldGo.AddComponent<PaintSurfaceExclude>();

            // This call runs last, after lastMasterObject is set, so the cell grid has a frame to
            // attach to.
            SetAtlasLayout(atlasCellsX, atlasCellsY);
            return go;
        }

        Mesh m = BuildMesh();
        lastMesh = m;
        lastColliderMesh = m;   // card mode uses the card mesh as collider
        lastFieldMesh = null;
        lastWindMesh = m;       // card mode: the wind mesh is the rendered mesh
        // Invalidate any left over atlas base UVs from a previous field build (m is a brand new mesh).
        baseFieldUVs = null;
        lastMasterObject = null;

        GameObject preview = new GameObject(cardName);
        preview.transform.SetParent(go.transform, false);
        preview.AddComponent<MeshFilter>().sharedMesh = m;
        MeshRenderer mr = preview.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        preview.AddComponent<MeshCollider>().sharedMesh = m;

        return go;
    }
    // Builds just the card geometry with no game object.  Seed-driven, so
    // builds with the same settings give the same mesh.
    public Mesh BuildMesh()
    {
        if (style == GrassStyle.Field) return BuildFieldMesh(true);
        if (style == GrassStyle.BladeFan)
            return MeshBuild.MakeBladeFan(bladeCount, cardWidth, cardHeight, lean, bend, seed, doubleSided);
        return MeshBuild.MakeCrossedQuads(planeCount, cardWidth, cardHeight, doubleSided);
    }

    /// <summary>
    /// Build just the scattered field mesh (no game object), seed-driven so successive builds of the same seed are
    /// geometrically identical.
    /// </summary>
    /// <param name="includeMaster">True includes the master frame geometry</param>
    public Mesh BuildFieldMesh(bool includeMaster)
    {
        int minC = Mathf.Min(clumpCountMin, clumpCountMax);
        int maxC = Mathf.Max(clumpCountMin, clumpCountMax);
        // This is a sine hash, so the same seed always gives the same r.
        float r = Mathf.Sin(seed * 12.9898f + 45.11f) * 43758.5453f;
        // Keeping only the fraction makes r fall in [0, 1).
        r = r - Mathf.Floor(r);
        // Example: with min 225, max 300 and r = 0.5, count = 225 + (int)(0.5 * 76) = 263.
        int count = minC + (int)(r * (maxC - minC + 1));
        // This guards against float rounding that could push r * span up to the full span.
        if (count > maxC) count = maxC;
        return MeshBuild.MakeScatteredBillboardField(count, planesPerClumpMin, planesPerClumpMax, fieldRadius, clumpRadius, bladeMinWidth, bladeMaxWidth, bladeMinHeight, bladeMaxHeight, masterWidth, masterHeight, masterBaseY, masterZ, seed, doubleSided, includeMaster);
    }

    // Cutout material: alpha below _Cutoff is clipped in the depth prepass too, so the master frame's outline gaps never block the clump stems behind them.
    private static void ConfigureGrassCutout(Material mat)
    {
        if (mat == null) return;
        mat.SetOverrideTag("RenderType", "TransparentCutout");
        if (mat.HasProperty("_Surface"))    mat.SetFloat("_Surface", 0f);   // opaque, cutout test only
        if (mat.HasProperty("_AlphaClip"))  mat.SetFloat("_AlphaClip", 1f);
        if (mat.HasProperty("_Cutoff"))     mat.SetFloat("_Cutoff", 0.1f);
        if (mat.HasProperty("_SrcBlend"))   mat.SetFloat("_SrcBlend", 1f);
        if (mat.HasProperty("_DstBlend"))   mat.SetFloat("_DstBlend", 0f);
        if (mat.HasProperty("_ZWrite"))     mat.SetFloat("_ZWrite", 1f);
        mat.EnableKeyword("_ALPHATEST_ON");
        mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
    }



    /// <summary>
    /// Shows only the first n clumps of the field by shortening the submesh's index range,
    /// using the clump index ends table built alongside the field mesh.
    /// n is clamped to the clump count.
    /// </summary>
    /// <param name="n">The number of clumps to show</param>
    public void SetVisibleClumpCount(int n)
    {
        if (lastFieldMesh == null || fieldClumpIndexEnds == null)return;
        int total = fieldClumpIndexEnds.Length;
        n = Mathf.Clamp(n, 0, total);
        // Each ends entry is cumulative, so the entry for clump n - 1 gives the index count for
        // the first n clumps.
        int icount = n <= 0 ? 0 : fieldClumpIndexEnds[n - 1];
        lastFieldMesh.SetSubMesh(0, new UnityEngine.Rendering.SubMeshDescriptor(0, icount, MeshTopology.Triangles), UnityEngine.Rendering.MeshUpdateFlags.Default);
    }

    // Splits the texture into cx by cy atlas cells and maps each clump's UVs into one seed-picked cell.
    public void SetAtlasLayout(int cx, int cy)
    {
        atlasCellsX = Mathf.Max(1, cx);
        atlasCellsY = Mathf.Max(1, cy);
        if (lastFieldMesh == null || fieldClumpIndexEnds == null)
        {
            UpdateCellGrid();
            return;
        }

        // The base UVs are cached only once, so repeated layouts map from the originals and not
        // from already-offset UVs.
        if (baseFieldUVs == null) baseFieldUVs = lastFieldMesh.uv;
        Vector2[] baseU = baseFieldUVs;
        if (baseU == null || baseU.Length == 0) return;

        Vector2[] cur = new Vector2[baseU.Length];

        if (atlasCellsX * atlasCellsY <= 1)
        {
            System.Array.Copy(baseU, cur, baseU.Length);
        }
        else
        {
            float cw = 1f / atlasCellsX;
            float chh = 1f / atlasCellsY;
            int count = atlasCellsX * atlasCellsY;
            int prevEnd = 0;
            for (int ci = 0; ci < fieldClumpIndexEnds.Length; ci++)
            {
                int endIdx = fieldClumpIndexEnds[ci];
                // This assumes each clump's vertices follow its indices at a 2:3 ratio, which is 4
                // vertices per 6-index quad; example: end 12 becomes vertex 8.
                int indStart = prevEnd * 2 / 3;
                int indEnd = endIdx * 2 / 3;
                prevEnd = endIdx;
                // The range is clamped so an inexact ratio cannot index past the UV array.
                if (indEnd > cur.Length) indEnd = cur.Length;
                float r = Mathf.Sin((ci + 1) * 17.531f + seed * 0.7231f) * 43758.5453f;
                r -= Mathf.Floor(r);
                // The Min guards against r * count rounding up to count.
                int cell = Mathf.Min(count - 1, (int)(r * count));
                // Cells run row by row from the bottom left; example: with 2 x 2 cells, cell 3 has
                // offset (0.5, 0.5).
                float ox = cell % atlasCellsX * cw;
                float oy = cell / atlasCellsX * chh;
                for (int i = indStart; i < indEnd; i++)
                {
                    Vector2 u = baseU[i];
                    cur[i] = new Vector2(ox + u.x * cw, oy + u.y * chh);
                }
            }
        }
        lastFieldMesh.uv = cur;
        UpdateCellGrid();
    }

    public void UpdateCellGrid()
    {
        if (lastMasterObject == null) return;
        Transform oldGo = lastMasterObject.transform.Find("Grass Cell Grid");
        // Destroy is deferred to the end of the frame, so the old grid still exists briefly
        // alongside the new one.
        if (oldGo != null)
            Destroy(oldGo.gameObject);
        // The grid is drawn only when there are at least two cells and the edge is shown.
        if (atlasCellsX * atlasCellsY <= 1 || !showMasterEdge)
            return;

        GameObject gridGo = new GameObject("Grass Cell Grid");
        gridGo.transform.SetParent(lastMasterObject.transform, false);

        Color gridColor = new Color(masterEdgeColor.r, masterEdgeColor.g, masterEdgeColor.b, masterEdgeColor.a * 0.45f);
        float halfW = masterWidth * 0.5f;
        float cw = masterWidth / atlasCellsX;
        float chh = masterHeight / atlasCellsY;

        for (int gy = 0; gy < atlasCellsY; gy++)
        {
            for (int gx = 0; gx < atlasCellsX; gx++)
            {
                float x0 = -halfW + gx * cw;
                float y0 = masterBaseY + gy * chh;
                QuadOutline.AddBorder(gridGo, new Vector3(x0, y0, masterZ), new Vector3(x0 + cw, y0, masterZ), new Vector3(x0 + cw, y0 + chh, masterZ), new Vector3(x0, y0 + chh, masterZ), gridColor, masterEdgeWidth * 0.8f, "Cell " + gx + "," + gy);
            }
        }
    }
}
