/*
 * Holds five public AssetData<Texture2D> fields for clock-part textures, as a plain container with
 * no behavior of its own.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace LightsEnd
{
	public class FlameClockClass
	{
		public AssetData<Texture2D> Face;
		
		public AssetData<Texture2D> Flame;
		
		public AssetData<Texture2D> HourHand;
		
		public AssetData<Texture2D> MinuteHand;
		
		public AssetData<Texture2D> Pendulum;
	}
}
