// Stand-in for the Unity engine (UnityEngine.UIElements vector drawing): Painter2D and mesh generation keep their
// settings and accept calls; nothing is drawn.
using System;

namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Bevel, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    /// <summary>Vector drawing API; paths are accepted and discarded.</summary>
    public class Painter2D : IDisposable
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public float miterLimit { get; set; } = 10f;

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Clear() { }
        public void Dispose() { }
    }

    /// <summary>One vertex of a generated mesh.</summary>
    public struct Vertex
    {
        /// <summary>The z of a vertex on the element's plane.</summary>
        public const float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    /// <summary>Where generated vertices and indices go; they are counted and dropped.</summary>
    public class MeshWriteData
    {
        internal MeshWriteData(int vertexCount, int indexCount) { this.vertexCount = vertexCount; this.indexCount = indexCount; }
        public int vertexCount { get; }
        public int indexCount { get; }
        public Rect uvRegion => new Rect(0f, 0f, 1f, 1f);
        public void SetNextVertex(Vertex vertex) { }
        public void SetNextIndex(ushort index) { }
        public void SetAllVertices(Vertex[] vertices) { }
        public void SetAllIndices(ushort[] indices) { }
    }

    /// <summary>Handed to generateVisualContent when an element is repainted.</summary>
    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
    }
}
