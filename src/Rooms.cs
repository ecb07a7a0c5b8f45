using System.Collections.Generic;

namespace WelmeDor.Core
{
    // A point or direction in plan: metres in plan space, drawing units in the WCS.
    public struct V2
    {
        public double X, Y;
        public V2(double x, double y) { X = x; Y = y; }
    }

    // One leaf of a layout tree laid out in the unit: x across the width, y from the
    // corridor side (0) to the facade (D).
    public sealed class RoomRect
    {
        public string Room;
        public double X0, Y0, X1, Y1;
        public double W { get { return X1 - X0; } }
        public double H { get { return Y1 - Y0; } }
        public double Cx { get { return (X0 + X1) / 2; } }
        public double Area { get { return W * H; } }
    }

    // The room codes the model files use, with their plan names and zones.
    public static class Rooms
    {
        public static readonly Dictionary<string, string> Label = new Dictionary<string, string>
        {
            {"ENTRY","Entry"},{"LIVING","Living"},{"LIVING_BED","Living/bed"},{"DINING","Dining"},{"KITCHEN","Kitchen"},
            {"BATH","Bath"},{"BATH2","Bath 2"},{"WIC","Closet"},{"BED","Bedroom"},{"BED2","Bedroom 2"},
            {"PLUS","Study"},{"BALCONY","Balcony"},{"AC","AC ledge"}
        };
        // The kitchen shares the WET zone with the baths (its plumbing), but is not a wet room.
        public static readonly Dictionary<string, string> Zone = new Dictionary<string, string>
        {
            {"ENTRY","SERVICE"},{"LIVING","DAY"},{"LIVING_BED","DAY"},{"DINING","DAY"},{"KITCHEN","WET"},
            {"BATH","WET"},{"BATH2","WET"},{"WIC","SERVICE"},{"BED","SLEEP"},{"BED2","SLEEP"},
            {"PLUS","SLEEP"},{"BALCONY","OUT"},{"AC","OUT"}
        };

        public static bool IsWet(string room) { return room == "BATH" || room == "BATH2"; }
        public static bool IsOutdoor(string room) { return room == "BALCONY" || room == "AC"; }
    }
}
