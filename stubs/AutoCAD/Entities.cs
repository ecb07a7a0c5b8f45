// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices entities): only the members the add-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum HatchPatternType
    {
        PreDefined = 1,
    }

    [Flags]
    public enum HatchLoopTypes
    {
        Default = 0,
        Outermost = 16,
    }

    public enum AttachmentPoint
    {
        MiddleCenter = 5,
    }

    public abstract class Entity : DBObject
    {
        string layer = "0";

        // The DXF name, which selection filters match on.
        internal abstract string DxfName { get; }

        public string Layer
        {
            get { return layer; }
            set
            {
                // A resident entity can only move to a layer the drawing has.
                if (db != null && !db.Layers.Has(value)) throw new AcadException(ErrorStatus.KeyNotFound, "eKeyNotFound: no layer " + value);
                layer = value;
            }
        }

        public Color Color { get; set; }

        public void SetDatabaseDefaults(Database sourceDatabase)
        {
            // Only the layer is taken from the database here, whereas AutoCAD also applies the
            // current color, linetype, lineweight and other entity defaults.
            layer = ((LayerTableRecord)sourceDatabase.Clayer.Target).Name;
        }
    }

    public abstract class Curve : Entity
    {
    }

    public class Polyline : Curve
    {
        struct Vertex
        {
            public Point2d Point;
            public double Bulge;
        }

        readonly List<Vertex> vertices = new List<Vertex>();

        internal override string DxfName { get { return "LWPOLYLINE"; } }
        public int NumberOfVertices { get { return vertices.Count; } }
        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        // Widths are not kept: nothing here draws them.
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            vertices.Insert(index, new Vertex { Point = pt, Bulge = bulge });
        }

        public Point2d GetPoint2dAt(int index) { return vertices[index].Point; }
        public double GetBulgeAt(int index) { return vertices[index].Bulge; }

        // The stand-in treats the polyline as lying in its elevation plane along WCS Z.
        public Point3d GetPoint3dAt(int value)
        {
            Point2d p = vertices[value].Point;
            return new Point3d(p.X, p.Y, Elevation);
        }
    }

    public class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        internal override string DxfName { get { return "LINE"; } }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
    }

    public class Hatch : Entity
    {
        readonly List<Point2d[]> loops = new List<Point2d[]>();

        internal override string DxfName { get { return "HATCH"; } }
        public bool Associative { get; set; }
        public double Elevation { get; set; }
        public int NumberOfLoops { get { return loops.Count; } }

        // Host-facing (not in AutoCAD's API): the loops' vertices, for the host's LIST.
        public IReadOnlyList<Point2d[]> Loops { get { return loops; } }

        // The pattern only matters for display, which is not rebuilt.
        public void SetHatchPattern(HatchPatternType patType, string patName)
        {
        }

        // AutoCAD refuses a loop with fewer than three distinct points or with no area.
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            // Bulges are ignored here, so arc edges count as straight in the area check and are
            // not stored, unlike AutoCAD, which keeps them in the loop.
            var pts = new Point2d[vertices.Count];
            for (int i = 0; i < pts.Length; i++) pts[i] = vertices[i];
            double w = pts.Length == 0 ? 0 : pts.Max(p => p.X) - pts.Min(p => p.X);
            double h = pts.Length == 0 ? 0 : pts.Max(p => p.Y) - pts.Min(p => p.Y);
            double size = Math.Max(w, h), tol = 1e-9 * Math.Max(1, size);
            var distinct = new List<Point2d>();
            foreach (Point2d p in pts)
            {
                if (!distinct.Any(q => Math.Abs(q.X - p.X) <= tol && Math.Abs(q.Y - p.Y) <= tol)) distinct.Add(p);
            }
            double area = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                Point2d a = pts[i], b = pts[(i + 1) % pts.Length];
                area += a.X * b.Y - b.X * a.Y;
            }
            if (distinct.Count < 3 || Math.Abs(area / 2) <= 1e-9 * size * size)
                throw new AcadException(ErrorStatus.InvalidInput, "eInvalidInput: degenerate hatch loop");
            loops.Add(pts);
        }

        public void EvaluateHatch(bool underEstimateNumLines)
        {
            // No pattern lines are computed here; the call only checks that a loop was appended,
            // whereas AutoCAD builds the hatch lines.
            if (loops.Count == 0) throw new AcadException(ErrorStatus.InvalidInput, "eInvalidInput: hatch without loops");
        }
    }

    public class MText : Entity
    {
        internal override string DxfName { get { return "MTEXT"; } }
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; }
        public string Contents { get; set; } = "";
        /// <summary>
        /// Only \P paragraph breaks become newlines here, whereas AutoCAD's Text also strips other
        /// formatting codes such as font or color changes.
        /// </summary>
        public string Text { get { return (Contents ?? "").Replace("\\P", "\n"); } }
        public bool BackgroundFill { get; set; }
        public Color BackgroundFillColor { get; set; }
        public bool UseBackgroundColor { get; set; }
        public double BackgroundScaleFactor { get; set; } = 1.5;
    }
}
