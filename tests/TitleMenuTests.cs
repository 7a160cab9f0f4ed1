/*
 * Drives the title menu through its items and the screens they open: credits, the overwrite
 * warning, the marketplace guide, the purchase screen and exit. Menu builds a harness in trial or
 * full mode, with an optional save, and takes it to the menu; the tests then press keys and read
 * private fields such as cursorIndex by name. Item indexes depend on the mode and the save. Index
 * 0 is Continue and exists only with a save, 1 is New Game and 2 is Credits; in trial, 3 is
 * Purchase and 4 is Exit, while the full game has Exit at 3. Commands() lists InputManager's
 * active commands so the menu and zone command sets can be compared frame by frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace LightsEnd.Tests
{
	public class TitleMenuTests
	{
		/// <summary>
		/// A game at its title menu, in trial or full mode, with a save of the zone unless 0.
		/// </summary>
		static GameHarness Menu(bool trial, int save)
		{
			GameHarness h = new GameHarness();
			// The trial flag and the save are set before ToTitleMenu, so the menu is built with
			// the items they imply.
			Guide.IsTrialMode = trial;
			if (save != 0)
			{
				GameHarness.WriteSave(save);
			}
			h.ToTitleMenu();
			return h;
		}

		static int Cursor(GameHarness h)
		{
			return GameHarness.Get<int>(h.Game, "cursorIndex");
		}

		static bool Field(GameHarness h, string name)
		{
			return GameHarness.Get<bool>(h.Game, name);
		}

		/// <summary>
		/// Presses the key with the guide kept open past the frame, and says whether it opened.
		/// </summary>
		static bool OpensGuide(GameHarness h, Keys key)
		{
			// GamerServicesComponent is taken out for the press so the guide is not processed
			// during that frame. It is then put back and given one frame before the result is
			// returned.
			GameComponent services = h.Game.Components.Find(c => c is GamerServicesComponent);
			h.Game.Components.Remove(services);
			h.Press(key);
			bool shown = Guide.IsVisible;
			h.Game.Components.Add(services);
			h.Frames(1);
			return shown;
		}

		[Fact]
		public void Job05_TitleMenuWrapsUpAndDown()
		{
			using (GameHarness h = Menu(true, 0))
			{
				Assert.Equal(1, Cursor(h));
				// From New Game, three Downs reach Exit at 4. S then wraps back to 1, Up wraps to
				// 4, and W moves to 3, so S and W act as Down and Up.
				h.Press(Keys.Down);
				h.Press(Keys.Down);
				h.Press(Keys.Down);
				Assert.Equal(4, Cursor(h));
				h.Press(Keys.S);
				Assert.Equal(1, Cursor(h));
				h.Press(Keys.Up);
				Assert.Equal(4, Cursor(h));
				h.Press(Keys.W);
				Assert.Equal(3, Cursor(h));
			}
		}

		/// <summary>
		/// The cursor starts on the first item, Up wraps it to the last, and Down back to the first.
		/// </summary>
		static void AssertWraps(bool trial, int save, int first, int last)
		{
			using (GameHarness h = Menu(trial, save))
			{
				Assert.Equal(first, Cursor(h));
				h.Press(Keys.Up);
				Assert.Equal(last, Cursor(h));
				h.Press(Keys.Down);
				Assert.Equal(first, Cursor(h));
			}
		}

		[Fact]
		public void MenuWrapsOverContinueOnlyWithASaveAndOverPurchaseOnlyInTrial()
		{
			// Trial with a save spans 0 to 4, full mode without a save spans 1 to 3, and full mode
			// with a save spans 0 to 3.
			AssertWraps(true, 3, 0, 4);
			AssertWraps(false, 0, 1, 3);
			AssertWraps(false, 3, 0, 3);
		}

		[Fact]
		public void Job06_NewGameStartsTheStartZone()
		{
			using (GameHarness h = Menu(true, 0))
			{
				h.Press(Keys.Enter);
				Assert.False(Field(h, "inTitleScreen"));
				Assert.Equal(G.StartZone, h.Game.CurrentZoneIndex);
				h.Until(() => h.Game.CurZone.Presentable(), "the zone");
			}
		}

		[Fact]
		public void OverwriteWarningCancelKeepsTheSaveAndOkDeletesItAndStarts()
		{
			using (GameHarness h = Menu(true, 3))
			{
				// With a save the cursor starts on Continue, so one Down reaches New Game, and
				// Enter brings up the warning with its cursor on 1.
				h.Press(Keys.Down);
				h.Press(Keys.Enter);
				Assert.True(Field(h, "warningScreen"));
				Assert.Equal(1, GameHarness.Get<int>(h.Game, "warningCursorIndex"));
				h.Press(Keys.Down);
				Assert.Equal(0, GameHarness.Get<int>(h.Game, "warningCursorIndex"));
				// Back on 1, Enter closes the warning and keeps the save. A second Enter reopens
				// it, and Escape closes it as well.
				h.Press(Keys.Up);
				h.Press(Keys.Enter);
				Assert.False(Field(h, "warningScreen"));
				h.Press(Keys.Enter);
				h.Press(Keys.Escape);
				Assert.False(Field(h, "warningScreen"));
				Assert.True(Field(h, "inTitleScreen"));
				Assert.Equal(1, Cursor(h));
				Assert.True(File.Exists(GameHarness.SavePath));
				h.Press(Keys.Enter);
				// Up moves the warning cursor to 0, and Enter then starts a new game and deletes
				// the save, which the test waits for over later frames.
				h.Press(Keys.Up);
				h.Press(Keys.Enter);
				Assert.False(Field(h, "inTitleScreen"));
				Assert.Equal(G.StartZone, h.Game.CurrentZoneIndex);
				h.Until(() => !File.Exists(GameHarness.SavePath), "the save to be deleted");
			}
		}

		[Fact]
		public void Job07_ContinueStartsTheSavedZone()
		{
			using (GameHarness h = Menu(true, 3))
			{
				h.Press(Keys.Enter);
				Assert.False(Field(h, "inTitleScreen"));
				Assert.Equal(3, h.Game.CurrentZoneIndex);
				h.Until(() => h.Game.CurZone.Presentable(), "the zone");
			}
		}

		[Fact]
		public void Job08_CreditsShowAndClose()
		{
			using (GameHarness h = Menu(true, 0))
			{
				h.Press(Keys.Down);
				h.Press(Keys.Enter);
				Assert.True(Field(h, "creditsScreen"));
				h.Press(Keys.Down);
				Assert.True(Field(h, "creditsScreen"));
				h.Press(Keys.Enter);
				Assert.False(Field(h, "creditsScreen"));
				Assert.Equal(2, Cursor(h));
				Assert.True(Field(h, "inTitleScreen"));
			}
		}

		[Fact]
		public void Job09_PurchaseOpensTheMarketplaceSignedInElseTheError()
		{
			using (GameHarness h = Menu(true, 0))
			{
				// Two Ups from New Game wrap to Exit and then reach Purchase at 3.
				h.Press(Keys.Up);
				h.Press(Keys.Up);
				Assert.True(OpensGuide(h, Keys.Enter));
				Assert.True(h.Game.IsTrialMode());
				Assert.False(Field(h, "showPurchaseError"));
				// Signing out brings the cursor back to New Game.
				GameHarness.SignOut();
				h.Frames(1);
				Assert.Equal(1, Cursor(h));
				h.Press(Keys.Down);
				h.Press(Keys.Down);
				// Signed out, Purchase shows the error screen instead of the guide, and while that
				// screen is up Down leaves the cursor on 3.
				Assert.False(OpensGuide(h, Keys.Enter));
				Assert.True(Field(h, "showPurchaseError"));
				h.Press(Keys.Down);
				Assert.Equal(3, Cursor(h));
				h.Press(Keys.Enter);
				Assert.False(Field(h, "showPurchaseError"));
				Assert.True(Field(h, "inTitleScreen"));
			}
		}

		[Fact]
		public void Job10_ExitShowsThePurchaseScreenInTrialElseExits()
		{
			using (GameHarness h = Menu(true, 0))
			{
				// Up from New Game wraps to Exit. In trial, Enter there opens the purchase screen
				// instead of quitting.
				h.Press(Keys.Up);
				h.Press(Keys.Enter);
				Assert.True(Field(h, "purchaseScreen"));
				h.Press(Keys.Escape);
				Assert.False(Field(h, "purchaseScreen"));
				Assert.False(h.Exited);
				h.Press(Keys.Enter);
				// On the purchase screen P opens the guide and the screen stays up. After Settle,
				// Enter quits and sets Abort on the game's Abort object.
				Assert.True(OpensGuide(h, Keys.P));
				Assert.True(Field(h, "purchaseScreen"));
				h.Settle();
				h.Press(Keys.Enter);
				Assert.True(h.Exited);
				Assert.True(h.Game.Abort.Abort);
			}
			using (GameHarness h = Menu(false, 0))
			{
				// The full game has no purchase screen, so Exit quits at once.
				h.Press(Keys.Up);
				h.Settle();
				h.Press(Keys.Enter);
				Assert.False(Field(h, "purchaseScreen"));
				Assert.True(h.Exited);
			}
		}

		[Fact]
		public void Job11_TrialEndsPlayPastZone7()
		{
			using (GameHarness h = Menu(true, 7))
			{
				// In trial, continuing a save of zone 7 keeps the game running, while a save of
				// zone 8 quits as soon as that zone is entered.
				h.Press(Keys.Enter);
				h.Frames(5);
				Assert.Equal(7, h.Game.CurrentZoneIndex);
				Assert.False(h.Exited);
			}
			using (GameHarness h = Menu(true, 8))
			{
				h.Press(Keys.Enter);
				Assert.Equal(8, h.Game.CurrentZoneIndex);
				Assert.True(h.Exited);
			}
		}

		/// <summary>
		/// The active input commands, sorted, each marked * while still activating.
		/// </summary>
		internal static string Commands()
		{
			List<string> names = new List<string>();
			foreach (object entry in GameHarness.Get<IList>(typeof(InputManager), "activatedCommands"))
			{
				// Each activated entry is read by reflection for its Command and its
				// StillActivating flag.
				names.Add(GameHarness.Get<InputManager.InputCommand>(entry, "Command") + (GameHarness.Get<bool>(entry, "StillActivating") ? "*" : ""));
			}
			// Ordinal sorting gives a fixed order, so whole command sets can be compared as single
			// strings.
			names.Sort(StringComparer.Ordinal);
			return string.Join(" ", names);
		}

		[Fact]
		public void CommandsActivateFromTheNextFrameAndPauseRestoresTheZoneSet()
		{
			using (GameHarness h = Menu(true, 0))
			{
				Assert.Equal("MenuCancel MenuNavigateDown MenuNavigateUp MenuOK MenuPurchase", Commands());
				// Holding Enter starts the game. The zone's commands appear at once, all marked as
				// still activating, and the mark clears the frame after Enter is let go.
				Keyboard.Press(Keys.Enter);
				h.Frames(1);
				Assert.Equal("MenuOpen* MoveDown* MoveLeft* MoveRight* MoveUp* Speak* SwitchCharacter*", Commands());
				Keyboard.Release(Keys.Enter);
				h.Frames(1);
				string zoneSet = "MenuOpen MoveDown MoveLeft MoveRight MoveUp Speak SwitchCharacter";
				Assert.Equal(zoneSet, Commands());
				h.Until(() => h.Game.CurZone.Presentable(), "the zone");
				// Pausing swaps in the menu set, which is again marked as activating while F1 is
				// held.
				Keyboard.Press(Keys.F1);
				h.Frames(1);
				Assert.True(Field(h, "pauseScreen"));
				Assert.Equal("MenuCancel* MenuNavigateDown* MenuNavigateUp* MenuOK* MenuPurchase*", Commands());
				Keyboard.Release(Keys.F1);
				h.Frames(1);
				// Resuming brings back the zone's own entries, already active.
				Keyboard.Press(Keys.Escape);
				h.Frames(1);
				Keyboard.Release(Keys.Escape);
				Assert.False(Field(h, "pauseScreen"));
				Assert.Equal(zoneSet, Commands());
			}
		}
	}
}
