using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Skybox;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Turns an external image into the app's skybox. Two forms are supported, both using Unity's built-in
/// skybox shaders:
///   - ONE image = a panorama, projected as latitude/longitude ("Skybox/Panoramic");
///   - SIX images = one per cube face ("Skybox/6 Sided"), matched to faces by their file names.
/// Before installing, this class remembers the render settings it found (skybox material, ambient mode,
/// default reflection mode and resolution, and the camera's clear flags) and, in lightFromEnvironment mode,
/// switches the scene's ambient lighting and default reflections to that skybox. The background can be
/// hidden independently to see the lit model against a plain clear colour.
/// </summary>
public class SkyboxBackgroundController : MonoBehaviour
{
	public Camera viewCamera;
	public StatusBarController statusBar;

	// Whether ambient light and default reflections come from this environment (on by default).
	public bool lightFromEnvironment = true;
	// Whether the environment is visible behind the model. Off paints the solid clear colour instead.
	public bool backgroundVisible = true;

	// Rotation spins the sampled environment about Y; exposure scales its brightness.
	public float exposure = 1f;
	public float rotationDegrees;

	// Resolution used for the reflection probe and the default reflections.
	public int reflectionResolution = 512;

	public EnvironmentReflectionProbe reflectionProbe;

	// The material this class owns once an environment is installed.
	public Material skyboxMaterial;
	public bool active;
	public bool isCubeFaces;
	// Name of what's installed.
	public string currentName = "";

	private bool saved;
	private Material savedSkybox;
	private AmbientMode savedAmbientMode;
	private DefaultReflectionMode savedReflectionMode;
	private int savedReflectionResolution;
	private CameraClearFlags savedClearFlags;
	private bool savedClearFlagsValid;

	private readonly List<Texture2D> ownedTextures = new List<Texture2D>();

	public event Action OnChanged;

	// Material slot per face, in Face order.
	private static readonly string[] FaceSlotNames = { "_UpTex", "_DownTex", "_FrontTex", "_BackTex", "_LeftTex", "_RightTex" };

	// Each face's known file-name tokens, in Face order.
	private static readonly string[][] FaceTokens =
	{
		new[] { "skyboxup", "posy", "top", "up", "py", "yp" },
		new[] { "skyboxdn", "negy", "bottom", "down", "bot", "dn", "ny", "ym" },
		new[] { "skyboxft", "front", "posz", "frnt", "fwd", "ft", "fr", "pz", "zp" },
		new[] { "skyboxbk", "back", "negz", "rear", "bk", "nz", "zm" },
		new[] { "skyboxlf", "left", "negx", "lft", "lf", "nx", "xm" },
		new[] { "skyboxrt", "right", "posx", "rgt", "rt", "px", "xp" }
	};

	public enum Face
	{
		Up = 0,
		Down = 1,
		Front = 2,
		Back = 3,
		Left = 4,
		Right = 5
	}

	// PICK -------------------------------------------------------------------------------------------

	// One native picker; several files means six cube faces, one file a panorama (or a face with siblings).
	public void ChooseSkybox()
	{
		ExtensionFilter[] filters = ImageFileExtensions.Filters("Skybox Images");
		string start = ImageDialogFolder.Start();
		IList<ItemWithStream> items = NativeDialogs.OpenFilePanel(
			"Choose Environment (one panorama, or six cube faces)", start, filters, true);
		// A cancelled dialog or an empty first item ends here without touching the installed
		// environment.
		if (items == null || items.Count == 0 || !items[0].HasData)
			return;
		var paths = new List<string>();
		for (int i = 0; i < items.Count; i++)
			if (items[i] != null && items[i].HasData && !string.IsNullOrEmpty(items[i].Name))
				paths.Add(items[i].Name);
		ApplyFromPaths(paths);
	}

	public void ApplyFromPaths(List<string> paths)
	{
		if (paths == null || paths.Count == 0)
			return;
		// Six or more files are matched by name; extra files only compete for a face, the longest
		// token wins per face.
		if (paths.Count >= 6)
		{
			string[] six;
			if (TryMatchSixFaces(paths, out six)) { ApplyCubeFaces(six, BaseNameOf(paths[0])); return; }
			Report("Environment: could not tell which file is which cube face - name them like "
				+ "_up/_dn/_ft/_bk/_lf/_rt (or PY/NY/... ).", true);
			return;
		}
		if (paths.Count == 1)
		{
			string[] six;
			// A single file that names a face pulls in its five siblings from the same folder;
			// only when that fails is it treated as a panorama.
			if (TryGatherSiblingFaces(paths[0], out six)) { ApplyCubeFaces(six, BaseNameOf(paths[0])); return; }
			ApplyPanorama(paths[0]);                       // one equirectangular image to a sphere
			return;
		}
		string[] gathered;
		// Two to five files cannot form a cube themselves, so only the first file's siblings are
		// tried.
		if (TryGatherSiblingFaces(paths[0], out gathered)) { ApplyCubeFaces(gathered, BaseNameOf(paths[0])); return; }
		Report("Environment: pick ONE panorama image, or SIX cube-face images.", true);
	}

	// FORM 1: a single equirectangular panorama image - "Skybox/Panoramic" does the sphere projection
	// itself. A panorama's left and right edges are the same direction, so U repeats rather than clamps.
	public void ApplyPanorama(string path)
	{
		Texture2D tex = LoadEnvironmentTexture(path);
		if (tex == null)
			return;
		if (ApplyPanoramaTexture(tex, BaseNameOf(path), true))
			Report("Environment: panorama '" + currentName + "'.", false);
	}

	// Builds and installs the panorama material from a texture the caller already obtained.
	// takeOwnership controls whether this class destroys the passed texture when it's replaced later.
	// Returns true only if the material was actually installed - a null texture or a missing shader
	// returns false.
	public bool ApplyPanoramaTexture(Texture2D tex, string displayName, bool takeOwnership)
	{
		if (tex == null)
			return false;
		tex.wrapModeU = TextureWrapMode.Repeat;   // X: longitude wraps 360 degrees
		tex.wrapModeV = TextureWrapMode.Clamp;    // Y: latitude doesn't wrap - poles stay poles

		Shader panoramic = Shader.Find("Skybox/Panoramic");
		if (panoramic == null)
		{
			Report("Environment: the 'Skybox/Panoramic' shader is missing from this build.", true);
			// Only an owned texture is destroyed here; a borrowed one stays with the caller.
			if (takeOwnership)
				UnityEngine.Object.Destroy(tex);
			return false;
		}
		var mat = new Material(panoramic);
		mat.SetTexture("_MainTex", tex);
		mat.SetColor("_Tint", new Color(0.5f, 0.5f, 0.5f, 0.5f));   // the built-in default tint
		mat.SetFloat("_Mapping", 1f);                                // 1 = Latitude-Longitude Layout
		mat.EnableKeyword("_MAPPING_LATITUDE_LONGITUDE_LAYOUT");
		mat.DisableKeyword("_MAPPING_6_FRAMES_LAYOUT");
		mat.SetFloat("_ImageType", 0f);                              // 0 = 360 degrees
		mat.SetFloat("_Layout", 0f);                                 // 0 = No Transformation

		isCubeFaces = false;
		// A borrowed texture is left out of ownedTextures so DisposeOwned never destroys it.
		InstallMaterial(mat, takeOwnership ? new[] { tex } : new Texture2D[0], displayName);
		return true;
	}

	// FORM 2: six cube-face images, one per Skybox/6 Sided slot, in Face order
	// (Up, Down, Front, Back, Left, Right) - the order TryMatchSixFaces builds.
	public void ApplyCubeFaces(string[] facePathsInOrder, string baseName)
	{
		if (facePathsInOrder == null || facePathsInOrder.Length != 6)
		{
			Report("Environment: need exactly six face images.", true);
			return;
		}

		Shader sixSided = Shader.Find("Skybox/6 Sided");
		if (sixSided == null)
		{
			Report("Environment: the 'Skybox/6 Sided' shader is missing from this build.", true);
			return;
		}

		var textures = new Texture2D[6];
		for (int i = 0; i < 6; i++)
		{
			textures[i] = LoadEnvironmentTexture(facePathsInOrder[i]);
			if (textures[i] == null)
			{
				// Any failure aborts the whole set - free the faces already loaded.
				for (int j = 0; j < i; j++)
					if (textures[j] != null)
						UnityEngine.Object.Destroy(textures[j]);
				return;
			}
			textures[i].wrapMode = TextureWrapMode.Clamp;   // no seams bleeding in from the opposite edge
		}

		var mat = new Material(sixSided);
		mat.SetColor("_Tint", new Color(0.5f, 0.5f, 0.5f, 0.5f));   // the built-in default tint
		for (int i = 0; i < 6; i++)
			mat.SetTexture(FaceSlotNames[i], textures[i]);

		isCubeFaces = true;
		InstallMaterial(mat, textures, baseName);
		Report("Environment: six-face cube '" + currentName + "'.", false);
	}

	// SHARED (MATERIAL + RENDER SETTINGS) -------------------------------------------------------------

	// Swaps in the new skybox: save the scene's render settings once, dispose the previous
	// skybox's textures and material, assign the new one, and apply the current material
	// parameters, background visibility and lighting.
	private void InstallMaterial(Material mat, Texture2D[] textures, string name)
	{
		// Saving must precede any change, and only the first install saves, so a second
		// environment never records the first one's settings as the originals.
		SaveRenderStateOnce();
		// Previous textures are destroyed before the new ones are added, since both live in the
		// same list.
		DisposeOwned();
		if (skyboxMaterial != null)
			Destroy(skyboxMaterial);

		skyboxMaterial = mat;
		for (int i = 0; i < textures.Length; i++)
			if (textures[i] != null)
				ownedTextures.Add(textures[i]);

		// The material parameters are set after the assignment, so exposure and rotation carried
		// over from the last environment apply to the new one too.
		RenderSettings.skybox = mat;
		active = true;
		currentName = string.IsNullOrEmpty(name) ? "environment" : name;
		ApplyMaterialParams();
		ApplyBackgroundVisible();
		ApplyLightFromEnvironment();
		EnvironmentStateLog.Dump("after installing environment '" + currentName + "'");
		if (OnChanged != null)
			OnChanged();
	}

	// Puts back exactly what SaveRenderStateOnce captured, including the camera's clear flags.
	public void RemoveSkybox()
	{
		if (!active)
		{
			Report("Environment: nothing is set.", false);
			return;
		}
		// When nothing was saved the render settings are left alone and only owned resources are
		// freed.
		if (saved)
		{
			RenderSettings.skybox = savedSkybox;
			RenderSettings.ambientMode = savedAmbientMode;
			if (reflectionProbe != null)
				reflectionProbe.Release();
			RenderSettings.defaultReflectionMode = savedReflectionMode;
			RenderSettings.defaultReflectionResolution = savedReflectionResolution;
			if (viewCamera != null && savedClearFlagsValid)
				viewCamera.clearFlags = savedClearFlags;
			// Clearing saved lets the next install capture the restored settings afresh.
			saved = false;
		}
		DisposeOwned();
		if (skyboxMaterial != null)
		{
			Destroy(skyboxMaterial);
			skyboxMaterial = null;
		}
		// Ambient lighting was built from the removed skybox, so it is rebuilt from the restored
		// settings.
		DynamicGI.UpdateEnvironment();
		active = false;
		currentName = "";
		Report("Environment removed.", false);
		if (OnChanged != null)
			OnChanged();
	}

	// TOGGLES
	// Lets the environment light the model independent of whether it is drawn as the background.
	public void SetLightFromEnvironment(bool on)
	{
		lightFromEnvironment = on;
		// With nothing installed only the flag is stored; InstallMaterial applies it later.
		if (active)
		{
			ApplyLightFromEnvironment();
			if (OnChanged != null)
				OnChanged();
		}
	}

	// Hides or shows the environment without discarding it.
	public void SetBackgroundVisible(bool on)
	{
		backgroundVisible = on;
		if (active)
		{
			ApplyBackgroundVisible();
			if (OnChanged != null)
				OnChanged();
		}
	}

	// MATERIAL PARAMETERS (Exposure / Rotation) ---------------------------------------------------

	public void SetExposure(float value)
	{
		// Negative exposure is clamped to 0, which renders the environment black.
		exposure = Mathf.Max(0f, value);
		if (skyboxMaterial != null)
		{
			skyboxMaterial.SetFloat("_Exposure", exposure);
			if (lightFromEnvironment)
			{
				// Ambient light is sampled from the environment, not read live - rebuild it when the
				// exposure changes or the lit model's brightness won't match what's on screen.
				DynamicGI.UpdateEnvironment();
				RefreshReflectionProbe();
			}
		}
	}

	public void SetRotation(float degrees)
	{
		// Mathf.Repeat keeps the angle in [0, 360): -90 becomes 270 and 450 becomes 90.
		rotationDegrees = Mathf.Repeat(degrees, 360f);
		if (skyboxMaterial != null)
		{
			skyboxMaterial.SetFloat("_Rotation", rotationDegrees);
			if (lightFromEnvironment)
			{
				DynamicGI.UpdateEnvironment();
				RefreshReflectionProbe();
			}
		}
	}

	private void ApplyMaterialParams()
	{
		if (skyboxMaterial == null)
			return;
		// The same clamp and wrap as the setters, since the public fields can be set directly.
		skyboxMaterial.SetFloat("_Exposure", Mathf.Max(0f, exposure));
		skyboxMaterial.SetFloat("_Rotation", Mathf.Repeat(rotationDegrees, 360f));
	}

	private void ApplyBackgroundVisible()
	{
		if (viewCamera == null)
			return;
		viewCamera.clearFlags = backgroundVisible ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
	}

	// On: ambient light and default reflections come from the skybox. Off: the saved settings come back,
	// so the environment stays visible as the background while contributing nothing to the model itself.
	private void ApplyLightFromEnvironment()
	{
		if (lightFromEnvironment)
		{
			RenderSettings.ambientMode = AmbientMode.Skybox;
			RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
			// The resolution is rounded to a power of two and kept within 16..1024: 600 becomes
			// 512, 3000 becomes 1024, 10 becomes 16.
			RenderSettings.defaultReflectionResolution = Mathf.Clamp(
				Mathf.ClosestPowerOfTwo(reflectionResolution), 16, 1024);
			DynamicGI.UpdateEnvironment();
			RefreshReflectionProbe();
		}
		else
		{
			if (saved)
			{
				// Release the live bake before the defaults come back so the next enable rebakes from
				// the environment's current exposure/rotation.
				if (reflectionProbe != null)
					reflectionProbe.Release();
				RenderSettings.ambientMode = savedAmbientMode;
				RenderSettings.defaultReflectionMode = savedReflectionMode;
				RenderSettings.defaultReflectionResolution = savedReflectionResolution;
			}
			// Runs even when nothing was saved, so ambient lighting is rebuilt from the current
			// settings either way.
			DynamicGI.UpdateEnvironment();
		}
	}

	// Rebakes the reflection probe from the current skybox. Only meaningful while lightFromEnvironment is on.
	public void RefreshReflectionProbe()
	{
		if (!lightFromEnvironment)
		{
			Debug.Log("[SkyboxBackgroundController] RefreshReflectionProbe SKIPPED: lightFromEnvironment is off, "
				+ "so the environment lights nothing.");
			return;
		}
		if (reflectionProbe == null)
		{
			// The probe is created on first use and lives on this GameObject.
			reflectionProbe = gameObject.AddComponent<EnvironmentReflectionProbe>();
			reflectionProbe.resolution = reflectionResolution;
		}
		// The resolution is reapplied every time, so changes to reflectionResolution reach an
		// existing probe.
		reflectionProbe.resolution = reflectionResolution;
		reflectionProbe.Refresh();
	}

	// SAVE / DISPOSE ------------------------------------------------------------------------------------

	// Captures the render settings as they were when this class first replaced them, so they can be
	// restored exactly.
	private void SaveRenderStateOnce()
	{
		if (saved)
			return;
		savedSkybox = RenderSettings.skybox;
		savedAmbientMode = RenderSettings.ambientMode;
		savedReflectionMode = RenderSettings.defaultReflectionMode;
		savedReflectionResolution = RenderSettings.defaultReflectionResolution;
		// Without a camera the clear flags are not saved, and RemoveSkybox leaves them as they
		// are.
		if (viewCamera != null)
		{
			savedClearFlags = viewCamera.clearFlags;
			savedClearFlagsValid = true;
		}
		saved = true;
	}

	private void DisposeOwned()
	{
		for (int i = 0; i < ownedTextures.Count; i++)
			if (ownedTextures[i] != null)
				UnityEngine.Object.Destroy(ownedTextures[i]);
		ownedTextures.Clear();
	}

	/// <summary>
	/// Render settings are not restored here; only owned textures and the material are freed.
	/// </summary>
	private void OnDestroy()
	{
		DisposeOwned();
		if (skyboxMaterial != null)
			Destroy(skyboxMaterial);
	}

	// TEXTURE LOADING ------------------------------------------------------------------------------------

	// Loads through the app's ImageFileLoader.
	public Texture2D LoadEnvironmentTexture(string path)
	{
		if (string.IsNullOrEmpty(path) || !File.Exists(path))
		{
			Report("Environment: file not found - " + path, true);
			return null;
		}
		return LoadLdrTexture(path);
	}

	private Texture2D LoadLdrTexture(string path)
	{
		try
		{
			// Any exception from the loader is logged and turned into a null, so callers only need
			// to check for null.
			Texture2D tex = ImageFileLoader.Load(path, false, true);
			if (tex == null)
			{
				ImageLoadAlert.Failure(path);
				return null;
			}
			tex.filterMode = FilterMode.Bilinear;
			return tex;
		}
		catch (Exception ex)
		{
			Debug.LogError("[SkyboxBackgroundController] Load failed: " + ex.Message);
			return null;
		}
	}


	// NAMING + SIBLING FACE PICKING --------------------------------------------------------------------

	private static string BaseNameOf(string path)
	{
		string name = Path.GetFileNameWithoutExtension(path);
		// A path with no file name falls back to the same default InstallMaterial uses.
		return string.IsNullOrEmpty(name) ? "environment" : name;
	}

	// Scores how specifically a file name matches a face's tokens: the longest matching token wins.
	// Returns 0 when no token matches.
	private static int ClassifyFace(string fileName, out Face face)
	{
		face = Face.Up;
		string name = Path.GetFileNameWithoutExtension(fileName);
		if (string.IsNullOrEmpty(name))
			return 0;
		name = name.ToLowerInvariant();

		int bestLength = 0;
		for (int f = 0; f < FaceTokens.Length; f++)
		{
			string[] tokens = FaceTokens[f];
			for (int t = 0; t < tokens.Length; t++)
			{
				// Longest token wins so that "skyboxup" beats "up", and "front" beats "ft" or
				// "fr"; on equal length the earlier face in Face order keeps the match.
				if (name.Contains(tokens[t]) && tokens[t].Length > bestLength)
				{
					bestLength = tokens[t].Length;
					face = (Face)f;
				}
			}
		}
		return bestLength;
	}

	// Assigns each path to the face it names best; succeeds only when all six faces are filled.
	private static bool TryMatchSixFaces(List<string> paths, out string[] six)
	{
		six = new string[6];
		var bestScores = new int[6];
		for (int i = 0; i < paths.Count; i++)
		{
			Face face;
			int score = ClassifyFace(paths[i], out face);
			if (score == 0)
				continue;
			int slot = (int)face;
			// A later path replaces an earlier one only with a strictly longer token, so among
			// equal scores the first path listed keeps the slot.
			if (score > bestScores[slot])
			{
				bestScores[slot] = score;
				six[slot] = paths[i];
			}
		}
		// Any face left empty fails the whole match, even when all six paths were supplied.
		for (int i = 0; i < 6; i++)
			if (string.IsNullOrEmpty(six[i]))
				return false;
		return true;
	}

	// From one face file, looks for the other five beside it (same folder, same extension).
	private static bool TryGatherSiblingFaces(string oneFacePath, out string[] six)
	{
		six = null;
		Face face;
		if (ClassifyFace(oneFacePath, out face) == 0)
			return false;
		string folder = Path.GetDirectoryName(oneFacePath);
		if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
			return false;
		string extension = Path.GetExtension(oneFacePath);
		string[] files;
		try
		{
			// Only files with the same extension are searched, so a set mixing image formats is
			// not found this way.
			files = Directory.GetFiles(folder, "*" + extension);
		}
		catch (Exception)
		{
			return false;
		}
		// Every file in the folder with that extension competes, so unrelated files with face-like
		// names can take a slot.
		return TryMatchSixFaces(new List<string>(files), out six);
	}

	private void Report(string message, bool isError)
	{
		if (isError)
			Debug.LogWarning("[SkyboxBackgroundController] " + message);
		else
			Debug.Log("[SkyboxBackgroundController] " + message);
		if (statusBar != null)
			statusBar.SetStatus(message);
	}
}

/// <summary>
/// Paints a sky on the inside of a cube: builds the cube, centres it on the origin, puts the camera inside
/// and aims it at the front face. Also carries the reference cube and the horizon painter.
/// </summary>
public class SkyboxController : JalnoNor.AssetForge.AssetStarterController
{
    public SkyboxCubeBuilder builder;
    public SkyboxInteriorView interiorView;
    public SkyboxPlatformDialog platformDialog;
    public int presetIndex;
    public SkyboxReferenceCube referenceCube;
    public SkyHorizonPainter horizonPainter;

    protected override void Start()
    {
        guideLayerName = "Sky Guide";
        paintLayerName = "Paint";
        forcedResolution = 1024;
        readyMessage = "Skybox ready - drag to look around and paint the sky on all six sides.";
        base.Start();
        // Clearing the paint also leaves the interior view and removes the reference cube.
        if (this.paintEngine != null)
            this.paintEngine.OnPaintCleared += HandleSkyboxPaintCleared;
    }

    protected override void OnDestroy()
    {
        // Unsubscribed before base.OnDestroy, while paintEngine is still reachable.
        if (this.paintEngine != null)
            this.paintEngine.OnPaintCleared -= HandleSkyboxPaintCleared;
        base.OnDestroy();
    }

    // Asks which platform the skybox is for; without a dialog the saved preset is used.
    public void OpenSkybox()
    {
        if (this.builder == null)
        {
            Report("Skybox: not wired up (needs a SkyboxCubeBuilder).", true);
            return;
        }
        if (this.platformDialog != null)
            this.platformDialog.Show(RunStarterWithPreset);
        else
            RunStarterWithPreset(UserPreferences.GetSkyboxPreset(0));
    }

    public void RunStarterWithPreset(int preset)
    {
        // The preset is clamped first, so an out-of-range saved value still picks a valid canvas
        // resolution.
        this.presetIndex = JalnoNor.Skybox.SkyboxMap.ClampPresetIndex(preset);
        // The canvas resolution follows the preset.
        this.forcedResolution = JalnoNor.Skybox.SkyboxMap.PresetCanvasResolution(this.presetIndex);
        // forcedResolution must be set before RunStarter, which builds the canvas.
        this.RunStarter();
    }

    public override GameObject BuildSurface()
    {
        if (this.builder == null)
            return null;
        return this.builder.BuildCube();
    }

    protected override void OnSurfaceReady()
    {
        // The cube is viewed from the inside.
        GameObject surface = this.appManager != null && this.appManager.modelImporter != null
            ? this.appManager.modelImporter.currentModel : null;
        // Centre the painted cube on the origin, so the camera orbits its centre.
        Vector3 cubeCenter;
        if (surface != null && TryGetBoundsCenter(surface, out cubeCenter))
            surface.transform.position -= cubeCenter;
        if (this.interiorView != null)
            this.interiorView.EnterSkyboxView(surface);
        // Day until the user picks otherwise.
        if (this.horizonPainter != null)
            this.horizonPainter.ApplyDay();
        // Clamp the face textures and aim now, and again a frame later once the cube has settled.
        ClampFaceTextureEdges(surface);
        AimAtNorth(surface);
        StartCoroutine(FinishInteriorNextFrame(surface));
    }

    // Turns the interior camera to look at the cube's front face.
    public void AimAtNorth(GameObject root)
    {
        if (root == null || this.interiorView == null || this.interiorView.orbitCamera == null)
            return;
        // The front face is found by the name of the CubeFace.Front value, so renaming the face
        // objects breaks aiming.
        Transform front = FindChildNamed(root.transform, JalnoNor.AssetForge.CubeFace.Front.ToString());
        if (front == null)
            return;
        Vector3 pivot;
        if (!TryGetBoundsCenter(root, out pivot))
            pivot = root.transform.position;
        Renderer r = front.GetComponent<Renderer>();
        // The renderer's bounds centre is used when there is one, since the face's pivot may not
        // be at its middle.
        Vector3 toNorth = (r != null ? r.bounds.center : front.position) - pivot;
        // A face whose centre sits on the pivot gives no direction, so the camera is left alone.
        if (toNorth.sqrMagnitude < 1e-6f)
            return;
        toNorth.Normalize();
        // Atan2(x, z) gives yaw from +Z: a face along +X gives 90, along -Z gives 180.
        float yaw = Mathf.Atan2(toNorth.x, toNorth.z) * Mathf.Rad2Deg;
        // Pitch stays 0: straight ahead.
        this.interiorView.orbitCamera.SetYawPitch(yaw, 0f);
    }

    // Depth-first search for a transform with the given name, the root included.
    private static Transform FindChildNamed(Transform root, string name)
    {
        if (root == null)
            return null;
        if (root.name == name)
            return root;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindChildNamed(root.GetChild(i), name);
            if (found != null)
                return found;
        }
        return null;
    }

    // Sets every texture on the cube's materials to clamp, so face edges don't wrap into visible seams.
    public void ClampFaceTextureEdges(GameObject root)
    {
        if (root == null)
            return;
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
        {
            Material[] materials = renderer.sharedMaterials;
            if (materials == null)
                continue;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null)
                    continue;
                int[] propertyIds = materials[i].GetTexturePropertyNameIDs();
                for (int p = 0; p < propertyIds.Length; p++)
                {
                    Texture texture = materials[i].GetTexture(propertyIds[p]);
                    if (texture != null)
                        texture.wrapMode = TextureWrapMode.Clamp;
                }
            }
        }
    }

    private IEnumerator FinishInteriorNextFrame(GameObject root)
    {
        yield return null;
        ClampFaceTextureEdges(root);
        AimAtNorth(root);
    }

    // Centre of the combined renderer bounds under root; false when there are no renderers.
    private bool TryGetBoundsCenter(GameObject root, out Vector3 center)
    {
        center = Vector3.zero;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
        if (renderers == null || renderers.Length == 0)
            return false;
        // Bounds start from the first renderer rather than an empty Bounds, so the origin is not
        // pulled into the union.
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);
        center = bounds.center;
        return true;
    }

    public bool IsSkyboxLoaded()
    {
        return this.loaded;
    }

    private void HandleSkyboxPaintCleared()
    {
        if (this.interiorView != null)
            this.interiorView.ExitSkyboxView();
        if (this.referenceCube != null)
            this.referenceCube.RemoveReference();
    }
}
