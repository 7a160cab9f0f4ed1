// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Graphics renderer: the back buffer is a System.Drawing
// bitmap, SpriteBatch draws into it at once, textures and fonts are System.Drawing images and fonts,
// and an Effect only keeps its parameter values (there are no shaders here).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework.Graphics
{
	using DrawingGraphics = System.Drawing.Graphics;

	public enum SurfaceFormat
	{
		Color
	}

	public enum SpriteBlendMode
	{
		None,
		AlphaBlend
	}

	public enum SpriteEffects
	{
		None
	}

	public enum SpriteSortMode
	{
		Immediate
	}

	public enum SaveStateMode
	{
		None
	}

	public struct Viewport
	{
		public int X;
		public int Y;
		public int Width;
		public int Height;
	}

	public class PresentationParameters
	{
		public int BackBufferWidth { get; internal set; }

		public int BackBufferHeight { get; internal set; }

		public SurfaceFormat BackBufferFormat { get; internal set; }
	}

	public class GraphicsDevice
	{
		internal Bitmap BackBuffer;
		DrawingGraphics canvas;
		DrawingGraphics windowGraphics;

		internal GraphicsDevice(int width, int height)
		{
			BackBuffer = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
		}

		public Viewport Viewport
		{
			get { return new Viewport { Width = BackBuffer.Width, Height = BackBuffer.Height }; }
		}

		public PresentationParameters PresentationParameters
		{
			get { return new PresentationParameters { BackBufferWidth = BackBuffer.Width, BackBufferHeight = BackBuffer.Height, BackBufferFormat = SurfaceFormat.Color }; }
		}

		/// <summary>
		/// The back buffer's Graphics, kept from one frame to the next.
		/// </summary>
		internal DrawingGraphics Canvas
		{
			get
			{
				if (canvas == null)
				{
					canvas = DrawingGraphics.FromImage(BackBuffer);
					canvas.InterpolationMode = InterpolationMode.NearestNeighbor;
					canvas.PixelOffsetMode = PixelOffsetMode.Half;
					canvas.TextRenderingHint = TextRenderingHint.AntiAlias;
				}
				return canvas;
			}
		}

		public void Clear(Color color)
		{
			Canvas.Clear(color.ToDrawing());
		}

		/// <summary>
		/// Copies the back buffer into the texture.
		/// </summary>
		public void ResolveBackBuffer(ResolveTexture2D texture)
		{
			Canvas.Flush();
			using (DrawingGraphics g = DrawingGraphics.FromImage(texture.Bitmap))
			{
				g.CompositingMode = CompositingMode.SourceCopy;
				g.DrawImageUnscaled(BackBuffer, 0, 0);
			}
		}

		/// <summary>
		/// Shows the back buffer in the window.
		/// </summary>
		internal void Present(Form form)
		{
			Canvas.Flush();
			if (windowGraphics == null)
			{
				windowGraphics = form.CreateGraphics();
				windowGraphics.CompositingMode = CompositingMode.SourceCopy;
			}
			windowGraphics.DrawImageUnscaled(BackBuffer, 0, 0);
			windowGraphics.Flush();
		}
	}

	public class Texture2D : IDisposable
	{
		internal Bitmap Bitmap;

		public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
		{
			Bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
		}

		internal Texture2D(Bitmap bitmap)
		{
			Bitmap = bitmap;
		}

		public int Width
		{
			get { return Bitmap.Width; }
		}

		public int Height
		{
			get { return Bitmap.Height; }
		}

		/// <summary>
		/// Sets the pixels row by row from the top left.
		/// </summary>
		public void SetData<T>(T[] data) where T : struct
		{
			Color[] colors = (Color[])(object)data;
			for (int i = 0; i < colors.Length && i < Width * Height; i++)
			{
				Bitmap.SetPixel(i % Width, i / Width, colors[i].ToDrawing());
			}
		}

		public void Dispose()
		{
			Bitmap.Dispose();
		}
	}

	public class ResolveTexture2D : Texture2D
	{
		public ResolveTexture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format)
			: base(graphicsDevice, width, height)
		{
		}
	}

	public class SpriteFont
	{
		internal Font Font;
		static Bitmap measureBitmap = new Bitmap(1, 1);
		static DrawingGraphics measureGraphics = DrawingGraphics.FromImage(measureBitmap);
		internal static StringFormat Format = MakeFormat();

		/// <summary>
		/// The font is sized in points at 96 dots an inch.
		/// </summary>
		internal SpriteFont(string fontName, float size)
		{
			Font = new Font(fontName, size * 96f / 72f, FontStyle.Regular, GraphicsUnit.Pixel);
			LineSpacing = (int)Math.Ceiling(Font.GetHeight(96f));
		}

		static StringFormat MakeFormat()
		{
			StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
			format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
			return format;
		}

		public int LineSpacing { get; private set; }

		/// <summary>
		/// The widest line's width, and LineSpacing for each line.
		/// </summary>
		public Vector2 MeasureString(string text)
		{
			string[] lines = text.Split('\n');
			float width = 0;
			lock (measureGraphics)
			{
				foreach (string line in lines)
				{
					width = Math.Max(width, measureGraphics.MeasureString(line, Font, PointF.Empty, Format).Width);
				}
			}
			return new Vector2(width, lines.Length * LineSpacing);
		}
	}

	/// <summary>
	/// Draws at once into the back buffer; the modes given to Begin change nothing.
	/// </summary>
	public class SpriteBatch
	{
		GraphicsDevice device;

		public SpriteBatch(GraphicsDevice graphicsDevice)
		{
			device = graphicsDevice;
		}

		public void Begin()
		{
		}

		public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode)
		{
		}

		public void End()
		{
		}

		public void Draw(Texture2D texture, Vector2 position, Color color)
		{
			Draw(texture, new Rectangle((int)position.X, (int)position.Y, texture.Width, texture.Height), null, color);
		}

		public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color)
		{
			Draw(texture, destinationRectangle, null, color);
		}

		/// <summary>
		/// A source rectangle of negative width is the part left of its X, mirrored.
		/// </summary>
		public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
		{
			Rectangle dest = destinationRectangle;
			Rectangle source = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
			PointF[] corners = source.Width < 0
				? new[] { new PointF(dest.Right, dest.Y), new PointF(dest.X, dest.Y), new PointF(dest.Right, dest.Bottom) }
				: new[] { new PointF(dest.X, dest.Y), new PointF(dest.Right, dest.Y), new PointF(dest.X, dest.Bottom) };
			Draw(texture, corners, source, color);
		}

		/// <summary>
		/// Draws the texture scaled and turned by rotation (radians, clockwise) about origin, which
		/// lands on position.
		/// </summary>
		public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
		{
			Rectangle source = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
			float cos = (float)Math.Cos(rotation) * scale;
			float sin = (float)Math.Sin(rotation) * scale;
			Func<float, float, PointF> place = (x, y) => new PointF(position.X + (x - origin.X) * cos - (y - origin.Y) * sin, position.Y + (x - origin.X) * sin + (y - origin.Y) * cos);
			int w = Math.Abs(source.Width);
			Draw(texture, new[] { place(0, 0), place(w, 0), place(0, source.Height) }, source, color);
		}

		/// <summary>
		/// Draws the source's upper-left, upper-right and lower-left corners at the three points,
		/// tinted by the colour (white draws the texture as it is).
		/// </summary>
		void Draw(Texture2D texture, PointF[] corners, Rectangle source, Color color)
		{
			if (source.Width < 0)
			{
				source.X += source.Width;
				source.Width = -source.Width;
			}
			// Tiling keeps a stretched texture's edges from fading into nothing.
			ImageAttributes attributes = plain;
			if (color != Color.White)
			{
				ColorMatrix matrix = new ColorMatrix();
				matrix.Matrix00 = color.R / 255f;
				matrix.Matrix11 = color.G / 255f;
				matrix.Matrix22 = color.B / 255f;
				matrix.Matrix33 = color.A / 255f;
				attributes = new ImageAttributes();
				attributes.SetWrapMode(WrapMode.TileFlipXY);
				attributes.SetColorMatrix(matrix);
			}
			System.Drawing.Rectangle src = new System.Drawing.Rectangle(source.X, source.Y, source.Width, source.Height);
			device.Canvas.DrawImage(texture.Bitmap, corners, src, GraphicsUnit.Pixel, attributes);
			if (attributes != plain)
			{
				attributes.Dispose();
			}
		}

		static ImageAttributes plain = Plain();

		static ImageAttributes Plain()
		{
			ImageAttributes attributes = new ImageAttributes();
			attributes.SetWrapMode(WrapMode.TileFlipXY);
			return attributes;
		}

		public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color)
		{
			using (SolidBrush brush = new SolidBrush(color.ToDrawing()))
			{
				float y = position.Y;
				foreach (string line in text.Split('\n'))
				{
					device.Canvas.DrawString(line, spriteFont.Font, brush, position.X, y, SpriteFont.Format);
					y += spriteFont.LineSpacing;
				}
			}
		}
	}

	/// <summary>
	/// No shader runs: an effect keeps the values its parameters are set to, and beginning or ending
	/// it or its passes changes nothing.
	/// </summary>
	public class Effect
	{
		internal Effect()
		{
			Parameters = new EffectParameterCollection();
			CurrentTechnique = new EffectTechnique();
		}

		public EffectParameterCollection Parameters { get; private set; }

		public EffectTechnique CurrentTechnique { get; private set; }

		public void Begin()
		{
		}

		public void End()
		{
		}
	}

	public class EffectParameterCollection
	{
		Dictionary<string, EffectParameter> parameters = new Dictionary<string, EffectParameter>();

		public EffectParameter this[string name]
		{
			get
			{
				EffectParameter parameter;
				if (!parameters.TryGetValue(name, out parameter))
				{
					parameter = new EffectParameter();
					parameters[name] = parameter;
				}
				return parameter;
			}
		}
	}

	public class EffectParameter
	{
		float value;

		public void SetValue(float value)
		{
			this.value = value;
		}
	}

	public class EffectTechnique
	{
		public EffectPass[] Passes = { new EffectPass() };
	}

	public class EffectPass
	{
		public void Begin()
		{
		}

		public void End()
		{
		}
	}
}
