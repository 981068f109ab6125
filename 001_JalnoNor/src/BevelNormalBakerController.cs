/*
 * A toolbar button triggers the bevel normal bake and is enabled only while the app is in the
 * Painting state. Initialize binds the button, subscribes to state changes and applies the current
 * state at once; BakeNow serves both the button and other callers.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class BevelNormalBakerController : MonoBehaviour
{
    public AppManager appManager;
    public BevelNormalBaker baker;

    Button nbevelBtn;

    public void Initialize(UIDocument doc, AppManager app, BevelNormalBaker bevelBaker)
    {
        appManager = app;
        baker = bevelBaker;

        // Expects a non-null document, since its root is read without a check.
        VisualElement root = doc.rootVisualElement;
        nbevelBtn = root.Q<Button>("nbevel-btn");

        if (nbevelBtn != null)
            nbevelBtn.clicked += OnClicked;

        if (appManager != null)
        {
            appManager.OnStateChanged += HandleStateChanged;
            // Applies the current state right away so the button is correct before any change
            // arrives.
            HandleStateChanged(appManager.currentState);
        }
    }

    void OnDestroy()
    {
        if (appManager != null) appManager.OnStateChanged -= HandleStateChanged;
    }

    void OnClicked()
    {
        BakeNow();
    }

    // Load-panel entry point. Does the same as the N+ toolbar button.
    public void BakeNow()
    {
        if (baker == null)
        {
            Debug.LogWarning("[BevelNormalBakerController] No baker assigned.");
            return;
        }
        Debug.Log("[Toolbar] N+ bake bevel normal map");
        baker.Bake();
    }

    void HandleStateChanged(AppManager.AppState state)
    {
        bool painting = (state == AppManager.AppState.Painting);
        if (nbevelBtn == null) return;
        nbevelBtn.SetEnabled(painting);
        // The style class is toggled together with SetEnabled so the button's look matches its
        // enabled state.
        if (painting) nbevelBtn.RemoveFromClassList("tbtn-disabled");
        else          nbevelBtn.AddToClassList("tbtn-disabled");
    }
}
