/*
 * Checks that the game's content readers and data classes turn the files under Content/Test into
 * the expected objects. Zone, map, animation, character and prop data come through the harness's
 * ContentManager under the "Test/" prefix. Stage text is read straight from the output folder with
 * StageData.Read. Collision data is written to a temporary binary file by a helper and read back.
 * Text wrapping is checked both against a loaded SpriteFont's measured widths and against plain
 * character counts, and each test that needs the ContentManager or a font builds and disposes of
 * its own GameHarness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LightsEndData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace LightsEnd.Tests
{
	/// <summary>
	/// Job 29: the game's ContentManager reads tests/Data/Content/Test through the readers, and
	/// StageData and CollisionData read their files, as AssetLoader does.
	/// </summary>
	public class ContentReadingTests
	{
		/// <summary>
		/// Prefixes the asset name with "Test/", so Load&lt;ZoneData&gt;(h, "Zone") asks the game's
		/// ContentManager for Test/Zone and returns whatever its registered reader builds.
		/// </summary>
		static T Load<T>(GameHarness h, string name)
		{
			return h.Game.Content.Load<T>("Test/" + name);
		}

		/// <summary>
		/// A collision map of width by height with the given bitmap bytes and waypoints, each
		/// x, y and the indices it sees.
		/// </summary>
		static CollisionData Collision(int width, int height, byte[] bits, params int[][] waypoints)
		{
			// Every call writes to the same fixed name in the temp folder. File.Create truncates
			// it, so each map replaces the one before, and the file is left in place after the
			// read.
			string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LightsEndTest.dat");
			using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
			{
				// The layout is width and height as 32-bit ints, the bitmap bytes with no length
				// before them, the waypoint count, and then for each waypoint its x, y, the number
				// of indices and the indices. Because no length precedes the bitmap, the caller
				// must pass exactly as many bytes as the area takes: four for 10 by 3 and one for
				// 0 by 0 in these tests.
				writer.Write(width);
				writer.Write(height);
				writer.Write(bits);
				writer.Write(waypoints.Length);
				foreach (int[] waypoint in waypoints)
				{
					writer.Write(waypoint[0]);
					writer.Write(waypoint[1]);
					// Each waypoint array is x, y and then its visible indices, so its length
					// minus two is the count. For example, { 5, 6, 1, 2 } writes 5, 6, 2, 1, 2,
					// and { 7, 8 } writes 7, 8, 0.
					writer.Write(waypoint.Length - 2);
					for (int i = 2; i < waypoint.Length; i++)
					{
						writer.Write(waypoint[i]);
					}
				}
			}
			// The writer's using block has already closed and flushed the file before it is read
			// here.
			return CollisionData.Read(path);
		}

		[Fact]
		public void Job29_ReadersStagesCollisionAndWrappingReadTheShippedFormats()
		{
			using (GameHarness h = new GameHarness())
			{
				// One value from each of the zone's lists is checked, from the maps through to the
				// start stage at the end.
				ZoneData zone = Load<ZoneData>(h, "Zone");
				Assert.Equal(new[] { "Test/Room" }, zone.Maps);
				Assert.Equal("RoomWest", zone.PortalLinks[0].Portal2Name);
				Assert.Equal(new Point(30, 40), zone.Triggers[0].BottomRight);
				Assert.Equal("IdleUp", zone.Characters[0].HomeBehavior);
				Assert.Equal(new Point(50, 60), zone.Props[0].Position);
				Assert.Equal("Start", zone.StartStage);
				MapData map = Load<MapData>(h, "Map");
				Assert.Equal(new Point(640, 480), map.Dimensions);
				Assert.Equal(90, map.TopPortals[0].End);
				// The map must come back with an empty list of right portals rather than none at
				// all, since Assert.Empty rejects a null collection.
				Assert.Empty(map.RightPortals);
				Assert.Equal(140, map.TopDoors[0].RightX);
				AnimatableData anim = Load<AnimatableData>(h, "AnimSet");
				Assert.Equal(new Point(-32, -90), anim.DrawOffset);
				Assert.Equal(0.25f, anim.Anims[0].Frames[1].Duration);
				Assert.True(anim.Anims[0].Frames[1].Flip);
				// Stage data does not go through the ContentManager: it is read as text from
				// Content/Test/Stage.txt beside the test binaries, the same file the stage test
				// below reads.
				StageData stage = StageData.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content/Test/Stage.txt"));
				Assert.Equal(11, stage.IntroScene.Entries.Count);
				Assert.Equal("Wick", stage.CharacterStageEntries[0].CharacterName);
				Assert.Equal("Gate", stage.TriggerStageEntries[0].TriggerName);
				// A 10 by 3 map has 30 cells, carried here in four bytes, with two waypoints: (5,
				// 6) sees waypoint 1 and (7, 8) sees none.
				CollisionData collision = Collision(10, 3, new byte[] { 1, 2, 3, 4 }, new[] { 5, 6, 1 }, new[] { 7, 8, 0 });
				Assert.Equal(4, collision.Bytes[3]);
				Assert.Equal(new Point(7, 8), collision.Waypoints[1].Pos);
				SpriteFont font = h.Game.Content.Load<SpriteFont>("Fonts/DialogFont");
				// The row width is the measured width of "one two", so those two words just fit on
				// the first row and "three" goes to a second.
				Assert.Equal(new[] { "one two", "three" }, Fonts.BreakTextIntoList("one two three", font, (int)font.MeasureString("one two").X));
			}
		}

		[Fact]
		public void ReadersRoundCollisionSizesUpToOddAndLowerCasePortraitNames()
		{
			using (GameHarness h = new GameHarness())
			{
				CharacterData character = Load<CharacterData>(h, "Character");
				// Both expected sizes, here and for the prop below, are odd numbers, which is the
				// outcome the test's name describes.
				Assert.Equal(new Point(5, 7), character.CollisionDimensions);
				Assert.Equal(96, character.Height);
				// Portrait names come back in lower case, while the texture path below keeps
				// "Angry" capitalised.
				Assert.Equal("calm", character.Portraits[0].Name);
				Assert.Equal("angry", character.Portraits[1].Name);
				Assert.Equal("Portraits/Wick/Angry", character.Portraits[1].TextureName);
				Assert.Equal(new Point(11, 1), Load<PropData>(h, "Prop").CollisionDimensions);
			}
		}

		[Fact]
		public void StageHeadersSplitItsBlocksAndEachLineMakesItsEntry()
		{
			// This is the same Stage.txt the first test reads. Here its eleven intro entries are
			// checked one by one, by index and by type.
			StageData stage = StageData.Read(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content/Test/Stage.txt"));
			List<SceneDataEntry> intro = stage.IntroScene.Entries;
			DialogSceneDataEntry dialog = Assert.IsType<DialogSceneDataEntry>(intro[0]);
			Assert.Equal("happy", dialog.PortraitName);
			Assert.Equal("Hello there.\nNew line", dialog.Text);
			Assert.Equal("The light fades.", Assert.IsType<GodDialogSceneDataEntry>(intro[1]).Text);
			Assert.Equal(1.5f, Assert.IsType<WaitSceneDataEntry>(intro[2]).Time);
			WalkSceneDataEntry walk = Assert.IsType<WalkSceneDataEntry>(intro[3]);
			// A walk carries an absolute position that may be negative, here (10, -5), and a speed
			// multiplier of 2.
			Assert.Equal(new Point(10, -5), walk.Position);
			Assert.False(walk.Relative);
			Assert.Equal(2f, walk.SpeedMultiplier);
			// Two warps follow. Both are relative, and only the second names a map, "Hall".
			Assert.True(Assert.IsType<WarpSceneDataEntry>(intro[4]).Relative);
			WarpSceneDataEntry warp = Assert.IsType<WarpSceneDataEntry>(intro[5]);
			Assert.True(warp.Relative);
			Assert.Equal("Hall", warp.MapName);
			Assert.Equal("left", Assert.IsType<FaceSceneDataEntry>(intro[6]).Direction);
			Assert.Equal("Crystal", Assert.IsType<FaceCharacterSceneDataEntry>(intro[7]).CharacterToLookAt);
			// The if entry keeps its flags as the raw string "met" and wraps a single conditional
			// entry, here one that sets the flag "greeted".
			IfSceneDataEntry condition = Assert.IsType<IfSceneDataEntry>(intro[8]);
			Assert.Equal("met", condition.FlagsString);
			Assert.Equal("greeted", Assert.IsType<SetSceneDataEntry>(condition.ConditionalEntry).FlagName);
			// An if whose command is unknown adds nothing.
			MusicSceneDataEntry music = Assert.IsType<MusicSceneDataEntry>(intro[9]);
			// The music entry is expected with no fade of the previous track and a fade-in
			// duration of 1.
			Assert.False(music.FadePrevious);
			Assert.Equal(1f, music.FadeInDuration);
			Assert.IsType<WaitOnDialogSceneDataEntry>(intro[10]);

			Assert.Equal("Greeting", stage.SharedScenes[0].Name);
			Assert.Equal("calm", Assert.IsType<DialogSceneDataEntry>(stage.SharedScenes[0].Scene.Entries[0]).PortraitName);

			CharacterStageEntry wick = Assert.Single(stage.CharacterStageEntries);
			// Wick has three interactions, in file order: one guarded by "met", one with no
			// condition and a one-entry scene, and one addressed to "Poompop" with no scene at
			// all.
			Assert.Equal(3, wick.InteractionEntries.Count);
			Assert.Equal("met", wick.InteractionEntries[0].Condition);
			Assert.Equal("Again?", ((DialogSceneDataEntry)wick.InteractionEntries[0].MyScene.Entries[0]).Text);
			Assert.Equal("", wick.InteractionEntries[1].Condition);
			Assert.Single(wick.InteractionEntries[1].MyScene.Entries);
			Assert.Equal("Poompop", wick.InteractionEntries[2].CharacterName);
			Assert.Null(wick.InteractionEntries[2].MyScene);
			// Prop interactions are kept in their own list, and the prop's name is stored in
			// CharacterName.
			Assert.Equal("Knife", Assert.Single(wick.PropInteractionEntries).CharacterName);
			// ">Default" is what others get from Wick, ">DefaultGive" what he gives.
			Assert.Equal("Hm?", ((DialogSceneDataEntry)Assert.Single(wick.DefaultReceiveScenes).MyScene.Entries[0]).Text);
			Assert.Equal("Take it.", ((DialogSceneDataEntry)Assert.Single(wick.DefaultScenes).MyScene.Entries[0]).Text);

			// A trigger's stage entry has the same interaction and default lists as a character's,
			// and each is checked here with a single item.
			TriggerStageEntry gate = Assert.Single(stage.TriggerStageEntries);
			Assert.Equal("Wick", Assert.Single(gate.InteractionEntries).CharacterName);
			Assert.Equal("Nobody.", ((DialogSceneDataEntry)Assert.Single(gate.DefaultScenes).MyScene.Entries[0]).Text);
		}

		[Fact]
		public void CollisionReadsTheBitmapByItsAreaAndTheWaypointsAfterIt()
		{
			// The three waypoints have two, zero and one visible indices. The bytes must come back
			// with their raw values unchanged, including those with the high bit set.
			CollisionData map = Collision(10, 3, new byte[] { 0xff, 0, 0x81, 3 }, new[] { 5, 6, 1, 2 }, new[] { 7, 8 }, new[] { 9, 10, 0 });
			Assert.Equal(10, map.Width);
			Assert.Equal(3, map.Height);
			Assert.Equal(new byte[] { 0xff, 0, 0x81, 3 }, map.Bytes);
			// Waypoints come back in the order they were written, each with its own array of
			// indices.
			Assert.Equal(3, map.Waypoints.Length);
			Assert.Equal(new Point(5, 6), map.Waypoints[0].Pos);
			Assert.Equal(new[] { 1, 2 }, map.Waypoints[0].VisibleWaypointIndices);
			Assert.Empty(map.Waypoints[1].VisibleWaypointIndices);
			Assert.Equal(new[] { 0 }, map.Waypoints[2].VisibleWaypointIndices);
			// A map of no area still holds one byte.
			CollisionData empty = Collision(0, 0, new byte[] { 0 });
			Assert.Single(empty.Bytes);
			Assert.Empty(empty.Waypoints);
		}

		[Fact]
		public void WrappingKeepsWordsWholeAndSplitsParagraphs()
		{
			using (GameHarness h = new GameHarness())
			{
				SpriteFont font = h.Game.Content.Load<SpriteFont>("Fonts/DialogFont");
				// A sentence's end is followed by two spaces; a word wider than the row stands alone.
				Assert.Equal(new[] { "Hi.  there" }, Fonts.BreakTextIntoList("Hi. there", font, 10000));
				// A newline in the input ends a row, so each paragraph starts on a fresh row even
				// though a width of 10000 would fit everything on one.
				Assert.Equal(new[] { "one", "two", "three four" }, Fonts.BreakTextIntoList("one\ntwo\nthree four", font, 10000));
				Assert.Equal(new[] { "longword", "a" }, Fonts.BreakTextIntoList("longword a", font, 5));
				// Empty text gives one empty row rather than an empty list, and a null font or a
				// zero width throws before any measuring.
				Assert.Equal(new[] { "" }, Fonts.BreakTextIntoList("", font, 100));
				Assert.Throws<ArgumentNullException>(() => Fonts.BreakTextIntoList("a", null, 100));
				Assert.Throws<ArgumentOutOfRangeException>(() => Fonts.BreakTextIntoList("a", font, 0));
			}
			// The overload that takes a character count needs no font, so these cases run after
			// the harness is gone. Null text gives an empty string, and rows are joined with '\n'.
			Assert.Equal("short", Fonts.BreakTextIntoLines("short", 10));
			Assert.Equal("", Fonts.BreakTextIntoLines(null, 10));
			// With a limit of 5, "a" and "b" each get a row, and the 12-letter word overflows on a
			// row of its own.
			Assert.Equal("a\nverylongword\nb", Fonts.BreakTextIntoLines("a verylongword b", 5));
			// For input whose words all fit the limit, no row may be longer than it; each row is
			// passed as the failure message.
			foreach (string line in Fonts.BreakTextIntoLines("the quick brown fox jumps over it", 10).Split('\n'))
			{
				Assert.True(line.Length <= 10, line);
			}
			// Called with 3 and 10, the three-argument form puts every word on its own row, so the
			// result is the input with each space turned into a newline.
			Assert.Equal("the quick brown fox jumps over it".Replace(' ', '\n'), Fonts.BreakTextIntoLines("the quick brown fox jumps over it", 3, 10));
			Assert.Throws<ArgumentOutOfRangeException>(() => Fonts.BreakTextIntoLines("a", 0));
			// Either numeric argument at zero throws ArgumentOutOfRangeException.
			Assert.Throws<ArgumentOutOfRangeException>(() => Fonts.BreakTextIntoLines("a", 5, 0));
		}
	}
}
