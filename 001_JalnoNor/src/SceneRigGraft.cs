using System.Collections.Generic;
using UnityEngine;

// Copies the loaded project's camera and lights into the live capture scene. Copies ride under
// the capture root `Transform`, so rotating the root carries them too. Nothing is written back to
// the user's objects.
public class SceneRigGraft : MonoBehaviour
{
    /// <summary>
    /// Every copy's name starts with this, so grafted objects stand apart from the user's own
    /// objects in the hierarchy.
    /// </summary>
    public const string Prefix = "JalnoNor_";

    public List<GameObject> grafted = new List<GameObject>();
    public int lastCameraCount;
    public int lastLightCount;

    // Recreates camera+light copies under `root` (the capture root's Transform). The copies are
    // kept dormant (`enabled = false`). `camera` is the loaded scene's camera; `lights` are its
    // Light components. Returns the number of grafted objects.
    public int Graft(Transform root, Camera camera, List<Light> lights)
    {
        // Always clears the previous graft first, so repeated calls never stack duplicates, even
        // when `root` is null and nothing new is made.
        Remove();
        lastCameraCount = 0;
        lastLightCount = 0;
        if (root == null) return 0;

        if (camera != null)
        {
            var cameraObject = MakeChild(root, Prefix + "Camera", camera.transform);
            var copy = cameraObject.AddComponent<Camera>();
            CopyCamera(camera, copy);
            copy.enabled = false; // dormant
            grafted.Add(cameraObject);
            lastCameraCount = 1;
        }

        if (lights != null)
        {
            for (int i = 0; i < lights.Count; i++)
            {
                Light source = lights[i];
                if (source == null) continue;
                // Lights are named after their source object, so two sources with the same name
                // give two copies with the same name.
                var lightObject = MakeChild(root, Prefix + source.gameObject.name, source.transform);
                var copy = lightObject.AddComponent<Light>();
                CopyLight(source, copy);
                copy.enabled = false; // dormant
                grafted.Add(lightObject);
                lastLightCount++;
            }
        }

        // Camera plus non-null lights; null entries in `lights` are skipped and not counted.
        return grafted.Count;
    }

    // Destroys previously grafted objects.
    public void Remove()
    {
        for (int i = 0; i < grafted.Count; i++)
        {
            // Immediate destroy so the old copies are gone before a regraft in the same frame;
            // already-destroyed entries read as null and are skipped.
            if (grafted[i] != null) DestroyImmediate(grafted[i]);
        }
        grafted.Clear();
    }

    private static GameObject MakeChild(Transform root, string name, Transform pose)
    {
        // DontSave keeps copies out of saved scenes; they live only for this session.
        var go = new GameObject(name) { hideFlags = HideFlags.DontSave };
        go.transform.SetPositionAndRotation(pose.position, pose.rotation);
        // worldPositionStays = true keeps the source's world pose after parenting, so local pose
        // becomes relative to the root.
        go.transform.SetParent(root, true);
        // Scale is reset after parenting rather than inherited from the source, so copies carry
        // pose only.
        go.transform.localScale = Vector3.one;
        // Inactive as well as component-disabled, so the copies neither render nor light anything.
        go.SetActive(false);
        return go;
    }

    private static void CopyCamera(Camera src, Camera dst)
    {
        dst.orthographic = src.orthographic;
        dst.orthographicSize = src.orthographicSize;
        dst.fieldOfView = src.fieldOfView;
        // Near plane floored at 0.01, so a source with a zero or tiny near plane still gives a
        // usable camera.
        dst.nearClipPlane = Mathf.Max(src.nearClipPlane, 0.01f);
        dst.farClipPlane = src.farClipPlane;
        dst.aspect = src.aspect;
        dst.backgroundColor = src.backgroundColor;
        dst.usePhysicalProperties = src.usePhysicalProperties;
        // Lens fields are copied only in physical mode; otherwise the copy keeps its defaults.
        if (src.usePhysicalProperties)
        {
            dst.sensorSize = src.sensorSize;
            dst.focalLength = src.focalLength;
            dst.lensShift = src.lensShift;
            dst.gateFit = src.gateFit;
        }
    }

    private static void CopyLight(Light src, Light dst)
    {
        dst.type = src.type;
        dst.color = src.color;
        dst.intensity = src.intensity;
        dst.range = src.range;
        dst.spotAngle = src.spotAngle;
        dst.innerSpotAngle = src.innerSpotAngle;
        dst.shadows = src.shadows;
        dst.shadowStrength = src.shadowStrength;
        dst.colorTemperature = src.colorTemperature;
        dst.useColorTemperature = src.useColorTemperature;
    }

    /// <summary>
    /// Disabling the component tears down its copies, so they never outlive it.
    /// </summary>
    private void OnDisable() => Remove();
}
