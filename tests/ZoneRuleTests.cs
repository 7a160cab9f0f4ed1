/*
 * Checks the rules Zone keeps, mostly in small test zones. Each test starts a New Game and then
 * calls ChangeZone to reach the zone under test, or plays the intro for 01_Intro. Talk presses E
 * and returns the first dialog text, which lets one test compare several talks in a row. The
 * remaining tests walk Pc across triggers, edge portals and doors, and read Zone's portal lookup
 * and zone-change state directly.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using LightsEndData;
using Xunit;
using static LightsEnd.Tests.ZoneHarness;

namespace LightsEnd.Tests
{
	/// <summary>
	/// The rules Zone rests on, in the test zones of tests/Data/Content (T/Talk, T/Portal,
	/// T/Next) and in 01_Intro, entered from a New Game as the game's own zone change does.
	/// </summary>
	public class ZoneRuleTests
	{
		/// <summary>
		/// Faces the way of the key (None: as it faces) and talks (E); returns the first dialog's text, or null when
		/// no dialog came, having closed what came.
		/// </summary>
		static string Talk(GameHarness h, Keys? face)
		{
			// With no key, the current facing is kept, so two Talk(h, null) calls in a row address
			// the same target.
			if (face != null)
			{
				h.Face(face.Value);
			}
			h.Press(Keys.E);
			h.Frames(1);
			// The text is read one frame after E and before PlayScenes, which plays out any scene
			// and closes the dialogs that came with it.
			string text = DialogText();
			h.PlayScenes();
			return text;
		}

		[Fact]
		public void SpeakEntriesGoSpecificThenTargetDefaultThenSpeakerDefaultGiveByCondition()
		{
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				h.ChangeZone("T/Talk");
				// The first talk gives "specific" and the second "specificB", so the first talk
				// changes the state used to pick the next entry.
				Assert.Equal("specific", Talk(h, null));
				Assert.Equal("specificB", Talk(h, null));
				Assert.Equal("defaultB", Talk(h, Keys.Right));
				// Facing left gives no dialog and starts no scene. Facing up gives no dialog
				// either, but its scene sets waited.
				Assert.Null(Talk(h, Keys.Left));
				Assert.False(h.Zone().SceneActive());
				Assert.Null(Talk(h, Keys.Up));
				Assert.True(Pc.CheckFlag("waited"));
			}
		}

		[Fact]
		public void TargetDefaultHoldsOnlyWithItsCondition()
		{
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				h.ChangeZone("T/Talk");
				// From a fresh game, facing right gives "default" rather than the "defaultB" of
				// the test above, so that entry depends on state left by earlier talks.
				Assert.Equal("default", Talk(h, Keys.Right));
			}
		}

		[Fact]
		public void WaitingCommandsHoldTheSceneAndAbsentNamesArePassedOver()
		{
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				Zone z = h.ChangeZone("T/Talk");
				Character poompop = z.FindCharacter("Poompop");
				h.Face(Keys.Up);
				h.Press(Keys.E);
				h.Frames(24);
				// After 24 frames the scene is still active with no dialog, so a waiting command
				// is holding it. The message prints Pc's state to help when the assert fails.
				Assert.True(z.SceneActive(), "pc " + Pc.Position.X + "," + Pc.Position.Y + " " + Pc.CurFacingDirection + " flag " + Pc.CheckFlag("waited"));
				Assert.False(DialogManager.Active());
				h.Until(() => DialogManager.Active(), "the wait to end");
				Assert.Equal("give", DialogText());
				Assert.Equal(1, Dialogs().Count);
				h.Frames(10);
				// While the "give" dialog is up, Poompop stays at (200, 250).
				Assert.Equal(new Point(200, 250), poompop.Position);
				h.Press(Keys.Q);
				h.Press(Keys.E);
				h.Until(() => poompop.Position.Y < 250, "Poompop to move");
				// Poompop moves only after the dialog closes, and waited is set only once the
				// scene ends, with her at (200, 220).
				Assert.False(Pc.CheckFlag("waited"));
				h.Until(() => !z.SceneActive(), "the scene");
				Assert.Equal(new Point(200, 220), poompop.Position);
				Assert.True(Pc.CheckFlag("waited"));
			}
		}

		[Fact]
		public void TriggerFiresOnceOnEntryAndAgainOnReentryByCondition()
		{
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				Zone z = h.ChangeZone("T/Lone");
				h.WalkTo(80, 430);
				// Walking onto the trigger shows "first".
				Assert.Equal("first", DialogText());
				h.PlayScenes();
				h.WalkTo(80, 470);
				h.WalkTo(110, 400);
				// Leaving and then stepping to (110, 400) fires nothing. After going out to Y 340
				// and coming back in, "again" shows.
				Assert.False(DialogManager.Active() || z.SceneActive());
				h.WalkTo(110, 340);
				h.WalkTo(110, 420);
				Assert.Equal("again", DialogText());
			}
		}

		[Fact]
		public void EdgePortalsLandOnEachEdgeKeepingTheOffsetAndDoorsLandOnTheRoomSide()
		{
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				h.ChangeZone("T/Portal");
				Func<string> map = () => Pc.MyMap.Name;
				h.WalkTo(120, 250);
				h.HoldUntil(Keys.Right, () => map() == "B", "B by the right edge");
				// Crossing A's right edge keeps Y at 300. Pc arrives beyond B's left edge, with X
				// below 0, and walks in until its left edge is past 4.
				Assert.Equal(300, Pc.Position.Y);
				Assert.True(Pc.Position.X < 0);
				Assert.Equal(Character.FacingDirection.RIGHT, Pc.CurFacingDirection);
				h.Until(() => !GameHarness.Get<bool>(Pc, "landing"), "the landing");
				Assert.True(Pc.LeftEdgeX() > 4);

				h.WalkTo(250, 300);
				int x = Pc.Position.X;
				h.HoldUntil(Keys.Down, () => map() == "A", "A by the bottom edge");
				// Every edge crossing keeps the coordinate along the edge and starts Pc outside
				// the far side, facing the way it walked.
				Assert.Equal(x, Pc.Position.X);
				Assert.True(Pc.Position.Y < 0);
				h.Until(() => !GameHarness.Get<bool>(Pc, "landing"), "the landing");
				Assert.Equal(Character.FacingDirection.DOWN, Pc.CurFacingDirection);

				h.WalkTo(250, 150);
				int y = Pc.Position.Y;
				h.HoldUntil(Keys.Left, () => map() == "B", "B by the left edge");
				Assert.Equal(y, Pc.Position.Y);
				Assert.True(Pc.Position.X > 511);
				h.Until(() => !GameHarness.Get<bool>(Pc, "landing"), "the landing");
				Assert.Equal(Character.FacingDirection.LEFT, Pc.CurFacingDirection);

				h.WalkTo(300, 250);
				x = Pc.Position.X;
				h.HoldUntil(Keys.Up, () => map() == "A", "A by the top edge");
				Assert.Equal(x, Pc.Position.X);
				Assert.True(Pc.Position.Y > 511);
				h.Until(() => !GameHarness.Get<bool>(Pc, "landing"), "the landing");
				Assert.Equal(Character.FacingDirection.UP, Pc.CurFacingDirection);

				h.WalkTo(420, 300);
				h.HoldUntil(Keys.Up, () => map() == "B", "B by the door");
				// Just outside B's bottom door band, above it.
				Assert.Equal(420, Pc.Position.X);
				// The door from A lands in B at Y 119, and the way back lands in A at Y 201. X
				// stays 420 both ways.
				Assert.Equal(119, Pc.Position.Y);
				h.HoldUntil(Keys.Down, () => map() == "A", "A by the door");
				Assert.Equal(420, Pc.Position.X);
				Assert.Equal(201, Pc.Position.Y);
			}
		}

		[Fact]
		public void PortalsWithoutALinkLeadNowhere()
		{
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				h.ChangeZone("T/Lone");
				h.WalkTo(150, 150);
				h.WalkUntilBlocked(Keys.Up);
				h.WalkUntilBlocked(Keys.Left);
				Assert.Equal("A", Pc.MyMap.Name);
				// In T/Lone, walking up and then left ends in A's corner with both edges within 2,
				// so those portals lead to no other map.
				Assert.True(Pc.TopEdgeY() <= 2 && Pc.LeftEdgeX() <= 2);
				h.WalkTo(420, 230);
				h.WalkUntilBlocked(Keys.Up);
				// A second portal in T/Lone, reached from (420, 230), also leaves Pc in A.
				Assert.Equal("A", Pc.MyMap.Name);
			}
		}

		[Fact]
		public void FindPortalToMapGivesTheFirstPortalLinkedToTheMapWithItsExit()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				Zone z = h.Zone();
				Zone.PortalDest d = z.FindPortalToMap(z.FindMap("Meadow"), "Hall");
				// Looking from Meadow for a portal to Hall gives (1535, 510) facing right. The
				// reverse gives (0, 510) facing left, and Hall to Hall gives null.
				Assert.Equal(new Point(1535, 510), d.Dest);
				Assert.Equal(Character.FacingDirection.RIGHT, d.ExitDir);
				d = z.FindPortalToMap(z.FindMap("Hall"), "Meadow");
				Assert.Equal(new Point(0, 510), d.Dest);
				Assert.Equal(Character.FacingDirection.LEFT, d.ExitDir);
				Assert.Null(z.FindPortalToMap(z.FindMap("Hall"), "Hall"));

				z = h.ChangeZone("T/Portal");
				d = z.FindPortalToMap(z.FindMap("A"), "B");
				Assert.Equal(new Point(250, 0), d.Dest);
				Assert.Equal(Character.FacingDirection.UP, d.ExitDir);
			}
		}

		[Fact]
		public void NewZoneSetsTheIndexAndClearsNextZoneForTheNextPreload()
		{
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				h.Until(() => h.Game.NextZone != null, "a preload");
				Zone old = h.Game.NextZone;
				// Dialogs are flushed before T/Next is assigned. The test then waits until its
				// zone change has set the index to 3 and loaded 03.
				DialogManager.Flush();
				h.Game.CurZone = new Zone("T/Next", false);
				h.Until(() => h.Game.CurrentZoneIndex == 3, "new_zone 03_FindTheBook");
				Assert.Equal("03_FindTheBook", ZoneName(h.Zone()));
				// The preload from before is replaced, and a new one for 04 begins.
				Assert.NotSame(old, h.Game.NextZone);
				h.Until(() => h.Game.NextZone != null, "the next preload");
				Assert.Equal("04_WitchDance1", ZoneName(h.Game.NextZone));
			}
		}
	}
}
