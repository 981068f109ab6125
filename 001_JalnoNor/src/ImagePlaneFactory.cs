using UnityEngine;

/// <summary>Builds a flat, paintable quad showing an image at its aspect ratio (1 unit tall).</summary>
public static class ImagePlaneFactory
{
    public static GameObject Build(Texture2D image, string objectName)
    {
        if (image == null) return null;
        float aspect = image.height > 0 ? (float)image.width / image.height : 1f;
        float hw = aspect * 0.5f;
        Mesh mesh = new Mesh { name = objectName + " plane" };
        mesh.vertices = new[] { new Vector3(hw, 0f, 0f), new Vector3(-hw, 0f, 0f), new Vector3(-hw, 1f, 0f), new Vector3(hw, 1f, 0f) };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        // Faces +Z, toward OrbitCamera.SetFrontView, with U running left to right there.
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        GameObject go = new GameObject(string.IsNullOrEmpty(objectName) ? "Image" : objectName);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        Material mat = new Material(Shader.Find("Standard")) { name = go.name };
        mat.SetTexture("_MainTex", image);
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }
}
