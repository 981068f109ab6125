using UnityEngine;
using UnityEngine.Rendering.Universal;

public class OrientationGizmo : MonoBehaviour
{
    // Dedicated User Layer for the gizmo widget. MUST be removed from the
    // Main Camera's culling mask, otherwise the gizmo appears inside the
    // model view in the center of the screen instead of in its own RenderTexture.
    // Inspector: Tags and Layers > Add User Layer > "OrientationGizmo",
    // then Main Camera > Culling Mask > uncheck that layer.
    public int gizmoLayer = -1;

    // Config.
    public Camera mainCamera;
    public OrbitCamera orbitCamera;
    public Mesh gizmoMesh;
    public Material gizmoMaterial;

    // Runtime composition.
    public GameObject cubeObject;
    public GameObject cameraObject;
    public Camera gizmoCamera;
    public RenderTexture renderTexture;
    public int textureSize = 256;
    public float cameraDistance = 3f;
    public float orthoSize = 0.9f;

    public bool isSetUp;

    // World position for the gizmo cube, far away from the model.
    public Vector3 cubeWorldPosition = new Vector3(0f, 1000f, 0f);

    static Mesh cachedCubeMesh;

    public static int ReferenceMeshLayer() { return LayerMask.NameToLayer("ReferenceMesh"); }

    // Layers that MeshPainter should not raycast against when picking the
    // texture UV: OrientationGizmo (so the unit cube doesn't hit its own mesh)
    // and ReferenceMesh.
    public static int PaintRaycastMask()
    {
        int mask = Physics.DefaultRaycastLayers;
        // Replaces the default mask rather than AND-ing it, so with a gizmo layer set every other
        // layer, including Ignore Raycast, becomes hittable.
        if (GizmoLayerStatic >= 0) mask = ~(1 << GizmoLayerStatic);
        int refLayer = ReferenceMeshLayer();
        if (refLayer >= 0) mask &= ~(1 << refLayer);
        return mask;
    }
    public static int GizmoLayerStatic = -1;

    public void Setup()
    {
        if (isSetUp) return;

        if (mainCamera == null && orbitCamera != null) mainCamera = orbitCamera.GetComponent<Camera>();
        if (mainCamera == null) mainCamera = Camera.main;

        // Stored statically so PaintRaycastMask can exclude the layer without holding a reference
        // to this component.
        GizmoLayerStatic = gizmoLayer;

        if (gizmoLayer < 0)
        {
            Debug.LogWarning("[OrientationGizmo] gizmoLayer is not set (-1). Add a User Layer named 'OrientationGizmo' and remove it from the Main Camera culling mask; the widget will still build but may show the scene.");
        }

        // ---- Gizmo cube ----
        cubeObject = new GameObject("GizmoCube");
        cubeObject.transform.SetParent(transform, false);
        // Set after parenting, because a world position stays put whatever the parent transform
        // is.
        cubeObject.transform.position = cubeWorldPosition;
        cubeObject.transform.rotation = Quaternion.identity;
        if (gizmoLayer >= 0) cubeObject.layer = gizmoLayer;

        var meshFilter = cubeObject.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = gizmoMesh != null ? gizmoMesh : BuiltinCubeMesh();

        var meshRenderer = cubeObject.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = gizmoMaterial != null ? gizmoMaterial : DefaultUnlitMaterial();
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;

        // The collider is what TryPickFace raycasts against; the mesh alone would not be hit.
        var col = cubeObject.AddComponent<BoxCollider>();
        col.size = Vector3.one;

        // ---- Gizmo camera ----
        cameraObject = new GameObject("GizmoCamera");
        cameraObject.transform.SetParent(transform, false);
        if (gizmoLayer >= 0) cameraObject.layer = gizmoLayer;

        gizmoCamera = cameraObject.AddComponent<Camera>();
        gizmoCamera.orthographic = true;
        gizmoCamera.orthographicSize = orthoSize;
        // With no layer set the camera renders everything, which is why the warning above says the
        // scene may show.
        gizmoCamera.cullingMask = gizmoLayer >= 0 ? (1 << gizmoLayer) : ~0;
        gizmoCamera.clearFlags = CameraClearFlags.SolidColor;
        // Fully transparent clear so only the cube shows where the texture is drawn over the UI.
        gizmoCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        gizmoCamera.nearClipPlane = 0.01f;
        // The camera sits cameraDistance back from the cube; 3 + 10 gives a far plane of 13, well
        // past the cube.
        gizmoCamera.farClipPlane = cameraDistance + 10f;
        gizmoCamera.allowHDR = false;
        gizmoCamera.allowMSAA = false;

        // No post-processing or shadows on this camera.
        var gizmoCamData = cameraObject.AddComponent<UniversalAdditionalCameraData>();
        gizmoCamData.renderType = CameraRenderType.Base;
        gizmoCamData.renderPostProcessing = false;
        gizmoCamData.renderShadows = false;

        // ---- Render texture ----
        renderTexture = new RenderTexture(textureSize, textureSize, 24, RenderTextureFormat.ARGB32);
        renderTexture.name = "OrientationGizmoRT";
        renderTexture.Create();
        gizmoCamera.targetTexture = renderTexture;

        isSetUp = true;
    }

    void LateUpdate()
    {
        if (!isSetUp || mainCamera == null || gizmoCamera == null) return;

        // Match main camera orientation only (no translation). Gizmo looks the
        // same direction the main camera does, so the cube shows the same face
        // pointing at the viewer.
        Quaternion rot = mainCamera.transform.rotation;
        gizmoCamera.transform.rotation = rot;
        // Places the camera cameraDistance behind the cube along the main camera's view direction,
        // so it always looks straight at the cube: with the default values it sits at (0, 1000,
        // -3) when the main camera faces +Z.
        gizmoCamera.transform.position = cubeObject.transform.position - rot * Vector3.forward * cameraDistance;
    }

    public RenderTexture GetTexture() { return renderTexture; }

    // Ray from gizmo camera through normalized viewport UV in [0,1].
    // Converted to world normal so the caller can drive the main camera.
    public bool TryPickFace(Vector2 viewportUV, out Vector3 worldNormal)
    {
        worldNormal = Vector3.zero;
        if (!isSetUp || gizmoCamera == null) return false;
        // Viewport coordinates start at the bottom-left corner; callers passing UI coordinates
        // with y pointing down must flip y first.
        Ray ray = gizmoCamera.ViewportPointToRay(new Vector3(viewportUV.x, viewportUV.y, 0f));
        int mask = gizmoLayer >= 0 ? (1 << gizmoLayer) : ~0;
        // The 1000-unit limit is far more than the camera-to-cube distance, so any ray through the
        // cube hits it.
        if (Physics.Raycast(ray, out var hit, 1000f, mask))
        {
            worldNormal = hit.normal.normalized;
            return true;
        }
        return false;
    }

    static Mesh BuiltinCubeMesh()
    {
        // The primitive mesh is shared by all instances, so the temporary object only has to be
        // created once.
        if (cachedCubeMesh != null) return cachedCubeMesh;
        var temp = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cachedCubeMesh = temp.GetComponent<MeshFilter>().sharedMesh;
        // Destroy is deferred to the end of the frame, but the shared mesh stays usable after the
        // temporary object is gone.
        Destroy(temp);
        return cachedCubeMesh;
    }

    static Material DefaultUnlitMaterial()
    {
        // Resources.Load + explicit name first: builtin unlit shaders are often
        // stripped from builds, and without a shader the cube draws nothing.
        var shader = Resources.Load<Shader>("Shaders/GizmoUnlit");
        if (shader == null) shader = Shader.Find("SMP/GizmoUnlit");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            Debug.LogError("[OrientationGizmo] No unlit shader available for the gizmo cube (Resources/Shaders/GizmoUnlit missing AND the builtin fallbacks were stripped). The widget will be invisible. Ensure Assets/Resources/Shaders/GizmoUnlit.shader exists.");
            return null;
        }
        return new Material(shader) { color = new Color(0.55f, 0.6f, 0.7f, 1f) };
    }
}
