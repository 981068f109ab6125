/*
 * Renders a two-part HSV picker into UI Toolkit elements: a vertical hue strip, and a square whose
 * saturation runs left to right and value bottom to top. Bind stores the elements, draws both
 * textures and hooks pointer events. A press captures the pointer, so dragging keeps sampling
 * until release. Each sample is clamped to 0..1 and sent through the two callbacks. The knobs move
 * only through MoveSquareKnob and MoveHueMarker, and builtHue links SetHue, the box texture and
 * the knob tint.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

// The ChromaPalette "ColorSquare": a vertical hue strip beside a 2D box of
// SATURATION horizontal * VALUE vertical.
public class ColorSquare : MonoBehaviour
{
    public int boxSize = 180;
    public int stripeWidth = 18;
    public int stripeHeight = 180;

    public Action<float, float> onSatValChanged;   // box: saturation (x) & value (y), both 0..1
    public Action<float>        onHueChanged;      // stripe: hue 0..1

    VisualElement box, boxKnob, stripe, stripeKnob;
    Texture2D boxTex, stripeTex;
    /// <summary>
    /// -1 means no box texture has been drawn yet, and MoveSquareKnob tints its knob as hue 0 while
    /// it is negative.
    /// </summary>
    float builtHue = -1f;

    public void Bind(VisualElement boxElement, VisualElement boxKnobElement,
                     VisualElement stripeElement, VisualElement stripeKnobElement)
    {
        box = boxElement; boxKnob = boxKnobElement;
        stripe = stripeElement; stripeKnob = stripeKnobElement;

        BuildStripeTexture();
        // The box starts at hue 0 so it has a texture before any SetHue call; this also sets
        // builtHue to 0.
        BuildBoxTexture(0f);

        box.RegisterCallback<PointerDownEvent>(OnBoxDown);
        box.RegisterCallback<PointerMoveEvent>(OnBoxMove);
        box.RegisterCallback<PointerUpEvent>(OnBoxUp);

        stripe.RegisterCallback<PointerDownEvent>(OnStripeDown);
        stripe.RegisterCallback<PointerMoveEvent>(OnStripeMove);
        stripe.RegisterCallback<PointerUpEvent>(OnStripeUp);
    }

    public void SetHue(float hue)
    {
        // This skips the full redraw, which is 32,400 HSV conversions at boxSize 180, when the hue
        // already matches the one drawn, so repeated calls with the same hue cost almost nothing.
        if (!Mathf.Approximately(hue, builtHue))
            BuildBoxTexture(hue);
    }

    public void MoveSquareKnob(float sat, float val)
    {
        if (boxKnob == null) return;   // not bound to a panel
        sat = Mathf.Clamp01(sat); val = Mathf.Clamp01(val);
        boxKnob.style.left = sat * boxSize;
        // Top is inverted because value rises upward: val 0.25 with boxSize 180 gives top 135.
        boxKnob.style.top  = (1f - val) * boxSize;   // val=1 at top
        boxKnob.style.backgroundColor = Color.HSVToRGB(builtHue < 0f ? 0f : builtHue, sat, val);
    }

    public void MoveHueMarker(float hue)
    {
        if (stripeKnob == null) return;   // not bound to a panel
        // Hue grows downward to match PickStripe and the strip texture, so hue 0.5 on a 180 px
        // strip gives top 90.
        stripeKnob.style.top = Mathf.Clamp01(hue) * stripeHeight;
    }

    void OnBoxDown(PointerDownEvent evt)
    {
        // Capture sends later move and up events here even after the pointer leaves the box, and
        // the move handler samples only while capture is held.
        PointerCaptureHelper.CapturePointer(box, evt.pointerId);
        PickBox(evt.localPosition);
        // Stopping propagation keeps the press from reaching ancestor elements.
        evt.StopPropagation();
    }

    void OnBoxMove(PointerMoveEvent evt)
    {
        if (PointerCaptureHelper.HasPointerCapture(box, evt.pointerId))
            PickBox(evt.localPosition);
    }

    void OnBoxUp(PointerUpEvent evt)
    {
        if (PointerCaptureHelper.HasPointerCapture(box, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(box, evt.pointerId);
    }

    void PickBox(Vector2 local)
    {
        // Points outside the box clamp to its edges; local (90, 45) with boxSize 180 gives s 0.5
        // and v 0.75.
        float s = Mathf.Clamp01(local.x / boxSize);
        float v = Mathf.Clamp01(1f - local.y / boxSize);
        onSatValChanged?.Invoke(s, v);
    }

    void OnStripeDown(PointerDownEvent evt)
    {
        PointerCaptureHelper.CapturePointer(stripe, evt.pointerId);
        PickStripe(evt.localPosition);
        evt.StopPropagation();
    }

    void OnStripeMove(PointerMoveEvent evt)
    {
        if (PointerCaptureHelper.HasPointerCapture(stripe, evt.pointerId))
            PickStripe(evt.localPosition);
    }

    void OnStripeUp(PointerUpEvent evt)
    {
        if (PointerCaptureHelper.HasPointerCapture(stripe, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(stripe, evt.pointerId);
    }

    void PickStripe(Vector2 local)
    {
        // Local y 45 on a 180 px strip gives hue 0.25, and points past either end clamp to 0 or 1.
        float h = Mathf.Clamp01(local.y / stripeHeight);
        onHueChanged?.Invoke(h);
    }

    // The 2D box is built once per hue by hand: along x saturation grows (white -> the pure hue),
    // and along y value grows bottom -> top (black -> bright).
    void BuildBoxTexture(float hue)
    {
        // The texture is allocated on the first build and reused for every later hue.
        builtHue = hue;
        if (boxTex == null)
        {
            boxTex = new Texture2D(boxSize, boxSize, TextureFormat.RGBA32, false)
                     { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        }
        var px = new Color32[boxSize * boxSize];
        for (int j = 0; j < boxSize; j++)          // top -> bottom
        {
            // j counts rows from the top, so val runs from 1 to 0, and dividing by boxSize-1 lets
            // both ends reach exactly 1 and 0.
            float val = 1f - j / (float)(boxSize - 1);
            // Texture2D rows start at the bottom, so screen row j is written to memory row
            // boxSize-1-j.
            int row = (boxSize - 1 - j) * boxSize; // pixel row, bottom-up memory
            for (int i = 0; i < boxSize; i++)      // left -> right (sat)
            {
                float sat = i / (float)(boxSize - 1);
                Color c = Color.HSVToRGB(hue, sat, val);
                // Each channel is truncated rather than rounded, so only a channel of exactly 1.0
                // becomes 255.
                px[row + i] = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), 255);
            }
        }
        boxTex.SetPixels32(px);
        boxTex.Apply();
        // If SetHue runs before Bind, box is still null, so the texture is built but not shown.
        if (box != null) box.style.backgroundImage = new StyleBackground(boxTex);
    }

    void BuildStripeTexture()
    {
        if (stripeTex == null)
        {
            stripeTex = new Texture2D(stripeWidth, stripeHeight, TextureFormat.RGBA32, false)
                        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        }
        var px = new Color32[stripeWidth * stripeHeight];
        for (int j = 0; j < stripeHeight; j++)     // top -> bottom
        {
            // Hue runs from 0 at the top to 1 at the bottom, so both ends come out red because HSV
            // hue wraps.
            float h = j / (float)(stripeHeight - 1);
            Color c = Color.HSVToRGB(h, 1f, 1f);
            var pixel = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), 255);
            // Each strip row is one solid color repeated across stripeWidth, with the same
            // bottom-up row flip as the box.
            int row = (stripeHeight - 1 - j) * stripeWidth;
            for (int i = 0; i < stripeWidth; i++) px[row + i] = pixel;
        }
        stripeTex.SetPixels32(px);
        stripeTex.Apply();
        if (stripe != null) stripe.style.backgroundImage = new StyleBackground(stripeTex);
    }

    void OnDestroy()
    {
        // This component creates both textures, so it destroys them itself, since Unity objects
        // hold native memory until Destroy.
        if (boxTex != null)    Destroy(boxTex);
        if (stripeTex != null) Destroy(stripeTex);
    }
}
