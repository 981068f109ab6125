using System;
using System.Collections;
using JalnoNor.AssetForge;
using UnityEngine;

namespace JalnoNor.SpherePainter
{
    /// <summary>
    /// Paints a panorama on the inside of a sphere, with the viewer placed inside it.
    /// </summary>
    /// <remarks>
    /// Built on the starter's own helper: the sphere is handed to the starter's build
    /// through <see cref="BuildSurface"/>, and the starter's pipeline turns it into the
    /// loaded model that is painted.
    /// </remarks>
    public class SphericalPainterController : AssetStarterController
    {
        public SphereCanvasBuilder builder;

        /// <summary>
        /// The modal that holds an oversized panorama open rather than resizing it.
        /// </summary>
        public PanoramaFitDialog fitDialog;

        public OrbitCamera orbitCamera;
        public bool enterInteriorOnLoad = true;
        public bool allowInteriorZoom = true;
        public bool allowInteriorGrabDrag = true;
        public bool logCanvasSize = true;

        /// <summary>The source image's pixel size, as opened.</summary>
        public Vector2Int lastSourceSize;

        /// <summary>
        /// The paint layer's pixel size, as read back from the paint engine once the
        /// surface is ready.
        /// </summary>
        public Vector2Int lastCanvasSize;

        private Texture2D panorama;
        private bool loadInFlight;

        protected override void Start()
        {
            // Set before the base Start so the starter's own inspector defaults do not land
            // here.
            guideLayerName = "Panorama Guide";
            paintLayerName = "Paint";
            forcedResolution = 0;
            askResolution = false;
            addGuideLayer = true;
            readyMessage = "Panorama ready - drag to look around, Alt (or Cmd) + scroll to zoom a little in and out, and paint straight onto the image.";

            base.Start();

            // Subscribed after base.Start so paintEngine is already assigned; the matching
            // unsubscribe is in OnDestroy.
            if (paintEngine != null) paintEngine.OnPaintCleared += HandleSphericalPaintCleared;
        }

        protected override void OnDestroy()
        {
            if (paintEngine != null) paintEngine.OnPaintCleared -= HandleSphericalPaintCleared;
            // Released before base.OnDestroy so the texture is gone whatever the base does.
            ReleasePanorama();
            base.OnDestroy();
        }

        // --- opening ------------------------------------------------------

        /// <summary>
        /// Opens a panorama from a chosen file.
        /// </summary>
        public void OpenSphericalPainter()
        {
            if (builder == null || appManager == null || paintEngine == null)
            {
                Report("Panorama: not wired up (needs a SphereCanvasBuilder, an AppManager and a PaintEngine).", error: true);
                return;
            }

            string path = PanoramaImage.PickPath("Choose a Panorama");
            if (path == null)
            {
                Report("No panorama was opened.");
                return;
            }

            // What the decode allows is asked about BEFORE the decode, because an image
            // past it has to be opened resized or not opened at all, and reading a size
            // out of the header is far cheaper than finding out by allocating for it.
            if (PanoramaImage.PeekSize(path, out int w, out int h) &&
                PanoramaImage.SuggestedFitSize(w, h, out int fitW, out int fitH))
            {
                // Past the decodable size even a resized open is refused, since the decode itself
                // would have to allocate at full size.
                if (PanoramaImage.ExceedsDecodableSize(w, h, out string tooBig))
                {
                    Report(tooBig, error: true);
                    return;
                }
                // Nothing has been decoded at this point, so asking first costs nothing.
                if (fitDialog == null)
                {
                    // With no dialog to ask, the image is refused rather than resized without
                    // consent.
                    string limits; PanoramaImage.ExceedsCanvasLimits(w, h, out limits);
                    Report(limits, error: true);
                    return;
                }
                // The open happens only in the callback; Cancel leaves the current panorama and
                // canvas untouched.
                fitDialog.Show(w, h, fitW, fitH, PanoramaImage.CostSentence(fitW, fitH),
                    () => OpenResized(path, fitW, fitH));
            }
            else
            {
                OpenDecoded(path, 0, 0);
            }
        }

        private void OpenResized(string path, int fitW, int fitH) => OpenDecoded(path, fitW, fitH);

        private void OpenDecoded(string path, int fitW, int fitH)
        {
            // Zero for either fit dimension means open at native size.
            bool resize = fitW > 0 && fitH > 0;

            string loadError;
            Texture2D loaded = PanoramaImage.LoadFromPath(path, resize, out loadError);
            if (loaded == null)
            {
                // A null texture with no error text means the user backed out, reported as a plain
                // message, not an error.
                Report(string.IsNullOrEmpty(loadError) ? "No panorama was opened." : loadError,
                    error: !string.IsNullOrEmpty(loadError));
                return;
            }

            // The builder fits a 2:1 equirect, and anything else is refused before the
            // canvas is built rather than stretched.
            string reason;
            if (!PanoramaImage.IsPanoramaAspect(loaded.width, loaded.height))
            {
                string refusal = PanoramaImage.AspectError(loaded.width, loaded.height, path);
                UnityEngine.Object.Destroy(loaded);
                Report(refusal, error: true);
                return;
            }

            if (resize)
            {
                // Only one resize ever happens on this image, at open.
                Texture2D downscaled = PanoramaImage.Downscale(loaded, fitW, fitH);
                int fromW = loaded.width, fromH = loaded.height;
                // The full-size decode is destroyed whether or not the downscale worked, so both
                // paths leave nothing behind.
                UnityEngine.Object.Destroy(loaded);
                if (downscaled == null)
                {
                    Report($"JalnoNor could not resize this panorama to {fitW} x {fitH}. Nothing was opened.", error: true);
                    return;
                }
                loaded = downscaled;
                Report($"Opened at {fitW} x {fitH} (resized once from {fromW} x {fromH}; nothing is resampled from here on).");
            }

            // The app's own limits, applied to the size that will actually be allocated.
            if (!PanoramaImage.FitsMemoryBudget(loaded.width, loaded.height, out reason))
            {
                UnityEngine.Object.Destroy(loaded);
                Report(reason, error: true);
                return;
            }
            if (!string.IsNullOrEmpty(reason)) Report(reason);

            // Every gate passed, so a previously opened panorama is released now.
            ReleasePanorama();
            panorama = loaded;
            lastSourceSize = new Vector2Int(loaded.width, loaded.height);
            lastCanvasSize = Vector2Int.zero;

            // Marks the load so the paint-clear the starter's build fires midway does not release
            // the new panorama.
            loadInFlight = true;
            RunStarter();
        }

        // --- the seams the starter's build calls --------------------------

        public override GameObject BuildSurface()
        {
            // Null tells the starter there is no surface to build.
            if (builder == null || panorama == null) return null;
            return builder.BuildSphere(panorama);
        }

        /// <summary>
        /// A panorama gets no generated guide texture.
        /// </summary>
        public override Texture2D BuildGuideTexture(int size)
        {
            return null;
        }

        protected override void OnSurfaceReady()
        {
            // Cleared here so a later paint clear does release the panorama.
            loadInFlight = false;

            // Read before GoInside and before anything below asks the size back out.
            if (paintEngine != null) lastCanvasSize = paintEngine.GetSubmeshResolution(0);
            if (logCanvasSize)
            {
                // Equal sizes mean the paint layer took the image's pixels unscaled.
                bool match = lastCanvasSize.x == lastSourceSize.x && lastCanvasSize.y == lastSourceSize.y;
                Debug.Log($"[SphericalPainterController] Canvas {lastCanvasSize.x}x{lastCanvasSize.y} " +
                          $"from an image of {lastSourceSize.x}x{lastSourceSize.y} - " +
                          (match ? "MATCH (native size preserved)" : "MISMATCH (the canvas was resized)"));
            }

            GoInside();

            // One more time on the next frame: the model importer can still recentre the
            // canvas after its own pass.
            StartCoroutine(FinishInteriorNextFrame());
        }

        private IEnumerator FinishInteriorNextFrame()
        {
            yield return null;
            // The controller may have been unloaded during the frame waited.
            if (loaded) GoInside();
        }

        /// <summary>
        /// Keeps the sphere at the world origin and tucks the camera inside it.
        /// </summary>
        /// <remarks>
        /// The move uses the bounds' own offset from the origin rather than assuming the
        /// sphere was dead-centre, and does not rescale the canvas.
        /// </remarks>
        public void GoInside()
        {
            GameObject model = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel
                : null;
            if (model == null) return;

            // Subtracting the bounds centre moves the sphere so its centre lands on the origin,
            // wherever it sat, e.g. a centre at (2,0,0) moves the model by (-2,0,0).
            if (TryGetBoundsCenter(model, out Vector3 center))
                model.transform.position -= center;

            if (!enterInteriorOnLoad || orbitCamera == null) return;

            orbitCamera.interiorZoomEnabled = allowInteriorZoom;
            orbitCamera.interiorGrabDrag = allowInteriorGrabDrag;
            // Looked at after the move, so it is where the camera will look.
            Vector3 anchor = TryGetBoundsCenter(model, out Vector3 c) ? c : model.transform.position;
            orbitCamera.EnterInterior(anchor);
        }

        private bool TryGetBoundsCenter(GameObject root, out Vector3 center)
        {
            center = Vector3.zero;
            Renderer[] rends = root.GetComponentsInChildren<Renderer>();
            if (rends == null || rends.Length == 0) return false;
            // Starts from the first renderer's bounds rather than an empty Bounds, which would
            // pull the union toward the origin.
            Bounds b = rends[0].bounds;
            for (int i = 1; i < rends.Length; i++) b.Encapsulate(rends[i].bounds);
            center = b.center;
            return true;
        }

        // --- small accessors kept stable for the runtime tests ------------

        public bool IsSphericalLoaded() => loaded;

        /// <summary>
        /// The erase that fires in the middle of loading must not drop the panorama.
        /// </summary>
        private void HandleSphericalPaintCleared()
        {
            // Something cleared the result, so the interior is no longer the one the
            // user thinks they are in; and the tuning flags mean nothing without one.
            if (orbitCamera != null)
            {
                orbitCamera.ExitInterior();
                orbitCamera.interiorZoomEnabled = false;
                orbitCamera.interiorGrabDrag = false;
            }

            // The camera leaves the interior either way; only the texture is kept during a load.
            if (loadInFlight) return;
            ReleasePanorama();
        }

        /// <summary>
        /// Re-establishes this controller's state for a canvas that came back from a
        /// saved project rather than from <see cref="OpenSphericalPainter"/>.
        /// </summary>
        /// <remarks>
        /// The project's own load has already restored the canvas and its layers. What
        /// it cannot carry is this controller's own state, so that is rebuilt from what
        /// the paint engine reports, and the interior entry is replayed.
        /// </remarks>
        public bool RestoreFromProject()
        {
            GameObject model = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel
                : null;
            if (model == null) return false;

            // Submesh 0 is the panorama surface; with none there is no canvas to restore.
            if (paintEngine == null || paintEngine.GetSubmeshCount() < 1) return false;

            loaded = true;
            lastCanvasSize = paintEngine.GetSubmeshResolution(0);
            // The source image is not kept in a project, so its size is taken to equal the canvas.
            lastSourceSize = lastCanvasSize;

            // Deferred exactly as in OnSurfaceReady, for the reason given there.
            GoInside();
            StartCoroutine(FinishInteriorNextFrame());

            if (logCanvasSize)
                Debug.Log($"[SphericalPainterController] Restored from project at {lastCanvasSize.x}x{lastCanvasSize.y}" +
                          (lastCanvasSize.x == 2 * lastCanvasSize.y ? " (2:1, as an equirect should be)" :
                           " - NOT 2:1, so the saved canvas size did not survive"));
            return true;
        }

        /// <summary>
        /// Destroys the panorama texture this controller holds, if any.
        /// </summary>
        public void ReleasePanorama()
        {
            if (panorama != null)
            {
                UnityEngine.Object.Destroy(panorama);
                panorama = null;
            }
        }
    }
}
