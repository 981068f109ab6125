/*
 * Renders the current view once per layer blending mode into cached render textures. Scan previews
 * each mode on one layer, copies the view camera into a hidden off-screen camera and renders it,
 * then ends the preview by restoring the given mode. The textures are kept per mode and reused
 * while their size matches; Release and OnDestroy free them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using XDPaint.Core;

public class BlendPreviewModelScanner : MonoBehaviour
{
    public LayerManager layerManager;
    public Camera viewCamera;
    public Camera scanCamera;
    public int captureWidth = 512;

    readonly Dictionary<BlendingMode, RenderTexture> results = new Dictionary<BlendingMode, RenderTexture>();

    public RenderTexture GetResult(BlendingMode mode)
    {
        // Returns null for a mode that has not been scanned yet.
        if (!results.TryGetValue(mode, out var tex)) return null;
        return tex;
    }

    public bool Scan(int layerIndex, BlendingMode restoreMode)
    {
        if (layerManager == null) return false;
        // An out-of-range layer returns false without rendering or changing any preview state.
        if (layerIndex < 0 || layerIndex >= layerManager.GetLayerCount()) return false;

        var sourceCam = viewCamera != null ? viewCamera : Camera.main;
        if (sourceCam == null) return false;

        int w = Mathf.Max(64, captureWidth);
        // The height follows the view's aspect: a width of 512 at aspect 2 gives 256. Both sizes
        // are at least 64, and the aspect is floored at 0.1.
        int h = Mathf.Max(64, Mathf.RoundToInt(w / Mathf.Max(0.1f, sourceCam.aspect)));

        EnsureCamera();

        // One capture for each mode listed in LayerBlendFormat, with the layer previewed in that
        // mode before its render.
        foreach (var kvp in Constants.PaintShader.LayerBlendFormat)
        {
            layerManager.PreviewLayerBlendingMode(layerIndex, kvp.Key);

            var rt = EnsureResult(kvp.Key, w, h);
            // CopyFrom runs on every pass, so the overrides below are re-applied each time to
            // force a full-viewport, off-screen, non-HDR render.
            scanCamera.CopyFrom(sourceCam);
            scanCamera.enabled = false;
            scanCamera.rect = new Rect(0f, 0f, 1f, 1f);
            scanCamera.targetTexture = rt;
            scanCamera.allowHDR = false;
            scanCamera.ResetAspect();

            var urpData = scanCamera.GetUniversalAdditionalCameraData();
            if (urpData != null)
            {
                // Forced to a base camera so it renders on its own rather than as part of a camera
                // stack.
                urpData.renderType = UnityEngine.Rendering.Universal.CameraRenderType.Base;
            }

            scanCamera.Render();
            // Detached after rendering so the texture is not held as the camera's target.
            scanCamera.targetTexture = null;
        }

        // Runs once after all modes, restoring the mode the caller passed in.
        layerManager.EndLayerBlendingPreview(layerIndex, restoreMode);
        return true;
    }

    public void Release()
    {
        foreach (var kvp in results)
        {
            if (kvp.Value != null)
            {
                kvp.Value.Release();
                Object.Destroy(kvp.Value);
            }
        }
        results.Clear();
    }

    void EnsureCamera()
    {
        if (scanCamera != null) return;
        var go = new GameObject("BlendPreviewScanCamera");
        go.transform.SetParent(transform, false);
        scanCamera = go.AddComponent<Camera>();
        scanCamera.enabled = false;
    }

    RenderTexture EnsureResult(BlendingMode mode, int w, int h)
    {
        // Reuses the texture only when its size matches; otherwise the old one is released and
        // destroyed first.
        if (results.TryGetValue(mode, out var existing) && existing != null
            && existing.width == w && existing.height == h)
        {
            return existing;
        }

        if (existing != null)
        {
            existing.Release();
            Object.Destroy(existing);
        }

        // Allocated with a 24-bit depth buffer so the scene renders with depth testing.
        var tex = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
        tex.name = "BlendPreviewScan_" + mode;
        tex.Create();
        results[mode] = tex;
        return tex;
    }

    void OnDestroy()
    {
        Release();
        if (scanCamera != null) Object.Destroy(scanCamera.gameObject);
    }
}
