/*
 * Turns the current front photo mesh into a solid model and hands it to the paint flow. Solidify
 * checks CanSolidify and closes the mesh through PhotoMeshSolidGeometry. It wraps the result in a
 * new GameObject with renderer and collider, keeps a copy of the source photo, sets pendingSetup,
 * and loads the object through AppManager.LoadRebuiltModel. The paint engine's OnPaintReady then
 * drives FinishNextFrame, which adds the photo as a layer, frees the copy, clears running, opens
 * the UV rebake flow and raises OnSolidified. The running flag blocks a second conversion until
 * that handshake ends or the watchdog in CanSolidify releases it.
 */
using System;
using System.Collections;
using UnityEngine;
using XDPaint;

namespace JalnoNor.PBR
{
    // Owns a solidification end to end: closed mesh -> load it through the
    // rebuilt-model path -> once painting is ready, the photo goes down as a
    // layer and the UV rebake flow opens.
    public class PhotoMeshSolidifier : MonoBehaviour
    {
        public PhotoMeshBuilder meshBuilder;
        public AppManager appManager;
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public StatusBarController statusBar;
        public UVUnwrapController uvUnwrapController;

        /// <summary>
        /// Raised at the end of FinishNextFrame in every branch, including those that reported an
        /// error.
        /// </summary>
        public event Action OnSolidified;

        /// <summary>
        /// The solid mesh and material from the latest conversion; FreePrevious destroys them when
        /// the next conversion starts or this component is destroyed.
        /// </summary>
        private Mesh lastSolid;
        private Material lastMaterial;
        /// <summary>
        /// Set just before loading; the first HandlePaintReady afterwards consumes it, and later
        /// ready events are ignored.
        /// </summary>
        private bool pendingSetup;
        private Texture2D pendingAlbedo;
        private bool running;
        private float runningSince;
        /// <summary>
        /// Seconds of Time.realtimeSinceStartup after which a running conversion counts as stale.
        /// </summary>
        private const float RunningStaleSeconds = 20f;

        public bool CanSolidify()
        {
            // Watchdog: if a conversion was claimed but no paint handshake ever
            // arrived, release it after a grace period so the feature does not
            // stay blocked.
            if (running && Time.realtimeSinceStartup - runningSince > RunningStaleSeconds)
            {
                Debug.LogWarning("[PhotoMeshSolid] The previous conversion never reported back (the paint handshake did not arrive). Releasing Convert To Solid.");
                running = false;
                pendingSetup = false;
            }
            if (running) return false;
            if (meshBuilder == null || !meshBuilder.HasMesh() || meshBuilder.GetLastMesh() == null) return false;
            return appManager != null && paintEngine != null;
        }

        public void Solidify()
        {
            // Returns without a message while running; the stale watchdog therefore releases the
            // flag only through a separate CanSolidify call.
            if (running) return;
            if (!CanSolidify())
            {
                Report("Generate a photo mesh first.", true);
                return;
            }

            Mesh front = meshBuilder.GetLastMesh();
            int gw = meshBuilder.lastGridWidth;
            int gh = meshBuilder.lastGridHeight;
            float depthScale = meshBuilder.GetEffectiveDepthScale();
            Mesh solid = PhotoMeshSolidGeometry.Build(front, gw, gh, depthScale);
            if (solid == null)
            {
                Report("JalnoNor could not close that mesh into a solid. Generate it again and retry.", true);
                return;
            }

            // Claimed only after Build succeeded, so a failed close leaves the feature available.
            running = true;
            runningSince = Time.realtimeSinceStartup;
            Material material = QuadMeshFactory.BuildMaterial();
            GameObject go = new GameObject("Photo Mesh Solid");
            go.AddComponent<MeshFilter>().sharedMesh = solid;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            MeshCollider collider = go.AddComponent<MeshCollider>();
            collider.sharedMesh = solid;

            // Runs after the new mesh and material exist and just before they replace the tracked
            // pair.
            FreePrevious();
            lastSolid = solid;
            lastMaterial = material;

            // Subscribing and setting pendingSetup come before LoadRebuiltModel, so an
            // OnPaintReady raised during or after the load finds the setup armed.
            EnsureSubscribed();
            pendingSetup = true;
            // This copy is owned here and destroyed after FinishNextFrame uses it; a null copy is
            // reported there.
            pendingAlbedo = CopyPhoto(meshBuilder.sourcePhoto);
            paintEngine.paintResolutionOverride = meshBuilder.paintResolution;
            appManager.LoadRebuiltModel(go, "");
            // The triangle count reads only submesh 0, which is the only submesh Build creates.
            Debug.Log($"[PhotoMeshSolid] Closed {gw}x{gh} sheet at depth scale {depthScale:F3} -> {solid.vertexCount} vertices, {solid.GetIndexCount(0) / 3} triangles.");
        }

        // Re-subscribed at use rather than once at Awake; the removal first
        // keeps a repeated subscription from doubling up.
        private void EnsureSubscribed()
        {
            if (paintEngine == null) return;
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintReady += HandlePaintReady;
        }

        private void OnDisable()
        {
            if (paintEngine != null) paintEngine.OnPaintReady -= HandlePaintReady;
        }

        private void HandlePaintReady()
        {
            // Ready events from loads that did not come through Solidify pass through untouched.
            if (!pendingSetup) return;
            pendingSetup = false;
            StartCoroutine(FinishNextFrame());
        }

        private IEnumerator FinishNextFrame()
        {
            // One frame of slack after the ready event before touching layers.
            yield return null;
            if (layerManager == null)
            {
                Report("Solid built, but the photo could not be applied - no layer system.", true);
            }
            else if (pendingAlbedo != null)
            {
                // The photo is added with undo recording off and the history
                // cleared, so undo cannot remove it.
                paintEngine.SetUndoRecordingEnabled(false);
                // A negative index means the layer was not added.
                int index = layerManager.AddLayerWithTexture("Photo", pendingAlbedo, false);
                paintEngine.SetUndoRecordingEnabled(true);
                paintEngine.ClearUndoHistory();
                if (index < 0)
                    Report("Solid built, but the photo layer could not be added - the paint canvas was not ready.", true);
            }
            else
            {
                Report("Solid built, but the photo was gone by the time it was applied.", true);
            }
            // The photo copy is freed in every branch once the layer step is over.
            DestroyIfSet(pendingAlbedo);
            pendingAlbedo = null;
            // A further frame passes before running is cleared and the rebake flow starts.
            yield return null;

            running = false;
            if (uvUnwrapController != null)
            {
                Report("Solid built. Choose where to save the rebaked model.", false);
                uvUnwrapController.BeginFlow();
            }
            else
            {
                Report("Solid built, but the UV rebake is not available - use Meshes > Rebuild UVs... to finish it.", true);
            }
            if (OnSolidified != null) OnSolidified();
        }

        private Texture2D CopyPhoto(Texture2D src)
        {
            if (src == null) return null;
            try
            {
                // GetPixels32 throws when the source is not CPU-readable; that lands in the catch
                // and yields null.
                Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name };
                copy.wrapMode = TextureWrapMode.Clamp;
                copy.filterMode = FilterMode.Bilinear;
                copy.SetPixels32(src.GetPixels32());
                copy.Apply(false);
                return copy;
            }
            catch (Exception e)
            {
                Report("JalnoNor could not read that photo to paint it on. Details: " + e.Message, true);
                return null;
            }
        }

        private static void DestroyIfSet(UnityEngine.Object o)
        {
            if (o != null) UnityEngine.Object.Destroy(o);
        }

        private void FreePrevious()
        {
            if (lastSolid != null) { Destroy(lastSolid); lastSolid = null; }
            if (lastMaterial != null)
            {
                // The material's main texture is destroyed along with it.
                if (lastMaterial.mainTexture != null) Destroy(lastMaterial.mainTexture);
                Destroy(lastMaterial);
                lastMaterial = null;
            }
        }

        private void OnDestroy()
        {
            FreePrevious();
            // Covers a photo copy still pending because the ready event never came.
            DestroyIfSet(pendingAlbedo);
        }

        private void Report(string message, bool isError)
        {
            // Status-bar only, no modal.
            if (isError) Debug.LogWarning("[PhotoMeshSolid] " + message);
            else Debug.Log("[PhotoMeshSolid] " + message);
            // Every message also goes to the log, as a warning when isError is set.
            if (statusBar != null) statusBar.SetStatus(message);
        }
    }
}
