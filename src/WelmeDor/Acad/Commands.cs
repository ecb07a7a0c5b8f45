/*
 * Turns closed polyline boundaries into generated unit floor plans and keeps each plan tied to its
 * boundary so later commands can redraw or remove it. A boundary is either dragged out with
 * PlanJig or picked, then measured (Outline, UnitsPerMetre), cleaned and framed by Boundary, and
 * given a layout by the ModelStore model. WritePlan erases the boundary's previous group, writes
 * the new entities, groups them under a name that embeds the boundary's handle, and stores a Link
 * in the boundary's WELMEDOR xdata. The NEXT, FLIP, TYPE, STYLE, UPDATE and ERASE commands read
 * that Link back, change it, and re-plan or clear each boundary inside one transaction. Settings
 * carries type, style, pairing and furniture choices between commands and is saved after each
 * change, while Run resets AcadWriter.FailedFills at the start of every command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using WelmeDor.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace WelmeDor.Acad
{
    /// <summary>
    /// Has no instance fields; each command method hands off to static helpers, so the only state
    /// shared between commands lives in Settings, ModelStore and AcadWriter.FailedFills.
    /// </summary>
    public class Commands
    {
        /// <summary>
        /// Parallel to TypeValues: the keyword at index i selects the value at index i, so the two
        /// arrays must keep the same length and order, which NextType and AskType both rely on.
        /// </summary>
        static readonly string[] TypeKeywords = { "Auto", "Studio", "Deep", "Wide", "Plus", "Twobed" };
        /// <summary>
        /// A null entry stands for Auto (the model chooses); every other entry is a class key
        /// passed to the model and looked up in LayoutModel.ClassLabel.
        /// </summary>
        static readonly string[] TypeValues = { null, "STUDIO", "1BR_DEEP", "1BR_WIDE", "1BR_PLUS", "2BR" };
        /// <summary>
        /// Invariant culture, so numbers are printed with a dot and hex handles are parsed the same
        /// whatever the user's locale.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// DXF group code 0 is the entity type, so the batch selection only accepts lightweight
        /// polylines.
        /// </summary>
        static readonly SelectionFilter PolylineFilter =
            new SelectionFilter(new[] { new TypedValue(0, "LWPOLYLINE") });

        public static string Version
        {
            get { return typeof(Commands).Assembly.GetName().Version.ToString(3); }
        }

        // Every command runs through here: the active document, a clean failure
        // count, and errors turned into one readable line.
        static void Run(Action<Document> body)
        {
            // With no drawing open there is nowhere to write a message, so the command ends
            // silently.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // FailedFills is static and only grows while AcadWriter works, so it has to be reset
            // here or one command's report would include failures left over from an earlier
            // command.
            AcadWriter.FailedFills = 0;
            // Each body does its writes inside a using-block transaction, so when an exception
            // escapes, that transaction is disposed without being committed and its changes are
            // rolled back, which is what "Nothing was changed" relies on.
            try { body(doc); }
            catch (AcadException e)
            {
                // A locked layer gets an extra hint naming the boundary layer and every layer that
                // carries the add-in prefix.
                doc.Editor.WriteMessage(
                    "\nwelmeDor: " + e.ErrorStatus + " (" + e.Message + "). Nothing was changed." +
                    (e.ErrorStatus == ErrorStatus.OnLockedLayer ? " Unlock the boundary and " + Layers.Prefix + "* layers." : ""));
            }
            catch (System.Exception e) { doc.Editor.WriteMessage("\nwelmeDor: " + e.Message + ". Nothing was changed."); }
        }

        // ------------------------------------------------------------- settings

        static string F1(double v) { return v.ToString("0.0", IC); }
        /// <summary>
        /// Fixed two decimals in invariant culture, for example 3.456 becomes "3.46"; F1 does the
        /// same with one decimal.
        /// </summary>
        static string F2(double v) { return v.ToString("0.00", IC); }

        /// <summary>
        /// A null type is Auto; any other value is shown through the model's class label table.
        /// </summary>
        public static string TypeName(string t)
        {
            return t == null ? "Auto (the model decides)" : LayoutModel.ClassLabel[t];
        }

        /// <summary>
        /// A null style means no developer filter.
        /// </summary>
        static string StyleName(string s)
        {
            return s == null ? "all developers" : "developer " + s;
        }

        /// <summary>
        /// Cycles through TypeValues. Array.IndexOf matches the null Auto entry at index 0, so Auto
        /// moves to STUDIO, the last entry 2BR wraps back to Auto because (5 + 1) % 6 is 0, and an
        /// unknown stored value (-1) also lands on Auto.
        /// </summary>
        public static void NextType()
        {
            int i = Array.IndexOf(TypeValues, Settings.Type);
            Settings.Type = TypeValues[(i + 1) % TypeValues.Length];
            Settings.Save();
        }

        /// <summary>
        /// Cycles through null (all developers) followed by the loaded model's developers. An
        /// unknown or removed style gives index -1 and so restarts at null, and the last developer
        /// wraps back to null.
        /// </summary>
        public static void NextStyle()
        {
            var names = new List<string> { null };
            names.AddRange(ModelStore.Get(false).Developers);
            int i = names.IndexOf(Settings.Style);
            Settings.Style = names[(i + 1) % names.Count];
            Settings.Save();
        }

        // The model is dimensionless, so metres must be recovered from the
        // drawing. Use INSUNITS when it is set, otherwise guess from the size
        // (a unit is ~5-10 m; a plan of thousands of units is drawn in mm).
        static double UnitsPerMetre(Database db, Editor ed, double extent, bool canAsk)
        {
            // INSUNITS gives drawing units per metre directly; inches and feet use the exact
            // factors 1 / 0.0254 and 1 / 0.3048.
            switch (db.Insunits)
            {
                case UnitsValue.Millimeters: return 1000;
                case UnitsValue.Centimeters: return 100;
                case UnitsValue.Decimeters: return 10;
                case UnitsValue.Meters: return 1;
                case UnitsValue.Inches: return 39.37007874015748;
                case UnitsValue.Feet: return 3.280839895013123;
                default:
                    // A known size decides without asking: 6500 units across gives 1000
                    // (millimetres), while 6.5 gives 1 (metres).
                    if (extent > 0) return extent > 100 ? 1000 : 1;
                    // With no size to judge from and no prompt allowed, millimetres are assumed.
                    if (!canAsk) return 1000;
                    var opts = new PromptKeywordOptions("\nDrawing units are not set (INSUNITS). Draw in");
                    opts.Keywords.Add("Millimeters");
                    opts.Keywords.Add("Meters");
                    opts.Keywords.Default = "Millimeters";
                    opts.AllowNone = true;
                    var res = ed.GetKeywords(opts);
                    // A cancel returns -1, which callers test with scale <= 0; pressing Enter
                    // (None) falls through and picks millimetres, because only the "Meters"
                    // keyword selects metres.
                    if (res.Status != PromptStatus.OK && res.Status != PromptStatus.None) return -1;
                    bool metres = res.StringResult == "Meters";
                    // The answer is written back to INSUNITS, so later commands take one of the
                    // switch cases above and do not ask again.
                    db.Insunits = metres ? UnitsValue.Meters : UnitsValue.Millimeters;
                    return metres ? 1 : 1000;
            }
        }

        // ------------------------------------------------------------ predict

        public static PlanInfo Info(Prediction p, UnitFrame f)
        {
            // Builds the label placed on the drawing. For W 3.2 and D 8.5 the detail reads "27.2
            // m² · 3.20 x 8.50 m". The option counter appears only when there is more than one
            // alternative and turns the zero-based rank into a 1-based number, so rank 1 of 3
            // shows as "option 2/3".
            var i = new PlanInfo
            {
                Title = LayoutModel.ClassLabel[p.Layout] + (p.Forced ? " (set)" : " " + LayoutModel.Pct(p.Confidence)),
                Detail = F1(p.W * p.D) + " m² · " + F2(p.W) + " x " + F2(p.D) + " m" +
                    (p.Alternatives > 1 ? " · option " + (p.Rank + 1) + "/" + p.Alternatives : "") +
                    (p.Style != null ? " · style " + p.Style : ""),
            };
            // Each warning below is added on its own, so one plan can carry several of them.
            if (p.OutOfRange) i.Warnings.Add("size outside the data");
            if (!p.Solved.Feasible) i.Warnings.Add("rooms below minimum size");
            // GaveWay holds the class that was most likely but could not be fitted.
            if (p.GaveWay != null)
                i.Warnings.Add(LayoutModel.ClassLabel[p.GaveWay] + " does not fit");
            // NoAccess lists the rooms without a door, with the missing entrance first.
            if (!p.AccessOk)
                i.Warnings.Add("NO DOOR TO " + string.Join(", ", NoAccess(p)) + " - size too small for this type");
            // The frame is optional; a non-rectangular frame reports CoreShare as a whole
            // percentage, so 0.874 shows as "87%".
            if (f != null && !f.Rectangular)
                i.Warnings.Add("core only (" + Math.Round(f.CoreShare * 100).ToString(IC) + "%)");
            return i;
        }

        /// <summary>
        /// Returns an empty list when the prediction has no access result. Unreachable rooms are
        /// named through Rooms.Label, and when no link has Kind "entry" the unit itself is put at
        /// the front, for example "UNIT (no entrance), Bedroom".
        /// </summary>
        public static List<string> NoAccess(Prediction p)
        {
            var l = new List<string>();
            if (p.Access == null) return l;
            foreach (string d in p.Access.Unreachable) l.Add(Rooms.Label[d]);
            if (!p.Access.Links.Any(x => x.Kind == "entry")) l.Insert(0, "UNIT (no entrance)");
            return l;
        }

        // ------------------------------------------------------------ links

        static bool IsGenerated(Entity e)
        {
            // The add-in's layer prefix marks generated lines, matched without regard to case.
            return e.Layer.StartsWith(Layers.Prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// What is stored on a planned boundary: the corridor reference point, the mirror flag, the
        /// type (null for Auto) and style (null for any), the name of the group holding the
        /// generated entities, and the layout option rank.
        /// </summary>
        sealed class Link
        {
            public Point3d Corridor;
            public bool Mirror;
            public string Type;
            public string Style;
            public string Group;
            public int Rank;
        }

        /// <summary>
        /// Working record for one boundary while a command runs: its object id, cleaned outline,
        /// analysed frame, prediction, link, elevation, the reason it was skipped (if any), and the
        /// plan-view corridor reference.
        /// </summary>
        sealed class Job
        {
            public ObjectId Id;
            public List<V2> Poly;
            public UnitFrame Frame;
            public Prediction Pred;
            public Link Link;
            public double Z;
            public string Skip;
            public V2 Ref;
        }

        /// <summary>
        /// Reads the xdata written by WriteLink: index 0 is the application name, then corridor
        /// point, mirror, type, group, rank and style. Fewer than seven values or any failed cast
        /// gives null, which every caller treats as a boundary that is not planned; "AUTO" and
        /// "ANY" decode back to null.
        /// </summary>
        static Link ReadLink(Entity e)
        {
            // Only this application's xdata is returned, and the result is null when the entity
            // has none.
            using (var rb = e.GetXDataForApplication("WELMEDOR"))
            {
                if (rb == null) return null;
                var v = rb.AsArray();
                if (v.Length < 7) return null;
                try
                {
                    return new Link
                    {
                        Corridor = (Point3d)v[1].Value,
                        Mirror = Convert.ToInt32(v[2].Value, IC) != 0,
                        Type = (string)v[3].Value == "AUTO" ? null : (string)v[3].Value,
                        Group = (string)v[4].Value,
                        Rank = Convert.ToInt32(v[5].Value, IC),
                        Style = (string)v[6].Value == "ANY" ? null : (string)v[6].Value,
                    };
                }
                catch (System.Exception) { return null; }
            }
        }

        /// <summary>
        /// Writes the values in the order ReadLink expects. Null type, style and group are stored
        /// as "AUTO", "ANY" and "". Rank is clamped into 0..999 to fit a 16-bit value, so a rank of
        /// 1200 is stored as 999. Group code 1011 is a world-space position, so the corridor point
        /// moves, rotates and mirrors along with the boundary.
        /// </summary>
        static void WriteLink(Entity e, Link l)
        {
            using (var rb = new ResultBuffer(
                new TypedValue(1001, "WELMEDOR"),
                new TypedValue(1011, l.Corridor),
                new TypedValue(1070, (short)(l.Mirror ? 1 : 0)),
                new TypedValue(1000, l.Type ?? "AUTO"),
                new TypedValue(1000, l.Group ?? ""),
                new TypedValue(1070, (short)Math.Max(0, Math.Min(999, l.Rank))),
                new TypedValue(1000, l.Style ?? "ANY")))
                e.XData = rb;
        }

        /// <summary>
        /// An xdata buffer holding only the application name removes this application's xdata from
        /// the entity and leaves other applications' data alone; ReadLink then returns null, so the
        /// boundary no longer counts as planned.
        /// </summary>
        static void ClearLink(Entity e)
        {
            using (var rb = new ResultBuffer(new TypedValue(1001, "WELMEDOR")))
                e.XData = rb;
        }

        // ------------------------------------------------------------- groups

        // Only a group named for this boundary is erased, together with its contents.
        static void EraseGroup(Transaction tr, Database db, string name, Handle owner)
        {
            // An empty name is what WriteLink stores when a plan produced no entities, so there is
            // nothing to erase.
            if (string.IsNullOrEmpty(name)) return;
            // The name must carry this boundary's own handle. A copied boundary whose xdata still
            // names the source's group therefore cannot erase the source's plan.
            if (!name.StartsWith("WELMEDOR_" + owner + "_", StringComparison.OrdinalIgnoreCase)) return;
            var gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
            if (!gd.Contains(name)) return;
            ObjectId gid;
            // The dictionary lookup can still fail after Contains, and a failure is treated as "no
            // group".
            try { gid = gd.GetAt(name); }
            catch (AcadException) { return; }
            if (gid.IsNull || gid.IsErased) return;
            // Opened even if erased or on a locked layer, so the check below and the erase are not
            // blocked by layer state.
            var g = tr.GetObject(gid, OpenMode.ForWrite, false, true) as Group;
            if (g == null) return;
            // Every remaining member entity is erased before the group itself; null, invalid or
            // already erased ids are skipped.
            foreach (ObjectId id in g.GetAllEntityIds())
            {
                if (id.IsNull || !id.IsValid || id.IsErased) continue;
                tr.GetObject(id, OpenMode.ForWrite, false, true).Erase();
            }
            g.Erase();
        }

        /// <summary>
        /// Names the group "WELMEDOR_&lt;boundary handle&gt;_&lt;clock ticks in hex&gt;".
        /// ResolveBoundaries splits on '_' and reads the second part back as a hex handle, and the
        /// ticks keep repeated plans of the same boundary from reusing a name.
        /// </summary>
        static string MakeGroup(Transaction tr, Database db, List<ObjectId> ids, Handle owner)
        {
            var gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
            // The owner handle's text is hexadecimal, which is what ResolveBoundaries parses with
            // NumberStyles.HexNumber.
            string name = "WELMEDOR_" + owner + "_" + DateTime.Now.Ticks.ToString("X", IC);
            var g = new Group("welmeDor unit layout", true);
            // The group is added to the dictionary and the transaction before any entities are
            // appended to it.
            gd.SetAt(name, g);
            tr.AddNewlyCreatedDBObject(g, true);
            using (var col = new ObjectIdCollection())
            {
                foreach (ObjectId id in ids) col.Add(id);
                g.Append(col);
            }
            return name;
        }

        // --------------------------------------------------- pick and plan

        static List<V2> Outline(Polyline pl, out string problem)
        {
            // Accepts a polyline that is flagged closed, or an open one with more than three
            // vertices whose last point lies within 1e-6 of its first. In the open case the
            // repeated last point stays in the returned list.
            problem = null;
            if (!pl.Closed && (pl.NumberOfVertices <= 3 ||
                !(pl.GetPoint3dAt(0).DistanceTo(pl.GetPoint3dAt(pl.NumberOfVertices - 1)) < 1e-6)))
            {
                problem = "not closed";
                return null;
            }
            // Only the normal's direction is tested, so a polyline drawn facing +Z or -Z both
            // pass.
            if (!pl.Normal.IsParallelTo(Vector3d.ZAxis))
            {
                problem = "not flat in plan (WCS)";
                return null;
            }
            var pts = new List<V2>();
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                // A bulge on the last vertex of an open polyline is ignored, since no segment
                // follows it there.
                if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9 && (i < pl.NumberOfVertices - 1 || pl.Closed))
                {
                    problem = "has curved edges (use straight edges)";
                    return null;
                }
                Point3d q = pl.GetPoint3dAt(i);
                // Z is dropped; callers read the elevation separately from the first vertex.
                pts.Add(new V2(q.X, q.Y));
            }
            return pts;
        }

        /// <summary>
        /// Larger side of the bounding box, used to guess units: points spanning 6000 by 9000 give
        /// 9000.
        /// </summary>
        static double Extent(IEnumerable<V2> pts)
        {
            var l = pts.ToList();
            return Math.Max(l.Max(p => p.X) - l.Min(p => p.X), l.Max(p => p.Y) - l.Min(p => p.Y));
        }

        // A pick on a generated line stands for the boundary that owns its
        // group; the owner's handle is part of the group's name.
        static List<ObjectId> ResolveBoundaries(Transaction tr, Database db, IEnumerable<ObjectId> picked)
        {
            // The list keeps the order of the picks, and the set stops a boundary from being
            // listed twice when several lines of its plan are picked.
            var list = new List<ObjectId>();
            var seen = new HashSet<ObjectId>();
            foreach (ObjectId id in picked)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                // A polyline counts as a boundary only when it is not on a generated layer and
                // carries a readable Link.
                if (e is Polyline && !IsGenerated(e) && ReadLink(e) != null)
                {
                    if (seen.Add(id)) list.Add(id);
                }
                else if (IsGenerated(e))
                {
                    // A group registers itself as a persistent reactor on each member, which is
                    // how a picked generated line leads back to its group.
                    ObjectIdCollection reactors = e.GetPersistentReactorIds();
                    if (reactors == null) continue;
                    foreach (ObjectId rid in reactors)
                    {
                        var g = tr.GetObject(rid, OpenMode.ForRead, false, true) as Group;
                        if (g == null || g.IsErased) continue;
                        // The group object does not carry its own name here, so the group
                        // dictionary is scanned for the entry whose id matches this reactor.
                        var gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                        string name = null;
                        foreach (DBDictionaryEntry entry in gd)
                        {
                            if (entry.Value == rid) { name = entry.Key; break; }
                        }
                        if (name == null || !name.StartsWith("WELMEDOR_", StringComparison.OrdinalIgnoreCase)) continue;
                        string[] parts = name.Split('_');
                        long h;
                        // parts[1] is the owner handle written by MakeGroup; a name that does not
                        // split into at least three parts or parse as hex is skipped.
                        if (parts.Length < 3 || !long.TryParse(parts[1], NumberStyles.HexNumber, IC, out h)) continue;
                        try
                        {
                            // Looking up an unknown handle throws and is ignored. The owner is not
                            // checked for a Link here; Replan and MAIPLANERASE skip owners whose
                            // ReadLink is null.
                            ObjectId owner = db.GetObjectId(false, new Handle(h), 0);
                            if (!owner.IsNull && !owner.IsErased && seen.Add(owner)) list.Add(owner);
                        }
                        catch (AcadException) { }
                    }
                }
            }
            return list;
        }

        static void Plan(Job j)
        {
            // The frame goes on to AcadWriter, so the drawing follows the link's mirror flag.
            j.Frame.Mirror = j.Link.Mirror;
            // Predicts with frame width and depth plus the link's style, type and rank. Replan
            // copies the returned Rank back into the link, so the stored rank is the option the
            // model actually used.
            j.Pred = ModelStore.Get(false).Predict(j.Frame.W, j.Frame.D, j.Link.Style, j.Link.Type, j.Link.Rank);
        }

        /// <summary>
        /// Rebuilds outline, elevation, corridor reference and frame from the boundary's current
        /// geometry and its stored corridor point, so a stretched boundary is planned at its new
        /// size. On failure the reason is left in j.Skip and false is returned.
        /// </summary>
        static bool Reframe(Job j, Polyline pl, double scale)
        {
            string err;
            List<V2> raw = Outline(pl, out err);
            if (raw == null) { j.Skip = err; return false; }
            // The tolerance is one millimetre in drawing units: 1 unit at scale 1000, 0.001 at
            // scale 1.
            List<V2> poly = Boundary.Clean(raw, 0.001 * scale);
            j.Poly = poly;
            j.Z = pl.GetPoint3dAt(0).Z;
            j.Ref = new V2(j.Link.Corridor.X, j.Link.Corridor.Y);
            // The stored corridor point picks the entrance edge again, so the entrance side
            // follows the corridor point rather than the vertex order.
            int edge = Boundary.CorridorEdge(poly, j.Ref, scale);
            j.Frame = Boundary.Analyse(poly, edge, scale, out err);
            if (j.Frame == null) { j.Skip = err; return false; }
            return true;
        }

        // The old group goes, the new drawing is grouped and linked to the
        // boundary, and the boundary is brought on top of it.
        static void WritePlan(Transaction tr, Database db, BlockTableRecord space, Polyline pl, Job j)
        {
            // The old link is read before WriteLink overwrites it, since it holds the name of the
            // group to erase.
            Link old = ReadLink(pl);
            if (old != null) EraseGroup(tr, db, old.Group, pl.Handle);
            // Layout rectangles, frame size, label text, the furniture setting and access result
            // go into the drawing primitives, which AcadWriter then places using the frame and
            // elevation.
            List<Prim> prims = PlanDrawing.Build(j.Pred.Solved.Rects, j.Frame.W, j.Frame.D,
                Info(j.Pred, j.Frame), Settings.Furniture, j.Pred.Access, null);
            List<ObjectId> ids = AcadWriter.Write(tr, db, space, prims, j.Frame, j.Z);
            // When nothing was written no group is made, and the link stores an empty group name,
            // which EraseGroup later skips.
            j.Link.Group = ids.Count > 0 ? MakeGroup(tr, db, ids, pl.Handle) : null;
            WriteLink(pl, j.Link);
            // Moving the boundary to the top of the space's draw order keeps it drawn above the
            // generated entities.
            var order = (DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);
            using (var col = new ObjectIdCollection())
            {
                col.Add(pl.ObjectId);
                order.MoveToTop(col);
            }
        }

        /// <summary>
        /// Checked before anything is written. On false, callers return without committing, so
        /// nothing is left half written.
        /// </summary>
        static bool LayersOk(Transaction tr, Database db, Editor ed)
        {
            List<string> blocked = AcadWriter.BlockedLayers(tr, db);
            if (blocked.Count == 0) return true;
            ed.WriteMessage("\nLayer(s) " + string.Join(", ", blocked) +
                " are locked or frozen. Unlock/thaw them and run the command again.");
            return false;
        }

        /// <summary>
        /// Prints the full text report for one planned unit after it is committed.
        /// </summary>
        static void Report(Editor ed, Job j)
        {
            Prediction p = j.Pred;
            // Lists the other classes that Others returns for the 0.05 argument, each with its
            // percentage.
            string others = string.Join(", ", p.Others(0.05).Select(kv =>
                LayoutModel.ClassLabel[kv.Key] + " " + LayoutModel.Pct(kv.Value)));
            ed.WriteMessage("\n" + LayoutModel.ClassLabel[p.Layout] +
                (p.Forced ? " (type set by you)" : " (" + LayoutModel.Pct(p.Confidence) + ")") +
                ", " + F2(p.W) + " x " + F2(p.D) + " m" +
                (p.Alternatives > 1 ? ", option " + (p.Rank + 1) + " of " + p.Alternatives + " (MAIPLANNEXT for the next)" : "") +
                (others.Length > 0 ? "; also possible: " + others : "") + ".");
            ed.WriteMessage("\nRooms: " + PlanDrawing.Schedule(p.Solved.Rects) + ".");
            foreach (string note in j.Frame.Notes) ed.WriteMessage("\nNote: " + note + ".");
            if (p.OutOfRange)
                ed.WriteMessage("\nWarning: no unit in the model's data is close to this size; treat the layout as a rough start.");
            if (!p.Solved.Feasible)
                ed.WriteMessage("\nWarning: the boundary is too small for this layout; some rooms are below minimum size (" +
                    string.Join("; ", p.Solved.Violations) + ").");
            if (p.GaveWay != null)
                ed.WriteMessage("\nNote: the most likely type, " + LayoutModel.ClassLabel[p.GaveWay] + " (" +
                    LayoutModel.Pct(p.Probs[p.GaveWay]) +
                    "), has no layout whose rooms can all be entered at this size; the next most likely type that works is shown.");
            // A missing door is reported as a warning, and only when every room has access is the
            // number of moved doors reported instead.
            if (!p.AccessOk)
                ed.WriteMessage("\nWarning: at this size no " + LayoutModel.ClassLabel[p.Layout] +
                    " layout leaves room for every door. No access to: " + string.Join(", ", NoAccess(p)).ToLowerInvariant() +
                    " (outlined in orange). Choose another unit type or enlarge the boundary.");
            else if (p.Access != null && p.Access.Repaired > 0)
                ed.WriteMessage("\nNote: " + p.Access.Repaired +
                    " door(s) moved from where the source plan had them, because that wall is too short at this size.");
            if (AcadWriter.FailedFills > 0)
                ed.WriteMessage("\n" + AcadWriter.FailedFills + " fill(s) could not be built.");
        }

        /// <summary>
        /// Only Type and Style are handled; any other keyword is ignored.
        /// </summary>
        static void HandleOption(Editor ed, string kw)
        {
            if (kw == "Type") { AskType(ed); return; }
            if (kw == "Style") AskStyle(ed);
        }

        static bool AskType(Editor ed)
        {
            var opts = new PromptKeywordOptions("\nUnit type");
            foreach (string k in TypeKeywords) opts.Keywords.Add(k);
            // The current setting is offered as the default keyword; an unknown one offers Auto,
            // as in NextType.
            opts.Keywords.Default = TypeKeywords[Math.Max(0, Array.IndexOf(TypeValues, Settings.Type))];
            opts.AllowNone = true;
            var res = ed.GetKeywords(opts);
            // Anything other than OK leaves the saved type unchanged and returns false, which
            // MAIPLANTYPE treats as a cancel.
            if (res.Status != PromptStatus.OK) return false;
            // Maps the chosen keyword back through the parallel arrays, so "Twobed" at index 5
            // becomes "2BR".
            Settings.Type = TypeValues[Array.IndexOf(TypeKeywords, res.StringResult)];
            Settings.Save();
            ed.WriteMessage("\nUnit type: " + TypeName(Settings.Type));
            return true;
        }

        /// <summary>
        /// Offers "All" plus one "Dev" keyword per developer in the loaded model. Substring(3)
        /// strips the "Dev" prefix again, so "DevA" is saved as style "A".
        /// </summary>
        static bool AskStyle(Editor ed)
        {
            LayoutModel model = ModelStore.Get(false);
            var opts = new PromptKeywordOptions("\nLayout style");
            opts.Keywords.Add("All");
            foreach (string d in model.Developers) opts.Keywords.Add("Dev" + d);
            opts.Keywords.Default = Settings.Style == null ? "All" : "Dev" + Settings.Style;
            opts.AllowNone = true;
            var res = ed.GetKeywords(opts);
            if (res.Status != PromptStatus.OK) return false;
            Settings.Style = res.StringResult == "All" ? null : res.StringResult.Substring(3);
            Settings.Save();
            ed.WriteMessage("\nLayout style: " + StyleName(Settings.Style));
            return true;
        }

        // ------------------------------------------------------------ commands

        [CommandMethod("MAIPLAN", CommandFlags.Modal)]
        public void MaiPlan()
        {
            // Routed through Run so errors are reported and the fill-failure count is reset.
            Run(MaiPlanCore);
        }

        static void MaiPlanCore(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Loads the model up front so that a load error is shown before any prompt.
            ModelStore.Get(false);
            if (ModelStore.LastError != null) ed.WriteMessage("\n" + ModelStore.LastError);
            ed.WriteMessage("\nUnit type: " + TypeName(Settings.Type) + ". Style: " + StyleName(Settings.Style) + ".");
            PromptPointResult res;
            // Type and Style keywords change the saved settings and the prompt is repeated;
            // Boundary switches to planning an existing polyline and ends this command afterwards.
            while (true)
            {
                var opts = new PromptPointOptions("\nFirst corner on the corridor (entrance) side");
                opts.Keywords.Add("Boundary");
                opts.Keywords.Add("Type");
                opts.Keywords.Add("Style");
                opts.AppendKeywordsToMessage = true;
                res = ed.GetPoint(opts);
                if (res.Status != PromptStatus.Keyword) break;
                if (res.StringResult == "Boundary") { PlanExisting(doc); return; }
                HandleOption(ed, res.StringResult);
            }
            if (res.Status != PromptStatus.OK) return;
            // The point is returned in UCS and converted to world coordinates, where all geometry
            // is built.
            Point3d corner = res.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // With no size known yet, an unset INSUNITS makes the user choose the units here.
            double scale = UnitsPerMetre(db, ed, 0, true);
            if (scale <= 0) return;
            CoordinateSystem3d ucs = ed.CurrentUserCoordinateSystem.CoordinateSystem3d;
            // The UCS X axis is flattened into the world plan to give the unit's width direction,
            // falling back to world X when it points straight up. Across is Z × along, a quarter
            // turn anticlockwise, so along (1,0,0) gives across (0,1,0).
            var along = new Vector3d(ucs.Xaxis.X, ucs.Xaxis.Y, 0);
            if (along.Length < 1e-9) along = Vector3d.XAxis;
            along = along.GetNormal();
            Vector3d across = Vector3d.ZAxis.CrossProduct(along);
            var jig = new PlanJig(corner, along, across, scale);
            PromptResult drag;
            // Each jig keyword ends the drag, echoes the changed state, and starts the drag again;
            // the loop ends on a point or a cancel.
            while (true)
            {
                drag = ed.Drag(jig);
                if (drag.Status != PromptStatus.Keyword && !jig.KeywordHit) break;
                jig.KeywordHit = false;
                string what = jig.LastKeyword == "Next"
                    ? "option " + (jig.Plan != null ? (jig.Plan.Rank + 1) + " of " + jig.Plan.Alternatives : "next")
                    : jig.LastKeyword == "Flip" ? (jig.Flip ? "mirrored" : "not mirrored")
                    : jig.LastKeyword == "Type" ? "unit type: " + TypeName(Settings.Type)
                    : "style: " + StyleName(Settings.Style);
                ed.WriteMessage("\n" + what);
            }
            if (drag.Status != PromptStatus.OK) return;
            // With no frame the jig either recorded a problem or the rectangle stayed below its
            // minimum size.
            if (jig.Frame == null)
            {
                ed.WriteMessage("\n" + (jig.Problem != null
                    ? "Cannot plan: " + jig.Problem + "."
                    : "The boundary is too small (under 1.5 m a side)."));
                return;
            }
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Tables are ensured before the layer check, so the check sees the layers the
                // writer will use.
                AcadWriter.EnsureTables(tr, db);
                if (!LayersOk(tr, db, ed)) return;
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // The dragged polygon becomes a real closed boundary with straight edges at the
                // corner's elevation, so it can be re-planned later like any picked boundary.
                var pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                for (int i = 0; i < jig.Polygon.Count; i++)
                    pl.AddVertexAt(i, new Point2d(jig.Polygon[i].X, jig.Polygon[i].Y), 0, 0, 0);
                pl.Closed = true;
                pl.Elevation = corner.Z;
                space.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // Reuses the jig's frame and prediction instead of predicting again, so what is
                // committed matches what was previewed; the rank stored is the one the jig showed.
                var j = new Job
                {
                    Id = pl.ObjectId,
                    Poly = jig.Polygon,
                    Frame = jig.Frame,
                    Pred = jig.Plan,
                    Z = corner.Z,
                    Ref = jig.CorridorRef,
                    Link = new Link
                    {
                        Corridor = new Point3d(jig.CorridorRef.X, jig.CorridorRef.Y, corner.Z),
                        Mirror = jig.Flip,
                        Type = Settings.Type,
                        Style = Settings.Style,
                        Rank = jig.Plan.Rank,
                    },
                };
                // The boundary has just been created, so ReadLink finds no old group and WritePlan
                // only writes.
                WritePlan(tr, db, space, pl, j);
                tr.Commit();
                // Reported after the commit, so the message describes what was actually saved.
                Report(ed, j);
            }
        }

        /// <summary>
        /// Plans one picked polyline. It is read-only until the prediction is made and is opened
        /// for write only just before writing.
        /// </summary>
        static void PlanExisting(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            var po = new PromptEntityOptions("\nSelect a closed unit boundary");
            po.SetRejectMessage("\nOnly a closed polyline can be used.");
            po.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult pr = ed.GetEntity(po);
            if (pr.Status != PromptStatus.OK) return;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(pr.ObjectId, OpenMode.ForRead);
                // Generated lines are polylines too, so they are turned away here with a hint
                // instead of being planned as boundaries.
                if (IsGenerated(pl))
                {
                    ed.WriteMessage("\nThat line is part of a generated plan (layer " + pl.Layer + "). Pick the unit boundary itself.");
                    return;
                }
                string err;
                List<V2> raw = Outline(pl, out err);
                if (raw == null) { ed.WriteMessage("\nThe boundary is " + err + "."); return; }
                // Without a prompt, an unset INSUNITS is guessed from the boundary's size.
                double scale = UnitsPerMetre(db, ed, Extent(raw), false);
                List<V2> poly = Boundary.Clean(raw, 0.001 * scale);
                PromptPointResult cr = ed.GetPoint(new PromptPointOptions("\nPick a point in the corridor, in front of the entrance side"));
                if (cr.Status != PromptStatus.OK) return;
                Point3d cp = cr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                var reference = new V2(cp.X, cp.Y);
                int edge = Boundary.CorridorEdge(poly, reference, scale);
                UnitFrame frame = Boundary.Analyse(poly, edge, scale, out err);
                if (frame == null) { ed.WriteMessage("\nCannot plan this boundary: " + err + "."); return; }
                AcadWriter.EnsureTables(tr, db);
                if (!LayersOk(tr, db, ed)) return;
                // The previous link supplies only the mirror flag; type and style come from the
                // current settings and the rank restarts at 0. The previous group itself is erased
                // in WritePlan.
                Link old = ReadLink(pl);
                var j = new Job
                {
                    Id = pl.ObjectId,
                    Poly = poly,
                    Frame = frame,
                    Z = pl.GetPoint3dAt(0).Z,
                    Ref = reference,
                    Link = new Link
                    {
                        Corridor = new Point3d(reference.X, reference.Y, cp.Z),
                        Mirror = old != null && old.Mirror,
                        Type = Settings.Type,
                        Style = Settings.Style,
                        Rank = 0,
                    },
                };
                Plan(j);
                // Reopened for write, even on a locked layer, because WritePlan writes xdata on
                // the boundary.
                pl = (Polyline)tr.GetObject(pr.ObjectId, OpenMode.ForWrite, false, true);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                WritePlan(tr, db, space, pl, j);
                tr.Commit();
                Report(ed, j);
            }
        }

        [CommandMethod("MAIPLANBATCH", CommandFlags.Modal)]
        public void MaiPlanBatch()
        {
            Run(MaiPlanBatchCore);
        }

        /// <summary>
        /// Plans many selected boundaries in one transaction, choosing the corridor side for each
        /// and optionally mirroring neighbours in pairs.
        /// </summary>
        static void MaiPlanBatchCore(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            ModelStore.Get(false);
            if (ModelStore.LastError != null) ed.WriteMessage("\n" + ModelStore.LastError);
            // The corridor mode is local to this run and starts at Auto, while the pairing flag is
            // saved in Settings.
            string corridor = "Auto";
            while (true)
            {
                ed.WriteMessage("\nMass plan - corridor: " + corridor + ", pairing: " + (Settings.Pairing ? "on" : "off") +
                    ", type: " + TypeName(Settings.Type) + ", style: " + StyleName(Settings.Style) + ".");
                var opts = new PromptKeywordOptions("\nPress Enter to select boundaries, or change");
                opts.Keywords.Add("Corridor");
                opts.Keywords.Add("Pairing");
                opts.Keywords.Add("Type");
                opts.Keywords.Add("Style");
                opts.AllowNone = true;
                PromptResult res = ed.GetKeywords(opts);
                // Enter leaves the options loop and goes on to selection; a cancel ends the
                // command.
                if (res.Status == PromptStatus.None) break;
                if (res.Status != PromptStatus.OK) return;
                if (res.StringResult == "Corridor")
                {
                    var co = new PromptKeywordOptions("\nFind the corridor");
                    co.Keywords.Add("Auto");
                    co.Keywords.Add("Point");
                    co.Keywords.Add("Line");
                    co.Keywords.Default = corridor;
                    co.AllowNone = true;
                    PromptResult cr = ed.GetKeywords(co);
                    if (cr.Status == PromptStatus.OK) corridor = cr.StringResult;
                }
                else if (res.StringResult == "Pairing")
                {
                    Settings.Pairing = !Settings.Pairing;
                    Settings.Save();
                }
                else HandleOption(ed, res.StringResult);
            }
            var sel = ed.GetSelection(
                new PromptSelectionOptions { MessageForAdding = "\nSelect closed unit boundaries (polylines)" },
                PolylineFilter);
            if (sel.Status != PromptStatus.OK) return;
            var jobs = new List<Job>();
            var skipped = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject so in sel.Value)
                {
                    var pl = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Polyline;
                    // Non-polylines and generated lines are dropped silently, while open or curved
                    // boundaries are listed as skipped with their handle.
                    if (pl == null || IsGenerated(pl)) continue;
                    string err;
                    List<V2> pts = Outline(pl, out err);
                    if (pts == null) skipped.Add(pl.Handle + ": " + err);
                    else jobs.Add(new Job { Id = so.ObjectId, Poly = pts, Z = pl.GetPoint3dAt(0).Z });
                }
                if (jobs.Count == 0)
                {
                    ed.WriteMessage("\nNo usable closed boundaries selected." +
                        (skipped.Count > 0 ? " Skipped: " + string.Join("; ", skipped) : ""));
                    return;
                }
                // One scale is used for every unit, guessed from the largest extent when INSUNITS
                // is unset.
                double scale = UnitsPerMetre(db, ed, jobs.Max(j => Extent(j.Poly)), false);
                foreach (Job job in jobs) job.Poly = Boundary.Clean(job.Poly, 0.001 * scale);
                V2[] refs = null;
                // polys keeps the order of jobs, so refs[i] belongs to jobs[i] in the loop below.
                List<IList<V2>> polys = jobs.Select(j => (IList<V2>)j.Poly).ToList();
                // In Line mode each unit's corridor reference is the point on the picked line or
                // polyline nearest to the unit's centroid; a closed polyline gets its first point
                // added again at the end so its closing segment is included.
                if (corridor == "Line")
                {
                    var lo = new PromptEntityOptions("\nSelect the corridor line (line or polyline along the corridor)");
                    lo.SetRejectMessage("\nPick a line or polyline.");
                    lo.AddAllowedClass(typeof(Line), true);
                    lo.AddAllowedClass(typeof(Polyline), true);
                    PromptEntityResult lr = ed.GetEntity(lo);
                    if (lr.Status != PromptStatus.OK) return;
                    DBObject obj = tr.GetObject(lr.ObjectId, OpenMode.ForRead);
                    var linePts = new List<V2>();
                    var line = obj as Line;
                    if (line != null)
                    {
                        linePts.Add(new V2(line.StartPoint.X, line.StartPoint.Y));
                        linePts.Add(new V2(line.EndPoint.X, line.EndPoint.Y));
                    }
                    else
                    {
                        var path = (Polyline)obj;
                        for (int i = 0; i < path.NumberOfVertices; i++)
                        {
                            Point3d v = path.GetPoint3dAt(i);
                            linePts.Add(new V2(v.X, v.Y));
                        }
                        if (path.Closed) linePts.Add(linePts[0]);
                    }
                    refs = jobs.Select(j => Batch.ClosestOnPolyline(linePts, Boundary.Centroid(j.Poly))).ToArray();
                }
                else
                {
                    // Auto first tries without a point; a null result means the side could not be
                    // decided, and the user is asked for a point, which Point mode always does.
                    if (corridor == "Auto") refs = Batch.CorridorReferences(polys, null);
                    if (refs == null)
                    {
                        PromptPointResult pr = ed.GetPoint(new PromptPointOptions(corridor == "Auto"
                            ? "\nThe units form one row, so the corridor could be on either side. Pick a point in the corridor"
                            : "\nPick a point in the corridor"));
                        if (pr.Status != PromptStatus.OK) return;
                        Point3d cp = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                        refs = Batch.CorridorReferences(polys, new V2(cp.X, cp.Y));
                    }
                }
                var ok = new List<Job>();
                for (int i = 0; i < jobs.Count; i++)
                {
                    Job job = jobs[i];
                    job.Ref = refs[i];
                    string err;
                    int edge = Boundary.CorridorEdge(job.Poly, job.Ref, scale);
                    job.Frame = Boundary.Analyse(job.Poly, edge, scale, out err);
                    // A boundary whose frame cannot be built is listed with its handle and left
                    // out of the plan.
                    if (job.Frame == null)
                    {
                        var pl = (Polyline)tr.GetObject(job.Id, OpenMode.ForRead);
                        skipped.Add(pl.Handle + ": " + err);
                        continue;
                    }
                    // A new link starts unmirrored with no group; pairing may set the mirror
                    // below, and WritePlan fills in the group.
                    job.Link = new Link
                    {
                        Corridor = new Point3d(job.Ref.X, job.Ref.Y, job.Z),
                        Type = Settings.Type,
                        Style = Settings.Style,
                        Rank = 0,
                    };
                    job.Pred = ModelStore.Get(false).Predict(job.Frame.W, job.Frame.D, job.Link.Style, job.Link.Type, 0);
                    ok.Add(job);
                }
                int rows = 0;
                // Rows groups the frames into rows using the 0.35 argument. For each row, the wet
                // side of each unit's layout goes to PairMirrors, whose flags are applied by
                // position; row entries are indexes into ok.
                if (Settings.Pairing)
                {
                    List<List<int>> rowList = Batch.Rows(ok.Select(j => j.Frame).ToList(), 0.35);
                    rows = rowList.Count;
                    foreach (List<int> row in rowList)
                    {
                        bool[] mirror = Batch.PairMirrors(row.Select(x => Batch.WetSide(ok[x].Pred.Solved.Rects, ok[x].Pred.W)).ToList());
                        for (int k = 0; k < row.Count; k++) ok[row[k]].Link.Mirror = mirror[k];
                    }
                }
                // Every frame takes its link's mirror flag, so without pairing all units are drawn
                // unmirrored.
                foreach (Job job in ok) job.Frame.Mirror = job.Link.Mirror;
                AcadWriter.EnsureTables(tr, db);
                if (!LayersOk(tr, db, ed)) return;
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                using (var meter = new ProgressMeter())
                {
                    meter.Start("welmeDor: planning " + ok.Count + " units");
                    meter.SetLimit(ok.Count);
                    foreach (Job job in ok)
                    {
                        var pl = (Polyline)tr.GetObject(job.Id, OpenMode.ForWrite, false, true);
                        WritePlan(tr, db, space, pl, job);
                        meter.MeterProgress();
                    }
                    meter.Stop();
                }
                // One commit for the whole batch, so a single undo removes every plan written
                // here.
                tr.Commit();
                ed.WriteMessage("\nwelmeDor planned " + ok.Count + " unit(s)" +
                    (Settings.Pairing ? " in " + rows + " row(s), neighbours mirrored so bathrooms share walls" : "") + ":");
                // Totals per layout class, ordered by the class's position in LayoutModel.Classes,
                // with summed areas to one decimal.
                foreach (var grp in ok.GroupBy(j => j.Pred.Layout).OrderBy(x => Array.IndexOf(LayoutModel.Classes, x.Key)))
                {
                    ed.WriteMessage("\n  " + LayoutModel.ClassLabel[grp.Key] + ": " + grp.Count() + " (" +
                        F1(grp.Sum(j => j.Pred.W * j.Pred.D)) + " m²)");
                }
                // Only predicted units count as unsure; a type set by the user is never counted,
                // whatever its confidence.
                int unsure = ok.Count(j => j.Pred.Confidence < 0.5 && !j.Pred.Forced);
                int unseen = ok.Count(j => j.Pred.OutOfRange);
                int tooSmall = ok.Count(j => !j.Pred.Solved.Feasible);
                int shaped = ok.Count(j => !j.Frame.Rectangular);
                int noDoor = ok.Count(j => !j.Pred.AccessOk);
                if (unsure > 0)
                    ed.WriteMessage("\n  " + unsure + " unit(s) below 50% confidence: check the type (MAIPLANTYPE) or try MAIPLANNEXT.");
                if (unseen > 0)
                    ed.WriteMessage("\n  " + unseen + " unit(s) are a size the model has not seen (marked on the drawing).");
                if (tooSmall > 0)
                    ed.WriteMessage("\n  " + tooSmall + " unit(s) too small for their layout (marked).");
                if (noDoor > 0)
                    ed.WriteMessage("\n  WARNING: " + noDoor + " unit(s) have a room without a door at this size (outlined in orange): change their type or size.");
                if (shaped > 0)
                    ed.WriteMessage("\n  " + shaped + " non-rectangular boundary(ies): the largest rectangle on the corridor side was planned.");
                foreach (string s in skipped) ed.WriteMessage("\n  skipped " + s);
                if (AcadWriter.FailedFills > 0)
                    ed.WriteMessage("\n  " + AcadWriter.FailedFills + " fill(s) could not be built.");
                ed.WriteMessage("\nOne U undoes the whole batch.");
            }
        }

        /// <summary>
        /// Resolves a selection to planned boundaries, picked directly or through their generated
        /// lines. When enterForAll is set, an empty answer (None or Error) selects every planned
        /// boundary in the current space; otherwise it gives an empty list.
        /// </summary>
        static List<ObjectId> PickPlanned(Editor ed, Transaction tr, Database db, string msg, bool enterForAll)
        {
            var res = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = msg });
            if (res.Status == PromptStatus.OK) return ResolveBoundaries(tr, db, res.Value.GetObjectIds());
            if (enterForAll && (res.Status == PromptStatus.None || res.Status == PromptStatus.Error))
                return AllPlanned(tr, db);
            return new List<ObjectId>();
        }

        /// <summary>
        /// Scans only the current space and keeps polylines that are not generated and carry a
        /// readable Link.
        /// </summary>
        static List<ObjectId> AllPlanned(Transaction tr, Database db)
        {
            var list = new List<ObjectId>();
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
            {
                if (id.IsErased) continue;
                var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                if (pl != null && !IsGenerated(pl) && ReadLink(pl) != null) list.Add(id);
            }
            return list;
        }

        /// <summary>
        /// Re-plans each boundary from its stored link after applying change to it. When the
        /// outline cannot be read the scale falls back to 1000, and Reframe then records why.
        /// Skipped boundaries do not stop the commit; one successful unit gets the full report,
        /// otherwise only a count is printed.
        /// </summary>
        static void Replan(Document doc, Transaction tr, List<ObjectId> ids, Action<Link> change, string verb)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            AcadWriter.EnsureTables(tr, db);
            if (!LayersOk(tr, db, ed)) return;
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            int done = 0;
            var skipped = new List<string>();
            Job last = null;
            foreach (ObjectId id in ids)
            {
                var pl = (Polyline)tr.GetObject(id, OpenMode.ForWrite, false, true);
                Link link = ReadLink(pl);
                if (link == null) continue;
                var j = new Job { Id = id, Link = link };
                string err;
                List<V2> pts = Outline(pl, out err);
                // The scale is guessed per boundary from its own size when INSUNITS is unset.
                double scale = pts == null ? 1000 : UnitsPerMetre(db, ed, Extent(pts), false);
                if (!Reframe(j, pl, scale))
                {
                    skipped.Add(pl.Handle + ": " + j.Skip);
                    continue;
                }
                // The change is applied to the same Link object held by j, so Plan and WritePlan
                // see it.
                if (change != null) change(link);
                Plan(j);
                // For example, when NEXT raises the rank from 2 to 3, the link stores whatever
                // rank the prediction returns.
                link.Rank = j.Pred.Rank;
                WritePlan(tr, db, space, pl, j);
                done++;
                last = j;
            }
            tr.Commit();
            if (done == 1 && last != null) Report(ed, last);
            else ed.WriteMessage("\nwelmeDor " + verb + " " + done + " unit(s).");
            foreach (string s in skipped) ed.WriteMessage("\n  skipped " + s);
        }

        [CommandMethod("MAIPLANNEXT", CommandFlags.UsePickSet)]
        public void MaiPlanNext()
        {
            Run(doc =>
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ids = PickPlanned(doc.Editor, tr, doc.Database, "\nSelect planned units for their next layout option", false);
                    if (ids.Count == 0)
                    {
                        doc.Editor.WriteMessage("\nNo planned units selected.");
                        return;
                    }
                    // Each selected unit moves one option on from its own stored rank.
                    Replan(doc, tr, ids, l => { l.Rank++; }, "moved to the next option for");
                }
            });
        }

        [CommandMethod("MAIPLANFLIP", CommandFlags.UsePickSet)]
        public void MaiPlanFlip()
        {
            Run(doc =>
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ids = PickPlanned(doc.Editor, tr, doc.Database, "\nSelect planned units to mirror", false);
                    if (ids.Count == 0)
                    {
                        doc.Editor.WriteMessage("\nNo planned units selected.");
                        return;
                    }
                    // Toggles each unit on its own, so units that were mixed stay mixed.
                    Replan(doc, tr, ids, l => { l.Mirror = !l.Mirror; }, "mirrored");
                }
            });
        }

        [CommandMethod("MAIPLANUPDATE", CommandFlags.Modal)]
        public void MaiPlanUpdate()
        {
            Run(doc =>
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ids = AllPlanned(tr, doc.Database);
                    if (ids.Count == 0)
                    {
                        doc.Editor.WriteMessage("\nThere are no planned units in this space.");
                        return;
                    }
                    // No change to the links: every planned unit in the space is redrawn from its
                    // current geometry, with the current model and furniture setting.
                    Replan(doc, tr, ids, null, "re-planned");
                }
            });
        }

        [CommandMethod("MAIPLANTYPE", CommandFlags.UsePickSet)]
        public void MaiPlanType()
        {
            Run(doc =>
            {
                Editor ed = doc.Editor;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The selection comes first and the type prompt second. A cancelled prompt
                    // returns without committing, so nothing changes.
                    var ids = PickPlanned(ed, tr, doc.Database, "\nSelect planned units to change, or press Enter to set the type for new plans", false);
                    if (!AskType(ed)) return;
                    if (ids.Count == 0)
                    {
                        // Nothing is selected, so only the saved type changed and the transaction
                        // is simply ended.
                        tr.Commit();
                        return;
                    }
                    string t = Settings.Type;
                    // The rank goes back to 0 because it counts options within the previous type.
                    Replan(doc, tr, ids, l => { l.Type = t; l.Rank = 0; }, "changed the type of");
                }
            });
        }

        [CommandMethod("MAIPLANSTYLE", CommandFlags.UsePickSet)]
        public void MaiPlanStyle()
        {
            Run(doc =>
            {
                Editor ed = doc.Editor;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ids = PickPlanned(ed, tr, doc.Database, "\nSelect planned units to change, or press Enter to set the style for new plans", false);
                    if (!AskStyle(ed)) return;
                    if (ids.Count == 0)
                    {
                        tr.Commit();
                        return;
                    }
                    string s = Settings.Style;
                    // As with type, the new style starts again from the first option.
                    Replan(doc, tr, ids, l => { l.Style = s; l.Rank = 0; }, "changed the style of");
                }
            });
        }

        [CommandMethod("MAIPLANERASE", CommandFlags.UsePickSet)]
        public void MaiPlanErase()
        {
            Run(doc =>
            {
                Editor ed = doc.Editor;
                Database db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Enter clears every planned unit in the current space.
                    var ids = PickPlanned(ed, tr, db, "\nSelect planned units to clear, or press Enter for all", true);
                    int n = 0;
                    foreach (ObjectId id in ids)
                    {
                        var pl = (Polyline)tr.GetObject(id, OpenMode.ForWrite, false, true);
                        Link link = ReadLink(pl);
                        if (link == null) continue;
                        // The group and its entities go, and the link is cleared, so the boundary
                        // stays in place but no longer counts as planned.
                        EraseGroup(tr, db, link.Group, pl.Handle);
                        ClearLink(pl);
                        n++;
                    }
                    tr.Commit();
                    ed.WriteMessage("\nRemoved " + n + " generated plan(s); the boundaries are kept.");
                }
            });
        }

        [CommandMethod("MAIPLANFURNITURE", CommandFlags.Modal)]
        public void MaiPlanFurniture()
        {
            Run(doc =>
            {
                // Only changes the saved setting; existing plans keep their furniture until they
                // are re-planned.
                Settings.Furniture = !Settings.Furniture;
                Settings.Save();
                doc.Editor.WriteMessage("\nFurniture is " + (Settings.Furniture ? "on" : "off") +
                    " for new plans. MAIPLANUPDATE redraws existing ones.");
            });
        }

        [CommandMethod("MAIPLANMODEL", CommandFlags.Modal)]
        public void MaiPlanModel()
        {
            Run(doc =>
            {
                Editor ed = doc.Editor;
                LayoutModel model = ModelStore.Get(false);
                // A null hash becomes empty, and the substring is limited to the hash length, so a
                // short hash prints whole.
                string hash = model.DataHash ?? "";
                ed.WriteMessage("\nwelmeDor " + Version + "\nActive model: " + model.Source +
                    "\n  " + model.Describe() + "\n  data fingerprint " + hash.Substring(0, Math.Min(12, hash.Length)));
                foreach (string k in model.Present)
                {
                    // The two values are printed as the lower and upper area of this class.
                    double[] range = model.AreaRange(k);
                    ed.WriteMessage("\n  " + LayoutModel.ClassLabel[k] + ": " +
                        model.Cases.Count(c => c.Layout == k) + " units, " +
                        model.Cases.Where(c => c.Layout == k).Select(c => c.Sig).Distinct().Count() + " layouts, " +
                        F1(range[0]) + "-" + F1(range[1]) + " m²");
                }
                if (ModelStore.LastError != null) ed.WriteMessage("\n" + ModelStore.LastError);
                var opts = new PromptKeywordOptions("\nModel");
                opts.Keywords.Add("Load");
                opts.Keywords.Add("Builtin");
                opts.Keywords.Add("Done");
                opts.Keywords.Default = "Done";
                opts.AllowNone = true;
                PromptResult res = ed.GetKeywords(opts);
                // Enter, a cancel or Done ends the command without touching the model.
                if (res.Status != PromptStatus.OK || res.StringResult == "Done") return;
                if (res.StringResult == "Builtin")
                {
                    ModelStore.UseBuiltIn();
                    ed.WriteMessage("\nUsing the built-in model. MAIPLANUPDATE re-plans existing units with it.");
                    return;
                }
                var fo = new PromptOpenFileOptions("Choose a welmeDor model")
                {
                    Filter = "welmeDor model (*.json;*.gz)|*.json;*.gz",
                };
                PromptFileNameResult fr = ed.GetFileNameForOpen(fo);
                if (fr.Status != PromptStatus.OK) return;
                try
                {
                    // Any exception from ModelStore.Use is caught and reported, and the command
                    // ends.
                    ModelStore.Use(fr.StringResult);
                    ed.WriteMessage("\nLoaded " + fr.StringResult + ": " + ModelStore.Get(false).Describe() +
                        ". MAIPLANUPDATE re-plans existing units with it.");
                }
                catch (System.Exception e)
                {
                    ed.WriteMessage("\nThat file was not loaded (" + e.Message + "). The previous model stays active.");
                }
            });
        }

        [CommandMethod("MAIPLANHELP", CommandFlags.Modal)]
        public void MaiPlanHelp()
        {
            Run(doc =>
            {
                // The help page is looked for one folder above the folder holding this assembly.
                string readme = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(Commands).Assembly.Location), "..", "README.html"));
                if (System.IO.File.Exists(readme))
                {
                    try
                    {
                        // Opens the page with the shell's default program; if that fails, the text
                        // list below is printed instead.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(readme) { UseShellExecute = true });
                        return;
                    }
                    catch (System.Exception) { }
                }
                // Fallback summary of every command when the help page is missing or cannot be
                // opened.
                doc.Editor.WriteMessage("\nwelmeDor " + Version +
                    "\n  MAIPLAN          drag a unit (first corner on the corridor side) or pick a Boundary" +
                    "\n  MAIPLANBATCH     plan many closed boundaries at once" +
                    "\n  MAIPLANNEXT      next layout option     MAIPLANFLIP   mirror" +
                    "\n  MAIPLANTYPE      unit type               MAIPLANSTYLE  developer style" +
                    "\n  MAIPLANUPDATE    re-plan after stretching MAIPLANERASE  remove plans" +
                    "\n  MAIPLANFURNITURE furniture on/off        MAIPLANMODEL  model info / custom model");
            });
        }
    }
}
