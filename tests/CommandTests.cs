/*
 * Runs each welmeDor command through a Session, which answers the command's prompts with the
 * strings given, in order, and returns the command-line text. Each test then checks that text, the
 * entities in the drawing and the array that Session.Link returns for a boundary handle. In these
 * tests, slot 1 of that array is the corridor point, 2 the mirror flag, 3 the type code, 4 the
 * group name, 5 the option index and 6 the style. Row and Planned lay out and plan units in a row
 * before the command under test runs. The last two tests call AcadWriter directly on a fresh
 * Database, with no prompts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using WelmeDor.Acad;
using WelmeDor.Core;
using Xunit;

namespace WelmeDor.Tests
{
    // Each command as a user runs it in the host, with the answers typed at its prompts.
    public class CommandTests
    {
        /// <summary>
        /// A 6 m by 9 m unit in millimetres, with its corners counter-clockwise from the origin.
        /// </summary>
        static readonly string[] Unit = { "0,0", "6000,0", "6000,9000", "0,9000" };

        /// <summary>
        /// The i-th unit of a row along X, 6000 wide, so neighbours share an edge: Row(1) runs from
        /// 6000,0 to 12000,9000.
        /// </summary>
        static string[] Row(int i) { return new[] { i * 6000 + ",0", i * 6000 + 6000 + ",0", i * 6000 + 6000 + ",9000", i * 6000 + ",9000" }; }

        // A unit planned from an outline, with the corridor below it.
        static string Planned(Session s, int i = 0)
        {
            // The corridor point is 1000 below the middle of the unit's bottom edge, so for i = 1
            // it is 9000,-1000.
            string h = s.Outline(Row(i));
            s.Type("MAIPLAN", "Boundary", h, i * 6000 + 3000 + ",-1000");
            return h;
        }

        [Fact]
        public void MaiPlanDragsANewUnitWithItsOptions()
        {
            using (var s = new Session())
            {
                // The option keywords are answered between the first corner and the opposite
                // corner, and each one's echo is checked in the output below.
                string o = s.Type("MAIPLAN", "0,0", "Millimeters", "Next", "Flip", "Type", "6000,9000");
                Assert.Contains("\noption next", o);
                Assert.Contains("\nmirrored", o);
                Assert.Contains("\nunit type: Studio", o);
                Assert.Contains("\nStudio (type set by you), 6.00 x 9.00 m", o);
                Assert.Contains("\nRooms: ", o);
                // The boundary is the first entity. It stays on layer 0 as a closed four-vertex
                // polyline, apart from the plan.
                Polyline b = (Polyline)s.Entities().First();
                Assert.Equal("0", b.Layer);
                Assert.True(b.Closed);
                Assert.Equal(4, b.NumberOfVertices);
                // Flip leaves the mirror slot at 1. The group name begins with WELMEDOR_ and the
                // boundary's handle, which ties the group to this boundary.
                object[] link = s.Link(b.Handle.ToString());
                Assert.Equal((short)1, link[2]);
                Assert.Equal("STUDIO", link[3]);
                Assert.StartsWith("WELMEDOR_" + b.Handle + "_", (string)link[4]);
                List<Entity> plan = s.Generated();
                // Each of the plan layers must carry at least one generated entity.
                foreach (string layer in new[] { Layers.WallHatch, Layers.Wall, Layers.RoomHatch, Layers.Opening, Layers.Furniture, Layers.Text, Layers.Info })
                    Assert.Contains(plan, e => e.Layer == layer);
                // Every entity except the boundary belongs to the generated plan.
                Assert.Equal(plan.Count + 1, s.Entities().Count);
                // The plan lies inside the outline, and its title under it.
                Assert.All(plan.OfType<Polyline>(), p => Assert.InRange(p.GetPoint3dAt(0).X, -1, 6001));
                Assert.Contains(plan.OfType<MText>(), t => t.Layer == Layers.Info && t.Location.Y < 0 && t.Contents.StartsWith("Studio (set)"));
            }
        }

        [Fact]
        public void MaiPlanRefusesAUnitTooSmallOrInTheWrongUnits()
        {
            using (var s = new Session())
            {
                // A 1000 mm square is under the 1.5 m side minimum. The second attempt, 60 m long,
                // is refused with a pointer to the drawing units instead of being planned.
                Assert.Contains("\nThe boundary is too small (under 1.5 m a side).", s.Type("MAIPLAN", "0,0", "Millimeters", "1000,1000"));
                Assert.Contains("\nCannot plan: the boundary is 60.0 x 9.0 m: check the drawing units (UNITS).", s.Type("MAIPLAN", "0,0", "60000,9000"));
                // Neither refusal leaves an entity behind.
                Assert.Empty(s.Entities());
            }
        }

        [Fact]
        public void MaiPlanBoundaryPlansAnOutlineFromItsCorridorSide()
        {
            using (var s = new Session())
            {
                string h = s.Outline(Unit);
                string o = s.Type("MAIPLAN", "Boundary", h, "3000,-1000");
                // With no type set, the model picks the type itself, and the unit starts at option
                // 1 of 2.
                Assert.Contains("\n1-Bed (deep) (99%), 6.00 x 9.00 m, option 1 of 2 (MAIPLANNEXT for the next).", o);
                Assert.NotEmpty(s.Generated());
                object[] link = s.Link(h);
                // The link keeps the corridor point as typed: 3000,-1000 gives X = 3000.
                Assert.Equal(3000, ((Autodesk.AutoCAD.Geometry.Point3d)link[1]).X);
                Assert.Equal("AUTO", link[3]);
                // The entrance faces the corridor point.
                Assert.Contains(s.Generated().OfType<Polyline>(), p => p.Layer == Layers.Opening && p.GetPoint3dAt(0).Y < -100);
                // PLINE ended with an empty answer leaves an open polyline, which is then the last
                // entity.
                string open = s.Type("PLINE", "0,10000", "6000,10000", "6000,19000", "");
                // An open outline is refused as a boundary.
                Assert.Contains("\nThe boundary is not closed.", s.Type("MAIPLAN", "Boundary", s.Entities().Last().Handle.ToString()));
                // A line of a generated plan is refused as a boundary.
                Assert.Contains("part of a generated plan", s.Type("MAIPLAN", "Boundary", s.Generated().OfType<Polyline>().First().Handle.ToString()));
            }
        }

        [Fact]
        public void ALockedPlanLayerStopsThePlanAndLeavesTheDrawingAsItWas()
        {
            using (var s = new Session())
            {
                // The count is taken after planning, so it includes the first plan.
                string h = Planned(s);
                int before = s.Entities().Count;
                using (var tr = s.Db.TransactionManager.StartTransaction())
                {
                    // The text layer is frozen in a committed transaction before the command runs,
                    // so the command sees it frozen.
                    var layers = (LayerTable)tr.GetObject(s.Db.LayerTableId, OpenMode.ForRead);
                    ((LayerTableRecord)tr.GetObject(layers[Layers.Text], OpenMode.ForWrite)).IsFrozen = true;
                    tr.Commit();
                }
                // The flip is refused before it writes anything: the mirror flag stays 0 and the
                // entity count does not change.
                string o = s.Type("MAIPLANFLIP", h);
                Assert.Contains("\nLayer(s) CYLETIX-TEXT are locked or frozen. Unlock/thaw them and run the command again.", o);
                Assert.Equal((short)0, s.Link(h)[2]);
                Assert.Equal(before, s.Entities().Count);
            }
        }

        [Fact]
        public void MaiPlanBatchPlansOnlyTheBoundariesInEveryCorridorMode()
        {
            using (var s = new Session())
            {
                string[] hs = Enumerable.Range(0, 3).Select(i => s.Outline(Row(i))).ToArray();
                // The empty first answer takes the options as they stand. Then come the three
                // handles, and 9000,-1000, under the middle unit.
                string o = s.Type("MAIPLANBATCH", "", string.Join(" ", hs), "9000,-1000");
                Assert.Contains("The units form one row", o);
                Assert.Contains("\nwelmeDor planned 3 unit(s) in 1 row(s), neighbours mirrored so bathrooms share walls:", o);
                // Three 54 m² units give the 162.0 m² total.
                Assert.Contains("\n  1-Bed (deep): 3 (162.0 m²)", o);
                // With pairing on, neighbours alternate their mirror flag, so the middle unit
                // differs from both of its neighbours.
                short[] mirror = hs.Select(h => (short)s.Link(h)[2]).ToArray();
                Assert.NotEqual(mirror[0], mirror[1]);
                Assert.NotEqual(mirror[1], mirror[2]);
                // Pairing off, the corridor at a point, and the generated lines in the selection.
                string all = string.Join(" ", s.Entities().Select(e => e.Handle.ToString()));
                o = s.Type("MAIPLANBATCH", "Pairing", "Corridor", "Point", "", all, "9000,-1000");
                Assert.Contains("\nwelmeDor planned 3 unit(s):", o);
                // With pairing off, no unit is mirrored.
                Assert.All(hs, h => Assert.Equal((short)0, s.Link(h)[2]));
                // The first persistent reactor of each generated entity is its group. Three
                // distinct groups mean one plan per unit: the old plans did not stay and the plan
                // lines did not become units.
                Assert.Equal(3, s.Generated().Select(e => e.GetPersistentReactorIds().Cast<ObjectId>().First()).Distinct().Count());
                // The corridor along a line above the units turns them round.
                s.Type("LINE", "-1000,10000", "19000,10000");
                string line = s.Entities().Last().Handle.ToString();
                o = s.Type("MAIPLANBATCH", "Corridor", "Line", "", string.Join(" ", hs), line);
                Assert.Contains("\nwelmeDor planned 3 unit(s):", o);
                // In Line mode, each unit's corridor point is stored on the line, so its Y is
                // 10000.
                Assert.All(hs, h => Assert.Equal(10000, ((Autodesk.AutoCAD.Geometry.Point3d)s.Link(h)[1]).Y, 6));
                s.Type("PLINE", "0,20000", "6000,20000", "6000,29000", "");
                // A lone open polyline leaves nothing to plan.
                o = s.Type("MAIPLANBATCH", "", s.Entities().Last().Handle.ToString());
                Assert.Contains("\nNo usable closed boundaries selected. Skipped: ", o);
            }
        }

        [Fact]
        public void MaiPlanNextMovesAUnitPickedByAGeneratedLineToItsNextOption()
        {
            using (var s = new Session())
            {
                string h = Planned(s);
                // The unit is picked by one of its generated lines rather than by its boundary.
                string line = s.Generated().OfType<Polyline>().First().Handle.ToString();
                string o = s.Type("MAIPLANNEXT", line);
                Assert.Contains("option 2 of 2", o);
                // The option index counts from zero, so option 2 is stored as 1.
                Assert.Equal((short)1, s.Link(h)[5]);
                // The old plan went with its group: one plan stays.
                Assert.Single(s.Generated().Select(e => e.GetPersistentReactorIds().Cast<ObjectId>().First()).Distinct());
                // An empty selection picks nothing.
                Assert.Contains("\nNo planned units selected.", s.Type("MAIPLANNEXT", ""));
            }
        }

        [Fact]
        public void MaiPlanFlipMirrorsAPickedUnit()
        {
            using (var s = new Session())
            {
                string h = Planned(s);
                // The Bath label's X before the flip.
                double before = s.Generated().OfType<MText>().Single(t => t.Contents.StartsWith("Bath")).Location.X;
                s.Type("MAIPLANFLIP", h);
                Assert.Equal((short)1, s.Link(h)[2]);
                // The flip mirrors across the unit's centre line at X = 3000, so a label at 1500
                // moves to 4500.
                Assert.Equal(6000 - before, s.Generated().OfType<MText>().Single(t => t.Contents.StartsWith("Bath")).Location.X, 6);
                // Cancelling the pick with ESC gives the same message as an empty selection.
                Assert.Contains("\nNo planned units selected.", s.Type("MAIPLANFLIP", "ESC"));
            }
        }

        [Fact]
        public void MaiPlanUpdateRedrawsEveryUnitWithoutFurnitureOnceItIsOff()
        {
            using (var s = new Session())
            {
                // In an empty drawing, the update has nothing to redraw.
                Assert.Contains("\nThere are no planned units in this space.", s.Type("MAIPLANUPDATE"));
                Planned(s, 0);
                Planned(s, 1);
                Assert.Contains(s.Generated(), e => e.Layer == Layers.Furniture);
                // Furniture starts on, and this command turns it off for new plans.
                Assert.Contains("\nFurniture is off for new plans.", s.Type("MAIPLANFURNITURE"));
                // The update redraws both existing units under the new setting, so their furniture
                // goes.
                Assert.Contains("\nwelmeDor re-planned 2 unit(s).", s.Type("MAIPLANUPDATE"));
                Assert.DoesNotContain(s.Generated(), e => e.Layer == Layers.Furniture);
                Assert.Contains(s.Generated(), e => e.Layer == Layers.Wall);
            }
        }

        [Fact]
        public void MaiPlanTypeSetsPickedUnitsOrTheDefault()
        {
            using (var s = new Session())
            {
                string h = Planned(s);
                // The type is set on the picked unit only.
                string o = s.Type("MAIPLANTYPE", h, "Twobed");
                Assert.Contains("\n2-Bed (type set by you), 6.00 x 9.00 m", o);
                Assert.Equal("2BR", s.Link(h)[3]);
                // An empty selection sets the default instead, and an abbreviation of the keyword
                // is enough.
                Assert.Contains("\nUnit type: Studio", s.Type("MAIPLANTYPE", "", "stu"));
                Assert.Equal("STUDIO", Settings.Type);
                // Changing the default leaves the unit planned earlier at the type it was given.
                Assert.Equal("2BR", s.Link(h)[3]);
            }
        }

        [Fact]
        public void MaiPlanStyleSetsPickedUnitsOrTheDefault()
        {
            using (var s = new Session())
            {
                string h = Planned(s);
                // The picked unit takes the style, and its generated texts name it.
                string o = s.Type("MAIPLANSTYLE", h, "DevVale");
                Assert.Contains("\nLayout style: developer Vale", o);
                Assert.Contains("style Vale", string.Join(" ", s.Generated().OfType<MText>().Select(t => t.Contents)));
                Assert.Equal("Vale", s.Link(h)[6]);
                // An empty selection sets the default style.
                s.Type("MAIPLANSTYLE", "", "DevNorth");
                Assert.Equal("North", Settings.Style);
            }
        }

        [Fact]
        public void MaiPlanEraseRemovesPickedPlansThenAllAndKeepsTheBoundaries()
        {
            using (var s = new Session())
            {
                string a = Planned(s, 0), b = Planned(s, 1);
                // Only the picked unit's link is removed. The other plan stays.
                Assert.Contains("\nRemoved 1 generated plan(s); the boundaries are kept.", s.Type("MAIPLANERASE", a));
                Assert.Null(s.Link(a));
                Assert.NotNull(s.Link(b));
                // A word that names nothing is refused, not taken as Enter for all.
                string o = s.Type("MAIPLANERASE", "ZZ", "");
                Assert.Contains("\n*Invalid selection*", o);
                Assert.Contains("\nRemoved 1 generated plan(s); the boundaries are kept.", o);
                Assert.Empty(s.Generated());
                // Only the two boundaries remain.
                Assert.Equal(2, s.Entities().Count);
                // Erasing also empties the group dictionary, so no group is left behind.
                using (var tr = s.Db.TransactionManager.StartTransaction())
                    Assert.Empty((DBDictionary)tr.GetObject(s.Db.GroupDictionaryId, OpenMode.ForRead));
            }
        }

        [Fact]
        public void MaiPlanModelShowsLoadsAndDropsACustomModel()
        {
            using (var s = new Session())
            {
                // An empty answer only reports the active model and its counts.
                string o = s.Type("MAIPLANMODEL", "");
                Assert.Contains("\nActive model: built-in model", o);
                Assert.Contains("\n  Studio: 4 units, 2 layouts, ", o);
                // The gzip copy is named .bin, yet it loads, as the next assertion shows.
                string dir = Directory.CreateTempSubdirectory().FullName, gz = Path.Combine(dir, "copy.bin"), bad = Path.Combine(dir, "bad.json");
                // The built-in model's JSON resource is copied into the gzip file unchanged.
                using (var f = File.Create(gz))
                using (var z = new GZipStream(f, CompressionMode.Compress))
                    typeof(ModelStore).Assembly.GetManifestResourceStream("WelmeDor.model.json").CopyTo(z);
                // Valid JSON with the wrong format name.
                File.WriteAllText(bad, "{\"format\": \"something else\"}");
                Assert.Contains("\nLoaded " + gz + ": model 1.0", s.Type("MAIPLANMODEL", "Load", gz));
                Assert.Equal(gz, ModelStore.Get(false).Source);
                // The failed load keeps both the active model and the saved path.
                o = s.Type("MAIPLANMODEL", "Load", bad);
                Assert.Contains("\nThat file was not loaded (not a welmeDor model file). The previous model stays active.", o);
                Assert.Equal(gz, Settings.ModelPath);
                // The keyword abbreviation switches back to the built-in model and clears the
                // saved path.
                Assert.Contains("\nUsing the built-in model.", s.Type("MAIPLANMODEL", "b"));
                Assert.Null(Settings.ModelPath);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void MaiPlanHelpListsTheCommands()
        {
            using (var s = new Session())
            {
                // The command name is accepted in lower case.
                string o = s.Type("maiplanhelp");
                Assert.Contains("\n  MAIPLANBATCH     plan many closed boundaries at once", o);
                Assert.Contains("MAIPLANMODEL  model info / custom model", o);
            }
        }

        [Fact]
        public void ACustomModelThatCanNoLongerBeReadGivesWayToTheBuiltIn()
        {
            using (new SettingsScope())
            {
                // The Guid makes sure no file exists at this path.
                Settings.ModelPath = Path.Combine(Path.GetTempPath(), "welmedor-missing-" + Guid.NewGuid() + ".json");
                // Get(true) falls back to the built-in model when the custom file cannot be read,
                // and leaves the reason in LastError.
                LayoutModel m = ModelStore.Get(true);
                Assert.Equal("built-in model", m.Source);
                Assert.StartsWith("The custom model " + Settings.ModelPath + " could not be read", ModelStore.LastError);
            }
        }

        [Fact]
        public void SettingsAreReadBackAfterSave()
        {
            using (new SettingsScope())
            {
                Settings.Type = "1BR_PLUS";
                Settings.Style = "Vale";
                Settings.Pairing = false;
                Settings.Furniture = false;
                Settings.ModelPath = "/models/custom.json";
                Settings.Save();
                // Every value is overwritten with something else before Load, so each assertion
                // passes only if Load reads back what Save wrote.
                Settings.Type = Settings.Style = Settings.ModelPath = null;
                Settings.Pairing = Settings.Furniture = true;
                Settings.Load();
                Assert.Equal("1BR_PLUS", Settings.Type);
                Assert.Equal("Vale", Settings.Style);
                Assert.False(Settings.Pairing);
                Assert.False(Settings.Furniture);
                Assert.Equal("/models/custom.json", Settings.ModelPath);
            }
        }

        [Fact]
        public void WriteMapsPlanMetresThroughTheFrame()
        {
            // A fresh database: AcadWriter is called directly, without a Session.
            var db = new Database(true, true);
            // Ux points along drawing +Y and Uy along −X, and 1000 drawing units make one plan
            // metre.
            var frame = new UnitFrame { Origin = new V2(100, 200), Ux = new V2(0, 1), Uy = new V2(-1, 0), Scale = 1000, W = 6, D = 9, Mirror = true };
            var prims = new List<Prim>
            {
                new Prim { Kind = PrimKind.Line, Pts = new List<V2> { new V2(1, 2), new V2(1, 3) }, Layer = Layers.Room, Color = new Rgb(1, 2, 3) },
                new Prim { Kind = PrimKind.Text, At = new V2(3, 4), Height = 0.2, Text = "Bath\n4.0 m²", Layer = Layers.Text, Mask = true, MaskColor = new Rgb(9, 9, 9), ByLayer = true },
            };
            using (var tr = db.TransactionManager.StartTransaction())
            {
                AcadWriter.EnsureTables(tr, db);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // The ids come back in the order of the prims.
                List<ObjectId> ids = AcadWriter.Write(tr, db, space, prims, frame, 50);
                var pl = (Polyline)tr.GetObject(ids[0], OpenMode.ForRead);
                // Mirrored, x = 1 lies 5 m along Ux; y = 2 lies 2 m along Uy.
                Assert.Equal(100 - 2000, pl.GetPoint3dAt(0).X, 6);
                Assert.Equal(200 + 5000, pl.GetPoint3dAt(0).Y, 6);
                Assert.Equal(50, pl.GetPoint3dAt(0).Z, 6);
                Assert.False(pl.Closed);
                Assert.Equal(Layers.Room, pl.Layer);
                // The text at 3,4 mirrors to x = 6 − 3 = 3, which lands at 100 − 4000, 200 + 3000.
                // Its height becomes 0.2 × 1000 = 200. Its rotation is π/2 because Ux points along
                // +Y.
                var t = (MText)tr.GetObject(ids[1], OpenMode.ForRead);
                Assert.Equal(200, t.TextHeight, 6);
                Assert.Equal(Math.PI / 2, t.Rotation, 6);
                Assert.Equal(100 - 4000, t.Location.X, 6);
                Assert.Equal(200 + 3000, t.Location.Y, 6);
                // The newline in the prim text becomes MText's paragraph code.
                Assert.Equal("Bath\\P4.0 m²", t.Contents);
                Assert.True(t.BackgroundFill);
            }
        }

        [Fact]
        public void ARegionAutoCADRefusesIsFilledWithItsTilesAndAFillThatCannotBeBuiltIsCounted()
        {
            var db = new Database(true, true);
            // With the identity frame at scale 1, plan metres are drawing units.
            var frame = new UnitFrame { Origin = new V2(0, 0), Ux = new V2(1, 0), Uy = new V2(0, 1), Scale = 1, W = 6, D = 9 };
            // Outlines with no area, which AutoCAD will not hatch.
            var flat = new List<V2> { new V2(0, 0), new V2(2, 0), new V2(4, 0) };
            var prims = new List<Prim>
            {
                new Prim { Kind = PrimKind.Region, Pts = flat, Holes = new List<List<V2>>(), Tiles = new List<double[]> { new[] { 0.0, 0, 2, 1 }, new[] { 2.0, 0, 4, 2 } }, Layer = Layers.Wall, HatchLayer = Layers.WallHatch, ByLayer = true },
                new Prim { Kind = PrimKind.Fill, Pts = flat, Layer = Layers.Furniture },
            };
            // FailedFills is a static counter, so it is reset to make the count this test's alone.
            AcadWriter.FailedFills = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                AcadWriter.EnsureTables(tr, db);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                List<Entity> drawn = AcadWriter.Write(tr, db, space, prims, frame, 0).Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
                // Each of the two tiles gets its own hatch on the wall-hatch layer in place of the
                // refused region.
                Assert.Equal(2, drawn.OfType<Hatch>().Count(h => h.Layer == Layers.WallHatch));
                // The region's outline is still drawn once as a polyline.
                Assert.Single(drawn.OfType<Polyline>());
                // The flat fill produces no entity and is counted once.
                Assert.Equal(1, AcadWriter.FailedFills);
            }
        }
    }
}
