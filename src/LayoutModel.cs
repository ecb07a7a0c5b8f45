/*
 * Loads a trained layout model from JSON, optionally gzipped, and predicts a floor plan for a
 * rectangular boundary of width W and depth D. Loading checks the format tag and version, every
 * case's signature against its tree, and the layout rule, then records in Present the classes that
 * have both a mean and at least one case. Predict scores those classes with a Gaussian over log
 * area and log aspect, and walks them in probability order. For each class it turns training cases
 * into one candidate per signature, solves each with Solver and checks access with Access,
 * stopping at the first class that has an accessible candidate. The rank argument then steps
 * through that class's candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeDor.Core
{
    // The trained prediction model: statistics over a boundary, the rule for
    // shortlisting, and the cases it was trained on.
    public sealed class LayoutModel
    {
        public string Version, Created, DataHash, Source;
        public int TrainedUnits, TrainedProjects;
        public string[] Developers = new string[0];
        /// <summary>
        /// Index 0 is log area (W*D) and index 1 is log aspect (W/D); Mu and Sd standardise them in
        /// Z, while ClassProbs divides by Var instead.
        /// </summary>
        public double[] Mu = new double[2], Sd = new double[2], Var = new double[2];
        public Dictionary<string, double[]> ClassMean = new Dictionary<string, double[]>();
        public double AspectWeight;
        /// <summary>
        /// LayoutBandwidth is the Gaussian width used in Weights; OodRadius is the standardised
        /// distance to the nearest case beyond which Predict sets OutOfRange.
        /// </summary>
        public double LayoutBandwidth = 1, OodRadius = 1;
        public string LayoutRule = "medoid";
        public Dictionary<string, double> MinSide = new Dictionary<string, double>();
        public List<Case> Cases = new List<Case>();
        /// <summary>
        /// Filled at the end of Read in Classes order; only these classes are scored or tried by
        /// Predict.
        /// </summary>
        public List<string> Present = new List<string>();
        public double? EvalTop1, EvalTop2, EvalAgreement;
        public string EvalProtocol;

        /// <summary>
        /// This order also breaks ties between equal probabilities in Predict.
        /// </summary>
        public static readonly string[] Classes = { "STUDIO", "1BR_DEEP", "1BR_WIDE", "1BR_PLUS", "2BR" };
        public static readonly Dictionary<string, string> ClassLabel = new Dictionary<string, string> {
            {"STUDIO","Studio"},{"1BR_DEEP","1-Bed (deep)"},{"1BR_WIDE","1-Bed (wide)"},{"1BR_PLUS","1-Bed Plus"},{"2BR","2-Bed"} };

        public static LayoutModel FromJson(string json, string source)
        {
            // A FormatException from Read already describes the model problem, so it passes
            // through unwrapped.
            try { return Read(json, source); }
            catch (FormatException) { throw; }
            catch (Exception e)
            {
                // MiniJson's own messages (unterminated string, bad number) say
                // nothing about the file being a model. Whatever the input does,
                // what comes out is a FormatException that says the file is bad.
                throw new FormatException("the model file is damaged (" + e.GetType().Name + ": " + e.Message + ")", e);
            }
        }

        static LayoutModel Read(string json, string source)
        {
            var o = MiniJson.Obj(MiniJson.Parse(json));
            if (MiniJson.Str(Get(o, "format")) != "welmedor-model")
                throw new FormatException("not a welmeDor model file");
            var fv = (int)MiniJson.Num(Get(o, "format_version"));
            if (fv != 2)
                throw new FormatException("model format " + fv + " is not supported by this add-in (needs 2)");
            var m = new LayoutModel { Source = source };
            m.Version = MiniJson.Str(Get(o, "model_version"));
            m.Created = MiniJson.Str(Get(o, "created"));
            m.DataHash = MiniJson.Str(Get(o, "data_sha256"));
            var to = MiniJson.Obj(Get(o, "trained_on"));
            m.TrainedUnits = (int)MiniJson.Num(Get(to, "units"));
            m.TrainedProjects = (int)MiniJson.Num(Get(to, "projects"));
            m.Developers = MiniJson.StrArray(Get(to, "developers"));
            m.Mu = MiniJson.NumArray(Get(o, "feature_mu"));
            m.Sd = MiniJson.NumArray(Get(o, "feature_sd"));
            m.Var = MiniJson.NumArray(Get(o, "pooled_var"));
            // Keys outside Classes are stored but never scored, because Present only walks
            // Classes.
            foreach (var kv in MiniJson.Obj(Get(o, "class_means"))) m.ClassMean[kv.Key] = MiniJson.NumArray(kv.Value);
            m.AspectWeight = MiniJson.Num(Get(o, "aspect_weight"));
            m.LayoutRule = MiniJson.Str(Get(o, "layout_rule"));
            m.LayoutBandwidth = MiniJson.Num(Get(o, "layout_bandwidth"));
            m.OodRadius = MiniJson.Num(Get(o, "ood_radius"));
            foreach (var kv in MiniJson.Obj(Get(o, "min_side"))) m.MinSide[kv.Key] = MiniJson.Num(kv.Value);
            foreach (var c in MiniJson.Arr(Get(o, "cases")))
            {
                var d = MiniJson.Obj(c);
                var cse = new Case
                {
                    Id = MiniJson.Str(Get(d, "id")), Dev = MiniJson.Str(Get(d, "dev")),
                    Layout = MiniJson.Str(Get(d, "layout")),
                    W = MiniJson.Num(Get(d, "W")), D = MiniJson.Num(Get(d, "D")),
                    Tree = MiniJson.Str(Get(d, "tree")),
                    Sig = MiniJson.Str(Get(d, "sig"))
                };
                object dv;
                // Doors are read only when the key holds an array; otherwise the case keeps its
                // default Doors.
                if (d.TryGetValue("doors", out dv) && dv is List<object>)
                    cse.Doors = Access.ParseDoors(MiniJson.StrArray(dv));
                // Candidates groups cases by Sig, so a stored signature that disagrees with its
                // tree would put the case in the wrong group; the whole load fails instead.
                if (Dsl.Signature(cse.Node) != cse.Sig)
                    throw new FormatException("case " + cse.Id + ": signature does not match its tree");
                m.Cases.Add(cse);
            }
            object ev;
            // The evaluation block is optional, and each of its keys may be absent and become
            // null.
            if (o.TryGetValue("evaluation", out ev) && ev is Dictionary<string, object>)
            {
                var e = (Dictionary<string, object>)ev;
                m.EvalProtocol = MiniJson.Str(GetOrNull(e, "protocol"));
                m.EvalTop1 = NumOrNull(GetOrNull(e, "class_top1"));
                m.EvalTop2 = NumOrNull(GetOrNull(e, "class_top2"));
                m.EvalAgreement = NumOrNull(GetOrNull(e, "zone_agreement"));
            }
            // These checks run after every case has parsed, so a bad case signature is reported
            // before an empty case list or an unknown rule.
            if (m.Cases.Count == 0) throw new FormatException("the model has no cases");
            if (m.LayoutRule != "medoid" && m.LayoutRule != "agreement")
                throw new FormatException("unknown layout rule " + m.LayoutRule);
            foreach (var c in Classes) if (m.ClassMean.ContainsKey(c) && m.Cases.Any(x => x.Layout == c)) m.Present.Add(c);
            return m;
        }

        static object Get(Dictionary<string, object> o, string k)
        {
            // Any missing required key becomes a FormatException naming that key.
            object v; if (!o.TryGetValue(k, out v)) throw new FormatException("model file is missing '" + k + "'"); return v;
        }
        static object GetOrNull(Dictionary<string, object> o, string k) { object v; return o.TryGetValue(k, out v) ? v : null; }
        static double? NumOrNull(object v) { return v == null ? (double?)null : MiniJson.Num(v); }

        // A gzipped model is recognised by its magic bytes, not its file name,
        // so a renamed copy loads the same way.
        public static LayoutModel FromBytes(byte[] bytes, string source)
        {
            string json;
            // 0x1f 0x8b are the gzip magic bytes; anything else is decoded as plain UTF-8 JSON.
            if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
            {
                using (var ms = new System.IO.MemoryStream(bytes))
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (var r = new System.IO.StreamReader(gz, System.Text.Encoding.UTF8))
                    json = r.ReadToEnd();
            }
            else json = System.Text.Encoding.UTF8.GetString(bytes);
            return FromJson(json, source);
        }

        // ---- Prediction --------------------------------------------------

        public double[] Z(double W, double D)
        {
            // Example: W=6, D=10 gives log 60 ≈ 4.094 and log 0.6 ≈ -0.511, each shifted by Mu and
            // divided by Sd.
            return new[] { (Math.Log(W * D) - Mu[0]) / Sd[0],
                           (Math.Log(W / D) - Mu[1]) / Sd[1] };
        }
        public double Dist(double W, double D, Case c)
        {
            var a = Z(W, D); var b = Z(c.W, c.D);
            // Euclidean distance in standardised feature space; used for the nearest case and for
            // the weights in Weights.
            return Hypot(a[0] - b[0], a[1] - b[1]);
        }
        static double Hypot(double a, double b) { return Math.Sqrt(a * a + b * b); }

        public Dictionary<string, double> ClassProbs(double W, double D)
        {
            // Works on raw logs, not Z, and scales by the pooled variances in Var.
            var lz = Math.Log(W * D); var lr = Math.Log(W / D);
            var score = new Dictionary<string, double>();
            double max = double.NegativeInfinity;
            foreach (var c in Present)
            {
                var m = ClassMean[c];
                // AspectWeight scales the aspect term; with 0, only the area decides the class.
                double s = -0.5 * ((lz - m[0]) * (lz - m[0]) / Var[0]
                       + AspectWeight * (lr - m[1]) * (lr - m[1]) / Var[1]);
                score[c] = s;
                if (s > max) max = s;
            }
            double z = 0;
            var e = new Dictionary<string, double>();
            // Subtracting the largest score keeps Exp from underflowing; the best class gets
            // exp(0)=1, so z is at least 1. Example: scores -1 and -3 give 1 and 0.135, so
            // probabilities 0.881 and 0.119.
            foreach (var kv in score) { e[kv.Key] = Math.Exp(kv.Value - max); z += e[kv.Key]; }
            var r = new Dictionary<string, double>();
            // Classes missing from Present get 0, so Predict can index probs with any class.
            foreach (var c in Classes) r[c] = e.ContainsKey(c) ? e[c] / z : 0;
            return r;
        }

        // Gaussian weight of each neighbour by its distance, relative to the
        // nearest one.
        double[] Weights(double W, double D, List<Case> members)
        {
            // The nearest member gets weight 1. Example: bandwidth 1, dmin 0.5, d 1.5 gives
            // exp(-0.5*(2.25-0.25)) = exp(-1) ≈ 0.368.
            var dv = members.Select(c => Dist(W, D, c)).ToArray();
            double dmin = dv.Min();
            return dv.Select(d => Math.Exp(-0.5 * (d * d - dmin * dmin) / (LayoutBandwidth * LayoutBandwidth))).ToArray();
        }

        Node Blend(double W, double D, List<Case> members)
        {
            // A single member is returned as is, with no averaging.
            if (members.Count == 1) return members[0].Node;
            var w = Weights(W, D, members);
            // Members come from one signature group, so their ratio vectors share the length of
            // the first.
            var vs = members.Select(c => Dsl.RatioVector(c.Node)).ToList();
            double sw = w.Sum();
            var avg = new double[vs[0].Count];
            for (int i = 0; i < avg.Length; i++)
            {
                double s = 0; for (int k = 0; k < w.Length; k++) s += w[k] * vs[k][i];
                avg[i] = s / sw;
            }
            // The weighted mean ratios are poured into the first member's tree shape.
            return Dsl.WithRatios(members[0].Node, avg);
        }

        sealed class Cand { public string Sig; public double Score; public Node Tree; public List<string[]> Doors; }

        /// <summary>
        /// Returns one candidate per distinct signature among the pool's cases of this layout, best
        /// score first.
        /// </summary>
        List<Cand> Candidates(double W, double D, string layout, List<Case> pool)
        {
            var members = pool.Where(c => c.Layout == layout).ToList();
            var bySig = new Dictionary<string, List<Case>>();
            foreach (var c in members)
            {
                List<Case> g;
                if (!bySig.TryGetValue(c.Sig, out g)) bySig[c.Sig] = g = new List<Case>();
                g.Add(c);
            }
            var cands = new List<Cand>();
            if (LayoutRule == "medoid")
            {
                // Spread is the summed log-distance in raw W and D from a case to every member of
                // the layout, not only those sharing its signature.
                Func<Case, double> spread = x =>
                {
                    double s = 0; foreach (var m in members) s += Hypot(Math.Log(x.W / m.W), Math.Log(x.D / m.D));
                    return s;
                };
                foreach (var kv in bySig)
                {
                    Case best = null; double bs = 0;
                    foreach (var c in kv.Value)
                    {
                        // Rounding to 9 places lets near-equal spreads fall through to the ordinal
                        // Id tie-break, so the medoid choice is reproducible.
                        double s = Math.Round(spread(c), 9);
                        if (best == null || s < bs || (s == bs && string.CompareOrdinal(c.Id, best.Id) < 0))
                        { best = c; bs = s; }
                    }
                    // The score is the negated unrounded spread, so a signature whose medoid sits
                    // more centrally ranks higher.
                    cands.Add(new Cand { Sig = kv.Key, Score = -spread(best), Tree = best.Node, Doors = best.Doors });
                }
            }
            else
            {
                // Weights cover all members of the layout, so each signature's blended tree is
                // judged against the whole neighbourhood, rendered at this W and D.
                var wgt = Weights(W, D, members);
                double sw = wgt.Sum();
                var memberPolys = members.Select(c => Dsl.Rects(c.Node, W, D, null)).ToList();
                foreach (var kv in bySig)
                {
                    var tree = Blend(W, D, kv.Value);
                    var polys = Dsl.Rects(tree, W, D, null);
                    double score = 0;
                    for (int i = 0; i < wgt.Length; i++)
                        score += wgt[i] * Solver.Agreement(polys, memberPolys[i], W, D);
                    // Doors come from the group's case nearest this boundary, with ties broken by
                    // Id.
                    Case nearest = null; double nd = 0;
                    foreach (var c in kv.Value)
                    {
                        double d = Math.Round(Dist(W, D, c), 12);
                        if (nearest == null || d < nd || (d == nd && string.CompareOrdinal(c.Id, nearest.Id) < 0))
                        { nearest = c; nd = d; }
                    }
                    // Dividing by the weight sum keeps the score a weighted mean of
                    // Solver.Agreement.
                    cands.Add(new Cand { Sig = kv.Key, Score = score / sw, Tree = tree, Doors = nearest.Doors });
                }
            }
            // Sorts by descending score rounded to 9 places, then by ordinal signature, so equal
            // scores always come out in the same order.
            cands.Sort((a, b) =>
            {
                int c = -Math.Round(a.Score, 9).CompareTo(Math.Round(b.Score, 9));
                if (c != 0) return c;
                return string.CompareOrdinal(a.Sig, b.Sig);
            });
            return cands;
        }

        // How many distinct plans this class's neighbourhood holds (same rule
        // as the planner), so the plan tells you whether you will be asked.
        public int CountLayouts(string layout, string dev)
        {
            // Uses the same pool and fallback as Fit, so the count matches the number of
            // candidates Predict will see.
            var pool = Cases.Where(c => dev == null || c.Dev == dev).ToList();
            if (!pool.Any(c => c.Layout == layout)) pool = Cases;
            return pool.Where(c => c.Layout == layout).Select(c => c.Sig).Distinct().Count();
        }

        // Everything the planner commits to, as data. `rank` picks which of the
        // distinct plans is used when there are several (0, 1, 2, ...).
        //
        // `force` builds one specific layout type regardless of which the model
        // ranks highest.
        public Prediction Predict(double W, double D, string dev = null, string force = null, int rank = 0)
        {
            // Writing !(W > 0) also rejects NaN, which fails every comparison.
            if (!(W > 0) || !(D > 0) || double.IsInfinity(W) || double.IsInfinity(D))
                throw new ArgumentException("the boundary must have a positive width and depth");
            var probs = ClassProbs(W, D);
            // A force value that is not in Present is ignored and the ranked order is used.
            bool forced = force != null && Present.Contains(force);
            List<string> order = forced
                ? new List<string> { force }
                : Present.OrderByDescending(k => probs[k]).ThenBy(k => Array.IndexOf(Classes, k)).ToList();
            string layout = order[0];
            List<Fitted> all = null;
            var sat = new List<Fitted>();
            // The first class with an accessible candidate wins. If none has one, layout stays
            // order[0], all holds that first class's candidates and sat ends empty.
            foreach (var l in order)
            {
                var built = Fit(W, D, l, dev);
                if (all == null) all = built;             // fallback to the first type tried
                sat = built.Where(f => f.Access.Ok).ToList();
                if (sat.Count > 0) { layout = l; all = built; break; }
            }
            // Among the candidates with access, feasible solutions go first.
            // When none has access, the full set is shown.
            sat = sat.Where(f => f.Solved.Feasible).Concat(sat.Where(f => !f.Solved.Feasible)).ToList();
            var pool = sat.Count > 0 ? sat : all;
            // The double modulo wraps negative ranks too: rank -1 with 3 candidates gives ((-1 %
            // 3) + 3) % 3 = 2.
            int pick = ((rank % pool.Count) + pool.Count) % pool.Count;
            var cand = pool[pick].C;
            var final = pool[pick].Solved;
            Case nearest = null; double nd = 0;
            // The nearest case is searched over every case, regardless of developer or layout.
            foreach (var c in Cases)
            {
                double d = Dist(W, D, c);
                if (nearest == null || d < nd || (d == nd && string.CompareOrdinal(c.Id, nearest.Id) < 0))
                { nearest = c; nd = d; }
            }
            // Skipped counts the candidates of the chosen class that lack access. GaveWay names
            // the top-ranked class when a lower class had to be used.
            return new Prediction
            {
                W = W, D = D, Layout = layout, Probs = probs,
                Confidence = probs[layout], Signature = cand.Sig, Tree = cand.Tree, Solved = final,
                NearestId = nearest.Id, NearestDist = nd, OutOfRange = nd > OodRadius,
                Alternatives = pool.Count, Rank = pick, Forced = forced, Style = dev,
                Doors = cand.Doors,
                Access = pool[pick].Access, AccessOk = pool[pick].Access.Ok,
                Skipped = all.Count - sat.Count,
                GaveWay = layout != order[0] ? order[0] : null
            };
        }

        sealed class Fitted { public Cand C; public Solved Solved; public AccessPlan Access; }

        List<Fitted> Fit(double W, double D, string layout, string dev)
        {
            var pool = Cases.Where(c => dev == null || c.Dev == dev).ToList();
            // Falls back to all cases when the chosen developer has none of this layout.
            if (!pool.Any(c => c.Layout == layout)) pool = Cases;
            var outp = new List<Fitted>();
            foreach (var c in Candidates(W, D, layout, pool))
            {
                // MinSide is passed to the solver for every candidate.
                var f = Solver.Solve(c.Tree, W, D, MinSide);
                // Access is judged from the solved rooms and the case's doors.
                outp.Add(new Fitted { C = c, Solved = f, Access = Access.Plan(f.Rects, c.Doors, true) });
            }
            return outp;
        }

        public double[] AreaRange(string layout)
        {
            // Returns null when no case has this layout, otherwise the minimum and maximum
            // training area.
            var areas = Cases.Where(c => c.Layout == layout).Select(c => c.W * c.D).ToList();
            return areas.Count == 0 ? null : new[] { areas.Min(), areas.Max() };
        }

        public string Describe()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("model ").Append(Version).Append(" (").Append(Created).Append("), ")
              .Append(TrainedUnits).Append(" units from ").Append(TrainedProjects)
              .Append(" buildings, developers ").Append(string.Join("/", Developers))
              .Append(", layout rule ").Append(LayoutRule);
            // Evaluation text is added only when a top-two figure exists; a missing top-one figure
            // then prints as 0%.
            if (EvalTop2 != null)
                sb.Append("; held-out: right type ").Append(Pct(EvalTop1.GetValueOrDefault()))
                  .Append(", in top two ").Append(Pct(EvalTop2.Value));
            return sb.ToString();
        }

        /// <summary>
        /// Example: 0.876 becomes "88%", formatted culture-invariantly.
        /// </summary>
        public static string Pct(double v) { return Math.Round(v * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%"; }
    }
}
