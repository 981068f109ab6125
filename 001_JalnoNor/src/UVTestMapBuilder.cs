using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Builds the UV layout test map entirely in code, so the map is regenerated from
/// the same pipeline every time instead of depending on a painted asset.
///
/// The atlas resolution follows the paint engine's canvas: a canvas match is queued
/// (from the engine's ready event or by MatchCanvas) and performed in LateUpdate,
/// which re-bakes only when the size actually changed. The centre reticle carries
/// a wordmark naming the current size. The baked map is published to the texture
/// library as a built-in texture.
/// </summary>
public class UVTestMapBuilder : MonoBehaviour
{
  /// <summary>
  /// Bake size used by EnsureBuilt, and the fallback whenever a requested size is zero or negative.
  /// </summary>
  public int startupSize = 1024;

  /// <summary>
  /// When false, ApplyCanvasMatch returns at once and queued canvas matches never re-bake.
  /// </summary>
  public bool matchCanvasResolution = true;

  /// <summary>
  /// Rounded up to a power of two and never below 256 by NormalizeSize.
  /// </summary>
  public int minSize = 512;

  /// <summary>
  /// Rounded up to a power of two and never below the floor size, so the clamp range is never
  /// empty.
  /// </summary>
  public int maxSize = 4096;

  public bool showWordmark = true;

  public string textureName = "JalnoNor UV";

  /// <summary>
  /// The paint engine this map is built against. Its largest submesh resolution is
  /// taken as the canvas resolution.
  /// </summary>
  public PaintEngine paintEngine;

  public TextureLibraryManager textureLibrary;
  public Texture2D texture;
  public int builtSize;
  public float lastBuildMilliseconds;
  public int builtCell;
  public int builtMinorWidth;
  public int builtMidWidth;
  public int builtMajorWidth;
  public int builtLabelScale;
  public int builtReticleRadius;
  /// <summary>
  /// Guards Subscribe so the ready handler is added at most once.
  /// </summary>
  public bool subscribed;
  /// <summary>
  /// Set by MatchCanvas and cleared by LateUpdate, so several requests in one frame collapse into a
  /// single match.
  /// </summary>
  public bool matchPending;

  // MARK: Lifecycle

  /// <summary>
  /// Subscribe once to the paint engine's ready event so a canvas match is queued
  /// whenever it fires.
  /// </summary>
  public void Subscribe()
  {
    if (subscribed)
    {
      return;
    }

    subscribed = true;
    // The handler only queues a pass; the bake itself runs in LateUpdate.
    if (paintEngine != null)
    {
      // The explicit Action cast keeps this delegate equal to the one removed in OnDestroy.
      paintEngine.OnPaintReady += (Action)MatchCanvas;
    }
  }

  /// <summary>
  /// Bake at the startup size if nothing is built yet, then publish the map.
  /// </summary>
  public void EnsureBuilt()
  {
    if (texture == null)
    {
      BuildAt(startupSize);
    }
    // Runs even when nothing was rebuilt; Publish ignores a texture that is already built in.
    Publish();
  }

  /// <summary>
  /// Bake the grid onto an atlas at the requested resolution, normalized to a
  /// usable size, and record the metrics it was built with.
  /// </summary>
  public Texture2D BuildAt(int requestedSize)
  {
    int size = NormalizeSize(requestedSize);
    var timer = Stopwatch.StartNew();
    var m = UVTestMapMetrics.For(size);
    var canvas = new UVTestMapCanvas(size);

    UVTestMapPainter.PaintAll(canvas, m, showWordmark);
    // The existing texture is reused or resized in place, so a reference the library already holds
    // stays valid across rebakes.
    texture = canvas.ApplyTo(texture, textureName);

    builtSize = size;
    builtCell = m.cell;
    builtMinorWidth = m.wMinor;
    builtMidWidth = m.wMid;
    builtMajorWidth = m.wMajor;
    builtLabelScale = m.labelScale;
    builtReticleRadius = m.reticleRadius;
    lastBuildMilliseconds = timer.ElapsedMilliseconds;

    Debug.Log(
      "[UVTestMapBuilder] Built " + size + "x" + size +
      " in " + lastBuildMilliseconds + " ms.");
    return texture;
  }

  /// <summary>
  /// Queue a canvas match. No work is done here; LateUpdate performs it.
  /// </summary>
  public void MatchCanvas()
  {
    matchPending = true;
  }

  private void LateUpdate()
  {
    // Drives the deferred canvas match queued by MatchCanvas.
    if (!matchPending)
    {
      return;
    }
    matchPending = false;
    ApplyCanvasMatch();
  }

  /// <summary>
  /// Re-read the engine's canvas resolution and re-bake only when it actually
  /// changed.
  /// </summary>
  public void ApplyCanvasMatch()
  {
    if (!matchCanvasResolution)
    {
      return;
    }

    int canvasSize = NormalizeSize(CanvasResolution());
    // Skips the bake when the normalized size is unchanged, e.g. a 1000-pixel canvas normalizes to
    // 1024 and does not rebuild a 1024 map.
    if (texture != null && builtSize == canvasSize)
    {
      return;
    }
    BuildAt(canvasSize);
    // Publish comes after the bake because it ignores a null texture.
    Publish();
  }

  /// <summary>
  /// The largest submesh resolution of the paint engine, or 0 when there is no
  /// engine or no submesh; NormalizeSize then falls back to the startup size.
  /// </summary>
  public int CanvasResolution()
  {
    if (paintEngine == null)
    {
      return 0;
    }

    int resolution = 0;
    int count = paintEngine.GetSubmeshCount();
    for (int subMeshIndex = 0; subMeshIndex < count; subMeshIndex++)
    {
      Vector2Int size = paintEngine.GetSubmeshResolution(subMeshIndex);
      // Each submesh counts by its longer side, so a 2048 x 512 submesh contributes 2048.
      resolution = Mathf.Max(resolution, Mathf.Max(size.x, size.y));
    }
    return resolution;
  }

  public int NormalizeSize(int requested)
  {
    // Example: minSize 300 rounds to 512; minSize 100 rounds to 128 and is raised to 256.
    int floorSize = Mathf.Max(256, Mathf.NextPowerOfTwo(Mathf.Max(1, minSize)));
    int ceilSize = Mathf.Max(floorSize, Mathf.NextPowerOfTwo(Mathf.Max(1, maxSize)));
    if (requested <= 0)
    {
      requested = startupSize;
    }
    // Rounds up, so a request of 1500 becomes 2048 before clamping.
    int size = Mathf.NextPowerOfTwo(requested);
    size = Mathf.Clamp(size, floorSize, ceilSize);
    // The cell grid needs the size to divide evenly. Anything that would not
    // falls back to the floor size.
    if (!UVTestMapMetrics.IsUsableSize(size))
    {
      size = floorSize;
    }
    return size;
  }

  /// <summary>
  /// Register the map as a built-in texture of the texture library, once.
  /// </summary>
  public void Publish()
  {
    if (textureLibrary == null || texture == null)
    {
      return;
    }

    if (textureLibrary.IsBuiltIn(texture))
    {
      // Already registered.
      return;
    }

    textureLibrary.AddBuiltInTexture(texture);
  }

  // MARK: Context menu

  [ContextMenu("Rebuild UV Test Map")]
  public void RebuildNow()
  {
    // Rebuilds at the last built size rather than re-reading the canvas.
    BuildAt(builtSize > 0 ? builtSize : startupSize);
    Publish();
  }

  /// <summary>
  /// Manual canvas match for the inspector: ask the engine for its resolution
  /// and rebuild to it. The runtime equivalent is ApplyCanvasMatch, driven from
  /// LateUpdate.
  /// </summary>
  [ContextMenu("Rebuild At Canvas Resolution")]
  public void RebuildAtCanvas()
  {
    int canvasSize = NormalizeSize(CanvasResolution());
    BuildAt(canvasSize);
    Publish();
  }

  /// <summary>
  /// Write the current bake as a PNG to the persistent data path.
  /// </summary>
  [ContextMenu("Save UV Test Map PNG")]
  public void SavePng()
  {
    if (texture == null)
    {
      Debug.LogWarning("[UVTestMapBuilder] Nothing built yet.");
      return;
    }

    string path = Path.Combine(Application.persistentDataPath,
      "JalnoNor_UV_" + builtSize + ".png");
    // Overwrites any earlier file for the same size.
    File.WriteAllBytes(path, texture.EncodeToPNG());
    Debug.Log("[UVTestMapBuilder] Wrote " + path);
  }

  private void OnDestroy()
  {
    if (paintEngine != null)
    {
      // Must match the cast used in Subscribe, otherwise the handler is not removed.
      paintEngine.OnPaintReady -= (Action)MatchCanvas;
    }

    // Drop the map from the texture library, and clear the pattern too when this
    // map is what the pattern points at.
    if (textureLibrary != null && texture != null)
    {
      textureLibrary.builtIns.Remove(texture);
      textureLibrary.textures.Remove(texture);
      // Only clears the pattern when it points at this map, so a pattern chosen elsewhere is left
      // alone.
      if (textureLibrary.decalSettings != null &&
          textureLibrary.decalSettings.patternTexture == texture)
      {
        textureLibrary.ClearTexture();
      }
    }

    // Release the atlas.
    if (texture != null)
    {
      // The texture is created at runtime and is not released by the library, so it is destroyed
      // here.
      Destroy(texture);
    }
    texture = null;
  }
}
