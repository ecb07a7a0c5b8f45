// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.GraphicsInterface): only the members the add-in calls.
// Rendering is not rebuilt: whatever a jig draws goes nowhere.
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class SubEntityTraits
    {
        internal SubEntityTraits()
        {
        }

        public EntityColor TrueColor { get; set; }
    }

    public abstract class Geometry
    {
        public bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker) { return true; }
    }

    public class WorldGeometry : Geometry
    {
        internal WorldGeometry()
        {
        }
    }

    public abstract class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
    }
}
