// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Content pipeline at run time: assets are read from
// plain files under RootDirectory (PNG textures, .spritefont descriptions, and one value a line in
// .txt files for everything else, read through the game's own ContentTypeReaders).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
	using DrawingGraphics = System.Drawing.Graphics;

	public class ContentLoadException : Exception
	{
		public ContentLoadException(string message) : base(message)
		{
		}
	}

	public class ContentManager
	{
		internal ContentManager()
		{
			RootDirectory = "";
		}

		/// <summary>
		/// Relative to the working directory.
		/// </summary>
		public string RootDirectory { get; set; }

		/// <summary>
		/// Texture2D from name.png, SpriteFont from name.spritefont, Effect from no file, anything
		/// else from name.txt. Safe to call from several threads.
		/// </summary>
		public T Load<T>(string assetName)
		{
			lock (this)
			{
				string path = System.IO.Path.Combine(RootDirectory, assetName);
				if (typeof(T) == typeof(Effect))
				{
					return (T)(object)new Effect();
				}
				if (typeof(T) == typeof(Texture2D))
				{
					return (T)(object)LoadTexture(Open(path + ".png"));
				}
				if (typeof(T) == typeof(SpriteFont))
				{
					XmlDocument description = new XmlDocument();
					using (Stream stream = Open(path + ".spritefont"))
					{
						description.Load(stream);
					}
					string fontName = description.GetElementsByTagName("FontName")[0].InnerText;
					float size = float.Parse(description.GetElementsByTagName("Size")[0].InnerText, CultureInfo.InvariantCulture);
					return (T)(object)new SpriteFont(fontName, size);
				}
				string[] lines;
				using (StreamReader reader = new StreamReader(Open(path + ".txt")))
				{
					lines = reader.ReadToEnd().Replace("\r", "").Split('\n');
				}
				return new ContentReader(assetName, lines).ReadObject<T>();
			}
		}

		static Stream Open(string path)
		{
			if (!File.Exists(path))
			{
				throw new ContentLoadException("File not found: " + path);
			}
			return File.OpenRead(path);
		}

		/// <summary>
		/// The image is copied so that the file is closed at once.
		/// </summary>
		static Texture2D LoadTexture(Stream stream)
		{
			using (stream)
			using (Image image = Image.FromStream(stream))
			{
				Bitmap bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppPArgb);
				using (DrawingGraphics g = DrawingGraphics.FromImage(bitmap))
				{
					g.DrawImage(image, 0, 0, image.Width, image.Height);
				}
				return new Texture2D(bitmap);
			}
		}
	}

	/// <summary>
	/// Reads an asset's text file, one value a line.
	/// </summary>
	public class ContentReader
	{
		static Dictionary<Type, ContentTypeReader> readers = new Dictionary<Type, ContentTypeReader>();
		string assetName;
		string[] lines;
		int position;

		internal ContentReader(string assetName, string[] lines)
		{
			this.assetName = assetName;
			this.lines = lines;
		}

		/// <summary>
		/// The next line as it is.
		/// </summary>
		public string ReadString()
		{
			if (position >= lines.Length)
			{
				throw new ContentLoadException(assetName + ": read past the end of the file");
			}
			return lines[position++];
		}

		public int ReadInt32()
		{
			return int.Parse(ReadString(), CultureInfo.InvariantCulture);
		}

		public float ReadSingle()
		{
			return float.Parse(ReadString(), CultureInfo.InvariantCulture);
		}

		public bool ReadBoolean()
		{
			return bool.Parse(ReadString());
		}

		/// <summary>
		/// A string is a line, a Point is "X Y" on a line, a List is a count line then its
		/// elements; any other type is read by its ContentTypeReader.
		/// </summary>
		public T ReadObject<T>()
		{
			return (T)ReadObject(typeof(T));
		}

		object ReadObject(Type type)
		{
			if (type == typeof(string))
			{
				return ReadString();
			}
			if (type == typeof(Point))
			{
				string[] parts = ReadString().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				return new Point(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList list = (IList)Activator.CreateInstance(type);
				int count = ReadInt32();
				for (int i = 0; i < count; i++)
				{
					list.Add(ReadObject(type.GetGenericArguments()[0]));
				}
				return list;
			}
			return FindReader(type).Read(this);
		}

		/// <summary>
		/// The ContentTypeReader of the type, looked for among the loaded assemblies.
		/// </summary>
		static ContentTypeReader FindReader(Type type)
		{
			lock (readers)
			{
				ContentTypeReader reader;
				if (readers.TryGetValue(type, out reader))
				{
					return reader;
				}
				Type wanted = typeof(ContentTypeReader<>).MakeGenericType(type);
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					Type[] types;
					try
					{
						types = assembly.GetTypes();
					}
					catch (ReflectionTypeLoadException e)
					{
						types = e.Types;
					}
					foreach (Type candidate in types)
					{
						if (candidate != null && !candidate.IsAbstract && wanted.IsAssignableFrom(candidate))
						{
							reader = (ContentTypeReader)Activator.CreateInstance(candidate, true);
							readers[type] = reader;
							return reader;
						}
					}
				}
				throw new ContentLoadException("No ContentTypeReader for " + type.FullName);
			}
		}
	}

	public abstract class ContentTypeReader
	{
		internal abstract object Read(ContentReader input);
	}

	public abstract class ContentTypeReader<T> : ContentTypeReader
	{
		protected abstract T Read(ContentReader input, T existingInstance);

		internal override object Read(ContentReader input)
		{
			return Read(input, default(T));
		}
	}
}
