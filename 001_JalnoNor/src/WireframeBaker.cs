using UnityEngine;
using System.Collections.Generic;

// Draws the UV wireframe of the painted mesh into a layer's RenderTexture as
// ordinary pixels, blended over the paint already there, and then re-renders
// the layers so the result shows up.
public class WireframeBaker : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;

    int bakeResolution = 0;

    // Draws the wireframe into the given layer of every active paint manager,
    // with the line's alpha taken from the brush opacity. Returns whether
    // anything was drawn.
    public bool BakeWireframeIntoLayer(int layerIndex, Color color)
    {
        if (paintEngine == null || layerManager == null)
        {
            return false;
        }
        if (!layerManager.HasLayers())
        {
            return false;
        }

        float strokeAlpha = Mathf.Clamp01(paintEngine.brushOpacity);
        Color lineColor = new Color(color.r, color.g, color.b, strokeAlpha);

        bool drewAnything = false;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            XDPaint.PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null)
            {
                continue;
            }
            // Hidden submeshes get no lines.
            if (layerManager.IsPositionalSubmeshHidden(i))
            {
                continue;
            }

            System.Collections.ObjectModel.ReadOnlyCollection<XDPaint.Core.Layers.ILayer> layers = pm.LayersController.Layers;
            if (layers == null || layerIndex < 0 || layerIndex >= layers.Count)
            {
                continue;
            }
            RenderTexture layerRT = layers[layerIndex].RenderTexture;
            if (layerRT == null)
            {
                continue;
            }

            Mesh mesh = GetMesh(pm.ObjectForPainting);
            if (mesh == null)
            {
                continue;
            }

            // The tape guard wraps the write so the layer's own undo handling sees the change;
            // Begin and End must stay paired on every path through this call.
            RenderTexture wireTape = layerManager.BeginTapeGuard(layerRT);
            bool baked = BakeSubmeshInto(layerRT, mesh, pm.SubMesh, lineColor);
            layerManager.EndTapeGuard(pm, wireTape, layerRT);
            if (baked)
            {
                drewAnything = true;
            }
        }

        if (drewAnything)
        {
            // Rendering runs once after all managers are done, not per submesh.
            layerManager.RenderAll();
        }

        return drewAnything;
    }

    bool BakeSubmeshInto(RenderTexture rt, Mesh mesh, int submesh, Color lineColor)
    {
        if (submesh < 0 || submesh >= mesh.subMeshCount)
        {
            return false;
        }

        int[] triangles = mesh.GetTriangles(submesh);
        List<Vector2> uvs = new List<Vector2>();
        mesh.GetUVs(0, uvs);
        if (triangles.Length == 0 || uvs.Count == 0)
        {
            return false;
        }

        // The layer width is used for the horizontal axis; the vertical axis uses the texture
        // height, so non-square layers are handled.
        bakeResolution = rt.width;

        // Read the current layer back so the lines blend over the artist's paint
        // rather than erasing it.
        RenderTexture previousActive = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D snapshot = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        snapshot.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        snapshot.Apply();
        RenderTexture.active = previousActive;

        // Stepping by three with i + 2 below the length ignores a trailing partial triangle;
        // shared edges are drawn twice, which blends their alpha over itself.
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            Vector2 a = uvs[triangles[i]];
            Vector2 b = uvs[triangles[i + 1]];
            Vector2 c = uvs[triangles[i + 2]];
            DrawLineUV(snapshot, a, b, lineColor);
            DrawLineUV(snapshot, b, c, lineColor);
            DrawLineUV(snapshot, c, a, lineColor);
        }
        snapshot.Apply();

        // The whole layer is rewritten from the snapshot, so the existing paint read back above is
        // what keeps it.
        Graphics.Blit(snapshot, rt);
        Destroy(snapshot);
        return true;
    }

    // The mesh of the object being painted, from its MeshFilter or its
    // SkinnedMeshRenderer.
    Mesh GetMesh(GameObject go)
    {
        if (go == null)
        {
            return null;
        }
        MeshFilter mf = go.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
        {
            return mf.sharedMesh;
        }
        SkinnedMeshRenderer smr = go.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null)
        {
            return smr.sharedMesh;
        }
        return null;
    }

    void DrawLineUV(Texture2D tex, Vector2 uvA, Vector2 uvB, Color color)
    {
        int size = bakeResolution;
        // UV 0..1 maps to pixel 0..size-1, e.g. u = 0.5 on 1024 gives 512 after rounding; UVs
        // outside 0..1 give points that BlendPixel drops.
        int x0 = Mathf.RoundToInt(uvA.x * (size - 1));
        int y0 = Mathf.RoundToInt(uvA.y * (tex.height - 1));
        int x1 = Mathf.RoundToInt(uvB.x * (size - 1));
        int y1 = Mathf.RoundToInt(uvB.y * (tex.height - 1));

        int dx = Mathf.Abs(x1 - x0);
        int dy = Mathf.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1;
        int sy = y0 < y1 ? 1 : -1;
        // Bresenham's line: err tracks the gap from the true line, so each step moves along x, y
        // or both and the end point is always reached.
        int err = dx - dy;

        while (true)
        {
            BlendPixel(tex, x0, y0, color);
            if (x0 == x1 && y0 == y1)
            {
                break;
            }
            int e2 = 2 * err;
            if (e2 > -dy) { err -= dy; x0 += sx; }
            if (e2 < dx) { err += dx; y0 += sy; }
        }
    }

    // "over" blend on unpremultiplied data.
    void BlendPixel(Texture2D tex, int x, int y, Color src)
    {
        if (x < 0 || x >= bakeResolution || y < 0 || y >= tex.height)
        {
            return;
        }

        // Full alpha just overwrites and zero alpha leaves the pixel, skipping the divide below.
        float srcA = src.a;
        if (srcA >= 1f)
        {
            tex.SetPixel(x, y, new Color(src.r, src.g, src.b, 1f));
            return;
        }
        if (srcA <= 0f)
        {
            return;
        }

        Color dst = tex.GetPixel(x, y);
        float outA = srcA + dst.a * (1f - srcA);
        if (outA <= 0f)
        {
            tex.SetPixel(x, y, new Color(src.r, src.g, src.b, 0f));
            return;
        }

        // Colors are weighted by their alpha and divided by the combined alpha, e.g. red at 0.5
        // over opaque blue gives (0.5, 0, 0.5) with alpha 1.
        float outR = (src.r * srcA + dst.r * dst.a * (1f - srcA)) / outA;
        float outG = (src.g * srcA + dst.g * dst.a * (1f - srcA)) / outA;
        float outB = (src.b * srcA + dst.b * dst.a * (1f - srcA)) / outA;

        tex.SetPixel(x, y, new Color(outR, outG, outB, outA));
    }
}
