/*
 * Draws a translucent red frame over everything outside a fixed pixel rectangle, to show which
 * part of the screen lies outside that area. LoadContent creates a sprite batch and a 1x1 white
 * texture. Draw stretches and tints that texture over four strips around the rectangle on each
 * frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace LightsEnd
{
	public class SafeAreaOverlay : DrawableGameComponent
	{
		private SpriteBatch spriteBatch;
		
		private Texture2D dummyTexture;
		
		public SafeAreaOverlay(Game game) : base(game)
		{
			// A high draw order puts this component after those with lower DrawOrder values, so
			// the frame lies on top of the game's own drawing.
			base.DrawOrder = 1000;
		}
		
		protected override void LoadContent()
		{
			this.spriteBatch = new SpriteBatch(base.GraphicsDevice);
			// A single white pixel can be stretched to any rectangle and tinted to any color by
			// SpriteBatch.Draw.
			this.dummyTexture = new Texture2D(base.GraphicsDevice, 1, 1);
			this.dummyTexture.SetData<Color>(new Color[]
			{
				Color.White
			});
		}
		
		public override void Draw(GameTime gameTime)
		{
			Viewport viewport = base.GraphicsDevice.Viewport;
			// The rectangle is fixed in pixels and does not follow the viewport size. With a
			// 0,0,1280,720 viewport each side strip is 128 wide (1280 - 1152 on the right) and the
			// top and bottom strips are 72 high (720 - 648 at the bottom).
			Rectangle safeArea = new Rectangle(128, 72, 1024, 576);
			int right = viewport.X + viewport.Width;
			int bottom = viewport.Y + viewport.Height;
			Rectangle leftStrip = new Rectangle(viewport.X, viewport.Y, safeArea.X - viewport.X, viewport.Height);
			Rectangle rightStrip = new Rectangle(safeArea.Right, viewport.Y, right - safeArea.Right, viewport.Height);
			// The top and bottom strips span only the safe width because the side strips already
			// cover the corners. Drawn twice, the translucent corners would come out darker.
			Rectangle topStrip = new Rectangle(safeArea.Left, viewport.Y, safeArea.Width, safeArea.Top - viewport.Y);
			Rectangle bottomStrip = new Rectangle(safeArea.Left, safeArea.Bottom, safeArea.Width, bottom - safeArea.Bottom);
			Color color = new Color(Color.Red, 0.5f);
			this.spriteBatch.Begin();
			this.spriteBatch.Draw(this.dummyTexture, leftStrip, color);
			this.spriteBatch.Draw(this.dummyTexture, rightStrip, color);
			this.spriteBatch.Draw(this.dummyTexture, topStrip, color);
			this.spriteBatch.Draw(this.dummyTexture, bottomStrip, color);
			this.spriteBatch.End();
		}
	}
}
