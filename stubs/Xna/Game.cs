// Stand-in for XNA 3.1's Microsoft.Xna.Framework game loop: Game, GameTime, GraphicsDeviceManager and
// the game components. Run opens one Windows Forms window, initializes the game, then updates and
// draws it about 60 times a second, showing the back buffer in the window after each Draw.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
	public class GameTime
	{
		internal GameTime(TimeSpan elapsedRealTime)
		{
			ElapsedRealTime = elapsedRealTime;
		}

		/// <summary>
		/// The real time since the last update.
		/// </summary>
		public TimeSpan ElapsedRealTime { get; private set; }
	}

	public class GraphicsDeviceManager
	{
		Game game;

		public GraphicsDeviceManager(Game game)
		{
			this.game = game;
			game.graphicsDeviceManager = this;
		}

		public int PreferredBackBufferWidth { get; set; } = 800;

		public int PreferredBackBufferHeight { get; set; } = 600;

		/// <summary>
		/// Made when the game starts, with the preferred back buffer size.
		/// </summary>
		public GraphicsDevice GraphicsDevice
		{
			get { return game.GraphicsDevice; }
		}
	}

	public class GameComponent
	{
		public GameComponent(Game game)
		{
			Game = game;
		}

		public Game Game { get; private set; }

		public virtual void Initialize()
		{
		}

		public virtual void Update(GameTime gameTime)
		{
		}
	}

	public class DrawableGameComponent : GameComponent
	{
		public DrawableGameComponent(Game game) : base(game)
		{
		}

		public int DrawOrder { get; set; }

		public GraphicsDevice GraphicsDevice
		{
			get { return Game.GraphicsDevice; }
		}

		public override void Initialize()
		{
			LoadContent();
		}

		protected virtual void LoadContent()
		{
		}

		public virtual void Draw(GameTime gameTime)
		{
		}
	}

	public class Game : IDisposable
	{
		internal GraphicsDeviceManager graphicsDeviceManager;
		bool started;
		bool exiting;
		bool disposed;

		public Game()
		{
			Content = new ContentManager();
			Components = new List<GameComponent>();
		}

		public ContentManager Content { get; private set; }

		public List<GameComponent> Components { get; private set; }

		public GraphicsDevice GraphicsDevice { get; private set; }

		/// <summary>
		/// Kept only: the loop runs about 60 times a second either way, with the real elapsed time.
		/// </summary>
		public bool IsFixedTimeStep { get; set; }

		/// <summary>
		/// Ends Run's loop after the current frame.
		/// </summary>
		public void Exit()
		{
			exiting = true;
		}

		/// <summary>
		/// Opens the window, initializes the game and runs Update and Draw until Exit is called or
		/// the window is closed.
		/// </summary>
		public void Run()
		{
			using (GameForm form = new GameForm(graphicsDeviceManager.PreferredBackBufferWidth, graphicsDeviceManager.PreferredBackBufferHeight))
			{
				form.FormClosing += delegate { exiting = true; };
				form.Show();
				Start();
				TimeSpan frame = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);
				Stopwatch clock = Stopwatch.StartNew();
				TimeSpan last = clock.Elapsed;
				while (!exiting)
				{
					// The events' time counts in the frame: under Mono, DoEvents may wait most of one.
					TimeSpan start = clock.Elapsed;
					Application.DoEvents();
					if (exiting)
					{
						break;
					}
					TimeSpan now = clock.Elapsed;
					Step(now - last);
					last = now;
					GraphicsDevice.Present(form);
					TimeSpan wait = frame - (clock.Elapsed - start);
					if (wait > TimeSpan.Zero)
					{
						Thread.Sleep(wait);
					}
				}
			}
		}

		/// <summary>
		/// For tests: one Update and Draw with this elapsed time; the first call initializes, no window.
		/// </summary>
		public void Tick(TimeSpan elapsed)
		{
			if (!started)
			{
				Start();
			}
			Step(elapsed);
		}

		void Start()
		{
			started = true;
			GraphicsDevice = new GraphicsDevice(graphicsDeviceManager.PreferredBackBufferWidth, graphicsDeviceManager.PreferredBackBufferHeight);
			Initialize();
		}

		void Step(TimeSpan elapsed)
		{
			GameTime gameTime = new GameTime(elapsed);
			Update(gameTime);
			Draw(gameTime);
		}

		/// <summary>
		/// Initializes the components, then calls LoadContent.
		/// </summary>
		protected virtual void Initialize()
		{
			foreach (GameComponent component in Components.ToArray())
			{
				component.Initialize();
			}
			LoadContent();
		}

		protected virtual void LoadContent()
		{
		}

		protected virtual void UnloadContent()
		{
		}

		/// <summary>
		/// Updates the components in the order they were added.
		/// </summary>
		protected virtual void Update(GameTime gameTime)
		{
			foreach (GameComponent component in Components.ToArray())
			{
				component.Update(gameTime);
			}
		}

		/// <summary>
		/// Draws the drawable components by DrawOrder.
		/// </summary>
		protected virtual void Draw(GameTime gameTime)
		{
			List<DrawableGameComponent> drawables = new List<DrawableGameComponent>();
			foreach (GameComponent component in Components)
			{
				if (component is DrawableGameComponent)
				{
					drawables.Add((DrawableGameComponent)component);
				}
			}
			drawables.Sort((a, b) => a.DrawOrder.CompareTo(b.DrawOrder));
			foreach (DrawableGameComponent drawable in drawables)
			{
				drawable.Draw(gameTime);
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Calls UnloadContent once.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
				UnloadContent();
			}
		}
	}

	/// <summary>
	/// The game's window: it takes every key, so that arrows, Enter and Escape reach the keyboard.
	/// </summary>
	class GameForm : Form
	{
		public GameForm(int width, int height)
		{
			Text = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
			ClientSize = new System.Drawing.Size(width, height);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			KeyPreview = true;
			KeyDown += delegate(object sender, KeyEventArgs e) { Keyboard.Press((Input.Keys)e.KeyCode); };
			KeyUp += delegate(object sender, KeyEventArgs e) { Keyboard.Release((Input.Keys)e.KeyCode); };
		}

		protected override bool IsInputKey(System.Windows.Forms.Keys keyData)
		{
			return true;
		}
	}
}
