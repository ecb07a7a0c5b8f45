using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelmeDor.Core
{
    // A layout tree: a room, or a split of its rectangle in two along X (width)
    // or Y (depth, from the corridor side).
    public sealed class Node
    {
        internal string Room;
        internal char Axis;
        internal double Ratio;
        internal Node A, B;
    }

    // The tree text: tree := ROOM | ('X' | 'Y') ratio '(' tree ',' tree ')'.
    // X0.4(A,B) gives A the left 40% of the width, Y0.3(A,B) gives A the first 30%
    // of the depth from the corridor side.
    public static class Dsl
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public static Node Parse(string text)
        {
            if (text == null) throw new FormatException("the layout tree is missing");
            int i = 0;
            var n = Tree(text, ref i);
            if (i < text.Length) throw new FormatException("unexpected '" + text[i] + "' at " + i + " in layout tree " + text);
            return n;
        }

        static Node Tree(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.')) i++;
            string word = s.Substring(start, i - start);
            if (word.Length == 0) throw new FormatException("expected a room or a split at " + start + " in layout tree " + s);
            if (i < s.Length && s[i] == '(')
            {
                double r;
                if ((word[0] != 'X' && word[0] != 'Y') || !double.TryParse(word.Substring(1), NumberStyles.Float, IC, out r))
                    throw new FormatException("bad split '" + word + "' in layout tree " + s);
                // A ratio of 0 or 1 would leave a room with no size.
                if (!(r > 0 && r < 1)) throw new FormatException("split ratio " + word.Substring(1) + " is not between 0 and 1 in layout tree " + s);
                i++;
                var a = Tree(s, ref i);
                Expect(s, ref i, ',');
                var b = Tree(s, ref i);
                Expect(s, ref i, ')');
                return new Node { Axis = word[0], Ratio = r, A = a, B = b };
            }
            if (!Rooms.Label.ContainsKey(word)) throw new FormatException("unknown room '" + word + "' in layout tree " + s);
            return new Node { Room = word };
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("expected '" + c + "' at " + i + " in layout tree " + s);
            i++;
        }

        // The text without its ratios: trees of one signature are one layout in other proportions.
        public static string Signature(Node n)
        {
            return n.Room ?? n.Axis + "(" + Signature(n.A) + "," + Signature(n.B) + ")";
        }

        // The ratios in the order they stand in the text.
        public static List<double> RatioVector(Node n)
        {
            var v = new List<double>();
            Ratios(n, v);
            return v;
        }

        static void Ratios(Node n, List<double> v)
        {
            if (n.Room != null) return;
            v.Add(n.Ratio);
            Ratios(n.A, v);
            Ratios(n.B, v);
        }

        public static Node WithRatios(Node n, IList<double> ratios)
        {
            int k = 0;
            return Copy(n, ratios, ref k);
        }

        static Node Copy(Node n, IList<double> ratios, ref int k)
        {
            if (n.Room != null) return new Node { Room = n.Room };
            var c = new Node { Axis = n.Axis, Ratio = ratios[k++] };
            c.A = Copy(n.A, ratios, ref k);
            c.B = Copy(n.B, ratios, ref k);
            return c;
        }

        // The leaves laid out in 0..W x 0..D, in text order. With minSide, each split
        // moves the least it must to keep the rooms on both sides at their minimum;
        // where the extent is too short for that, it shares the extent by their needs.
        public static List<RoomRect> Rects(Node n, double W, double D, Dictionary<string, double> minSide)
        {
            var o = new List<RoomRect>();
            Lay(n, 0, 0, W, D, minSide, o);
            return o;
        }

        static void Lay(Node n, double x0, double y0, double x1, double y1, Dictionary<string, double> min, List<RoomRect> o)
        {
            if (n.Room != null)
            {
                o.Add(new RoomRect { Room = n.Room, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 });
                return;
            }
            bool x = n.Axis == 'X';
            double len = x ? x1 - x0 : y1 - y0;
            double a = len * n.Ratio;
            if (min != null)
            {
                double na = Need(n.A, n.Axis, min), nb = Need(n.B, n.Axis, min);
                if (na + nb <= len) a = Math.Max(na, Math.Min(len - nb, a));
                else if (na + nb > 0) a = len * na / (na + nb);
            }
            if (x)
            {
                Lay(n.A, x0, y0, x0 + a, y1, min, o);
                Lay(n.B, x0 + a, y0, x1, y1, min, o);
            }
            else
            {
                Lay(n.A, x0, y0, x1, y0 + a, min, o);
                Lay(n.B, x0, y0 + a, x1, y1, min, o);
            }
        }

        // The least extent along an axis that keeps every room of a subtree at its minimum.
        static double Need(Node n, char axis, Dictionary<string, double> min)
        {
            if (n.Room != null) { double m; return min.TryGetValue(n.Room, out m) ? m : 0; }
            double a = Need(n.A, axis, min), b = Need(n.B, axis, min);
            return n.Axis == axis ? a + b : Math.Max(a, b);
        }
    }

    public static class Solver
    {
        public static Solved Solve(Node n, double W, double D, Dictionary<string, double> minSide)
        {
            var s = new Solved { Rects = Dsl.Rects(n, W, D, minSide) };
            foreach (var r in s.Rects)
            {
                double m;
                if (minSide == null || !minSide.TryGetValue(r.Room, out m)) continue;
                if (r.W < m - 1e-6 || r.H < m - 1e-6)
                    s.Violations.Add(Rooms.Label[r.Room] + " " + r.W.ToString("0.00", CultureInfo.InvariantCulture) + " x " +
                        r.H.ToString("0.00", CultureInfo.InvariantCulture) + " m (min " + m.ToString("0.00", CultureInfo.InvariantCulture) + " m)");
            }
            return s;
        }

        // The share of the W x D area where both plans put rooms of the same zone.
        public static double Agreement(List<RoomRect> a, List<RoomRect> b, double W, double D)
        {
            double same = 0;
            foreach (var p in a)
                foreach (var q in b.Where(q => Rooms.Zone[q.Room] == Rooms.Zone[p.Room]))
                    same += Math.Max(0, Math.Min(p.X1, q.X1) - Math.Max(p.X0, q.X0)) * Math.Max(0, Math.Min(p.Y1, q.Y1) - Math.Max(p.Y0, q.Y0));
            return same / (W * D);
        }
    }
}
