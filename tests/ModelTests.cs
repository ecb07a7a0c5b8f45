/*
 * Loads a small three-case model written as JSON, plain and gzipped, and checks each reason a bad
 * model is refused. It also checks how Predict ranks layouts under the medoid and agreement rules,
 * and what it does with a style or type the model lacks. Dsl and Solver are tested on trees
 * directly: parsing, ratios, room rectangles, minimum sides and zone agreement. The last test
 * recomputes the built-in model's stored statistics and hash from its own cases and plans every
 * case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WelmeDor.Core;
using Xunit;

namespace WelmeDor.Tests
{
    // The model file, the layout trees it holds and the predictions made from them.
    public class ModelTests
    {
        // Two studio layouts: A (two cases) and B (one case, with a balcony).
        internal const string SigA = "Y(X(BATH,ENTRY),LIVING_BED)", SigB = "Y(X(ENTRY,BATH),Y(LIVING_BED,BALCONY))";

        /// <summary>
        /// The rule argument is placed in layout_rule. A1 and A2 share layout A, and B1 alone has
        /// layout B. The feature_mu values match ln(5 × 6) ≈ 3.40 and ln(5/6) ≈ −0.18.
        /// </summary>
        internal static string Text(string rule = "medoid") => @"{
 ""format"": ""welmedor-model"", ""format_version"": 2, ""model_version"": ""t1"", ""created"": ""2026-12-01"",
 ""data_sha256"": ""00"", ""trained_on"": {""units"": 3, ""projects"": 2, ""developers"": [""A"", ""B""]},
 ""feature_mu"": [3.4, -0.2], ""feature_sd"": [0.1, 0.1], ""pooled_var"": [0.01, 0.01],
 ""class_means"": {""STUDIO"": [3.4, -0.2]}, ""aspect_weight"": 1, ""layout_rule"": """ + rule + @""",
 ""layout_bandwidth"": 0.5, ""ood_radius"": 1.5,
 ""min_side"": {""ENTRY"": 1.2, ""BATH"": 1.5, ""LIVING_BED"": 3.0, ""BALCONY"": 1.2},
 ""cases"": [
  {""id"": ""A1"", ""dev"": ""A"", ""layout"": ""STUDIO"", ""W"": 5, ""D"": 6, ""tree"": ""Y0.35(X0.45(BATH,ENTRY),LIVING_BED)"", ""sig"": ""Y(X(BATH,ENTRY),LIVING_BED)"", ""doors"": [""OUT>ENTRY"", ""ENTRY>BATH""]},
  {""id"": ""A2"", ""dev"": ""A"", ""layout"": ""STUDIO"", ""W"": 5.4, ""D"": 6.4, ""tree"": ""Y0.3(X0.5(BATH,ENTRY),LIVING_BED)"", ""sig"": ""Y(X(BATH,ENTRY),LIVING_BED)"", ""doors"": [""OUT>ENTRY"", ""ENTRY>BATH""]},
  {""id"": ""B1"", ""dev"": ""B"", ""layout"": ""STUDIO"", ""W"": 4.8, ""D"": 6.6, ""tree"": ""Y0.33(X0.5(ENTRY,BATH),Y0.78(LIVING_BED,BALCONY))"", ""sig"": ""Y(X(ENTRY,BATH),Y(LIVING_BED,BALCONY))"", ""doors"": [""OUT>ENTRY"", ""ENTRY>BATH"", ""LIVING_BED>BALCONY""]}
 ]
}";

        [Fact]
        public void AGoodModelTextLoads()
        {
            LayoutModel m = LayoutModel.FromJson(Text(), "test");
            Assert.Equal(3, m.Cases.Count);
            // Present lists the types that have cases, here only STUDIO.
            Assert.Equal(new[] { "STUDIO" }, m.Present);
            Assert.Equal(new[] { "A", "B" }, m.Developers);
            Assert.Equal("test", m.Source);
            Assert.Equal(3, m.Cases[2].Doors.Count);
        }

        [Theory]
        [InlineData("\"welmedor-model\"", "\"other-model\"", "not a welmeDor model file")]
        [InlineData("\"format_version\": 2", "\"format_version\": 3", "model format 3 is not supported")]
        [InlineData("\"ood_radius\": 1.5,", "", "missing 'ood_radius'")]
        [InlineData("\"sig\": \"Y(X(BATH,ENTRY),LIVING_BED)\"", "\"sig\": \"X(BATH,ENTRY)\"", "case A1: signature does not match")]
        [InlineData("\"layout_rule\": \"medoid\"", "\"layout_rule\": \"nearest\"", "unknown layout rule nearest")]
        [InlineData("\"tree\": \"Y0.35(", "\"tree\": \"Y1.35(", "not between 0 and 1")]
        [InlineData("}\n ]\n}", "}\n ]\n", "damaged")]
        public void EachKindOfBadModelIsRefusedWithItsReason(string from, string to, string reason)
        {
            // The verbatim literal takes its line endings from the source file, so they are made
            // \n for the replacements to match.
            string text = Text().Replace("\r\n", "\n");
            Assert.Contains(from, text);
            // Each row swaps one piece of the text. Dropping the final brace leaves the JSON cut
            // short, which is reported as damaged.
            var e = Assert.Throws<FormatException>(() => LayoutModel.FromJson(text.Replace(from, to), "bad"));
            Assert.Contains(reason, e.Message);
        }

        [Fact]
        public void AModelWithoutCasesIsRefused()
        {
            string text = Text();
            // The 10 skips past the cases key and its opening bracket, so the rest is replaced
            // with an empty array.
            int start = text.IndexOf("\"cases\": [") + 10;
            var e = Assert.Throws<FormatException>(() => LayoutModel.FromJson(text.Substring(0, start) + "]\n}", "bad"));
            Assert.Contains("no cases", e.Message);
        }

        [Fact]
        public void AGzippedModelLoadsLikeThePlainOne()
        {
            var ms = new MemoryStream();
            using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress))
                gz.Write(Encoding.UTF8.GetBytes(Text()));
            // ToArray runs after the gzip stream is disposed, which writes out its last block;
            // ToArray still works on a closed MemoryStream.
            Assert.Equal(3, LayoutModel.FromBytes(ms.ToArray(), "gz").Cases.Count);
        }

        [Fact]
        public void MedoidRanksTheTightestLayoutFirstAtEverySize()
        {
            LayoutModel m = LayoutModel.FromJson(Text("medoid"), "test");
            // Layout A stays first even at B1's exact size.
            foreach (var size in new[] { (5.0, 6.0), (4.8, 6.6) })
            {
                Prediction first = m.Predict(size.Item1, size.Item2), second = m.Predict(size.Item1, size.Item2, rank: 1);
                Assert.Equal(2, first.Alternatives);
                Assert.Equal(SigA, first.Signature);
                Assert.Equal(SigB, second.Signature);
            }
            // The rank wraps: -1 is the last option.
            Assert.Equal(SigB, m.Predict(5, 6, rank: -1).Signature);
        }

        [Fact]
        public void AgreementRanksTheLayoutOfTheNearestCasesFirst()
        {
            LayoutModel m = LayoutModel.FromJson(Text("agreement"), "test");
            Assert.Equal(SigA, m.Predict(5, 6).Signature);
            Assert.Equal(SigB, m.Predict(4.8, 6.6).Signature);
            Prediction p = m.Predict(4.8, 6.6, rank: 1);
            Assert.Equal(SigA, p.Signature);
            Assert.Equal(2, p.Alternatives);
            // A blended tree has no doors, so it takes the nearest case's.
            Assert.Equal(2, p.Doors.Count);
        }

        [Fact]
        public void AStyleOrTypeTheModelLacksFallsBackToAllCases()
        {
            LayoutModel m = LayoutModel.FromJson(Text(), "test");
            // Developer B is present, so only B1 is left, and B1 gives the one alternative and
            // layout B. Type 2BR is absent, so the STUDIO cases are used without Forced being set.
            Prediction p = m.Predict(5, 6, "B", "2BR");
            Assert.False(p.Forced);
            Assert.Equal("STUDIO", p.Layout);
            Assert.Equal(1, p.Alternatives);
            Assert.Equal(SigB, p.Signature);
            // A developer with no cases counts both studio layouts.
            Assert.Equal(2, m.CountLayouts("STUDIO", "Nobody"));
        }

        [Fact]
        public void TheMinimumSideMovesASplitTheLeastItMust()
        {
            var min = new Dictionary<string, double> { { "BATH", 1.5 }, { "LIVING_BED", 3.0 } };
            Node n = Dsl.Parse("X0.2(BATH,LIVING_BED)");
            // Taken as written, 0.2 of a width of 5 gives the bath 1.0 m.
            Assert.Equal(1.0, Dsl.Rects(n, 5, 4, null)[0].W, 9);
            Solved s = Solver.Solve(n, 5, 4, min);
            Assert.True(s.Feasible);
            // The split moves only up to the bath's 1.5 m minimum. That leaves 3.5 m for the
            // living room, which is above its 3.0 m minimum.
            Assert.Equal(1.5, s.Rects[0].W, 9);
            Assert.Equal(5, s.Rects[1].X1, 9);
        }

        [Fact]
        public void AUnitTooSmallSharesTheSplitByNeedAndReportsTheRooms()
        {
            var min = new Dictionary<string, double> { { "BATH", 1.5 }, { "LIVING_BED", 3.0 } };
            // A width of 4 is less than 1.5 + 3.0 = 4.5, so no split meets both minimums.
            Solved s = Solver.Solve(Dsl.Parse("X0.2(BATH,LIVING_BED)"), 4, 4, min);
            Assert.False(s.Feasible);
            // The width is shared in proportion to the minimums: 4 × 1.5 / 4.5 ≈ 1.33 m for the
            // bath and 2.67 m for the living room, the sizes the violations report.
            Assert.Equal(4 * 1.5 / 4.5, s.Rects[0].W, 9);
            Assert.Equal(new[] { "Bath 1.33 x 4.00 m (min 1.50 m)", "Living/bed 2.67 x 4.00 m (min 3.00 m)" }, s.Violations);
        }

        [Fact]
        public void TreesKeepTheirShapeAndRatiosInTextOrder()
        {
            Node n = Dsl.Parse("Y0.35(X0.45(BATH,ENTRY),LIVING_BED)");
            Assert.Equal(SigA, Dsl.Signature(n));
            // The ratios are listed outer split first, as they appear in the text.
            Assert.Equal(new[] { 0.35, 0.45 }, Dsl.RatioVector(n));
            Node m = Dsl.WithRatios(n, new[] { 0.5, 0.25 });
            Assert.Equal(SigA, Dsl.Signature(m));
            // Y splits the depth of 6 at 0.5, giving y = 3. X then splits the top width of 4 at
            // 0.25, giving the bath 1.0 m.
            List<RoomRect> r = Dsl.Rects(m, 4, 6, null);
            Assert.Equal(new[] { "BATH", "ENTRY", "LIVING_BED" }, r.Select(x => x.Room));
            Assert.Equal(1.0, r[0].X1, 9);
            Assert.Equal(3.0, r[0].Y1, 9);
            Assert.Equal(3.0, r[2].Y0, 9);
        }

        [Theory]
        [InlineData("X1.2(BATH,ENTRY)", "not between 0 and 1")]
        [InlineData("X0.5(BATH,GARAGE)", "unknown room 'GARAGE'")]
        [InlineData("X0.5(BATH,ENTRY", "expected ')'")]
        [InlineData("Y0.5(BATH)", "expected ','")]
        [InlineData("Z0.5(BATH,ENTRY)", "bad split")]
        public void ParseRefusesABadTree(string tree, string reason)
        {
            // Every malformed tree is reported as a FormatException whose message gives the
            // reason.
            var e = Assert.Throws<FormatException>(() => Dsl.Parse(tree));
            Assert.Contains(reason, e.Message);
        }

        [Fact]
        public void AgreementIsTheShareOfAreaInTheSameZone()
        {
            // Bath 0–2, bed 2–4 against kitchen 0–1, bed2 1–4, on an 8 m² unit.
            List<RoomRect> a = Dsl.Rects(Dsl.Parse("X0.5(BATH,BED)"), 4, 2, null);
            List<RoomRect> b = Dsl.Rects(Dsl.Parse("X0.25(KITCHEN,BED2)"), 4, 2, null);
            // Kitchen and bath share the wet zone on the first metre, the bedrooms the last two.
            Assert.Equal(0.75, Solver.Agreement(a, b, 4, 2), 9);
        }

        [Fact]
        public void TheBuiltInModelsStatisticsComeFromItsCases()
        {
            LayoutModel m;
            using (new SettingsScope()) m = ModelStore.Get(false);
            string text = new StreamReader(typeof(ModelStore).Assembly.GetManifestResourceStream("WelmeDor.model.json")).ReadToEnd();
            // From the first '[' after the cases key to the last ']' in the file: the stored hash
            // must cover exactly this text.
            string cases = text.Substring(text.IndexOf('[', text.IndexOf("\"cases\"")), text.LastIndexOf(']') - text.IndexOf('[', text.IndexOf("\"cases\"")) + 1);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cases))).ToLowerInvariant(), m.DataHash);
            Assert.Equal(m.Cases.Count, m.TrainedUnits);
            Assert.Equal(m.Cases.Select(c => c.Dev).Distinct().OrderBy(d => d), m.Developers);
            // The two features are the log of the area and the log of the aspect ratio.
            Func<Case, double[]> f = c => new[] { Math.Log(c.W * c.D), Math.Log(c.W / c.D) };
            var pooled = new double[2];
            for (int k = 0; k < 2; k++)
            {
                var all = m.Cases.Select(c => f(c)[k]).ToList();
                double mu = all.Average();
                Assert.Equal(mu, m.Mu[k], 1e-6);
                // The standard deviation uses n − 1.
                Assert.Equal(Math.Sqrt(all.Sum(x => (x - mu) * (x - mu)) / (all.Count - 1)), m.Sd[k], 1e-6);
                foreach (string t in LayoutModel.Classes)
                {
                    var xs = m.Cases.Where(c => c.Layout == t).Select(c => f(c)[k]).ToList();
                    // Each class needs at least three cases.
                    Assert.True(xs.Count >= 3, t);
                    Assert.Equal(xs.Average(), m.ClassMean[t][k], 1e-6);
                    pooled[k] += xs.Sum(x => (x - xs.Average()) * (x - xs.Average()));
                }
                // The within-class squared deviations are pooled, then divided by the number of
                // cases minus the number of classes.
                Assert.Equal(pooled[k] / (m.Cases.Count - LayoutModel.Classes.Length), m.Var[k], 1e-6);
            }
            // Every case plans at its own size with each room at its minimum and every room entered.
            foreach (Case c in m.Cases)
            {
                Solved s = Solver.Solve(c.Node, c.W, c.D, m.MinSide);
                Assert.True(s.Feasible, c.Id);
                // Access.Plan must find a way through every door of the case in the solved rooms.
                Assert.True(Access.Plan(s.Rects, c.Doors, true).Ok, c.Id);
                Assert.All(s.Rects, r => Assert.True(m.MinSide.ContainsKey(r.Room)));
            }
        }
    }
}
