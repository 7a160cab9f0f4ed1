using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace LightsEnd
{
    /// <summary>
    /// A cache of a character's path, so that it is not
    /// rederived every frame.
    /// 
    /// In addition, this class has extra fields to use for caching
    /// subdivisions across a few waypoint frames, which helps reduce
    /// the frequency of expensive subdivisions.
    /// </summary>
    public class Path
    {
        /// <summary>
        /// Which waypoint we are up to.
        /// </summary>
        public int CurPoint;

        /// <summary>
        /// A bitmask indicating which subdivisions are visible.
        /// </summary>
        public byte CurSubdivision;

        /// <summary>
        /// The point that we should return if we ask for subdivisions and everything's invalid.
        /// </summary>
        public Point BestPoint;

        /// <summary>
        /// Where the character is going to. Points are in collision-grid coordinates.
        /// </summary>
        public List<Point> Points = new List<Point>();
    }
}
