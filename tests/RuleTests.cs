/*
 * Tests the core planning rules on small hand-built inputs. They cover outline cleanup and
 * analysis, the choice of corridor edge and corridor references, row grouping and mirror pairing,
 * door planning and repair, plan drawing with openings cut into walls, rectilinear region union
 * and splitting, and SVG output. Helpers build point lists and room rectangles, and an even-odd
 * point test decides whether a spot lies in a drawn region. Each test builds its own inputs, so no
 * state is shared and the tests run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelmeDor.Core;
using Xunit;

namespace WelmeDor.Tests
{
    // The rules the commands rest on: the outline, the corridor, rows and pairs,
    // doors, the drawing of a plan and its regions.
    public class RuleTests
    {
        /// <summary>
        /// Takes the arguments two at a time as x then y, so Pts(0, 0, 6000, 0) gives two points;
        /// the count must be even.
        /// </summary>
        static List<V2> Pts(params double[] xy)
        {
            var l = new List<V2>();
            for (int i = 0; i < xy.Length; i += 2) l.Add(new V2(xy[i], xy[i + 1]));
            return l;
        }

        static RoomRect R(string room, double x0, double y0, double x1, double y1)
        {
            return new RoomRect { Room = room, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 };
        }

        /// <summary>
        /// Even-odd ray casting: every edge that straddles the horizontal line through y, and
        /// crosses it to the right of x, flips the result. A horizontal edge never straddles, so
        /// its zero height is never divided by.
        /// </summary>
        static bool Inside(List<V2> p, double x, double y)
        {
            bool inside = false;
            // j starts at the last vertex so the closing edge from the last point back to the
            // first is also tested.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].Y > y) != (p[j].Y > y) && x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
            return inside;
        }

        // A point inside a region's outline and outside its holes.
        static bool InRegion(Prim r, double x, double y)
        {
            // A region with null Holes is treated as having none.
            return Inside(r.Pts, x, y) && !(r.Holes ?? new List<List<V2>>()).Any(h => Inside(h, x, y));
        }

        /// <summary>
        /// Of the seven points, the second 6000,9000 and the one 0.0004 away collapse into one
        /// corner, and 6000,4500 lies on the straight run down to 6000,0. The four corners left run
        /// clockwise, so Clean must reverse them to give the positive 6000 x 9000 = 54e6.
        /// </summary>
        [Fact]
        public void CleanDropsRepeatedAndStraightRunPointsAndTurnsCounterClockwise()
        {
            // Clockwise, with a doubled corner and a point halfway along an edge.
            List<V2> p = Boundary.Clean(Pts(0, 0, 0, 9000, 6000, 9000, 6000, 9000.0004, 6000, 4500, 6000, 0), 1);
            Assert.Equal(4, p.Count);
            Assert.True(Boundary.SignedArea(p) > 0);
            Assert.Equal(54e6, Boundary.SignedArea(p), 3);
        }

        /// <summary>
        /// Edges are numbered from vertex i to i + 1: edge 0 is the bottom, edge 1 is x = 6000 and
        /// edge 3 is the left side. 5800,4500 lies 200 from edge 1.
        /// </summary>
        [Fact]
        public void TheCorridorEdgeIsTheNearestEdgeFacingThePoint()
        {
            List<V2> p = Pts(0, 0, 6000, 0, 6000, 9000, 0, 9000);
            Assert.Equal(0, Boundary.CorridorEdge(p, new V2(3000, -500), 1000));
            Assert.Equal(3, Boundary.CorridorEdge(p, new V2(-500, 4500), 1000));
            // A point inside faces no edge: the second pass takes the nearest.
            Assert.Equal(1, Boundary.CorridorEdge(p, new V2(5800, 4500), 1000));
        }

        /// <summary>
        /// The L covers 8000 x 4000 + 4000 x 5000 = 52e6, and its largest core is the 4000 x 9000
        /// leg at 36e6, giving W 4, D 9 and a share of 36/52.
        /// </summary>
        [Fact]
        public void AnLShapedOutlineIsPlannedInItsLargestCoreBehindTheEntrance()
        {
            List<V2> l = Pts(0, 0, 8000, 0, 8000, 4000, 4000, 4000, 4000, 9000, 0, 9000);
            string problem;
            UnitFrame f = Boundary.Analyse(l, 0, 1000, out problem);
            Assert.Null(problem);
            Assert.False(f.Rectangular);
            Assert.Equal(4, f.W, 6);
            Assert.Equal(9, f.D, 6);
            Assert.Equal(36.0 / 52.0, f.CoreShare, 6);
            Assert.Single(f.Notes);
            // Mirrored, x runs back from the far side of the core.
            f.Mirror = true;
            // Mirrored, the local x of 1 is measured from the core's far side: (4 - 1) x 1000 =
            // 3000, while y = 2 gives 2000 unchanged.
            Assert.Equal(3000, f.P(1, 2).X, 6);
            Assert.Equal(2000, f.P(1, 2).Y, 6);
        }

        /// <summary>
        /// The cases are a bow-tie vertex order, a 60000-wide outline flagged for units, a
        /// 1000-wide outline whose core is too narrow, and a triangle that must be accepted.
        /// </summary>
        [Theory]
        [InlineData(new double[] { 0, 0, 6000, 9000, 6000, 0, 0, 9000 }, "crosses itself")]
        [InlineData(new double[] { 0, 0, 60000, 0, 60000, 9000, 0, 9000 }, "check the drawing units (UNITS)")]
        [InlineData(new double[] { 0, 0, 1000, 0, 1000, 9000, 0, 9000 }, "the plannable core is only 1.0 x 9.0 m")]
        [InlineData(new double[] { 0, 0, 6000, 0, 6000, 9000 }, null)]
        public void AnalyseRefusesWhatCannotBePlanned(double[] xy, string reason)
        {
            string problem;
            UnitFrame f = Boundary.Analyse(Pts(xy), 0, 1000, out problem);
            // A null reason means the outline must be accepted; only the frame is checked then.
            if (reason == null) { Assert.NotNull(f); return; }
            Assert.Null(f);
            Assert.Contains(reason, problem);
        }

        /// <summary>
        /// Five 6000 x 9000 units stand side by side from x 0 to 30000.
        /// </summary>
        [Fact]
        public void CorridorReferencesComeFromTheRowOrTheHint()
        {
            var row = new List<IList<V2>>();
            for (int i = 0; i < 5; i++) row.Add(Pts(i * 6000, 0, i * 6000 + 6000, 0, i * 6000 + 6000, 9000, i * 6000, 9000));
            // One row: the corridor could be on either side, so Auto gives nothing.
            Assert.Null(Batch.CorridorReferences(row, null));
            V2[] hinted = Batch.CorridorReferences(row, new V2(9000, -2000));
            // Each reference sits at its unit's centre x and takes the hint's y; rounding to 6
            // places lets the doubles compare exactly.
            Assert.Equal(new[] { 3000.0, 9000.0, 15000.0, 21000.0, 27000.0 }, hinted.Select(v => Math.Round(v.X, 6)));
            Assert.All(hinted, v => Assert.Equal(-2000, v.Y, 6));
            // Two rows facing each other: the corridor runs between them.
            var two = new List<IList<V2>>(row);
            // A second row from y 11000 to 20000 leaves a gap from 9000 to 11000, whose middle is
            // 10000.
            for (int i = 0; i < 5; i++) two.Add(Pts(i * 6000, 11000, i * 6000 + 6000, 11000, i * 6000 + 6000, 20000, i * 6000, 20000));
            Assert.All(Batch.CorridorReferences(two, null), v => Assert.Equal(10000, v.Y, 6));
        }

        [Fact]
        public void RowsSplitAtGapsAndNeighboursArePairedByTheirWetSide()
        {
            Func<double, UnitFrame> at = x => new UnitFrame { Origin = new V2(x, 0), Ux = new V2(1, 0), Uy = new V2(0, 1), Scale = 1, W = 6, D = 9 };
            // Sorted by x the frames run 0, 6.2, 12 and 30, each 6 wide. The 0.2 gaps keep indices
            // 1, 2 and 0 in one row, while the jump from 18 to 30 starts a new row with index 3.
            var frames = new List<UnitFrame> { at(12), at(0), at(6.2), at(30) };
            Assert.Equal(new[] { "1,2,0", "3" }, Batch.Rows(frames).Select(r => string.Join(",", r)));
            // Neighbours with the same wet side of -1 mirror the first of the pair; with 1 the
            // second is mirrored; a 0 side is never mirrored here.
            Assert.Equal(new[] { true, false, false }, Batch.PairMirrors(new[] { -1, -1, 0 }));
            Assert.Equal(new[] { false, true }, Batch.PairMirrors(new[] { 1, 1 }));
            var rooms = new List<RoomRect> { R("BATH", 0, 0, 2, 2), R("KITCHEN", 4, 0, 6, 2), R("LIVING", 0, 2, 6, 9) };
            // A bath at x 0 to 2 gives -1, a kitchen alone at x 4 to 6 gives 1, and a plan with
            // neither gives 0.
            Assert.Equal(-1, Batch.WetSide(rooms, 6));
            rooms.RemoveAt(0);
            Assert.Equal(1, Batch.WetSide(rooms, 6));
            Assert.Equal(0, Batch.WetSide(new List<RoomRect> { R("LIVING", 0, 0, 6, 9) }, 6));
        }

        [Fact]
        public void TheEntranceIsWhereTheDataPutsItOrRepairedToTheEntry()
        {
            var rs = new List<RoomRect> { R("BATH", 0, 0, 2.5, 2.4), R("ENTRY", 2.5, 0, 5, 2.4), R("LIVING", 0, 2.4, 5, 6) };
            // The door lines mix case and spacing and include one with nothing before the arrow;
            // the plan must still need no repair.
            AccessPlan p = Access.Plan(rs, Access.ParseDoors(new[] { "OUT>ENTRY", "entry > bath", ">x" }), true);
            Assert.True(p.Ok);
            Assert.Equal(0, p.Repaired);
            AccessLink entry = p.Links.Single(l => l.Kind == "entry");
            // IB 1 is the ENTRY rectangle, so the entrance leads into the entry.
            Assert.Equal(1, entry.IB);
            Assert.Equal("data", entry.Source);
            Assert.Contains(p.Links, l => l.Kind == "open" && l.Source == "auto");
            // Without doors in the data both the entrance and the bath door are repaired.
            p = Access.Plan(rs, null, true);
            Assert.True(p.Ok);
            Assert.Equal(2, p.Repaired);
            Assert.Equal(1, p.Links.Single(l => l.Kind == "entry").IB);
        }

        [Fact]
        public void ADoorOnAWallTooShortIsMovedAndARoomWithoutAnyDoorIsReported()
        {
            // The bath meets the entry over only 0.5 m but the living room over 2 m.
            var rs = new List<RoomRect> { R("ENTRY", 0, 0, 2, 3), R("BATH", 2, 2.5, 4, 5), R("LIVING", 2, 0, 6, 2.5), R("LIVING", 4, 2.5, 6, 5), R("BED", 0, 3, 2, 5) };
            // The bath touches the entry only along x = 2 from y 2.5 to 3, so the requested
            // ENTRY>BATH door is reported missing and one repaired door into the bath is expected
            // instead.
            AccessPlan p = Access.Plan(rs, Access.ParseDoors(new[] { "OUT>ENTRY", "ENTRY>BATH", "ENTRY>BED" }), true);
            Assert.Contains("ENTRY>BATH", p.Missing);
            Assert.True(p.Ok);
            Assert.Equal(1, p.Repaired);
            Assert.Contains(p.Links, l => l.Kind == "door" && l.Source == "repair" && p.Groups[l.B].Room == "BATH");
            // A bedroom that only meets the bath cannot be entered: a bath is no way through.
            var shut = new List<RoomRect> { R("ENTRY", 0, 0, 3, 3), R("BATH", 3, 0, 6, 3), R("BED", 3, 3, 6, 6), R("LIVING", 0, 3, 3, 6) };
            // With the living room swapped for a WIC, the bedroom's only neighbours are the bath
            // and the WIC, and the plan must still find no way into it.
            shut[3] = R("WIC", 0, 3, 3, 6);
            p = Access.Plan(shut, Access.ParseDoors(new[] { "OUT>ENTRY" }), false);
            Assert.False(p.Ok);
            Assert.Contains("BED", p.Unreachable);
        }

        [Fact]
        public void APlanCutsItsDoorsAndWindowsIntoTheWalls()
        {
            var rs = new List<RoomRect> { R("BATH", 0, 0, 2.5, 2.4), R("ENTRY", 2.5, 0, 5, 2.4), R("BED", 0, 2.4, 5, 6) };
            AccessPlan access = Access.Plan(rs, Access.ParseDoors(new[] { "OUT>ENTRY", "ENTRY>BATH", "ENTRY>BED" }), true);
            var report = new DrawReport();
            // The plan is 5 by 6. The fifth argument is false, and the last assertion expects
            // nothing on the Furniture layer.
            List<Prim> prims = PlanDrawing.Build(rs, 5, 6, new PlanInfo { Title = "T", Detail = "D" }, false, access, report);
            List<Prim> walls = prims.Where(p => p.Kind == PrimKind.Region && p.Layer == Layers.Wall).ToList();
            Assert.NotEmpty(walls);
            // The door between entry and bath: a leaf and its swing, and no wall in its opening.
            DrawnOpening door = report.Openings.Single(o => o.Kind == "door" && rs[o.Link.IA].Room == "ENTRY" && rs[o.Link.IB].Room == "BATH");
            double mid = (door.A0 + door.A1) / 2;
            // The door between entry and bath is 0.7 wide and lies on the shared wall at x = 2.5.
            // Near the corner at y 0.12 that wall must remain.
            Assert.Equal(0.7, door.A1 - door.A0, 6);
            Assert.DoesNotContain(walls, w => InRegion(w, 2.5, mid));
            Assert.Contains(walls, w => InRegion(w, 2.5, 0.12));
            // The window in the facade wall of the bedroom, and the wall cut under it.
            Assert.Contains(prims, p => p.Kind == PrimKind.Line && p.Layer == Layers.Opening && p.Pts.Count == 2 && p.Pts.All(v => Math.Abs(v.Y - (6 - 0.075)) < 1e-9));
            Assert.DoesNotContain(walls, w => InRegion(w, 2.5, 5.95));
            Assert.Contains(walls, w => InRegion(w, 0.1, 5.95));
            // The entrance in the corridor wall, with its arrow outside.
            Assert.Contains(report.Openings, o => o.Kind == "entry");
            // The entrance arrow is drawn below y = -0.3, outside the corridor wall at y = 0.
            Assert.Contains(prims, p => p.Layer == Layers.Opening && p.Pts != null && p.Pts.Any(v => v.Y < -0.3));
            Assert.Contains(prims, p => p.Kind == PrimKind.Text && p.Text == "T" && p.Layer == Layers.Info);
            Assert.DoesNotContain(prims, p => p.Layer == Layers.Furniture);
        }

        [Fact]
        public void RegionUnitesRectanglesLessCutOutsIntoPolygonsWithHoles()
        {
            // The two rectangles are given with corners in either order and unite to 0..4 x 0..1,
            // an area of 4. The 1 x 0.5 cut-out leaves 3.5 and becomes a hole wound clockwise, so
            // its signed area is negative.
            List<Poly> r = Rectilinear.Region(new[] { Rectilinear.Rect(0, 0, 2, 1), Rectilinear.Rect(4, 1, 2, 0) }, new[] { Rectilinear.Rect(1.5, 0.25, 2.5, 0.75) });
            Poly p = Assert.Single(r);
            Assert.Equal(4, p.Outer.Count);
            List<V2> hole = Assert.Single(p.Holes);
            Assert.True(Rectilinear.SignedArea(hole) < 0);
            Assert.Equal(3.5, p.Area, 9);
            Assert.Equal(3.5, p.Tiles.Sum(t => (t[2] - t[0]) * (t[3] - t[1])), 9);
            // Rectangles touching only at a corner stay two polygons.
            Assert.Equal(2, Rectilinear.Region(new[] { Rectilinear.Rect(0, 0, 1, 1), Rectilinear.Rect(1, 1, 2, 2) }).Count);
        }

        [Fact]
        public void SplitSharesThePlanBetweenFloorsAndWallsLeavingTheCutsEmpty()
        {
            var floors = new List<List<double[]>> { new List<double[]> { Rectilinear.Rect(0.1, 0.1, 1.9, 2.9) }, new List<double[]> { Rectilinear.Rect(2.1, 0.1, 3.9, 2.9), Rectilinear.Rect(1.5, 1.5, 2.5, 2.5) } };
            // The plan is 4 x 3 with area 12. The second floor's extra square overlaps the first
            // floor from x 1.5 to 1.9, which the first floor keeps, and only the 0.2 x 1.0 strip
            // between the floors is added to the second. The cut from x 1.9 to 2.1, y 0.5 to 1.0,
            // belongs to neither floor nor wall, so the walls get 12 less all three.
            Partition s = Rectilinear.Split(4, 3, floors, new[] { Rectilinear.Rect(1.9, 0.5, 2.1, 1.0) }, 0.008);
            // The first floor keeps its overlap with the second.
            Assert.Equal(1.8 * 2.8, Assert.Single(s.Floors[0]).Area, 9);
            Assert.Equal(1.8 * 2.8 + 0.2 * 1.0, Assert.Single(s.Floors[1]).Area, 9);
            Assert.Equal(12 - 2 * 1.8 * 2.8 - 0.2 * 1.0 - 0.2 * 0.5, s.Walls.Sum(w => w.Area), 9);
        }

        [Fact]
        public void SvgStrokesTheWallsEscapesTheTextAndMirrors()
        {
            var rs = new List<RoomRect> { R("BATH", 0, 0, 2.5, 2.4), R("ENTRY", 2.5, 0, 5, 2.4), R("LIVING", 0, 2.4, 5, 6) };
            List<Prim> prims = PlanDrawing.Build(rs, 5, 6, new PlanInfo { Title = "A & B <1>", Detail = "d" }, true, null);
            var sb = new StringBuilder();
            // Output must carry the wall stroke attribute, and the title's &, < and > must appear
            // as entities.
            Svg.Draw(sb, prims, 0, 600, 100, false, 5);
            string svg = Svg.Page(500, 600, sb.ToString());
            Assert.Contains("stroke=\"#14181F\" stroke-width=\"1\"", svg);
            Assert.Contains(">A &amp; B &lt;1&gt;</text>", svg);
            var line = new List<Prim> { new Prim { Kind = PrimKind.Line, Pts = new List<V2> { new V2(1, 2), new V2(4, 2) }, Color = Palette.Ink } };
            sb.Clear();
            Svg.Draw(sb, line, 0, 600, 100, true, 5);
            // With scale 100 and page height 600, y = 2 maps to 600 - 200 = 400. Mirrored over
            // width 5, x = 1 maps to (5 - 1) x 100 = 400 and x = 4 maps to 100.
            Assert.Contains("points=\"400,400 100,400\"", sb.ToString());
        }
    }
}
