/*
 * Exercises the static switches on G by setting one or two before a GameHarness is built and
 * checking what the game does with them. Those switches are shared by every harness and test, so
 * each test changes them inside try and puts the usual value back in finally, even when an
 * assertion fails. Private game state is read by field name through GameHarness.Get, and the back
 * buffer is read as a System.Drawing bitmap to see what was drawn. ToMenu and UnloadedZone set up
 * the common starting points: the title menu, and a zone that must load from scratch.
 */
using System;
using System.Collections;
using System.Drawing;
using LightsEndData;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace LightsEnd.Tests
{
	/// <summary>
	/// Job 28: the settings in G. Each test sets them back as they were.
	/// </summary>
	public class SettingsTests
	{
		/// <summary>
		/// Reads the private "inSysabex" flag. Each harness starts with it set, and the tests wait
		/// for it to clear.
		/// </summary>
		static bool InSplash(GameHarness h)
		{
			return GameHarness.Get<bool>(h.Game, "inSysabex");
		}

		/// <summary>
		/// Through the sign-in and the trial welcome (closed by OK) to the title menu.
		/// </summary>
		static void ToMenu(GameHarness h)
		{
			// Each Enter press waits on its own condition: the first on the splash clearing, the
			// second on the save lookup finishing.
			h.Until(() => !InSplash(h), "the title");
			h.Press(Keys.Enter);
			h.Until(() => GameHarness.Get<bool>(h.Game, "saveFileLoaded"), "the save to be looked for");
			h.Press(Keys.Enter);
		}

		/// <summary>
		/// Whether anything but black is drawn in the area of the back buffer.
		/// </summary>
		static bool Drawn(GameHarness h, Rectangle area)
		{
			// System.Drawing is imported, so Rectangle and Color here are the GDI types, and the
			// bitmap is read from the graphics device's private BackBuffer field.
			Bitmap buffer = GameHarness.Get<Bitmap>(h.Game.GraphicsDevice, "BackBuffer");
			for (int y = area.Top; y < area.Bottom; y++)
			{
				for (int x = area.Left; x < area.Right; x++)
				{
					// Masking with 0xffffff drops the alpha, so only the colour channels count.
					// The scan stops at the first pixel that is not black.
					if ((buffer.GetPixel(x, y).ToArgb() & 0xffffff) != 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// A zone whose definition the cache no longer holds, so that it loads anew.
		/// </summary>
		static int UnloadedZone()
		{
			// The zones cache is a static list on AssetManager. Entries left there by earlier
			// tests would let the zone come back already loaded.
			IList loaded = GameHarness.Get<IList>(typeof(AssetManager), "zones");
			// The walk runs backwards so that RemoveAt never shifts an entry still to be checked.
			// Every matching entry is removed, not just the first.
			for (int i = loaded.Count - 1; i >= 0; i--)
			{
				if (((AssetData<ZoneData>)loaded[i]).Name == "Zones/" + G.ZoneNames[3] + "/Definition")
				{
					loaded.RemoveAt(i);
				}
			}
			// Always zone 3, the zone whose definition was just dropped from the cache.
			return 3;
		}

		[Fact]
		public void Job28_SkipSysabexAndPasswordProtectAtTheSplash()
		{
			try
			{
				G.SkipSysabex = true;
				using (GameHarness h = new GameHarness())
				{
					h.Until(() => !InSplash(h), "the title");
					// A skipped splash ends with its progress under 2.0, while the start tests see
					// it pass 2.0 when it runs in full.
					Assert.True(GameHarness.Get<float>(h.Game, "sysabexProgress") < 2.0f);
				}
				G.SkipSysabex = false;
				G.PasswordProtect = true;
				using (GameHarness h = new GameHarness())
				{
					// After 90 frames the protected splash is still up, and it stays up after the
					// seven keys below.
					h.Frames(90);
					Assert.True(InSplash(h));
					// A wrong key does not set the word back.
					foreach (Keys key in new[] { Keys.C, Keys.R, Keys.Y, Keys.E, Keys.S, Keys.T, Keys.A })
					{
						h.Press(key);
					}
					h.Frames(5);
					Assert.True(InSplash(h));
					// The eighth key is enough on its own to leave the splash within that same
					// press.
					h.Press(Keys.L);
					Assert.False(InSplash(h));
				}
			}
			finally
			{
				G.SkipSysabex = false;
				G.PasswordProtect = false;
			}
		}

		[Fact]
		public void Job28_AutoLoadStartsTheStartZoneWithoutTheMenu()
		{
			try
			{
				G.AutoLoad = true;
				using (GameHarness h = new GameHarness())
				{
					// With AutoLoad on, going through the menu presses lands in the start zone,
					// and the title texture has been dropped.
					ToMenu(h);
					Assert.False(GameHarness.Get<bool>(h.Game, "inTitleScreen"));
					Assert.Equal(G.StartZone, h.Game.CurrentZoneIndex);
					Assert.Null(GameHarness.Get<object>(h.Game, "titleScreenTexture"));
				}
			}
			finally
			{
				G.AutoLoad = false;
			}
		}

		[Fact]
		public void Job28_StartZoneIsWhereNewGameStarts()
		{
			try
			{
				G.StartZone = 2;
				using (GameHarness h = new GameHarness())
				{
					ToMenu(h);
					h.Press(Keys.Enter);
					Assert.Equal(2, h.Game.CurrentZoneIndex);
					h.Until(() => h.Game.CurZone.Presentable(), "the zone");
				}
			}
			finally
			{
				G.StartZone = 1;
			}
		}

		[Fact]
		public void Job28_EnableSoundOffLoadsAndPlaysNothing()
		{
			try
			{
				G.EnableSound = false;
				// The sound-effect bank count is taken before the harness is built, so any bank
				// loaded during start-up would show up as a difference.
				int banks = GameHarness.Get<IList>(typeof(AudioManager), "sfxBanks").Count;
				using (GameHarness h = new GameHarness())
				{
					// The current music cue is captured once the harness exists. It must be the
					// very same object after reaching the menu, which shows no new cue was
					// started.
					Cue music = StartTests.Music();
					ToMenu(h);
					Assert.Equal(banks, GameHarness.Get<IList>(typeof(AudioManager), "sfxBanks").Count);
					Assert.Same(music, StartTests.Music());
				}
			}
			finally
			{
				G.EnableSound = true;
			}
		}

		[Fact]
		public void Job28_ForceTrialModeMakesAPaidGameATrial()
		{
			try
			{
				G.ForceTrialMode = true;
				using (GameHarness h = new GameHarness())
				{
					// Trial mode is turned off on the guide after the game is built, yet the
					// forced setting still makes IsTrialMode report true.
					Guide.IsTrialMode = false;
					h.Until(() => !InSplash(h), "the title");
					Assert.True(h.Game.IsTrialMode());
				}
			}
			finally
			{
				G.ForceTrialMode = false;
				Guide.SimulateTrialMode = false;
			}
		}

		[Fact]
		public void Job28_DebugFeaturesWarpZonesAndQuit()
		{
			try
			{
				G.EnableDebugFeatures = true;
				using (GameHarness h = new GameHarness())
				{
					ToMenu(h);
					// With debug features on, New Game still starts zone 1, and the debug commands
					// appear in the active command list.
					h.Press(Keys.Enter);
					Assert.Equal(1, h.Game.CurrentZoneIndex);
					foreach (InputManager.InputCommand command in new[] { InputManager.InputCommand.DebugRun, InputManager.InputCommand.DebugSkipGod, InputManager.InputCommand.DebugFastForward })
					{
						// Commands() returns one joined string, so each check here is a substring
						// test on that string.
						Assert.Contains(command.ToString(), TitleMenuTests.Commands());
					}
					h.Until(() => h.Game.CurZone.Presentable(), "the zone");
					// F3 steps forward to zone 2, F2 goes back to zone 1, and F6 quits the game.
					h.Press(Keys.F3);
					Assert.Equal(2, h.Game.CurrentZoneIndex);
					h.Until(() => h.Game.CurZone.Presentable(), "the next zone");
					// The frame after the loading screen lets the (centred) right stick warp again.
					h.Frames(2);
					h.Press(Keys.F2);
					Assert.Equal(1, h.Game.CurrentZoneIndex);
					// Settle is called once both zones have finished loading and before F6 is
					// pressed.
					h.Until(() => h.Game.NextZone != null && h.Game.NextZone.FullyLoaded(), "the zones");
					h.Settle();
					h.Press(Keys.F6);
					Assert.True(h.Exited);
				}
			}
			finally
			{
				G.EnableDebugFeatures = false;
			}
		}

		[Fact]
		public void Job28_LoadingScreensHoldInputUntilTheZoneIsPresentable()
		{
			try
			{
				// Both loading-screen settings run against a freshly uncached zone 3 and a save
				// that points at it, so the continue path always has to load it.
				foreach (bool screens in new[] { true, false })
				{
					G.LoadingScreens = screens;
					int zone = UnloadedZone();
					using (GameHarness h = new GameHarness())
					{
						Guide.IsTrialMode = false;
						GameHarness.WriteSave(zone);
						h.Until(() => !InSplash(h), "the title");
						// Holding the game's abort lock holds the loader before its next load.
						lock (h.Game.Abort)
						{
							// The full game has no welcome: the second A continues the save.
							ToMenu(h);
							Assert.Equal(zone, h.Game.CurrentZoneIndex);
							Assert.False(h.Game.CurZone.Presentable());
							Assert.Equal(screens, GameHarness.Get<bool>(h.Game, "inLoadingScreen"));
							// Input waits for the zone only behind the loading screen.
							h.Press(Keys.F1);
							Assert.Equal(!screens, GameHarness.Get<bool>(h.Game, "pauseScreen"));
						}
						// Once outside the lock the loader runs again, and the zone must become
						// presentable before the harness is disposed.
						h.Until(() => h.Game.CurZone.Presentable(), "the zone");
					}
				}
			}
			finally
			{
				G.LoadingScreens = true;
			}
		}

		[Fact]
		public void Job28_SafeAreaOverlayAndShowFPS()
		{
			try
			{
				G.DrawSafeAreaOverlay = true;
				using (GameHarness h = new GameHarness())
				{
					h.Frames(1);
					// The pixel at (60, 360) must be strongly red, while the 10 by 10 area at
					// (140, 80) must stay black.
					Color shade = GameHarness.Get<Bitmap>(h.Game.GraphicsDevice, "BackBuffer").GetPixel(60, 360);
					Assert.True(shade.R > 100 && shade.G < 50 && shade.B < 50);
					Assert.False(Drawn(h, new Rectangle(140, 80, 10, 10)));
					ToMenu(h);
					h.Press(Keys.Enter);
					h.Until(() => h.Game.CurZone.Presentable(), "the zone");
					h.Frames(2);
					// The private fpsRecord array on F is fetched once. Before ShowFPS every entry
					// is 100, and after it at least one entry must be within 0.1 of 1 / 0.033,
					// about 30.3.
					float[] record = GameHarness.Get<float[]>(typeof(F), "fpsRecord");
					Assert.All(record, fps => Assert.Equal(100, fps));
					G.ShowFPS = true;
					h.Frames(2);
					Assert.Contains(record, fps => Math.Abs(fps - 1 / 0.033f) < 0.1f);
				}
			}
			finally
			{
				G.DrawSafeAreaOverlay = false;
				G.ShowFPS = false;
			}
		}
	}
}
