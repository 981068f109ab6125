using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// LwoDocument: the whole parsed model - its layers, surfaces and image clips.
/// </summary>
public class LwoDocument {
	public bool isLwo2;
	public string name = "";
	public List<string> tags = new List<string>();
	public List<LwoLayer> layers = new List<LwoLayer>();
	public List<LwoSurface> surfaces = new List<LwoSurface>();
	public List<LwoClip> clips = new List<LwoClip>();

	/// <summary>
	/// Ordinal match on name; the first surface with a given name wins, and null means not found.
	/// </summary>
	public LwoSurface FindSurface(string surfaceName) {
		for (int i = 0; i < surfaces.Count; i++) {
			if (surfaces[i].name == surfaceName) {
				return surfaces[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Looks up by the clip's own index, not its list position; null when no clip has that index.
	/// </summary>
	public LwoClip FindClip(int index) {
		for (int i = 0; i < clips.Count; i++) {
			if (clips[i].index == index) {
				return clips[i];
			}
		}
		return null;
	}
}

/// <summary>
/// LwoLayer: one geometry body with its own vertices, polygons and UV maps.
/// </summary>
public class LwoLayer {
	public int number;
	public string name = "";
	public bool hidden;
	public Vector3 pivot;
	public List<Vector3> points = new List<Vector3>();
	public List<int[]> polygons = new List<int[]>();
	/// <summary>
	/// Entry i is the surface tag of polygons[i]; both lists must grow together.
	/// </summary>
	public List<int> polygonSurfaceTag = new List<int>(); /* parallel to polygons */
	public List<LwoUvMap> uvMaps = new List<LwoUvMap>(); /* VMAP and VMAD maps of this layer */

	public LwoUvMap FindUvMap(string mapName) {
		for (int i = 0; i < uvMaps.Count; i++) {
			if (uvMaps[i].name == mapName) {
				return uvMaps[i];
			}
		}
		return null;
	}

	public LwoUvMap FirstUvMap() {
		return uvMaps.Count > 0 ? uvMaps[0] : null;
	}
}

/// <summary>
/// LwoUvMap: one parsed "TXUV" map. VMAP holds one UV per point; VMAD holds
/// one UV per polygon corner, keyed by (point, polygon).
/// </summary>
public class LwoUvMap {
	public string name = "";
	/// <summary>
	/// Keyed by point index.
	/// </summary>
	public Dictionary<int, Vector2> perPoint = new Dictionary<int, Vector2>();
	public Dictionary<ulong, Vector2> perCorner = new Dictionary<ulong, Vector2>();

	/// <summary>
	/// Polygon index in the high 32 bits, point index in the low 32: point 7 of polygon 3 gives
	/// 0x0000000300000007.
	/// </summary>
	public static ulong CornerKey(int pointIndex, int polyIndex) {
		return ((ulong)(uint)polyIndex << 32) | (uint)pointIndex;
	}

	/// <summary>
	/// A per-corner UV overrides the per-point UV of the same point; false when neither exists.
	/// </summary>
	public bool TryGetCorner(int pointIndex, int polyIndex, out Vector2 uv) {
		if (perCorner.TryGetValue(CornerKey(pointIndex, polyIndex), out uv)) {
			return true;
		}
		return perPoint.TryGetValue(pointIndex, out uv);
	}
}

/// <summary>
/// LwoSurface: one SURF chunk.
/// </summary>
public class LwoSurface {
	public string name = "";
	public string sourceName = "";
	public bool hasColor;
	public Color color = Color.white;
	public int clipIndex = -1; /* -1 = no color texture */
	public string uvMapName = "";
	public int projectionMode = -1; /* PROJ value from the surface's BLOK, or -1 */
}

/// <summary>
/// LwoClip: one still image.
/// </summary>
public class LwoClip {
	public int index;
	public string fileName = ""; /* neutral path: drive letters lose their colon */
	public string resolvedPath = ""; /* absolute path once the texture is found */
}
