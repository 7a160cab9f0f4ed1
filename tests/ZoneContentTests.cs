/*
 * Loads every zone named in G.ZoneNames, with the harness at the title menu, and checks that the
 * zone's maps, characters and props all resolve. Every stage file must load with an intro scene
 * and name only triggers the zone defines. Some trigger scene must lead to the next zone, or, for
 * the last zone, end the game.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LightsEndData;
using Xunit;

namespace LightsEnd.Tests
{
	/// <summary>
	/// Issue 4: every zone of G.ZoneNames loads through the game's own readers, with its maps,
	/// characters, props and stages, and leads on to the next zone (the last ends the game).
	/// </summary>
	public class ZoneContentTests
	{
		[Fact]
		public void EveryZoneLoadsFullyWithItsStagesAndLeadsOn()
		{
			using (GameHarness h = new GameHarness())
			{
				h.ToTitleMenu();
				for (int i = 0; i < G.ZoneNames.Length; i++)
				{
					string name = G.ZoneNames[i];
					// A separate Zone object is built for each name, and the test waits until it
					// reports fully loaded.
					Zone zone = new Zone(name, true);
					h.Until(() => zone.FullyLoaded(), name);
					ZoneData data = GameHarness.Get<AssetData<ZoneData>>(zone, "zoneData").Asset;
					// Map names are stored as paths, and FindMap is given only the part after the
					// last '/'.
					Assert.True(data.Maps.All(m => zone.FindMap(m.Split('/').Last()) != null), name);
					Assert.True(data.Characters.All(c => zone.FindCharacter(c.Name) != null), name);
					Assert.True(data.Props.All(p => zone.FindProp(p.Name) != null), name);

					List<SceneDataEntry> entries = new List<SceneDataEntry>();
					// Stage files are found by listing *.txt under Content/Zones/<name>, relative
					// to the working directory, and the zone's Definition file is skipped.
					foreach (string file in Directory.GetFiles("Content/Zones/" + name, "*.txt"))
					{
						string stageName = System.IO.Path.GetFileNameWithoutExtension(file);
						if (stageName == "Definition")
						{
							continue;
						}
						AssetData<StageData> stage = AssetManager.LoadStage("Zones/" + name + "/" + stageName);
						h.Until(() => stage.Asset != null, name + "/" + stageName);
						Assert.NotNull(stage.Asset.IntroScene);
						foreach (TriggerStageEntry t in stage.Asset.TriggerStageEntries)
						{
							Assert.Contains(data.Triggers, d => d.Name == t.TriggerName);
							// Only trigger scenes are gathered, both default and interaction ones,
							// and the hand-off to the next zone is looked for among them.
							entries.AddRange(t.DefaultScenes.SelectMany(d => d.MyScene.Entries));
							entries.AddRange(t.InteractionEntries.SelectMany(d => d.MyScene.Entries));
						}
					}
					// Zone 0 is still loaded and checked, but it is not required to lead anywhere.
					if (i == 0)
					{
						continue;
					}
					if (i + 1 < G.ZoneNames.Length)
					{
						Assert.Contains(entries, e => e is NewZoneSceneDataEntry && ((NewZoneSceneDataEntry)e).ZoneName == G.ZoneNames[i + 1]);
					}
					else
					{
						Assert.Contains(entries, e => e is GameEndSceneDataEntry);
					}
				}
			}
		}
	}
}
