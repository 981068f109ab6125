using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

/// <summary>
/// Headless diagnostic for the surface-island scoping pipeline. It forces the state the
/// brush would compute, walks that state through every per-mechanic gate by hand, and
/// dumps ALL relevant inputs and internal values to a text file beside the project.
///
/// The reason it exists: GPU masking and the surface island produce zero visible pixels
/// with no C# error, and every reasoning round since has been theory about the
/// hit-point-to-UV / projection-mapping chain. This dump puts the actual numbers in the
/// log. If a visited triangle's neighbor test for a reachable neighbor fails, the file
/// says exactly which threshold failed and by how much. If it passes, the file says the
/// adjacency table is wrong, which is a different fix. Either way one run replaces
/// another round of guessing.
///
/// Press ' (apostrophe) with the window focused to capture one dump for the mesh under
/// the cursor at its current orientation. File: <project root>/SurfaceDump.txt , and the
/// full path is logged when written.
///
/// Safe to delete this file and the auto-created object whenever you like. Writing to
/// disk from diagnostic code is a deliberate exception to the plugin-state rule; the
/// file name is in the fileName field if you want to move it.
/// </summary>
public class SurfaceIslandDump : MonoBehaviour
{
	public string fileName = "SurfaceDump.txt";

	public int maxListedTriangles = 200;

	public int maxListedVertices = 400;

	public bool writeMaskPngs = true;

	/// <summary>Full path of the most recently written dump, for the test window log.</summary>
	public string lastWrittenPath;
	public int dumpCount;

	[RuntimeInitializeOnLoadMethod]
	public static void Bootstrap()
	{
		// Only one instance is created; a second bootstrap after a scene reload finds the existing
		// object, which survives loads.
		if (FindObjectOfType<SurfaceIslandDump>() != null) return;
		var go = new GameObject("SurfaceIslandDump");
		go.AddComponent<SurfaceIslandDump>();
		DontDestroyOnLoad(go);
	}

	void Update()
	{
		var kb = Keyboard.current;
		if (kb == null) return;
		if (kb.quoteKey.wasPressedThisFrame) Dump();
	}

	public string OutputPath()
	{
		string root;
		// Falls back to the persistent data folder when the project root cannot be resolved.
		try { root = Path.GetFullPath(Path.Combine(Application.dataPath, "..")); }
		catch { root = Application.persistentDataPath; }
		return Path.Combine(root, fileName);
	}

	public void Dump()
	{
		var sb = new StringBuilder(65536);
		var inv = CultureInfo.InvariantCulture;

		sb.AppendLine("SurfaceIslandDump " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", inv));
		sb.AppendLine("frame " + Time.frameCount + "  dump #" + (dumpCount + 1));
		sb.AppendLine();

		string path;
		// A failure part-way through still writes whatever text was gathered, with the exception
		// appended, instead of losing the whole report.
		try { DumpAll(sb); }
		catch (Exception e)
		{
			sb.AppendLine();
			sb.AppendLine("EXCEPTION during dump: " + e);
		}

		path = OutputPath();
		try
		{
			File.WriteAllText(path, sb.ToString());
			lastWrittenPath = path;
			// The count advances only after a successful write, so the dump number in the header
			// matches files actually on disk.
			dumpCount++;
			Debug.Log("SurfaceIslandDump: wrote " + path);
		}
		catch (Exception e)
		{
			Debug.LogError("SurfaceIslandDump: could not write " + path + ": " + e.Message);
		}
	}

	// ------------------------------------------------------------------ dump body

	void DumpAll(StringBuilder sb)
	{
		var brush = FindObjectOfType<DecalBrushController>();
		var conn = FindObjectOfType<SurfaceConnectivity>();
		var mask = FindObjectOfType<SurfaceIslandMask>();
		var adjCache = FindObjectOfType<MeshAdjacencyCache>();
		// Angle and settings come from the brush's own references when a brush exists, so the dump
		// reports the instances the brush actually uses rather than any other in the scene.
		var angle = brush != null ? brush.brushAngle : FindObjectOfType<BrushAngleCutoff>();
		var settings = brush != null ? brush.settings : FindObjectOfType<DecalSettings>();
		var clamp = FindObjectOfType<SurfaceDepthClamp>();

		sb.AppendLine("== COMPONENTS ==");
		sb.AppendLine("DecalBrushController: " + Present(brush));
		sb.AppendLine("SurfaceConnectivity : " + Present(conn));
		sb.AppendLine("SurfaceIslandMask   : " + Present(mask));
		sb.AppendLine("MeshAdjacencyCache  : " + Present(adjCache));
		sb.AppendLine("BrushAngleCutoff    : " + Present(angle));
		sb.AppendLine("DecalSettings       : " + Present(settings));
		sb.AppendLine("SurfaceDepthClamp   : " + Present(clamp));
		if (brush != null)
		{
			sb.AppendLine("brush.surfaceIsland wired: " + (brush.surfaceIsland != null));
			sb.AppendLine("brush.stickToSurface     : " + brush.stickToSurface);
			sb.AppendLine("brush.ScreenOriented()   : " + brush.ScreenOriented());
		}
		if (conn != null)
		{
			sb.AppendLine("conn.adjacencyCache wired: " + (conn.adjacencyCache != null));
			// If FindObjectOfType found no cache, the one wired into the connectivity component is
			// used so the adjacency shown is the one the flood reads.
			if (adjCache == null) adjCache = conn.adjacencyCache;
		}
		if (mask != null) sb.AppendLine("mask.connectivity wired  : " + (mask.connectivity != null));

		sb.AppendLine();
		sb.AppendLine("== RAYCAST UNDER CURSOR ==");

		Camera cam = brush != null && brush.viewCamera != null ? brush.viewCamera : Camera.main;
		if (cam == null) { sb.AppendLine("no camera"); return; }

		Vector2 mp = Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
		Ray ray = cam.ScreenPointToRay(new Vector3(mp.x, mp.y, 0f));
		sb.AppendLine("mouse px " + V(mp) + "  ray origin " + V(ray.origin) + "  dir " + V(ray.direction));
		sb.AppendLine("Physics.queriesHitBackfaces: " + Physics.queriesHitBackfaces);

		RaycastHit hit;
		// Uses the same layer mask as painting so the object under the cursor is the one a dab
		// would hit.
		bool didHit = Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
		sb.AppendLine("hit: " + didHit);
		if (!didHit)
		{
			sb.AppendLine("(point the mouse at the model and press ' again)");
			return;
		}

		Transform ht = hit.collider.transform;
		sb.AppendLine("collider object : " + ht.name + " (id " + hit.collider.GetEntityId() + ")");
		sb.AppendLine("triangleIndex   : " + hit.triangleIndex);
		sb.AppendLine("point (world)   : " + V(hit.point));
		sb.AppendLine("point (local)   : " + V(ht.InverseTransformPoint(hit.point)));
		sb.AppendLine("normal (world)  : " + V(hit.normal));
		sb.AppendLine("distance        : " + F(hit.distance));
		sb.AppendLine("barycentric     : " + V(hit.barycentricCoordinate));
		sb.AppendLine("lossyScale      : " + V(ht.lossyScale) + "  localScale " + V(ht.localScale));
		sb.AppendLine("rotation (euler): " + V(ht.rotation.eulerAngles));

		// --- collider mesh vs renderer mesh: are they the same mesh? -------------

		var mc = hit.collider as MeshCollider;
		Mesh colliderMesh = mc != null ? mc.sharedMesh : null;
		sb.AppendLine("collider is MeshCollider: " + (mc != null) + (mc != null ? "  convex " + mc.convex : ""));
		// Everything after this needs a readable collider mesh, so a non-mesh collider ends the
		// dump here.
		if (colliderMesh == null)
		{
			sb.AppendLine("collider sharedMesh: NULL");
			return;
		}
		DescribeMesh(sb, "collider mesh", colliderMesh);

		MeshFilter mf = ht.GetComponent<MeshFilter>();
		// The collider can sit on a child of the renderer's object, so the parent chain is
		// searched as a fallback.
		if (mf == null) mf = ht.GetComponentInParent<MeshFilter>();
		SkinnedMeshRenderer smr = ht.GetComponent<SkinnedMeshRenderer>();
		if (smr == null) smr = ht.GetComponentInParent<SkinnedMeshRenderer>();
		Mesh renderMesh = mf != null ? mf.sharedMesh : (smr != null ? smr.sharedMesh : null);
		if (renderMesh != null)
		{
			DescribeMesh(sb, "render mesh", renderMesh);
			sb.AppendLine("render mesh IS collider mesh: " + (renderMesh == colliderMesh));
		}
		else sb.AppendLine("render mesh: none found on " + ht.name);

		Renderer ren = ht.GetComponent<Renderer>();
		if (ren == null) ren = ht.GetComponentInParent<Renderer>();
		if (ren != null)
		{
			var mats = ren.sharedMaterials;
			sb.AppendLine("renderer materials: " + mats.Length);
			for (int mi = 0; mi < mats.Length; mi++)
				sb.AppendLine("  [" + mi + "] " + (mats[mi] != null ? mats[mi].name + " / " +
					(mats[mi].shader != null ? mats[mi].shader.name : "no shader") : "null"));
		}

		// --- adjacency of the collider mesh (the data the flood walks) -----------
		// This is the non-negotiable half of the dump: if this mesh's adjacency or its
		// weld cell is wrong everything downstream is fiction, and reading it is what
		// turns "maybe the mesh tests are wrong" into a checkable fact.

		sb.AppendLine();
		sb.AppendLine("== MESH ADJACENCY (collider mesh) ==");
		MeshAdjacency adj = null;
		if (adjCache != null)
		{
			// Taking the adjacency from the cache can add to its counters, so buildCount and
			// rejectCount are read after the call.
			adj = adjCache.Get(colliderMesh);
			sb.AppendLine("cache buildCount " + adjCache.buildCount + "  rejectCount " + adjCache.rejectCount);
		}
		else
		{
			sb.AppendLine("no MeshAdjacencyCache - building a throwaway adjacency");
			adj = new MeshAdjacency();
			if (!adj.Build(colliderMesh)) adj = null;
		}

		if (adj == null)
		{
			sb.AppendLine("adjacency: NULL (mesh unreadable or empty) -> brush falls back to unmasked painting");
		}
		else
		{
			sb.AppendLine("sourceMesh matches collider mesh: " + (adj.sourceMesh == colliderMesh));
			sb.AppendLine("triangleCount " + adj.triangleCount + " (live mesh has " +
				colliderMesh.triangles.Length / 3 + ")");
			sb.AppendLine("weldedVertexCount " + adj.weldedVertexCount + " of " + adj.vertices.Length + " raw vertices");
			sb.AppendLine("openEdgeCount " + adj.openEdgeCount + "  nonManifoldEdgeCount " + adj.nonManifoldEdgeCount);
			sb.AppendLine("uv present: " + (adj.uv != null));
			sb.AppendLine("faceRadii present: " + (adj.faceRadii != null && adj.faceRadii.Length == adj.triangleCount));

			// Rebuild the EXACT weld ids MeshAdjacency.Build used, from the same mesh with
			// the same cell rule. Vertex absorption is not stored anywhere, so this is the
			// only way to see which real vertices the adjacency believes are one point.
			int[] weldIdOf = RebuildWeldIds(adj);

			Vector3[] normals = colliderMesh.normals;
			int vN = Mathf.Min(adj.vertices.Length, maxListedVertices);
			sb.AppendLine();
			sb.AppendLine("-- vertices (" + vN + " of " + adj.vertices.Length +
				") : index  weldId  position  uv  normal");
			for (int i = 0; i < vN; i++)
			{
				sb.Append("  v" + i + "  w" + weldIdOf[i] + "  " + V(adj.vertices[i]));
				sb.Append("  uv " + (adj.uv != null ? V(adj.uv[i]) : "-"));
				// Normals are printed only when their count matches the adjacency's vertices,
				// since indexing a different-length array could go out of range.
				sb.Append("  n " + (normals != null && normals.Length == adj.vertices.Length ? V(normals[i]) : "-"));
				sb.AppendLine();
			}

			int triN = Mathf.Min(adj.triangleCount, maxListedTriangles);
			sb.AppendLine();
			sb.AppendLine("-- triangles (" + triN + " of " + adj.triangleCount +
				") : t  submesh  indices  weldIds  faceNormal(obj)  centroid(obj)  radius  neighbors");
			for (int t = 0; t < triN; t++)
			{
				int b = t * 3;
				int ia = adj.triangles[b], ib = adj.triangles[b + 1], ic = adj.triangles[b + 2];
				// Marks the triangle under the cursor; the hit index is only compared, so an index
				// past the listed range leaves no marker.
				sb.Append("  t" + t + (t == hit.triangleIndex ? " <HIT>" : ""));
				sb.Append("  sm" + adj.triangleSubmesh[t]);
				sb.Append("  [" + ia + "," + ib + "," + ic + "]");
				sb.Append("  w[" + weldIdOf[ia] + "," + weldIdOf[ib] + "," + weldIdOf[ic] + "]");
				sb.Append("  n " + V(adj.faceNormals[t]));
				sb.Append("  c " + V(adj.faceCentroids[t]));
				sb.Append("  r " + F(adj.faceRadii != null ? adj.faceRadii[t] : -1f));
				sb.Append("  nb[");
				int nc = adj.neighborCount[t];
				for (int k = 0; k < nc; k++)
				{
					if (k > 0) sb.Append(",");
					sb.Append(adj.GetNeighbor(t, k));
				}
				sb.AppendLine("]");
			}

			// Edge census straight from the triangle list, by welded edge. A closed
			// manifold has every edge used exactly twice. Anything else (count 1, or 3+)
			// is why some flood reversals have no edge to climb and some can not be
			// looped back around.
			sb.AppendLine();
			sb.AppendLine("-- edge census (welded): edges with a user count other than 2");
			var users = new Dictionary<long, List<int>>();
			for (int t = 0; t < adj.triangleCount; t++)
			{
				int b = t * 3;
				int wa = weldIdOf[adj.triangles[b]];
				int wb = weldIdOf[adj.triangles[b + 1]];
				int wc = weldIdOf[adj.triangles[b + 2]];
				AddUser(users, wa, wb, t);
				AddUser(users, wb, wc, t);
				AddUser(users, wc, wa, t);
			}
			int edgesListed = 0;
			foreach (var kv in users)
			{
				// A closed manifold edge is shared by exactly two triangles; only boundary (1) and
				// non-manifold (3+) edges are listed.
				if (kv.Value.Count == 2) continue;
				edgesListed++;
				// Caps the listing at 200 edges, so edgesListed in the total below stops at 201
				// rather than the true count when the cap is hit.
				if (edgesListed > 200) { sb.AppendLine("  ... (more)"); break; }
				long k = kv.Key;
				// Undoes EdgeKey: hi is the smaller weld id and lo the larger, so edges print with
				// the lower id first.
				long hi = k >> 32, lo = k & 0xFFFFFFFFL;
				sb.Append("  edge w" + hi + "-w" + lo + "  users " + kv.Value.Count + " : ");
				for (int ui = 0; ui < kv.Value.Count; ui++) sb.Append((ui > 0 ? "," : "") + "t" + kv.Value[ui]);
				sb.AppendLine();
			}
			sb.AppendLine("  edges total " + users.Count + ", with count != 2: " + edgesListed);

			// And the specific hit triangle's edges, every run, in full.
			if (hit.triangleIndex >= 0 && hit.triangleIndex < adj.triangleCount)
			{
				int b = hit.triangleIndex * 3;
				int[] wv = { weldIdOf[adj.triangles[b]], weldIdOf[adj.triangles[b + 1]], weldIdOf[adj.triangles[b + 2]] };
				sb.AppendLine();
				sb.AppendLine("-- hit triangle t" + hit.triangleIndex + " edges:");
				for (int i = 0; i < 3; i++)
				{
					int x = wv[i], y = wv[(i + 1) % 3];
					List<int> us;
					users.TryGetValue(EdgeKey(x, y), out us);
					sb.Append("  edge w" + x + "-w" + y + " users: ");
					if (us != null) for (int ui = 0; ui < us.Count; ui++) sb.Append((ui > 0 ? "," : "") + "t" + us[ui]);
					sb.AppendLine();
				}
			}
		}

		// --- the connectivity solve, re-run by hand from the hit -----------------

		sb.AppendLine();
		sb.AppendLine("== SURFACE CONNECTIVITY ==");
		if (conn == null) { sb.AppendLine("none"); }
		else
		{
			sb.AppendLine("connectivityEnabled " + conn.connectivityEnabled);
			sb.AppendLine("creaseAngleDegrees " + F(conn.creaseAngleDegrees) + "  maxAngleDegrees " + F(conn.maxAngleDegrees));
			sb.AppendLine("radiusSlack " + F(conn.radiusSlack) + "  triangleReach " + F(conn.triangleReach) +
				"  extraRadius " + F(conn.extraRadius) + "  maxTriangles " + conn.maxTriangles);

			sb.AppendLine();
			sb.AppendLine("-- LAST solve (what the last dab / hover used):");
			DumpSolveState(sb, conn);

			float radius = settings != null ? settings.radius : 0.5f;
			sb.AppendLine();
			sb.AppendLine("-- FRESH solve from this hit, radius " + F(radius) + " (settings.radius)");
			sb.AppendLine("   localRadius = " + F(conn.WorldToLocalRadius(ht, radius)) +
				" x slack " + F(Mathf.Max(1f, conn.radiusSlack)) + " = " +
				F(conn.WorldToLocalRadius(ht, radius) * Mathf.Max(1f, conn.radiusSlack)));
			// This calls the live solver, so the LAST solve state printed above is overwritten;
			// the second DumpSolveState shows this fresh run.
			bool solved = conn.Solve(hit, radius);
			sb.AppendLine("   Solve returned " + solved);
			DumpSolveState(sb, conn);

			// Per-neighbor walk of the seed, so a reachable-but-rejected neighbor shows
			// its exact distance and both dot products against their thresholds.
			if (adj != null && hit.triangleIndex >= 0 && hit.triangleIndex < adj.triangleCount)
			{
				sb.AppendLine();
				sb.AppendLine("-- seed neighbors, each test spelled out:");
				int seed = hit.triangleIndex;
				Vector3 seedNormal = adj.faceNormals[seed];
				Vector3 hn = ht.InverseTransformDirection(hit.normal);
				// The face normal's sign follows the winding; it is flipped to agree with the hit
				// normal in object space so the crease and cone dots are measured from the side
				// the cursor hit.
				if (Vector3.Dot(seedNormal, hn) < 0f) seedNormal = -seedNormal;
				Vector3 localPoint = ht.InverseTransformPoint(hit.point);
				// Rebuilds the reach limit by hand: world radius turned to object space, times a
				// slack that never drops below 1, plus the extra radius with negatives clamped to
				// 0. Each neighbor then adds its own face radius times triangleReach.
				float baseLimit = conn.WorldToLocalRadius(ht, radius) * Mathf.Max(1f, conn.radiusSlack)
					+ conn.WorldToLocalRadius(ht, Mathf.Max(0f, conn.extraRadius));
				// Angles are clamped to 0..180 before the cosine, so a neighbor passes when its
				// dot is at or above the cosine. At 60 degrees the threshold is 0.5.
				float cosCrease = Mathf.Cos(Mathf.Clamp(conn.creaseAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
				float cosMax = Mathf.Cos(Mathf.Clamp(conn.maxAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);

				int nc2 = adj.neighborCount[seed];
				sb.AppendLine("   seed t" + seed + " neighborCount " + nc2 + "  seedNormal(obj,oriented) " + V(seedNormal));
				for (int k = 0; k < nc2; k++)
				{
					int nb = adj.GetNeighbor(seed, k);
					Vector3 d = adj.faceCentroids[nb] - localPoint;
					float dist = d.magnitude;
					float lim = baseLimit + (adj.faceRadii != null ? adj.faceRadii[nb] * Mathf.Max(0f, conn.triangleReach) : 0f);
					Vector3 nbOriented = conn.OrientedNormal(adj, nb, seedNormal);
					float dotCrease = Vector3.Dot(conn.OrientedNormal(adj, seed, seedNormal), nbOriented);
					float dotCone = Vector3.Dot(seedNormal, nbOriented);
					sb.AppendLine("   nb t" + nb +
						": centroidDist " + F(dist) + " vs limit " + F(lim) + " -> " +
						(dist <= lim ? "pass" : "REJECT radius") +
						" | crease dot " + F(dotCrease) + " vs " + F(cosCrease) + " -> " +
						(dotCrease >= cosCrease ? "pass" : "REJECT crease") +
						" | cone dot " + F(dotCone) + " vs " + F(cosMax) + " -> " +
						(dotCone >= cosMax ? "pass" : "REJECT cone"));
				}
				if (nc2 == 0) sb.AppendLine("   (no neighbors at all: the adjacency table never linked this triangle to anything)");
			}
		}

		// --- the island mask: its inputs, RT state, and the shader globals -------

		sb.AppendLine();
		sb.AppendLine("== SURFACE ISLAND MASK ==");
		if (mask == null) sb.AppendLine("none");
		else
		{
			sb.AppendLine("maskEnabled " + mask.maskEnabled + "  maskResolution " + mask.maskResolution +
				" (" + mask.MaskSize() + ")  dilatePasses " + mask.dilatePasses + "  flipY " + mask.flipY);
			sb.AppendLine("lastMode " + mask.lastMode + "  lastIslandTriangleCount " + mask.lastIslandTriangleCount +
				"  lastMaskedSubmesh " + mask.lastMaskedSubmesh + "  lastSolveSucceeded " + mask.lastSolveSucceeded);
			sb.AppendLine("maskBuildCount " + mask.maskBuildCount + "  solveCacheHits " + mask.solveCacheHits +
				"  resolveMoveFraction " + F(mask.resolveMoveFraction));
			sb.AppendLine("lastSolveMs " + F(mask.lastSolveMs) + "  lastMaskBuildMs " + F(mask.lastMaskBuildMs));

			DumpPrivate(sb, mask, "islandValid");
			DumpPrivate(sb, mask, "keyTriangle");
			DumpPrivate(sb, mask, "keyRadius");
			DumpPrivate(sb, mask, "keyPoint");
			DumpPrivate(sb, mask, "keyValid");
			object islandObjRef = GetPrivate(mask, "islandObject");
			sb.AppendLine("islandObject: " + (islandObjRef is GameObject g ? g.name : "null") +
				"  SameObject(hit) " + mask.SameObject(hit.collider.gameObject));

			if (writeMaskPngs) DumpMaskPngs(sb, mask);
		}

		// --- the other per-dab gates ---------------------------------------------

		sb.AppendLine();
		sb.AppendLine("== BRUSH / ANGLE / DEPTH SETTINGS ==");
		if (settings != null)
		{
			sb.AppendLine("settings.orientation " + settings.orientation + "  radius " + F(settings.radius) +
				"  wrapping " + F(settings.wrapping));
			sb.AppendLine("settings.normalFront " + F(settings.normalFront) + "  normalFade " + F(settings.normalFade));
		}
		if (angle != null)
		{
			sb.AppendLine("brushAngle.cutoffEnabled " + angle.cutoffEnabled + "  maxAngleDegrees " + F(angle.maxAngleDegrees) +
				"  lastNormalFront " + F(angle.lastNormalFront));
			sb.AppendLine("brushAngle.GeometricHitNormal(hit) " + V(angle.GeometricHitNormal(hit)) +
				"  (cachedNormalMesh is collider mesh: " + (angle.cachedNormalMesh == colliderMesh) + ")");
		}
		if (clamp != null)
			sb.AppendLine("depthClamp.clampEnabled " + clamp.clampEnabled + "  radiusFraction " + F(clamp.radiusFraction) +
				"  maxDistance " + F(clamp.maxDistance) + "  minScaleZ " + F(clamp.minScaleZ));

		sb.AppendLine();
		sb.AppendLine("== SHADER GLOBALS (as of this frame) ==");
		sb.AppendLine("_SurfaceIslandMode  " + F(Shader.GetGlobalFloat("_SurfaceIslandMode")));
		sb.AppendLine("_BrushAngleGeoNormal " + F(Shader.GetGlobalFloat("_BrushAngleGeoNormal")));
		sb.AppendLine("_BrushAngleRefDir   " + V(Shader.GetGlobalVector("_BrushAngleRefDir")));
	}

	// ------------------------------------------------------------------ helpers

	void DumpSolveState(StringBuilder sb, SurfaceConnectivity conn)
	{
		sb.AppendLine("   lastSolveValid " + conn.lastSolveValid + "  lastMesh " +
			(conn.lastMesh != null ? conn.lastMesh.name + " (id " + conn.lastMesh.GetEntityId() + ")" : "null") +
			"  lastSeedTriangle " + conn.lastSeedTriangle);
		sb.AppendLine("   lastVisitedCount " + conn.lastVisitedCount + "  rejectedByRadius " + conn.lastRejectedByRadius +
			"  rejectedByCrease " + conn.lastRejectedByCrease + "  rejectedByCone " + conn.lastRejectedByCone);
		sb.Append("   lastResult (" + conn.lastResult.Count + "): ");
		int n = Mathf.Min(conn.lastResult.Count, 300);
		for (int i = 0; i < n; i++) sb.Append((i > 0 ? "," : "") + "t" + conn.lastResult[i]);
		if (conn.lastResult.Count > n) sb.Append(",...");
		sb.AppendLine();
	}

	void DumpMaskPngs(StringBuilder sb, SurfaceIslandMask mask)
	{
		// Per-submesh masks are private; read them by reflection for the dump only.
		var maskDict = GetPrivate(mask, "ownedBySubmesh") as Dictionary<int, RenderTexture>;
		if (maskDict == null)
		{
			sb.AppendLine("mask RTs: (could not read ownedBySubmesh)");
			return;
		}
		var viewDict = GetPrivate(mask, "masksBySubmesh") as Dictionary<int, RenderTexture>;

		string dir = Path.GetDirectoryName(OutputPath());
		foreach (KeyValuePair<int, RenderTexture> kv in maskDict)
		{
			RenderTexture rt = kv.Value;
			if (rt == null) continue;
			// A mask texture counts as current only when the public view dictionary holds the very
			// same texture under that submesh.
			bool valid = viewDict != null && viewDict.ContainsKey(kv.Key) && viewDict[kv.Key] == rt;
			string png = Path.Combine(dir, "SurfaceDump_mask_" + kv.Key + ".png");
			try
			{
				// ReadPixels reads from whatever render texture is active, so the previous active
				// target is saved and put back afterwards.
				RenderTexture prev = RenderTexture.active;
				RenderTexture.active = rt;
				var t2 = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
				t2.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
				t2.Apply();
				RenderTexture.active = prev;

				var px = t2.GetPixels32();
				int hits = 0;
				// A texel counts as covered when its red channel is over half intensity.
				for (int i = 0; i < px.Length; i++) if (px[i].r > 127) hits++;

				File.WriteAllBytes(png, t2.EncodeToPNG());
				// The readback texture is made per submesh and destroyed after encoding so
				// repeated dumps do not pile up textures.
				UnityEngine.Object.Destroy(t2);
				sb.AppendLine("mask RT submesh " + kv.Key + ": " + rt.width + "x" + rt.height + " " + rt.format +
					"  coveredTexels " + hits + " (" + F(100f * hits / Mathf.Max(1, px.Length)) + "%)" +
					"  validForCurrentIsland " + valid + "  -> " + png);
			}
			catch (Exception e)
			{
				sb.AppendLine("mask RT submesh " + kv.Key + ": readback failed: " + e.Message);
			}
		}
		// With an empty dictionary the loop above writes nothing, so this line is the only report.
		if (maskDict.Count == 0) sb.AppendLine("mask RTs: none built yet");
	}

	static void DescribeMesh(StringBuilder sb, string label, Mesh m)
	{
		sb.AppendLine(label + ": " + m.name + " (id " + m.GetEntityId() + ")  readable " + m.isReadable +
			"  verts " + m.vertexCount + "  tris " + m.triangles.Length / 3 + "  submeshes " + m.subMeshCount +
			"  indexFormat " + m.indexFormat + "  bounds " + V(m.bounds.size));
		for (int s = 0; s < m.subMeshCount; s++)
		{
			SubMeshDescriptor sm = m.GetSubMesh(s);
			sb.AppendLine("   submesh " + s + ": topology " + sm.topology + "  indexStart " + sm.indexStart +
				"  indexCount " + sm.indexCount + "  (tris " + (sm.indexStart / 3) + ".." +
				((sm.indexStart + sm.indexCount) / 3 - 1) + ")");
		}
	}

	// Same cell rule and quantization as MeshAdjacency.Build, so the ids printed here
	// are the ids the adjacency was built on. If Build's epsilon rule ever changes,
	// update this to match (it is the one number that could silently lie).
	static int[] RebuildWeldIds(MeshAdjacency adj)
	{
		int count = adj.vertices.Length;
		var welded = new int[count];
		Bounds b = adj.sourceMesh.bounds;
		float extent = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
		// A flat or degenerate mesh would otherwise give a zero cell size and a division by zero;
		// a unit extent keeps invCell finite.
		if (extent <= 1e-6f) extent = 1f;
		// Cell edge is 1e-5 of the largest bounds axis. For bounds 2 units wide the cell is
		// 0.00002, so invCell is 50000 and vertices closer than about half a cell round to the
		// same grid point.
		float invCell = 1f / (extent * 1e-5f);

		var welder = new Dictionary<(long, long, long), int>(count);
		int next = 0;
		for (int i = 0; i < count; i++)
		{
			Vector3 v = adj.vertices[i];
			long qx = (long)Mathf.Round(v.x * invCell);
			long qy = (long)Mathf.Round(v.y * invCell);
			long qz = (long)Mathf.Round(v.z * invCell);
			// The cell itself is the key, as in the adjacency, so the printed ids match its ids.
			var key = (qx, qy, qz);
			if (!welder.TryGetValue(key, out int id)) { id = next++; welder.Add(key, id); }
			welded[i] = id;
		}
		return welded;
	}

	static long EdgeKey(int wa, int wb)
	{
		long lo = wa < wb ? wa : wb, hi = wa < wb ? wb : wa;
		// The smaller id goes in the high 32 bits and the larger in the low bits, so an edge keys
		// the same whichever way a triangle winds it. Ids (3,7) and (7,3) both give 3<<32 | 7. The
		// uint cast keeps a sign bit from spreading into the high half.
		return (lo << 32) | (uint)hi;
	}

	static void AddUser(Dictionary<long, List<int>> users, int wa, int wb, int tri)
	{
		long k = EdgeKey(wa, wb);
		if (!users.TryGetValue(k, out var list)) { list = new List<int>(2); users.Add(k, list); }
		list.Add(tri);
	}

	/// <summary>
	/// Reads public or private instance fields by name; a renamed or missing field yields null
	/// instead of throwing.
	/// </summary>
	static object GetPrivate(object o, string field)
	{
		if (o == null) return null;
		FieldInfo f = o.GetType().GetField(field,
			BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
		return f != null ? f.GetValue(o) : null;
	}

	static void DumpPrivate(StringBuilder sb, object o, string field)
	{
		object v = GetPrivate(o, field);
		string s;
		if (v == null) s = "null";
		else if (v is Vector3 v3) s = V(v3);
		else if (v is float f) s = F(f);
		else s = v.ToString();
		sb.AppendLine(field + ": " + s);
	}

	static string Present(UnityEngine.Object o) { return o != null ? "present (" + o.name + ")" : "MISSING"; }

	/// <summary>
	/// Invariant culture keeps decimal points fixed whatever the machine locale, with at most five
	/// decimal places.
	/// </summary>
	static string F(float f) { return f.ToString("0.#####", CultureInfo.InvariantCulture); }
	static string V(Vector2 v) { return "(" + F(v.x) + ", " + F(v.y) + ")"; }
	static string V(Vector3 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")"; }
	static string V(Vector4 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ", " + F(v.w) + ")"; }
}
