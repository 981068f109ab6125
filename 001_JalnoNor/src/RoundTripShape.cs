/*
 * Builds small test meshes by hand (a quad, a 24-vertex box and a square grid) and gives each an x
 * offset for placement. Every shape spans -1 to 1 on its axes and has positions, normals, UV0 over
 * the unit square, and triangles, and its bounds are recalculated after the triangles are set.
 * BuildAll returns the meshes in the same order as the names from AllNames, so index i matches
 * across both lists and PlacementFor(i).
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Small hand-built test meshes for the round-trip checks.
/// </summary>
public static class RoundTripShape
{
	public const float TestMmPerUnit = 37.5f;

	public static List<Mesh> BuildAll()
	{
		List<Mesh> list = new List<Mesh>();
		list.Add( BuildQuad() );
		list.Add( BuildBox() );
		list.Add( BuildGrid( 4 ) );
		return list;
	}

	public static List<string> AllNames()
	{
		return new List<string>() { "RT_Quad", "RT_Box", "RT_Grid" };
	}

	// ---- Quad ------------------------------------------------------------
	// Square from -1 to 1 in x and y, two triangles, normals facing -z.

	public static Mesh BuildQuad()
	{
		Mesh m = new Mesh();
		m.name = "RT_Quad";

		m.vertices = new Vector3[]
		{
			new Vector3( -1, -1, 0 ),
			new Vector3(  1, -1, 0 ),
			new Vector3(  1,  1, 0 ),
			new Vector3( -1,  1, 0 )
		};
		// UV0 covers the unit square.
		m.uv = new Vector2[]
		{
			new Vector2( 0,  0 ),
			new Vector2( 1,  0 ),
			new Vector2( 1,  1 ),
			new Vector2( 0,  1 )
		};
		m.normals = new Vector3[]
		{
			Vector3.back, Vector3.back, Vector3.back, Vector3.back
		};
		// Wound 0,2,1 and 0,3,2 to match the -z normals.
		m.triangles = new int[]
		{
			0, 2, 1,
			0, 3, 2
		};
		m.RecalculateBounds();
		return m;
	}

	// ---- Box -------------------------------------------------------------
	// Cube from -1 to 1, 24 vertices (four per face), 12 triangles, hand normals.

	public static Mesh BuildBox()
	{
		Mesh m = new Mesh();
		m.name = "RT_Box";

		Vector3[] normals = new Vector3[] {
			Vector3.forward, Vector3.back, Vector3.right, Vector3.left, Vector3.up, Vector3.down
		};

		List<Vector3> verts = new List<Vector3>( 24 );
		List<Vector3> norms = new List<Vector3>( 24 );
		List<Vector2> uv0 = new List<Vector2>( 24 );
		List<int> tris = new List<int>( 36 );

		for ( int f = 0; f < normals.Length; f++ )
		{
			Vector3 n = normals[ f ];
			// Rotating the components of an axis normal gives a different axis perpendicular to
			// it. For n = forward (0,0,1), u = (0,1,0) and v = Cross(n, u) = (-1,0,0), so the
			// corners n ± u ± v lie on the face z = 1 and span -1 to 1.
			Vector3 u = new Vector3( n.y, n.z, n.x );
			Vector3 v = Vector3.Cross( n, u );

			// Base index of this face's four vertices; the triangle indices below are offsets from
			// it.
			int b = verts.Count;
			verts.Add( n - u - v );
			verts.Add( n + u - v );
			verts.Add( n + u + v );
			verts.Add( n - u + v );
			for ( int i = 0; i < 4; i++ )
				norms.Add( n );
			uv0.Add( new Vector2( 0, 0 ) );
			uv0.Add( new Vector2( 1, 0 ) );
			uv0.Add( new Vector2( 1, 1 ) );
			uv0.Add( new Vector2( 0, 1 ) );

			// Two triangles, 0,1,2 and 0,2,3, split the face along its 0-2 diagonal, giving 6
			// faces × 6 = 36 indices.
			tris.Add( b + 0 ); tris.Add( b + 1 ); tris.Add( b + 2 );
			tris.Add( b + 0 ); tris.Add( b + 2 ); tris.Add( b + 3 );
		}

		m.SetVertices( verts );
		m.SetNormals( norms );
		m.SetUVs( 0, uv0 );
		m.SetTriangles( tris, 0 );
		m.RecalculateBounds();
		return m;
	}

	// ---- Grid ------------------------------------------------------------
	// n x n cells over the square from -1 to 1, shared vertices, UV0 across the
	// unit square, normals facing -z.

	public static Mesh BuildGrid( int n )
	{
		// Values below 1 are raised to 1, so there is always at least one cell and the arrays are
		// never empty.
		if ( n < 1 )
			n = 1;

		Mesh m = new Mesh();
		m.name = "RT_Grid";

		int side = n + 1;
		Vector3[] verts = new Vector3[ side * side ];
		Vector2[] uv = new Vector2[ side * side ];
		Vector3[] norms = new Vector3[ side * side ];

		for ( int j = 0; j < side; j++ )
		{
			for ( int i = 0; i < side; i++ )
			{
				// Row-major index. With n = 4 (side 5), i = 2 and j = 1 give k = 7, position (0,
				// -0.5, 0) and UV (0.5, 0.25).
				int k = j * side + i;
				float x = i / (float)n;
				float y = j / (float)n;
				verts[ k ] = new Vector3( x * 2 - 1, y * 2 - 1, 0 );
				uv[ k ] = new Vector2( x, y );
				norms[ k ] = Vector3.back;
			}
		}

		// n × n cells with two triangles each, so six indices per cell.
		int[] tris = new int[ n * n * 6 ];
		int t = 0;
		for ( int j = 0; j < n; j++ )
		{
			for ( int i = 0; i < n; i++ )
			{
				int a = j * side + i;
				int b = a + 1;
				int c = a + side;
				int d = c + 1;
				// Corner a is bottom-left, b is to its right, c is above a and d is diagonal. The
				// order a,c,b runs clockwise in xy, like the quad's 0,2,1.
				tris[ t++ ] = a; tris[ t++ ] = c; tris[ t++ ] = b;
				tris[ t++ ] = b; tris[ t++ ] = c; tris[ t++ ] = d;
			}
		}

		m.vertices = verts;
		m.uv = uv;
		m.normals = norms;
		m.triangles = tris;
		m.RecalculateBounds();
		return m;
	}

	public static Matrix4x4 PlacementFor( int index )
	{
		// Each shape spans 2 units in x, so a 5-unit step leaves a 3-unit gap between neighbours;
		// for example, index 2 sits at x = 10.
		return Matrix4x4.TRS( new Vector3( index * 5f, 0f, 0f ), Quaternion.identity, Vector3.one );
	}
}
