/*
 * Builds the icon's paintable square in the scene: a root object holding a face quad with a paint
 * material on a generated base texture and a mesh collider, a four-strip outline and a larger
 * backdrop quad. The last* fields keep the most recently built pieces for other code, such as the
 * preview window reading lastSquareObject. Outline strips and backdrop get PaintSurfaceExclude,
 * and ReapplyDisplayColors pushes the current backdrop and outline colors into their materials.
 */
using UnityEngine;
using JalnoNor.AssetForge;
using JalnoNor.IconBuilder;

public class IconSurfaceBuilder : MonoBehaviour
{
    public Mesh lastMesh;
    public GameObject lastSquareObject;
    public GameObject lastBackdropObject;
    public GameObject lastOutlineObject;
    public Material lastMaterial;
    public float squareSize = 1f;
    /// <summary>
    /// Backdrop edge length as a multiple of squareSize; 1.12 with a size of 1 gives a 1.12 square.
    /// </summary>
    public float backdropScale = 1.12f;
    public float backdropOffset = 0.02f;
    public Color backdropColor = Color.black;
    public string rootName = "Icon";
    public bool faceFlipY = true;
    public Color outlineColor = new Color(0f, 1f, 0f, 1f);
    public float outlineThickness = 0.012f;
    public float outlineOffset = 0.005f;
    public void ReapplyDisplayColors()
    {
        ApplyColorTo(lastBackdropObject, backdropColor);
        ApplyColorTo(lastOutlineObject, outlineColor);
    }
    static void ApplyColorTo(GameObject go, Color color)
    {
        if (go == null) return;
        var renderers = go.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;
            var mat = renderers[i].sharedMaterial;
            if (mat == null) continue;
            // Sets the main color and both common color properties, so whichever one the shader
            // reads gets the new color.
            mat.color = color;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
        }
    }
    public GameObject BuildSurface()
    {
        GameObject root = new GameObject(rootName);
        // Turns the whole root 180 degrees about Y, which also turns the outline and backdrop with
        // the face.
        if (faceFlipY) root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        var mesh = JalnoNor.AssetForge.MeshBuild.MakeZFacingQuad(0f, 0f, 0f, squareSize, squareSize, false);
        mesh.name = "IconSquare";
        lastMesh = mesh;
        var baseTex = QuadMeshFactory.BuildBaseTexture(2048);
        var mat = IconSurfaceMaterial.BuildPaintMaterial(rootName, baseTex);
        lastMaterial = mat;
        var faceObj = new GameObject(rootName);
        lastSquareObject = faceObj;
        faceObj.transform.SetParent(root.transform, false);
        faceObj.AddComponent<MeshFilter>().sharedMesh = mesh;
        faceObj.AddComponent<MeshRenderer>().sharedMaterial = mat;
        // The collider shares the face mesh, so hits line up with the painted surface.
        faceObj.AddComponent<MeshCollider>().sharedMesh = mesh;
        lastOutlineObject = AddOutlineFrame(root);
        lastBackdropObject = AddFlatQuad(root, "Icon Backdrop", squareSize * backdropScale, backdropOffset, backdropColor);
        return root;
    }
    public GameObject AddOutlineFrame(GameObject root)
    {
        var frame = new GameObject("Icon Outline");
        frame.transform.SetParent(root.transform, false);
        float t = outlineThickness;
        float half = squareSize * 0.5f;
        // Top and bottom strips are two thicknesses longer than the square so they cover the
        // corners beside the side strips. With size 1 and thickness 0.012 the top strip spans x
        // from -0.512 to 0.512 and y from 1 to 1.012.
        float longSpan = squareSize + t * 2f;
        AddRect(frame, "Rim Top", 0f, squareSize, longSpan, t);
        AddRect(frame, "Rim Bottom", 0f, -t, longSpan, t);
        AddRect(frame, "Rim Left", -(half + t * 0.5f), 0f, t, squareSize);
        AddRect(frame, "Rim Right", (half + t * 0.5f), 0f, t, squareSize);
        return frame;
    }
    public GameObject AddRect(GameObject parent, string name, float centerX, float baseY, float width, float height)
    {
        // The second argument is the depth offset and the third the bottom edge; x is the strip's
        // center.
        var mesh = JalnoNor.AssetForge.MeshBuild.MakeZFacingQuad(centerX, outlineOffset, baseY, width, height, false);
        mesh.name = name;
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = IconSurfaceMaterial.BuildBackdropMaterial(outlineColor);
        go.AddComponent<PaintSurfaceExclude>();
        return go;
    }
    public GameObject AddFlatQuad(GameObject root, string name, float size, float z, Color color)
    {
        // A negative inset when size exceeds squareSize centers the larger quad; with scale 1.12
        // the inset is -0.06, so the backdrop spans y from -0.06 to 1.06 and x from -0.56 to 0.56.
        float inset = (squareSize - size) * 0.5f;
        var mesh = JalnoNor.AssetForge.MeshBuild.MakeZFacingQuad(0f, z, inset, size, size, false);
        mesh.name = name;
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = IconSurfaceMaterial.BuildBackdropMaterial(color);
        go.AddComponent<PaintSurfaceExclude>();
        return go;
    }
}
