/*
 * Gathers the reasons the 3D viewport may ignore camera or paint input, as a fixed list of
 * seventeen ViewportGate entries. Each entry is clear, blocking, or unknown, where unknown means
 * its data source could not be read. BuildGates fills the list once, in a fixed order. Update
 * tracks how long the right and middle buttons have been held. Evaluate, run on demand, clears
 * every gate, finds any missing scene objects, sets the camera gates and then the paint gates, and
 * counts how many are blocking. LogReport prints the latest result of Evaluate.
 */
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using XDPaint;

/// <summary>
/// Each instance holds one diagnostic condition: a fixed code, title and scope, plus per-evaluation
/// state that Clear, Set and SetUnknown overwrite.
/// </summary>
public class ViewportGate
{
    public bool   blocking;
    public bool   unknown;
    public string code   = "";
    public string title  = "";
    public ViewportGateScope scope  = ViewportGateScope.Both;
    public string detail = "";

    public ViewportGate(string gateCode, string gateTitle, ViewportGateScope gateScope)
    {
        code  = gateCode;
        title = gateTitle;
        scope = gateScope;
    }

    public void Clear()
    {
        blocking = false;
        unknown  = false;
        detail   = "";
    }

    public void Set(bool isBlocking, string why)
    {
        blocking = isBlocking;
        // Set always clears unknown, and SetUnknown always clears blocking, so the two flags are
        // never both true.
        unknown  = false;
        detail   = why;
    }

    public void SetUnknown(string why)
    {
        blocking = false;
        unknown  = true;
        detail   = why;
    }
}

public class ViewportGateProbe : MonoBehaviour
{
    public List<ViewportGate> gates = new List<ViewportGate>();

    public OrbitCamera     orbit;
    public PaintEngine     paintEngine;
    public PaintingRigController paintingRig;
    public AppManager      appManager;
    public float stuckButtonSeconds = 4f;
    /// <summary>
    /// A mask of ~0 means every layer is included in the paint raycast.
    /// </summary>
    public int   hitRaycastMask     = ~0;
    public float hitRaycastDistance = 1000f;
    public int   blockingCount;

    /// <summary>
    /// These direct references point into gates, so the Evaluate methods can set each gate without
    /// searching the list.
    /// </summary>
    private ViewportGate gINI, gBLK, gDEV, gCAM, gVPT, gOUI, gLAT, gLCK, gSPL, gQTX, gZOM, gNAV, gENG, gRIG, gHIT, gLAY, gSUB;

    private bool  built;
    /// <summary>
    /// -1 means the button is not currently held. Otherwise the value is the unscaled time when the
    /// press began.
    /// </summary>
    private float rightHeldSince = -1f;
    private float middleHeldSince = -1f;

    /// <summary>
    /// This is how many frames OrbitCamera's diagFrame may lag Time.frameCount before its
    /// diagnostic fields count as stale.
    /// </summary>
    public int staleFrameSlack = 3;

    public void Awake() { BuildGates(); }

    public void BuildGates()
    {
        // Runs only once, so later calls keep the list and the gX references in agreement.
        // Evaluate also calls this, so it works before Awake.
        if (built) return;
        built = true;

        gates.Clear();
        // List order sets the bar order within each column and the line order in LogReport.
        gates.Add(gINI = new ViewportGate("INI", "OrbitCamera not initialized (no target)",            ViewportGateScope.Camera));
        gates.Add(gBLK = new ViewportGate("BLK", "blockInput - another mode owns the mouse",            ViewportGateScope.Camera));
        gates.Add(gDEV = new ViewportGate("DEV", "No pointer device (no Mouse, no Pen)",                ViewportGateScope.Both));
        gates.Add(gCAM = new ViewportGate("CAM", "No Camera component on the OrbitCamera object",       ViewportGateScope.Both));
        gates.Add(gVPT = new ViewportGate("VPT", "Pointer outside the camera viewport rect",            ViewportGateScope.Both));
        gates.Add(gOUI = new ViewportGate("OUI", "EventSystem says the pointer is over UI",             ViewportGateScope.Both));
        gates.Add(gLAT = new ViewportGate("LAT", "Stuck right/middle button (barrel latch)",           ViewportGateScope.Both));
        gates.Add(gLCK = new ViewportGate("LCK", "rotationLocked - the Lock button is on",              ViewportGateScope.Camera));
        gates.Add(gSPL = new ViewportGate("SPL", "suppressPlainLeftRotate / suppressRightLook",         ViewportGateScope.Camera));
        gates.Add(gQTX = new ViewportGate("QTX", "Quick Texture mode owns the left button",             ViewportGateScope.Camera));
        gates.Add(gZOM = new ViewportGate("ZOM", "Scroll will not zoom (blockZoom / intent)",           ViewportGateScope.Camera));
        gates.Add(gNAV = new ViewportGate("NAV", "Navigation owns the pointer (Alt/Cmd, rotate, recenter)", ViewportGateScope.Paint));
        gates.Add(gENG = new ViewportGate("ENG", "PaintEngine.isPainting false - no paintable model",    ViewportGateScope.Paint));
        gates.Add(gRIG = new ViewportGate("RIG", "Paint rig off - app is not in the Painting state",    ViewportGateScope.Paint));
        gates.Add(gHIT = new ViewportGate("HIT", "Paint ray hits nothing (no collider / wrong layer)",   ViewportGateScope.Paint));
        gates.Add(gLAY = new ViewportGate("LAY", "Active layer is hidden",                              ViewportGateScope.Paint));
        gates.Add(gSUB = new ViewportGate("SUB", "Submesh is locked or hidden",                         ViewportGateScope.Paint));
    }

    /// <summary>
    /// Hold times are only tracked while this component's Update runs. Calling Evaluate alone never
    /// advances them.
    /// </summary>
    public void Update() { TrackStuckButtons(); }

    public void ResolveReferences()
    {
        // Finds objects lazily, including inactive ones, on each Evaluate. Once a field is set, it
        // is not searched for again.
        if (orbit == null)        orbit        = FindObjectOfType<OrbitCamera>(true);
        if (paintEngine == null)  paintEngine  = FindObjectOfType<PaintEngine>(true);
        if (paintingRig == null)  paintingRig  = FindObjectOfType<PaintingRigController>(true);
        if (appManager == null)   appManager   = FindObjectOfType<AppManager>(true);
    }

    public void TrackStuckButtons()
    {
        // The start time is set only on the first held frame and is reset on release.
        if (PointerInput.IsRightPressed()) { if (rightHeldSince < 0f) rightHeldSince = Time.unscaledTime; }
        else rightHeldSince = -1f;

        if (PointerInput.IsMiddlePressed()) { if (middleHeldSince < 0f) middleHeldSince = Time.unscaledTime; }
        else middleHeldSince = -1f;
    }

    public bool StuckButtonDetected()
    {
        float now = Time.unscaledTime;
        // Example with 4 s: right pressed at t = 10 gives 4.5 > 4 at t = 14.5, which is stuck. At
        // t = 13.9 it is not.
        if (rightHeldSince >= 0f && now - rightHeldSince > stuckButtonSeconds) return true;
        if (middleHeldSince >= 0f && now - middleHeldSince > stuckButtonSeconds) return true;
        return false;
    }

    public void Evaluate()
    {
        BuildGates();
        ResolveReferences();

        // Every gate is reset before any is set, so a gate left untouched by the branches below
        // reads as clear, not as its last state.
        for (int i = 0; i < gates.Count; i++) gates[i].Clear();

        EvaluateCameraGates();
        EvaluatePaintGates();

        blockingCount = 0;
        // Unknown gates are never counted.
        for (int i = 0; i < gates.Count; i++) if (gates[i].blocking) blockingCount++;
    }

    private void EvaluateCameraGates()
    {
        if (orbit == null)
        {
            gINI.SetUnknown("no OrbitCamera in scene");
            gBLK.SetUnknown("no OrbitCamera in scene");
            gCAM.SetUnknown("no OrbitCamera in scene");
            gVPT.SetUnknown("no OrbitCamera in scene");
            // With no OrbitCamera, this is the only camera-side gate still read, straight from the
            // EventSystem.
            gOUI.Set(EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(), "read directly from EventSystem");
            gLCK.SetUnknown("no OrbitCamera in scene");
            gSPL.SetUnknown("no OrbitCamera in scene");
            gQTX.SetUnknown("no OrbitCamera in scene");
            gZOM.SetUnknown("no OrbitCamera in scene");
        }
        else
        {
            // Example: frameCount 100 with diagFrame 96 lags by 4, which is more than the slack of
            // 3, so the data is stale. A diagFrame below 0 is also stale.
            bool updated = orbit.isActiveAndEnabled
                && orbit.diagFrame >= 0 && Time.frameCount - orbit.diagFrame <= staleFrameSlack;

            if (!updated)
            {
                // Only INI is blocking here. The other diagnostic-field gates become unknown
                // rather than trusting stale values.
                gINI.Set(true, "OrbitCamera.LateUpdate is not running (stale diagFrame " + orbit.diagFrame + " vs " + Time.frameCount + ")");
                gBLK.SetUnknown("LateUpdate not running");
                gCAM.SetUnknown("LateUpdate not running");
                gVPT.SetUnknown("LateUpdate not running");
                gOUI.SetUnknown("LateUpdate not running");
            }
            else
            {
                gINI.Set(!orbit.diagInitialized, "initialized && target != null = " + orbit.diagInitialized);
                gBLK.Set(orbit.blockInput, "blockInput = " + orbit.blockInput);
                gCAM.Set(orbit.diagCamera == null, "GetComponent<Camera>() = " + (orbit.diagCamera == null ? "null" : orbit.diagCamera.name));
                gVPT.Set(!orbit.diagInViewport, "pointer " + orbit.diagPointerPos + " inViewport = " + orbit.diagInViewport);
                // Over-UI only blocks inside the viewport. A pointer outside the viewport is
                // reported by VPT alone.
                gOUI.Set(orbit.diagOverUI && orbit.diagInViewport, "IsPointerOverGameObject = " + orbit.diagOverUI);
            }

            // These four read plain OrbitCamera fields, so they are set whether or not the
            // diagnostic data is stale.
            gLCK.Set(orbit.rotationLocked, "rotationLocked = " + orbit.rotationLocked);
            gSPL.Set(orbit.suppressPlainLeftRotate || orbit.suppressRightLook,
                     "suppressPlainLeftRotate = " + orbit.suppressPlainLeftRotate + ", suppressRightLook = " + orbit.suppressRightLook);
            gQTX.Set(orbit.quickTexture != null && orbit.quickTexture.quickTextureActive,
                     "quickTextureActive = " + (orbit.quickTexture != null && orbit.quickTexture.quickTextureActive));
            gZOM.Set(orbit.blockZoom || !orbit.diagScrollZooms,
                     "blockZoom = " + orbit.blockZoom + ", scrollZooms = " + orbit.diagScrollZooms);
        }

        // The device and stuck-button gates do not depend on OrbitCamera, so they are set in every
        // case.
        gDEV.Set(!PointerInput.HasDevice(), "Mouse.current = " + (UnityEngine.InputSystem.Mouse.current == null ? "null" : "ok")
            + ", Pen.current = " + (UnityEngine.InputSystem.Pen.current == null ? "null" : "ok"));

        // The detail shows each button's current hold time to one decimal, and 0.0 when it is not
        // held.
        gLAT.Set(StuckButtonDetected(), "right held " + HeldFor(rightHeldSince).ToString("0.0") + "s, middle held " + HeldFor(middleHeldSince).ToString("0.0") + "s");
    }

    private void EvaluatePaintGates()
    {
        if (orbit != null)
        {
            // Any one of the navigation flags or a held navigation modifier makes this gate
            // blocking.
            gNAV.Set(orbit.paintSuppressedByNav || orbit.isRotating || orbit.isRecentering || PointerInput.NavModifierHeld(),
                     "paintSuppressedByNav = " + orbit.paintSuppressedByNav + ", isRotating = " + orbit.isRotating
                     + ", isRecentering = " + orbit.isRecentering + ", owned = " + orbit.diagOwnedAction);
        }
        else gNAV.SetUnknown("no OrbitCamera in scene");

        if (paintEngine == null)
        {
            gENG.SetUnknown("no PaintEngine in scene");
            gHIT.SetUnknown("no PaintEngine in scene");
            gLAY.SetUnknown("no PaintEngine in scene");
            gSUB.SetUnknown("no PaintEngine in scene");
        }
        else
        {
            gENG.Set(!paintEngine.isPainting, "isPainting = " + paintEngine.isPainting);

            // LAY is unknown when there is no hiddenLayerGate. Otherwise it mirrors IsBlocking.
            if (paintEngine.hiddenLayerGate == null) gLAY.SetUnknown("hiddenLayerGate not wired");
            else gLAY.Set(paintEngine.hiddenLayerGate.IsBlocking(), "enforce = " + paintEngine.hiddenLayerGate.enforce);

            // This is reached only with a non-null paintEngine, which EvaluateRaycastGates uses
            // without checking.
            EvaluateRaycastGates();
        }

        // These two returns are safe only because RIG is the last gate set here.
        if (paintingRig == null) { gRIG.SetUnknown("no PaintingRigController in scene"); return; }
        if (appManager == null)  { gRIG.SetUnknown("no AppManager in scene"); return; }

        // Blocking whenever the app state is anything other than Painting.
        bool offInPainting = appManager.currentState != AppManager.AppState.Painting;
        gRIG.Set(offInPainting, "AppManager.currentState = " + appManager.currentState);
    }

    private void EvaluateRaycastGates()
    {
        // Casts from the OrbitCamera's own camera when known. Otherwise it uses Camera.main.
        Camera cam = orbit != null && orbit.diagCamera != null ? orbit.diagCamera : Camera.main;
        if (cam == null)
        {
            gHIT.SetUnknown("no camera to cast from");
            gSUB.SetUnknown("no camera to cast from");
            return;
        }

        Vector2 pos = PointerInput.Position();
        Ray ray = cam.ScreenPointToRay(pos);

        RaycastHit hit;
        bool didHit = paintEngine.PaintRaycast(ray, hitRaycastDistance, hitRaycastMask, out hit);
        // A miss only blocks while painting is on, so a disabled engine is reported by ENG rather
        // than also by HIT.
        gHIT.Set(paintEngine.isPainting && !didHit, didHit ? "hit " + hit.collider.name : "ray from " + pos + " hit nothing");

        // SUB is marked clear, not unknown, when there is no hit or no PaintManager to test.
        if (!didHit) { gSUB.Set(false, "no hit to test"); return; }

        PaintManager pm = hit.collider.GetComponentInParent<PaintManager>();
        if (pm == null) { gSUB.Set(false, "hit " + hit.collider.name + " has no PaintManager"); return; }

        gSUB.Set(paintEngine.IsSubmeshPaintBlocked(pm), "submesh of " + pm.name);
    }

    private float HeldFor(float since) { return since < 0f ? 0f : Time.unscaledTime - since; }

    public void LogReport()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("[ViewportGate] ").Append(blockingCount).Append(" gate(s) blocking\n");
        for (int i = 0; i < gates.Count; i++)
        {
            ViewportGate g = gates[i];
            // In the log, "?" marks unknown, "X" blocking and "." clear, with unknown checked
            // first.
            string mark = g.unknown ? "?" : g.blocking ? "X" : ".";
            sb.Append("  ").Append(mark).Append(' ').Append(g.code).Append("  ").Append(g.title)
              .Append("  [").Append(g.scope).Append(']');
            sb.Append("  ").Append(g.detail).Append('\n');
        }
        Debug.Log(sb.ToString());
    }
}
