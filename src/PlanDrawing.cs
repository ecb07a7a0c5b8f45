/*
 * Turns a list of room rectangles and an access plan into drawing primitives for one floor plan.
 * Build shrinks each room by its wall thickness and collects floor boxes per access group. It also
 * collects cut boxes where openings pass through walls, then draws doors, sliders, windows and the
 * entry. Floors and cuts go to Rectilinear.Split, and the resulting floor and wall regions are put
 * at the front of the output. Each drawn opening adds clear zones to a keep list, and the Furnish
 * routines test every piece against that list and add what they place, so openings must be done
 * before furniture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelmeDor.Core
{
    public static class PlanDrawing
    {
        /// <summary>
        /// Ext is the thickness taken off an indoor room's side on the outer ring, Rail the same
        /// for an outdoor room, Int for an ordinary interior side; Snap is only passed on to
        /// Rectilinear.Split.
        /// </summary>
        public const double Ext = 0.15, Int = 0.05, Rail = 0.05, Snap = 0.008;
        /// <summary>
        /// Distance under which two coordinates count as the same line, used by the adjacency, ring
        /// and side tests.
        /// </summary>
        const double Tol = 1e-6;
        /// <summary>
        /// Invariant culture, so areas and sizes print with a dot as the decimal separator whatever
        /// the machine locale.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Mutable axis-aligned rectangle used for shrunk room interiors and keep zones; W and H go
        /// negative when a room is shrunk past zero, which is why callers test them before use.
        /// </summary>
        sealed class R
        {
            public double X0, Y0, X1, Y1;
            public R(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
            public double W { get { return X1 - X0; } }
            public double H { get { return Y1 - Y0; } }
            public double Cx { get { return (X0 + X1) / 2; } }
            public double Cy { get { return (Y0 + Y1) / 2; } }
        }

        /// <summary>
        /// Overlap between one room's edge and another's, seen from room A; the entry code reuses
        /// it with B=-1 for the plan edge.
        /// </summary>
        sealed class Shared
        {
            public int A, B;    // the room whose side it is; the other
            public int SideA;   // 0=bottom 1=right 2=top 3=left
            /// <summary>
            /// S0..S1 is the overlap along the wall line, and At is the wall line's coordinate: x
            /// for a vertical side, y otherwise.
            /// </summary>
            public double S0, S1, At;
            public double Len { get { return S1 - S0; } }
            public bool Vertical { get { return SideA == 1 || SideA == 3; } }
        }

        /// <summary>
        /// Corners in the order low-left, low-right, high-right, high-left; callers rely on this,
        /// reading [0],[2] and [1],[3] as diagonals and [0],[1],[2] as corners along the edges.
        /// </summary>
        static List<V2> Box(double x0, double y0, double x1, double y1)
        {
            return new List<V2> { new V2(x0, y0), new V2(x1, y0), new V2(x1, y1), new V2(x0, y1) };
        }

        /// <summary>
        /// n evenly spaced points starting at angle 0, with the first point not repeated, so the
        /// result is meant to be drawn as a closed line.
        /// </summary>
        static List<V2> Ellipse(double cx, double cy, double rx, double ry, int n = 20)
        {
            var a = new List<V2>();
            for (int i = 0; i < n; i++)
            {
                double t = 2 * Math.PI * i / n;
                a.Add(new V2(cx + rx * Math.Cos(t), cy + ry * Math.Sin(t)));
            }
            return a;
        }

        /// <summary>
        /// n+1 points from a0 to a1 inclusive, so both ends of the sweep are on the arc; a1 below
        /// a0 sweeps clockwise.
        /// </summary>
        static List<V2> Arc(V2 c, double r, double a0, double a1, int n = 12)
        {
            var a = new List<V2>();
            for (int i = 0; i <= n; i++)
            {
                double t = a0 + (a1 - a0) * i / n;
                a.Add(new V2(c.X + r * Math.Cos(t), c.Y + r * Math.Sin(t)));
            }
            return a;
        }

        static void Fill(List<Prim> o, List<V2> pts, Rgb c, string layer)
        {
            o.Add(new Prim { Kind = PrimKind.Fill, Pts = pts, Color = c, Layer = layer });
        }

        /// <summary>
        /// Copies the polygon's outline, holes and tiles; fill colours the area and line its
        /// outline.
        /// </summary>
        static Prim Region(Poly p, string layer, string hatchLayer, Rgb fill, Rgb line, bool byLayer)
        {
            return new Prim
            {
                Kind = PrimKind.Region, Pts = p.Outer, Holes = p.Holes, Tiles = p.Tiles,
                Layer = layer, HatchLayer = hatchLayer, Color = fill, LineColor = line, ByLayer = byLayer
            };
        }

        static double[] Rect(double x0, double y0, double x1, double y1)
        {
            return Rectilinear.Rect(x0, y0, x1, y1);
        }

        static void Line(List<Prim> o, List<V2> pts, bool closed, Rgb c, string layer)
        {
            o.Add(new Prim { Kind = PrimKind.Line, Pts = pts, Closed = closed, Color = c, Layer = layer });
        }

        /// <summary>
        /// A furniture piece is a fill plus its closed outline, both on the furniture layer.
        /// </summary>
        static void Piece(List<Prim> o, List<V2> pts)
        {
            Fill(o, pts, Palette.FurnFill, Layers.Furniture);
            Line(o, pts, true, Palette.FurnLine, Layers.Furniture);
        }

        static void Text(List<Prim> o, double x, double y, double h, string s, string layer, Rgb c,
                         bool mask, Rgb maskColor, bool byLayer = false)
        {
            o.Add(new Prim { Kind = PrimKind.Text, At = new V2(x, y), Height = h, Text = s, Layer = layer,
                             Color = c, Mask = mask, MaskColor = maskColor, ByLayer = byLayer });
        }

        static string F(double v, string fmt) { return v.ToString(fmt, IC); }

        /// <summary>
        /// Lists every pair of rooms whose edges lie on one line and overlap by more than Tol, once
        /// per ordered pair, so each shared wall appears twice with A and B swapped. Example:
        /// p=[0,3]x[0,4] and q=[3,5]x[1,6] give p's side 1 over 1..4 at x=3, and q's side 3 over
        /// the same span; rooms meeting only at a corner give nothing.
        /// </summary>
        static List<Shared> Adjacency(List<RoomRect> rs)
        {
            var a = new List<Shared>();
            for (int i = 0; i < rs.Count; i++)
            for (int j = 0; j < rs.Count; j++)
            {
                if (i == j) continue;
                var p = rs[i];
                var q = rs[j];
                if (Math.Abs(p.X1 - q.X0) < Tol)
                {
                    double s0 = Math.Max(p.Y0, q.Y0), s1 = Math.Min(p.Y1, q.Y1);
                    if (s1 - s0 > Tol) a.Add(new Shared { A = i, B = j, SideA = 1, S0 = s0, S1 = s1, At = p.X1 });
                }
                if (Math.Abs(p.X0 - q.X1) < Tol)
                {
                    double s0 = Math.Max(p.Y0, q.Y0), s1 = Math.Min(p.Y1, q.Y1);
                    if (s1 - s0 > Tol) a.Add(new Shared { A = i, B = j, SideA = 3, S0 = s0, S1 = s1, At = p.X0 });
                }
                if (Math.Abs(p.Y1 - q.Y0) < Tol)
                {
                    double s0 = Math.Max(p.X0, q.X0), s1 = Math.Min(p.X1, q.X1);
                    if (s1 - s0 > Tol) a.Add(new Shared { A = i, B = j, SideA = 2, S0 = s0, S1 = s1, At = p.Y1 });
                }
                if (Math.Abs(p.Y0 - q.Y1) < Tol)
                {
                    double s0 = Math.Max(p.X0, q.X0), s1 = Math.Min(p.X1, q.X1);
                    if (s1 - s0 > Tol) a.Add(new Shared { A = i, B = j, SideA = 0, S0 = s0, S1 = s1, At = p.Y0 });
                }
            }
            return a;
        }

        /// <summary>
        /// Does not check that the line touches r: a vertical line off X1 is reported as side 3, a
        /// horizontal one off Y1 as side 0.
        /// </summary>
        static int SideOf(RoomRect r, bool vertical, double at)
        {
            // which side of r sits on the line at
            if (vertical) return Math.Abs(r.X1 - at) < Tol ? 1 : 3;
            return Math.Abs(r.Y1 - at) < Tol ? 2 : 0;
        }

        /// <summary>
        /// Rebuilds a shared side from an access link, seen from room into; the span is put in
        /// ascending order whatever the link's endpoint order, and B is the link's other room.
        /// </summary>
        static Shared FromLink(List<RoomRect> rs, AccessLink l, int into)
        {
            bool v = l.Vertical;
            double at = v ? l.X0 : l.Y0;
            double s0 = v ? Math.Min(l.Y0, l.Y1) : Math.Min(l.X0, l.X1);
            double s1 = v ? Math.Max(l.Y0, l.Y1) : Math.Max(l.X0, l.X1);
            return new Shared { A = into, B = into == l.IB ? l.IA : l.IB,
                                SideA = SideOf(rs[into], v, at), S0 = s0, S1 = s1, At = at };
        }

        /// <summary>
        /// Output order is floor and wall regions, openings and windows, furniture, labels,
        /// unreached outlines, then title text. When given, report also receives each drawn
        /// opening, all cut boxes, the opening clear zones and the rooms Furnish could not fit. The
        /// ring tests take the plan to span 0..W and 0..D.
        /// </summary>
        public static List<Prim> Build(List<RoomRect> rs, double W, double D, PlanInfo info,
                                        bool furniture = true, AccessPlan access = null, DrawReport report = null)
        {
            var o = new List<Prim>();
            int n = rs.Count;
            // Without a given plan, Access.Plan computes one from the rooms.
            if (access == null) access = Access.Plan(rs, null, true);
            var adj = Adjacency(rs);
            var doorSides = new HashSet<int>[n];
            for (int i = 0; i < n; i++) doorSides[i] = new HashSet<int>();

            // wall thickness taken off a room's side: outer ring, indoor/outdoor boundary, or interior
            Func<int, int, double> ext = (i, side) =>
            {
                var r = rs[i];
                // A side is on the ring when it lies on the plan's outer boundary. Example: an
                // indoor room with X0=0 loses Ext=0.15 on its left side, an outdoor one Rail=0.05.
                bool ring = (side == 0 && r.Y0 < Tol) || (side == 1 && r.X1 > W - Tol)
                            || (side == 2 && r.Y1 > D - Tol) || (side == 3 && r.X0 < Tol);
                bool outdoor = Rooms.IsOutdoor(r.Room);
                if (ring) return outdoor ? Rail : Ext;
                foreach (var s in adj)
                    if (s.A == i && s.SideA == side && Rooms.IsOutdoor(rs[s.B].Room) != outdoor) return 0.075;
                return Int;
            };

            var inner = new R[n];
            for (int i = 0; i < n; i++)
            {
                var r = rs[i];
                // A room narrower than its two walls gets a negative W or H here.
                inner[i] = new R(r.X0 + ext(i, 3), r.Y0 + ext(i, 0), r.X1 - ext(i, 1), r.Y1 - ext(i, 2));
            }
            var groupOf = new int[n];
            for (int i = 0; i < n; i++) groupOf[i] = -1;
            // Leaves in no group keep -1 and add no floor.
            for (int g = 0; g < access.Groups.Count; g++)
                foreach (int leaf in access.Groups[g].Leaves) groupOf[leaf] = g;
            var floors = new List<double[]>[access.Groups.Count];
            for (int i = 0; i < floors.Length; i++) floors[i] = new List<double[]>();
            // Floor boxes are collected per access group, so the leaves of one group end up in
            // shared floor regions.
            Action<int, double[]> addFloor = (leaf, box) => { if (groupOf[leaf] >= 0) floors[groupOf[leaf]].Add(box); };
            for (int i = 0; i < n; i++)
            {
                var q = inner[i];
                // Interiors 2 cm or thinner in either direction give no floor box.
                if (q.W > 0.02 && q.H > 0.02) addFloor(i, Rect(q.X0, q.Y0, q.X1, q.Y1));
            }

            // band between two touching inner faces of merged rooms
            var merges = new List<double[]>();
            foreach (var l in access.Links)
            {
                // Only merge links about 0.6 or longer open the wall; the 0.599999 bound lets a
                // length a hair under 0.6 count.
                if (l.Kind != "merge" || l.Length < 0.599999) continue;
                var a = inner[l.IA];
                var b = inner[l.IB];
                double lo, hi;
                if (l.Vertical)
                {
                    lo = Math.Max(a.Y0, b.Y0);
                    hi = Math.Min(a.Y1, b.Y1);
                    if (hi - lo < 0.05) continue;
                    // The smaller X1 and larger X0 are the two inner faces of the wall between the
                    // rooms in either order; the box spans that wall and reaches 0.02 into each
                    // room so the floors join. Example: faces at 2.95 and 3.05 give a box from
                    // 2.93 to 3.07.
                    double left = Math.Min(a.X1, b.X1);
                    double right = Math.Max(a.X0, b.X0);
                    var box = Rect(left - 0.02, lo, right + 0.02, hi);
                    merges.Add(box);
                    addFloor(l.IA, box);
                }
                else
                {
                    lo = Math.Max(a.X0, b.X0);
                    hi = Math.Min(a.X1, b.X1);
                    if (hi - lo < 0.05) continue;
                    double low = Math.Min(a.Y1, b.Y1);
                    double high = Math.Max(a.Y0, b.Y0);
                    var box = Rect(lo, low - 0.02, hi, high + 0.02);
                    merges.Add(box);
                    addFloor(l.IA, box);
                }
                // A0..A1 in the report is the overlap along the wall, not the cut box.
                if (report != null) report.Openings.Add(new DrawnOpening { Link = l, Kind = "merge", A0 = lo, A1 = hi });
            }

            // Keys of room pairs joined by a door, slider or open link, so the AC windows below
            // skip walls that already have an opening.
            var linked = new HashSet<long>();
            var keepRects = new List<R>();                    // kept strips, for the door-swing collision tests

            // clear zones swept by a hinged door, plus the approach on the other side
            Action<Shared, double, double, bool, int, double> writeDoor = (s, p0, w, low, dir, ht) =>
            {
                double end = low ? p0 : p0 + w;                           // hinge end
                double dw = low ? 1 : -1;
                // Three strips cover the quarter circle the leaf sweeps. Each triple is inner
                // distance, outer distance and reach along the wall, all as fractions of w, and
                // the reach is the circle's extent sqrt(1-t²) at the strip's inner edge: 1.0 at 0,
                // 0.893 at 0.45, 0.6 at 0.8. For w=0.8 the strips reach 0.8, about 0.714 and 0.48
                // from the hinge.
                foreach (var leaf in new[] { new[] { 0.0, 0.45, 1.0 }, new[] { 0.45, 0.80, 0.893 }, new[] { 0.80, 1.0, 0.6 } })
                {
                    double ind0 = leaf[0] == 0 ? s.At : s.At + dir * (ht + leaf[0] * w);
                    double ind1 = s.At + dir * (ht + leaf[1] * w);
                    double a = end, b = end + dw * leaf[2] * w;
                    keepRects.Add(s.Vertical ? Rn(ind0, a, ind1, b) : Rn(a, ind0, b, ind1));
                }
                // Approach zone 0.5 deep on the side the door does not swing into, across the full
                // door width.
                double latch = s.At - dir * 0.5;
                keepRects.Add(s.Vertical ? Rn(latch, p0, s.At, p0 + w) : Rn(p0, latch, p0 + w, s.At));
            };

            // clear zones on both sides of an opening
            Action<Shared, double, double, double, double> writePair = (s, a0, a1, intoDepth, backDepth) =>
            {
                // dir points from the wall line into the room whose side is s.SideA: a right or
                // top side means that room lies at lower coordinates. intoDepth goes that way, and
                // backDepth goes into the neighbour.
                int dir = s.SideA == 1 || s.SideA == 2 ? -1 : 1;
                double at1 = s.At + dir * intoDepth;
                double at0 = s.At - dir * backDepth;
                if (s.Vertical)
                {
                    keepRects.Add(Rn(s.At, a0, at1, a1));
                    keepRects.Add(Rn(at0, a0, s.At, a1));
                }
                else
                {
                    keepRects.Add(Rn(a0, s.At, a1, at1));
                    keepRects.Add(Rn(a0, at0, a1, s.At));
                }
            };

            foreach (var l in access.Links)
            {
                // Merge links were handled above, and the entry is drawn after the windows.
                if (l.Kind == "merge" || l.Kind == "entry") continue;
                // Unordered pair key: either order of IA and IB gives the same value.
                linked.Add((long)Math.Min(l.IA, l.IB) * 1000 + Math.Max(l.IA, l.IB));
                var a = rs[l.IA].Room;
                var b = rs[l.IB].Room;
                var s = FromLink(rs, l, l.IB);   // SideA is the inner room's side
                double sideLen = s.Vertical ? D : W;
                // Trims each end of the shared span by what Access.EndWall gives for that end on a
                // side of length sideLen, leaving the clear run clo..chi that the opening must fit
                // in.
                double clo = s.S0 + Access.EndWall(s.S0, sideLen);
                double chi = s.S1 - Access.EndWall(s.S1, sideLen);
                double clear = chi - clo;
                double p0, p1;
                if (l.Kind == "open")
                {
                    var ri = inner[l.IA];
                    var ro = inner[l.IB];
                    // An open link spans the clear run, cut down to where both rooms' interiors
                    // overlap along the wall.
                    p0 = Math.Max(clo, s.Vertical ? Math.Max(ri.Y0, ro.Y0) : Math.Max(ri.X0, ro.X0));
                    p1 = Math.Min(chi, s.Vertical ? Math.Min(ri.Y1, ro.Y1) : Math.Min(ri.X1, ro.X1));
                    // into is the room on the lower-coordinate side of the wall: IB when its right
                    // or top side is on the wall, otherwise IA. The 0.16 band is split at the
                    // wall, so each half joins that side's floor.
                    int into = (s.SideA == 1 || s.SideA == 2) ? l.IB : l.IA;
                    int other = into == l.IB ? l.IA : l.IB;
                    merges.Add(s.Vertical ? Rect(s.At - 0.08, p0, s.At + 0.08, p1)
                                           : Rect(p0, s.At - 0.08, p1, s.At + 0.08));
                    addFloor(into, s.Vertical ? Rect(s.At - 0.08, p0, s.At, p1) : Rect(p0, s.At - 0.08, p1, s.At));
                    addFloor(other, s.Vertical ? Rect(s.At, p0, s.At + 0.08, p1) : Rect(p0, s.At, p1, s.At + 0.08));
                    double gmid = (p0 + p1) / 2;
                    // The clear zone is centred on the opening and at most 0.8 wide. Example:
                    // p0=1.0, p1=1.5 give lead 0.25 and a zone 1.0..1.5; p0=1.0, p1=3.0 give
                    // 1.6..2.4.
                    double lead = Math.Min(0.4, (p1 - p0) / 2);
                    // a narrow kitchen keeps no clear zone on its side
                    Func<int, double> depth = k => rs[k].Room == "KITCHEN" && (s.Vertical ? rs[k].W : rs[k].H) < 1.30 ? 0 : 0.45;
                    writePair(s, gmid - lead, gmid + lead, depth(l.IB), depth(l.IA));
                }
                else if (l.Kind == "slider" && clear >= 0.9)
                {
                    // A slider needs a clear run of 0.9 or more; a shorter slider link falls
                    // through to the hinged door below. Its clear zones are 0.3 into IB and 0.5
                    // into IA.
                    p0 = clo + 0.05;
                    p1 = chi - 0.05;
                    Slider(o, s, p0, p1, merges);
                    writePair(s, p0, p1, 0.3, 0.5);
                }
                else
                {
                    // hinged door at the end of the shared side nearer the inner room's corner
                    double dw = Math.Min(Rooms.IsWet(b) || b == "WIC" || Rooms.IsWet(a) || Rooms.IsOutdoor(b) ? 0.7 : 0.8, clear);
                    // Gap between the door and the end of the clear run, at most 0.05 and 0 when
                    // the door fills the run. Example: clear 0.86 and dw 0.8 give margin 0.03.
                    double margin = Math.Min(0.05, (clear - dw) / 2);
                    var bin = rs[l.IB];
                    // nearLow is true when the span's low end is closer to IB's low corner than
                    // its high end is to IB's high corner; the door then sits at the low end and
                    // is hinged there.
                    bool nearLow = s.Vertical ? Math.Abs(s.S0 - bin.Y0) < Math.Abs(s.S1 - bin.Y1) : Math.Abs(s.S0 - bin.X0) < Math.Abs(s.S1 - bin.X1);
                    p0 = nearLow ? clo + margin : chi - margin - dw;
                    p1 = p0 + dw;
                    int dir = s.SideA == 1 || s.SideA == 2 ? -1 : 1;
                    // A WIC gets a plain cut with 0.5 of clear zone on both sides, and no leaf or
                    // swing.
                    if (b == "WIC") { OpenGap(s, p0, dw, merges); writePair(s, p0, p1, 0.5, 0.5); }
                    else { Door(o, s, p0, dw, nearLow, dir, merges); writeDoor(s, p0, dw, nearLow, dir, 0.08); }
                }
                // Records which side of each room has an opening so furniture prefers other walls:
                // IB's side is SideA, and IA's is the opposite one.
                doorSides[l.IB].Add(s.SideA);
                doorSides[l.IA].Add((s.SideA + 2) % 4);
                if (report != null) report.Openings.Add(new DrawnOpening { Link = l, Kind = l.Kind, A0 = p0, A1 = p1 });
            }

            // windows from an AC space into the adjoining indoor rooms
            for (int i = 0; i < n; i++)
            {
                if (rs[i].Room != "AC") continue;
                foreach (var s in adj)
                {
                    // Each wall is taken once, with the AC room as A; outdoor neighbours, walls
                    // shorter than 0.8 and pairs already joined by an opening are skipped.
                    if (s.A != i || Rooms.IsOutdoor(rs[s.B].Room) || s.Len < 0.8) continue;
                    if (linked.Contains((long)Math.Min(s.A, s.B) * 1000 + Math.Max(s.A, s.B))) continue;
                    // The window keeps Ext clear of both ends of the shared span; runs under 0.5
                    // are dropped inside WindowAcross.
                    WindowAcross(o, s, s.S0 + Ext, s.S1 - Ext, 0.075, merges);
                    // The neighbour's window side is marked like a door side so its furniture
                    // avoids that wall.
                    doorSides[s.B].Add((s.SideA + 2) % 4);
                }
            }
            // a window in the top outer wall of every indoor room that reaches it
            for (int i = 0; i < n; i++)
            {
                var r0 = rs[i];
                // Only indoor rooms whose top edge lies on the plan's top boundary qualify.
                if (Rooms.IsOutdoor(r0.Room) || r0.Y1 < D - Tol || r0.Room == "WIC" || r0.Room == "ENTRY") continue;
                // The window is inset 0.35 where the room ends at the plan's side boundary and 0.2
                // at an interior wall; it is dropped if less than 0.5 remains.
                double x0 = r0.X0 + (r0.X0 < Tol ? 0.35 : 0.2);
                double x1 = r0.X1 - (r0.X1 > W - Tol ? 0.35 : 0.2);
                if (x1 - x0 < 0.5) continue;
                double y = D - 0.075;
                // The cut runs from 0.005 inside the room's face out to D, opening the whole
                // Ext-thick wall.
                merges.Add(Rect(x0, D - Ext - 0.005, x1, D));
                Line(o, new List<V2> { new V2(x0, y), new V2(x1, y) }, false, Palette.Line, Layers.Opening);
                // Frame 0.15 deep from D-0.15 to D, around the centre line at D-0.075.
                Line(o, Box(x0, y - 0.075, x1, y + 0.075), true, Palette.Line, Layers.Opening);
            }
            // entry door in the bottom outer wall, with an arrow pointing in
            foreach (var l in access.Links)
            {
                if (l.Kind != "entry") continue;
                var r = rs[l.IB];
                double lo = r.X0 + Access.EndWall(r.X0, W);
                double hi = r.X1 - Access.EndWall(r.X1, W);
                const double entryDoor = 0.9, fr = 0.05;
                double clear = hi - lo;
                double dw = Math.Min(entryDoor, clear);
                double margin = Math.Min(fr, (clear - dw) / 2);
                lo += margin;
                hi -= margin + dw;
                // After the trims, lo and hi are the lowest and highest door starts; the door is
                // centred on the plan's midline and clamped into that range, with lo winning if
                // the range is empty. Example: lo=2.25, hi=3.95, W=10 and dw=0.9 give 4.55,
                // clamped to 3.95.
                double p0 = Math.Max(lo, Math.Min(hi, W / 2 - dw / 2));
                // Side on the bottom wall with no neighbour (B=-1), At in the middle of the
                // Ext-thick wall, and the room's full width as its span.
                var on = new Shared { A = l.IB, B = -1, SideA = 0, S0 = r.X0, S1 = r.X1, At = Ext / 2 };
                // A door whose centre is left of the room's centre is hinged at its low end,
                // otherwise at its high end.
                bool nearLow = p0 + dw / 2 < r.Cx;
                Door(o, on, p0, dw, nearLow, 1, merges, 0.075);   // into the unit
                writeDoor(on, p0, dw, nearLow, 1, 0.075);
                doorSides[l.IB].Add(0);
                // The arrow sits below the plan, from y=-0.38 up to -0.12, with its head at the
                // top pointing into the unit.
                Line(o, new List<V2> { new V2(p0 + dw / 2, -0.38), new V2(p0 + dw / 2, -0.12) }, false, Palette.Warn, Layers.Opening);
                Line(o, new List<V2> { new V2(p0 + dw / 2 - 0.10, -0.24), new V2(p0 + dw / 2, -0.12),
                                           new V2(p0 + dw / 2 + 0.10, -0.24) }, false, Palette.Warn, Layers.Opening);
                if (report != null) report.Openings.Add(new DrawnOpening { Link = l, Kind = "entry", A0 = p0, A1 = p0 + dw });
                // Only the first entry link is drawn.
                break;
            }

            // floor and wall regions go first, under everything else
            var dprims = new List<Prim>();

            // Full interiors go to Rectilinear.Split as slabs, with the same 0.02 size filter as
            // the floor boxes.
            var slabs = Enumerable.Range(0, n).Where(i => inner[i].W > 0.02 && inner[i].H > 0.02)
                                  .Select(i => Rect(inner[i].X0, inner[i].Y0, inner[i].X1, inner[i].Y1));
            // Split gets the per-group floors and all cut boxes; its Floors is read in group order
            // and its Walls as one list.
            var split = Rectilinear.Split(W, D, floors, merges, Snap, slabs);
            for (int i = 0; i < floors.Length; i++)
            {
                var f = Palette.RoomFill(access.Groups[i].Room);
                foreach (var p in split.Floors[i]) dprims.Add(Region(p, Layers.Room, Layers.RoomHatch, f, Palette.Shade(f), false));
            }
            foreach (var p in split.Walls) dprims.Add(Region(p, Layers.Wall, Layers.WallHatch, Palette.Wall, Palette.Ink, true));
            // Inserted at the front so fills draw under the openings already in o.
            o.InsertRange(0, dprims);

            if (report != null) report.Cuts.AddRange(merges);

            // Leaves of each group ordered by interior area, largest first, ties by index, with
            // negative sizes counted as zero; the first leaf gets the group's furniture and label.
            var sizeOrder = new List<List<int>>();
            foreach (var g in access.Groups)
                sizeOrder.Add(g.Leaves.OrderByDescending(k => Math.Max(0, inner[k].W) * Math.Max(0, inner[k].H))
                                      .ThenBy(k => k).ToList());

            // Furniture marks go into this copy, so report.Keep below holds only the opening clear
            // zones.
            var keepIn = new List<R>(keepRects);
            if (furniture)
                for (int gi = 0; gi < sizeOrder.Count; gi++)
                {
                    var members = sizeOrder[gi];
                    string room = access.Groups[gi].Room;
                    // Only a failure in the largest leaf is reported.
                    if (!Furnish(o, room, inner[members[0]], doorSides[members[0]], rs[members[0]], W, D, keepIn) && report != null) report.Unfurnished.Add(room);
                    if (members.Count > 1)
                    {
                        // A second leaf is furnished in two cases only: as DINING in a LIVING
                        // group and as LIVING in a LIVING_BED group; further leaves stay empty.
                        string other = room == "LIVING" ? "DINING" : room == "LIVING_BED" ? "LIVING" : null;
                        if (other != null) Furnish(o, other, inner[members[1]], doorSides[members[1]], rs[members[1]], W, D, keepIn);
                    }
                }

            if (report != null) foreach (var r in keepRects) report.Keep.Add(new double[] { r.X0, r.Y0, r.X1, r.Y1 });

            // room label centred on the largest leaf of each group
            for (int gi = 0; gi < sizeOrder.Count; gi++)
            {
                int lead = sizeOrder[gi][0];
                var r = rs[lead];
                var q = inner[lead];
                if (q.W < 0.5 || q.H < 0.4) continue;
                // The area sums the group's full room rectangles, not the shrunk interiors.
                double area = sizeOrder[gi].Sum(j => rs[j].Area);
                string name = Rooms.Label[r.Room], areaText = F(area, "0.0") + " m²";
                // Height fits the longer line across the width at about 0.62 h per character plus
                // 0.4, and three and a half heights into the depth, capped at 0.2. Example: width
                // 3, depth 2.8 and a 7-character longest line give 3/4.74≈0.63 and 0.8, so h=0.2.
                double h = Math.Min(0.2, Math.Min(q.W / (0.62 * Math.Max(name.Length, areaText.Length) + 0.4), q.H / 3.5));
                if (h < 0.07) continue;                   // too small to label legibly
                // The area line is added only for indoor rooms at least four text heights deep.
                string txt = q.H >= 4 * h && !Rooms.IsOutdoor(r.Room) ? name + "\n" + areaText : name;
                Text(o, q.Cx, q.Cy, h, txt, Layers.Text, Palette.Ink, true, Palette.RoomFill(r.Room));
            }

            // outline the groups the access plan could not reach
            for (int gi = 0; gi < access.Groups.Count; gi++)
            {
                // AC spaces are not outlined even when unreached.
                if (access.Reached[gi] || access.Groups[gi].Room == "AC") continue;
                foreach (int li in access.Groups[gi].Leaves)
                {
                    var q = inner[li];
                    if (q.W <= 0.10 || q.H <= 0.10) continue;
                    // Warning outline 0.04 inside each leaf interior that is larger than 0.10 both
                    // ways.
                    Line(o, Box(q.X0 + 0.04, q.Y0 + 0.04, q.X1 - 0.04, q.Y1 - 0.04), true, Palette.Warn, Layers.Info);
                }
            }

            if (info != null)
            {
                // Title, detail and warnings are stacked below the plan and centred on W/2, each
                // height shrunk by Fit to the plan width.
                Text(o, W / 2, -0.62, Fit(info.Title, 0.24, W), info.Title, Layers.Info, Palette.Ink, false, Palette.Ink, true);
                Text(o, W / 2, -0.93, Fit(info.Detail, 0.15, W), info.Detail, Layers.Info, Palette.Ink, false, Palette.Ink, true);
                if (info.Warnings.Count > 0)
                {
                    string w = string.Join(" · ", info.Warnings);
                    Text(o, W / 2, -1.18, Fit(w, 0.14, W), w, Layers.Info, Palette.Warn, false, Palette.Warn);
                }
            }
            return o;
        }

        public static double Fit(string s, double h, double W)
        {
            // Shrinks h so s fits in 92% of W at 0.6 h per character; null or empty text keeps h.
            // Example: W=8 with 60 characters gives 7.36/36≈0.204.
            return string.IsNullOrEmpty(s) ? h : Math.Min(h, 0.92 * W / (0.6 * s.Length));
        }

        // the part of shared side that spans [p0,p0+w], growing ht along the wall normal
        static double[] Gap(Shared s, double p0, double w, double ht)
        {
            // The extra 0.01 makes the cut reach slightly past ±ht on both sides of the wall line.
            ht += 0.01;
            return s.Vertical ? Rect(s.At - ht, p0, s.At + ht, p0 + w) : Rect(p0, s.At - ht, p0 + w, s.At + ht);
        }

        static void OpenGap(Shared s, double p0, double w, List<double[]> cuts)
        {
            cuts.Add(Gap(s, p0, w, 0.08));
        }

        // door of width w from p0, leaf drawn from the hinge end, swing drawn as a 90-degree arc
        static void Door(List<Prim> o, Shared s, double p0, double w, bool hingeLow, int dir, List<double[]> cuts, double ht = 0.08)
        {
            double end = hingeLow ? p0 : p0 + w;          // hinge end
            double freeEnd = hingeLow ? p0 + w : p0;      // free end lands here when closed
            cuts.Add(Gap(s, p0, w, ht));
            if (s.Vertical)
            {
                // The leaf is drawn open, perpendicular to the wall, from a hinge set ht off the
                // wall line toward dir.
                double x = s.At + dir * ht;
                V2 hinge = new V2(x, end);
                Line(o, new List<V2> { hinge, new V2(x + dir * w, end) }, false, Palette.Line, Layers.Opening);
                // a0 points along the open leaf and a1 along the closed one; Norm keeps the sweep
                // within ±π so the arc is a quarter turn. Example: dir=-1 with the free end above
                // the hinge gives a0=π, a1=π/2 and a sweep of -π/2.
                double a0 = dir > 0 ? 0 : Math.PI;
                double a1 = freeEnd > end ? Math.PI / 2 : -Math.PI / 2;
                Line(o, Arc(hinge, w, a0, a0 + Norm(a1 - a0)), false, Palette.Line, Layers.Opening);
            }
            else
            {
                double y = s.At + dir * ht;
                V2 hinge = new V2(end, y);
                Line(o, new List<V2> { hinge, new V2(end, y + dir * w) }, false, Palette.Line, Layers.Opening);
                // Example: dir=-1 with the free end below the hinge gives a0=-π/2 and a1=π, a
                // difference of 3π/2, which Norm turns into -π/2.
                double a0 = dir > 0 ? Math.PI / 2 : -Math.PI / 2;
                double a1 = freeEnd > end ? 0 : Math.PI;
                Line(o, Arc(hinge, w, a0, a0 + Norm(a1 - a0)), false, Palette.Line, Layers.Opening);
            }
        }

        /// <summary>
        /// Wraps an angle into -π..π by whole turns.
        /// </summary>
        static double Norm(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a < -Math.PI) a += 2 * Math.PI;
            return a;
        }

        // sliding pair: two panels overlapping at the middle on offset tracks
        static void Slider(List<Prim> o, Shared s, double a0, double a1, List<double[]> cuts)
        {
            // Pairs narrower than 0.6 draw nothing and cut nothing.
            if (a1 - a0 < 0.6) return;
            double depth = 0.075;
            double b = (a0 + a1) / 2;
            cuts.Add(Gap(s, a0, a1 - a0, depth));
            // Each panel covers half the run plus 0.05 past the middle, so they overlap by 0.1, on
            // tracks at -0.045..-0.01 and 0.01..0.045 from the wall line.
            Line(o, Panel(s, a0, b + 0.05, -0.045, -0.01), true, Palette.Line, Layers.Opening);
            Line(o, Panel(s, b - 0.05, a1, 0.01, 0.045), true, Palette.Line, Layers.Opening);
        }

        static List<V2> Panel(Shared s, double a0, double a1, double n0, double n1)
        {
            return s.Vertical ? Box(s.At + n0, a0, s.At + n1, a1) : Box(a0, s.At + n0, a1, s.At + n1);
        }

        static void WindowAcross(List<Prim> o, Shared s, double a0, double a1, double ht, List<double[]> cuts)
        {
            // Runs under 0.5 draw nothing and cut nothing.
            if (a1 - a0 < 0.5) return;
            // Gap adds 0.01, so the cut's half-thickness is ht+0.005, just past the frame drawn at
            // ±ht.
            cuts.Add(Gap(s, a0, a1 - a0, ht - 0.005));
            var box = s.Vertical ? Box(s.At - ht, a0, s.At + ht, a1) : Box(a0, s.At - ht, a1, s.At + ht);
            Line(o, box, true, Palette.Line, Layers.Opening);
            Line(o, s.Vertical ? new List<V2> { new V2(s.At, a0), new V2(s.At, a1) }
                                : new List<V2> { new V2(a0, s.At), new V2(a1, s.At) }, false, Palette.Line, Layers.Opening);
        }

        // where a piece of furniture of depth d and width w sits against one wall of a rect
        static List<V2> Against(R q, int side, double w, double d, double shift = 0)
        {
            // The piece is centred on the wall's midpoint, moved by shift along the wall, with
            // depth d into the room; any side other than 0, 2 or 3 is treated as 1.
            switch (side)
            {
                case 0: return Box(q.Cx - w / 2 + shift, q.Y0, q.Cx + w / 2 + shift, q.Y0 + d);
                case 2: return Box(q.Cx - w / 2 + shift, q.Y1 - d, q.Cx + w / 2 + shift, q.Y1);
                case 3: return Box(q.X0, q.Cy - w / 2 + shift, q.X0 + d, q.Cy + w / 2 + shift);
                default: return Box(q.X1 - d, q.Cy - w / 2 + shift, q.X1, q.Cy + w / 2 + shift);
            }
        }

        /// <summary>
        /// The length of the given side, and the room's extent perpendicular to it.
        /// </summary>
        static double Along(R q, int side) { return side == 0 || side == 2 ? q.W : q.H; }
        static double Across(R q, int side) { return side == 0 || side == 2 ? q.H : q.W; }

        // walls without a door first, then those with one
        static List<int> AllWalls(R q, HashSet<int> doors, bool facadeLast)
        {
            // The second call ignores doors, so the door walls come out in the same longest-first
            // order after the free ones.
            var a = Walls(q, doors, facadeLast);
            a.AddRange(Walls(q, new HashSet<int>(), facadeLast).Where(s => doors.Contains(s)));
            return a;
        }

        // longest side first; with facadeLast the top side goes last
        static List<int> Walls(R q, HashSet<int> doors, bool facadeLast)
        {
            // Example: a 4 x 3 interior with no doors gives 0, 2, 1, 3, or 0, 1, 3, 2 with
            // facadeLast.
            var sides = new List<int> { 0, 1, 2, 3 }.Where(s => !doors.Contains(s)).ToList();
            sides.Sort((a, b) =>
            {
                if (facadeLast && (a == 2) != (b == 2)) return a == 2 ? 1 : -1;
                int o = -Along(q, a).CompareTo(Along(q, b));
                return o != 0 ? o : a.CompareTo(b);
            });
            return sides;
        }

        /// <summary>
        /// Rectangle from two opposite corners given in any order.
        /// </summary>
        static R Rn(double x0, double y0, double x1, double y1)
        {
            return new R(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
        }

        static bool Hits(List<V2> pts, List<R> keep)
        {
            // Compares bounding boxes only; overlaps of 0.01 or less on either axis do not count,
            // so pieces may touch.
            double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
            foreach (var k in keep)
                if (Math.Min(x1, k.X1) - Math.Max(x0, k.X0) > 0.01 && Math.Min(y1, k.Y1) - Math.Max(y0, k.Y0) > 0.01)
                    return true;
            return false;
        }

        /// <summary>
        /// Records the piece's bounding box as taken.
        /// </summary>
        static void Mark(List<R> keep, List<V2> pts)
        {
            keep.Add(new R(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y)));
        }

        /// <summary>
        /// Draws and records the piece only when it clears every keep zone.
        /// </summary>
        static bool Put(List<Prim> o, List<V2> pts, List<R> keep)
        {
            if (Hits(pts, keep)) return false;
            Piece(o, pts);
            Mark(keep, pts);
            return true;
        }

        // slide a piece along its wall until it clears what is already there: centred, then 0.1 m each way
        static double? Slide(R q, int side, double w, double d, List<R> keep)
        {
            // allow is the free length on each side of a centred piece; a piece longer than the
            // wall gives null.
            double allow = (Along(q, side) - w) / 2;
            if (allow < -1e-9) return null;
            // Tries 0, then +0.1 and -0.1, then +0.2 and -0.2 and so on, with the shift clamped to
            // allow so the ends are tried last. Example: wall 3.0 and piece 2.6 give allow 0.2 and
            // shifts 0, ±0.1, ±0.2, then ±0.2 again.
            for (int step = 0; step * 0.1 <= allow + 0.1 - 1e-9; step++)
            for (int sgn = 1; sgn >= -1; sgn -= 2)
            {
                if (step == 0 && sgn < 0) continue;
                double shift = sgn * Math.Min(step * 0.1, Math.Max(0, allow));
                if (!Hits(Against(q, side, w, d, shift), keep)) return shift;
            }
            return null;
        }

        static bool Furnish(List<Prim> o, string room, R q, HashSet<int> doors, RoomRect r, double W, double D, List<R> keep)
        {
            // An interior under 0.5 in either direction counts as furnished only for outdoor
            // rooms.
            if (q.W < 0.5 || q.H < 0.5) return Rooms.IsOutdoor(room);
            switch (room)
            {
                case "BED":
                case "BED2":
                case "LIVING_BED":
                    // Bed width starts at widest and drops by 0.2 while above 0.95. A BED whose
                    // shorter side is 2.9 m or more tries 1.8, 1.6, 1.4, 1.2 and 1.0.
                    double widest = room == "BED" ? (Math.Min(q.W, q.H) >= 2.9 ? 1.8 : 1.6)
                               : room == "BED2" ? 1.2 : 1.4;
                    // Door-free walls come first, and the top side comes after the other sides.
                    foreach (int side in AllWalls(q, doors, true))
                    {
                        // The 2.0-deep bed must leave at least 0.45 in front of it.
                        if (Across(q, side) < 2.45) continue;
                        // For BED2 this tries 1.2 and 1.0; for LIVING_BED it tries 1.4, 1.2 and
                        // 1.0. A width needs 0.1 spare along the wall.
                        for (double w = widest; w > 0.95; w -= 0.2)
                        {
                            if (Along(q, side) < w + 0.1) continue;
                            double? sh = Slide(q, side, w, 2.0, keep);
                            if (sh == null) continue;
                            Bed(o, q, side, w, sh.Value, keep);
                            return true;
                        }
                    }
                    return false;
                case "LIVING":
                    foreach (int side in AllWalls(q, doors, true))
                    {
                        if (Across(q, side) < 1.9) continue;
                        // Sofa width starts at 2.1, or 0.4 less than the wall if that is smaller,
                        // and drops by 0.2 while at least 1.3.
                        for (double w = Math.Min(2.1, Along(q, side) - 0.4); w >= 1.3; w -= 0.2)
                        {
                            double? sh = Slide(q, side, w, 0.85, keep);
                            if (sh == null) continue;
                            var sofa = Against(q, side, w, 0.85, sh.Value);
                            Piece(o, sofa);
                            // The back-rest lies inside the sofa and is not marked, since the
                            // sofa's box already is.
                            Piece(o, Against(q, side, w, 0.2, sh.Value));            // back-rest line
                            Mark(keep, sofa);
                            int opp = (side + 2) % 4;
                            // A 0.4-deep piece up to 1.6 wide goes on the opposite wall when that
                            // wall has no door and the room is 2.4 or more across.
                            if (!doors.Contains(opp) && Across(q, side) >= 2.4)
                            {
                                double? sh2 = Slide(q, opp, Math.Min(1.6, w), 0.4, keep);
                                if (sh2 != null) Put(o, Against(q, opp, Math.Min(1.6, w), 0.4, sh2.Value), keep);
                            }
                            // At 3.3 or more across, a 0.5-deep piece half the sofa width, at most
                            // 1.0, sits 1.2 out from the sofa's wall.
                            if (Across(q, side) >= 3.3) Put(o, Offset(Against(q, side, Math.Min(1.0, w * 0.5), 0.5, sh.Value), side, 1.2), keep);
                            return true;
                        }
                    }
                    return false;
                case "KITCHEN":
                    // counter along one wall with a sink near one end and a hob near the other
                    foreach (int side in AllWalls(q, doors, false))
                    {
                        if (Across(q, side) < 0.6) continue;
                        // The counter is 0.6 deep, or 0.02 less than the room's depth when that is
                        // smaller.
                        double depth = Math.Min(0.6, Across(q, side) - 0.02);
                        // Counter length starts 0.05 short of the wall and shrinks by 0.1 while at
                        // least 1.2.
                        for (double w = Along(q, side) - 0.05; w >= 1.2; w -= 0.1)
                        {
                            double? sh = Slide(q, side, w, depth, keep);
                            if (sh == null) continue;
                            var unit = Against(q, side, w, depth, sh.Value);
                            Piece(o, unit);
                            Mark(keep, unit);
                            // The sink is 0.5 wide, centred 0.45 from the counter's low end and
                            // pulled 0.08 off the wall; the hob circle is centred 0.4 from the
                            // high end. Neither is marked, as both lie on the marked counter.
                            var sink = Against(q, side, 0.5, Math.Min(0.45, depth - 0.12), sh.Value - w / 2 + 0.45);
                            Piece(o, Offset(sink, side, 0.08));
                            var hob = Mid(Against(q, side, 0.5, 0.6, sh.Value + w / 2 - 0.4));
                            Line(o, Ellipse(hob.X, hob.Y, 0.10, 0.10, 14), true, Palette.FurnLine, Layers.Furniture);
                            return true;
                        }
                    }
                    return false;
                case "BATH":
                case "BATH2":
                    // doorSide is the first side the set yields, or 0 when the room has none;
                    // fixtures are arranged from the wall opposite it.
                    int doorSide = doors.Count > 0 ? doors.First() : 0;
                    int end = (doorSide + 2) % 4;                  // the wall opposite the door
                    if (Along(q, end) < 0.5 || Across(q, end) < 0.75) return false;
                    bool put = false;
                    bool big = Across(q, end) >= 1.9 || Along(q, end) >= 1.9;
                    double hanger = 0.42;
                    // A 0.85 square in the low corner of the end wall with both diagonals drawn,
                    // then the 0.42 x 0.70 piece in the high corner; only the latter sets put.
                    if (big && Along(q, end) >= 1.6)
                    {
                        var tub = Corner(q, end, 0.85, 0.85, true);
                        if (Put(o, tub, keep))
                        {
                            Line(o, new List<V2> { tub[0], tub[2] }, false, Palette.FurnLine, Layers.Furniture);
                            Line(o, new List<V2> { tub[1], tub[3] }, false, Palette.FurnLine, Layers.Furniture);
                        }
                        put = Put(o, Corner(q, end, hanger, 0.70, false), keep);
                    }
                    else if (big)
                    {
                        // The side expression maps 0 to 2, 2 to 0, 1 to 3 and 3 to 1, which is the
                        // same side as end.
                        var shower = Corner(q, ((doorSide == 0 || doorSide == 2) ? (doorSide == 0 ? 2 : 0) : (doorSide == 1 ? 3 : 1)), 0.85, Math.Min(0.85, Along(q, end)), true);
                        if (Put(o, shower, keep)) Line(o, new List<V2> { shower[0], shower[2] }, false, Palette.FurnLine, Layers.Furniture);
                        // The 0.42 x 0.70 piece goes centred on side (end+1) mod 4 when that side
                        // has no door.
                        if (!doors.Contains((end + 1) % 4)) put = Put(o, Against(q, (end + 1) % 4, hanger, 0.70, 0), keep);
                    }
                    if (!put)
                    {
                        // If nothing set put yet, the 0.42 x 0.70 piece is slid along the end
                        // wall, then the two sides beside it, skipping door walls and walls too
                        // short or shallow.
                        int[] walls = { end, (end + 1) % 4, (end + 3) % 4 };
                        for (int k = 0; k < walls.Length && !put; k++)
                        {
                            int side = walls[k];
                            if (doors.Contains(side) || Along(q, side) < 0.5 || Across(q, side) < 0.75) continue;
                            double? sh = Slide(q, side, hanger, 0.7, keep);
                            if (sh != null) put = Put(o, Against(q, side, hanger, 0.7, sh.Value), keep);
                        }
                    }
                    // A 0.5 x 0.42 piece with an oval goes in the high corner of side (end+3) mod
                    // 4 when that side has no door and is 1.2 or longer.
                    int wall = (end + 3) % 4;
                    if (!doors.Contains(wall) && Along(q, wall) >= 1.2)
                    {
                        var cyl = Corner(q, wall, 0.5, 0.42, false);
                        if (Put(o, cyl, keep))
                        {
                            var m = Mid(cyl);
                            Line(o, Ellipse(m.X, m.Y, 0.14, 0.10, 14), true, Palette.FurnLine, Layers.Furniture);
                        }
                    }
                    // The result reflects only the 0.42 x 0.70 piece.
                    return put;
                case "WIC":
                    // hanging rail along the longest free wall; a second one only where the room is deep enough
                    foreach (int side in Walls(q, doors, false).Take(2))
                    {
                        // The rail runs the wall length less 0.02 and is 0.55 deep; walls too
                        // short or shallow, and rails hitting a keep zone, are skipped.
                        if (Across(q, side) < 0.55 || Along(q, side) < 0.6) continue;
                        var rail = Against(q, side, Along(q, side) - 0.02, 0.55);
                        if (Hits(rail, keep)) continue;
                        Line(o, rail, true, Palette.FurnLine, Layers.Furniture);
                        Mark(keep, rail);
                        var mid = Mid(rail);
                        // The centre line runs along the rail with 0.05 left at each end, using
                        // corners 0 and 1 for horizontal sides and 0 and 2 for vertical ones.
                        Line(o, side == 0 || side == 2 ? new List<V2> { new V2(rail[0].X + 0.05, mid.Y), new V2(rail[1].X - 0.05, mid.Y) }
                                                        : new List<V2> { new V2(mid.X, rail[0].Y + 0.05), new V2(mid.X, rail[2].Y - 0.05) },
                              false, Palette.FurnLine, Layers.Furniture);
                        // The loop stops after the first rail when the room is under 1.5 across
                        // from that wall.
                        if (Across(q, side) < 1.5) break;
                    }
                    return true;
                case "DINING":
                    // table with two chairs on each long side
                    if (q.W < 1.6 || q.H < 1.6) return true;
                    bool wide = q.W >= q.H;
                    // The 1.2 x 0.8 table has its long side along the room's longer direction.
                    double tw = wide ? 1.2 : 0.8, th = wide ? 0.8 : 1.2;
                    var pieces = new List<List<V2>> { Box(q.Cx - tw / 2, q.Cy - th / 2, q.Cx + tw / 2, q.Cy + th / 2) };
                    for (int sgn = -1; sgn <= 1; sgn += 2)
                    {
                        // Chairs are 0.4 square, 0.05 off the table's long sides, spanning
                        // 0.1..0.5 either side of the centre; sgn picks the side.
                        if (wide) pieces.Add(Box(q.Cx - 0.6 + 0.1, q.Cy + sgn * (th / 2 + 0.05) - (sgn < 0 ? 0.4 : 0), q.Cx - 0.1, q.Cy + sgn * (th / 2 + 0.05) + (sgn > 0 ? 0.4 : 0)));
                        else pieces.Add(Box(q.Cx + sgn * (tw / 2 + 0.05) - (sgn < 0 ? 0.4 : 0), q.Cy - 0.5, q.Cx + sgn * (tw / 2 + 0.05) + (sgn > 0 ? 0.4 : 0), q.Cy - 0.1));
                        if (wide) pieces.Add(Box(q.Cx + 0.1, q.Cy + sgn * (th / 2 + 0.05) - (sgn < 0 ? 0.4 : 0), q.Cx + 0.6 - 0.1, q.Cy + sgn * (th / 2 + 0.05) + (sgn > 0 ? 0.4 : 0)));
                        else pieces.Add(Box(q.Cx + sgn * (tw / 2 + 0.05) - (sgn < 0 ? 0.4 : 0), q.Cy + 0.1, q.Cx + sgn * (tw / 2 + 0.05) + (sgn > 0 ? 0.4 : 0), q.Cy + 0.5));
                    }
                    // Table and chairs are placed together or not at all.
                    if (pieces.All(p => !Hits(p, keep)))
                        foreach (var p in pieces) { Piece(o, p); Mark(keep, p); }
                    return true;
                case "PLUS":
                    foreach (int side in Walls(q, doors, false))
                    {
                        // The desk is 1.2 x 0.6 on the first door-free wall, longest first, that
                        // is at least 1.3 long and 1.4 deep; a 0.45 square goes 0.7 out from it.
                        // The room counts as furnished even when nothing fits.
                        if (Along(q, side) < 1.3 || Across(q, side) < 1.4) continue;
                        double? sh = Slide(q, side, 1.2, 0.6, keep);
                        if (sh == null) continue;
                        var desk = Against(q, side, 1.2, 0.6, sh.Value);
                        Piece(o, desk);
                        Mark(keep, desk);
                        Put(o, Offset(Against(q, side, 0.45, 0.45, sh.Value), side, 0.7), keep);
                        return true;
                    }
                    return true;
                case "ENTRY":
                    foreach (int side in Walls(q, doors, false))
                    {
                        // Side 0 is skipped as well as door sides; the bench is 0.35 deep and up
                        // to 1.2 long, 0.2 shorter than the wall.
                        if (side == 0 || Along(q, side) < 0.9 || Across(q, side) < 1.1) continue;
                        double boot = Math.Min(1.2, Along(q, side) - 0.2);
                        double? sh = Slide(q, side, boot, 0.35, keep);
                        if (sh == null) continue;
                        var bench = Against(q, side, boot, 0.35, sh.Value);
                        Piece(o, bench);
                        Mark(keep, bench);
                        return true;
                    }
                    return true;
                case "BALCONY":
                case "AC":
                    // outdoor unit at one end of the space
                    if (q.W >= 0.9 && q.H >= 0.45)
                    {
                        // The unit is 0.3 deep and 0.8 long, set 0.05 off the left wall of a wide
                        // space or the bottom wall of a tall one.
                        int uSide = q.W >= q.H ? 3 : 0;
                        var unit = uSide == 3 ? Box(q.X0 + 0.05, q.Cy - 0.4, q.X0 + 0.35, q.Cy + 0.4) : Box(q.Cx - 0.4, q.Y0 + 0.05, q.Cx + 0.4, q.Y0 + 0.35);
                        // Example: a 2.0 x 0.6 space is wide but too shallow for the 0.8 upright
                        // unit, so the unit lies 0.8 x 0.3 in the bottom-left corner, kept 0.05
                        // below the top.
                        if (q.H < 0.9 && uSide == 3)     // shallow space: unit turned to lie along the bottom wall
                            unit = Box(q.X0 + 0.05, q.Y0 + 0.05, q.X0 + 0.85, Math.Min(q.Y1 - 0.05, q.Y0 + 0.35));
                        if (Hits(unit, keep))          // opposite end when the first spot is taken
                        {
                            unit = uSide == 3 ? Box(q.X1 - 0.35, q.Cy - 0.4, q.X1 - 0.05, q.Cy + 0.4) : Box(q.Cx - 0.4, q.Y1 - 0.35, q.Cx + 0.4, q.Y1 - 0.05);
                            if (q.H < 0.9 && uSide == 3)
                                unit = Box(q.X1 - 0.85, q.Y0 + 0.05, q.X1 - 0.05, Math.Min(q.Y1 - 0.05, q.Y0 + 0.35));
                        }
                        // The fan circle, radius 0.11, is drawn only when the unit was placed.
                        if (Put(o, unit, keep))
                        {
                            var m = Mid(unit);
                            Line(o, Ellipse(m.X, m.Y, 0.11, 0.11, 14), true, Palette.FurnLine, Layers.Furniture);
                        }
                    }
                    // Spaces smaller than 0.9 x 0.45 stay empty but count as furnished.
                    return true;
                default:
                    return true;
            }
        }

        static void Bed(List<Prim> o, R q, int side, double bw, double sh, List<R> keep)
        {
            // The frame is 2.0 deep with its head against the wall, where the pillows go.
            var frame = Against(q, side, bw, 2.0, sh);
            Piece(o, frame);
            Mark(keep, frame);
            int pillows = bw >= 1.35 ? 2 : 1;
            double gap = 0.08;
            // Pillows share the width with 0.08 gaps. Example: bw=1.6 gives two 0.68 pillows
            // centred at -0.38 and +0.38 from the bed centre.
            double pw = (bw - gap * (pillows + 1)) / pillows;
            for (int i = 0; i < pillows; i++)
            {
                double m = -bw / 2 + gap + i * (pw + gap) + pw / 2;
                Piece(o, Against(q, side, pw, 0.35, sh + m));
            }
            // Bedside squares 0.45 wide sit 0.05 past each bed edge, centred at bw/2+0.28; a
            // square that would run past the end of the wall is left out, and Put skips one that
            // hits a keep zone.
            double sideSpace = Along(q, side) / 2;
            foreach (int sgn in new[] { -1, 1 })
            {
                double shift = sh + sgn * (bw / 2 + 0.28);
                if (Math.Abs(shift) + 0.225 > sideSpace + 1e-9) continue;
                Put(o, Against(q, side, 0.45, 0.45, shift), keep);
            }
        }

        // a translation of an outline, kept as an outline
        static List<V2> Offset(List<V2> pts, int side, double d)
        {
            // Moves the outline d away from the given wall, into the room.
            double dx = side == 3 ? d : side == 1 ? -d : 0;
            double dy = side == 2 ? -d : side == 0 ? d : 0;
            return pts.Select(p => new V2(p.X + dx, p.Y + dy)).ToList();
        }

        static V2 Mid(List<V2> pts)
        {
            // Vertex average; for a Box that is its centre.
            return new V2(pts.Average(p => p.X), pts.Average(p => p.Y));
        }

        // a w x d piece pushed to one end of a side
        static List<V2> Corner(R q, int side, double w, double d, bool low)
        {
            // Moves the piece to the low or high end of the side, touching the corner.
            double shift = (Along(q, side) - w) / 2;
            return Against(q, side, w, d, low ? -shift : shift);
        }

        public static string Schedule(List<RoomRect> rs)
        {
            // Each room is printed as its lower-case label and rectangle size at one decimal,
            // joined by commas; for example, 3 by 2.8 prints as 3.0x2.8.
            return string.Join(", ", rs.Select(r => Rooms.Label[r.Room].ToLowerInvariant() + " " + F(r.W, "0.0") + "x" + F(r.H, "0.0")));
        }
    }
}
