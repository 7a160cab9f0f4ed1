/*
 * Covers the game's start-up path: the splash and its loading progress, the title music, picking
 * the player with the pad's A or Start, signing in and looking for the save, and the trial
 * welcome. Each test builds its own GameHarness and drives it either with single presses or with
 * keys held across several frames through Keyboard.Press and Release. State private to the game
 * and to AudioManager is read by field name through GameHarness.Get. Music() is shared with the
 * settings tests, which compare the playing cue before and after.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace LightsEnd.Tests
{
	public class StartTests
	{
		/// <summary>
		/// The music bank's current cue, or null.
		/// </summary>
		internal static Cue Music()
		{
			// The bank is a static AudioManager field and may be unset, or set with no asset yet.
			// Either case returns null instead of throwing.
			AssetData<MusicBank> bank = GameHarness.Get<AssetData<MusicBank>>(typeof(AudioManager), "musicBank");
			return bank == null || bank.Asset == null ? null : GameHarness.Get<Cue>(bank.Asset, "musicCue");
		}

		[Fact]
		public void Job01_SplashHoldsWhileLoadingThenTitlePlaysTitleMusic()
		{
			using (GameHarness h = new GameHarness())
			{
				// Thirty frames in, the splash is still up.
				h.Frames(30);
				Assert.True(GameHarness.Get<bool>(h.Game, "inSysabex"));
				// A frame of over a second, such as a loading hitch, counts whole, up to Update's cap.
				float progress = GameHarness.Get<float>(h.Game, "sysabexProgress");
				// A single tick of 1010 ms is expected to add exactly 1/30, about 0.0333, to the
				// progress, compared to four decimal places.
				h.Game.Tick(TimeSpan.FromMilliseconds(1010));
				Assert.Equal(progress + 1f / 30f, GameHarness.Get<float>(h.Game, "sysabexProgress"), 4);
				h.Until(() => !GameHarness.Get<bool>(h.Game, "inSysabex"), "the title");
				Assert.True(GameHarness.Get<float>(h.Game, "sysabexProgress") > 2.0f);
				Assert.True(Fonts.Loaded());
				Assert.True(h.Game.MenuAButton.Loaded());
				Assert.NotNull(GameHarness.Get<AssetData<Microsoft.Xna.Framework.Graphics.Texture2D>>(h.Game, "titleScreenTexture").Asset);
				Assert.True(AudioManager.MusicReady());
				// An earlier test may have left other music playing: the title fades it into its own.
				h.Until(() => Music() != null && Music().Name == "Title" && Music().IsPlaying, "the title music");
			}
		}

		[Fact]
		public void Job02_OnlyThePadsAOrStartPicksThePlayerAndChoosesNothingElse()
		{
			using (GameHarness h = new GameHarness())
			{
				Guide.IsTrialMode = false;
				h.Until(() => !GameHarness.Get<bool>(h.Game, "inSysabex"), "the title");
				// Space, E, Escape and Down are each pressed and released while the player is
				// being picked; none of them picks a player or asks for sign-in.
				h.Press(Keys.Space);
				h.Press(Keys.E);
				h.Press(Keys.Escape);
				h.Press(Keys.Down);
				Assert.True(h.Game.GettingPlayer);
				Assert.False(GameHarness.Get<bool>(h.Game, "askedToSignInOnce"));
				// A held through sign-in and the save's lookup starts nothing on the menu it reaches.
				Keyboard.Press(Keys.Enter);
				// One frame with Enter down is enough to pick PlayerIndex.One.
				h.Frames(1);
				Assert.False(h.Game.GettingPlayer);
				Assert.Equal(PlayerIndex.One, h.Game.CurrentPlayerIndex);
				h.Until(() => GameHarness.Get<bool>(h.Game, "saveFileLoaded"), "the save to be looked for");
				h.Frames(5);
				// Enter is released only after the save lookup and five more frames, and two
				// further frames let the release register.
				Keyboard.Release(Keys.Enter);
				h.Frames(2);
				Assert.True(GameHarness.Get<bool>(h.Game, "inTitleScreen"));
				Assert.False(GameHarness.Get<bool>(h.Game, "gotPlayerAHeld"));
				// Only a fresh press after the release starts play from the menu.
				h.Press(Keys.Enter);
				Assert.False(GameHarness.Get<bool>(h.Game, "inTitleScreen"));
			}
		}

		[Fact]
		public void Job03_SignedInTheSaveIsLookedForElseSavingIsOff()
		{
			using (GameHarness h = new GameHarness())
			{
				h.Until(() => !GameHarness.Get<bool>(h.Game, "inSysabex"), "the title");
				// The save, which names zone 3, is written after the splash but before the press,
				// so it exists when the signed-in player's save is looked for.
				GameHarness.WriteSave(3);
				h.Press(Keys.Enter);
				Assert.True(GameHarness.Get<bool>(h.Game, "askedToSignInOnce"));
				Assert.NotNull(Gamer.SignedInGamers[PlayerIndex.One]);
				h.Until(() => GameHarness.Get<bool>(h.Game, "saveFileLoaded"), "the save to be looked for");
				Assert.Equal(3, GameHarness.Get<int>(h.Game, "continueZone"));
			}
			using (GameHarness h = new GameHarness())
			{
				h.Until(() => !GameHarness.Get<bool>(h.Game, "inSysabex"), "the title");
				h.Frames(10);
				Assert.False(Save.SaveLoadDisabledMessage);
				GameHarness.WriteSave(3);
				h.Press(Keys.Enter);
				// The guide closes with nobody signed in.
				GameHarness.SignOut();
				h.Frames(30);
				Assert.True(GameHarness.Get<bool>(h.Game, "completedInitialSignIn"));
				// With nobody signed in, saving is reported as off, nothing was loaded, and the
				// continue zone stays 0.
				Assert.True(Save.SaveLoadDisabledMessage);
				Assert.Null(Gamer.SignedInGamers[PlayerIndex.One]);
				Assert.False(GameHarness.Get<bool>(h.Game, "saveFileLoaded"));
				Assert.Equal(0, GameHarness.Get<int>(h.Game, "continueZone"));
				h.Press(Keys.Escape);
				h.Press(Keys.Down);
				// With no save there is no Continue item, and the cursor ends on 2.
				Assert.Equal(2, GameHarness.Get<int>(h.Game, "cursorIndex"));
			}
		}

		[Fact]
		public void Job04_TrialWelcomeShowsUntilOk()
		{
			using (GameHarness h = new GameHarness())
			{
				h.Until(() => !GameHarness.Get<bool>(h.Game, "inSysabex"), "the title");
				// The press that picks the player, still held, leaves the welcome up.
				Keyboard.Press(Keys.Enter);
				h.Until(() => GameHarness.Get<bool>(h.Game, "saveFileLoaded"), "the save to be looked for");
				h.Frames(5);
				Keyboard.Release(Keys.Enter);
				h.Press(Keys.Down);
				h.Frames(30);
				// The welcome is still up after the Down press, and that press left the cursor on
				// 1.
				Assert.True(GameHarness.Get<bool>(h.Game, "trialWelcome"));
				Assert.Equal(1, GameHarness.Get<int>(h.Game, "cursorIndex"));
				// Enter closes the welcome and returns to the title menu, where Down now moves the
				// cursor.
				h.Press(Keys.Enter);
				Assert.False(GameHarness.Get<bool>(h.Game, "trialWelcome"));
				Assert.True(GameHarness.Get<bool>(h.Game, "inTitleScreen"));
				h.Press(Keys.Down);
				Assert.Equal(2, GameHarness.Get<int>(h.Game, "cursorIndex"));
			}
		}
	}
}
