/*
 * Works out how a flat's rooms connect. Plan takes room rectangles whose entrance edge lies along
 * y = 0 and finds every shared wall between them. It fuses rectangles of one room into groups,
 * then adds open joins, declared doors and an entrance. Finally it walks outward from the entrance
 * to see which groups can be reached. Passage is one-way by room code: CanPass, Need and KindOf
 * decide who may enter whom, how wide the opening must be and what kind it is. With repair on, a
 * missing entrance and missing doorways are added from ordered preference lists until no more can
 * be placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeDor.Core {
	/// <summary>
	/// One connection. A and B are group indices, and IA and IB are the rectangles the opening lies
	/// between; A and IA are -1 for the entrance from outside. Length is the sum of both spans,
	/// which for the axis-aligned walls stored here is the wall length.
	/// </summary>
	public sealed class AccessLink {
		public string Kind;
		public int A, B, IA, IB;
		public double X0, Y0, X1, Y1;
		public string Source;
		public bool Vertical { get { return Math.Abs(X1 - X0) < 1e-9; } }
		public double Length { get { return Math.Abs(X1 - X0) + Math.Abs(Y1 - Y0); } }
	}
	public sealed class AccessGroup {
		public string Room;
		public List<int> Leaves = new List<int>();
	}
	/// <summary>
	/// GroupOf maps each rectangle index to its group index, and Reached is indexed by group.
	/// Unreachable may name one room code twice when that room has several groups. Repaired counts
	/// each entrance or doorway added by repair.
	/// </summary>
	public sealed class AccessPlan {
		public List<AccessGroup> Groups = new List<AccessGroup>();
		public List<AccessLink> Links = new List<AccessLink>();
		public int[] GroupOf;
		public bool[] Reached;
		public List<string> Missing = new List<string>();
		public List<string> Unreachable = new List<string>();
		public bool Ok;
		public int Repaired;
	}
	public static class Access {
		/// <summary>
		/// Ext and Int are the wall thicknesses taken off an opening's ends, exterior at the plan
		/// edge and interior elsewhere. The Min values are minimum clear widths, in the rectangles'
		/// units.
		/// </summary>
		public const double Tol = 1e-6, Ext = 0.15, Int = 0.05;
		public const double MergeMin = 0.6, OpenMin = 0.8, DoorMin = 0.8, WetMin = 0.7, OutsideMin = 0.6, EntryMin = 0.9;
		// Rooms that join each other without a doorway: the living-dining-kitchen
		// run is one open space, and the entry area opens onto it.
		static readonly string[] Open = new[] { "LIVING", "LIVING_BED", "DINING", "KITCHEN", "ENTRY" };
		static readonly string[] Wet = new[] { "BATH", "BATH2", "WIC" };
		static readonly string[] Outside = new[] { "BALCONY", "AC" };
		// The air-conditioning position is a service niche, not living space.
		static readonly string[] NotRequired = new[] { "AC" };
		/// <summary>
		/// Rooms the key room may be walked from into. A room absent here and not circulation can
		/// enter nothing. Direction matters: BED may pass into BATH but BATH into nothing, so a
		/// bathroom hung off a bedroom is reached only through that bedroom.
		/// </summary>
		static readonly Dictionary<string, string[]> Pass = new Dictionary<string, string[]> {
			{ "PLUS", new[] { "BALCONY", "AC", "WIC", "BATH", "BATH2" } },
			{ "BED", new[] { "BATH", "BATH2", "WIC", "BALCONY", "AC", "PLUS" } },
			{ "BED2", new[] { "BATH", "BATH2", "WIC", "BALCONY", "AC", "PLUS" } },
			{ "WIC", new[] { "BATH", "BATH2", "BALCONY", "AC" } },
			{ "BALCONY", new[] { "AC" } },
			{ "BATH", new string[0] },
			{ "BATH2", new string[0] },
			{ "AC", new string[0] },
		};
		// From a circulation room any room can be entered, regardless of the list.
		public static readonly string[] Circ = new[] { "ENTRY", "LIVING", "LIVING_BED", "DINING", "KITCHEN" };
		static readonly string[] EntryPref = new[] { "ENTRY", "LIVING", "LIVING_BED", "DINING", "KITCHEN" };
		/// <summary>
		/// Rooms a repair doorway may come from, tried in order. Each listed source can pass into
		/// its target under CanPass, so every repair door makes its target reachable.
		/// </summary>
		static readonly Dictionary<string, string[]> RepairFrom = new Dictionary<string, string[]> {
			{ "BED", Circ }, { "BED2", Circ }, { "PLUS", Circ }, { "LIVING", Circ }, { "LIVING_BED", Circ }, { "DINING", Circ }, { "KITCHEN", Circ }, { "ENTRY", Circ },
			{ "BATH", new[] { "ENTRY", "LIVING", "LIVING_BED", "DINING", "PLUS", "KITCHEN", "BED", "BED2", "WIC" } },
			{ "BATH2", new[] { "BED2", "BED", "ENTRY", "LIVING", "LIVING_BED", "DINING", "PLUS", "KITCHEN", "WIC" } },
			{ "WIC", new[] { "BED", "BED2", "LIVING_BED", "ENTRY", "LIVING", "PLUS", "DINING", "KITCHEN" } },
			{ "BALCONY", new[] { "LIVING", "LIVING_BED", "BED", "BED2", "PLUS", "DINING", "KITCHEN", "WIC" } },
			{ "AC", new string[0] },
		};
		public static bool CanPass(string a, string b) {
			if (Array.IndexOf(Circ, a) >= 0) return true;
			string[] list; return Pass.TryGetValue(a, out list) && Array.IndexOf(list, b) >= 0;
		}
		public static bool IsOpen(string r) { return Array.IndexOf(Open, r) >= 0; }
		/// <summary>
		/// Checked in this order, so a balcony beside a bathroom needs only OutsideMin (0.6), not
		/// WetMin.
		/// </summary>
		public static double Need(string a, string b) {
			if (IsOpen(a) && IsOpen(b)) return OpenMin;
			if (Array.IndexOf(Outside, a) >= 0 || Array.IndexOf(Outside, b) >= 0) return OutsideMin;
			if (Array.IndexOf(Wet, a) >= 0 || Array.IndexOf(Wet, b) >= 0) return WetMin;
			return DoorMin;
		}
		public static string KindOf(string a, string b) {
			if (IsOpen(a) && IsOpen(b)) return "open";
			if (a == "BALCONY" || b == "BALCONY") return "slider";
			return "door";
		}
		/// <summary>
		/// For example, a shared span from 0 to 3 with L = 10 keeps 3 - 0.15 - 0.05 = 2.8 clear.
		/// </summary>
		public static double EndWall(double p, double L) { return (p < Tol || p > L - Tol) ? Ext : Int; }
		sealed class Seg { public int I, J; public bool Vertical; public double At, S0, S1, Clear; public double Length { get { return S1 - S0; } } public double[] Coords() { return Vertical ? new[] { At, S0, At, S1 } : new[] { S0, At, S1, At }; } }
		/// <summary>
		/// A vertical shared wall is tried before a horizontal one. Rectangles meeting only at a
		/// corner give null. Clear can come out negative on short walls.
		/// </summary>
		static Seg Segment(RoomRect a, RoomRect b, int i, int j, double W, double D) {
			if (Math.Abs(a.X1 - b.X0) < Tol || Math.Abs(a.X0 - b.X1) < Tol) {
				double at = Math.Abs(a.X1 - b.X0) < Tol ? a.X1 : a.X0;
				double s0 = Math.Max(a.Y0, b.Y0), s1 = Math.Min(a.Y1, b.Y1);
				if (s1 - s0 > Tol) return new Seg { I = i, J = j, Vertical = true, At = at, S0 = s0, S1 = s1, Clear = s1 - s0 - EndWall(s0, D) - EndWall(s1, D) };
			}
			if (Math.Abs(a.Y1 - b.Y0) < Tol || Math.Abs(a.Y0 - b.Y1) < Tol) {
				double at = Math.Abs(a.Y1 - b.Y0) < Tol ? a.Y1 : a.Y0;
				double s0 = Math.Max(a.X0, b.X0), s1 = Math.Min(a.X1, b.X1);
				if (s1 - s0 > Tol) return new Seg { I = i, J = j, Vertical = false, At = at, S0 = s0, S1 = s1, Clear = s1 - s0 - EndWall(s0, W) - EndWall(s1, W) };
			}
			return null;
		}
		// The usable width of a room along the entrance edge once the end walls
		// (exterior at the outer edge, interior elsewhere) are taken off.
		public static double CorridorClear(RoomRect r, double W) { return r.X1 - r.X0 - EndWall(r.X0, W) - EndWall(r.X1, W); }
		// Doors given as "FROM>TO" pairs; "OUT" is the outside.
		public static List<string[]> ParseDoors(IEnumerable<string> doors) {
			var list = new List<string[]>();
			// Entries without text on both sides of the first '>' are dropped; everything after
			// that '>' becomes the target.
			if (doors == null) return list;
			foreach (string s in doors) {
				if (string.IsNullOrWhiteSpace(s)) continue;
				int k = s.IndexOf('>');
				if (k <= 0 || k >= s.Length - 1) continue;
				list.Add(new[] { s.Substring(0, k).Trim().ToUpperInvariant(), s.Substring(k + 1).Trim().ToUpperInvariant() });
			}
			return list;
		}
		// Deterministic: segments are scanned in index order and strictly-greater wins.
		public static AccessPlan Plan(List<RoomRect> rs, IList<string[]> doors, bool repair = true) {
			int n = rs.Count;
			// Width and depth are the largest far edges, so the layout is expected to start at the
			// origin.
			double W = rs.Max(r => r.X1), D = rs.Max(r => r.Y1);
			var all = new List<Seg>();
			var segs = new Dictionary<long, Seg>();
			for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++) {
					var s = Segment(rs[i], rs[j], i, j, W, D);
					if (s == null) continue;
					// The key packs the ordered pair (i < j) into one number for the lookups in
					// natural.
					all.Add(s); segs[(long)i * 100000 + j] = s;
				}
			// 1. Leaves of the same room that share enough wall become one group.
			int[] parent = Enumerable.Range(0, n).ToArray();
			// Path halving: each step repoints a node to its grandparent.
			Func<int, int> find = null; find = k => { while (parent[k] != k) { parent[k] = parent[parent[k]]; k = parent[k]; } return k; };
			foreach (var s in all) if (rs[s.I].Room == rs[s.J].Room && s.Length >= MergeMin - Tol) {
					// The smaller root always becomes the parent, so each set's root is its lowest
					// rectangle index.
					int a = find(s.I), b = find(s.J); if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
				}
			var plan = new AccessPlan { GroupOf = new int[n] };
			var roots = new List<int>();
			// Groups are numbered by their lowest rectangle, and each takes its room code from
			// that root.
			for (int i = 0; i < n; i++) { int r = find(i); if (!roots.Contains(r)) roots.Add(r); plan.GroupOf[i] = roots.IndexOf(r); }
			foreach (int r in roots) {
				var g = new AccessGroup { Room = rs[r].Room };
				for (int i = 0; i < n; i++) if (find(i) == r) g.Leaves.Add(i);
				plan.Groups.Add(g);
			}
			int G = plan.Groups.Count;
			var groups = plan.Groups; var groupOf = plan.GroupOf; var links = plan.Links;
			// Every wall inside one group becomes a merge link, including short ones between
			// leaves joined through other leaves.
			foreach (var s in all) if (groupOf[s.I] == groupOf[s.J]) {
					var c = s.Coords();
					links.Add(new AccessLink { Kind = "merge", A = groupOf[s.I], B = groupOf[s.J], IA = s.I, IB = s.J, X0 = c[0], Y0 = c[1], X1 = c[2], Y1 = c[3], Source = "auto" });
				}
			// 2. The widest clear opening between two groups is the natural doorway.
			Func<int, int, Seg> natural = (ga, gb) => {
				Seg best = null;
				foreach (int i in groups[ga].Leaves) foreach (int j in groups[gb].Leaves) {
						Seg s; if (!segs.TryGetValue((long)Math.Min(i, j) * 100000 + Math.Max(i, j), out s)) continue;
						// Only a gain above Tol replaces the best, so among near-equal openings
						// the first pair in leaf order is kept.
						if (best == null || s.Clear > best.Clear + Tol) best = s;
					}
				return best;
			};
			var linked = new HashSet<long>();
			Action<string, int, int, Seg, string> doorway = (kind, ga, gb, s, source) => {
				int na = groupOf[s.I] == ga ? s.I : s.J, nb = groupOf[s.I] == ga ? s.J : s.I;
				var c = s.Coords();
				links.Add(new AccessLink { Kind = kind, A = ga, B = gb, IA = na, IB = nb, X0 = c[0], Y0 = c[1], X1 = c[2], Y1 = c[3], Source = source });
				linked.Add((long)Math.Min(ga, gb) * 100000 + Math.Max(ga, gb));
			};
			int entryLeaf = -1;
			Action<int, int, string> entry = (g, i, source) => {
				entryLeaf = i;
				links.Add(new AccessLink { Kind = "entry", A = -1, B = g, IA = -1, IB = i, X0 = rs[i].X0, Y0 = 0, X1 = rs[i].X1, Y1 = 0, Source = source });
			};
			Func<string, int> corridor = code => {
				int best = -1;
				// Only rectangles touching y = 0 qualify, and the widest wins. If even that one
				// clears less than EntryMin, the room cannot take the entrance.
				for (int i = 0; i < n; i++) if (rs[i].Room == code && rs[i].Y0 < Tol && (best < 0 || CorridorClear(rs[i], W) > CorridorClear(rs[best], W) + Tol)) best = i;
				return best < 0 || CorridorClear(rs[best], W) < EntryMin - Tol ? -1 : best;
			};
			// Open-plan spaces join through the full-width interior partitions.
			for (int a = 0; a < G; a++) for (int b = a + 1; b < G; b++) if (IsOpen(groups[a].Room) && IsOpen(groups[b].Room)) {
						var s = natural(a, b);
						if (s != null && s.Clear >= OpenMin - Tol) doorway("open", a, b, s, "auto");
					}
			// Doors declared in the data.
			if (doors != null) foreach (var d in doors) {
					string from = d[0], to = d[1]; if (from == to) continue;
					// Only the first workable OUT door sets the entrance; later OUT doors are
					// skipped without being listed as missing.
					if (from == "OUT") { if (entryLeaf < 0) { int l = corridor(to); if (l >= 0) entry(groupOf[l], l, "data"); else plan.Missing.Add(from + ">" + to); } continue; }
					bool done = false;
					// Each group of the target room gets its own door, from the source group whose
					// opening is widest while still meeting Need.
					for (int gt = 0; gt < G; gt++) {
						if (groups[gt].Room != to) continue;
						int ga = -1; Seg best = null;
						for (int s2 = 0; s2 < G; s2++) {
							if (groups[s2].Room != from) continue;
							var s = natural(s2, gt); if (s == null || s.Clear < Need(from, to) - Tol) continue;
							if (best == null || s.Clear > best.Clear + Tol) { ga = s2; best = s; }
						}
						if (best == null) continue;
						done = true;
						// A pair that is already joined, for example by an open-plan link, counts
						// as done but gets no second link.
						if (!linked.Contains((long)Math.Min(ga, gt) * 100000 + Math.Max(ga, gt))) doorway(KindOf(from, to), ga, gt, best, "data");
					}
					if (!done) plan.Missing.Add(from + ">" + to);
				}
			var required = new bool[G];
			for (int g = 0; g < G; g++) required[g] = Array.IndexOf(NotRequired, groups[g].Room) < 0;
			// Depth-first walk from the entrance groups. Links work both ways, but each step needs
			// CanPass from the reached room into the other one.
			Func<bool[]> flow = () => {
				var reach = new bool[G]; var stack = new Stack<int>();
				foreach (var l in links) if (l.Kind == "entry") { reach[l.B] = true; stack.Push(l.B); }
				while (stack.Count > 0) {
					int a = stack.Pop();
					foreach (var l in links) {
						if (l.Kind == "entry") continue; bool merge = l.Kind == "merge";
						if (l.A == a && !reach[l.B] && (merge || CanPass(groups[l.A].Room, groups[l.B].Room))) { reach[l.B] = true; stack.Push(l.B); }
						if (l.B == a && !reach[l.A] && (merge || CanPass(groups[l.B].Room, groups[l.A].Room))) { reach[l.A] = true; stack.Push(l.A); }
					}
				}
				return reach;
			};
			if (repair) {
				// Without a declared entrance, the first room in EntryPref that has a wide enough
				// frontage takes it.
				if (entryLeaf < 0) foreach (var code in EntryPref) { int c = corridor(code); if (c >= 0) { entry(groupOf[c], c, "repair"); plan.Repaired++; break; } }
				bool[] r2;
				bool moved;
				do {
					r2 = flow(); moved = false;
					// Only one doorway is added per round before reach is recomputed, so a later
					// repair can start from a room an earlier one opened. Rooms with no RepairFrom
					// entry stay unreached.
					for (int g = 0; g < G && !moved; g++) {
						if (r2[g] || !required[g]) continue;
						string room = groups[g].Room; string[] prefs;
						if (!RepairFrom.TryGetValue(room, out prefs)) continue;
						foreach (var p in prefs) {
							int src = -1; Seg best = null;
							for (int s2 = 0; s2 < G; s2++) {
								if (!r2[s2] || groups[s2].Room != p) continue;
								var s = natural(s2, g); if (s == null || s.Clear < Need(p, room) - Tol) continue;
								if (best == null || s.Clear > best.Clear + Tol) { src = s2; best = s; }
							}
							if (best == null) continue;
							doorway(KindOf(p, room), src, g, best, "repair"); plan.Repaired++;
							moved = true; break;
						}
					}
				} while (moved);
			}
			// The final walk runs whether or not repair was on; groups that are not required, such
			// as AC, never make the plan fail.
			plan.Reached = flow();
			for (int g = 0; g < G; g++) if (required[g] && !plan.Reached[g]) plan.Unreachable.Add(groups[g].Room);
			plan.Ok = plan.Unreachable.Count == 0;
			return plan;
		}
	}
}
