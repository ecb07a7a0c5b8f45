/*
 * Builds rectilinear regions from axis-aligned rectangles on one shared snapped grid. Axis groups
 * nearby edge coordinates, Mark paints integer labels into a cell grid, and Extract turns each
 * label's cells into connected components with outline rings, holes, area and row-merged tiles.
 * Region unions one set of rectangles minus another. Split labels a W×D plane as numbered floors,
 * cuts or wall in a fixed priority order. Every Mark must run on a grid built from axes that
 * contain the marked rectangles' edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeDor.Core;

public static class Rectilinear
{
    /// <summary>满足 x0≤x1, y0≤y1 的规范化矩形</summary>
    public static double[] Rect(double x0, double y0, double x1, double y1)
        => new double[] { Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1) };

    /// <summary>
    /// Rectangles 1e-9 wide or tall or less are filtered out before they can add coordinates or
    /// mark cells.
    /// </summary>
    private static bool Valid(double[] r) => r[2] - r[0] > 1e-9 && r[3] - r[1] > 1e-9;

    /// <summary>
    /// Start holds each group's smallest raw value and is used for lookup; At holds the group's
    /// chosen coordinate and is used for output geometry.
    /// </summary>
    private sealed class Axis
    {
        public readonly List<double> Start = new List<double>();
        public readonly List<double> At = new List<double>();

        /// <param name="vals">全部边界坐标；相距小于 snap 的相邻值归为同一组</param>
        /// <param name="preferred">组内优先采用的坐标</param>
        public Axis(IEnumerable<double> vals, IEnumerable<double> preferred, double snap, params double[] pins)
            : this(vals, preferred, Array.Empty<double>(), snap, pins) { }

        /// <summary>另有一个较弱的优先坐标集，仅在组内既无 pin 也无 preferred 时采用。</summary>
        public Axis(IEnumerable<double> vals, IEnumerable<double> preferred, IEnumerable<double> second, double snap, params double[] pins)
        {
            var pref = new HashSet<double>(preferred);
            var weak = new HashSet<double>(second);
            // Pins are merged into the values so that they always fall into some group; sorting is
            // required by the neighbour-gap test below.
            var v = vals.Concat(pins).Distinct().OrderBy(x => x).ToList();
            for (int i = 0; i < v.Count;)
            {
                double start = v[i];
                double pin = double.NaN, keep = double.NaN, weakKeep = double.NaN;
                do
                {
                    // If a group holds several pins, the last one wins. A pinned value is never
                    // taken as preferred, but it can still be taken as the weak choice.
                    if (pins.Any(p => v[i] == p)) pin = v[i];
                    else if (double.IsNaN(keep) && pref.Contains(v[i])) keep = v[i];
                    if (double.IsNaN(weakKeep) && weak.Contains(v[i])) weakKeep = v[i];
                    i++;
                } while (i < v.Count && v[i] - v[i - 1] < snap);
                Start.Add(start);
                // Priority is pin, then the first preferred value, then the first weak value, then
                // Start. For example, group {2.0, 2.0000004} with 2.0000004 preferred yields Start
                // 2.0 and At 2.0000004.
                At.Add(!double.IsNaN(pin) ? pin : double.IsNaN(keep) ? (double.IsNaN(weakKeep) ? start : weakKeep) : keep);
            }
        }

        public int Count => At.Count;

        /// <summary>包含 v 的单元格下标（每个精细单元格必然完全落在某个合并单元格内）</summary>
        public int Index(double v)
        {
            // Finds the largest m with Start[m] ≤ v, within a 1e-12 tolerance. Values below the
            // first start give 0. With starts 0, 5, 10, v=7 gives 1.
            int lo = 0, hi = Start.Count - 1;
            while (lo < hi)
            {
                int m = (lo + hi + 1) / 2;
                if (Start[m] <= v + 1e-12) lo = m; else hi = m - 1;
            }
            return lo;
        }
    }

    /// <summary>
    /// 一组轴对齐矩形的并集区域（挖去 <paramref name="sub"/>）。
    /// 全局网格 + 连通域 + 去中间点；保证恰好一次、无重叠。轮廓为矩形四边折线。
    /// </summary>
    public static List<Poly> Region(IEnumerable<double[]> add, IEnumerable<double[]> sub = null, double snap = 1e-6)
    {
        // Preferred coordinates come only from added rectangles, so a group that mixes an add edge
        // with a nearby subtract edge takes the add edge's position.
        var A = add.Where(Valid).ToList();
        var B = sub == null ? new List<double[]>() : sub.Where(Valid).ToList();
        if (A.Count == 0) return new List<Poly>();
        var all = A.Concat(B).ToList();
        var xs = new Axis(all.SelectMany(r => new[] { r[0], r[2] }), A.SelectMany(r => new[] { r[0], r[2] }), snap);
        var ys = new Axis(all.SelectMany(r => new[] { r[1], r[3] }), A.SelectMany(r => new[] { r[1], r[3] }), snap);
        // At least two groups per axis are needed to form one cell.
        if (xs.Count < 2 || ys.Count < 2) return new List<Poly>();

        var cell = Cells(xs, ys);
        // Subtraction writes label 1 unconditionally. The additions then fill only cells still at
        // -1, so subtracted cells stay excluded from label 0 whatever the order of the rectangles.
        foreach (var r in B) Mark(cell, xs, ys, r, 1, false);   // 先挖…
        foreach (var r in A) Mark(cell, xs, ys, r, 0, true);    // …后加（只填空格）
        return Extract(xs.At, ys.At, cell, 0);
    }

    /// <summary>把矩形 r 覆盖的单元格设为 value；onlyEmpty 时只填尚未占用的格。</summary>
    private static void Mark(int[,] cell, Axis xs, Axis ys, double[] r, int value, bool onlyEmpty)
    {
        // Cell i lies between groups i and i+1, so a rectangle covers cells from its left edge's
        // group up to, but not including, its right edge's group.
        for (int i = xs.Index(r[0]); i < xs.Index(r[2]); i++)
            for (int j = ys.Index(r[1]); j < ys.Index(r[3]); j++)
                if (!onlyEmpty || cell[i, j] == -1) cell[i, j] = value;
    }

    /// <summary>
    /// This is only incremented, never cleared, in this class, so it accumulates across calls.
    /// </summary>
    public static int Anomalies; // 同一连通域中多出的逆时针环数量

    private static int[,] Cells(Axis xs, Axis ys)
    {
        var c = new int[xs.Count - 1, ys.Count - 1];
        // -1 marks a free cell; Mark's onlyEmpty test depends on it.
        for (int i = 0; i < xs.Count - 1; i++) for (int j = 0; j < ys.Count - 1; j++) c[i, j] = -1;
        return c;
    }

    private static List<Poly> Extract(List<double> xs, List<double> ys, int[,] cell, int value)
    {
        int nx = xs.Count - 1, ny = ys.Count - 1;
        var r = new List<Poly>();
        // Positions off the grid count as outside, so the grid border produces boundary edges.
        Func<int, int, bool> inR = (i, j) => i >= 0 && j >= 0 && i < nx && j < ny && cell[i, j] == value;

        var comp = new int[nx, ny];
        for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++) comp[i, j] = -1;
        int C = 0;
        var nb4 = new[] { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } };
        // Iterative 4-neighbour flood fill: cells touching only at a corner get different
        // component numbers.
        for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
                if (inR(i, j) && comp[i, j] < 0)
                {
                    var st = new Stack<int[]>(); st.Push(new[] { i, j }); comp[i, j] = C;
                    while (st.Count > 0)
                    {
                        var c = st.Pop();
                        foreach (var d in nb4)
                        {
                            int a = c[0] + d[0], b = c[1] + d[1];
                            if (inR(a, b) && comp[a, b] < 0) { comp[a, b] = C; st.Push(new[] { a, b }); }
                        }
                    }
                    C++;
                }
        if (C == 0) return r;

        // 每条单位边界边按其左侧（内侧）所属连通域记录，再沿边首尾相接连成环。
        // 每个连通域的第一个逆时针环作外轮廓，顺时针环作孔。
        var ex0 = new List<int>(); var ey0 = new List<int>();
        var edir = new List<int>(); var ecomp = new List<int>();
        // Keys encode start vertex (i, j) on the (nx+1)-wide vertex grid and direction d, so at
        // most one edge exists per vertex and direction.
        int W1 = nx + 1;
        var outEdge = new Dictionary<long, int>();
        Action<int, int, int, int> addEdge = (i, j, d, c) =>
        {
            outEdge[((long)j * W1 + i) * 4 + d] = ex0.Count;
            ex0.Add(i); ey0.Add(j); edir.Add(d); ecomp.Add(c);
        };
        for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
                if (inR(i, j))
                {
                    int c = comp[i, j];
                    // Directions are 0:+x, 1:+y, 2:−x, 3:−y. Each edge keeps the region on its
                    // left, so outer rings run counter-clockwise and holes clockwise.
                    if (!inR(i, j - 1)) addEdge(i, j, 0, c);     // 下 边，逆时针内侧在上
                    if (!inR(i + 1, j)) addEdge(i + 1, j, 1, c);     // 右 边，内侧在左
                    if (!inR(i, j + 1)) addEdge(i + 1, j + 1, 2, c);     // 上 边，内侧在下
                    if (!inR(i - 1, j)) addEdge(i, j + 1, 3, c);     // 左 边，内侧在右
                }

        var dx = new[] { 1, 0, -1, 0 }; var dy = new[] { 0, 1, 0, -1 };
        int M = ex0.Count;
        var nxt = new int[M];
        for (int e = 0; e < M; e++)
        {
            // Looks up the edges leaving this edge's end vertex.
            int ex = ex0[e] + dx[edir[e]], ey = ey0[e] + dy[edir[e]], d = edir[e];
            long key = ((long)ey * W1 + ex) * 4;
            bool rt = outEdge.TryGetValue(key + (d + 1) % 4, out int ER);
            bool fw = outEdge.TryGetValue(key + d, out int EF);
            bool lt = outEdge.TryGetValue(key + (d + 3) % 4, out int EL);
            // Both turns exist only where two region cells meet at a corner. The (d+3) branch
            // crosses into the diagonal cell when both share a component, keeping that component
            // one ring. The (d+1) branch turns back around the same cell, so different components
            // never share a ring.
            if (rt && lt) nxt[e] = ecomp[ER] == ecomp[EL] ? EL : ER;
            else if (rt) nxt[e] = ER;
            else if (fw) nxt[e] = EF;
            else if (lt) nxt[e] = EL;
            else throw new InvalidOperationException("open outline");
        }
        var used = new bool[M];
        var polys = new Poly[C];
        var inversed = new List<Poly>();
        for (int s = 0; s < M; s++)
        {
            if (used[s]) continue;
            var seg = new List<int>(); int c = s;
            // Follows nxt until it returns to an edge already used. Each edge belongs to exactly
            // one ring.
            while (!used[c]) { used[c] = true; seg.Add(c); c = nxt[c]; }
            var pts = new List<V2>();
            for (int k = 0; k < seg.Count; k++)
            {
                int prevE = seg[(k + seg.Count - 1) % seg.Count];
                // A vertex is kept only where direction changes, so three collinear unit edges
                // contribute no interior points.
                if (edir[prevE] != edir[seg[k]]) pts.Add(new V2(xs[ex0[seg[k]]], ys[ey0[seg[k]]]));
            }
            double ar = SignedArea(pts);
            int co = ecomp[s];
            if (polys[co] == null) polys[co] = new Poly();
            // A positive (counter-clockwise) ring is the outline if none is set yet. Extra
            // positive rings become separate Polys, are counted, and are left out of the
            // component's area. Zero or negative rings are holes.
            if (ar > 0 && polys[co].Outer == null) polys[co].Outer = pts; // 外轮廓
            else if (ar > 0) { inversed.Add(new Poly { Outer = pts, Area = ar }); Anomalies++; continue; }
            else polys[co].Holes.Add(pts);
            // Hole areas are negative, so Area ends as the outline area minus the hole areas.
            polys[co].Area += ar;
        }
        // 按行合并的矩形块
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
                if (inR(i, j))
                {
                    // Extends a horizontal run of in-region cells. These are 4-connected, so the
                    // whole run shares comp[i, j].
                    int e = i; while (e + 1 < nx && inR(e + 1, j)) e++;
                    polys[comp[i, j]].Tiles.Add(new[] { xs[i], ys[j], xs[e + 1], ys[j + 1] });
                    i = e;
                }
        // Components are returned in flood-fill order, followed by the extra rings.
        foreach (var p in polys) if (p != null && p.Outer != null) r.Add(p);
        r.AddRange(inversed);  // 多余的逆时针环
        return r;
    }

    /// <summary>
    /// Shoelace formula: positive for counter-clockwise points with Y up; an empty list gives 0.
    /// </summary>
    public static double SignedArea(List<V2> pts)
    {
        double a = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            V2 p = pts[i], q = pts[(i + 1) % pts.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }

    /// <summary>把 W×D 的平面按楼板、切口和其余（墙）划分到同一网格上，各自提取区域。</summary>
    public static Partition Split(double W, double D, IList<List<double[]>> floors, IEnumerable<double[]> cuts, double snap, IEnumerable<double[]> faces = null)
    {
        var F = floors.Select(f => f.Where(Valid).ToList()).ToList();
        var C = cuts.Where(Valid).ToList();
        var all = F.SelectMany(f => f).Concat(C).Concat(new[] { Rect(0, 0, W, D) }).ToList();
        var wall = F.SelectMany(f => f).ToList();
        var conform = faces == null ? wall : faces.Where(Valid).ToList();
        // Pins keep 0 and W exactly. Face edges, or floor edges if faces is absent, are preferred,
        // and floor edges serve as the weak fallback.
        var xs = new Axis(all.SelectMany(r => new[] { r[0], r[2] }), conform.SelectMany(r => new[] { r[0], r[2] }), wall.SelectMany(r => new[] { r[0], r[2] }), snap, 0, W);
        var ys = new Axis(all.SelectMany(r => new[] { r[1], r[3] }), conform.SelectMany(r => new[] { r[1], r[3] }), wall.SelectMany(r => new[] { r[1], r[3] }), snap, 0, D);
        var r2 = new Partition { Floors = new List<Poly>[F.Count], Walls = new List<Poly>() };
        for (int k = 0; k < F.Count; k++) r2.Floors[k] = new List<Poly>();
        if (xs.Count < 2 || ys.Count < 2) return r2;
        var cell = Cells(xs, ys);
        // Labels 0..F.Count-1 are floors; WALL and VOID come after them.
        int WALL = F.Count, VOID = F.Count + 1;
        // With onlyEmpty, an earlier floor index keeps overlapping cells, and cuts claim only
        // cells no floor took.
        for (int k = 0; k < F.Count; k++)
            foreach (var f in F[k]) Mark(cell, xs, ys, f, k, true);
        foreach (var f in C) Mark(cell, xs, ys, f, VOID, true);
        // Whatever of the plane is still free becomes wall; VOID cells are never extracted.
        Mark(cell, xs, ys, Rect(0, 0, W, D), WALL, true);
        for (int k = 0; k < F.Count; k++) r2.Floors[k] = Extract(xs.At, ys.At, cell, k);
        r2.Walls = Extract(xs.At, ys.At, cell, WALL);
        return r2;
    }
}
