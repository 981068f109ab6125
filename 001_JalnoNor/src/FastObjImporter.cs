/*
 * Imports a Wavefront OBJ file into a GameObject with a MeshFilter, a MeshRenderer, materials and
 * an optional MeshCollider. Load first scans the file for material references, then uses the
 * native CWFastOBJBridge when the file is not multi-material and the bridge loads it; otherwise it
 * reads all bytes and runs the managed byte parser Parse, which builds one submesh per usemtl
 * group. Both paths mirror the chosen axis in the vertex data, reverse the triangle winding to
 * match, recalculate normals only when the file has none, and keep the mesh readable. Group names
 * and per-group face sizes from either path feed BuildMaterials and SourcePolygons.Attach in
 * submesh order, and stage timings in ImportStats go to LoadProfiler when one exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

public static class FastObjImporter
{
	/// <summary>
	/// Mirror baked into the vertex data: FlipX negates every x and FlipZ negates every z of
	/// positions and normals, and either one also reverses triangle winding; None leaves the data
	/// as read.
	/// </summary>
	public enum AxisConversion
	{
		None,
		FlipX,
		FlipZ
	}

	/// <summary>
	/// One face corner after ResolveIndex: zero-based indices into the position, UV and normal
	/// lists, with -1 meaning the corner gave no index for that slot.
	/// </summary>
	private struct FaceVertex
	{
		public int v;
		public int vt;
		public int vn;
	}

	/// <summary>
	/// Dictionary key for de-duplicating corners, so each distinct (position, uv, normal) triple
	/// becomes exactly one output vertex however many faces share it.
	/// </summary>
	private struct ObjKey : IEquatable<ObjKey>
	{
		public int v;
		public int vt;
		public int vn;

		public ObjKey(int v, int vt, int vn)
		{
			this.v = v;
			this.vt = vt;
			this.vn = vn;
		}

		public bool Equals(ObjKey other)
		{
			return v == other.v
				&& vt == other.vt
				&& vn == other.vn;
		}

		public override bool Equals(object obj)
		{
			return obj is ObjKey && Equals((ObjKey)obj);
		}

		/// <summary>
		/// Multiply-and-xor mix of the three indices; unchecked lets the multiplication wrap
		/// instead of throwing on overflow.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int h = v;
				h = h * 397 ^ vt;
				h = h * 397 ^ vn;
				return h;
			}
		}
	}

	/// <summary>
	/// Per-stage counters and timings in milliseconds, filled either from the native bridge's own
	/// figures (BuildMesh) or by the managed parser, then summed into LoadProfiler at the end of
	/// Load.
	/// </summary>
	private struct ImportStats
	{
		public int sourceFaces;
		public int generatedTriangles;
		public long byteCount;
		public double readMilliseconds;
		public double parseMilliseconds;
		public double meshBuildMilliseconds;
		public double normalMilliseconds;
		public double boundsMilliseconds;
		public double uploadMilliseconds;
	}

	private const string LogPrefix = "[FastObjImporter]";

	/// <summary>
	/// Loads an OBJ file into a runtime Unity mesh.
	/// importTextures=false skips the .mtl and every texture map.
	/// </summary>
	public static GameObject Load(
		string filePath,
		Material material = null,
		bool createCollider = true,
		AxisConversion axisConversion = AxisConversion.FlipX,
		bool importTextures = true)
	{
		Stopwatch total = Stopwatch.StartNew();

		// Detect usemtl / mtllib in one streaming pass BEFORE committing to a
		// backend. The native CWFastOBJ backend returns no material groups,
		// so any file with more than one material is routed through the
		// managed C# importer, which keeps real per-group submeshes.
		ObjMtlReferences references = ObjMtlReferences.Scan(filePath, importTextures);

		// Try the native high-performance path only when the file is single
		// material.
		Mesh mesh;
		List<string> groupNames;
		List<int[]> groupFaceSizes;
		ImportStats stats;
		string backendName;
		// Passed by ref to TryLoad; when the file is multi-material TryLoad is never called, so
		// this stays null and only the group message below is logged.
		string fallbackReason = null;

		CWFastOBJBridge.MeshData nativeData = default;

		if (!references.IsMultiMaterial &&
			CWFastOBJBridge.TryLoad(filePath, ref nativeData, ref fallbackReason))
		{
			// GetVersion is used as the display name when it returns text; an empty or null
			// version falls back to the fixed label.
			backendName = !string.IsNullOrEmpty(CWFastOBJBridge.GetVersion())
				? CWFastOBJBridge.GetVersion()
				: "CWFastOBJ native";

			mesh = BuildMesh(nativeData, axisConversion, out stats);

			// Single material file: one group, and the faces we actually rendered
			// are exactly the mesh's faces, so SourcePolygons can be attached on
			// every single material load without a second read of the file.
			groupNames = new List<string>
			{
				references.usemtlNames.Count == 1 ? references.usemtlNames[0] : null
			};
			groupFaceSizes = new List<int[]>
			{
				references.faceSizes.ToArray()
			};
		}
		else
		{
			// Reached either because the file is multi-material or because the native load failed;
			// the two log lines tell those cases apart.
			if (references.IsMultiMaterial)
			{
				UnityEngine.Debug.Log(
					LogPrefix +
					" " +
					references.usemtlNames.Count +
					" material groups - using the managed parser " +
					"(the native backend returns no material groups).");
			}

			if (!string.IsNullOrEmpty(fallbackReason))
			{
				UnityEngine.Debug.Log(
					LogPrefix +
					" CWFastOBJ unavailable; using managed parser. Reason: " +
					fallbackReason);
			}

			backendName = "Managed C#";

			Stopwatch stageTimer = Stopwatch.StartNew();

			// The whole file is read into memory because Parse walks a byte array with a single
			// index rather than a stream.
			byte[] bytes = File.ReadAllBytes(filePath);

			stats = new ImportStats();

			// Read time is measured separately here; Parse adds its own parse and mesh-build
			// stages to the same stats through ref.
			stats.byteCount = bytes.Length;
			stats.readMilliseconds =
				stageTimer.Elapsed.TotalMilliseconds;

			mesh = Parse(
				bytes,
				axisConversion,
				ref stats,
				out List<string> managedGroupNames,
				out List<int[]> managedFaceSizes);

			groupNames = managedGroupNames;
			groupFaceSizes = managedFaceSizes;
		}

		mesh.name =
			Path.GetFileNameWithoutExtension(filePath);

		Stopwatch sceneTimer = Stopwatch.StartNew();

		GameObject go =
			new GameObject("FastOBJ_" + mesh.name);

		go.transform.position = Vector3.zero;
		go.transform.rotation = Quaternion.identity;

		// The axis conversion is baked into the mesh vertex data
		// (ApplyAxisConversion), so the transform stays identity; a mirrored
		// scale here would flip the model a second time.
		go.transform.localScale = Vector3.one;

		go.AddComponent<MeshFilter>().sharedMesh = mesh;

		MeshRenderer renderer =
			go.AddComponent<MeshRenderer>();

		// One material per group name, so the material array lines up index for index with the
		// mesh's submeshes.
		renderer.sharedMaterials = BuildMaterials(
			filePath,
			references,
			groupNames,
			material,
			importTextures);

		SourcePolygons sourcePolygons =
			SourcePolygons.Attach(
				go,
				mesh,
				groupFaceSizes);

		// A null return means no SourcePolygons object was attached, and nothing is logged.
		if (sourcePolygons != null)
		{
			UnityEngine.Debug.Log(
				LogPrefix +
				" " +
				sourcePolygons.polygonFaceCount +
				" of " +
				sourcePolygons.faceCount +
				" faces are quads or n-gons; " +
				"kept for OBJ export.");
		}

		if (createCollider)
		{
			MeshCollider col =
				go.AddComponent<MeshCollider>();

			// Paint-target collider options are applied before the mesh is assigned to the
			// collider.
			ColliderBaker.ApplyPaintTargetOptions(col);
			col.sharedMesh = mesh;
		}

		double sceneMs =
			sceneTimer.Elapsed.TotalMilliseconds;

		total.Stop();

		if (LoadProfiler.Instance != null)
		{
			LoadProfiler.Instance.format +=
				" [" + backendName + "]";

			// Casting to long truncates, so each stage total is reported in whole milliseconds
			// rounded down.
			LoadProfiler.Instance.importParseMs =
				(long)(stats.readMilliseconds +
					   stats.parseMilliseconds);

			LoadProfiler.Instance.importSceneMs =
				(long)(stats.meshBuildMilliseconds +
					   stats.normalMilliseconds +
					   stats.boundsMilliseconds +
					   stats.uploadMilliseconds +
					   sceneMs);
		}

		return go;
	}

	private static Material[] BuildMaterials(
		string filePath,
		ObjMtlReferences references,
		List<string> groupNames,
		Material explicitMaterial,
		bool importTextures)
	{
		// Always keep at least one slot, so the renderer never receives an empty material array.
		if (groupNames == null || groupNames.Count == 0)
		{
			groupNames = new List<string> { null };
		}

		if (explicitMaterial != null)
		{
			// An explicit material is cloned once per group rather than shared, each clone named
			// with its group index, e.g. a material "Paint" over two groups gives "Paint_0" and
			// "Paint_1".
			Material[] materials = new Material[groupNames.Count];
			for (int g = 0; g < materials.Length; g++)
			{
				materials[g] = new Material(explicitMaterial);
				materials[g].name = explicitMaterial.name + "_" + g;
			}

			return materials;
		}

		Dictionary<string, ObjMtlMaterial> mtlMaterials = null;
		// With importTextures false no MTL library is loaded, and the builder receives a null
		// dictionary.
		if (importTextures)
		{
			mtlMaterials = ObjMtlLibrary.Load(
				references.mtlPaths,
				Path.GetDirectoryName(filePath));
		}

		return ObjMaterialBuilder.Build(
			groupNames,
			mtlMaterials,
			importTextures);
	}

	#region INITIALIZATION //--> INITIALIZATION ON PARSING MESH

	/// <summary>
	/// Turns the native bridge's flat arrays into a single-submesh Mesh; the read and parse timings
	/// come from the bridge, and the remaining stages are timed here.
	/// </summary>
	private static Mesh BuildMesh(
		CWFastOBJBridge.MeshData data,
		AxisConversion axisConversion,
		out ImportStats stats
	)
	{
		stats = default;

		stats.sourceFaces =
			data.sourceFaces;

		stats.generatedTriangles =
			data.generatedTriangles;

		stats.byteCount =
			data.byteCount;

		stats.readMilliseconds =
			data.readMilliseconds;

		stats.parseMilliseconds =
			data.parseMilliseconds;

		Stopwatch timer =
			Stopwatch.StartNew();

		Mesh mesh = new Mesh();

		// Unity's default 16-bit index buffer addresses at most 65535 vertices, so larger meshes
		// switch to 32-bit indices before any triangles are set.
		if (data.positions.Length > 65535)
		{
			mesh.indexFormat =
				UnityEngine.Rendering.IndexFormat.UInt32;
		}

		// Runs before the arrays are handed to the mesh, because it edits them in place and the
		// mesh setters take the data as it is at assignment time.
		ApplyAxisConversion(
			data.positions,
			data.normals,
			data.indices,
			axisConversion);

		mesh.vertices =
			data.positions;

		// calculateBounds is false because RecalculateBounds runs once after normals, avoiding a
		// second pass over the vertices.
		mesh.SetTriangles(
			data.indices,
			0,
			false);

		if (data.hasUvs && data.uvs != null)
		{
			mesh.uv = data.uvs;
		}

		if (data.hasNormals && data.normals != null)
		{
			mesh.normals = data.normals;
		}

		stats.meshBuildMilliseconds =
			timer.Elapsed.TotalMilliseconds;

		timer.Restart();

		// Normals are computed only when the file supplied none; file normals are kept as given
		// (after mirroring).
		if (!data.hasNormals)
		{
			mesh.RecalculateNormals();
		}

		stats.normalMilliseconds =
			timer.Elapsed.TotalMilliseconds;

		timer.Restart();

		mesh.RecalculateBounds();

		stats.boundsMilliseconds =
			timer.Elapsed.TotalMilliseconds;

		timer.Restart();

		// The mesh stays readable, matching Parse() below, so painting can
		// use it directly.
		mesh.UploadMeshData(false);

		stats.uploadMilliseconds =
			timer.Elapsed.TotalMilliseconds;

		return mesh;
	}

	#endregion

	#region INITIALIZATION //--> INITIALIZATION ON PARSING MESH

	/// <summary>
	/// Single-pass byte parser: position, UV and normal lines fill the source lists, and each face
	/// is fan-triangulated into the current group, expanding corners into shared output vertices
	/// through vertexMap. After the pass every group becomes a submesh and the face sizes per group
	/// are returned in the same order.
	/// </summary>
	private static Mesh Parse(
		byte[] bytes,
		AxisConversion axisConversion,
		ref ImportStats stats,
		out List<string> groupNames,
		out List<int[]> faceSizes
	)
	{
		Stopwatch timer =
			Stopwatch.StartNew();

		// Capacity hint only: EstimateLineCount counts lines that start with 'v' (including vt and
		// vn lines) and never returns less than 1024.
		List<Vector3> sourceVertices =
			new List<Vector3>(
				EstimateLineCount(
					bytes,
					(byte)'v'));

		List<Vector2> sourceUvs =
			new List<Vector2>();

		List<Vector3> sourceNormals =
			new List<Vector3>();

		List<Vector3> outputVertices =
			new List<Vector3>();

		List<Vector2> outputUvs =
			new List<Vector2>();

		List<Vector3> outputNormals =
			new List<Vector3>();

		// Per-group submeshes: every usemtl block is its own triangle list in
		// one shared vertex pool, so the material builder gets one slot per group.
		groupNames = new List<string>();

		List<List<int>> groupTriangles =
			new List<List<int>>();

		List<List<int>> groupFaceSizes =
			new List<List<int>>();

		// Null means no group is open; the next face opens or reopens one through OpenGroup, so a
		// usemtl with no faces after it creates no group.
		List<int> triangles = null;
		List<int> faceSizesList = null;
		string currentMaterial = null;

		Dictionary<ObjKey, int>
			vertexMap =
				new Dictionary<ObjKey, int>(1024);

		// Scratch buffer for one face's corners, reused across all faces and doubled when a face
		// has more corners than it holds.
		FaceVertex[]
			faceVertices =
				new FaceVertex[128];

		bool hasAnyUv = false;
		bool hasAnyNormal = false;

		int i = 0;

		while (i < bytes.Length)
		{
			// Indentation before a keyword is skipped so indented lines are still recognised.
			SkipLineWhitespace(bytes, ref i);

			if (i >= bytes.Length)
			{
				break;
			}

			byte c =
				bytes[i];

			byte c1 =
				i + 1 < bytes.Length
					? bytes[i + 1]
					: (byte)0;

			byte c2 =
				i + 2 < bytes.Length
					? bytes[i + 2]
					: (byte)0;

			if (c == 'v' && IsWhitespace(c1))
			{
				i += 2;

				float x =
					ParseFloat(
						bytes,
						ref i);

				float y =
					ParseFloat(
						bytes,
						ref i);

				float z =
					ParseFloat(
						bytes,
						ref i);

				sourceVertices.Add(
					new Vector3(
						x,
						y,
						z));
			}
			else if (c == 'v' && c1 == 't' && IsWhitespace(c2))
			{
				// Only u and v are read; a third texture coordinate, if present, is dropped by
				// SkipToNextLine.
				i += 3;

				float u =
					ParseFloat(
						bytes,
						ref i);

				float v =
					ParseFloat(
						bytes,
						ref i);

				sourceUvs.Add(
					new Vector2(
						u,
						v));
			}
			else if (c == 'v' && c1 == 'n' && IsWhitespace(c2))
			{
				i += 3;

				float x =
					ParseFloat(
						bytes,
						ref i);

				float y =
					ParseFloat(
						bytes,
						ref i);

				float z =
					ParseFloat(
						bytes,
						ref i);

				sourceNormals.Add(
					new Vector3(
						x,
						y,
						z));
			}
			else if (
				c == 'u'
				&& MatchesKeyword(
					bytes,
					i,
					"usemtl")
			)
			{
				i += 6;

				string name =
					ReadRestOfLine(
						bytes,
						ref i);

				// An empty usemtl name reads as null, which lands in the same group as faces seen
				// before any usemtl.
				currentMaterial = name;
				// Dropping the open group forces the next face through OpenGroup, which reuses an
				// earlier group of the same name, so repeated usemtl blocks of one material share
				// a submesh.
				triangles = null;
				faceSizesList = null;
			}
			else if (
				c == 'f'
				&& IsWhitespace(c1)
			)
			{
				i += 2;

				int count = 0;

				while (
					i < bytes.Length
					&& !IsNewLine(
						bytes[i])
				)
				{
					SkipWhitespaceNoNewLine(
						bytes,
						ref i);

					if (
						i >= bytes.Length
						|| IsNewLine(
							bytes[i])
					)
					{
						break;
					}

					if (count == faceVertices.Length)
					{
						Array.Resize(
							ref faceVertices,
							faceVertices.Length * 2);
					}

					int tokenStart = i;

					// Indices are resolved against the counts read so far, so negative (relative)
					// indices refer back from the current end of each list.
					faceVertices[
						count] =
							ParseFaceVertex(
								bytes,
								ref i,
								sourceVertices.Count,
								sourceUvs.Count,
								sourceNormals.Count);

					// A token that is not a face corner ends the corner list for this line.
					if (i == tokenStart)
					{
						break;
					}

					count++;
				}

				// Lines with fewer than three corners produce no triangles and are not counted as
				// faces.
				if (count >= 3)
				{
					stats.sourceFaces++;

					// A polygon with n corners fans into n - 2 triangles, e.g. a quad gives 2 and
					// a pentagon 3.
					stats.generatedTriangles +=
						count - 2;

					if (triangles == null)
					{
						int groupIndex = OpenGroup(
							currentMaterial,
							groupNames,
							groupTriangles,
							groupFaceSizes);
						triangles = groupTriangles[groupIndex];
						faceSizesList = groupFaceSizes[groupIndex];
					}
					// The corner count per face in file order, so a group's faces can later be
					// matched to their triangles: a face of n corners owns the next n - 2
					// triangles of its group.
					faceSizesList.Add(count);

					int a0 =
						GetOrAddVertex(
							faceVertices[0],
							sourceVertices,
							sourceUvs,
							sourceNormals,
							outputVertices,
							outputUvs,
							outputNormals,
							vertexMap,
							ref hasAnyUv,
							ref hasAnyNormal);

					int b0 =
						GetOrAddVertex(
							faceVertices[1],
							sourceVertices,
							sourceUvs,
							sourceNormals,
							outputVertices,
							outputUvs,
							outputNormals,
							vertexMap,
							ref hasAnyUv,
							ref hasAnyNormal);

					// Fan triangulation around corner 0: for corners 0..4 this emits (0,1,2),
					// (0,2,3), (0,3,4), carrying the last corner forward as b0.
					for (
						int k = 2;
						k < count;
						k++)
					{
						int c0 =
							GetOrAddVertex(
								faceVertices[k],
								sourceVertices,
								sourceUvs,
								sourceNormals,
								outputVertices,
								outputUvs,
								outputNormals,
								vertexMap,
								ref hasAnyUv,
								ref hasAnyNormal);

						triangles.Add(a0);
						triangles.Add(b0);
						triangles.Add(c0);

						b0 = c0;
					}
				}
			}

			SkipToNextLine(
				bytes,
				ref i);
		}

		stats.parseMilliseconds =
			timer.Elapsed.TotalMilliseconds;

		// A file with no faces still gets one unnamed, empty group, so the mesh has one submesh
		// and the material list one slot.
		if (groupTriangles.Count == 0)
		{
			OpenGroup(
				null,
				groupNames,
				groupTriangles,
				groupFaceSizes);
		}

		faceSizes =
			new List<int[]>(groupFaceSizes.Count);
		for (int groupIndex = 0; groupIndex < groupFaceSizes.Count; groupIndex++)
		{
			faceSizes.Add(groupFaceSizes[groupIndex].ToArray());
		}

		timer =
			Stopwatch.StartNew();

		Mesh mesh =
			new Mesh();

		if (outputVertices.Count
			> 65535)
		{
			mesh.indexFormat =
				UnityEngine.Rendering.IndexFormat.UInt32;
		}

		// Triangles are passed as null here, so this call only mirrors positions and normals; the
		// winding of each group is reversed in the loop below.
		ApplyAxisConversion(
			outputVertices,
			outputNormals,
			null,
			axisConversion);

		// ReverseTriangleWinding must run AFTER ApplyAxisConversion's mirror so
		// the face winding still matches the render order parsed from the file.
		for (int g = 0; g < groupTriangles.Count; g++)
		{
			ReverseTriangleWinding(
				groupTriangles[g],
				axisConversion);
		}

		mesh.SetVertices(
			outputVertices);

		// One submesh PER usemtl group, in first-seen order, so
		// groupNames[i] <-> submesh i <-> materials[i].
		mesh.subMeshCount =
			groupTriangles.Count;

		for (int g = 0; g < groupTriangles.Count; g++)
		{
			mesh.SetTriangles(
				groupTriangles[g],
				g,
				false);
		}

		// outputUvs always has one entry per output vertex (zeros where a corner had no UV), so it
		// is set only when at least one corner had a real UV.
		if (hasAnyUv)
		{
			mesh.SetUVs(
				0,
				outputUvs);
		}

		if (hasAnyNormal)
		{
			mesh.SetNormals(
				outputNormals);
		}

		stats.meshBuildMilliseconds =
			timer.Elapsed.TotalMilliseconds;

		timer.Restart();

		if (!hasAnyNormal)
		{
			mesh.RecalculateNormals();
		}

		stats.normalMilliseconds =
			timer.Elapsed.TotalMilliseconds;

		timer.Restart();

		mesh.RecalculateBounds();

		stats.boundsMilliseconds =
			timer.Elapsed.TotalMilliseconds;

		timer.Restart();

		// The mesh stays readable so painting can use it directly instead of
		// converting it into a readable copy.
		mesh.UploadMeshData(false);

		stats.uploadMilliseconds =
			timer.Elapsed.TotalMilliseconds;

		return mesh;
	}

	#endregion

	#region AXES //--> AXIS CONVERSION

	/// <summary>
	/// Converts a Stopwatch timestamp difference into milliseconds using the tick frequency.
	/// </summary>
	private static double ElapsedMilliseconds(
		long startTimestamp)
	{
		return
			(Stopwatch.GetTimestamp()
				- startTimestamp)
			* 1000.0
			/ Stopwatch.Frequency;
	}

	/// <summary>
	/// In-place mirror for the native path's arrays: negates one component of every position and
	/// normal, then reverses the winding of the index array.
	/// </summary>
	private static void ApplyAxisConversion(
		Vector3[] vertices,
		Vector3[] normals,
		int[] triangles,
		AxisConversion conversion
	)
	{
		if (conversion == AxisConversion.None)
		{
			return;
		}

		bool flipX =
			conversion == AxisConversion.FlipX;

		for (
			int i = 0;
			i < vertices.Length;
			i++)
		{
			Vector3 v =
				vertices[i];

			if (flipX)
			{
				v.x = -v.x;
			}
			else
			{
				v.z = -v.z;
			}

			vertices[i] = v;
		}

		// Negating the same component keeps each normal perpendicular to the mirrored surface.
		if (normals != null)
		{
			for (
				int i = 0;
				i < normals.Length;
				i++)
			{
				Vector3 n =
					normals[i];

				if (flipX)
				{
					n.x = -n.x;
				}
				else
				{
					n.z = -n.z;
				}

				normals[i] = n;
			}
		}

		ReverseTriangleWinding(
			triangles);
	}

	/// <summary>
	/// List version used by Parse; unlike the array version it reverses winding only when triangles
	/// is not null.
	/// </summary>
	private static void ApplyAxisConversion(
		List<Vector3> vertices,
		List<Vector3> normals,
		List<int> triangles,
		AxisConversion conversion
	)
	{
		if (conversion == AxisConversion.None)
		{
			return;
		}

		bool flipX =
			conversion == AxisConversion.FlipX;

		for (
			int i = 0;
			i < vertices.Count;
			i++)
		{
			Vector3 v =
				vertices[i];

			if (flipX)
			{
				v.x = -v.x;
			}
			else
			{
				v.z = -v.z;
			}

			vertices[i] = v;
		}

		for (
			int i = 0;
			i < normals.Count;
			i++)
		{
			Vector3 n =
				normals[i];

			if (flipX)
			{
				n.x = -n.x;
			}
			else
			{
				n.z = -n.z;
			}

			normals[i] = n;
		}

		ReverseTriangleWinding(
			triangles,
			conversion);
	}

	/// <summary>
	/// Swaps the second and third index of each whole triangle, e.g. (4,5,6) becomes (4,6,5);
	/// trailing indices that do not fill a triangle are left alone.
	/// </summary>
	private static void ReverseTriangleWinding(
		List<int> triangles,
		AxisConversion conversion
	)
	{
		if (triangles == null
			|| conversion == AxisConversion.None)
		{
			return;
		}

		for (
			int i = 0;
			i + 2 < triangles.Count;
			i += 3)
		{
			int t =
				triangles[i + 1];

			triangles[i + 1] =
				triangles[i + 2];

			triangles[i + 2] =
				t;
		}
	}

	/// <summary>
	/// Linear search by ordinal name comparison, null matching null; a new name appends a group to
	/// all three lists at once so their indices stay aligned.
	/// </summary>
	private static int OpenGroup(
		string name,
		List<string> groupNames,
		List<List<int>> groupTriangles,
		List<List<int>> groupFaceSizes
	)
	{
		for (
			int g = 0;
			g < groupNames.Count;
			g++)
		{
			if (string.Equals(
				groupNames[g],
				name,
				StringComparison.Ordinal))
			{
				return g;
			}
		}

		groupNames.Add(name);
		groupTriangles.Add(new List<int>());
		groupFaceSizes.Add(new List<int>());

		return groupNames.Count - 1;
	}

	private static bool MatchesKeyword(
		byte[] bytes,
		int start,
		string keyword
	)
	{
		// A byte must follow the keyword, so a keyword ending exactly at the end of the file does
		// not match.
		if (start + keyword.Length >= bytes.Length)
		{
			return false;
		}

		for (
			int i = 0;
			i < keyword.Length;
			i++)
		{
			if (bytes[start + i] != keyword[i])
			{
				return false;
			}
		}

		// The keyword must end at whitespace, so for example "usemtlX" is not taken as usemtl.
		return IsWhitespace(
			bytes[
				start
				+ keyword.Length]);
	}

	/// <summary>
	/// Returns the rest of the line with leading and trailing whitespace trimmed, or null when
	/// nothing remains; leaves i at the line break or the end of the data.
	/// </summary>
	private static string ReadRestOfLine(
		byte[] bytes,
		ref int i
	)
	{
		while (
			i < bytes.Length
			&& !IsNewLine(
				bytes[i])
			&& IsWhitespace(
				bytes[i])
		)
		{
			i++;
		}

		int start = i;

		while (
			i < bytes.Length
			&& !IsNewLine(
				bytes[i])
		)
		{
			i++;
		}

		int end = i;

		while (
			end > start
			&& IsWhitespace(
				bytes[end - 1])
		)
		{
			end--;
		}

		if (end <= start)
		{
			return null;
		}

		char[] chars =
			new char[
				end - start];

		for (
			int k = 0;
			k < chars.Length;
			k++)
		{
			// Each byte becomes one char, so multi-byte UTF-8 names are not decoded into their
			// characters.
			chars[k] =
				(char)bytes[
					start + k];
		}

		return new string(chars);
	}

	private static void ReverseTriangleWinding(
		int[] triangles
	)
	{
		if (triangles == null)
		{
			return;
		}

		// OBJ face winding follows the right-handed coordinate source.
		// When the parser mirrors the imported mesh on one axis, the source
		// front faces would otherwise stay visible only from the mirrored
		// side. Swap the last two vertices of every triangle so all mirror
		// backends agree on which side of a surface is front.
		for (
			int i = 0;
			i + 2 < triangles.Length;
			i += 3)
		{
			int t =
				triangles[i + 1];

			triangles[i + 1] =
				triangles[i + 2];

			triangles[i + 2] =
				t;
		}
	}

	#endregion

	#region VERTEXES //--> EXPAND VERTEX BUFFER, MESH BAKING SUPPORT

	/// <summary>
	/// Returns the output index for one corner, adding a new vertex only the first time its (v, vt,
	/// vn) triple is seen; vertices, uvs and normals always grow together so they stay the same
	/// length.
	/// </summary>
	private static int GetOrAddVertex(
		FaceVertex faceVertex,
		List<Vector3> sourceVertices,
		List<Vector2> sourceUvs,
		List<Vector3> sourceNormals,
		List<Vector3> vertices,
		List<Vector2> uvs,
		List<Vector3> normals,
		Dictionary<ObjKey, int> indexMap,
		ref bool hasAnyUv,
		ref bool hasAnyNormal
	)
	{
		ObjKey key =
			new ObjKey(
				faceVertex.v,
				faceVertex.vt,
				faceVertex.vn);

		if (indexMap.TryGetValue(
			key,
			out int index))
		{
			return index;
		}

		index =
			vertices.Count;

		indexMap.Add(
			key,
			index);

		vertices.Add(
			sourceVertices[
				faceVertex.v]);

		// Out-of-range or missing UV and normal indices get zero placeholders so the parallel
		// lists keep one entry per vertex.
		if (
			faceVertex.vt >= 0
			&& faceVertex.vt < sourceUvs.Count
		)
		{
			uvs.Add(
				sourceUvs[
					faceVertex.vt]);

			hasAnyUv = true;
		}
		else
		{
			uvs.Add(
				Vector2.zero);
		}

		if (
			faceVertex.vn >= 0
			&& faceVertex.vn < sourceNormals.Count
		)
		{
			normals.Add(
				sourceNormals[
					faceVertex.vn]);

			hasAnyNormal = true;
		}
		else
		{
			normals.Add(
				Vector3.zero);
		}

		return index;
	}

	#endregion

	#region PARSERS //--> BYTES PARSERS

	/// <summary>
	/// Accepts the corner forms v, v/vt, v//vn and v/vt/vn, leaving i just after the token; slots
	/// with no number stay -1.
	/// </summary>
	private static FaceVertex ParseFaceVertex(
		byte[] bytes,
		ref int i,
		int vertexCount,
		int uvCount,
		int normalCount
	)
	{
		FaceVertex v =
			new FaceVertex
		{
			v = -1,
			vt = -1,
			vn = -1
		};

		int vi =
			ParseInt(
				bytes,
				ref i);

		v.v =
			ResolveIndex(
				vi,
				vertexCount);

		if (
			i < bytes.Length
			&& bytes[i] == '/'
		)
		{
			i++;

			if (
				i < bytes.Length
				&& bytes[i] != '/'
				&& !IsWhitespace(
					bytes[i])
			)
			{
				int ti =
					ParseInt(
						bytes,
						ref i);

				v.vt =
					ResolveIndex(
						ti,
						uvCount);
			}

			if (
				i < bytes.Length
				&& bytes[i] == '/'
			)
			{
				i++;

				if (
					i < bytes.Length
					&& !IsWhitespace(
						bytes[i])
				)
				{
					int ni =
						ParseInt(
							bytes,
							ref i);

					v.vn =
						ResolveIndex(
							ni,
							normalCount);
				}
			}
		}

		return v;
	}

	/// <summary>
	/// OBJ indices are 1-based and may be negative from the end: 3 gives 2, and -1 with 10 entries
	/// read so far gives 9; 0 gives -1.
	/// </summary>
	private static int ResolveIndex(
		int objIndex,
		int count
	)
	{
		if (objIndex > 0)
		{
			return objIndex - 1;
		}

		if (objIndex < 0)
		{
			return count + objIndex;
		}

		return -1;
	}

	/// <summary>
	/// Reads an optional sign, integer digits, optional fraction and optional exponent, e.g.
	/// "-1.25e2" builds 1.25, scales by 10^2 to 125 and returns -125; text with no digits yields 0.
	/// </summary>
	private static float ParseFloat(
		byte[] bytes,
		ref int i
	)
	{
		SkipWhitespaceNoNewLine(
			bytes,
			ref i);

		float sign = 1.0f;

		if (
			i < bytes.Length
			&& bytes[i] == '-'
		)
		{
			sign = -1.0f;
			i++;
		}
		else if (
			i < bytes.Length
			&& bytes[i] == '+'
		)
		{
			i++;
		}

		double value = 0.0;

		while (i < bytes.Length)
		{
			byte c = bytes[i];

			if (c < '0' || c > '9')
			{
				break;
			}

			value =
				value * 10.0
				+ (c - '0');

			i++;
		}

		if (
			i < bytes.Length
			&& bytes[i] == '.'
		)
		{
			i++;

			double place = 0.1;

			while (i < bytes.Length)
			{
				byte c = bytes[i];

				if (c < '0' || c > '9')
				{
					break;
				}

				value +=
					(c - '0') * place;

				place *= 0.1;

				i++;
			}
		}

		if (
			i < bytes.Length
			&& (
				bytes[i] == 'e'
				|| bytes[i] == 'E'
			)
		)
		{
			i++;

			int exponentSign = 1;

			if (
				i < bytes.Length
				&& bytes[i] == '-'
			)
			{
				exponentSign = -1;
				i++;
			}
			else if (
				i < bytes.Length
				&& bytes[i] == '+'
			)
			{
				i++;
			}

			int exponent = 0;

			while (i < bytes.Length)
			{
				byte c = bytes[i];

				if (c < '0' || c > '9')
				{
					break;
				}

				exponent =
					exponent * 10
					+ (c - '0');

				i++;
			}

			// Math.Pow handles negative exponents too, e.g. "5e-3" gives 5 * 10^-3 = 0.005.
			value *=
				Math.Pow(
					10.0,
					exponentSign
						* exponent);
		}

		return
			(float)
			(value * sign);
	}

	/// <summary>
	/// Parses an optional sign followed by decimal digits, with no whitespace skipping; it stops at
	/// the first non-digit such as '/', so callers can continue with the next slot.
	/// </summary>
	private static int ParseInt(
		byte[] bytes,
		ref int i
	)
	{
		int sign = 1;

		if (
			i < bytes.Length
			&& bytes[i] == '-'
		)
		{
			sign = -1;
			i++;
		}
		else if (
			i < bytes.Length
			&& bytes[i] == '+'
		)
		{
			i++;
		}

		int value = 0;

		while (i < bytes.Length)
		{
			byte c = bytes[i];

			if (c < '0' || c > '9')
			{
				break;
			}

			value =
				value * 10
				+ (c - '0');

			i++;
		}

		return value * sign;
	}

	#endregion

	private static void SkipLineWhitespace(
		byte[] bytes,
		ref int i
	)
	{
		while (
			i < bytes.Length
			&& (
				bytes[i] == ' '
				|| bytes[i] == '\t'
			)
		)
		{
			i++;
		}
	}

	private static void SkipWhitespaceNoNewLine(
		byte[] bytes,
		ref int i
	)
	{
		while (
			i < bytes.Length
			&& (
				bytes[i] == ' '
				|| bytes[i] == '\t'
			)
		)
		{
			i++;
		}
	}

	/// <summary>
	/// Consumes the rest of the current line and then every following CR or LF, so CRLF endings and
	/// blank lines are passed in one call.
	/// </summary>
	private static void SkipToNextLine(
		byte[] bytes,
		ref int i
	)
	{
		while (
			i < bytes.Length
			&& !IsNewLine(
				bytes[i])
		)
		{
			i++;
		}

		while (
			i < bytes.Length
			&& IsNewLine(
				bytes[i])
		)
		{
			i++;
		}
	}

	/// <summary>
	/// Counts CR and LF as whitespace too, unlike the two skip helpers, which stop at line breaks.
	/// </summary>
	private static bool IsWhitespace(
		byte c
	)
	{
		return
			c == ' '
			|| c == '\t'
			|| c == '\r'
			|| c == '\n';
	}

	private static bool IsNewLine(
		byte c
	)
	{
		return
			c == '\r'
			|| c == '\n';
	}

	/// <summary>
	/// Counts lines whose first byte equals lineStart, with a floor of 1024 so small files still
	/// get a reasonable starting capacity.
	/// </summary>
	private static int EstimateLineCount(
		byte[] bytes,
		byte lineStart
	)
	{
		int count = 0;
		bool atLineStart = true;

		for (
			int i = 0;
			i < bytes.Length;
			i++)
		{
			byte c = bytes[i];

			if (atLineStart)
			{
				if (c == lineStart)
				{
					count++;
				}

				atLineStart = false;
			}

			if (
				c == '\n'
				|| c == '\r'
			)
			{
				atLineStart = true;
			}
		}

		return Math.Max(
			count,
			1024);
	}
}
