/*
 * Content-pipeline readers that rebuild sprite animation data from compiled content. The
 * AnimatableData reader reads a texture name, frame size and draw offset, then a list of AnimData.
 * Each AnimData reads a name and a list of FrameData. The lists are read through ReadObject, so
 * the runtime passes each element to the matching nested reader.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace LightsEndData
{
    public class FrameData
    {
        public Point TextureLoc;
        public float Duration;
        public bool Flip;

        public class FrameDataReader : ContentTypeReader<FrameData>
        {
            /// <summary>
            /// Fields are read in the fixed order location, duration, flip; the writer must emit
            /// them in exactly this order or every later value shifts.
            /// </summary>
            protected override FrameData Read(ContentReader input, FrameData existingInstance)
            {
                FrameData data = existingInstance;
                if (data == null)
                {
                    data = new FrameData();
                }

                data.TextureLoc = input.ReadObject<Point>();
                data.Duration = input.ReadSingle();
                data.Flip = input.ReadBoolean();

                return data;
            }
        }
    }

    public class AnimData
    {
        public string Name;
        public List<FrameData> Frames = new List<FrameData>();

        public class AnimDataReader : ContentTypeReader<AnimData>
        {
            protected override AnimData Read(ContentReader input, AnimData existingInstance)
            {
                AnimData data = existingInstance;
                if (data == null)
                {
                    data = new AnimData();
                }

                data.Name = input.ReadString();
                // AddRange appends, so an existing instance handed in by the pipeline keeps its
                // earlier frames and gains the loaded ones after them.
                data.Frames.AddRange(input.ReadObject<List<FrameData>>());

                return data;
            }
        }
    }

    public class AnimatableData
    {
        public string TextureName;
        public Point FrameDimensions;
        public Point DrawOffset;
        public List<AnimData> Anims = new List<AnimData>();

        public class AnimatableDataReader : ContentTypeReader<AnimatableData>
        {
            protected override AnimatableData Read(ContentReader input, AnimatableData existingInstance)
            {
                AnimatableData data = existingInstance;
                if (data == null)
                {
                    data = new AnimatableData();
                }

                data.TextureName = input.ReadString();
                data.FrameDimensions = input.ReadObject<Point>();
                data.DrawOffset = input.ReadObject<Point>();
                // As with frames, the loaded anims are appended after any already held by a reused
                // instance.
                data.Anims.AddRange(input.ReadObject<List<AnimData>>());


                return data;
            }
        }
    }
}
