/*
 * Reads a prop's collision size from compiled content and forces each dimension to an odd number.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace LightsEndData
{
    public class PropData
    {
        public Point CollisionDimensions;

        public class PropDataReader : ContentTypeReader<PropData>
        {
            protected override PropData Read(ContentReader input, PropData existingInstance)
            {
                PropData data = existingInstance;
                if (data == null)
                {
                    data = new PropData();
                }

                data.CollisionDimensions = input.ReadObject<Point>();
                // Integer division drops the low bit and +1 sets it, so even sizes grow by one and
                // odd sizes stay: 4 becomes 5, 7 stays 7, 0 becomes 1.
                data.CollisionDimensions.X = data.CollisionDimensions.X / 2 * 2 + 1;
                data.CollisionDimensions.Y = data.CollisionDimensions.Y / 2 * 2 + 1;

                return data;
            }
        }
    }
}
