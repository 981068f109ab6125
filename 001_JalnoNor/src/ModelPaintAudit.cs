/*
 * Audits the loaded model against the paint setup and returns a count of problems along with a
 * text report. DumpToConsole calls BuildReport, logs the text and puts a one-line summary on the
 * status bar. BuildReport walks every renderer under the model and gets its mesh through MeshOf.
 * For each slot that has both a submesh and a material, it finds the paint manager with
 * PositionalIndexFor, compares the paint canvas with the texture DisplayTexture reports, and
 * records material ids in a dictionary to catch one instance used by two targets.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using XDPaint;

/// <summary>
/// READ ONLY. Compares every renderable submesh of the loaded model with the paint targets
/// that were actually built, and the texture each target's material is really showing.
///
/// It changes nothing and writes nothing; the report goes to the Console, with a summary on
/// the status bar. Problems it reports: submeshes without a material, meshes without UV0,
/// null materials, empty submeshes, submeshes without a paint target, materials that display
/// a texture other than the paint canvas, and one material instance shared by two targets.
/// </summary>
public class ModelPaintAudit : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    /// <summary>
    /// Returns the same count BuildReport produced, so callers can act on it as well as read the
    /// Console.
    /// </summary>
    public int DumpToConsole()
    {
        string text;
        int problems = BuildReport(out text);
        Debug.Log(text);
        if (statusBar != null)
        {
            statusBar.SetStatus(problems == 0
                ? "Model audit: every renderable submesh has a paint target. See the Console."
                : "Model audit: " + problems + " problem(s) found - see the Console.");
        }
        return problems;
    }

    public int BuildReport(out string text)
    {
        StringBuilder sb = new StringBuilder();
        int problems = 0;
        sb.AppendLine("=== MODEL PAINT AUDIT ===");
        // Without an engine, an importer or a current model there is nothing to compare, so the
        // report holds only this line and the count is zero.
        if (paintEngine == null || modelImporter == null || modelImporter.currentModel == null)
        {
            sb.AppendLine("No model loaded.");
            text = sb.ToString();
            return 0;
        }

        int painters = paintEngine.GetSubmeshCount();
        sb.AppendLine("Paint targets: " + painters + " (these are the meshes the app can paint)");

        // Passing true includes renderers on inactive children, so hidden parts are audited too.
        Renderer[] renderers = modelImporter.currentModel.GetComponentsInChildren<Renderer>(true);
        sb.AppendLine("Renderers on the model: " + renderers.Length);
        sb.AppendLine();

        // The same material instance on two SUBMESHES. XDPaint resolves the renderer slot by
        // SHARED MATERIAL, and GetMaterialIndex returns the first match - so paint stored for
        // whichever manager was indexed second would be read as belonging to the first.
        Dictionary<long, string> materialUsers = new Dictionary<long, string>();

        for (int ri = 0; ri < renderers.Length; ri++)
        {
            Renderer ren = renderers[ri];
            if (ren == null) continue;
            Mesh mesh = MeshOf(ren);
            Material[] sharedMats = ren.sharedMaterials;
            sb.AppendLine("RENDERER: " + ren.gameObject.name);
            if (mesh == null)
            {
                sb.AppendLine("   no mesh - not paintable");
                sb.AppendLine();
                continue;
            }
            sb.AppendLine("   mesh '" + mesh.name + "'  submeshes=" + mesh.subMeshCount + "  materials=" + sharedMats.Length);

            // Only slots with both a submesh and a material are walked. For example, 5 submeshes
            // and 3 materials gives 3 here; submeshes 3 and 4 are reported together below as a
            // single problem.
            int unusedNow = Mathf.Min(mesh.subMeshCount, sharedMats.Length);
            if (mesh.subMeshCount > sharedMats.Length)
            {
                sb.AppendLine("   *** " + (mesh.subMeshCount - sharedMats.Length) + " SUBMESH(ES) HAVE NO MATERIAL - dropped silently by Mathf.Min(subMeshCount, materials.Length). These can NEVER be painted.");
                problems++;
            }
            // A missing UV0 counts as one problem for the renderer, but its submeshes are still
            // checked below.
            if (!paintEngine.MeshHasPaintableUVs(mesh))
            {
                sb.AppendLine("   *** NO UV0 - cannot be painted at all (renders solid gray)");
                problems++;
            }

            for (int s = 0; s < unusedNow; s++)
            {
                Material mat = sharedMats[s];
                string prefix = "   submesh " + s + ": ";
                if (mat == null)
                {
                    sb.AppendLine(prefix + "*** NULL MATERIAL - skipped by AttachToModel");
                    problems++;
                    continue;
                }

                int indexCount = (s < mesh.subMeshCount) ? mesh.GetSubMesh(s).indexCount : 0;
                if (indexCount == 0)
                {
                    sb.AppendLine(prefix + "*** 0 TRIANGLES - skipped by AttachToModel (material '" + mat.name + "')");
                    problems++;
                    continue;
                }

                // The result is the manager's position in the engine's active list, which is also
                // the index passed to the display-name and render-texture lookups and shown
                // one-based as the mesh number.
                int pmIndex = PositionalIndexFor(ren.gameObject, s);
                if (pmIndex < 0)
                {
                    sb.AppendLine(prefix + "*** NO PAINT TARGET - material '" + mat.name + "', " + indexCount + " indices. This part cannot be painted or filled.");
                    problems++;
                    continue;
                }

                string pname = paintEngine.GetSubmeshDisplayName(pmIndex);
                RenderTexture rt = paintEngine.GetResultRenderTexture(pmIndex);
                Texture shown = DisplayTexture(mat);
                long matId = UnityIds.Of(mat);

                sb.AppendLine(prefix + "mesh " + (pmIndex + 1) + " '" + pname + "'  material '" + mat.name + "' #" + matId + "  canvas " + Id(rt) + "  shown " + Id(shown));
                // Counted only when both textures exist; a missing canvas or a material showing no
                // texture produces no mismatch line.
                if (rt != null && shown != null && UnityIds.Of(rt) != UnityIds.Of(shown))
                {
                    sb.AppendLine("        *** MISMATCH: the material displays a texture this mesh does not paint into. Strokes land but are never shown.");
                    problems++;
                }

                // The first target to use an id is recorded; each later one counts a problem and
                // names that first one, so three targets on one material add two problems.
                if (materialUsers.TryGetValue(matId, out string earlier))
                {
                    sb.AppendLine("        *** SHARED MATERIAL INSTANCE with " + earlier + ". XDPaint resolves the renderer slot by material (GetMaterialIndex returns the FIRST match), so one of these two will not display its own paint.");
                    problems++;
                }
                else
                {
                    materialUsers[matId] = "mesh " + (pmIndex + 1) + " '" + pname + "'";
                }
            }
            sb.AppendLine();
        }

        sb.AppendLine(problems == 0
            ? "No problems found."
            : "PROBLEMS: " + problems + ". Lines marked *** are the ones to read.");
        text = sb.ToString();
        return problems;
    }

    public Mesh MeshOf(Renderer ren)
    {
        // Skinned renderers carry their own mesh; any other renderer needs a MeshFilter on the
        // same object, and without one the result is null and the renderer is reported as not
        // paintable.
        if (ren is SkinnedMeshRenderer sk) return sk.sharedMesh;
        MeshFilter mf = ren.GetComponent<MeshFilter>();
        return (mf != null) ? mf.sharedMesh : null;
    }

    /// <summary>-1 if no paint manager maps to this exact (renderer, submesh).</summary>
    public int PositionalIndexFor(GameObject go, int localSubmesh)
    {
        // Matches the exact GameObject reference and local slot and returns the first hit; null
        // entries are skipped but still count towards positions.
        if (paintEngine == null || paintEngine.activePaintManagers == null) return -1;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null) continue;
            if (pm.ObjectForPainting == go && pm.SubMesh == localSubmesh) return i;
        }
        return -1;
    }

    public Texture DisplayTexture(Material mat)
    {
        if (mat == null) return null;
        // _BaseMap wins when it is present and set; otherwise _MainTex is read, which may itself
        // be null. A material with an empty _BaseMap and a set _MainTex returns the _MainTex
        // texture.
        if (mat.HasProperty("_BaseMap"))
        {
            Texture t = mat.GetTexture("_BaseMap");
            if (t != null) return t;
        }
        if (mat.HasProperty("_MainTex")) return mat.GetTexture("_MainTex");
        return null;
    }

    public string Id(Object o)
    {
        // Pairs a name with its id so the report can tell apart two objects that share a name.
        return (o == null) ? "NONE" : ("'" + o.name + "' #" + UnityIds.Of(o));
    }
}
