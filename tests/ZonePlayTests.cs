/*
 * Plays numbered jobs from start to finish through GameHarness, pressing keys frame by frame and
 * checking both public state and private fields read by reflection. Each test owns one harness in
 * a using block and reaches a known starting point first, through IntroPlayed, NewGame or a
 * written save followed by the title menu. The tests then chain walking, talking, scenes,
 * switching, zone changes, saving, pausing and music. Pc, View, Dialogs, DialogText, Music and
 * ZoneName come in from ZoneHarness through the static using. Anim and MusicBank wrap two
 * reflective reads that several tests share.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using LightsEndData;
using Xunit;
using static LightsEnd.Tests.ZoneHarness;

namespace LightsEnd.Tests
{
	/// <summary>
	/// Jobs 12 to 27, played in 01_Intro (and the zones it leads to) from New Game.
	/// </summary>
	public class ZonePlayTests
	{
		/// <summary>
		/// Reads the private curAnim of any Animatable and returns its Name, so animation state is
		/// compared as a plain string such as "WalkRight".
		/// </summary>
		static string Anim(Animatable a)
		{
			return GameHarness.Get<AnimData>(a, "curAnim").Name;
		}

		/// <summary>
		/// Takes two reflective hops: the static musicBank field on AudioManager, then that
		/// object's Asset. Job26 checks the result against null before reading its fields.
		/// </summary>
		static object MusicBank()
		{
			return GameHarness.Get<object>(GameHarness.Get<object>(typeof(AudioManager), "musicBank"), "Asset");
		}

		[Fact]
		public void Job12_WalkingCollidesAnimatesAndCameraFollows()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				// IntroPlayed leaves Pc at (300, 540), and every later walk in this test is
				// measured from there.
				Assert.Equal(new Point(300, 540), Pc.Position);
				Keyboard.Press(Keys.Right);
				h.Frames(5);
				Assert.True(Pc.Position.X > 300);
				Assert.Equal(Character.FacingDirection.RIGHT, Pc.CurFacingDirection);
				Assert.Equal("WalkRight", Anim(Pc));
				Keyboard.Release(Keys.Right);
				// Two frames after the key is released are enough for the walk animation to give
				// way to the idle one facing the same way.
				h.Frames(2);
				Assert.Equal("IdleRight", Anim(Pc));
				// The view's Y equals Pc's Y minus half the screen height, so at this point the
				// camera is centred vertically on Pc.
				Assert.Equal(Pc.Position.Y - G.ScreenHeight / 2, View.Position.Y);

				// Each wall probe first walks back to a fixed point, so the stop position only
				// depends on the wall met in that direction.
				h.WalkTo(300, 540);
				h.WalkUntilBlocked(Keys.Up);
				// Stops are checked as bands rather than exact points, because only the band is
				// asserted for where movement halts against a wall.
				Assert.InRange(Pc.Position.Y, 440, 520);
				Assert.Equal("IdleUp", Anim(Pc));
				h.WalkTo(400, 660);
				h.WalkUntilBlocked(Keys.Right);
				Assert.InRange(Pc.Position.X, 440, 481);
				h.WalkTo(400, 540);
				h.WalkUntilBlocked(Keys.Right);
				// Walking right from y 540 gets farther (560 to 639) than from y 660 (440 to 481),
				// so the blocking wall differs between these rows.
				Assert.InRange(Pc.Position.X, 560, 639);
				h.WalkUntilBlocked(Keys.Down);
				Assert.InRange(Pc.Position.Y, 960, 1023);
				// At the bottom the view no longer follows Pc: its Y is held at 1024 -
				// ScreenHeight - 1, and X stays 0.
				Assert.Equal(1024 - G.ScreenHeight - 1, View.Position.Y);
				Assert.Equal(0, View.Position.X);
			}
		}

		[Fact]
		public void Job13_TalkingShowsPortraitRevealsHastensAndGoesOn()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				Character crystal = h.ToCrystal();
				h.Press(Keys.E);
				// The first dialog entry is kept in entry, so later reads follow this same object
				// even after the dialog moves on.
				object entry = Dialogs()[0];
				Assert.Same(crystal, GameHarness.Get<Character>(entry, "SpeakingCharacter"));
				Assert.Equal("Characters/Crystal/Calm", GameHarness.Get<AssetData<Microsoft.Xna.Framework.Graphics.Texture2D>>(entry, "PortraitTexture").Name);
				// GetNumDisplayCharacters is a private instance method, so it is invoked by
				// reflection on every call to read how many characters are revealed so far.
				Func<int> shown = () => (int)entry.GetType().GetMethod("GetNumDisplayCharacters", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(entry, null);
				int total = GameHarness.Get<int>(entry, "NumTextCharacters");
				h.Until(() => shown() > 0, "the text to show");
				int first = shown();
				h.Frames(2);
				// Two frames later the count has grown but is still under the total, which shows
				// the text appears gradually.
				Assert.True(shown() > first && shown() < total);
				h.Press(Keys.Q);
				// A single Q press reveals the whole text at once.
				Assert.Equal(total, shown());
				h.Press(Keys.E);
				h.Frames(1);
				// E then advances to the next entry, and its speaker is Wick.
				Assert.Equal("Wick", GameHarness.Get<Character>(Dialogs()[0], "SpeakingCharacter").Name);
				h.PlayScenes();
				Assert.True(Pc.CheckFlag("met_crystal"));
				// Once the scene has played, met_crystal is set and Crystal has moved to (490,
				// 720). Talking again below gives a different line, starting "The hall is east".
				Assert.Equal(new Point(490, 720), crystal.Position);

				h.ToCrystal();
				h.Press(Keys.E);
				h.Frames(1);
				Assert.StartsWith("The hall is east", DialogText());
			}
		}

		[Fact]
		public void Job14_NarrationRevealsLinesHeldHastenSpeedsAPrompt()
		{
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				h.Until(() => Dialogs().Count > 0, "the narration");
				object entry = Dialogs()[0];
				Assert.Equal("GodDialogEntry", entry.GetType().Name);
				// The ticker is sampled three times. plain is its gain over 10 frames, and held is
				// its gain over the next 10 frames with Q held. For example, a plain gain of 10
				// needs a held gain above 18.
				float t0 = GameHarness.Get<float>(entry, "ticker");
				h.Frames(10);
				float plain = GameHarness.Get<float>(entry, "ticker") - t0;
				h.Hold(Keys.Q, 10);
				float held = GameHarness.Get<float>(entry, "ticker") - t0 - plain;
				Assert.True(held > plain * 1.8f, "held " + held + " plain " + plain);
				// entry is typed as object, so Done is called by reflection. It is still false
				// while lines remain to show.
				Assert.False((bool)entry.GetType().GetMethod("Done").Invoke(entry, null));
				h.Until(() => GameHarness.Get<bool>(entry, "done"), "all lines");
				h.Frames(1);
				int lines = GameHarness.Get<System.Collections.Generic.List<string>>(entry, "Lines").Count;
				// The A prompt is centred horizontally below the last line. With 3 lines its Y is
				// 100 + 60 * 3 + 50 = 330.
				Assert.Equal(new Point(G.ScreenWidth / 2, 100 + 60 * lines + 50), h.Game.AButton.Position);
				h.Press(Keys.E);
				h.Frames(1);
				// E moves past the finished narration to a different entry.
				Assert.NotSame(entry, Dialogs()[0]);
			}
		}

		[Fact]
		public void Job15_UsingTheKnifeRunsItsSceneWithHelpPrompt()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				// The knife is looked up before the scene, so its Glint animation and its position
				// afterwards can both be checked on the same object.
				Prop knife = h.Zone().FindProp("Knife");
				h.WalkTo(600, 900);
				h.WalkTo(1100, 900);
				h.WalkUntilBlocked(Keys.Up);
				Assert.True(h.Zone().DrawHelpA);
				// Standing below the knife and facing it shows the A prompt at (1100, 710).
				Assert.Equal(new Point(1100, 710), h.Zone().DrawHelpPos);
				h.Press(Keys.E);
				// While the knife's scene runs, both interactions and item help are switched off.
				Assert.True(h.Zone().SceneActive());
				Assert.False(h.Zone().HelpWithItems);
				Assert.False(h.Zone().InteractionsEnabled);
				Assert.Equal("Glint", Anim(knife));
				h.PlayScenes();
				// After the scene the knife has been moved to (3000, 3000), has_knife is set and
				// interactions are back.
				Assert.Equal(new Point(3000, 3000), knife.Position);
				Assert.True(Pc.CheckFlag("has_knife"));
				Assert.True(h.Zone().InteractionsEnabled);
				h.Frames(2);
				Assert.False(h.Zone().DrawHelpA);
			}
		}

		[Fact]
		public void Job16_SwitchingPassesControlMidFlightAndPoompopHasHerMusic()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				Character wick = Pc;
				Character crystal = h.ToCrystal();
				// Space starts a WhiteFlame flight. Control stays with Wick at first, passes to
				// Crystal while the flame is still active, and then the flight ends with Sol
				// playing.
				h.Press(Keys.Space);
				Assert.True(WhiteFlame.Active());
				Assert.Same(wick, Pc);
				h.Until(() => Pc == crystal, "control to pass");
				Assert.True(WhiteFlame.Active());
				h.Until(() => !WhiteFlame.Active(), "the flight to end");
				Assert.Equal("Sol", Music());

				// With Poompop woken and reached, switching changes the music to Poompop at once,
				// before control has arrived in her.
				Character poompop = h.WakePoompop();
				h.WalkTo(Pc.Position.X, 250);
				h.WalkTo(1190, 250);
				h.WalkTo(1190, 500);
				h.WalkUntilBlocked(Keys.Right);
				h.Press(Keys.Space);
				Assert.Equal("Poompop", Music());
				h.Until(() => Pc == poompop && !WhiteFlame.Active(), "into Poompop");
			}
		}

		[Fact]
		public void Job17_HelpPromptsShowUntilEachIsDone()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				Character crystal = h.ToCrystal();
				Assert.True(h.Zone().DrawHelpA);
				Assert.False(h.Zone().DrawHelpY);
				// Next to Crystal only the A prompt shows, placed 85 above her position.
				Assert.Equal(new Point(crystal.Position.X, crystal.Position.Y - 85), h.Zone().DrawHelpPos);
				h.Press(Keys.E);
				// Talking once clears HelpWithDialog. From then on, standing by Crystal shows the
				// Y prompt instead of A.
				Assert.False(h.Zone().HelpWithDialog);
				h.PlayScenes();
				h.ToCrystal();
				Assert.False(h.Zone().DrawHelpA);
				Assert.True(h.Zone().DrawHelpY);
				h.Press(Keys.Space);
				// Switching once clears HelpWithSwitching. After the flight neither prompt shows,
				// while HelpWithItems is still set.
				Assert.False(h.Zone().HelpWithSwitching);
				h.Until(() => !WhiteFlame.Active(), "the flight");
				h.Frames(2);
				Assert.False(h.Zone().DrawHelpA || h.Zone().DrawHelpY);
				Assert.True(h.Zone().HelpWithItems);
			}
		}

		[Fact]
		public void Job18_PortalsAndDoorsBothWaysAndCharactersWalkHome()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				h.WalkTo(600, 540);
				h.WalkTo(600, 280);
				h.WalkTo(900, 280);
				h.WalkTo(900, 500);
				// The Y coordinate is recorded so the crossing can be shown to keep it: Pc arrives
				// in Hall at X below 10 with the same Y.
				int y = Pc.Position.Y;
				h.HoldUntil(Keys.Right, () => Pc.MyMap.Name == "Hall", "the hall");
				Assert.True(Pc.Position.X < 10);
				Assert.Equal(y, Pc.Position.Y);
				h.WalkTo(100, 500);
				// Entering the hall plays a scene in which Crystal is in Hall too. She then goes
				// back to Meadow by herself.
				h.PlayScenes();
				Character crystal = h.Zone().FindCharacter("Crystal");
				Assert.Equal("Hall", crystal.MyMap.Name);
				int minX = crystal.Position.X;
				// minX keeps the smallest X Crystal reaches while still in Hall. A value under 40
				// shows she walked to the left edge before crossing.
				h.Until(() =>
				{
					minX = Math.Min(minX, crystal.MyMap.Name == "Hall" ? crystal.Position.X : minX);
					return crystal.MyMap.Name == "Meadow";
				}, "Crystal home");
				Assert.True(minX < 40);
				// Back home in Meadow she stands at (460, 660) facing left.
				Assert.Equal(new Point(460, 660), crystal.Position);
				Assert.Equal(Character.FacingDirection.LEFT, crystal.CurFacingDirection);

				h.WalkTo(750, 820);
				h.HoldUntil(Keys.Down, () => Pc.MyMap.Name == "Meadow", "the meadow door");
				// The door from Hall lands in Meadow at Y 201, and the way back lands in Hall at Y
				// 859. X stays 750 both ways.
				Assert.Equal(750, Pc.Position.X);
				Assert.Equal(201, Pc.Position.Y);
				h.HoldUntil(Keys.Up, () => Pc.MyMap.Name == "Hall", "the hall door");
				Assert.Equal(750, Pc.Position.X);
				Assert.Equal(859, Pc.Position.Y);
			}
		}

		[Fact]
		public void Job19_HallEntryTriggerFiresOnceOnEntry()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				h.ToHall();
				Character crystal = h.Zone().FindCharacter("Crystal");
				// Entering the hall sets crystal_followed, and after Crystal has gone home,
				// walking over the entry area again starts no scene or dialog.
				Assert.True(Pc.CheckFlag("crystal_followed"));
				h.Until(() => crystal.MyMap.Name == "Meadow", "Crystal home");
				h.WalkTo(150, 450);
				Assert.False(h.Zone().SceneActive() || DialogManager.Active());
				h.WalkTo(300, 450);
				// Leaving toward 300 and coming back to 100 re-enters the same ground. Five frames
				// later there is still no dialog and Crystal stays in Meadow, so the trigger does
				// not fire again.
				h.WalkTo(100, 450);
				h.Frames(5);
				Assert.False(DialogManager.Active());
				Assert.Equal("Meadow", crystal.MyMap.Name);
			}
		}

		[Fact]
		public void Job20_IntroSceneCarriesOutItsCommands()
		{
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				Zone z = h.Zone();
				// At a New Game the intro scene is running: interactions are off and the flame is
				// a statue.
				Assert.False(z.InteractionsEnabled);
				Assert.True(z.FlameIsStatue);
				float quake = 0, blur = 0, flash = 0;
				bool idol = false;
				// The effects are short-lived, so each frame this loop records the peak shake,
				// blur and flash, and whether IntroIdol was ever set. It closes any dialog with Q
				// then E, and ends once neither a scene nor a dialog is active.
				h.Until(() =>
				{
					if (DialogManager.Active())
					{
						h.Press(Keys.Q);
						h.Press(Keys.E);
					}
					quake = Math.Max(quake, Math.Abs(z.EarthquakeOffset.X) + Math.Abs(z.EarthquakeOffset.Y));
					blur = Math.Max(blur, GameHarness.Get<float>(z, "blur"));
					flash = Math.Max(flash, GameHarness.Get<float>(z, "flash"));
					idol |= z.IntroIdol;
					return !z.SceneActive() && !DialogManager.Active();
				}, "the intro");
				// The shake must have happened but stayed within 8 in summed X and Y offset.
				// Afterwards it is back to zero with brightness 1.
				Assert.InRange(quake, 0.01f, 8);
				Assert.Equal(1, blur);
				Assert.True(flash > 0.5f);
				Assert.True(idol);
				Assert.False(z.IntroIdol || z.FlameIsStatue);
				Assert.Equal(Vector2.Zero, z.EarthquakeOffset);
				Assert.Equal(1, GameHarness.Get<float>(z, "brightness"));
				Assert.True(z.FindProp("Statue").Sticky);
				Assert.True(z.InteractionsEnabled);
				Assert.Equal(new Point(300, 540), Pc.Position);
				Assert.Equal(new Point(490, 660), z.FindCharacter("Crystal").Position);
				Character poompop = z.FindCharacter("Poompop");
				Assert.True(poompop.Asleep());
				Assert.Equal("Sleep", Anim(poompop));
				Assert.Equal("Sol", Music());
				// After the intro there must be no save file at this path.
				Assert.False(File.Exists("SavedGames/LightsEnd/save.sav"));
			}
		}

		[Fact]
		public void Job21_NewZoneLoadsThenPreloadsTheNextAndShowsLoading()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				// Zone 02 must finish preloading before the walk to the hall exit at (1390, 220)
				// starts the zone change.
				h.Until(() => h.Game.NextZone != null && h.Game.NextZone.FullyLoaded(), "02 preloaded");
				Assert.Equal("02_CrystalLectured", ZoneName(h.Game.NextZone));
				Zone intro = h.Zone();
				h.ToHall();
				h.WalkTo(300, 220);
				h.WalkTo(1390, 220);
				h.PlayScenes();
				Assert.NotSame(intro, h.Zone());
				Assert.Equal("02_CrystalLectured", ZoneName(h.Zone()));
				Assert.Equal(2, h.Game.CurrentZoneIndex);
				h.Until(() => h.Game.NextZone != null, "03 preloading");
				Assert.Equal("03_FindTheBook", ZoneName(h.Game.NextZone));
				// After the change to 02, the next zone is 03, marked through its preload field.
				Assert.True(GameHarness.Get<bool>(h.Game.NextZone, "preload"));

				// Assigning a new Zone straight to CurZone goes through the loading screen. The
				// zone is not presentable and inLoadingScreen is set until it becomes presentable,
				// and the flag clears one frame later.
				h.Game.CurZone = new Zone("T/Fresh", false);
				h.Frames(1);
				Assert.False(h.Zone().Presentable());
				Assert.True(GameHarness.Get<bool>(h.Game, "inLoadingScreen"));
				h.Until(() => h.Zone().Presentable(), "T/Fresh");
				h.Frames(1);
				Assert.False(GameHarness.Get<bool>(h.Game, "inLoadingScreen"));
			}
		}

		/// <summary>
		/// Continue from a save of 03 skips that zone's own save and plays the zone's music; its Onward
		/// trigger leads into 04, whose intro saves 4, and Continue then starts 04.
		/// </summary>
		[Fact]
		public void Job22_EachZoneSavesItsIndexAsItBeginsAndContinueStartsIt()
		{
			using (GameHarness h = new GameHarness())
			{
				// The save is written before the title menu, so Continue (Enter) starts zone 03.
				GameHarness.WriteSave(3);
				h.ToTitleMenu();
				h.Press(Keys.Enter);
				h.Until(() => h.Zone() != null && GameHarness.Get<bool>(h.Zone(), "started"), "03");
				h.PlayScenes();
				Assert.Equal("03_FindTheBook", ZoneName(h.Zone()));
				Assert.Equal("Sol", Music());
				h.HoldUntil(Keys.Right, () => ZoneName(h.Zone()) == "04_WitchDance1", "04");
				h.Until(() => Save.GameJustSaved, "Game saved");
				// The save file is one byte, holding the zone index.
				Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(GameHarness.SavePath));
				h.PlayScenes();
				// F1, Down, Enter, Enter goes from the pause menu through the quit warning back to
				// the title, as Job23 also walks through.
				h.Press(Keys.F1);
				h.Press(Keys.Down);
				h.Press(Keys.Enter);
				h.Press(Keys.Enter);
				h.Until(() => GameHarness.Get<bool>(h.Game, "saveFileLoaded"), "the save to be read");
				// The title menu reads 4 from the save into continueZone, and Enter then starts
				// 04_WitchDance1 at index 4.
				Assert.Equal(4, GameHarness.Get<int>(h.Game, "continueZone"));
				h.Press(Keys.Enter);
				Assert.Equal(4, h.Game.CurrentZoneIndex);
				Assert.Equal("04_WitchDance1", ZoneName(h.Zone()));

				// A save that can't be written, the file being held open elsewhere, ends without
				// the "Saving" notice staying up, and the next save is written.
				h.Until(() => GameHarness.Get<bool>(h.Zone(), "started"), "04");
				h.PlayScenes();
				// FileShare.None keeps the file open exclusively, so the requested save cannot
				// write. The wait ends when both the request flag and Saving have cleared.
				using (File.Open(GameHarness.SavePath, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					Save.RequestSave();
					h.Frames(1);
					h.Until(() => !GameHarness.Get<bool>(typeof(Save), "requestThreadSave") && !Save.Saving, "the save to fail");
				}
				// The file is deleted first, so File.Exists proves that the next save really wrote
				// it.
				File.Delete(GameHarness.SavePath);
				Save.RequestSave();
				h.Until(() => File.Exists(GameHarness.SavePath) && !Save.Saving && Save.GameJustSaved, "the next save");
				Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(GameHarness.SavePath));
			}
		}

		[Fact]
		public void Job23_PauseQuietsMusicResumesAndReturnsToTitleButNotInZone25()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				h.Press(Keys.F1);
				Assert.True(GameHarness.Get<bool>(h.Game, "pauseScreen"));
				// Pausing sets musicQuiet, and a held direction key does not move Pc while paused.
				Assert.True(GameHarness.Get<bool>(MusicBank(), "musicQuiet"));
				Point p = Pc.Position;
				h.Hold(Keys.Right, 5);
				Assert.Equal(p, Pc.Position);
				h.Press(Keys.Escape);
				Assert.False(GameHarness.Get<bool>(h.Game, "pauseScreen"));
				Assert.False(GameHarness.Get<bool>(MusicBank(), "musicQuiet"));
				h.Press(Keys.F1);
				h.Press(Keys.Down);
				h.Press(Keys.Enter);
				// Choosing the second pause item shows a warning screen, and Escape from there
				// returns to the pause screen, not to play.
				Assert.True(GameHarness.Get<bool>(h.Game, "pauseWarningScreen"));
				h.Press(Keys.Escape);
				Assert.True(GameHarness.Get<bool>(h.Game, "pauseScreen"));
				h.Press(Keys.Enter);
				// Confirming the warning shows the title screen with no current zone.
				h.Press(Keys.Enter);
				Assert.True(GameHarness.Get<bool>(h.Game, "inTitleScreen"));
				Assert.Null(h.Zone());

				h.Until(() => GameHarness.Get<bool>(h.Game, "saveFileLoaded"), "the title menu");
				h.Press(Keys.Enter);
				h.Until(() => h.Zone() != null && h.Zone().Presentable(), "01_Intro");
				// In 25_Resolution F1 does not open the pause screen.
				h.ChangeZone("25_Resolution");
				h.Press(Keys.F1);
				Assert.False(GameHarness.Get<bool>(h.Game, "pauseScreen"));
			}
		}

		[Fact]
		public void Job24_GameEndReturnsToTitleAfterTheMusicFades()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				h.ChangeZone("25_Resolution");
				h.PlayScenes();
				h.HoldUntil(Keys.Right, () => DialogManager.Active(), "the closing narration");
				// The closing narration is fully shown before the fade has finished, so
				// endGameMusicFaded is still false at this point.
				h.Until(() => DialogManager.Active() && GameHarness.Get<bool>(Dialogs()[0], "done"), "the narration shown");
				Assert.False(GameHarness.Get<bool>(h.Zone(), "endGameMusicFaded"));
				// The faded flag is checked only once EndGameMusicHack has passed 3.1. E then
				// leaves to the title with no zone.
				h.Until(() => h.Zone().EndGameMusicHack > 3.1f, "the music to fade");
				Assert.True(GameHarness.Get<bool>(h.Zone(), "endGameMusicFaded"));
				h.Press(Keys.E);
				h.Frames(2);
				Assert.True(GameHarness.Get<bool>(h.Game, "inTitleScreen"));
				Assert.Null(h.Zone());
			}
		}

		[Fact]
		public void Job25_PurchaseCommandShowsPurchaseScreenCancelGoesToTitle()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				Character poompop = h.WakePoompop();
				h.WalkTo(Pc.Position.X, 250);
				h.WalkTo(1190, 250);
				h.WalkTo(1190, 500);
				h.WalkUntilBlocked(Keys.Right);
				h.Press(Keys.E);
				h.PlayScenes();
				// The first talk with Poompop sets poompop_asked, and the second talk's scene
				// opens the purchase screen with ZonePlayerPurchase set.
				Assert.True(Pc.CheckFlag("poompop_asked"));
				h.Press(Keys.E);
				h.PlayScenes();
				h.Frames(2);
				Assert.True(GameHarness.Get<bool>(h.Game, "purchaseScreen"));
				Assert.True(h.Game.ZonePurchase);
				// Escape on the purchase screen closes it and goes to the title, leaving no zone.
				h.Press(Keys.Escape);
				Assert.False(GameHarness.Get<bool>(h.Game, "purchaseScreen"));
				Assert.True(GameHarness.Get<bool>(h.Game, "inTitleScreen"));
				Assert.Null(h.Zone());
			}
		}

		[Fact]
		public void Job26_MusicCuesPlayFadeInCrossFadeQuietAndRestore()
		{
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				// The test waits until the bank exists and is fading in. The bank is then kept for
				// direct reads of its fields.
				h.Until(() => MusicBank() != null && GameHarness.Get<bool>(MusicBank(), "musicFadingIn"), "a fade in");
				object bank = MusicBank();
				Assert.Equal("Sol", Music());
				h.PlayScenes();
				h.WakePoompop();
				h.WalkTo(Pc.Position.X, 250);
				h.WalkTo(1190, 250);
				h.WalkTo(1190, 500);
				h.WalkUntilBlocked(Keys.Right);
				// The Sol cue is held on to, so the test can check it has stopped after the
				// cross-fade.
				Microsoft.Xna.Framework.Audio.Cue sol = GameHarness.Get<Microsoft.Xna.Framework.Audio.Cue>(bank, "musicCue");
				h.Press(Keys.Space);
				// Switching to Poompop starts a fade with Poompop queued in nextMusicCue. Forty
				// frames later it is the current cue and Sol no longer plays.
				Assert.True(GameHarness.Get<bool>(bank, "musicFading"));
				Assert.Equal("Poompop", GameHarness.Get<Microsoft.Xna.Framework.Audio.Cue>(bank, "nextMusicCue").Name);
				h.Frames(40);
				Assert.Equal("Poompop", GameHarness.Get<Microsoft.Xna.Framework.Audio.Cue>(bank, "musicCue").Name);
				Assert.False(sol.IsPlaying);
				h.Press(Keys.F1);
				// Pausing quiets the bank and resuming restores it, the same as in Job23.
				Assert.True(GameHarness.Get<bool>(bank, "musicQuiet"));
				h.Press(Keys.Escape);
				Assert.False(GameHarness.Get<bool>(bank, "musicQuiet"));

				// Music switched without fading during a fade-out plays on after that fade's time.
				AudioManager.FadeMusic(1f);
				h.Frames(5);
				AudioManager.PlayMusic("Sol", false, 0f);
				h.Frames(40);
				Assert.Equal("Sol", Music());
				Assert.True(GameHarness.Get<Microsoft.Xna.Framework.Audio.Cue>(bank, "musicCue").IsPlaying);
				// Stopping the music ends a fade-out or a fade-in with it.
				AudioManager.FadeMusic(1f);
				h.Frames(5);
				// StopMusic is tried both during a fade-out and during a fade-in started with a
				// fade time of 1. After both, no music is reported.
				AudioManager.StopMusic();
				h.Frames(2);
				AudioManager.PlayMusic("Title", false, 1f);
				h.Frames(5);
				AudioManager.StopMusic();
				h.Frames(2);
				Assert.Null(Music());
			}
		}

		[Fact]
		public void Job27_CharactersIdleAtHomeSleepWakeAndGoHomeByWaypoints()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				// At home Crystal faces left.
				Assert.Equal(Character.FacingDirection.LEFT, h.Zone().FindCharacter("Crystal").CurFacingDirection);
				h.ToHall();
				Character poompop = h.Zone().FindCharacter("Poompop");
				Assert.True(poompop.Asleep());
				h.WalkTo(740, 560);
				h.WalkUntilBlocked(Keys.Right);
				// Space aimed at the sleeping Poompop starts no WhiteFlame flight.
				h.Press(Keys.Space);
				Assert.False(WhiteFlame.Active());
				h.Press(Keys.E);
				h.PlayScenes();
				// Talking with E wakes her. She then walks home on her own, arriving at (1250,
				// 500) idle and facing left, with poompop_awake set.
				Assert.False(poompop.Asleep());
				h.Until(() => !poompop.ReturningHome, "Poompop home");
				Assert.Equal(new Point(1250, 500), poompop.Position);
				Assert.Equal(Character.FacingDirection.LEFT, poompop.CurFacingDirection);
				Assert.Equal("IdleLeft", Anim(poompop));
				Assert.True(Pc.CheckFlag("poompop_awake"));
			}
		}
	}
}
