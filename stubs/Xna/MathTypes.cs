// Stand-in for XNA 3.1's Microsoft.Xna.Framework value types: Point, Vector2, Rectangle,
// Color and PlayerIndex, with only the members the game calls.
using System;

namespace Microsoft.Xna.Framework
{
	public enum PlayerIndex
	{
		One,
		Two,
		Three,
		Four
	}

	/// <summary>
	/// XNA's Point also has Point.Zero and an Equals(Point) overload; this stub has only the
	/// constructor, the equality operators and a hash.
	/// </summary>
	public struct Point
	{
		public int X;
		public int Y;

		public Point(int x, int y)
		{
			X = x;
			Y = y;
		}

		public static bool operator ==(Point a, Point b)
		{
			return a.X == b.X && a.Y == b.Y;
		}

		public static bool operator !=(Point a, Point b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is Point && (Point)obj == this;
		}

		public override int GetHashCode()
		{
			return X * 397 ^ Y;
		}
	}

	/// <summary>
	/// XNA's Vector2 has far more than this, such as One, Distance, a static Normalize, division
	/// and float-first multiplication; none of these exist here.
	/// </summary>
	public struct Vector2
	{
		public float X;
		public float Y;

		public Vector2(float x, float y)
		{
			X = x;
			Y = y;
		}

		public Vector2(float value)
		{
			X = value;
			Y = value;
		}

		public static Vector2 Zero
		{
			get { return new Vector2(0, 0); }
		}

		public float Length()
		{
			return (float)Math.Sqrt(X * X + Y * Y);
		}

		/// <summary>
		/// A zero vector becomes NaN, as the game's comments expect.
		/// </summary>
		public void Normalize()
		{
			float length = Length();
			X /= length;
			Y /= length;
		}

		public static float Dot(Vector2 a, Vector2 b)
		{
			return a.X * b.X + a.Y * b.Y;
		}

		public static Vector2 operator +(Vector2 a, Vector2 b)
		{
			return new Vector2(a.X + b.X, a.Y + b.Y);
		}

		public static Vector2 operator -(Vector2 a, Vector2 b)
		{
			return new Vector2(a.X - b.X, a.Y - b.Y);
		}

		public static Vector2 operator *(Vector2 a, float scale)
		{
			return new Vector2(a.X * scale, a.Y * scale);
		}

		public static bool operator ==(Vector2 a, Vector2 b)
		{
			return a.X == b.X && a.Y == b.Y;
		}

		public static bool operator !=(Vector2 a, Vector2 b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is Vector2 && (Vector2)obj == this;
		}

		public override int GetHashCode()
		{
			return X.GetHashCode() * 397 ^ Y.GetHashCode();
		}
	}

	/// <summary>
	/// Only the edges are kept here; XNA's Rectangle also has Contains, Intersects, Offset,
	/// Location and equality operators.
	/// </summary>
	public struct Rectangle
	{
		public int X;
		public int Y;
		public int Width;
		public int Height;

		public Rectangle(int x, int y, int width, int height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public int Left
		{
			get { return X; }
		}

		public int Right
		{
			get { return X + Width; }
		}

		public int Top
		{
			get { return Y; }
		}

		public int Bottom
		{
			get { return Y + Height; }
		}
	}

	/// <summary>
	/// A colour of four bytes, not premultiplied (as in XNA 3.1).
	/// </summary>
	public struct Color
	{
		public byte R;
		public byte G;
		public byte B;
		public byte A;

		public Color(byte r, byte g, byte b, byte a)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}

		/// <summary>
		/// The colour with its alpha replaced: 0.5 gives 128.
		/// </summary>
		public Color(Color rgb, float alpha)
		{
			R = rgb.R;
			G = rgb.G;
			B = rgb.B;
			A = (byte)Math.Round(Math.Min(1f, Math.Max(0f, alpha)) * 255);
		}

		public static Color White { get { return new Color(255, 255, 255, 255); } }
		public static Color Black { get { return new Color(0, 0, 0, 255); } }
		public static Color Gray { get { return new Color(128, 128, 128, 255); } }
		public static Color Red { get { return new Color(255, 0, 0, 255); } }
		public static Color Yellow { get { return new Color(255, 255, 0, 255); } }
		public static Color Teal { get { return new Color(0, 128, 128, 255); } }

		public static bool operator ==(Color a, Color b)
		{
			return a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
		}

		public static bool operator !=(Color a, Color b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is Color && (Color)obj == this;
		}

		public override int GetHashCode()
		{
			return R << 24 | G << 16 | B << 8 | A;
		}

		internal System.Drawing.Color ToDrawing()
		{
			return System.Drawing.Color.FromArgb(A, R, G, B);
		}
	}
}
