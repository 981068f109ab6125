/// <summary>
/// One polygon of the retopo mesh, stored as indices into the builder's vertex list. Valid accepts
/// only triangles and quads whose indices are non-negative and all different.
/// </summary>
public class RetopoFace
{
    public int[] indices;

    public RetopoFace() { indices = new int[0]; }

    public RetopoFace(int[] faceIndices)
    {
        // A null argument becomes an empty array, which Valid rejects.
        indices = faceIndices != null ? faceIndices : new int[0];
    }

    public bool IsQuad { get { return indices != null && indices.Length == 4; } }
    public bool IsTriangle { get { return indices != null && indices.Length == 3; } }

    public bool Valid
    {
        get
        {
            if (indices == null) return false;
            // Valid does not check an upper bound on the indices; AddFace does that check. For
            // example, {0, 1, 1} fails because of the repeated index.
            if (indices.Length != 3 && indices.Length != 4) return false;
            for (int i = 0; i < indices.Length; i++)
            {
                if (indices[i] < 0) return false;
                for (int j = i + 1; j < indices.Length; j++)
                {
                    if (indices[i] == indices[j]) return false;
                }
            }
            return true;
        }
    }
}
