/*
 * Stores a map barrier as two points, A and B, given to the constructor.
 */
using Microsoft.Xna.Framework;

namespace BelleTro
{
    public class MapBarrior
    {
        public Vector2 A;
        public Vector2 B;

        public MapBarrior(Vector2 A, Vector2 B)
        {
            this.A = A;
            this.B = B;
        }

    }
}
