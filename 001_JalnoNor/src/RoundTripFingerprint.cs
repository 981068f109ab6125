using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A fingerprint of an object's GEOMETRY, taken at exactly the moment we build
/// it - a list of meshes, or a whole imported hierarchy.
///
/// Meshes without a CPU copy cannot be measured; they are counted in
/// unreadableParts rather than silently dropped.
/// </summary>
public class RoundTripFingerprint
{
	public string label = "";

	public int partCount;
	public int triangleCount;
	public int vertexCount;
	public int uvVertexCount;

	public Vector3 boundsMin = Vector3.zero;
	public Vector3 boundsMax = Vector3.zero;

	public Vector2 uvMin = Vector2.zero;
	public Vector2 uvMax = Vector2.zero;

	// The UV-to-geometry picture, as CORRELATIONS rather than raw bounds.
	// A map that runs the same way along an axis gives ~+1, one that runs the
	// opposite way gives ~-1, and one that ignores the axis gives ~0.
	public float uvVsX;
	public float uvVsY;
	public float uvVsZ;

	// True when at least one part was measured. unreadableParts says how many
	// meshes had to be skipped because they could not be read.
	public bool valid;

	public int unreadableParts;

	/// <summary>
	/// Extent of the measured bounds; an invalid fingerprint reports zero rather than the unset
	/// defaults.
	/// </summary>
	public Vector3 Size()
	{
		if ( !valid )
			return Vector3.zero;
		return boundsMax - boundsMin;
	}

	/// <summary>
	/// Entries line up by index: matrices[i] and submeshIndices[i] apply to meshes[i]. A short or
	/// null list falls back to identity and -1 (whole mesh); null meshes are skipped without
	/// counting as parts.
	/// </summary>
	public static RoundTripFingerprint FromParts( string label, List<Mesh> meshes, List<Matrix4x4> matrices, List<int> submeshIndices )
	{
		RoundTripFingerprint fp = new RoundTripFingerprint();
		fp.label = label;
		if ( meshes == null )
			return fp;

		Accumulator acc = new Accumulator();
		for ( int i = 0; i < meshes.Count; i++ )
		{
			Mesh mesh = meshes[ i ];
			if ( mesh == null )
				continue;
			Matrix4x4 m = matrices != null && i < matrices.Count ? matrices[ i ] : Matrix4x4.identity;
			int sub = submeshIndices != null && i < submeshIndices.Count ? submeshIndices[ i ] : -1;
			acc.Add( mesh, m, sub );
		}
		acc.Finish( fp );
		return fp;
	}

	public static RoundTripFingerprint FromHierarchy( string label, GameObject root )
	{
		RoundTripFingerprint fp = new RoundTripFingerprint();
		fp.label = label;
		if ( root == null )
			return fp;

		// Child transforms are taken relative to the root, so moving or rotating the root itself
		// does not change the fingerprint.
		Matrix4x4 rootToLocal = root.transform.worldToLocalMatrix;
		Accumulator acc = new Accumulator();

		// Inactive children are included (true), so a hidden part still counts.
		foreach ( MeshFilter f in root.GetComponentsInChildren<MeshFilter>( true ) )
		{
			Mesh mesh = f.sharedMesh;
			if ( mesh == null )
				continue;
			// Composed right to left: child to world, then world to root space.
			acc.Add( mesh, rootToLocal * f.transform.localToWorldMatrix, -1 );
		}
		foreach ( SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>( true ) )
		{
			Mesh mesh = smr.sharedMesh;
			if ( mesh == null )
				continue;
			// Skinned meshes are measured in their bind-pose vertex positions under the renderer's
			// transform, not as currently deformed.
			acc.Add( mesh, rootToLocal * smr.transform.localToWorldMatrix, -1 );
		}
		acc.Finish( fp );
		return fp;
	}

	public string Describe()
	{
		// Unreadable meshes are reported right next to the label.
		string blanked = unreadableParts > 0
			? "  [" + unreadableParts + " mesh" + ( unreadableParts == 1 ? "" : "es" ) + " UNREADABLE and not measured]"
			: "";
		if ( !valid )
			return label + ": NOTHING (no measurable mesh found)" + blanked;
		Vector3 size = Size();
		return label + blanked + ": " + partCount + " parts, " + triangleCount + " tris, " + vertexCount + " verts (" + uvVertexCount + " with UVs)"
			+ "\n    bounds " + F3( boundsMin ) + " to " + F3( boundsMax ) + "  size " + F3( size )
			+ "\n    uv " + F2( uvMin ) + " to " + F2( uvMax )
			+ "  orientation u/x " + uvVsX.ToString( "0.###" ) + "  v/y " + uvVsY.ToString( "0.###" ) + "  v/z " + uvVsZ.ToString( "0.###" );
	}

	static string F3( Vector3 v ) { return "(" + v.x.ToString( "0.####" ) + ", " + v.y.ToString( "0.####" ) + ", " + v.z.ToString( "0.####" ) + ")"; }
	static string F2( Vector2 v ) { return "(" + v.x.ToString( "0.####" ) + ", " + v.y.ToString( "0.####" ) + ")"; }

	// Accumulates bounds and a handful of raw sums for the correlations.
	// Correlation sums are gathered per PART (a mesh, or a submesh) and pooled
	// as centred covariances, so one part's offset does not leak into another.
	class Accumulator
	{
		public int parts;
		public int tris;
		public int verts;
		public int uvVerts;
		public bool any;

		double covUX, covVY, covVZ, varU, varV, varX, varY, varZ;

		double pn, pU, pV, pX, pY, pZ, pUX, pVY, pVZ, pU2, pV2, pX2, pY2, pZ2;

		/// <summary>
		/// Start inverted so the first Vector3.Min/Max takes the first point as is.
		/// </summary>
		public Vector3 min = new Vector3( float.MaxValue, float.MaxValue, float.MaxValue );
		public Vector3 max = new Vector3( -float.MaxValue, -float.MaxValue, -float.MaxValue );
		public Vector2 uvMin = new Vector2( float.MaxValue, float.MaxValue );
		public Vector2 uvMax = new Vector2( -float.MaxValue, -float.MaxValue );

		public int unreadable;

		void ResetPart()
		{
			pn = pU = pV = pX = pY = pZ = pUX = pVY = pVZ = pU2 = pV2 = pX2 = pY2 = pZ2 = 0;
		}

		void FlushPart()
		{
			// One vertex has no spread; a part needs at least two for its centred sums to mean
			// anything. Example: u of 0 and 1 gives pU2 1 minus 1*1/2, a variance sum of 0.5.
			if ( pn >= 2 )
			{
				// Each sum is centred on this part's own mean before pooling, so two parts placed
				// 5 units apart do not register as a UV trend along x.
				covUX += pUX - pU * pX / pn;
				covVY += pVY - pV * pY / pn;
				covVZ += pVZ - pV * pZ / pn;
				varU += pU2 - pU * pU / pn;
				varV += pV2 - pV * pV / pn;
				varX += pX2 - pX * pX / pn;
				varY += pY2 - pY * pY / pn;
				varZ += pZ2 - pZ * pZ / pn;
			}
			// Always clear, even for a skipped part, so nothing carries into the next Add.
			ResetPart();
		}

		public void Add( Mesh mesh, Matrix4x4 m, int submeshIndex )
		{
			// A mesh that cannot give its positions is counted and NAMED, not
			// passed over.
			if ( !mesh.isReadable )
			{
				unreadable += 1;
				Debug.LogWarning( "[RoundTrip] Mesh '" + mesh.name + "' came back with no CPU copy (isReadable false), so it cannot be measured. The importer needs AssetLoaderOptions.ReadEnabled = true." );
				return;
			}
			// An out-of-range submesh index falls back to the whole mesh instead of failing.
			int[] indices = submeshIndex >= 0 && submeshIndex < mesh.subMeshCount
				? mesh.GetTriangles( submeshIndex )
				: mesh.triangles;
			if ( indices == null || indices.Length == 0 )
				return;

			Vector3[] vertices = mesh.vertices;
			Vector2[] uvs = mesh.uv;
			// UVs are used only when there is exactly one per vertex; otherwise positions and
			// bounds are still measured.
			bool hasUv = uvs != null && uvs.Length == vertices.Length;

			parts += 1;
			// Assumes a triangle topology, three indices per triangle.
			tris += indices.Length / 3;
			any = true;

			// One pass over only the vertices THIS part references, rather than
			// every vertex the mesh holds.
			HashSet<int> referenced = new HashSet<int>();
			for ( int i = 0; i < indices.Length; i++ )
				referenced.Add( indices[ i ] );

			foreach ( int idx in referenced )
			{
				// Out-of-range indices are ignored rather than thrown on, and are not counted.
				if ( idx < 0 || idx >= vertices.Length )
					continue;

				verts += 1;
				Vector3 p = m.MultiplyPoint3x4( vertices[ idx ] );
				min = Vector3.Min( min, p );
				max = Vector3.Max( max, p );

				if ( !hasUv )
					continue;
				uvVerts += 1;
				Vector2 uv = uvs[ idx ];
				uvMin = Vector2.Min( uvMin, uv );
				uvMax = Vector2.Max( uvMax, uv );

				pn += 1;
				pU += uv.x; pV += uv.y;
				pX += p.x; pY += p.y; pZ += p.z;
				// Products are taken in double to keep precision across many vertices.
				pUX += (double)uv.x * p.x;
				pVY += (double)uv.y * p.y;
				pVZ += (double)uv.y * p.z;
				pU2 += (double)uv.x * uv.x;
				pV2 += (double)uv.y * uv.y;
				pX2 += (double)p.x * p.x;
				pY2 += (double)p.y * p.y;
				pZ2 += (double)p.z * p.z;
			}
			FlushPart();
		}

		static float Correlation( double cov, double va, double vb )
		{
			// Zero variance on either side means a degenerate mesh (a line, or a
			// single point). Correlation is undefined there, and claiming +1 would
			// be a wrong answer that looks right.
			if ( va <= 1e-12 || vb <= 1e-12 )
				return 0;
			// Pooled sums give the Pearson coefficient; clamped because rounding can push it just
			// past +-1.
			double r = cov / System.Math.Sqrt( va * vb );
			if ( r > 1 ) r = 1;
			if ( r < -1 ) r = -1;
			return (float)r;
		}

		public void Finish( RoundTripFingerprint fp )
		{
			fp.unreadableParts = unreadable;
			// A fingerprint whose every mesh was unreadable or empty stays invalid, keeping only
			// the unreadable count.
			fp.valid = any && parts > 0;
			if ( !fp.valid )
				return;

			fp.partCount = parts;
			fp.triangleCount = tris;
			fp.vertexCount = verts;
			fp.uvVertexCount = uvVerts;
			fp.boundsMin = min;
			fp.boundsMax = max;

			// With no UV vertices the UV fields keep their zero defaults, not the inverted
			// sentinels.
			if ( uvVerts > 0 )
			{
				fp.uvMin = uvMin;
				fp.uvMax = uvMax;
				fp.uvVsX = Correlation( covUX, varU, varX );
				fp.uvVsY = Correlation( covVY, varV, varY );
				// v is compared against both y and z so a map laid onto the horizontal plane is
				// still caught.
				fp.uvVsZ = Correlation( covVZ, varV, varZ );
			}
		}
	}
}
