/*
 * Creates the gate readout without any scene setup. Before the first scene loads, it makes a
 * persistent object holding a probe and a bars component. Its Update then looks each frame for a
 * suitable UIDocument and hands the first one found to the bars. If none turns up within
 * searchSeconds, it gives up. Once it has handed over or given up, it disables itself.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class ViewportGateBarsBootstrap : MonoBehaviour
{
    public static bool enableHiddenGateBars = true;

    public float searchSeconds = 60f;

    public ViewportGateBars bars;
    public ViewportGateProbe probe;

    private float startedAt = -1f;
    private bool handedOver;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void Install()
    {
        // Setting the static flag false before scene load turns the whole readout off. An existing
        // bootstrap, even an inactive one, also stops a second install.
        if (!enableHiddenGateBars) return;
        if (FindObjectOfType<ViewportGateBarsBootstrap>(true) != null) return;

        GameObject go = new GameObject("ViewportGateBars");
        DontDestroyOnLoad(go);
        go.AddComponent<ViewportGateBarsBootstrap>();
    }

    public void Awake()
    {
        startedAt = Time.unscaledTime;
        probe = gameObject.AddComponent<ViewportGateProbe>();
        bars = gameObject.AddComponent<ViewportGateBars>();
        // The bars are given this probe directly, so Initialize skips its own search for a probe.
        bars.probe = probe;
    }

    public void Update()
    {
        // After the handover, this component has nothing more to do.
        if (handedOver) { enabled = false; return; }

        // Example: with 60 s, this gives up on the first frame more than 60 unscaled seconds after
        // Awake.
        if (Time.unscaledTime - startedAt > searchSeconds)
        {
            Debug.Log("[ViewportGateBars] no UIDocument found; hidden readout stays off.");
            enabled = false;
            return;
        }

        UIDocument document = FindUIDocument();
        if (document == null) return;

        bars.Initialize(document);
        handedOver = true;
    }

    public UIDocument FindUIDocument()
    {
        UIDocument[] docs = FindObjectsOfType<UIDocument>(true);
        UIDocument fallback = null;

        for (int i = 0; i < docs.Length; i++)
        {
            UIDocument doc = docs[i];
            if (doc == null || doc.rootVisualElement == null) continue;

            // A document with "viewport-overlay" wins at once. Otherwise the first document with
            // "app" is kept as a fallback. If neither is found, null is returned.
            if (doc.rootVisualElement.Q("viewport-overlay") != null) return doc;
            if (fallback == null && doc.rootVisualElement.Q("app") != null) fallback = doc;
        }

        return fallback;
    }
}
