/*
 * Exports the current retopo mesh to an OBJ file chosen in a native save dialog. It first finds
 * the mesh builder, either directly or through the tool controller, and refuses to continue when
 * there are no faces. It then passes the tool's normalOffset to RetopoObjWriter as the lift to
 * bake in. The outcome is reported both to the Unity log and to the status bar.
 */
using TriLibCore.SFB;
using UnityEngine;

public class RetopoExporter : MonoBehaviour
{
    public RetopoToolController retopoTool;
    public RetopoMeshBuilder builder;
    public StatusBarController statusBar;

    public string defaultFileName = "retopo";

    public bool HasMesh
    {
        get
        {
            RetopoMeshBuilder b = ResolveBuilder();
            // Returns false when no builder can be found.
            return b != null && b.FaceCount > 0;
        }
    }

    public void ExportObj()
    {
        RetopoMeshBuilder b = ResolveBuilder();
        if (b == null || b.FaceCount == 0)
        {
            Report("Nothing to export yet - build at least one retopo face first.", true);
            return;
        }

        ItemWithStream saved = NativeDialogs.SaveFilePanel("Export Retopo Mesh", "",
                                                           defaultFileName, "obj");
        // If the dialog is cancelled, the method returns quietly without any status message.
        if (saved == null || !saved.HasData) return;

        string path = SaveFileExtension.Ensure(saved.Name, "obj");

        // Without a tool controller the lift is 0.
        float lift = retopoTool != null ? retopoTool.normalOffset : 0f;
        bool ok = RetopoObjWriter.Write(b, lift, path);
        if (!ok)
        {
            Report("Retopo export failed - " + RetopoObjWriter.LastError, true);
            return;
        }

        // The triangle and quad counts come from the writer's static fields, which the Write call
        // just above set.
        Report("Retopo exported: " + b.VertexCount + " points, "
               + RetopoObjWriter.LastTriangleCount + " tris, "
               + RetopoObjWriter.LastQuadCount + " quads. The lift ("
               + lift.ToString("0.000") + ") is baked into the file.", false);
    }

    private RetopoMeshBuilder ResolveBuilder()
    {
        if (builder != null) return builder;
        // Falls back to the tool's builder and stores it in the field for later calls. The result
        // stays null if neither reference is set.
        if (retopoTool != null) builder = retopoTool.builder;
        return builder;
    }

    private void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[RetopoExporter] " + message);
        else Debug.Log("[RetopoExporter] " + message);

        if (statusBar != null) statusBar.SetStatus(message);
    }
}
