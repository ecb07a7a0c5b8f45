using System.Collections.Generic;
using System.Linq;

namespace WelmeDor.Core
{
    // One known unit of the model file.
    public sealed class Case
    {
        public string Id, Dev, Layout, Tree, Sig;
        public double W, D;
        public List<string[]> Doors = new List<string[]>();
        Node node;
        // The tree is parsed once, on first use.
        public Node Node { get { return node ?? (node = Dsl.Parse(Tree)); } }
    }

    // A layout tree laid out at a size, with the rooms left under their minimum.
    public sealed class Solved
    {
        public List<RoomRect> Rects;
        public List<string> Violations = new List<string>();
        public bool Feasible { get { return Violations.Count == 0; } }
    }

    public sealed class Prediction
    {
        public double W, D, Confidence, NearestDist;
        public string Layout, Signature, NearestId, Style, GaveWay;
        public Dictionary<string, double> Probs;
        public Node Tree;
        public Solved Solved;
        public bool OutOfRange, Forced, AccessOk;
        public int Alternatives, Rank, Skipped;
        public List<string[]> Doors;
        public AccessPlan Access;

        // The other types at least this likely, most likely first.
        public List<KeyValuePair<string, double>> Others(double min)
        {
            return Probs.Where(kv => kv.Key != Layout && kv.Value >= min).OrderByDescending(kv => kv.Value).ToList();
        }
    }
}
