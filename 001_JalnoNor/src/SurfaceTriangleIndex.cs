/*
 * Builds a uniform voxel grid over a set of local-space triangles and answers two queries against
 * it: the nearest surface point to a given point, and the first ray hit. Each query returns the
 * interpolated original UV0, the triangle's submesh and the distance. Build must run first: it
 * copies the non-degenerate triangles into parallel arrays, pads their bounds by one cell, and
 * registers each triangle in every cell its axis-aligned box overlaps. FindClosest scans cubic
 * shells of cells outward from the query cell, and Raycast walks cell by cell along the ray. Both
 * apply the same optional normal filter and share CellOf, KeyOf and the triangle arrays.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

/// <summary>
/// 把一组局部空间三角形建成一个静态的三角形索引。**不改 Mesh**——只用来把
/// 「已知点」或「射线」映射回原始 UV0 与 submesh。
///
/// 每个三角存下的几何：
///   - 局部空间的 triPos（用来做 closest-point / 射线相交）
///   - 每三角的 UV0（原始输入里的 uv，供命中点插值 UV 用）
///   - 每三角的 submesh 索引（多材质 mesh 时用来决定往哪一张贴图写）
///   - 每三角的单位法线（按 queryNormal 做朝向过滤——只接受正对查询方向的表面）
///
/// 结构：统一体素网格 + 每格三角列表，每个三角按包围盒登记到它覆盖的所有格子。
///
/// 查询接口分两种（分别对应「已知点」和「光线求交」两种用法）：
///   1. FindClosest(p, queryNormal, maxDistance, minNormalDot, out uv, out submesh, out distance)
///      —— 给我一个 p，返回离它**最近**、且朝向通过过滤的三角上最近点的 uv。
///      算法：从查询格子向外一圈一圈扩；命中后，一旦下一圈的最小可能距离已经
///            超过当前最优距离就停止——这样找到的是真正的数学最近点。
///   2. Raycast(origin, direction, maxDistance, queryNormal, minNormalDot, out uv, out submesh, out distance)
///      —— Amanatides-Woo 体素步进 + 射线-三角求交。同 FindClosest 一样做朝向过滤。
///
/// triPos / triUv 以 triIndex * 3 + k (k=0..2) 访问，triSubmesh / triNormal 以 triIndex 访问。
/// </summary>
public class SurfaceTriangleIndex : MonoBehaviour
{
    /// <summary>格子边长 = 包围盒最长轴 / gridResolution。调大会让格子更细，但查询时要扫的圈数也更多。
    /// 需要在 Build() 之前设置好，Build 时才会生效。
    /// </summary>
    public int gridResolution = 64;

    // ----- 在 Inspector 里可见的状态字段 -----
    public int triangleCount;      // 被收录的三角总数
    public int occupiedCells;      // 有三角的格子数——用来看稀疏度
    /// <summary>
    /// Edge length of the cubic cells, set by Build as the longest bounds axis divided by
    /// gridResolution; for example, a 2 x 1 x 0.5 mesh with resolution 64 gets 0.03125.
    /// </summary>
    public float cellSize;
    /// <summary>
    /// Padded bounds: the triangle bounds grown by one cellSize on every side. Cell indices and ray
    /// clipping are measured from gridMin and gridMax.
    /// </summary>
    public Vector3 gridMin;
    public Vector3 gridMax;
    /// <summary>
    /// Set only at the end of a Build that kept at least one triangle; both queries return false
    /// while it is false.
    /// </summary>
    public bool isBuilt;

    // 逐三角数据（索引 i = 三角索引 0..triangleCount-1）
    // triPos[i*3+0..2] 三角三个顶点的**局部空间**位置 —— 给 closest-point 与射线求交用的
    // triUv[i*3+0..2]  三顶点的原始 UV0
    // triSubmesh[i]    三角落在哪个 submesh 里（mesh 有 N 个 submesh 时，
    //                  子网格 k 的材质 UV 与主材质可能有差，写对应的贴图槽就行）
    // triNormal[i]     三角局部空间单位法线（用来正对镜头过滤）
    private Vector3[] triPos;
    private Vector2[] triUv;
    private int[] triSubmesh;
    private Vector3[] triNormal;

    // 统一体素网格：一个 long key 对应一个体素，里边是命中该体素的三角索引列表。
    // long key (x<<42 | y<<21 | z) 把三轴格坐标打包在一起，每轴 21 位，
    // 所以每轴格子数不能超过 2^21 = 2097152。
    private Dictionary<long, List<int>> cells;
    /// <summary>
    /// Cell counts per axis. CellOf clamps coordinates into 0..count-1, and the queries treat
    /// indices outside that range as off-grid.
    /// </summary>
    private int cellsX, cellsY, cellsZ;

    /// <summary>
    /// 用一组「局部空间三角」构建索引。几何本身会被拷进这个组件，Build 返回后
    /// 调用方把自己的数组丢掉也没关系。
    ///
    /// positions / uvs：必须是**三个一组**对齐过来 —— 第 i 组（顶点索引
    /// [i*3, i*3+1, i*3+2]）组成一个三角。
    /// submeshOf 是**每三角**的 submesh 索引（长度至少 = positions.Count/3）。
    /// 这样多材质 mesh（例如书的封面上用底材质+贴纸材质两个 submesh）也能处理。
    ///
    /// 顶点数不是 3 的倍数时，只保留完整的三角组；退化（零面积）的三角会跳过。
    /// </summary>
    public void Build(List<Vector3> positions, List<Vector2> uvs, List<int> submeshOf)
    {
        // State is cleared first, so any early return below leaves the component unbuilt instead
        // of holding data from an earlier Build.
        isBuilt = false;
        cells = null;
        triPos = null; triUv = null; triSubmesh = null; triNormal = null;
        triangleCount = 0;
        occupiedCells = 0;

        if (positions == null || uvs == null || submeshOf == null) return;
        // Positions and UVs must match one-to-one; fewer than three positions cannot form a
        // triangle.
        if (positions.Count < 3 || positions.Count != uvs.Count) return;

        // Integer division drops a trailing partial group; for example, 10 positions give 3
        // triangles and the tenth vertex is ignored.
        int groups = positions.Count / 3;
        if (submeshOf.Count < groups) return;

        // 第一遍：筛出完整 / 非退化的三角，存到中间列表。
        var positionsOut = new List<Vector3>(positions.Count);
        var uvsOut = new List<Vector2>(uvs.Count);
        var submeshOut = new List<int>(groups);
        var normOut = new List<Vector3>(groups);
        Vector3 boundsMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 boundsMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

        for (int g = 0; g < groups; g++)
        {
            Vector3 p0 = positions[g * 3];
            Vector3 p1 = positions[g * 3 + 1];
            Vector3 p2 = positions[g * 3 + 2];
            // The cross product's length is twice the triangle area. Dividing the cross product by
            // that length gives the unit normal stored below, and its direction follows the p0,
            // p1, p2 winding.
            Vector3 cross = Vector3.Cross(p1 - p0, p2 - p0);
            float area = cross.magnitude;
            if (area < 1e-12f)
            {
                continue; // 退化三角（零面积）—— 没法定法线方向，跳过
            }

            positionsOut.Add(p0); positionsOut.Add(p1); positionsOut.Add(p2);
            uvsOut.Add(uvs[g * 3]); uvsOut.Add(uvs[g * 3 + 1]); uvsOut.Add(uvs[g * 3 + 2]);
            // submeshOf is read by the original group index g while the output lists are
            // compacted, so surviving triangle t can come from a later g once degenerate ones are
            // skipped.
            submeshOut.Add(submeshOf[g]);
            normOut.Add(cross / area);

            boundsMin = Vector3.Min(boundsMin, Vector3.Min(p0, Vector3.Min(p1, p2)));
            boundsMax = Vector3.Max(boundsMax, Vector3.Max(p0, Vector3.Max(p1, p2)));
        }

        triangleCount = submeshOut.Count;
        if (triangleCount == 0) return;

        triPos = positionsOut.ToArray();
        triUv = uvsOut.ToArray();
        triSubmesh = submeshOut.ToArray();
        triNormal = normOut.ToArray();

        // 格网范围：用局部包围盒，格子边长按最长轴 / gridResolution 取，
        // 这样切成的格子是正方体、查询算法的距离比较就没有各向异性。
        // 多向扩展一圈 1 个 cellSize，保证表面刚好落到格外沿时也有格可查。
        Vector3 ext = boundsMax - boundsMin;
        float extMax = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
        // Keeps cellSize above zero even when every kept vertex lies within a tiny extent.
        if (extMax <= 1e-6f) extMax = 1e-6f;
        // Max(1, ...) stops a zero or negative gridResolution from dividing by zero or making the
        // cell size negative.
        cellSize = extMax / Mathf.Max(1, gridResolution);
        Vector3 padDir = new Vector3(cellSize, cellSize, cellSize);
        gridMin = boundsMin - padDir;
        gridMax = boundsMax + padDir;

        Vector3 span = gridMax - gridMin;
        // Counts cover the padded span. With extent 2 and resolution 64, the longest axis gets
        // ceil((2 + 2 * 0.03125) / 0.03125) = 66 cells.
        cellsX = Mathf.Max(1, Mathf.CeilToInt(span.x / cellSize));
        cellsY = Mathf.Max(1, Mathf.CeilToInt(span.y / cellSize));
        cellsZ = Mathf.Max(1, Mathf.CeilToInt(span.z / cellSize));

        // The capacity is only a starting size; the dictionary grows as more cells are occupied.
        cells = new Dictionary<long, List<int>>(triangleCount * 2);

        // 把每个三角按其包围盒命中的格子全都登记进去（保守近似——不算三角与格的精确相交，
        // 只算包围盒覆盖）。多登记几格只是查询时多检几个三角；漏登记则可能错过真正
        // 最近的三角，后果更严重。
        for (int t = 0; t < triangleCount; t++)
        {
            Vector3 t0 = triPos[t * 3 + 0];
            Vector3 t1 = triPos[t * 3 + 1];
            Vector3 t2 = triPos[t * 3 + 2];
            Vector3 tmin = Vector3.Min(t0, Vector3.Min(t1, t2));
            Vector3 tmax = Vector3.Max(t0, Vector3.Max(t1, t2));

            // CellOf clamps, so the box corners always map to valid cells and the nested loops
            // below stay inside the grid.
            CellOf(tmin, out int minX, out int minY, out int minZ);
            CellOf(tmax, out int maxX, out int maxY, out int maxZ);

            for (int cz = minZ; cz <= maxZ; cz++)
            for (int cy = minY; cy <= maxY; cy++)
            for (int cx = minX; cx <= maxX; cx++)
            {
                long key = KeyOf(cx, cy, cz);
                if (!cells.TryGetValue(key, out var list))
                {
                    list = new List<int>(4);
                    cells[key] = list;
                }
                list.Add(t);
            }
        }

        occupiedCells = cells.Count;
        isBuilt = true;
    }

    // ==================================================================
    //  查询 1 —— 已知点的最近三角
    // ==================================================================

    /// <summary>
    /// 寻找离 p **最近**、且朝向通过过滤（与 queryNormal 的点积不小于 minNormalDot）的三角，
    /// 返回三角内最近点在「原始 UV0 空间」中的 UV、该三角的 submesh 索引和距离。
    ///
    /// 算法：
    ///   1. 先把 p 投到格子里，作为起点格子。
    ///   2. 一圈一圈向外扩（ring = 0 → maxRings，受 maxDistance 和格网大小限制）。
    ///   3. 对每个圈里的每个三角执行**真正的 closest-point-on-triangle** 计算
    ///      （3 边 voronoi 区域判定，常数时间），并做朝向过滤 + 最大距离裁剪。
    ///   4. 已有命中时，一旦这一圈的最小可能距离超过当前最优距离就停止。
    /// </summary>
    public bool FindClosest(
        Vector3 p,
        Vector3 queryNormal,
        float maxDistance,
        float minNormalDot,
        out Vector2 oldUv,
        out int submesh,
        out float distance)
    {
        oldUv = Vector2.zero;
        submesh = -1;
        distance = 0f;

        if (!isBuilt || cells == null) return false;

        // A near-zero queryNormal turns the orientation filter off, and minNormalDot is then
        // ignored.
        bool useNormalFilter = queryNormal.sqrMagnitude > 1e-12f;
        if (useNormalFilter)
        {
            queryNormal = queryNormal.normalized;
        }

        // CellOf clamps, so a query point outside the grid starts from the nearest border cell.
        CellOf(p, out int cx0, out int cy0, out int cz0);

        // Starting bestSqr at maxDistance squared builds the distance cap into the comparison:
        // only triangles strictly closer than maxDistance can be accepted.
        float bestSqr = maxDistance * maxDistance;
        bool found = false;
        Vector2 bestUv = Vector2.zero;
        int bestSub = -1;

        // The ring limit covers maxDistance in whole cells plus one and is capped at the largest
        // axis count. For example, maxDistance 0.1 with cellSize 0.03125 gives ceil(3.2) + 1 = 5
        // rings.
        int maxRings = Mathf.CeilToInt(maxDistance / Mathf.Max(cellSize, 1e-6f)) + 1;
        int maxPossibleRing = Mathf.Max(cellsX, Mathf.Max(cellsY, cellsZ));
        if (maxRings > maxPossibleRing) maxRings = maxPossibleRing;

        for (int ring = 0; ring <= maxRings; ring++)
        {
            if (found)
            {
                // A cell in ring r lies at least r - 1 whole cells from any point inside the start
                // cell. Once that bound squared exceeds the best squared distance, no later ring
                // can be closer. With cellSize 0.03125 and a best distance of 0.05, ring 2 gives
                // 0.03125 and continues, and ring 3 gives 0.0625 and stops.
                float minDistThisRing = (ring - 1) * cellSize;
                if (minDistThisRing > 0 && minDistThisRing * minDistThisRing > bestSqr)
                {
                    break; // 当前已经最近的距离，剩下的格子不可能更近了
                }
            }

            // 只遍历这一圈的外壳——这样 "ring==0" 时就是自己的格子，不会重复 ring-1 的内容
            for (int cz = cz0 - ring; cz <= cz0 + ring; cz++)
            {
                if (cz < 0 || cz >= cellsZ) continue;
                for (int cy = cy0 - ring; cy <= cy0 + ring; cy++)
                {
                    if (cy < 0 || cy >= cellsY) continue;
                    for (int cx = cx0 - ring; cx <= cx0 + ring; cx++)
                    {
                        if (cx < 0 || cx >= cellsX) continue;

                        // 内部格在前几圈已经处理过，这里只处理至少有一轴落在圈边上的格子；
                        // ring==0 时就是起点格子本身。
                        bool isOnRing = (ring == 0) ||
                                        (cx == cx0 - ring || cx == cx0 + ring) ||
                                        (cy == cy0 - ring || cy == cy0 + ring) ||
                                        (cz == cz0 - ring || cz == cz0 + ring);
                        if (!isOnRing) continue;

                        long key = KeyOf(cx, cy, cz);
                        // Cells without triangles have no dictionary entry.
                        if (!cells.TryGetValue(key, out var list)) continue;

                        // A triangle registered in several cells may be tested more than once. A
                        // repeat gives the same distance, fails the strict less-than test, and
                        // leaves the result unchanged.
                        for (int k = 0; k < list.Count; k++)
                        {
                            int tri = list[k];

                            // 朝向过滤 ---
                            // queryNormal 已经归一化；triNormal 也是当初 Build 时归一化的。
                            // Dot = cos(angle)，小于 minNormalDot 的三角跳过。
                            if (useNormalFilter)
                            {
                                float dot = Vector3.Dot(triNormal[tri], queryNormal);
                                if (dot < minNormalDot) continue;
                            }

                            Vector3 ta = triPos[tri * 3];
                            Vector3 tb = triPos[tri * 3 + 1];
                            Vector3 tc = triPos[tri * 3 + 2];

                            // bary weights A, B and C in that order, matching triUv offsets 0, 1
                            // and 2; the midpoint of edge AB gives (0.5, 0.5, 0) and so the
                            // average of the first two UVs.
                            Vector3 cpoint = ClosestPointOnTriangle(p, ta, tb, tc, out Vector3 bary);
                            float sqr = (cpoint - p).sqrMagnitude;
                            if (sqr >= bestSqr) continue;

                            bestSqr = sqr;
                            bestUv = triUv[tri * 3] * bary.x +
                                     triUv[tri * 3 + 1] * bary.y +
                                     triUv[tri * 3 + 2] * bary.z;
                            bestSub = triSubmesh[tri];
                            found = true;
                        }
                    }
                }
            }
        }

        if (!found) return false;

        oldUv = bestUv;
        submesh = bestSub;
        // The square root is taken once at the end; every comparison above works on squared
        // distances.
        distance = Mathf.Sqrt(bestSqr);
        return true;
    }

    // ==================================================================
    //  查询 2 —— 射线求交（Amanatides-Woo 体素步进）
    // ==================================================================

    /// <summary>
    /// 查询局部空间中、从 origin 出发沿 direction 射出的射线，最近击中且朝向通过过滤
    /// （queryNormal）的三角；输出该三角上交点的 UV0 重心组合值、对应的 submesh 和距离。
    ///
    /// 最大距离 maxDistance。射线起点不需要在包围盒里——函数会先裁剪到包围盒入口。
    /// 射线如果根本打不到索引包围盒里，或没有朝向合格的三角被击中，就返回 false。
    ///
    /// 命中点的 UV 计算方式是**重心插值**——UV = u0 * tri0.uv + u1 * tri1.uv +
    /// u2 * tri2.uv。
    /// </summary>
    public bool Raycast(
        Vector3 origin,
        Vector3 dir,
        float maxDistance,
        Vector3 queryNormal,
        float minNormalDot,
        out Vector2 hitUv,
        out int submesh,
        out float distance)
    {
        hitUv = Vector2.zero;
        submesh = -1;
        distance = 0f;

        if (!isBuilt || cells == null)                      return false;
        if (dir.sqrMagnitude < 1e-12f)                       return false;

        // Normalising makes t a distance in local-space units, so maxDistance, RayTriangle's t and
        // the returned distance are all directly comparable.
        dir = dir.normalized;

        bool useNormalFilter = queryNormal.sqrMagnitude > 1e-12f;
        if (useNormalFilter)
        {
            queryNormal = queryNormal.normalized;
        }

        // 1. 把射线裁剪到包围盒上（标准 slab 法）。裁剪后 tEnter 就是开始体素步进的起点。
        //    射线全部落在包围盒外面（tEnter > tExit）就根本命中不了。
        if (!ClipToBounds(origin, dir, maxDistance, out float tEnter, out float tExit)) return false;

        // 2. 转成格子空间（起切点 + 方向参数化）
        Vector3 startCell = origin + dir * tEnter;
        // The entry point can sit exactly on the grid's far face, and CellOf's clamp keeps the
        // start cell inside the grid.
        CellOf(startCell, out int cx, out int cy, out int cz);

        // Amanatides-Woo 常量
        int stepX = dir.x > 0 ? 1 : (dir.x < 0 ? -1 : 0);
        int stepY = dir.y > 0 ? 1 : (dir.y < 0 ? -1 : 0);
        int stepZ = dir.z > 0 ? 1 : (dir.z < 0 ? -1 : 0);

        // Boundaries are measured from the original origin, not the entry point, so every t shares
        // one parameterisation with tEnter, tExit and RayTriangle's t.
        float tMaxX = NextBoundary(origin.x, dir.x, gridMin.x, cx, stepX);
        float tMaxY = NextBoundary(origin.y, dir.y, gridMin.y, cy, stepY);
        float tMaxZ = NextBoundary(origin.z, dir.z, gridMin.z, cz, stepZ);

        // tDelta is the t needed to cross one full cell along that axis; with cellSize 0.03125 and
        // dir.x 0.5 it is 0.0625.
        float tDeltaX = stepX == 0 ? float.MaxValue : Mathf.Abs(cellSize / dir.x);
        float tDeltaY = stepY == 0 ? float.MaxValue : Mathf.Abs(cellSize / dir.y);
        float tDeltaZ = stepZ == 0 ? float.MaxValue : Mathf.Abs(cellSize / dir.z);

        // 目前命中的最近距离（未命中时是包围盒出口；有了更近的命中就更新；返回 t 用这个）
        float tHit = tExit;
        bool found = false;
        Vector2 hitAcc = Vector2.zero;
        int hitSub = -1;

        // The iteration cap sits well above the number of cells a straight walk can cross, so
        // rounding in the stepping cannot keep the loop running indefinitely.
        int maxCellWalk = (cellsX + cellsY + cellsZ) * 3 + 8;
        // tStep holds the t at which the walk entered the current cell.
        float tStep = tEnter;

        // 3. 沿射线逐格走——格子里只有三角索引，逐个做射线-三角求交
        while (maxCellWalk-- > 0)
        {
            if (cx < 0 || cx >= cellsX ||
                cy < 0 || cy >= cellsY ||
                cz < 0 || cz >= cellsZ) break;
            if (tStep > tExit)        break;
            if (found && tStep > tHit) break; // 格子外沿已经远超「已命中的最近点」就不用再走了

            long key = KeyOf(cx, cy, cz);
            if (cells.TryGetValue(key, out var list))
            {
                for (int k = 0; k < list.Count; k++)
                {
                    int tri = list[k];

                    // 朝向过滤 ---
                    if (useNormalFilter)
                    {
                        float dot = Vector3.Dot(triNormal[tri], queryNormal);
                        if (dot < minNormalDot) continue;
                    }

                    Vector3 ta = triPos[tri * 3];
                    Vector3 tb = triPos[tri * 3 + 1];
                    Vector3 tc = triPos[tri * 3 + 2];

                    // 使用 Möller-Trumbore 算法：输出 t 和重心系数 bary.y/bary.z
                    if (RayTriangle(origin, dir, ta, tb, tc, out float t, out Vector3 bary))
                    {
                        // t is measured from origin. Hits behind the origin or beyond maxDistance
                        // are therefore dropped, even though their cell was reached.
                        if (t < 0f) continue;
                        if (t > maxDistance) continue;
                        // Before the first hit, tHit still equals tExit, so a hit exactly at the
                        // box exit is accepted. After that, only strictly nearer hits replace it,
                        // which also makes a triangle met again in a later cell harmless.
                        if (found && t >= tHit) continue;
                        if (!found && t > tHit) continue;

                        // Triangles are registered by bounding box, so a hit found here may lie in
                        // a later cell. For that reason the walk continues until tStep passes tHit
                        // instead of stopping at the first hit.
                        tHit = t;
                        hitAcc = triUv[tri * 3] * bary.x +
                                 triUv[tri * 3 + 1] * bary.y +
                                 triUv[tri * 3 + 2] * bary.z;
                        hitSub = triSubmesh[tri];
                        found = true;
                    }
                }
            }

            // Amanatides-Woo 推进到下一格（找最小的 t 方向推进）
            if (tMaxX <= tMaxY && tMaxX <= tMaxZ)
            {
                tStep = tMaxX;
                cx += stepX;
                tMaxX += tDeltaX;
            }
            else if (tMaxY <= tMaxZ)
            {
                tStep = tMaxY;
                cy += stepY;
                tMaxY += tDeltaY;
            }
            else
            {
                tStep = tMaxZ;
                cz += stepZ;
                tMaxZ += tDeltaZ;
            }
        }

        if (!found) return false;

        hitUv = hitAcc;
        submesh = hitSub;
        distance = tHit;
        return true;
    }

    // ----- helpers ------------------------------------------------------

    private bool ClipToBounds(Vector3 o, Vector3 d, float maxDistance, out float tEnter, out float tExit)
    {
        // tEnter starts at 0, so a ray that begins inside the box enters at its origin. tExit
        // starts at maxDistance, so the clipped range never extends past the query limit. For
        // example, origin x -1, dir x 1 and a box from 0 to 2 on x give tA 1 and tB 3.
        tEnter = 0f;
        tExit = maxDistance;
        for (int i = 0; i < 3; i++)
        {
            float oInd = i == 0 ? o.x : (i == 1 ? o.y : o.z);
            float dInd = i == 0 ? d.x : (i == 1 ? d.y : d.z);
            float min = i == 0 ? gridMin.x : (i == 1 ? gridMin.y : gridMin.z);
            // gridMax 已经含额外一格的缓冲，正好作为最晚可能走到的范围。
            float max = i == 0 ? gridMax.x : (i == 1 ? gridMax.y : gridMax.z);

            if (Mathf.Abs(dInd) < 1e-12f)
            {
                // 射线与这轴平行——如果原点不在盒内，这一轴根本不可能命中
                if (oInd < min || oInd > max) return false;
                continue;
            }

            float tA = (min - oInd) / dInd;
            float tB = (max - oInd) / dInd;
            if (tA > tB) { float sw = tA; tA = tB; tB = sw; }

            if (tA > tEnter) tEnter = tA;
            if (tB < tExit)  tExit  = tB;
            if (tEnter > tExit) return false;
        }
        return tExit >= 0;
    }

    /// <summary>
    /// 计算射线沿给定轴到达当前 cell 下一条边界时的 t——
    /// 即 Amanatides-Woo 算法里 tMaxX/Y/Z 的初值。
    /// </summary>
    private float NextBoundary(float oInd, float dInd, float min, int cell, int step)
    {
        if (step == 0) return float.MaxValue;
        // A positive step targets the cell's upper face (cell + 1), and a negative step targets
        // its lower face. For example, gridMin.x 0, cellSize 0.5, cell 2, origin 1.2 and dir 0.5
        // give (1.5 - 1.2) / 0.5 = 0.6.
        return (min + (cell + (step > 0 ? 1 : 0)) * cellSize - oInd) / dInd;
    }

    /// <summary>
    /// Möller-Trumbore 射线-三角相交算法。返 t（到交点的距离，
    /// 因为输入 dir 已经归一化成单位长）+ 重心 (bary.y, bary.z)。
    /// bary.x = 1 - bary.y - bary.z（对应顶点 A 的权重）。
    /// </summary>
    public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c,
                                   out float t, out Vector3 bary)
    {
        t = 0f;
        bary = Vector3.zero;

        Vector3 e1 = b - a;
        Vector3 e2 = c - a;
        Vector3 pVec = Vector3.Cross(d, e2);
        // det's sign depends on the winding, so hits on front and back faces are both accepted;
        // orientation is left to the caller's normal test.
        float det = Vector3.Dot(e1, pVec);

        // 射线与三角几乎同平面——退化情况，跳过
        if (Mathf.Abs(det) < 1e-12f) return false;

        float invDet = 1.0f / det;
        Vector3 tVec = o - a;
        float u = Vector3.Dot(tVec, pVec) * invDet;
        // The 1e-6 slack accepts hits on or just past an edge, so a ray through an edge shared by
        // two triangles still registers a hit.
        if (u < -1e-6f || u > 1.0f + 1e-6f) return false;

        Vector3 qVec = Vector3.Cross(tVec, e1);
        float v = Vector3.Dot(d, qVec) * invDet;
        if (v < -1e-6f || u + v > 1.0f + 1e-6f) return false;

        // t can be negative for a triangle behind the origin; the method still returns true, and
        // Raycast rejects such hits.
        t = Vector3.Dot(e2, qVec) * invDet;
        bary = new Vector3(1.0f - u - v, u, v);
        return true;
    }

    /// <summary>清除索引数据——Destroy 前调用方可主动释放大数组。</summary>
    public void Release()
    {
        // cellSize, the grid bounds and the cell counts are left as they are; clearing isBuilt is
        // what makes both queries return early.
        cells = null;
        triPos = null; triUv = null; triSubmesh = null; triNormal = null;
        triangleCount = 0; occupiedCells = 0;
        isBuilt       = false;
    }

    private void CellOf(Vector3 p, out int x, out int y, out int z)
    {
        // Floor, then clamp: points outside the padded grid snap to the nearest border cell, so
        // callers always receive valid indices.
        x = Mathf.Clamp(Mathf.FloorToInt((p.x - gridMin.x) / cellSize), 0, cellsX - 1);
        y = Mathf.Clamp(Mathf.FloorToInt((p.y - gridMin.y) / cellSize), 0, cellsY - 1);
        z = Mathf.Clamp(Mathf.FloorToInt((p.z - gridMin.z) / cellSize), 0, cellsZ - 1);
    }

    /// <summary>
    /// For example, (1, 2, 3) packs to (1 &lt;&lt; 42) | (2 &lt;&lt; 21) | 3.
    /// </summary>
    private static long KeyOf(int x, int y, int z)
    {
        // 每轴用 21 位（0 .. 2^21-1 = 2097151）；超过这个范围的坐标会和别格的 key 冲突。
        return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);
    }

    // ----- 三角 closest-point 的标准 3 边 voronoi 实现 -----
    // 按 "Real-Time Collision Detection" §5.1.5 版本，
    // 并把产出的混合权重记为 (u, v, w) 让顺序与调用方一致：P = A + v*edge1 + w*edge2。
    public static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c,
                                                 out Vector3 bary)
    {
        // Regions are tested in this order: vertex A, vertex B, edge AB, vertex C, edge AC, edge
        // BC, then the interior. Each return sets bary to weights for A, B and C that sum to 1.
        Vector3 e0 = b - a;
        Vector3 e1 = c - a;
        Vector3 v0 = p - a;

        float d00 = Vector3.Dot(e0, v0);
        float d01 = Vector3.Dot(e1, v0);

        // 顶点区域 a
        if (d00 <= 0 && d01 <= 0)
        {
            bary = new Vector3(1, 0, 0);
            return a;
        }

        Vector3 v1 = p - b;
        float d10 = Vector3.Dot(e0, v1);
        float d11 = Vector3.Dot(e1, v1);

        // 顶点区域 b
        if (d10 >= 0 && d11 <= d10)
        {
            bary = new Vector3(0, 1, 0);
            return b;
        }

        // va is proportional to C's weight in the interior case. When it is non-positive and p
        // projects between A and B along AB, the nearest point lies on edge AB.
        float va = d00 * d11 - d10 * d01;

        // 边区域 ab
        if (va <= 0 && d00 >= 0 && d10 <= 0)
        {
            // Fraction along AB; d00 = 1 and d10 = -3 give 0.25, a quarter of the way from A to B.
            float v_ab = d00 / (d00 - d10);
            bary = new Vector3(1 - v_ab, v_ab, 0);
            return a + e0 * v_ab;
        }

        Vector3 v2 = p - c;
        float d20 = Vector3.Dot(e0, v2);
        float d21 = Vector3.Dot(e1, v2);

        // 顶点区域 c
        if (d21 >= 0 && d20 <= d21)
        {
            bary = new Vector3(0, 0, 1);
            return c;
        }

        // vb is proportional to B's interior weight. When it is non-positive and p projects
        // between A and C along AC, the nearest point lies on edge AC.
        float vb = d20 * d01 - d00 * d21;

        // 边区域 ac
        if (vb <= 0 && d01 >= 0 && d21 <= 0)
        {
            float v_ac = d01 / (d01 - d21);
            bary = new Vector3(1 - v_ac, 0, v_ac);
            return a + e1 * v_ac;
        }

        // vc is proportional to A's interior weight; a non-positive value puts the projection
        // outside edge BC.
        float vc = d10 * d21 - d20 * d11;

        // 边区域 bc
        if (vc <= 0 && d11 - d10 >= 0 && d20 - d21 >= 0)
        {
            // Fraction along BC from B toward C, taken from how far p projects past B and short of
            // C along that edge.
            float v_bc = (d11 - d10) / ((d11 - d10) + (d20 - d21));
            bary = new Vector3(0, 1 - v_bc, v_bc);
            return b + (c - b) * v_bc;
        }

        // 三角面内部
        float denomTri = 1.0f / (vc + vb + va);
        float v = vb * denomTri;
        float w = va * denomTri;
        bary = new Vector3(1 - v - w, v, w);
        return a + e0 * v + e1 * w;
    }
}
