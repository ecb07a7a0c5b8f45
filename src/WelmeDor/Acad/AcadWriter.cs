/*
 * Writes plan primitives into an AutoCAD block within the caller's transaction. EnsureTables
 * should run first in the same transaction: it registers the WELMEDOR application and creates any
 * missing add-in layer, and Add assigns layers by name, so those layers must exist. Write sends
 * each Prim by kind to a polyline, a solid hatch or MText. Every point is mapped through
 * UnitFrame.P and placed at elevation z, and Write returns the ids of everything left in the
 * drawing. A fill that AutoCAD refuses is erased and counted in FailedFills instead of stopping
 * the write.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using WelmeDor.Core;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace WelmeDor.Acad
{
    // Turns a plan's primitives into entities of the drawing, on the add-in's
    // layers, every point mapped from plan metres through the unit frame.
    public static class AcadWriter
    {
        /// <summary>
        /// EnsureTables registers this name in the application table so that extended data can be
        /// attached under it.
        /// </summary>
        const string App = "WELMEDOR";

        // Fills that could not be built during the current command; Commands resets and
        // reports it.
        public static int FailedFills;

        public static void EnsureTables(Transaction tr, Database db)
        {
            // The table is opened for write because a record may have to be added.
            var apps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
            if (!apps.Has(App))
            {
                var app = new RegAppTableRecord { Name = App };
                apps.Add(app);
                tr.AddNewlyCreatedDBObject(app, true);
            }
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            // Layers.All, Layers.Aci and Layers.Weight are parallel arrays read with the same
            // index i.
            for (int i = 0; i < Layers.All.Length; i++)
            {
                // A layer the user already has keeps the colour and weight the user gave it.
                if (layers.Has(Layers.All[i])) continue;
                // The weight number is cast straight to LineWeight, whose values are hundredths of
                // a millimetre; 35, for example, means 0.35 mm.
                var l = new LayerTableRecord
                {
                    Name = Layers.All[i],
                    Color = Color.FromColorIndex(ColorMethod.ByAci, Layers.Aci[i]),
                    LineWeight = (LineWeight)Layers.Weight[i],
                };
                layers.Add(l);
                tr.AddNewlyCreatedDBObject(l, true);
            }
        }

        /// <summary>
        /// Lists the add-in's layers that exist but are locked or frozen. A layer that does not
        /// exist yet is not reported, since EnsureTables creates it with the record's defaults.
        /// </summary>
        public static List<string> BlockedLayers(Transaction tr, Database db)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var blocked = new List<string>();
            foreach (string name in Layers.All)
            {
                if (!layers.Has(name)) continue;
                var l = (LayerTableRecord)tr.GetObject(layers[name], OpenMode.ForRead);
                if (l.IsLocked || l.IsFrozen) blocked.Add(name);
            }
            return blocked;
        }

        public static List<ObjectId> Write(Transaction tr, Database db, BlockTableRecord space, List<Prim> prims, UnitFrame frame, double z)
        {
            // Ids are collected in creation order and include outlines and tile hatches. A hatch
            // that AutoCAD refused never appears here.
            var ids = new List<ObjectId>();
            foreach (Prim p in prims)
            {
                switch (p.Kind)
                {
                    case PrimKind.Line:
                        Add(tr, db, space, ids, Outline(p.Pts, p.Closed, frame, z), p.Layer, Colour(p.Color, p.ByLayer));
                        break;
                    case PrimKind.Fill:
                        // A plain fill is a single ring with no holes and no tile fallback, so a
                        // refusal only adds to the count.
                        if (!Solid(tr, db, space, ids, new List<List<V2>> { p.Pts }, p.Layer, Colour(p.Color, p.ByLayer), frame, z))
                            FailedFills++;
                        break;
                    case PrimKind.Region:
                        // The outer ring must come first, because Solid makes ring 0 the outermost
                        // loop and treats the rest as holes.
                        var rings = new List<List<V2>> { p.Pts };
                        if (p.Holes != null) rings.AddRange(p.Holes);
                        Color fill = Colour(p.Color, p.ByLayer);
                        // When this fails, the tiles are tried in order. Each tile t holds x0, y0,
                        // x1, y1 and becomes the ring (x0,y0) (x1,y0) (x1,y1) (x0,y1). All stops
                        // at the first tile that fails, and tiles already hatched stay in the
                        // drawing and in ids.
                        bool filled = Solid(tr, db, space, ids, rings, p.HatchLayer, fill, frame, z);
                        // Where AutoCAD refuses the region with its holes, its rectangles fill it
                        // instead.
                        if (!filled && p.Tiles != null && p.Tiles.Count > 0)
                            filled = p.Tiles.All(t => Solid(tr, db, space, ids, new List<List<V2>>
                                { new List<V2> { new V2(t[0], t[1]), new V2(t[2], t[1]), new V2(t[2], t[3]), new V2(t[0], t[3]) } },
                                p.HatchLayer, fill, frame, z));
                        // A region adds one to the count at most, however many tiles failed. Its
                        // ring outlines are drawn in every case, on p.Layer with LineColor, while
                        // the fill sits on HatchLayer.
                        if (!filled) FailedFills++;
                        foreach (List<V2> ring in rings)
                            Add(tr, db, space, ids, Outline(ring, true, frame, z), p.Layer, Colour(p.LineColor, p.ByLayer));
                        break;
                    case PrimKind.Text:
                        V2 at = frame.P(p.At.X, p.At.Y);
                        // The anchor is p.At mapped through the frame, and the height scales from
                        // plan units by frame.Scale. Newlines become \P, the MText paragraph
                        // break.
                        var t = new MText
                        {
                            Location = new Point3d(at.X, at.Y, z),
                            TextHeight = p.Height * frame.Scale,
                            Rotation = frame.TextAngle,
                            Attachment = AttachmentPoint.MiddleCenter,
                            Contents = string.Join("\\P", p.Text.Split('\n')),
                        };
                        Add(tr, db, space, ids, t, p.Layer, Colour(p.Color, p.ByLayer));
                        // The mask is set once the text is in the drawing, where AutoCAD accepts it.
                        if (p.Mask)
                        {
                            // A scale factor of 1.2 makes the mask slightly larger than the text.
                            // The mask colour is always taken as RGB, never ByLayer.
                            t.BackgroundFill = true;
                            t.UseBackgroundColor = false;
                            t.BackgroundFillColor = Colour(p.MaskColor, false);
                            t.BackgroundScaleFactor = 1.2;
                        }
                        break;
                }
            }
            return ids;
        }

        static Color Colour(Rgb c, bool byLayer)
        {
            // ByLayer uses colour index 256, and the Rgb value is then ignored.
            return byLayer ? Color.FromColorIndex(ColorMethod.ByLayer, 256) : Color.FromRgb(c.R, c.G, c.B);
        }

        static void Add(Transaction tr, Database db, BlockTableRecord space, List<ObjectId> ids, Entity e, string layer, Color color)
        {
            // SetDatabaseDefaults runs first so the layer and colour set next are not replaced by
            // the database's current ones.
            e.SetDatabaseDefaults(db);
            e.Layer = layer;
            e.Color = color;
            // AppendEntity makes the entity part of the drawing before AddNewlyCreatedDBObject
            // registers it with the transaction.
            ids.Add(space.AppendEntity(e));
            tr.AddNewlyCreatedDBObject(e, true);
        }

        static Polyline Outline(List<V2> pts, bool closed, UnitFrame frame, double z)
        {
            // Each vertex has zero bulge and zero width. The height goes into Elevation because
            // the vertices are 2D.
            var pl = new Polyline();
            for (int i = 0; i < pts.Count; i++)
            {
                V2 q = frame.P(pts[i].X, pts[i].Y);
                pl.AddVertexAt(i, new Point2d(q.X, q.Y), 0, 0, 0);
            }
            pl.Closed = closed;
            pl.Elevation = z;
            return pl;
        }

        // A solid hatch of the first ring less the others; false, and nothing left in the
        // drawing, where AutoCAD refuses it.
        static bool Solid(Transaction tr, Database db, BlockTableRecord space, List<ObjectId> ids, List<List<V2>> rings, string layer, Color color, UnitFrame frame, double z)
        {
            // The hatch is appended before its pattern and loops are set, but its id goes only to
            // local. That id reaches ids only after EvaluateHatch succeeds.
            var h = new Hatch();
            var local = new List<ObjectId>();
            Add(tr, db, space, local, h, layer, color);
            try
            {
                h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                // The hatch is not associative, since its loops are bare point lists with no
                // boundary objects to follow.
                h.Associative = false;
                h.Elevation = z;
                for (int i = 0; i < rings.Count; i++)
                {
                    // Each loop gets one zero bulge per point. A four-point ring therefore gives
                    // five points and five bulges once it is closed.
                    var pts = new Point2dCollection();
                    var bulges = new DoubleCollection();
                    // The loop is closed on its first point.
                    foreach (V2 v in rings[i].Concat(rings[i].Take(1)))
                    {
                        V2 q = frame.P(v.X, v.Y);
                        pts.Add(new Point2d(q.X, q.Y));
                        bulges.Add(0);
                    }
                    h.AppendLoop(i == 0 ? HatchLoopTypes.Outermost : HatchLoopTypes.Default, pts, bulges);
                }
                // EvaluateHatch computes the fill. An AutoCAD exception from it, or from any step
                // above, lands in the catch.
                h.EvaluateHatch(true);
            }
            catch (AcadException)
            {
                // Erasing removes the appended hatch, which was never added to ids.
                h.Erase();
                return false;
            }
            ids.AddRange(local);
            return true;
        }
    }
}
