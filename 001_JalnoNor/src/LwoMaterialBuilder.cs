using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// LwoMaterialBuilder: one material per surface. A surface's clip reference resolves
/// to a still image used as its colour texture; each surface gets its own material.
/// </summary>
public static class LwoMaterialBuilder {
	private const string LogPrefix = "[LwoMaterialBuilder]";

	/// <summary>
	/// Textures that could not be decoded during a Build; summarized at its end.
	/// </summary>
	private static readonly List<string> unreadableTextures = new List<string>();

	public static Material[] Build(LwoDocument doc, List<string> surfaceNames, string lwoPath,
		bool importTextures, Dictionary<int, Texture2D> textureCache) {
		// A lone clip colours the model only when no surface names a clip and at most one surface
		// exists; with no surfaces, at most one tag.
		bool allowSingleClipFallback = importTextures && SingleClipFallbackAllowed(doc);

		var materials = new Material[surfaceNames.Count];
		// The list is static, so it is cleared at the start and end of each Build to keep one
		// call's failures out of another's summary.
		unreadableTextures.Clear();
		for (int i = 0; i < surfaceNames.Count; i++) {
			var material = CreateDefaultMaterial();
			material.name = surfaceNames[i];
			materials[i] = material;

			if (!importTextures) {
				continue;
			}

			LwoSurface surface = doc.FindSurface(surfaceNames[i]);
			int clipIndex = surface != null ? surface.clipIndex : -1;
			if (clipIndex < 0 && allowSingleClipFallback) {
				clipIndex = doc.clips[0].index;
			}
			if (clipIndex < 0) {
				continue;
			}

			Texture2D texture;
			// Failed loads are cached as null too, so a missing clip is tried once per import and
			// not once per surface.
			if (!textureCache.TryGetValue(clipIndex, out texture)) {
				texture = LoadClipTexture(doc, clipIndex, lwoPath);
				textureCache[clipIndex] = texture;
			}

			ImportedMaterialFactory.ApplyColorTexture(material, texture);
		}
		ImageLoadAlert.Summary("Some textures in this model could not be read", unreadableTextures);
		unreadableTextures.Clear();
		return materials;
	}

	/// <summary>
	/// Requires exactly one clip, so doc.clips[0] in Build always exists when this returns true.
	/// </summary>
	public static bool SingleClipFallbackAllowed(LwoDocument doc) {
		if (doc == null || doc.clips.Count != 1) {
			return false;
		}
		for (int i = 0; i < doc.surfaces.Count; i++) {
			if (doc.surfaces[i].clipIndex >= 0) {
				return false;
			}
		}
		if (doc.surfaces.Count > 1) {
			return false;
		}
		if (doc.surfaces.Count == 0 && doc.tags.Count > 1) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// A new white default material for one surface.
	/// </summary>
	public static Material CreateDefaultMaterial() {
		return ImportedMaterialFactory.CreateWhite("Default");
	}

	/// <summary>
	/// Returns null for a missing clip, an unfound path, or an undecodable image; the surface then
	/// stays white.
	/// </summary>
	private static Texture2D LoadClipTexture(LwoDocument doc, int clipIndex, string lwoPath) {
		LwoClip clip = doc.FindClip(clipIndex);
		if (clip == null || string.IsNullOrEmpty(clip.fileName)) {
			Debug.LogWarning(LogPrefix + " Surface references CLIP " + clipIndex + " which has no still-image file - painting starts blank.");
			return null;
		}

		string path = ResolveClipPath(clip.fileName, lwoPath);
		if (path == null) {
			Debug.LogWarning(LogPrefix + " Texture not found for CLIP " + clipIndex + " ('" + clip.fileName + "') - imported white.");
			return null;
		}
		// Records the found path even if decoding later fails.
		clip.resolvedPath = path;

		try {
			var texture = ImageFileLoader.Load(path, false, true);
			if (texture == null) {
				Debug.LogWarning(LogPrefix + " Could not decode texture: " + path + " - " + ImageFileLoader.LastError);
				unreadableTextures.Add(Path.GetFileName(path) + " - " + ImageFileLoader.LastError);
				return null;
			}
			// Repeat wrap lets UVs outside 0..1 tile.
			texture.wrapMode = TextureWrapMode.Repeat;
			texture.filterMode = FilterMode.Bilinear;
			Debug.Log(LogPrefix + " Loaded LWO texture: " + path);
			return texture;
		}
		catch (Exception e) {
			Debug.LogWarning(LogPrefix + " Texture load failed (" + path + "): " + e.Message);
			return null;
		}
	}

	/// <summary>
	/// Resolves a neutral CLIP filename to an absolute path: as recorded
	/// (drive refs with lost colons restored), then relative to the scene folder, then in an
	/// "Images" folder beside or above it, then a filename search of the scene folder tree.
	/// Slashes are translated to the host separator.
	/// </summary>
	public static string ResolveClipPath(string neutralName, string lwoPath) {
		if (string.IsNullOrEmpty(neutralName)) {
			return null;
		}

		string sceneDir = "";
		try {
			sceneDir = Path.GetDirectoryName(lwoPath);
		}
		catch {
		}

		string relative = neutralName;
		string asRecorded = null;
		// A colon past the first character marks a drive letter: "C:/tex/a.png" gives drive "C"
		// and tail "tex/a.png".
		int colon = neutralName.IndexOf(':');
		if (colon > 0) {
			string drive = neutralName.Substring(0, colon);
			string tail = neutralName.Substring(colon + 1).TrimStart('/');
			asRecorded = drive + ":" + Path.DirectorySeparatorChar + tail.Replace('/', Path.DirectorySeparatorChar);
			relative = tail;
		}
		relative = relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

		if (asRecorded != null && File.Exists(asRecorded)) {
			return asRecorded;
		}

		// A name that is rooted once converted to host separators is tried as is.
		string native = neutralName.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
		if (Path.IsPathRooted(native) && File.Exists(native)) {
			return native;
		}

		// With no scene folder, every relative lookup below is impossible.
		if (string.IsNullOrEmpty(sceneDir)) {
			return null;
		}

		/* The stored path can be whole ("Images/Wood.png") or only a tail after
		   a drive lost its colon. Try every suffix as relative to the scene folder
		   before falling back to the Images folders and a filename search. */
		foreach (string suffix in RelativeSuffixes(relative)) {
			string candidate = SafeCombine(sceneDir, suffix);
			if (candidate != null && File.Exists(candidate)) {
				return candidate;
			}
		}

		string fileName = FileNameOf(relative);
		if (!string.IsNullOrEmpty(fileName)) {
			string images = SafeCombine(sceneDir, "Images");
			string beside = SafeCombine(images, fileName);
			if (beside != null && File.Exists(beside)) {
				return beside;
			}
			// Images folder one level above the scene folder.
			string parent = SafeCombine(sceneDir, ".." + Path.DirectorySeparatorChar + "Images");
			string above = SafeCombine(parent, fileName);
			if (above != null && File.Exists(above)) {
				return above;
			}

			try {
				if (Directory.Exists(sceneDir)) {
					// First hit of a recursive search; the order among several same-named files
					// follows the file system.
					string[] hits = Directory.GetFiles(sceneDir, fileName, SearchOption.AllDirectories);
					if (hits.Length > 0) {
						return hits[0];
					}
				}
			}
			catch {
			}
		}
		return null;
	}

	/// <summary>
	/// Drops one leading directory at a time: "a/b/c.png" yields "a/b/c.png", "b/c.png", "c.png".
	/// </summary>
	private static System.Collections.Generic.IEnumerable<string> RelativeSuffixes(string path) {
		string current = path;
		while (!string.IsNullOrEmpty(current)) {
			yield return current;
			int sep = current.IndexOf(Path.DirectorySeparatorChar);
			if (sep < 0) {
				yield break;
			}
			current = current.Substring(sep + 1);
		}
	}

	private static string FileNameOf(string path) {
		try {
			return Path.GetFileName(path);
		}
		catch {
			return null;
		}
	}

	/// <summary>
	/// Returns null instead of throwing on invalid paths, so callers only test for null.
	/// </summary>
	private static string SafeCombine(string a, string b) {
		if (a == null || b == null) {
			return null;
		}
		try {
			return Path.GetFullPath(Path.Combine(a, b));
		}
		catch {
			return null;
		}
	}
}
