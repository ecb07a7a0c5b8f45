/*
 * Drives the point drag of a DrawJig. Each cursor move reaches Sampler, which stores the point and
 * calls Update. Update builds a rectangle from the fixed corner along two directions, runs it
 * through Boundary to get a UnitFrame, asks the cached model for the plan at the current rank and
 * builds its primitives. WorldDraw then shows the rectangle and the line work of those primitives.
 * Keywords change the rank, the mirroring, the type or the style and rerun Update on the last
 * point. The public fields carry the outcome of the latest Update to the calling command.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using WelmeDor.Core;

namespace WelmeDor.Acad
{
    // MAIPLAN's live preview: the dragged point spans the unit from its first corner
    // on the corridor side, and the plan is predicted again as it moves.
    public sealed class PlanJig : DrawJig
    {
        readonly Point3d corner;
        /// <summary>
        /// Update reads widths as dot products with these vectors. They must be unit vectors at
        /// right angles for the four points to form a rectangle with sides |w| and |d|.
        /// </summary>
        readonly Vector3d along, across;
        /// <summary>
        /// This is drawing units per plan metre: the tolerance and the half-metre corridor offset
        /// are both multiplied by it.
        /// </summary>
        readonly double scale;
        Point3d last;
        /// <summary>
        /// This stays false until the first point arrives. Keywords pressed before that change
        /// state but produce no preview.
        /// </summary>
        bool dragged;
        /// <summary>
        /// The rank picks one of the model's ranked predictions. Update copies back the rank
        /// Predict reports, so a rank Predict adjusts is what the next Next increments.
        /// </summary>
        int rank;
        List<Prim> preview;

        public bool KeywordHit, Flip;
        public string LastKeyword, Problem;
        public Prediction Plan;
        public UnitFrame Frame;
        public List<V2> Polygon;
        public V2 CorridorRef;

        public PlanJig(Point3d corner, Vector3d along, Vector3d across, double scale)
        {
            this.corner = corner;
            this.along = along;
            this.across = across;
            this.scale = scale;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var opts = new JigPromptPointOptions("\nOpposite corner on the facade side");
            opts.Keywords.Add("Next");
            opts.Keywords.Add("Flip");
            opts.Keywords.Add("Type");
            opts.Keywords.Add("Style");
            opts.AppendKeywordsToMessage = true;
            opts.UserInputControls = UserInputControls.Accept3dCoordinates;
            opts.BasePoint = corner;
            opts.UseBasePoint = true;
            PromptPointResult res = prompts.AcquirePoint(opts);
            if (res.Status == PromptStatus.Keyword)
            {
                KeywordHit = true;
                LastKeyword = res.StringResult;
                // Next only increments the rank here; Predict decides which rank it actually uses.
                if (LastKeyword == "Next") rank++;
                else if (LastKeyword == "Flip") Flip = !Flip;
                else
                {
                    // A new type or style has options of its own, so they are counted from the first.
                    if (LastKeyword == "Type") Commands.NextType(); else Commands.NextStyle();
                    rank = 0;
                }
                // Update reuses the last dragged point, so the preview changes without any cursor
                // movement.
                Update();
                // This returns OK rather than NoChange so that the jig redraws with the new state.
                return SamplerStatus.OK;
            }
            // Any other status, such as a cancel, ends the drag.
            if (res.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // A point within 1e-9 of the last one gives NoChange, which skips a repeated Update
            // and redraw. The first point always counts.
            if (dragged && res.Value.DistanceTo(last) < 1e-9) return SamplerStatus.NoChange;
            last = res.Value;
            dragged = true;
            Update();
            return SamplerStatus.OK;
        }

        void Update()
        {
            if (!dragged) return;
            double dx = last.X - corner.X, dy = last.Y - corner.Y;
            // For example, take along = (1,0), across = (0,1), corner (0,0) and cursor (6,-4).
            // Then w = 6 and d = -4, c1 = (6,0), and the rectangle is (0,0) (6,0) (6,-4) (0,-4). A
            // negative d places the unit on the other side of the first edge.
            double w = dx * along.X + dy * along.Y, d = dx * across.X + dy * across.Y;
            var c1 = new V2(corner.X + along.X * w, corner.Y + along.Y * w);
            // The cleaning tolerance of 0.001 * scale is one millimetre in drawing units.
            Polygon = Boundary.Clean(new List<V2>
            {
                new V2(corner.X, corner.Y), c1,
                new V2(c1.X + across.X * d, c1.Y + across.Y * d), new V2(corner.X + across.X * d, corner.Y + across.Y * d),
            }, 0.001 * scale);
            // Half a metre in front of the first edge, on the side away from the unit.
            double off = -Math.Sign(d) * 0.5 * scale;
            // In the example, d < 0, so off = +0.5 * scale and CorridorRef = (3, 0.5 * scale), on
            // the side opposite the unit.
            CorridorRef = new V2((corner.X + c1.X) / 2 + across.X * off, (corner.Y + c1.Y) / 2 + across.Y * off);
            // The results are cleared first, so every early return leaves Frame, Plan and the
            // preview null rather than stale.
            Frame = null;
            Problem = null;
            Plan = null;
            preview = null;
            // A side shorter than Boundary.MinSide metres stops here with no Problem text. Polygon
            // and CorridorRef are still set, so the rectangle is drawn.
            if (Math.Abs(w) < Boundary.MinSide * scale || Math.Abs(d) < Boundary.MinSide * scale) return;
            string problem;
            // Analyse returns null with a reason when the rectangle cannot hold a unit, and that
            // reason is handed on through Problem.
            Frame = Boundary.Analyse(Polygon, Boundary.CorridorEdge(Polygon, CorridorRef, scale), scale, out problem);
            if (Frame == null) { Problem = problem; return; }
            Frame.Mirror = Flip;
            // ModelStore.Get(false) uses the cached model, so dragging never rereads a file.
            Plan = ModelStore.Get(false).Predict(Frame.W, Frame.D, Settings.Style, Settings.Type, rank);
            rank = Plan.Rank;
            // The primitives are in plan coordinates, and WorldDraw maps them through Frame.
            preview = PlanDrawing.Build(Plan.Solved.Rects, Frame.W, Frame.D, Commands.Info(Plan, Frame), Settings.Furniture, Plan.Access);
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            // Polygon is null until the first drag point.
            if (Polygon == null) return true;
            draw.SubEntityTraits.TrueColor = new EntityColor(255, 255, 255);
            // Polygon is already in world coordinates, so it goes through Points without a frame.
            draw.Geometry.Polyline(Points(Polygon, true, null), Vector3d.ZAxis, IntPtr.Zero);
            if (preview == null) return true;
            foreach (Prim p in preview)
            {
                // Only the line work is shown while dragging: lines and the outlines of the regions.
                if (p.Kind != PrimKind.Line && p.Kind != PrimKind.Region) continue;
                // Regions use their outline colour, while fills and text are skipped.
                Rgb c = p.Kind == PrimKind.Line ? p.Color : p.LineColor;
                draw.SubEntityTraits.TrueColor = new EntityColor(c.R, c.G, c.B);
                // Region outlines are always closed, matching how AcadWriter draws them.
                draw.Geometry.Polyline(Points(p.Pts, p.Closed || p.Kind == PrimKind.Region, Frame), Vector3d.ZAxis, IntPtr.Zero);
                if (p.Holes != null)
                    foreach (List<V2> hole in p.Holes) draw.Geometry.Polyline(Points(hole, true, Frame), Vector3d.ZAxis, IntPtr.Zero);
            }
            return true;
        }

        // Plan points go through the frame; without one they are already in the WCS.
        Point3dCollection Points(List<V2> pts, bool close, UnitFrame frame)
        {
            var o = new Point3dCollection();
            foreach (V2 v in pts)
            {
                V2 q = frame != null ? frame.P(v.X, v.Y) : v;
                // Every point takes the first corner's elevation.
                o.Add(new Point3d(q.X, q.Y, corner.Z));
            }
            // Repeating the first point closes the shape, since the polyline is drawn as an open
            // chain.
            if (close && o.Count > 0) o.Add(o[0]);
            return o;
        }
    }
}
