using System.Collections.Generic;

namespace WelmeDor.Core
{
    // One closed polygon: an outer ring and the rings that cut it out.
    public sealed class Poly
    {
        public List<V2> Outer;
        /// <summary>
        /// Holes starts empty, so a polygon without cut-outs needs no null check.
        /// </summary>
        public List<List<V2>> Holes = new List<List<V2>>();
        public double Area;
        public List<double[]> Tiles = new List<double[]>();
    }

    public sealed class Partition
    {
        public List<Poly>[] Floors;     // one entry per storey
        public List<Poly> Walls;
    }
}
