using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cuts a head out of a plain backdrop: the backdrop colour is read from the photo's border, every
/// pixel connected to the border within the tolerance of that colour is cleared, and the edge of
/// what remains is feathered. Declines (null) when the border is not one plain colour or when the
/// cut would leave almost nothing or take almost nothing away.
/// </summary>
public static class HeadJarMatte
{
    public static Texture2D CutOut(Texture2D photo, float tolerance, int feather)
    {
        if (photo == null || photo.width < 8 || photo.height < 8) return null;
        int w = photo.width, h = photo.height;
        Color32[] px = photo.GetPixels32();

        // Backdrop: mean of the one-pixel border; too much spread means there is no plain backdrop.
        Vector3 sum = Vector3.zero;
        List<int> border = new List<int>();
        for (int x = 0; x < w; x++) { border.Add(x); border.Add((h - 1) * w + x); }
        for (int y = 1; y < h - 1; y++) { border.Add(y * w); border.Add(y * w + w - 1); }
        foreach (int i in border) sum += Rgb(px[i]);
        Vector3 bg = sum / border.Count;
        int close = 0;
        float tol = Mathf.Max(0.01f, tolerance);
        foreach (int i in border) if (Vector3.Distance(Rgb(px[i]), bg) <= tol) close++;
        if (close < border.Count * 0.7f) return null;

        // Flood from the border through backdrop-coloured pixels.
        bool[] clear = new bool[px.Length];
        Queue<int> queue = new Queue<int>();
        foreach (int i in border)
        {
            if (clear[i] || Vector3.Distance(Rgb(px[i]), bg) > tol) continue;
            clear[i] = true;
            queue.Enqueue(i);
        }
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            int x = i % w, y = i / w;
            for (int k = 0; k < 4; k++)
            {
                int nx = x + (k == 0 ? 1 : k == 1 ? -1 : 0), ny = y + (k == 2 ? 1 : k == 3 ? -1 : 0);
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                int j = ny * w + nx;
                if (clear[j] || Vector3.Distance(Rgb(px[j]), bg) > tol) continue;
                clear[j] = true;
                queue.Enqueue(j);
            }
        }
        int cleared = 0;
        foreach (bool c in clear) if (c) cleared++;
        float fraction = cleared / (float)px.Length;
        if (fraction < 0.02f || fraction > 0.95f) return null;

        // Feather: alpha ramps over the distance (in pixels, chessboard) from the cleared area.
        int f = Mathf.Max(0, feather);
        int[] dist = new int[px.Length];
        for (int i = 0; i < dist.Length; i++) dist[i] = clear[i] ? 0 : int.MaxValue;
        for (int pass = 0; pass < f; pass++)
        {
            bool changed = false;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (dist[i] <= pass) continue;
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = x + (k == 0 ? 1 : k == 1 ? -1 : 0), ny = y + (k == 2 ? 1 : k == 3 ? -1 : 0);
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                        if (dist[ny * w + nx] == pass)
                        {
                            dist[i] = pass + 1;
                            changed = true;
                            break;
                        }
                    }
                }
            if (!changed) break;
        }
        Color32[] outPx = new Color32[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            Color32 c = px[i];
            float a = clear[i] ? 0f : (f == 0 || dist[i] > f ? 1f : dist[i] / (float)(f + 1));
            c.a = (byte)Mathf.RoundToInt(c.a * a);
            outPx[i] = c;
        }
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.name = "HeadJarCutout";
        tex.SetPixels32(outPx);
        tex.Apply();
        return tex;
    }

    private static Vector3 Rgb(Color32 c)
    {
        return new Vector3(c.r / 255f, c.g / 255f, c.b / 255f);
    }
}
