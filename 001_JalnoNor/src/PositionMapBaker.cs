/*
 * Bakes each mapped texel's world position into a colour normalised to a bounding box. By default
 * that box is the whole model's bounds, taken in OnBeforeBake. With perSubmeshBounds it is the box
 * around this submesh's mapped texels. Writing pauses at the frame budget and stops if cancelled.
 */
using System;
using System.Collections;
using UnityEngine;

public class PositionMapBaker : MeshMapBaker
{
    public bool perSubmeshBounds;
    public bool swapYZ;
    public Vector3 lastBoundsMin;
    public Vector3 lastBoundsMax;

    Bounds modelBounds;

    public override string MapName
    {
        get { return "Position"; }
    }

    protected override void OnBeforeBake(GameObject model)
    {
        modelBounds = ModelBounds(model);
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written, Action<float, string> onProgress, Action<bool> result)
    {
        Vector3[] pos = rasterizer.texelWorldPos;
        bool[] mapped = rasterizer.texelMapped;
        int count = res * res;

        Bounds bounds = modelBounds;

        // If no texel is mapped, the model bounds stay in use.
        if (perSubmeshBounds)
        {
            bool first = true;
            for (int i = 0; i < count; i++)
            {
                if (!mapped[i])
                {
                    continue;
                }

                if (first)
                {
                    bounds = new Bounds(pos[i], Vector3.zero);
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(pos[i]);
                }
            }
        }

        Vector3 min = bounds.min;
        Vector3 size = bounds.size;
        // An axis thinner than 1e-8 gets an inverse of 0, which later writes 0.5 in that channel.
        Vector3 inv = new Vector3(
            size.x > 1e-8f ? 1f / size.x : 0f,
            size.y > 1e-8f ? 1f / size.y : 0f,
            size.z > 1e-8f ? 1f / size.z : 0f);

        // Stored so a colour c can be mapped back as min + c * size.
        lastBoundsMin = min;
        lastBoundsMax = bounds.max;

        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

        for (int i = 0; i < count; i++)
        {
            // Unmapped texels become transparent black and are not marked written.
            if (!mapped[i])
            {
                pixels[i] = new Color(0f, 0f, 0f, 0f);
                continue;
            }

            // With min (-1,0,-1) and size (2,2,2), position (0,1,0.5) gives (0.5, 0.5, 0.75).
            Vector3 local = pos[i] - min;
            float x = inv.x > 0f ? Mathf.Clamp01(local.x * inv.x) : 0.5f;
            float y = inv.y > 0f ? Mathf.Clamp01(local.y * inv.y) : 0.5f;
            float z = inv.z > 0f ? Mathf.Clamp01(local.z * inv.z) : 0.5f;

            pixels[i] = swapYZ ? new Color(x, z, y, 1f) : new Color(x, y, z, 1f);
            written[i] = true;

            // The clock is read only once every 4096 texels, when i & 4095 is 0.
            if ((i & 4095) == 0 && sw.ElapsedMilliseconds >= frameBudgetMs)
            {
                onProgress((float)i / count, "writing positions");
                yield return null;

                // Cancellation is checked after each pause and reports false.
                if (Cancelled())
                {
                    result(false);
                    yield break;
                }

                sw.Restart();
            }
        }

        result(true);
    }
}
