using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace LightsEnd
{
	/// <summary>
	/// Debug overlay shading everything outside a fixed 1280x720 title-safe area in
	/// half-transparent red.
	/// </summary>
	public class SafeAreaOverlay : DrawableGameComponent
	{
		private SpriteBatch spriteBatch;
		
		private Texture2D dummyTexture;
		
		public SafeAreaOverlay(Game game) : base(game)
		{
			// A high draw order puts the overlay above other components.
			base.DrawOrder = 1000;
		}
		
		protected override void LoadContent()
		{
			this.spriteBatch = new SpriteBatch(base.GraphicsDevice);
			// A 1x1 white texture lets SpriteBatch tint solid rectangles any colour.
			this.dummyTexture = new Texture2D(base.GraphicsDevice, 1, 1);
			this.dummyTexture.SetData<Color>(new Color[]
			{
				Color.White
			});
		}
		
		public override void Draw(GameTime gameTime)
		{
			Viewport viewport = base.GraphicsDevice.Viewport;
			// The safe area is 80% of 1280x720, inset 128 by 72 pixels per side.
			Rectangle rectangle = new Rectangle(128, 72, 1024, 576);
			int num = viewport.X + viewport.Width;
			int num2 = viewport.Y + viewport.Height;
			// Left and right strips take the full height; top and bottom strips span only the safe
			// width so corners are not shaded twice.
			Rectangle destinationRectangle = new Rectangle(viewport.X, viewport.Y, rectangle.X - viewport.X, viewport.Height);
			Rectangle destinationRectangle2 = new Rectangle(rectangle.Right, viewport.Y, num - rectangle.Right, viewport.Height);
			Rectangle destinationRectangle3 = new Rectangle(rectangle.Left, viewport.Y, rectangle.Width, rectangle.Top - viewport.Y);
			Rectangle destinationRectangle4 = new Rectangle(rectangle.Left, rectangle.Bottom, rectangle.Width, num2 - rectangle.Bottom);
			Color color = new Color(Color.Red, 0.5f);
			this.spriteBatch.Begin();
			this.spriteBatch.Draw(this.dummyTexture, destinationRectangle, color);
			this.spriteBatch.Draw(this.dummyTexture, destinationRectangle2, color);
			this.spriteBatch.Draw(this.dummyTexture, destinationRectangle3, color);
			this.spriteBatch.Draw(this.dummyTexture, destinationRectangle4, color);
			this.spriteBatch.End();
		}
	}
}
