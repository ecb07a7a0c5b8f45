// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Colors): only the members the add-in calls.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByAci = 195,
    }

    // Nothing reads a colour back and nothing is drawn, so, as with EntityColor, the colour is not kept.
    public sealed class Color
    {
        Color()
        {
        }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color();
        }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            return new Color();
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
