using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// LwoImporter: file bytes to a GameObject hierarchy, one child object per layer.
/// </summary>
public static class LwoImporter {
	private const string LogPrefix = "[LwoImporter]";

	public static bool debugDumpChunkTree; /* chunk-tree diagnostics are opt-in */

	/// <param name="flipV">Passed on to the mesh builder.</param>
	/// <param name="flipWinding">Passed on to the mesh builder to reverse triangle vertex order.</param>
	public static GameObject Load(string filePath, bool importTextures, bool flipV, bool flipWinding, out string error) {
		error = null;
		Stopwatch stopwatch = Stopwatch.StartNew();

		byte[] bytes;
		LwoDocument doc;
		double parseMs;
		try {
			long step = Stopwatch.GetTimestamp();
			bytes = File.ReadAllBytes(filePath);
			doc = LwoParser.Parse(bytes);
			parseMs = ElapsedMilliseconds(step);
		}
		catch (Exception e) {
			error = e.Message;
			return null;
		}
		doc.name = Path.GetFileNameWithoutExtension(filePath);

		if (debugDumpChunkTree) {
			// Starts at byte 12, after the outer FORM header and its type.
			var tree = LwoChunkWalker.Walk(bytes, 12, bytes.Length);
			Debug.Log(LogPrefix + " Chunk tree of " + filePath + ":\n" + LwoChunkWalker.DumpTree(tree));
		}

		/* A model always lands at the world origin, fixed orientation, unit scale. */
		long sceneStep = Stopwatch.GetTimestamp();
		var prefab = new GameObject(doc.name);
		prefab.transform.position = Vector3.zero;
		prefab.transform.rotation = Quaternion.identity;
		prefab.transform.localScale = Vector3.one;

		// Shared across layers, so a clip used by several layers is loaded once.
		var textureCache = new Dictionary<int, Texture2D>();
		int parts = 0;
		int verts = 0;

		// One child object per layer whose mesh builds; layers with no mesh are skipped and not
		// counted.
		for (int l = 0; l < doc.layers.Count; l++) {
			var layer = doc.layers[l];
			List<string> surfaceNames;
			PolygonEdgeSet edgeSet;
			List<int[]> packedPolygonIndices;
			Mesh mesh = LwoMeshBuilder.Build(doc, layer, flipV, flipWinding, out surfaceNames, out edgeSet, out packedPolygonIndices);
			if (mesh == null) {
				continue;
			}

			// Unnamed layers fall back to "Layer " plus the layer number, e.g. "Layer 2".
			string layerName = string.IsNullOrEmpty(layer.name) ? "Layer " + layer.number : layer.name;
			mesh.name = doc.name + "_" + layerName;

			var go = new GameObject(layerName);
			go.transform.SetParent(prefab.transform, false);
			var filter = go.AddComponent<MeshFilter>();
			filter.sharedMesh = mesh;
			var renderer = go.AddComponent<MeshRenderer>();
			renderer.sharedMaterials = LwoMaterialBuilder.Build(doc, surfaceNames, filePath, importTextures, textureCache);

			var marker = go.AddComponent<LwoLayerMarker>();
			marker.layerNumber = layer.number;
			marker.layerName = layer.name;
			marker.lightwaveHidden = layer.hidden;

			/* Triangulation loses the original edges, so they ride along on a separate component. */
			if (edgeSet != null && edgeSet.polygonCount > 0) {
				go.AddComponent<MeshQuadEdges>().SetEdges(edgeSet);
				Debug.Log(LogPrefix + " " + layerName + ": " + edgeSet.Describe());
			}

			/* Keep the source quads and n-gons so an OBJ export can write them at their
			   original vertex count. */
			var sourcePolygons = SourcePolygons.Attach(go, mesh, packedPolygonIndices);
			if (sourcePolygons != null) {
				Debug.Log(LogPrefix + " " + layerName + ": " + sourcePolygons.polygonFaceCount + " of " + sourcePolygons.faceCount
					+ " faces are quads or n-gons; kept for OBJ export.");
			}
			parts++;
			verts += mesh.vertexCount;
		}

		if (parts == 0) {
			// Nothing importable, so the empty root is destroyed and not returned.
			UnityEngine.Object.Destroy(prefab);
			error = "The LWO file contains no importable polygon geometry (only FACE/PTCH polygons import).";
			return null;
		}
		double sceneMs = ElapsedMilliseconds(sceneStep);

		stopwatch.Stop();
		// Runs only after a successful import.
		LwoTextureFolder.Learn(doc, filePath);

		if (LoadProfiler.Instance != null) {
			// Any file not flagged as LWO2 is labelled LWO3.
			LoadProfiler.Instance.format += doc.isLwo2 ? " [LWO2 managed]" : " [LWO3 managed]";
			LoadProfiler.Instance.importParseMs = (long)parseMs;
			LoadProfiler.Instance.importSceneMs = (long)sceneMs;
		}
		Debug.Log(LogPrefix + " Imported " + parts + " layer(s), " + doc.surfaces.Count + " surface(s), " + verts
			+ " verts in " + stopwatch.ElapsedMilliseconds + " ms: " + filePath);
		return prefab;
	}

	/// <summary>
	/// Milliseconds between a query of Stopwatch.GetTimestamp() and now, on the
	/// Stopwatch tick scale (which is not the same as a TimeSpan tick, so never mix it
	/// with Ticks arithmetic).
	/// </summary>
	private static double ElapsedMilliseconds(long startTimestamp) {
		return (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;
	}
}
