using System;
using System.Collections;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace LightsEnd.Tests
{
	/// <summary>
	/// Shared steps of the zone tests: New Game, playing scenes through with keys, walking,
	/// and the game's own zone change for the test zones under tests/Data.
	/// </summary>
	static class ZoneHarness
	{
		public static Zone Zone(this GameHarness h)
		{
			return h.Game.CurZone;
		}

		public static Character Pc
		{
			get { return Player.PlayerCharacter; }
		}

		/// <summary>
		/// From the title menu, New Game (the cursor starts on it without a save) into 01_Intro.
		/// </summary>
		public static void NewGame(this GameHarness h)
		{
			h.ToTitleMenu();
			h.Press(Keys.Enter);
			h.Until(() => h.Zone() != null && h.Zone().Presentable(), "01_Intro");
			h.Frames(1);
		}

		/// <summary>
		/// Runs scenes and dialogs to their end, hastening (Q) and going on (E) as a player does.
		/// </summary>
		public static void PlayScenes(this GameHarness h)
		{
			DateTime end = DateTime.Now.AddSeconds(30);
			while (h.Zone() != null && (DialogManager.Active() || h.Zone().SceneActive() || WhiteFlame.Active()))
			{
				Assert.True(DateTime.Now < end, "Scene stuck: dialog " + DialogText() + ", waiting on " + GameHarness.Get<object>(h.Zone(), "waitEntry") + ", flame " + WhiteFlame.Active());
				if (DialogManager.Active())
				{
					h.Press(Keys.Q);
					h.Press(Keys.E);
				}
				else
				{
					h.Frames(1);
				}
			}
			h.Frames(2);
		}

		/// <summary>
		/// New Game, then the intro scenes played through, in control of Wick in the meadow.
		/// </summary>
		public static void IntroPlayed(this GameHarness h)
		{
			h.NewGame();
			h.PlayScenes();
			Assert.Equal("Wick", Pc.Name);
		}

		public static void Hold(this GameHarness h, Keys key, int frames)
		{
			Keyboard.Press(key);
			h.Frames(frames);
			Keyboard.Release(key);
			h.Frames(1);
		}

		/// <summary>
		/// Holds the key until the condition holds (30 s at most).
		/// </summary>
		public static void HoldUntil(this GameHarness h, Keys key, Func<bool> condition, string what)
		{
			Keyboard.Press(key);
			try
			{
				h.Until(condition, what);
			}
			finally
			{
				Keyboard.Release(key);
			}
			h.Frames(1);
		}

		/// <summary>
		/// Walks the player's character to about (x, y) with the arrow keys, X first; stops where
		/// a scene starts on the way.
		/// </summary>
		public static void WalkTo(this GameHarness h, int x, int y)
		{
			Func<bool> scene = () => h.Zone().SceneActive() || DialogManager.Active();
			if (Pc.Position.X < x - 2)
			{
				h.HoldUntil(Keys.Right, () => Pc.Position.X >= x - 2 || scene(), "x " + x);
			}
			else if (Pc.Position.X > x + 2)
			{
				h.HoldUntil(Keys.Left, () => Pc.Position.X <= x + 2 || scene(), "x " + x);
			}
			if (scene())
			{
				return;
			}
			if (Pc.Position.Y < y - 2)
			{
				h.HoldUntil(Keys.Down, () => Pc.Position.Y >= y - 2 || scene(), "y " + y);
			}
			else if (Pc.Position.Y > y + 2)
			{
				h.HoldUntil(Keys.Up, () => Pc.Position.Y <= y + 2 || scene(), "y " + y);
			}
		}

		/// <summary>
		/// Holds the key until the character stops moving (blocked), so that it faces that way.
		/// </summary>
		public static void WalkUntilBlocked(this GameHarness h, Keys key)
		{
			Point last = new Point(-1, -1);
			Keyboard.Press(key);
			for (int i = 0; i < 300 && Pc.Position != last; i++)
			{
				last = Pc.Position;
				h.Frames(3);
			}
			Keyboard.Release(key);
			h.Frames(1);
		}

		/// <summary>
		/// From the meadow, around the wall and through the east edge into the hall, then into the
		/// HallEntry trigger, whose scene is played.
		/// </summary>
		public static void ToHall(this GameHarness h)
		{
			h.WalkTo(600, 540);
			h.WalkTo(600, 280);
			h.WalkTo(900, 280);
			h.WalkTo(900, 500);
			h.HoldUntil(Keys.Right, () => Pc.MyMap.Name == "Hall", "the hall");
			h.WalkTo(100, 500);
			h.PlayScenes();
		}

		/// <summary>
		/// In the hall, to sleeping Poompop, and talks to her: she wakes and goes home.
		/// </summary>
		public static Character WakePoompop(this GameHarness h)
		{
			h.ToHall();
			Character p = h.Zone().FindCharacter("Poompop");
			h.WalkTo(740, 560);
			h.WalkUntilBlocked(Keys.Right);
			h.Press(Keys.E);
			h.PlayScenes();
			return p;
		}

		/// <summary>
		/// Faces Crystal from the west, where she stands after the intro.
		/// </summary>
		public static Character ToCrystal(this GameHarness h)
		{
			Character c = h.Zone().FindCharacter("Crystal");
			h.WalkTo(400, 540);
			h.WalkTo(400, c.Position.Y);
			h.WalkUntilBlocked(Keys.Right);
			return c;
		}

		/// <summary>
		/// The text of the dialog shown, or null.
		/// </summary>
		public static string DialogText()
		{
			IList entries = Dialogs();
			return entries.Count == 0 ? null : string.Join(" ", GameHarness.Get<System.Collections.Generic.List<string>>(entries[0], "Lines").ToArray());
		}

		/// <summary>
		/// Turns the player's character by tapping a key for a frame.
		/// </summary>
		public static void Face(this GameHarness h, Keys key)
		{
			h.Hold(key, 1);
		}

		/// <summary>
		/// What the game's debug warp and new_zone do, into a zone by name (a test zone under
		/// tests/Data/Content/Zones, or a shipped one); waits until it is presentable.
		/// </summary>
		public static Zone ChangeZone(this GameHarness h, string name)
		{
			DialogManager.Flush();
			h.Game.CurrentZoneIndex = Array.IndexOf(G.ZoneNames, name);
			h.Game.CurZone = new Zone(name, false);
			h.Game.NextZone = null;
			h.Until(() => h.Zone().Presentable(), name);
			h.Frames(5);
			return h.Zone();
		}

		/// <summary>
		/// The name of the music cue playing (or queued to follow), from the audio stand-in.
		/// </summary>
		public static string Music()
		{
			object bank = GameHarness.Get<object>(typeof(AudioManager), "musicBank");
			object music = GameHarness.Get<object>(bank, "Asset");
			object cue = GameHarness.Get<object>(music, "nextMusicCue") ?? GameHarness.Get<object>(music, "musicCue");
			return cue == null ? null : (string)cue.GetType().GetProperty("Name").GetValue(cue, null);
		}

		/// <summary>
		/// The dialog entries the DialogManager holds.
		/// </summary>
		public static IList Dialogs()
		{
			return GameHarness.Get<IList>(typeof(DialogManager), "entries");
		}

		public static string ZoneName(Zone z)
		{
			return GameHarness.Get<string>(z, "name");
		}
	}
}
