/*
 * Helpers that place and group apartment units from their geometry. CorridorReferences fits an
 * axis through polygon centroids and projects each centroid onto a line along it.
 * ClosestOnPolyline snaps a point onto a polyline. WetSide finds the side of a unit where its wet
 * rooms lie, and PairMirrors flags the units whose side breaks a +1/−1 pattern that alternates by
 * index. Rows groups frames into rows, and none of the methods share state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeDor.Core
{
    public static class Batch
    {
        /// <summary>
        /// Needs at least one polygon, because Average throws on an empty sequence; the result has
        /// one point per polygon, in input order, or is null.
        /// </summary>
        public static V2[] CorridorReferences(IList<IList<V2>> polys, V2? sideHint)
        {
            List<V2> cs = polys.Select(p => Boundary.Centroid(p)).ToList();
            int n = cs.Count;
            double mx = cs.Average(p => p.X), my = cs.Average(p => p.Y);
            // Second moments of the centroids; the principal axis angle is 0.5·atan2(2sxy,
            // sxx−syy). For example, centroids (0,0), (10,0), (0,4) and (10,4) give sxx=100,
            // syy=16 and sxy=0, so the angle is 0.
            double sxx = 0, syy = 0, sxy = 0;
            foreach (V2 c in cs)
            {
                sxx += (c.X - mx) * (c.X - mx); syy += (c.Y - my) * (c.Y - my); sxy += (c.X - mx) * (c.Y - my);
            }
            double ang;
            // With one polygon, or with all centroids on one point, the moments give no direction,
            // so the longest edge of the first polygon sets it; on a tie the earliest edge wins.
            if (n == 1 || sxx + syy < 1e-12)
            {   // един апартамент: посока по най-дългия ръб.
                IList<V2> p0 = polys[0]; int be = 0; double bl = -1;
                for (int i = 0; i < p0.Count; i++)
                {
                    V2 a = p0[i], b = p0[(i + 1) % p0.Count];
                    double d2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
                    if (d2 > bl) { bl = d2; be = i; }
                }
                ang = Math.Atan2(p0[(be + 1) % p0.Count].Y - p0[be].Y, p0[(be + 1) % p0.Count].X - p0[be].X);
            }
            else ang = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            double cosT = Math.Cos(ang), sinT = Math.Sin(ang);
            double half = 0;
            // half is the largest perpendicular distance of a centroid from the axis through the
            // mean; in the example above it is 2.
            foreach (V2 c in cs) half = Math.Max(half,
                Math.Abs((c.X - mx) * (-sinT) + (c.Y - my) * cosT));
            // am is the mean of sqrt(|area|), a typical unit side length.
            double am = polys.Average(p => Math.Sqrt(Math.Abs(Boundary.SignedArea(p))));
            V2 C;
            // A hint always wins. Otherwise the mean is used only when the centroids spread across
            // the axis by more than half of am, e.g. half=2 > 0.5·3. So a single polygon without a
            // hint always returns null.
            if (sideHint.HasValue) C = sideHint.Value;
            else if (n > 1 && half > 0.5 * am) C = new V2(mx, my);
            else return null; // auto: без коридорна ос — без корекция
            var fc = new V2[n];
            for (int i = 0; i < n; i++)
            {
                // u is the signed distance along the axis from C, and fc[i] is the foot of the
                // perpendicular; with C=(5,2), centroid (0,0) gives u=−5 and lands at (0,2).
                double u = (cs[i].X - C.X) * cosT + (cs[i].Y - C.Y) * sinT;
                fc[i] = new V2(C.X + cosT * u, C.Y + sinT * u);
            }
            return fc;
        }

        /// <summary>Най-близката точка на начупена линия.</summary>
        public static V2 ClosestOnPolyline(IList<V2> line, V2 p)
        {
            // Starting from line[0] means a one-point line returns that point; an empty line fails
            // on this index.
            V2 best = line[0]; double db = double.MaxValue;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                V2 a = line[i], b = line[i + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
                // The projection parameter is clamped to [0,1] to stay on the segment; a
                // zero-length segment uses its start.
                double t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
                V2 q = new V2(a.X + dx * t, a.Y + dy * t);
                double d = (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y);
                // Strict comparison keeps the earliest segment when two are equally close.
                if (d < db) { db = d; best = q; }
            }
            return best;
        }

        /// <summary> +1: влажните помещения (иначе кухнята) са вдясно от W/2, −1: вляво, 0: няма такива. </summary>
        public static int WetSide(List<RoomRect> rs, double W)
        {
            var w = rs.Where(r => Rooms.IsWet(r.Room)).ToList();
            // The kitchen is used only when the unit has no wet rooms.
            if (w.Count == 0) w = rs.Where(r => r.Room == "KITCHEN").ToList();
            if (w.Count == 0) return 0;
            // This is the area-weighted mean centre X; a mean of exactly W/2 returns −1.
            double area = w.Sum(r => r.Area), mean = w.Sum(r => r.Cx * r.Area) / area;
            return mean > W / 2 ? +1 : -1;
        }

        /// <summary> Кои единици се огледават: ненулева страна, различна от очакваната за позицията. </summary>
        public static bool[] PairMirrors(IList<int> sides)
        {
            var m = new bool[sides.Count];
            for (int i = 0; i < sides.Count; i++)
            {
                int want = i % 2 == 0 ? +1 : -1;   // четни индекси: плюс, нечетни: минус
                // For example, sides [+1,+1,0,−1] give [false,true,false,false].
                m[i] = sides[i] != 0 && sides[i] != want;
            }
            return m;
        }

        /// <summary>Редове: рамки с еднаква посока и отместване до 0.3 по напречната ос, подредени по x;
        /// нов ред започва при разрив над gapTolM.</summary>
        public static List<List<int>> Rows(IList<UnitFrame> frames, double gapTolM = 0.35)
        {
            var rows = new List<List<int>>();
            var used = new bool[frames.Count];
            // Each unused frame seeds a group; used marks stop a frame from joining more than one
            // row.
            for (int a = 0; a < frames.Count; a++)
            {
                if (used[a]) continue;
                UnitFrame fa = frames[a];
                var idx = new List<int>();
                for (int b = 0; b < frames.Count; b++)
                {
                    if (used[b]) continue;
                    UnitFrame fb = frames[b];
                    // Only directions that are nearly the same count; opposite directions fail
                    // this test.
                    if (fa.Ux.X * fb.Ux.X + fa.Ux.Y * fb.Ux.Y < 0.999) continue;
                    // The offset along the seed's Uy, divided by its Scale, must be at most 0.3.
                    if (Math.Abs(((fb.Origin.X - fa.Origin.X) * fa.Uy.X + (fb.Origin.Y - fa.Origin.Y) * fa.Uy.Y) / fa.Scale) > 0.3) continue;
                    idx.Add(b);
                }
                // pos is the position along the seed's Ux, divided by its Scale; W is added to it
                // unchanged.
                Func<int, double> pos = j => ((frames[j].Origin.X - fa.Origin.X) * fa.Ux.X + (frames[j].Origin.Y - fa.Origin.Y) * fa.Ux.Y) / fa.Scale;
                idx.Sort((p, q) => pos(p).CompareTo(pos(q)));
                var cur = new List<int>(); double lastE = double.NaN;
                foreach (int t in idx)
                {
                    double p = pos(t);
                    // The split uses the absolute gap, so an overlap larger than gapTolM also
                    // starts a new row. For example, starts 0 and 3.2 with W=3 stay together, but
                    // 2.5 splits.
                    if (cur.Count > 0 && Math.Abs(p - lastE) > gapTolM) { rows.Add(cur); cur = new List<int>(); }
                    cur.Add(t); lastE = p + frames[t].W; used[t] = true;
                }
                if (cur.Count > 0) rows.Add(cur);
            }
            return rows;
        }
    }
}
