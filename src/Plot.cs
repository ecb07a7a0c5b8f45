/*
 * Data types for drawing a plan: colours, primitives tagged with a layer, layer names with
 * per-layer settings, a fixed palette, and records of what was drawn. Rgb formats itself as hex,
 * Palette maps a room's zone to a fill colour, and Layers keeps arrays that are indexed in step.
 */
using System.Collections.Generic;

namespace WelmeDor.Core
{
    /// <summary>
    /// A value type, so copies are independent.
    /// </summary>
    public struct Rgb
    {
        public byte R, G, B;
        public Rgb(byte r, byte g, byte b) { R = r; G = g; B = b; }
        /// <summary>
        /// Each channel becomes two uppercase hex digits, e.g. (255,0,16) gives "#FF0010".
        /// </summary>
        public string Hex { get { return "#" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2"); } }
    }

    public enum PrimKind { Region, Fill, Line, Text }

    /// <summary>Един примитив на плана.</summary>
    public sealed class Prim
    {
        /// <summary>
        /// Prim has no constructor, so fields a given Kind does not use stay null or zero.
        /// </summary>
        public PrimKind Kind;
        public string Layer; public Rgb Color;
        public List<V2> Pts;
        public bool Closed;
        public V2 At; public double Height; public string Text;   // Text
        public bool Mask;                        // Text: подложка зад него
        public Rgb MaskColor;
        public bool ByLayer;
        public List<List<V2>> Holes;             // Hatch: Pts = външен контур, Holes = дупки
        public string HatchLayer;
        public Rgb LineColor;                    // цвят на ръбовете
        public List<double[]> Tiles;
    }
    public static class Layers
    {
        public const string Wall = "CYLETIX-WALL", WallHatch = "CYLETIX-WALL-HATCH", Room = "CYLETIX-ROOM", RoomHatch = "CYLETIX-ROOM-HATCH",
            Opening = "CYLETIX-OPENING", Furniture = "CYLETIX-FURNITURE", Text = "CYLETIX-TEXT", Info = "CYLETIX-INFO", Prefix = "CYLETIX-";
        /// <summary>
        /// All, Aci and Weight are parallel: index i of each refers to the same layer, so they must
        /// keep the same length and order.
        /// </summary>
        public static readonly string[] All = { Wall, WallHatch, Room, RoomHatch, Opening, Furniture, Text, Info };
        public static readonly short[] Aci = { 7, 8, 9, 7, 4, 9, 7, 7 };
        public static readonly short[] Weight = { 35, -3, 13, -3, -3, -3, -3, -3 };   // мм×100; -3 = по подразбиране
    }

    public static class Palette
    {
        public static readonly Rgb Wall = new Rgb(90, 94, 100), Ink = new Rgb(20, 24, 31);
        public static readonly Rgb Line = new Rgb(60, 64, 70);
        public static readonly Rgb FurnFill = new Rgb(250, 250, 247), FurnLine = new Rgb(110, 114, 120);
        public static readonly Rgb Glass = new Rgb(191, 217, 238), Warn = new Rgb(196, 80, 28);

        /// <summary>Пълнеж по зона на помещението.</summary>
        public static Rgb RoomFill(string room)
        {
            // Within the WET zone the kitchen gets its own warmer tone; any zone not listed falls
            // to the default fill.
            switch (Rooms.Zone[room])
            {
                case "SLEEP":   return new Rgb(228, 216, 238);
                case "WET":     return room == "KITCHEN" ? new Rgb(243, 227, 200) : new Rgb(207, 227, 243);
                case "OUT":     return new Rgb(221, 235, 211);
                case "SERVICE": return new Rgb(234, 230, 222);
                default:        return new Rgb(246, 239, 217);
            }
        }
        /// <summary>По-тъмен нюанс (×0.72).</summary>
        public static Rgb Shade(Rgb c) { return new Rgb((byte)(c.R * 0.72), (byte)(c.G * 0.72), (byte)(c.B * 0.72)); }
    }

    public sealed class DrawnOpening { public AccessLink Link; public string Kind;
        public double A0, A1; }
    public sealed class DrawReport
    {
        /// <summary>
        /// The lists start empty, so callers can add to them without null checks.
        /// </summary>
        public List<DrawnOpening> Openings = new List<DrawnOpening>();
        public List<double[]> Keep = new List<double[]>();
        public List<string> Unfurnished = new List<string>();
        public List<double[]> Cuts = new List<double[]>();
    }

    public sealed class PlanInfo
    {
        public string Title, Detail;
        /// <summary>
        /// Starts empty, so warnings can be appended directly.
        /// </summary>
        public List<string> Warnings = new List<string>();
    }
}
