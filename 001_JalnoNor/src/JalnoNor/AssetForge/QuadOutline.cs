using UnityEngine;

namespace JalnoNor.AssetForge
{
    /// <summary>Draws a closed line around a quad, as a child that is never painted.</summary>
    public static class QuadOutline
    {
        /// <summary>
        /// Adds a child of <paramref name="parent"/> carrying a looped line through the four
        /// corners (given in the parent's local space).
        /// </summary>
        public static void AddBorder(GameObject parent, Vector3 c0, Vector3 c1, Vector3 c2, Vector3 c3,
            Color color, float width, string name)
        {
            if (parent == null) return;
            GameObject go = new GameObject(string.IsNullOrEmpty(name) ? "Outline" : name);
            go.transform.SetParent(parent.transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = 4;
            line.SetPositions(new[] { c0, c1, c2, c3 });
            line.startWidth = line.endWidth = width;
            line.startColor = line.endColor = color;
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            Material mat = new Material(shader) { name = go.name, color = color };
            line.sharedMaterial = mat;
            go.AddComponent<PaintSurfaceExclude>();
        }
    }
}
