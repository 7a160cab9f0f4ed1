using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LightsEnd.Tests
{
	/// <summary>
	/// Starts the game as Main does (ConstructSingleton, then the stand-in's Tick in place of Run's
	/// loop) and drives it frame by frame, with keys held through the stand-in's keyboard. Dispose
	/// ends it as Main does. Each test starts with no save, nobody signed in and trial mode on.
	/// </summary>
	sealed class GameHarness : IDisposable
	{
		public static readonly TimeSpan Frame = TimeSpan.FromMilliseconds(33);

		public LightsEndGame Game;

		public GameHarness()
		{
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			if (Directory.Exists("SavedGames"))
			{
				Directory.Delete("SavedGames", true);
			}
			SignOut();
			// An earlier game's save, input commands and dialog stay in statics: a fresh process has none.
			Set(typeof(Save), "zoneLoaded", 0);
			DialogManager.Flush();
			// The earlier game disposed its music bank: this game loads its own.
			Set(typeof(AudioManager), "musicBank", null);
			Get<IList>(typeof(AssetManager), "musicBanks").Clear();
			Set(typeof(AudioManager), "musicUpdateRunOnce", false);
			Set(typeof(AudioManager), "queuedMusic", "");
			Get<IList>(typeof(InputManager), "activatedCommands").Clear();
			Get<IList>(typeof(InputManager), "savedCommands").Clear();
			Guide.IsTrialMode = true;
			LightsEndGame.ConstructSingleton();
			Game = LightsEndGame.Get();
		}

		/// <summary>
		/// Runs n frames, giving the loader thread a moment between them.
		/// </summary>
		public void Frames(int n)
		{
			for (int i = 0; i < n; i++)
			{
				Game.Tick(Frame);
				Thread.Sleep(1);
			}
		}

		/// <summary>
		/// Runs frames until the condition holds; fails after 30 s of real time.
		/// </summary>
		public void Until(Func<bool> condition, string what)
		{
			DateTime end = DateTime.Now.AddSeconds(30);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
				Frames(1);
			}
		}

		/// <summary>
		/// Holds the key for one frame, then lets it go for one.
		/// </summary>
		public void Press(Keys key)
		{
			Keyboard.Press(key);
			Frames(1);
			Keyboard.Release(key);
			Frames(1);
		}

		/// <summary>
		/// Through the splash and the first sign-in to the title menu: the pad's A (Enter) picks
		/// the player, the guide signs the profile in, and the trial welcome is closed.
		/// </summary>
		public void ToTitleMenu()
		{
			Until(() => !Get<bool>(Game, "inSysabex"), "the title");
			Press(Keys.Enter);
			Until(() => Get<bool>(Game, "saveFileLoaded"), "the save to be looked for");
			Press(Keys.Escape);
		}

		/// <summary>
		/// Signs every profile out, as a guide closed without a sign-in leaves it.
		/// </summary>
		public static void SignOut()
		{
			typeof(Gamer).GetField("signedInGamers", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Activator.CreateInstance(typeof(SignedInGamerCollection), true));
		}

		/// <summary>
		/// A save of the zone where the storage stand-in keeps it, for the title to find.
		/// </summary>
		public static void WriteSave(int zone)
		{
			Directory.CreateDirectory("SavedGames/LightsEnd");
			File.WriteAllBytes(SavePath, new byte[] { (byte)zone });
		}

		public const string SavePath = "SavedGames/LightsEnd/save.sav";

		/// <summary>
		/// Whether the game has called Exit.
		/// </summary>
		public bool Exited
		{
			get { return Get<bool>(Game, "exiting"); }
		}

		/// <summary>
		/// A private field of the object, or of the type when obj is a Type.
		/// </summary>
		public static T Get<T>(object obj, string name)
		{
			Type type = obj as Type ?? obj.GetType();
			FieldInfo field = null;
			for (Type t = type; field == null && t != null; t = t.BaseType)
			{
				field = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
			}
			return (T)field.GetValue(obj is Type ? null : obj);
		}

		public static void Set(object obj, string name, object value)
		{
			Type type = obj as Type ?? obj.GetType();
			type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).SetValue(obj is Type ? null : obj, value);
		}

		/// <summary>
		/// Waits for the loader thread to finish what is queued, so that no load is cut off, then
		/// ends the game as Main does.
		/// </summary>
		public void Dispose()
		{
			DateTime end = DateTime.Now.AddSeconds(10);
			while (DateTime.Now < end && Loading())
			{
				Thread.Sleep(5);
			}
			Keyboard.Release(Keys.Enter);
			Game.Dispose();
			Guide.IsTrialMode = true;
		}

		/// <summary>
		/// Runs frames until nothing has been loading for 5 frames running, so that an exit's abort,
		/// which makes the loader drop what is queued, cuts off no load.
		/// </summary>
		public void Settle()
		{
			int quiet = 0;
			Until(() => (Loading() ? quiet = 0 : ++quiet) >= 5, "the loads to end");
		}

		static bool Loading()
		{
			return AssetLoader.CurrentlyLoadingAsset != "" || LoaderBusy();
		}

		static bool LoaderBusy()
		{
			foreach (FieldInfo field in typeof(AssetLoader).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
			{
				ICollection queue = field.GetValue(null) as ICollection;
				if (queue != null && queue.Count > 0)
				{
					return true;
				}
			}
			return false;
		}
	}
}
