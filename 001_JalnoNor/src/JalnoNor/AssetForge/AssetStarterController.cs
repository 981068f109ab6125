using System.Collections;
using UnityEngine;

namespace JalnoNor.AssetForge
{
    /// <summary>
    /// Shared pipeline of the built-surface starters (sky cube, panorama sphere): a subclass
    /// builds the surface in <see cref="BuildSurface"/>, <see cref="RunStarter"/> loads it as the
    /// painted model at <see cref="forcedResolution"/>, and once painting is ready a guide layer
    /// (from <see cref="BuildGuideTexture"/>) and an empty paint layer are added before
    /// <see cref="OnSurfaceReady"/> runs. <see cref="loaded"/> stays true until another model
    /// takes over or the paint is cleared.
    /// </summary>
    public class AssetStarterController : MonoBehaviour
    {
        public AppManager appManager;
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public StatusBarController statusBar;

        [Tooltip("Name of the guide layer; the exporters hide it by this name.")]
        public string guideLayerName = "Guide";
        [Tooltip("Name of the empty layer added for painting.")]
        public string paintLayerName = "Paint";
        [Tooltip("Square canvas size per submesh; 0 keeps the surface texture's own size.")]
        public int forcedResolution = 1024;
        [Tooltip("Ask for the canvas size on a fresh canvas, preselecting forcedResolution.")]
        public bool askResolution;
        [Tooltip("Add the guide layer when the surface opens.")]
        public bool addGuideLayer = true;
        [Tooltip("Status line shown once the surface is ready to paint.")]
        public string readyMessage = "Ready to paint.";

        /// <summary>True while the surface this starter built is the painted model.</summary>
        [HideInInspector]
        public bool loaded;

        private bool pendingSetup;

        protected virtual void Start()
        {
            if (paintEngine != null)
            {
                paintEngine.OnPaintReady += HandleStarterPaintReady;
                paintEngine.OnPaintCleared += HandleStarterPaintCleared;
            }
        }

        protected virtual void OnDestroy()
        {
            if (paintEngine != null)
            {
                paintEngine.OnPaintReady -= HandleStarterPaintReady;
                paintEngine.OnPaintCleared -= HandleStarterPaintCleared;
            }
        }

        /// <summary>The surface to paint, freshly built; null when there is nothing to build.</summary>
        public virtual GameObject BuildSurface()
        {
            return null;
        }

        /// <summary>
        /// The guide layer's image at the canvas size: by default a transparent sheet with a faint
        /// border and centre lines (the horizon on a sky face). Null adds no guide.
        /// </summary>
        public virtual Texture2D BuildGuideTexture(int size)
        {
            if (size < 4) return null;
            Color32 line = new Color32(255, 255, 255, 90);
            Color32[] px = new Color32[size * size];
            int w = Mathf.Max(1, size / 256), mid = size / 2;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool edge = x < w || y < w || x >= size - w || y >= size - w;
                    bool centre = Mathf.Abs(x - mid) < w || Mathf.Abs(y - mid) < w;
                    if (edge || centre) px[y * size + x] = line;
                }
            }
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        /// <summary>Runs once the surface is loaded and its layers are in place.</summary>
        protected virtual void OnSurfaceReady()
        {
        }

        /// <summary>
        /// Builds the surface and loads it as the painted model (after asking for the canvas size
        /// when <see cref="askResolution"/> is on and a dialog is wired).
        /// </summary>
        public void RunStarter()
        {
            if (appManager == null || paintEngine == null)
            {
                Report("Not wired up (needs an AppManager and a PaintEngine).", error: true);
                return;
            }
            ResolutionChoiceDialogController dialog = appManager.resolutionDialog;
            if (askResolution && dialog != null)
            {
                dialog.ShowForFreshCanvas(forcedResolution > 0 ? forcedResolution : 1024, px =>
                {
                    forcedResolution = px;
                    LoadSurface();
                });
                return;
            }
            LoadSurface();
        }

        private void LoadSurface()
        {
            GameObject surface = BuildSurface();
            if (surface == null)
            {
                Report("There was no surface to build.", error: true);
                return;
            }
            // Set before the load so the clear the load fires midway does not cancel the setup, and
            // the paint-ready event of this load is the one that runs it.
            pendingSetup = true;
            loaded = false;
            paintEngine.paintResolutionOverride = forcedResolution;
            appManager.LoadRebuiltModel(surface, "");
        }

        private void HandleStarterPaintReady()
        {
            if (!pendingSetup)
            {
                loaded = false;
                return;
            }
            pendingSetup = false;
            StartCoroutine(SetupNextFrame());
        }

        private IEnumerator SetupNextFrame()
        {
            yield return null;
            loaded = true;
            if (layerManager != null)
            {
                // Added with undo off and the history cleared, so the first undo cannot remove them.
                paintEngine.SetUndoRecordingEnabled(false);
                if (addGuideLayer)
                {
                    Vector2Int canvas = paintEngine.GetSubmeshResolution(0);
                    Texture2D guide = BuildGuideTexture(canvas.x > 0 ? canvas.x : forcedResolution);
                    if (guide != null)
                    {
                        if (layerManager.AddLayerWithTexture(guideLayerName, guide, false) < 0)
                            Report("The guide could not be added as a layer; painting without it.", error: true);
                        Destroy(guide);
                    }
                }
                Texture2D blank = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                blank.SetPixels32(new Color32[16]);
                blank.Apply();
                layerManager.AddLayerWithTexture(paintLayerName, blank, false);
                Destroy(blank);
                paintEngine.SetUndoRecordingEnabled(true);
                paintEngine.ClearUndoHistory();
            }
            OnSurfaceReady();
            if (!string.IsNullOrEmpty(readyMessage)) Report(readyMessage);
        }

        private void HandleStarterPaintCleared()
        {
            loaded = false;
        }

        /// <summary>Logs the message under the subclass's name and shows it on the status bar.</summary>
        protected void Report(string message, bool error = false)
        {
            if (error) Debug.LogWarning("[" + GetType().Name + "] " + message);
            else Debug.Log("[" + GetType().Name + "] " + message);
            if (statusBar != null) statusBar.SetStatus(message);
        }
    }
}
