using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelmeDor.Core {
	// The metres-to-drawing-units mapping and the frame of the rectangle chosen
	// inside the boundary. Mirror toggles left/right: x runs +Ux first, -Ux when
	// mirrored, so mirroring preserves every internal adjacency.
	public sealed class UnitFrame {
		public V2 Origin, Ux, Uy;
		public double Scale, W, D, BoundaryArea, CoreShare;
		public bool Mirror, Rectangular;
		public int Edge;
		public List<string> Notes = new List<string>();
		/// <summary>
		/// Maps plan metres to drawing units. Example: with W 10 and mirrored, x 2 lands at 8 along
		/// Ux.
		/// </summary>
		public V2 P(double x, double y) {
			double xx = Mirror ? W - x : x;
			return new V2(Origin.X + (Ux.X * xx + Uy.X * y) * Scale, Origin.Y + (Ux.Y * xx + Uy.Y * y) * Scale);
		}
		public V2 Centre { get { return P(W / 2.0, D / 2.0); } }
		public double TextAngle {
			get {
				double ax = Mirror ? -Ux.X : Ux.X, ay = Mirror ? -Ux.Y : Ux.Y;
				double a = Math.Atan2(ay, ax);
				// Keeps the angle near (-90°, 90°] so labels never read upside down. A Ux along -X
				// gives 0.
				if (a > Math.PI / 2 + 1e-6) a -= Math.PI;
				else if (a <= -Math.PI / 2 + 1e-6) a += Math.PI;
				return a;
			}
		}
	}

	public static class Boundary {
		public const double MinSide = 1.5;   // m; below this nothing reads at print scale
		public const double MaxSide = 40.0;  // m; a flat's boundary never legitimately measures this big
		const double Cell = 0.05;            // m, the resolution of the rectangle search

		static double Cross(V2 a, V2 b, V2 c) { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }
		static double Len(V2 a, V2 b) { return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)); }

		// Shoelace, in squared drawing units. Positive for counter-clockwise.
		public static double SignedArea(IList<V2> p) {
			double a = 0;
			for (int i = 0; i < p.Count; i++) { V2 p1 = p[i], p2 = p[(i + 1) % p.Count]; a += p1.X * p2.Y - p2.X * p1.Y; }
			return a / 2.0;
		}
		public static V2 Centroid(IList<V2> p) {
			double a = SignedArea(p);
			// A degenerate outline falls back to the mean of its vertices.
			if (Math.Abs(a) < 1e-12) return new V2(p.Average(q => q.X), p.Average(q => q.Y));
			double cx = 0, cy = 0;
			for (int i = 0; i < p.Count; i++) { V2 p1 = p[i], p2 = p[(i + 1) % p.Count]; double c = p1.X * p2.Y - p2.X * p1.Y; cx += (p1.X + p2.X) * c; cy += (p1.Y + p2.Y) * c; }
			return new V2(cx / (6 * a), cy / (6 * a));
		}

		// Remove corners a flattened arc leaves behind (two vertices a hair apart) and
		// points on a straight run: they make the entrance-edge choice flip between two
		// edges that are both effectively the frontage.
		public static List<V2> Clean(IList<V2> pts, double tol) {
			var p = new List<V2>();
			// Consecutive points within tol collapse to the first of them.
			foreach (var q in pts) if (p.Count == 0 || Len(p[p.Count - 1], q) > tol) p.Add(q);
			if (p.Count > 1 && Len(p[0], p[p.Count - 1]) <= tol) p.RemoveAt(p.Count - 1);
			bool again = true;
			// One vertex is removed per scan and the scan restarts, since each removal changes its
			// neighbours' test.
			while (again && p.Count >= 3) {
				again = false;
				for (int i = 0; i < p.Count; i++) {
					V2 a = p[(i + p.Count - 1) % p.Count], b = p[i], c = p[(i + 1) % p.Count];
					double l = Len(a, c);
					if (l < tol || Math.Abs(Cross(a, b, c)) / l < tol) { p.RemoveAt(i); again = true; break; }
				}
			}
			// Analyse needs counter-clockwise order: it rejects non-positive area, and its inward
			// axis uy is the edge's left normal.
			if (p.Count >= 3 && SignedArea(p) < 0) p.Reverse();
			return p;
		}

		// Two segments cross at a point that is not a shared vertex.
		static bool SegmentsCross(V2 a, V2 b, V2 c, V2 d) {
			double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
			// Strict signs mean touching ends or collinear overlaps do not count.
			return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
		}
		public static bool SelfIntersects(IList<V2> p) {
			int n = p.Count;
			for (int i = 0; i < n; i++) for (int j = i + 2; j < n; j++) {
					// Edges 0 and n-1 are adjacent through the wrap.
					if (i == 0 && j == n - 1) continue;
					if (SegmentsCross(p[i], p[(i + 1) % n], p[j], p[(j + 1) % n])) return true;
				}
			return false;
		}

		static double SegmentDistance(V2 p, V2 a, V2 b) {
			double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
			double t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
			return Len(p, new V2(a.X + dx * t, a.Y + dy * t));
		}

		// The corridor-side edge: the nearest edge of at least MinSide whose inner side
		// faces the reference point. Distance within 1e-9 is a tie; the longer edge then
		// wins. A second pass drops the facing test and accepts shorter edges. Falls back
		// to edge 0 if nothing qualifies.
		public static int CorridorEdge(IList<V2> p, V2 reference, double scale) {
			int best = -1;
			double bestDist = double.MaxValue, bestLen = 0;
			for (int pass = 0; pass < 2 && best < 0; pass++) for (int i = 0; i < p.Count; i++) {
						V2 a = p[i], b = p[(i + 1) % p.Count];
						double l = Len(a, b);
						// The second pass lowers the length limit to 0.45 m.
						if (l < MinSide * scale * (pass == 0 ? 1 : 0.3)) continue;
						// For a counter-clockwise boundary this normal points outward, so pass 0
						// keeps edges with the reference point on their outer side.
						double nx = (b.Y - a.Y) / l, ny = -(b.X - a.X) / l;
						V2 mid = new V2((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
						if (pass == 0 && (reference.X - mid.X) * nx + (reference.Y - mid.Y) * ny <= 0) continue; // wrong side
						double dist = SegmentDistance(reference, a, b);
						if (dist < bestDist - 1e-9 || (Math.Abs(dist - bestDist) <= 1e-9 && l > bestLen)) { best = i; bestDist = dist; bestLen = l; }
					}
			return best >= 0 ? best : 0;
		}

		// Edge whose segment is nearest a picked point.
		public static int NearestEdge(IList<V2> p, V2 pick) {
			int best = 0; double bd = double.MaxValue;
			for (int i = 0; i < p.Count; i++) {
				double d = SegmentDistance(pick, p[i], p[(i + 1) % p.Count]);
				if (d < bd) { bd = d; best = i; }
			}
			return best;
		}

		// The frame and the largest rectangle plannable inside an arbitrary boundary.
		// A rectangular boundary is used whole; otherwise the boundary is sampled on a
		// 0.05 m grid of cells behind the entrance edge and a histogram sweep finds the
		// largest inscribed rectangle. Returns null with a reason when the boundary
		// cannot be planned.
		public static UnitFrame Analyse(IList<V2> poly, int edge, double scale, out string problem) {
			problem = null;
			if (poly.Count < 3) { problem = "the boundary has fewer than 3 corners"; return null; }
			if (SelfIntersects(poly)) { problem = "the boundary crosses itself"; return null; }
			double area = SignedArea(poly) / (scale * scale);
			if (area <= 0) { problem = "the boundary has no area"; return null; }

			int n = poly.Count;
			V2 o = poly[edge % n], q = poly[(edge + 1) % n];
			double span = Len(o, q);
			V2 ux = new V2((q.X - o.X) / span, (q.Y - o.Y) / span), uy = new V2(-ux.Y, ux.X);
			// Boundary points in metres: x runs along the entrance edge from its start, and y runs
			// into the flat.
			var m = poly.Select(p => new V2(((p.X - o.X) * ux.X + (p.Y - o.Y) * ux.Y) / scale, ((p.X - o.X) * uy.X + (p.Y - o.Y) * uy.Y) / scale)).ToList();
			double x0 = m.Min(p => p.X), x1 = m.Max(p => p.X), y1 = m.Max(p => p.Y), y0 = m.Min(p => p.Y);
			var frame = new UnitFrame { Ux = ux, Uy = uy, Scale = scale, BoundaryArea = area, Edge = edge % n };

			if (x1 - x0 > MaxSide || y1 - y0 > MaxSide) { problem = "the boundary is " + F1(x1 - x0) + " x " + F1(y1 - y0) + " m: check the drawing units (UNITS)"; return null; }

			// Four corners, each close to a right angle.
			bool rect = n == 4;
			if (rect) for (int i = 0; i < 4 && rect; i++) {
					V2 a = poly[i], b = poly[(i + 1) % 4], c = poly[(i + 2) % 4];
					double ux2 = b.X - a.X, uy2 = b.Y - a.Y, vx = c.X - b.X, vy = c.Y - b.Y;
					double cos = Math.Abs(ux2 * vx + uy2 * vy) / (Math.Sqrt(ux2 * ux2 + uy2 * uy2) * Math.Sqrt(vx * vx + vy * vy));
					if (cos > 0.02) rect = false; // ~1.1 degrees: corners of a hand-drawn rectangle still pass
				}
			if (rect) {
				frame.Origin = o;
				// The depth is the distance to the corner farthest from the entrance edge.
				frame.W = span / scale; frame.D = y1;
				frame.Rectangular = true; frame.CoreShare = 1.0;
			} else {
				// Columns cover only the part of the entrance edge's span that the boundary
				// reaches.
				double xs = Math.Max(x0, 0);
				int nx = (int)Math.Floor((Math.Min(x1, span / scale) - xs) / Cell);
				int nd = (int)Math.Floor(y1 / Cell);
				if (nx < 1 || nd < 1) { problem = "the boundary has no depth behind the entrance edge"; return null; }
				var h = new int[nx];
				// Cells are tested at their centres, upward from the edge. Counting stops at the
				// first outside cell, so only depth connected to the entrance edge counts.
				for (int i = 0; i < nx; i++) { double x = xs + (i + 0.5) * Cell; int cell = 0; while (cell < nd && Inside(m, x, (cell + 0.5) * Cell)) cell++; h[i] = cell; }
				// Maximal rectangle. Ties do not displace an earlier pair.
				int bestL = 0, bestR = -1; int bestH = 0; double best = 0;
				for (int l = 0; l < nx; l++) {
					int hmin = int.MaxValue;
					for (int r = l; r < nx; r++) {
						hmin = Math.Min(hmin, h[r]);
						if (hmin == 0) break;
						double area2 = (r - l + 1) * (double)hmin;
						// A new pair must beat the best by more than 0.01%, so near ties keep the
						// pair found first.
						if (area2 > best * 1.0001) { best = area2; bestL = l; bestR = r; bestH = hmin; }
					}
				}
				// This happens only when every column has zero height.
				if (bestR < bestL) { problem = "no rectangle fits behind the entrance edge"; return null; }
				double lu = xs + bestL * Cell;
				frame.W = (bestR - bestL + 1) * Cell; frame.D = bestH * Cell;
				// The core starts on the entrance edge, shifted along it by lu.
				frame.Origin = new V2(o.X + ux.X * lu * scale, o.Y + ux.Y * lu * scale);
				frame.CoreShare = frame.W * frame.D / area;
				frame.Notes.Add("the boundary is not a rectangle: planned the largest " + F1(frame.W) + " x " + F1(frame.D) + " m core on the entrance side (" + Math.Round(frame.CoreShare * 100).ToString(CultureInfo.InvariantCulture) + "% of " + F1(area) + " m²); the rest is left for you");
			}

			if (frame.W < MinSide || frame.D < MinSide) { problem = "the plannable core is only " + F1(frame.W) + " x " + F1(frame.D) + " m"; return null; }
			return frame;
		}
		/// <summary>
		/// Even-odd ray cast. Points exactly on an edge may fall either way.
		/// </summary>
		static bool Inside(List<V2> p, double x, double y) {
			bool inside = false;
			for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
				if ((p[i].Y > y) != (p[j].Y > y) && x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
			return inside;
		}
		/// <summary>
		/// Invariant culture keeps "." as the decimal mark in any locale.
		/// </summary>
		public static string F1(double v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
	}
}
