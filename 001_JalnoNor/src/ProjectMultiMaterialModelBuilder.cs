using System.IO;
using UnityEngine;

/// <summary>
/// Loads a single multi-material OBJ (with its sibling .mtl) and stages it as
/// one part under a new root.
/// </summary>
public static class ProjectMultiMaterialModelBuilder
{
    private const string LogPrefix = "[ProjectMultiMaterialModelBuilder]";

    /// <summary>
    /// Loads <paramref name="objPath"/> and returns a staged root holding the
    /// loaded content as a single sub-part. A right-handed OBJ is loaded with
    /// right-handed axis conversion, any other without conversion. Returns
    /// null when the file is missing or the loader produces nothing.
    /// </summary>
    public static GameObject Build(string objPath, string rootName, bool rightHandedObj)
    {
        if (string.IsNullOrEmpty(objPath) || !File.Exists(objPath))
        {
            Debug.LogWarning($"{LogPrefix} Missing rebuilt file: {objPath}");
            return null;
        }

        FastObjImporter.AxisConversion axisConversion = rightHandedObj
            ? FastObjImporter.AxisConversion.FlipX
            : FastObjImporter.AxisConversion.None;
        GameObject part = FastObjImporter.Load(objPath, null, false, axisConversion, false);
        if (part == null)
        {
            // The root is created only after a part has loaded, so no empty root is ever left
            // behind here.
            Debug.LogWarning($"{LogPrefix} The loader returned nothing for: {objPath}");
            return null;
        }

        GameObject root = new GameObject(string.IsNullOrEmpty(rootName) ? "RebuiltModel" : rootName);
        // With no root name the part takes the OBJ's file name without extension, e.g. "model.obj"
        // -> "model".
        part.name = string.IsNullOrEmpty(rootName) ? Path.GetFileNameWithoutExtension(objPath) : rootName;
        part.transform.SetParent(root.transform, false);
        part.transform.localPosition = Vector3.zero;
        part.transform.localRotation = Quaternion.identity;
        part.transform.localScale = Vector3.one;

        return root;
    }
}
