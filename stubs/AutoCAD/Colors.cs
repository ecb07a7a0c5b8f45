// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Colors): only the members the add-in calls.
using System.Globalization;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
        None = 200,
    }

    public sealed class Color
    {
        Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method;
            ColorIndex = index;
            Red = red;
            Green = green;
            Blue = blue;
        }

        public ColorMethod ColorMethod { get; }
        // ByLayer reads as 256 and ByBlock as 0, as in AutoCAD; a true colour reads as 7 (AutoCAD gives the
        // nearest ACI, which the stand-in does not work out).
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer { get { return ColorMethod == ColorMethod.ByLayer; } }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color(ColorMethod.ByColor, 7, red, green, blue);
        }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            // ACI 256 and 0 are ByLayer and ByBlock whatever method is given.
            if (colorMethod == ColorMethod.ByLayer || colorIndex == 256) return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
            if (colorMethod == ColorMethod.ByBlock || colorIndex == 0) return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
            return new Color(colorMethod, colorIndex, 0, 0, 0);
        }

        public override string ToString()
        {
            switch (ColorMethod)
            {
                case ColorMethod.ByLayer: return "BYLAYER";
                case ColorMethod.ByBlock: return "BYBLOCK";
                case ColorMethod.ByColor: return Red + "," + Green + "," + Blue;
                case ColorMethod.None: return "NONE";
                default: return ColorIndex.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    public struct EntityColor
    {
        // Only the jig's preview uses it, and nothing is drawn, so the colour is not kept.
        public EntityColor(byte red, byte green, byte blue)
        {
        }
    }
}
