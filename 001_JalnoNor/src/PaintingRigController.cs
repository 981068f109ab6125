/*
 * Switches three brush helper components on while the app is in the Painting state and off in
 * every other state. Initialize must run first: it stores the app manager and engine, subscribes
 * to state changes and applies the current state at once. Helpers left unassigned are created the
 * first time painting starts, and the corrector and solver are then linked into the cursor.
 * OnDestroy removes the subscription.
 */
using UnityEngine;

/// <summary>
/// Controls the painting rig lifecycle based on app state.
/// Auto-enables cursor and brush rotation visualizers when painting starts.
/// </summary>
public class PaintingRigController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public BrushCursor brushCursor;
    public BrushAngleCorrector brushAngleCorrector;
    public BrushRotationSolver brushRotationSolver;

    public void Initialize(AppManager app, PaintEngine engine)
    {
        appManager = app;
        paintEngine = engine;
        appManager.OnStateChanged += HandleStateChanged;
        // Applies the state already current when subscribing, so the rig matches it without
        // waiting for a change.
        HandleStateChanged(appManager.currentState);
    }

    void OnDestroy()
    {
        if (appManager != null)
        {
            // Unsubscribes so the manager's event keeps no reference to this destroyed component.
            appManager.OnStateChanged -= HandleStateChanged;
        }
    }

    void HandleStateChanged(AppManager.AppState state)
    {
        if (state == AppManager.AppState.Painting)
        {
            EnableRig();
        }
        else
        {
            DisableRig();
        }
    }

    void EnableRig()
    {
        if (brushCursor == null)
        {
            GameObject cursorObj = new GameObject("BrushCursor");
            brushCursor = cursorObj.AddComponent<BrushCursor>();
            brushCursor.paintEngine = paintEngine;
        }
        brushCursor.enabled = true;

        if (brushAngleCorrector == null)
        {
            GameObject correctorObj = new GameObject("BrushAngleCorrector");
            brushAngleCorrector = correctorObj.AddComponent<BrushAngleCorrector>();
            brushAngleCorrector.paintEngine = paintEngine;
        }
        brushAngleCorrector.enabled = true;

        if (brushRotationSolver == null)
        {
            // Unlike the other two helpers, an existing solver in the scene is reused, and a found
            // one keeps whatever paintEngine it already had.
            brushRotationSolver = FindObjectOfType<BrushRotationSolver>();
            if (brushRotationSolver == null)
            {
                GameObject solverObj = new GameObject("BrushRotationSolver");
                brushRotationSolver = solverObj.AddComponent<BrushRotationSolver>();
                brushRotationSolver.paintEngine = paintEngine;
            }
        }
        brushRotationSolver.enabled = true;

        // Only empty links are filled, so references set beforehand are kept.
        if (brushCursor.angleCorrector == null)
        {
            brushCursor.angleCorrector = brushAngleCorrector;
        }
        if (brushCursor.rotationSolver == null)
        {
            brushCursor.rotationSolver = brushRotationSolver;
        }
    }

    void DisableRig()
    {
        if (brushCursor != null)
        {
            brushCursor.enabled = false;
        }
        if (brushAngleCorrector != null)
        {
            brushAngleCorrector.enabled = false;
            // Clearing runs on every non-Painting state, including the first one applied by
            // Initialize.
            brushAngleCorrector.ClearCache();
        }
        if (brushRotationSolver != null)
        {
            brushRotationSolver.enabled = false;
            brushRotationSolver.ClearCache();
        }
    }
}
