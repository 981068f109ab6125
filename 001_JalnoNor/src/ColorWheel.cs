/*
 * Draws a round hue/saturation picker into a texture on a UI Toolkit element and turns pointer
 * drags into hue and saturation values. Hue follows the angle around the center and saturation the
 * distance from it. BuildTexture, Pick and MoveKnob share that mapping, so the knob lands where
 * the press was. Bind must run first, because it sets the element, radius and texture the other
 * methods use. Brightness only tints the drawn wheel, and picks never report it.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class ColorWheel : MonoBehaviour
{
    public int size = 120;          // wheel diameter in px (matches the 120px .color-wheel)

    public Action<float, float> onHueSatChanged;   // hue (0..1), saturation (0..1)

    VisualElement wheel, knob;
    Texture2D texture;
    /// <summary>
    /// This is half of size, set in Bind, and stays 0 until then.
    /// </summary>
    float radius;
    float previewValue = 0.55f; // brightness the ring is tinted by

    public void Bind(VisualElement wheelElement, VisualElement knobElement)
    {
        wheel = wheelElement; knob = knobElement;
        radius = size * 0.5f;

        BuildTexture(previewValue);

        wheel.RegisterCallback<PointerDownEvent>(OnPointerDown);
        wheel.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        wheel.RegisterCallback<PointerUpEvent>(OnPointerUp);
    }

    public void SetPreviewBrightness(float v)
    {
        previewValue = v;
        // Each call redraws the whole size*size texture, even for an unchanged value.
        BuildTexture(v);
    }

    public void MoveKnob(float hue, float saturation, float value = 1f)
    {
        float r = Mathf.Clamp01(saturation) * radius;
        // Angle 0 points right and grows clockwise on screen because top increases downward; hue
        // 0.25 at full saturation with radius 60 puts the knob at left 60, top 120.
        float a = hue * Mathf.PI * 2f;           // hue angle around the wheel
        float x = radius + Mathf.Cos(a) * r;     // left/top are measured from the element's top-left
        float y = radius + Mathf.Sin(a) * r;
        knob.style.left = x;
        knob.style.top = y;
        knob.style.backgroundColor = Color.HSVToRGB(hue, Mathf.Clamp01(saturation), value);
    }

    void BuildTexture(float value)   // value (brightness) of the wheel, driven by the panel's line
    {
        if (texture == null)
            texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                      { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };

        var px = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = x - radius, dy = y - radius;                       // center at origin
                float r  = Mathf.Sqrt(dx * dx + dy * dy);
                // Atan2 returns -π..π, so dividing by 2π gives -0.5..0.5, and negative results
                // wrap into 0..1.
                float h = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f);
                if (h < 0f)
                    h += 1f;
                float s = Mathf.Clamp01(r / radius);                         // saturation 0..1
                // The row is flipped because texture memory starts at the bottom, while y here
                // matches Pick's top-down local coordinates.
                int i = (size - 1 - y) * size + x;                             // pixels are bottom-up
                if (r <= radius)
                {
                    Color c = Color.HSVToRGB(h, s, value);
                    byte a = 255;
                    if (r > radius - 1.2f)
                        a = (byte)Mathf.Clamp(255f * (radius - r + 1.2f), 0f, 255f); // soft rim
                    px[i] = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), a);
                }
                else
                    px[i] = new Color32(0, 0, 0, 0);                           // outside the wheel
            }
        texture.SetPixels32(px);
        texture.Apply();
        wheel.style.backgroundImage = new StyleBackground(texture);
    }

    void Pick(Vector2 local)
    {
        float dx = local.x - radius, dy = local.y - radius;
        float h = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f);
        if (h < 0f)
            h += 1f;
        // Presses beyond the rim clamp to saturation 1, so the element's corners still pick the
        // edge color.
        float s = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / radius);
        onHueSatChanged?.Invoke(h, s);
    }

    void OnPointerDown(PointerDownEvent evt)
    {
        // Capture keeps move and up events coming here during a drag that leaves the wheel.
        PointerCaptureHelper.CapturePointer(wheel, evt.pointerId);
        Pick(evt.localPosition);
        // Stopping propagation keeps the press from reaching ancestor elements.
        evt.StopPropagation();
    }

    void OnPointerMove(PointerMoveEvent evt)
    {
        if (PointerCaptureHelper.HasPointerCapture(wheel, evt.pointerId))
            Pick(evt.localPosition);
    }

    void OnPointerUp(PointerUpEvent evt)
    {
        if (PointerCaptureHelper.HasPointerCapture(wheel, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(wheel, evt.pointerId);
    }
}
