/*
 * Renders a string offscreen with TextMeshPro and an orthographic camera, then returns it as a
 * white-on-transparent Texture2D. Generate builds the hidden rig through EnsureRig on first use
 * and reuses it afterwards, overwriting font, color and text on each call. It sizes a temporary
 * render target from the padded text bounds and reads the pixels back. It then flips each row,
 * rebuilds the alpha edge and places the result on a square or exact canvas. The intermediate
 * readback texture is destroyed here, but the returned one is not.
 */
using System;
using TMPro;
using UnityEngine;

public class TextStampGenerator : MonoBehaviour
{
    /// <summary>
    /// Converts world-unit text bounds to pixels. For example, 2.5 x 0.5 units with 16 px padding
    /// gives about 550 + 32 = 582 by 110 + 32 = 142 pixels.
    /// </summary>
    public int pixelsPerUnit = 220;
    public int paddingPixels = 16;
    public int maxTextureSize = 2048;

    public float layoutFontSize = 36f;
    /// <summary>
    /// Both rig objects use this layer, and the camera's culling mask is 1 &lt;&lt; rigLayer, so
    /// the value must be in 0..31.
    /// </summary>
    public int rigLayer = 31;

    // When true (default), every rendered stamp is centered on a square, transparent
    // canvas. Keeps its aspect ratio so text never squashes or stretches on the
    // decal, regardless of how long the word or how many lines it is. Set false to
    // get the exact padded rectangle of the string instead.
    public bool padToSquare = true;

    // Alpha threshold used to re-cut the stamp shape. Thresholding at ~0.5
    // rebuilds a hard decal silhouette instead of a soft falloff.
    public float edgeCutoff = 0.5f;
    // How sharp the re-cut edge is once the alpha has passed edgeCutoff. 0 is a
    // perfectly hard edge; a little softness keeps the glyph outline smooth.
    public float edgeSoftness = 0.06f;

    Camera rigCamera;
    TextMeshPro rigText;
    GameObject rigRoot;

    /// <summary>
    /// Rebuilds the rig only when the camera or the text is missing. The root sits far below the
    /// scene so the camera frames nothing but the stamp text.
    /// </summary>
    void EnsureRig()
    {
        if (rigCamera != null && rigText != null)
            return;

        rigRoot = new GameObject("TextStampRig");
        rigRoot.transform.SetParent(transform, false);
        rigRoot.transform.position = new Vector3(0f, -10000f, 0f);

        GameObject textObject = new GameObject("TextStampText");
        textObject.transform.SetParent(rigRoot.transform, false);
        textObject.layer = rigLayer;
        rigText = textObject.AddComponent<TextMeshPro>();
        rigText.alignment = TextAlignmentOptions.Center;
        rigText.textWrappingMode = TextWrappingModes.NoWrap;
        rigText.fontSize = layoutFontSize;
        rigText.color = Color.white;

        GameObject cameraObject = new GameObject("TextStampCamera");
        cameraObject.transform.SetParent(rigRoot.transform, false);
        cameraObject.layer = rigLayer;
        rigCamera = cameraObject.AddComponent<Camera>();
        rigCamera.orthographic = true;
        rigCamera.clearFlags = CameraClearFlags.SolidColor;
        rigCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        rigCamera.cullingMask = 1 << rigLayer;
        rigCamera.nearClipPlane = 0.01f;
        rigCamera.farClipPlane = 100f;
        rigCamera.allowMSAA = false;
        // Disabled so the camera never renders in the normal frame loop; Generate calls Render
        // explicitly.
        rigCamera.enabled = false;
    }

    public Texture2D Generate(string text, TMP_FontAsset font, Color color)
    {
        // Returns null for empty text, a null font, or text whose bounds come out zero in either
        // dimension.
        if (string.IsNullOrEmpty(text) || font == null)
            return null;

        EnsureRig();

        rigText.font = font;
        rigText.color = color;
        rigText.text = text;
        // Forces layout now so textBounds describes this text rather than the previous one.
        rigText.ForceMeshUpdate();

        Bounds bounds = rigText.textBounds;
        float width = bounds.size.x;
        float height = bounds.size.y;

        if (width <= 0f || height <= 0f)
            return null;

        float padding = paddingPixels > 0 ? (float)paddingPixels / Mathf.Max(1, pixelsPerUnit) : 0f;
        width += padding * 2f;
        height += padding * 2f;

        int texWidth = Mathf.Max(1, Mathf.CeilToInt(width * pixelsPerUnit));
        int texHeight = Mathf.Max(1, Mathf.CeilToInt(height * pixelsPerUnit));

        // Shrinks both sides by the same factor to keep the aspect ratio. For example, 3000x600
        // with a 2048 limit scales by about 0.683 to 2048x410.
        int longest = Mathf.Max(texWidth, texHeight);
        if (longest > maxTextureSize)
        {
            float scale = (float)maxTextureSize / longest;
            texWidth = Mathf.Max(1, Mathf.RoundToInt(texWidth * scale));
            texHeight = Mathf.Max(1, Mathf.RoundToInt(texHeight * scale));
        }

        // textBounds is local to the text object, so it is converted to world space before the
        // camera is aimed.
        Vector3 boundsCenter = rigText.transform.TransformPoint(bounds.center);

        // Half the padded height plus a width/height aspect makes the view cover exactly the
        // padded box. The camera sits at +10 z looking back at the text, and MirrorRows later
        // reverses each row to match this viewpoint.
        rigCamera.orthographicSize = height * 0.5f;
        rigCamera.aspect = width / height;
        rigCamera.transform.position = boundsCenter + new Vector3(0f, 0f, 10f);
        rigCamera.transform.LookAt(boundsCenter, Vector3.up);

        RenderTexture renderTexture = RenderTexture.GetTemporary(
            texWidth,
            texHeight,
            24,
            RenderTextureFormat.ARGB32);
        renderTexture.antiAliasing = 1;

        // Both values are restored after readback so other rendering keeps its targets.
        RenderTexture previousTarget = rigCamera.targetTexture;
        RenderTexture previousActive = RenderTexture.active;

        rigCamera.targetTexture = renderTexture;
        rigCamera.aspect = width / height;
        rigCamera.Render();

        RenderTexture.active = renderTexture;
        Texture2D rendered = new Texture2D(texWidth, texHeight, TextureFormat.RGBA32, false);
        // ReadPixels copies from RenderTexture.active, which is why that is set first.
        rendered.ReadPixels(new Rect(0f, 0f, texWidth, texHeight), 0, 0);
        rendered.Apply();

        rigCamera.targetTexture = previousTarget;
        RenderTexture.active = previousActive;
        RenderTexture.ReleaseTemporary(renderTexture);

        Color32[] px = rendered.GetPixels32();

        MirrorRows(px, texWidth, texHeight);
        // SharpenAlpha replaces RGB with white, so only the rendered alpha survives into the
        // stamp.
        SharpenAlpha(px);

        Texture2D canvas = padToSquare
            ? ComposeSquare(px, texWidth, texHeight)
            : ComposeExact(px, texWidth, texHeight);

        Destroy(rendered);

        if (IsFullyTransparent(canvas))
        {
            Debug.LogWarning(
                "[TextStampGenerator] Rendered texture is fully transparent - the offscreen "
                + "camera produced no pixels (check render pipeline / rigLayer " + rigLayer + ").");
        }

        canvas.name = "TextStamp";
        canvas.wrapMode = TextureWrapMode.Clamp;
        canvas.filterMode = FilterMode.Bilinear;
        return canvas;
    }

    void MirrorRows(Color32[] px, int w, int h)
    {
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            // Stops at w / 2, so an odd width leaves its middle column in place.
            for (int x = 0; x < w / 2; x++)
            {
                int left = row + x;
                int right = row + (w - 1 - x);
                Color32 tmp = px[left];
                px[left] = px[right];
                px[right] = tmp;
            }
        }
    }

    void SharpenAlpha(Color32[] px)
    {
        // The ramp spans edgeCutoff ± range/2. With cutoff 0.5 and softness 0.06: alpha 0.47 gives
        // 0, 0.5 gives 128, and 0.53 gives 255. Softness 0 is clamped to 0.001, which yields an
        // almost hard edge.
        float range = Mathf.Max(0.001f, edgeSoftness);
        for (int i = 0; i < px.Length; i++)
        {
            float a = px[i].a / 255f;
            float t = Mathf.Clamp01((a - edgeCutoff) / range + 0.5f);
            byte sharpened = (byte)Mathf.RoundToInt(t * 255f);
            px[i] = new Color32(255, 255, 255, sharpened);
        }
    }

    Texture2D ComposeExact(Color32[] px, int w, int h)
    {
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    Texture2D ComposeSquare(Color32[] px, int w, int h)
    {
        int side = Mathf.Max(w, h);
        Color32[] square = new Color32[side * side];

        // Integer halving puts any odd leftover pixel on the high side. For 582x142, side is 582
        // and offsetY is 220. Cells that are not copied keep the default Color32, which is fully
        // transparent.
        int offsetX = (side - w) / 2;
        int offsetY = (side - h) / 2;

        for (int row = 0; row < h; row++)
        {
            int src = row * w;
            int dst = (row + offsetY) * side + offsetX;
            Array.Copy(px, src, square, dst, w);
        }

        Texture2D tex = new Texture2D(side, side, TextureFormat.RGBA32, false);
        tex.SetPixels32(square);
        tex.Apply();
        return tex;
    }

    bool IsFullyTransparent(Texture2D tex)
    {
        if (tex == null) return true;

        Color32[] px = tex.GetPixels32();
        // Sampling is plenty to catch the "camera rendered nothing" failure mode,
        // and it keeps this diagnostic cheap on large atlases.
        int step = Mathf.Max(1, px.Length / 4096);
        for (int i = 0; i < px.Length; i += step)
        {
            if (px[i].a > 0)
                return false;
        }
        return true;
    }
}
