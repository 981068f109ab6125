/*
 * Loads a USD model through a native library and turns it into a Unity GameObject hierarchy.
 * TryLoad checks the native API version, opens a handle and reads scene counts. It copies every
 * mesh once with CopyMesh, then builds one child object per valid node that shares a copied mesh,
 * applies the converted node transform and gives each submesh its own material. Handedness is
 * flipped by negating X in positions, normals and node matrices, with triangle winding reversed to
 * match. The native handle is freed in finally on every path, and failures come back as false plus
 * a message instead of an exception.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using UnityEngine;

public static class CWUSDBridge
{
    /// <summary>
    /// Caps native vertex and index counts before arrays are sized, so at the cap a position buffer
    /// of 300,000,000 × 3 = 900,000,000 floats still fits an int length.
    /// </summary>
    private const ulong MaximumManagedElements = 300000000UL;

    public static bool TryLoad(string path, Material fallbackMaterial, out GameObject model, out string error)
    {
        int sourceMeshIndex = 0;
        model = null;
        error = null;
        // Starting at zero lets finally free the handle only when CWUSD_Load actually produced
        // one.
        IntPtr handle = IntPtr.Zero;
        try
        {
            // The version is checked before any other entry point is used, so a mismatched library
            // stops here.
            if (CWUSDNative.CWUSD_ApiVersion() != 1u)
            {
                throw new InvalidOperationException("The USD importer version is incompatible.");
            }
            // Success needs both a return of 1 and a non-zero handle; the native last-error text
            // becomes the message, or the fallback when it is null or empty.
            if (CWUSDNative.CWUSD_Load(path, ref handle) != 1 || handle == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    ReadUtf8(CWUSDNative.CWUSD_GetLastError(), "The USD model could not be read."));
            }
            ulong meshCount;
            ulong nodeCount;
            int upAxis;
            double metersPerUnit;
            // A scene must have at least one mesh, and both counts are capped at 100000; a node
            // count of zero gives an empty root.
            if (CWUSDNative.CWUSD_GetSceneInfo(handle, out meshCount, out nodeCount, out upAxis, out metersPerUnit) !=
                1 || meshCount == 0 || meshCount > 100000 || nodeCount > 100000)
            {
                throw new InvalidOperationException("The USD model contains invalid scene data.");
            }
            // All meshes are copied before any node is built so several nodes can share one Mesh
            // through sharedMesh; a failure in any mesh aborts the whole import.
            var meshes = new Mesh[CheckedLength(meshCount)];
            for (ulong meshIndex = 0; meshIndex < meshCount; ++meshIndex)
            {
                meshes[CheckedLength(meshIndex)] = CopyMesh(handle, meshIndex);
            }
            GameObject root = new GameObject("ImportedModel");
            for (ulong nodeIndex = 0; nodeIndex < nodeCount; ++nodeIndex)
            {
                // Receives 16 doubles that ApplyTransform reads as a 4×4 matrix.
                double[] source = new double[16];
                if (CWUSDNative.CWUSD_GetNode(
                    handle,
                    nodeIndex,
                    ref sourceMeshIndex,
                    source,
                    16UL) != 1 ||
                    sourceMeshIndex < 0 ||
                    sourceMeshIndex >= meshes.Length)
                {
                    // A node whose native call fails or whose mesh index is out of range is
                    // skipped rather than treated as an error.
                    continue;
                }
                GameObject item = new GameObject(ReadUtf8(
                    CWUSDNative.CWUSD_GetNodeName(handle, nodeIndex),
                    "USD Mesh"));
                item.transform.SetParent(root.transform, false);
                ApplyTransform(item.transform, source, upAxis, metersPerUnit);
                MeshFilter filter = item.AddComponent<MeshFilter>();
                filter.sharedMesh = meshes[sourceMeshIndex];
                MeshRenderer renderer = item.AddComponent<MeshRenderer>();
                // One material per submesh keeps renderer slots aligned with submesh indices.
                var materials = new Material[filter.sharedMesh.subMeshCount];
                for (int submeshIndex = 0; submeshIndex < materials.Length; ++submeshIndex)
                {
                    materials[submeshIndex] = CreateNodeMaterial(
                        fallbackMaterial,
                        item.name,
                        submeshIndex);
                }
                renderer.sharedMaterials = materials;
            }
            model = root;
            return true;
        }
        catch (DllNotFoundException)
        {
            // These three exceptions come from P/Invoke failing to bind the native library or one
            // of its functions.
            error = "USD import support is not installed for this platform.";
        }
        catch (EntryPointNotFoundException)
        {
            error = "USD import support is out of date.";
        }
        catch (BadImageFormatException)
        {
            error = "USD import support could not be loaded.";
        }
        catch (Exception exception)
        {
            // Catches the InvalidOperationException messages thrown above and OverflowException
            // from checked casts.
            error = exception.Message;
        }
        finally
        {
            if (handle != IntPtr.Zero)
            {
                CWUSDNative.CWUSD_Free(handle);
            }
            // model is set only just before return true, so it is null on every failure path and
            // the error is logged once.
            if (model == null && !string.IsNullOrEmpty(error))
            {
                Debug.LogError("[CWUSD] " + error);
            }
        }
        return false;
    }

    /// <summary>
    /// Validates counts, copies positions mirrored on X and builds submeshes with reversed winding.
    /// It then adds optional UVs and normals, recalculates normals when none were set, and computes
    /// bounds once at the end.
    /// </summary>
    private static Mesh CopyMesh(IntPtr handle, ulong meshIndex)
    {
        ulong vertexCount;
        ulong indexCount;
        int hasNormals;
        int hasUVs;
        if (CWUSDNative.CWUSD_GetMeshInfo(
            handle,
            meshIndex,
            out vertexCount,
            out indexCount,
            out hasNormals,
            out hasUVs
        ) != 1 || vertexCount == 0 || vertexCount > MaximumManagedElements ||
            indexCount == 0 || indexCount > MaximumManagedElements)
        {
            throw new InvalidOperationException("The USD model contains invalid mesh data.");
        }
        int vertexElements = CheckedLength(vertexCount);
        // indexCount is only range-checked here; it later bounds each submesh's index count.
        CheckedLength(indexCount);
        var rawPositions = new float[checked(vertexElements * 3)];
        if (CWUSDNative.CWUSD_CopyPositions(
            handle,
            meshIndex,
            rawPositions,
            (ulong)rawPositions.Length
        ) != 1)
        {
            throw new InvalidOperationException("The USD model geometry could not be copied.");
        }
        var vertices = new Vector3[vertexElements];
        for (int index = 0, source = 0; index < vertexElements; ++index, source += 3)
        {
            // Negating X mirrors the geometry to match the mirror applied in ApplyTransform.
            vertices[index] = new Vector3(-rawPositions[source], rawPositions[source + 1], rawPositions[source + 2]);
        }
        var mesh = new Mesh
        {
            name = ReadUtf8(CWUSDNative.CWUSD_GetMeshName(handle, meshIndex), "USD Mesh")
        };
        // A 16-bit index buffer reaches at most vertex 65535, so larger meshes switch to 32-bit
        // indices before triangles are assigned.
        if (vertexElements > 65535)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        mesh.vertices = vertices;
        ulong submeshCount;
        if (CWUSDNative.CWUSD_GetSubmeshCount(handle, meshIndex, out submeshCount) != 1 ||
            submeshCount == 0 || submeshCount > 65535)
        {
            throw new InvalidOperationException("The USD model contains invalid material subsets.");
        }
        mesh.subMeshCount = CheckedLength(submeshCount);
        ulong submeshIndexCount = 0;
        for (ulong submeshIndex = 0; submeshIndex < submeshCount; ++submeshIndex)
        {
            if (CWUSDNative.CWUSD_GetSubmeshIndexCount(
                handle,
                meshIndex,
                submeshIndex,
                ref submeshIndexCount) != 1 ||
                submeshIndexCount == 0 || submeshIndexCount > indexCount || submeshIndexCount % 3 != 0)
            {
                throw new InvalidOperationException("The USD model contains invalid submesh topology.");
            }
            var rawIndices = new uint[CheckedLength(submeshIndexCount)];
            if (CWUSDNative.CWUSD_CopySubmeshIndices(
                handle,
                meshIndex,
                submeshIndex,
                rawIndices,
                submeshIndexCount) != 1)
            {
                throw new InvalidOperationException("The USD model submeshes could not be copied.");
            }
            var indices = new int[rawIndices.Length];
            // Swapping the second and third index reverses winding, because the X mirror would
            // otherwise turn faces inside out: (0,1,2) becomes (0,2,1).
            for (int index = 0; index < indices.Length; index += 3)
            {
                indices[index] = checked((int)rawIndices[index]);
                indices[index + 1] = checked((int)rawIndices[index + 2]);
                indices[index + 2] = checked((int)rawIndices[index + 1]);
            }
            // Bounds are skipped per submesh because RecalculateBounds runs once after all
            // geometry is set.
            mesh.SetTriangles(
                indices,
                CheckedLength(submeshIndex),
                calculateBounds: false);
        }
        if (hasUVs == 1)
        {
            var rawUvs = new float[checked(vertexElements * 2)];
            // A failed UV copy is tolerated, and the mesh is simply left without UVs.
            if (CWUSDNative.CWUSD_CopyUVs(handle, meshIndex, rawUvs, (ulong)rawUvs.Length) == 1)
            {
                var uvs = new Vector2[vertexElements];
                for (int index = 0, source = 0; index < vertexElements; ++index, source += 2)
                {
                    uvs[index] = new Vector2(rawUvs[source], rawUvs[source + 1]);
                }
                mesh.uv = uvs;
            }
        }
        if (hasNormals == 1)
        {
            var rawNormals = new float[checked(vertexElements * 3)];
            if (CWUSDNative.CWUSD_CopyNormals(handle, meshIndex, rawNormals, (ulong)rawNormals.Length) ==
                1)
            {
                var normals = new Vector3[vertexElements];
                for (int index = 0, source = 0; index < vertexElements; ++index, source += 3)
                {
                    // Normals are mirrored like positions and renormalized.
                    normals[index] = new Vector3(-rawNormals[source], rawNormals[source + 1], rawNormals[source + 2]).normalized;
                }
                mesh.normals = normals;
            }
        }
        // Covers both a mesh without native normals and a failed normal copy, since unassigned
        // normals read back as an empty array.
        if (mesh.normals == null || mesh.normals.Length != vertexElements)
        {
            mesh.RecalculateNormals();
        }
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void ApplyTransform(Transform target, double[] source, int upAxis, double metersPerUnit)
    {
        var matrix = new Matrix4x4();
        for (int row = 0; row < 4; ++row)
        {
            for (int column = 0; column < 4; ++column)
            {
                // Consecutive source values fill a column, so source[12..14] land in column 3 rows
                // 0..2, which GetColumn(3) later reads as translation.
                matrix[row, column] = (float)source[column * 4 + row];
            }
        }
        // An up-axis value of 2 rotates −90° about X and 0 rotates 90° about Z; any other value
        // leaves the matrix unrotated.
        Matrix4x4 sourceUp = Matrix4x4.identity;
        if (upAxis == 2)
        {
            sourceUp = Matrix4x4.Rotate(Quaternion.Euler(-90.0f, 0.0f, 0.0f));
        }
        else if (upAxis == 0)
        {
            sourceUp = Matrix4x4.Rotate(Quaternion.Euler(0.0f, 0.0f, 90.0f));
        }
        Matrix4x4 mirror = Matrix4x4.Scale(new Vector3(-1.0f, 1.0f, 1.0f));
        // Wrapping in mirror on both sides expresses the transform in the X-mirrored space the
        // meshes use, with the up-axis rotation applied after the node matrix.
        Matrix4x4 transform = mirror * sourceUp * matrix * mirror;
        Vector3 position = transform.GetColumn(3);
        // metersPerUnit scales translation and scale alike; for example, 0.01 turns 100 units into
        // 1.
        target.localPosition = position * (float)metersPerUnit;
        target.localRotation = transform.rotation;
        var scale = transform.lossyScale * (float)metersPerUnit;
        // A rotation cannot hold a reflection, so a negative determinant is carried by negating
        // the X scale.
        if (transform.determinant < 0.0f)
        {
            scale.x = -scale.x;
        }
        target.localScale = scale;
    }

    /// <summary>
    /// Clones the template per submesh with the name template_node_index, or falls back to
    /// ImportedMaterialFactory.CreateWhite when no template is given.
    /// </summary>
    private static Material CreateNodeMaterial(Material template, string nodeName, int submeshIndex)
    {
        if (template != null)
        {
            return new Material(template)
            {
                name = template.name + "_" + nodeName + "_" + submeshIndex
            };
        }
        return ImportedMaterialFactory.CreateWhite(nodeName + "_" + submeshIndex);
    }

    /// <summary>
    /// Turns counts above int.MaxValue, such as 2^31, into a user-facing message instead of an
    /// OverflowException.
    /// </summary>
    private static int CheckedLength(ulong value)
    {
        if (value > int.MaxValue)
        {
            throw new InvalidOperationException("The USD model is too large.");
        }
        return checked((int)value);
    }

    private static string ReadUtf8(IntPtr pointer, string fallback)
    {
        if (pointer == IntPtr.Zero)
        {
            return fallback;
        }
        int length = 0;
        // The scan stops at 1 MiB, so a string with no terminator within that range yields the
        // fallback, as does an empty one.
        while (length < 1048576 && Marshal.ReadByte(pointer, length) != 0)
        {
            ++length;
        }
        if (length == 0 || length == 1048576)
        {
            return fallback;
        }
        var bytes = new byte[length];
        Marshal.Copy(pointer, bytes, 0, length);
        var value = Encoding.UTF8.GetString(bytes);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }
}
