using System.Collections;
using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR;
using JalnoNor.SpherePainter;
using UnityEngine;

/// <summary>
/// The model's own state in the project file: the names of the model and its parts, which avatar
/// or starter it is, and each part's transparency and base material.
/// </summary>
public partial class ProjectManager
{
    [Tooltip("Parts made transparent, saved and restored with the project (optional).")]
    public ModelOpacityController modelOpacity;
    [Tooltip("Each part's base material, saved and restored with the project (optional).")]
    public SubmeshBaseMaterialController baseMaterials;
    [Tooltip("Re-marks a reopened Polytoria avatar (optional).")]
    public PolytoriaAvatarController polytoriaAvatar;
    [Tooltip("Re-marks a reopened Roblox avatar (optional).")]
    public RobloxAvatarController robloxAvatar;
    [Tooltip("Re-marks a reopened Roblox R15 avatar (optional).")]
    public RobloxR15AvatarController robloxR15Avatar;
    [Tooltip("Re-enters a reopened spherical painting (optional).")]
    public SphericalPainterController sphericalPainter;

    /// <summary>The source model of the open project, which its rebuilt model has no file of; kept
    /// for the next save so the model keeps its name.</summary>
    private string openedSourcePath = "";

    /// <summary>Rebuilds the model from the project's part OBJs under the names it was saved with:
    /// the model after its source file (else the project), each part and its material after the
    /// submesh's name, so parts are found and exports named as before. Of a "Source" save each part
    /// gets a blank texture of its own saved size, which its canvas takes.</summary>
    private static GameObject BuildNamedModel(string dir, List<string> baseNames, ProjectData data)
    {
        List<string> paths = baseNames.ConvertAll(b => ProjectPaths.SubmeshObjPathNamed(dir, b));
        string model = Path.GetFileNameWithoutExtension(data.sourceModelFileName);
        GameObject root = ProjectMeshIO.BuildModelFromObjPaths(paths, data.submeshDisplayNames,
            string.IsNullOrEmpty(model) ? data.projectName : model);
        if (root == null) return null;
        int i = 0;
        foreach (Transform part in root.transform)
        {
            Renderer r = part.GetComponent<Renderer>();
            if (r != null && r.sharedMaterial != null) r.sharedMaterial.name = part.name;
            if (r != null) ImportedMaterialFactory.ApplyColorTexture(r.sharedMaterial, SourceBlank(dir, baseNames[i], data));
            i++;
        }
        return root;
    }

    /// <summary>Of a "Source" save, a blank texture of the part's own saved size (its first layer
    /// PNG's), else of the saved canvas size; null for a save at a chosen resolution.</summary>
    private static Texture2D SourceBlank(string dir, string baseName, ProjectData data)
    {
        if (data.paintResolution != 0) return null;
        string png = ProjectPaths.LayerPngPathNamed(dir, baseName, 0);
        Texture2D saved = File.Exists(png) ? ImageFileLoader.Load(png, false, false) : null;
        int w = saved != null ? saved.width : data.canvasWidth, h = saved != null ? saved.height : data.canvasHeight;
        if (saved != null) Object.Destroy(saved);
        return w > 0 && h > 0 ? new Texture2D(w, h) : null;
    }

    /// <summary>Writes the avatar or starter kind and each part's transparency and base material.</summary>
    private void WritePartState(ProjectData data)
    {
        if (polytoriaAvatar != null && polytoriaAvatar.IsPolytoriaAvatarLoaded()) data.avatarKind = "polytoria";
        else if (robloxAvatar != null && robloxAvatar.IsRobloxAvatarLoaded()) data.avatarKind = "roblox";
        else if (robloxR15Avatar != null && robloxR15Avatar.IsR15AvatarLoaded()) data.avatarKind = "robloxr15";
        if (sphericalPainter != null && sphericalPainter.IsSphericalLoaded()) data.starterKind = "spherical";

        if (modelOpacity != null) data.transparentSubmeshes.AddRange(modelOpacity.TransparentIndices());
        if (baseMaterials == null) return;
        foreach (int s in baseMaterials.TrackedIndices())
        {
            BaseMaterialValues v = baseMaterials.PeekValues(s);
            data.baseMatIndices.Add(s);
            data.baseMatAlbedo.Add(v.albedo);
            data.baseMatMetallic.Add(v.metallic);
            data.baseMatRough.Add(v.rough);
            data.baseMatAO.Add(v.ao);
            data.baseMatHeight.Add(v.height);
        }
    }

    /// <summary>Puts back each part's transparency and base material, and the avatar or starter
    /// the project was saved as.</summary>
    private void RestorePartState(ProjectData data)
    {
        openedSourcePath = data.sourceModelPath;
        if (modelOpacity != null) modelOpacity.RestoreTransparentSet(data.transparentSubmeshes);
        if (baseMaterials != null)
        {
            for (int i = 0; i < data.baseMatIndices.Count; i++)
            {
                baseMaterials.SetValues(data.baseMatIndices[i], new BaseMaterialValues
                {
                    albedo = data.baseMatAlbedo[i],
                    metallic = data.baseMatMetallic[i],
                    rough = data.baseMatRough[i],
                    ao = data.baseMatAO[i],
                    height = data.baseMatHeight[i]
                });
            }
        }

        StartCoroutine(RestoreKindNextFrame(data.avatarKind, data.starterKind));
    }

    /// <summary>Re-marks the avatar or starter a frame after the paint surface is ready: each of
    /// them drops its mark on that event for a model it did not open itself.</summary>
    private IEnumerator RestoreKindNextFrame(string avatarKind, string starterKind)
    {
        yield return null;
        if (avatarKind == "polytoria" && polytoriaAvatar != null) polytoriaAvatar.RestoreFromProject();
        else if (avatarKind == "roblox" && robloxAvatar != null) robloxAvatar.RestoreFromProject();
        else if (avatarKind == "robloxr15" && robloxR15Avatar != null) robloxR15Avatar.RestoreFromProject();
        if (starterKind == "spherical" && sphericalPainter != null) sphericalPainter.RestoreFromProject();
    }
}
