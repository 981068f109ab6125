using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The brush ring over the UV view: a uGUI ring image under the display rect that follows the
/// pointer, sized from the brush radius and the view's zoom, and turned by the brush rotation.
/// </summary>
public class UVCursorOverlay : MonoBehaviour
{
    public RectTransform displayRect;
    public UVPanController panController;
    public BrushRotationSolver rotationSolver;
    public PaintEngine paintEngine;

    RectTransform ring;
    Texture2D ringTexture;

    /// <summary>Creates the ring image (hidden until the pointer is over the view).</summary>
    public void BuildUI()
    {
        if (displayRect == null || ring != null) return;
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        GameObject go = new GameObject("UVBrushCursor");
        ring = go.AddComponent<RectTransform>();
        ring.SetParent(displayRect, false);
        RawImage img = go.AddComponent<RawImage>();
        img.raycastTarget = false;
        img.texture = ringTexture = RingTexture(64);
        go.SetActive(false);
    }

    void LateUpdate()
    {
        if (ring == null) return;
        Mouse mouse = Mouse.current;
        bool show = mouse != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(displayRect, mouse.position.ReadValue(), null, out Vector2 local)
            && displayRect.rect.Contains(local);
        ring.gameObject.SetActive(show);
        if (!show) return;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(displayRect, mouse.position.ReadValue(), null, out Vector2 p);
        float zoom = panController != null ? panController.GetZoomLevel() : 1f;
        float radius = paintEngine != null ? paintEngine.brushSize * 0.5f : 0.05f;
        ring.anchoredPosition = p;
        ring.sizeDelta = new Vector2(displayRect.rect.width, displayRect.rect.height) * radius * 2f * zoom;
        ring.localRotation = Quaternion.Euler(0f, 0f, rotationSolver != null ? -rotationSolver.userRotationOffset : 0f);
    }

    // A one-pixel-wide white ring on transparent, drawn once.
    static Texture2D RingTexture(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "UVBrushRing" };
        Color32[] px = new Color32[size * size];
        float c = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Abs(Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) - (c - 1f));
                byte a = (byte)(255f * Mathf.Clamp01(1.5f - d));
                px[y * size + x] = new Color32(255, 255, 255, a);
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    void OnDestroy()
    {
        if (ringTexture != null) Destroy(ringTexture);
    }
}
