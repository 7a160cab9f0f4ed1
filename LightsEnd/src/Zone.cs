/*
 * Runs one chapter of the game. Once the zone definition arrives from the loader, SetUp builds its
 * maps, places characters and props, and requests the start stage. Presentable and FullyLoaded
 * poll that progress, and Update and Draw do nothing until it is done. Each Update drives every
 * map and then steps the scene interpreter, which keeps a stack of SceneFrames and a single
 * waitEntry that holds the top frame until its condition is met. Scenes start from speech, prop
 * use, triggers or the stage's intro. Fades, blur, flash, the clock and earthquakes are fields
 * that entries set, Update eases each frame and Draw lays over the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LightsEndData;

namespace LightsEnd
{
	/// <summary>
	/// One playable chapter: its maps with their characters and props, the stage scripts that drive
	/// its scenes, triggers and portals, and the screen effects those scenes ask for. It loads
	/// lazily: the data arrives on the loader thread and is set up when polled.
	/// </summary>
	public class Zone
	{
		/// <summary>
		/// Where a portal or door lies on the map it leaves, and the way out through it.
		/// </summary>
		public class PortalDest
		{
			public Point Dest;
			public Character.FacingDirection ExitDir;
		}

		/// <summary>
		/// A scene being run and the index of its next entry.
		/// </summary>
		class SceneFrame
		{
			public SceneData Scene;
			public int Index;
		}

		/// <summary>
		/// Seconds a fade, brighten or blur takes to run its full 0 to 1 range, since the rates are
		/// set to plus or minus 1/fadeDuration per second.
		/// </summary>
		const float fadeDuration = 1.0f;
		/// <summary>
		/// Update lowers flash by dt/flashDuration, so a flash at 1 is gone after this many
		/// seconds.
		/// </summary>
		const float flashDuration = 0.5f;
		/// <summary>
		/// Seconds the clock stays up; DrawClock turns the minute hand once per second of it, so
		/// three full turns.
		/// </summary>
		const float clockDuration = 3.0f;
		/// <summary>
		/// How long the last zone's closing narration stays fully shown before the music fades.
		/// </summary>
		const float endGameMusicFadeDelay = 3.0f;

		/// <summary>
		/// Set from outside; Draw shows the A button in preference to Y when both are set, at
		/// DrawHelpPos.
		/// </summary>
		public bool DrawHelpA;
		public bool DrawHelpY;
		public Point DrawHelpPos;
		public bool HelpWithDialog = true;
		public bool HelpWithSwitching = true;
		public bool HelpWithItems = true;
		/// <summary>
		/// Cleared and set only by the disable and enable interaction entries here.
		/// </summary>
		public bool InteractionsEnabled = true;
		/// <summary>
		/// True when some map has a prop named "Statue"; the intro idol wait clears it once the
		/// flame is done.
		/// </summary>
		public bool FlameIsStatue;
		public bool IntroIdol;
		public bool ShowIdolY;
		/// <summary>
		/// Only read here: once it exceeds endGameMusicFadeDelay, Update fades the music, one time
		/// only.
		/// </summary>
		public float EndGameMusicHack;
		/// <summary>
		/// Redrawn every frame within plus or minus earthquakeMagnitude on each axis; zero when
		/// there is no quake.
		/// </summary>
		public Vector2 EarthquakeOffset;

		string name;
		/// <summary>
		/// In a preloaded zone the first character is added with a false flag and the current map
		/// is that character's home map, not the player's.
		/// </summary>
		bool preload;
		/// <summary>
		/// Asset handles fill in on the loader thread; their Asset stays null until the data
		/// arrives.
		/// </summary>
		AssetData<ZoneData> zoneData;
		AssetData<StageData> stageData;
		/// <summary>
		/// The stage in use: taken from stageData on the first presentable poll, then replaced only
		/// when a new stage entry's asset arrives.
		/// </summary>
		StageData stage;
		bool setUp;
		bool started;
		List<Map> maps = new List<Map>();

		/// <summary>
		/// A stack with the running frame last; a call entry pushes a frame, and StartScene clears
		/// the whole stack.
		/// </summary>
		List<SceneFrame> scenes = new List<SceneFrame>();
		/// <summary>
		/// At most one entry can be pending, and while it is, no frame runs.
		/// </summary>
		SceneDataEntry waitEntry;
		/// <summary>
		/// Seconds left on a timed wait entry.
		/// </summary>
		float waitTime;
		AssetData<StageData> newStage;
		/// <summary>
		/// Set when a new stage is adopted, so its intro scene starts once the current stack
		/// empties.
		/// </summary>
		bool introPending;

		float earthquakeMagnitude;
		/// <summary>
		/// 1 is full brightness and 0 is black; Update clamps it and blur to 0..1 each frame.
		/// </summary>
		float brightness = 1.0f;
		float brightnessRate;
		float blur;
		float blurRate;
		float flash;
		float clockTime;
		bool endGameMusicFaded;

		public Zone(string zoneName, bool preload)
		{
			name = zoneName;
			this.preload = preload;
			// Only starts the load; nothing is built until SetUp is polled.
			zoneData = AssetManager.LoadZone("Zones/" + zoneName + "/Definition");
		}

		/// <summary>
		/// Builds the maps, characters and props and requests the start stage, once the zone data
		/// has arrived.
		/// </summary>
		bool SetUp()
		{
			if (setUp)
			{
				return true;
			}
			// Every caller keeps polling while this returns false, so setup waits for the loader
			// thread.
			if (zoneData.Asset == null)
			{
				return false;
			}
			ZoneData data = zoneData.Asset;
			foreach (string mapName in data.Maps)
			{
				maps.Add(new Map(mapName));
			}
			// A character whose HomeMap names no map in the zone is silently dropped.
			for (int i = 0; i < data.Characters.Count; i++)
			{
				Map map = FindMap(data.Characters[i].HomeMap);
				if (map != null)
				{
					// The flag is true only for the first listed character, and only when the zone
					// is not preloaded.
					map.AddCharacter(data.Characters[i], i == 0 && !preload);
				}
			}
			foreach (ZonePropEntryData prop in data.Props)
			{
				Map map = FindMap(prop.MapName);
				if (map != null)
				{
					map.AddProp(prop);
				}
			}
			// The start stage is only requested here; Presentable adopts it once it arrives.
			stageData = AssetManager.LoadStage("Zones/" + name + "/" + data.StartStage);
			FlameIsStatue = FindProp("Statue") != null;
			// Set last so the setup above runs exactly once.
			setUp = true;
			return true;
		}

		public bool Presentable()
		{
			if (!SetUp())
			{
				return false;
			}
			if (stage == null)
			{
				if (stageData.Asset == null)
				{
					return false;
				}
				stage = stageData.Asset;
			}
			// This also covers a zone with no characters: the map is null and the zone never
			// becomes presentable.
			Map map = GetCurrentMap();
			if (map == null || !map.Presentable())
			{
				return false;
			}
			LightsEndGame game = LightsEndGame.Get();
			// The shared button sprites and the white flame must be loaded too, since Draw may use
			// them at any time.
			return game.AButton.Presentable() && game.XButton.Presentable() && game.YButton.Presentable() && WhiteFlame.Object.Presentable();
		}

		public bool FullyLoaded()
		{
			if (!Presentable())
			{
				return false;
			}
			// Stricter than Presentable: every map must be loaded, not only the current one.
			foreach (Map map in maps)
			{
				if (!map.FullyLoaded())
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The map of the character the player controls; in a preloaded zone, the first
		/// character's home map. Null until the zone is set up.
		/// </summary>
		public Map GetCurrentMap()
		{
			// Once setUp is true, zoneData.Asset is known to be non-null.
			if (!setUp || zoneData.Asset.Characters.Count == 0)
			{
				return null;
			}
			if (preload)
			{
				return FindMap(zoneData.Asset.Characters[0].HomeMap);
			}
			return Player.PlayerCharacter.MyMap;
		}

		public Map FindMap(string name)
		{
			// First map with this exact name, or null.
			return maps.Find(m => m.Name == name);
		}

		public Character FindCharacter(string name)
		{
			// Maps are searched in definition order, so the first map holding a character with
			// this name wins.
			foreach (Map map in maps)
			{
				Character c = map.FindCharacter(name);
				if (c != null)
				{
					return c;
				}
			}
			return null;
		}

		public Prop FindProp(string name)
		{
			foreach (Map map in maps)
			{
				Prop p = map.FindProp(name);
				if (p != null)
				{
					return p;
				}
			}
			return null;
		}

		public Map FindMapWithCharacter(string name)
		{
			return maps.Find(m => m.FindCharacter(name) != null);
		}

		/// <summary>
		/// Returns true only when a scene has replaced the game's zone, so the new one runs in the
		/// same frame.
		/// </summary>
		public bool Update(float dt)
		{
			if (!Presentable())
			{
				return false;
			}
			// The intro starts on the first presentable frame, not when the zone is constructed.
			if (!started)
			{
				started = true;
				StartScene(stage.IntroScene);
			}

			// The player's map goes last, so that a player who crosses into another map is not
			// driven twice in one frame.
			Map current = GetCurrentMap();
			foreach (Map map in maps)
			{
				if (map != current)
				{
					map.Update(dt);
				}
			}
			current.Update(dt);

			// When a new zone has replaced this one, the rest of this frame's effect updates are
			// skipped.
			if (UpdateScene(dt))
			{
				return true;
			}

			ShowIdolY = FlameIsStatue && FindCharacter("Crystal") != null;
			if (!endGameMusicFaded && EndGameMusicHack > endGameMusicFadeDelay)
			{
				endGameMusicFaded = true;
				AudioManager.FadeMusic(1.0f);
			}

			if (earthquakeMagnitude == 0)
			{
				EarthquakeOffset = Vector2.Zero;
			}
			else
			{
				// Each axis is uniform in [-m, m); with magnitude 4 the offset can be anything up
				// to 4 pixels either way.
				EarthquakeOffset = new Vector2((float)(G.Rand.NextDouble() * 2 - 1) * earthquakeMagnitude, (float)(G.Rand.NextDouble() * 2 - 1) * earthquakeMagnitude);
			}
			// Rates keep applying after a bound is reached and the clamp holds the value; with
			// rate -1, brightness 1 is 0.5 after half a second.
			brightness = Math.Min(Math.Max(brightness + brightnessRate * dt, 0), 1);
			blur = Math.Min(Math.Max(blur + blurRate * dt, 0), 1);
			// A flash at 1 is 0.5 after 0.25 seconds.
			flash = Math.Max(0, flash - dt / flashDuration);
			clockTime = Math.Max(0, clockTime - dt);
			return false;
		}

		public void Draw(GameTime gameTime, GraphicsDeviceManager graphics, SpriteBatch spriteBatch)
		{
			// Clears first, so the screen is black while the zone loads.
			graphics.GraphicsDevice.Clear(Color.Black);
			if (!Presentable())
			{
				return;
			}
			LightsEndGame game = LightsEndGame.Get();

			spriteBatch.Begin();
			Map map = GetCurrentMap();
			map.Draw(spriteBatch);
			List<Animatable> drawList = new List<Animatable>();
			map.AddToDraw(drawList);
			// Sorted by Y, so things lower on the screen are drawn over those above them.
			foreach (Animatable a in drawList.OrderBy(x => x.Position.Y))
			{
				a.Draw(spriteBatch);
			}
			if (WhiteFlame.Active())
			{
				WhiteFlame.Object.Draw(spriteBatch);
			}
			if (DrawHelpA || DrawHelpY)
			{
				Animatable button = DrawHelpA ? game.AButton : game.YButton;
				// DrawHelpPos is not used as screen coordinates here.
				button.DrawInScreenCoords = false;
				button.Position = DrawHelpPos;
				button.Draw(spriteBatch);
			}
			DialogManager.Draw(spriteBatch);
			if (clockTime > 0)
			{
				DrawClock(spriteBatch, game.FlameClock);
			}
			if (G.ShowFPS)
			{
				F.DrawFPS(spriteBatch, gameTime);
			}
			// The batch must end before the effects, which resolve the back buffer drawn so far.
			spriteBatch.End();

			// Each effect samples the result of the one before it: fade, then blur, then flash.
			if (brightness < 1)
			{
				DrawScreenEffect(graphics, spriteBatch, game.FadeEffect, "fade", brightness);
			}
			if (blur > 0)
			{
				DrawScreenEffect(graphics, spriteBatch, game.BlurOutEffect, "blur", blur);
			}
			if (flash > 0)
			{
				DrawScreenEffect(graphics, spriteBatch, game.FlashEffect, "flash", flash);
			}
		}

		/// <summary>
		/// The clock sits in the middle of the screen: the pendulum swings below the face, the
		/// hands turn about its centre and the flame is drawn over them.
		/// </summary>
		void DrawClock(SpriteBatch spriteBatch, FlameClockClass clock)
		{
			Vector2 centre = new Vector2(G.ScreenWidth / 2, G.ScreenHeight / 2);
			// t is the elapsed time, running from 0 to clockDuration.
			float t = clockDuration - clockTime;
			float turn = (float)Math.PI * 2;
			// The pendulum hangs from its top (originY 0) and swings up to 0.3 radians each way,
			// once per second.
			DrawClockPart(spriteBatch, clock.Pendulum, centre, (float)Math.Sin(t * turn) * 0.3f, 0.0f);
			DrawClockPart(spriteBatch, clock.Face, centre, 0, 0.5f);
			// The hands turn about their bottom end; the hour hand makes one twelfth of the minute
			// hand's turn.
			DrawClockPart(spriteBatch, clock.HourHand, centre, t * turn / 12, 1.0f);
			DrawClockPart(spriteBatch, clock.MinuteHand, centre, t * turn, 1.0f);
			DrawClockPart(spriteBatch, clock.Flame, centre, 0, 0.5f);
		}

		/// <summary>
		/// Draws a part turned about the point at its horizontal middle and originY of its height.
		/// </summary>
		void DrawClockPart(SpriteBatch spriteBatch, AssetData<Texture2D> part, Vector2 position, float rotation, float originY)
		{
			// A part that has not loaded is skipped, not waited for.
			if (part == null || part.Asset == null)
			{
				return;
			}
			Texture2D tex = part.Asset;
			// A 64 by 128 texture with originY 1 turns about (32, 128), the middle of its bottom
			// edge.
			spriteBatch.Draw(tex, position, null, Color.White, rotation, new Vector2(tex.Width / 2, tex.Height * originY), 1.0f, SpriteEffects.None, 0);
		}

		/// <summary>
		/// Redraws the frame so far through an effect, as the pause screen does.
		/// </summary>
		void DrawScreenEffect(GraphicsDeviceManager graphics, SpriteBatch spriteBatch, AssetData<Effect> effect, string parameter, float value)
		{
			if (effect == null || effect.Asset == null)
			{
				return;
			}
			ResolveTexture2D resolveTexture = LightsEndGame.Get().ResolveTexture;
			// Copies what has been drawn so far into the resolve texture, then draws it back over
			// the whole viewport through the effect.
			graphics.GraphicsDevice.ResolveBackBuffer(resolveTexture);

			// Immediate mode applies the effect pass as the sprite is drawn, and no blending means
			// the result replaces the screen.
			spriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Immediate, SaveStateMode.None);
			Effect e = effect.Asset;
			e.Begin();
			e.Parameters[parameter].SetValue(value);
			e.CurrentTechnique.Passes[0].Begin();
			Viewport viewport = graphics.GraphicsDevice.Viewport;
			spriteBatch.Draw(resolveTexture, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.White);
			spriteBatch.End();
			e.CurrentTechnique.Passes[0].End();
			e.End();
		}

		public bool SceneActive()
		{
			// A scene counts as active while a wait is pending, even with an empty stack.
			return scenes.Count > 0 || waitEntry != null;
		}

		/// <summary>
		/// An empty condition always holds; otherwise the player's character must have the flag.
		/// </summary>
		bool ConditionHolds(string condition)
		{
			// The condition is treated as one flag name and is checked against the player's
			// character only.
			return condition == "" || Player.PlayerCharacter.CheckFlag(condition);
		}

		CharacterStageEntry FindStageEntry(string characterName)
		{
			// Names are compared case-insensitively; the first matching entry wins.
			return stage.CharacterStageEntries.Find(e => e.CharacterName.ToLower() == characterName.ToLower());
		}

		InteractionEntry FindInteraction(List<InteractionEntry> entries, string name)
		{
			// Entries are tried in list order, so the first one whose name matches and whose
			// condition holds takes priority.
			return entries.Find(e => e.CharacterName.ToLower() == name.ToLower() && ConditionHolds(e.Condition));
		}

		DefaultEntry FindDefault(List<DefaultEntry> entries)
		{
			return entries.Find(e => ConditionHolds(e.Condition));
		}

		/// <summary>
		/// The speaker's entry for the target comes first, then the target's "&gt;Default", then
		/// the speaker's "&gt;DefaultGive". A "*" entry matches and runs nothing.
		/// </summary>
		public void BeginSpeakScene(Character speaker, Character target)
		{
			CharacterStageEntry speakerEntry = FindStageEntry(speaker.Name);
			CharacterStageEntry targetEntry = FindStageEntry(target.Name);
			InteractionEntry interaction = speakerEntry == null ? null : FindInteraction(speakerEntry.InteractionEntries, target.Name);
			if (interaction != null)
			{
				StartScene(interaction.MyScene);
				return;
			}
			// The target's receive defaults come before the speaker's own defaults.
			DefaultEntry defaultEntry = targetEntry == null ? null : FindDefault(targetEntry.DefaultReceiveScenes);
			if (defaultEntry == null && speakerEntry != null)
			{
				defaultEntry = FindDefault(speakerEntry.DefaultScenes);
			}
			// When nothing matches, no scene starts and any running scene is left alone.
			if (defaultEntry != null)
			{
				StartScene(defaultEntry.MyScene);
			}
		}

		public bool BeginPropUseScene(Character user, Prop prop)
		{
			CharacterStageEntry userEntry = FindStageEntry(user.Name);
			InteractionEntry interaction = userEntry == null ? null : FindInteraction(userEntry.PropInteractionEntries, prop.Name);
			// Returns false when no entry matches; a match returns true even if its scene is null,
			// which then starts nothing.
			if (interaction == null)
			{
				return false;
			}
			StartScene(interaction.MyScene);
			return true;
		}

		/// <summary>
		/// Returns the trigger holding pos, or "". Entering a trigger other than curTrigger starts
		/// its scene, so a trigger fires once as it is entered.
		/// </summary>
		public string ProcessTriggers(Character c, string mapName, Point pos, string curTrigger)
		{
			// Bounds are inclusive: TopLeft (2,3) and BottomRight (5,6) hold (5,6). Where triggers
			// overlap, the first in the list wins.
			TriggerData trigger = zoneData.Asset.Triggers.Find(t => t.Map == mapName &&
				t.TopLeft.X <= pos.X && pos.X <= t.BottomRight.X && t.TopLeft.Y <= pos.Y && pos.Y <= t.BottomRight.Y);
			if (trigger == null)
			{
				return "";
			}
			// The caller stores the returned name and passes it back, so standing still inside a
			// trigger does not fire it again.
			if (trigger.Name != curTrigger)
			{
				TriggerStageEntry entry = stage.TriggerStageEntries.Find(e => e.TriggerName == trigger.Name);
				if (entry != null)
				{
					InteractionEntry interaction = FindInteraction(entry.InteractionEntries, c.Name);
					// A default is looked for only when no entry for this character matches;
					// StartScene ignores a null scene.
					DefaultEntry defaultEntry = interaction == null ? FindDefault(entry.DefaultScenes) : null;
					StartScene(interaction != null ? interaction.MyScene : defaultEntry != null ? defaultEntry.MyScene : null);
				}
			}
			return trigger.Name;
		}

		/// <summary>
		/// The other end of the link holding portalName, or null.
		/// </summary>
		string LinkedPortal(string portalName)
		{
			// The first link naming the portal is used; a portal linked to itself returns its own
			// name.
			foreach (PortalLinkData link in zoneData.Asset.PortalLinks)
			{
				if (link.Portal1Name == portalName)
				{
					return link.Portal2Name;
				}
				if (link.Portal2Name == portalName)
				{
					return link.Portal1Name;
				}
			}
			return null;
		}

		static bool HasPortal(MapData data, string portalName)
		{
			Predicate<PortalData> portal = p => p.Name == portalName;
			Predicate<DoorData> door = d => d.Name == portalName;
			return data.TopPortals.Exists(portal) || data.BottomPortals.Exists(portal) || data.LeftPortals.Exists(portal) ||
				data.RightPortals.Exists(portal) || data.TopDoors.Exists(door) || data.BottomDoors.Exists(door);
		}

		Map FindMapWithPortal(string portalName)
		{
			// Maps whose data has not loaded are skipped, so a crossing into one of them does
			// nothing.
			return maps.Find(m => m.mapData.Asset != null && HasPortal(m.mapData.Asset, portalName));
		}

		/// <summary>
		/// Sends c through the portal or door to the linked one. Through an edge it keeps its offset
		/// along the edge and walks in from just outside the other edge; through a door it appears
		/// at once just outside the other door's band, on the room side.
		/// </summary>
		public void CrossPortal(string portalName, Character c, Character.FacingDirection dir, bool door)
		{
			string otherName = LinkedPortal(portalName);
			Map map = otherName == null ? null : FindMapWithPortal(otherName);
			if (map == null)
			{
				return;
			}
			MapData from = c.MyMap.mapData.Asset;
			MapData to = map.mapData.Asset;
			Point land = new Point();
			Character.FacingDirection landDir;
			// Doors on the target map are checked first, top doors before bottom doors.
			DoorData otherDoor = to.TopDoors.Find(d => d.Name == otherName);
			bool topDoor = otherDoor != null;
			if (!topDoor)
			{
				otherDoor = to.BottomDoors.Find(d => d.Name == otherName);
			}
			if (otherDoor != null)
			{
				// The middle of the door band: LeftPoint.X 10 and RightX 14 give 12.
				land.X = (otherDoor.LeftPoint.X + otherDoor.RightX) / 2;
				// A top door lands one row below it and a bottom door one row above, facing into
				// the room.
				land.Y = topDoor ? otherDoor.LeftPoint.Y + 1 : otherDoor.LeftPoint.Y - 1;
				landDir = topDoor ? Character.FacingDirection.DOWN : Character.FacingDirection.UP;
			}
			else
			{
				// The source list follows the leaving direction, and any direction other than up,
				// down or left is taken as right.
				List<PortalData> fromList = dir == Character.FacingDirection.UP ? from.TopPortals : dir == Character.FacingDirection.DOWN ? from.BottomPortals :
					dir == Character.FacingDirection.LEFT ? from.LeftPortals : from.RightPortals;
				PortalData source = fromList.Find(p => p.Name == portalName);
				bool vertical = dir == Character.FacingDirection.LEFT || dir == Character.FacingDirection.RIGHT;
				// The offset is the character's distance along the edge from the start of the
				// source portal: leaving left at y 20 from a portal starting at 16 gives 4.
				int offset = source == null ? 0 : (vertical ? c.Position.Y : c.Position.X) - source.Start;

				PortalData other;
				if ((other = to.LeftPortals.Find(p => p.Name == otherName)) != null)
				{
					landDir = Character.FacingDirection.RIGHT;
					// Uses the character's own edge offset, so it starts just outside the left
					// edge and walks in.
					land.X = -c.RightEdgeDX() - 1;
				}
				else if ((other = to.RightPortals.Find(p => p.Name == otherName)) != null)
				{
					landDir = Character.FacingDirection.LEFT;
					land.X = to.Dimensions.X - c.LeftEdgeDX();
				}
				else if ((other = to.TopPortals.Find(p => p.Name == otherName)) != null)
				{
					landDir = Character.FacingDirection.DOWN;
					land.Y = -c.BottomEdgeDY() - 1;
				}
				else
				{
					other = to.BottomPortals.Find(p => p.Name == otherName);
					landDir = Character.FacingDirection.UP;
					land.Y = to.Dimensions.Y - c.TopEdgeDY();
				}
				// The offset is clamped to the other portal's span: with Start 30 and End 34,
				// offset 4 gives 34, offset 6 also gives 34, and a negative offset gives 30.
				int along = Math.Min(Math.Max(other.Start + offset, other.Start), other.End);
				if (landDir == Character.FacingDirection.LEFT || landDir == Character.FacingDirection.RIGHT)
				{
					land.Y = along;
				}
				else
				{
					land.X = along;
				}
			}
			// This only computes the landing; BeginLeaveMap carries out the move.
			c.BeginLeaveMap(dir, map, land, landDir, door);
		}

		/// <summary>
		/// The first portal or door on from whose linked end is on the map named mapName, or null.
		/// </summary>
		public PortalDest FindPortalToMap(Map from, string mapName)
		{
			MapData data = from.mapData.Asset;
			// Indices of the last column and last row, where right and bottom portals lie.
			int right = data.Dimensions.X - 1;
			int bottom = data.Dimensions.Y - 1;
			PortalDest dest = null;
			foreach (PortalData p in data.TopPortals)
			{
				// ?? stops any later PortalTo call once a match is found, so the order is top,
				// bottom, left and right portals, then top and bottom doors.
				dest = dest ?? PortalTo(p.Name, mapName, new Point((p.Start + p.End) / 2, 0), Character.FacingDirection.UP);
			}
			foreach (PortalData p in data.BottomPortals)
			{
				dest = dest ?? PortalTo(p.Name, mapName, new Point((p.Start + p.End) / 2, bottom), Character.FacingDirection.DOWN);
			}
			foreach (PortalData p in data.LeftPortals)
			{
				dest = dest ?? PortalTo(p.Name, mapName, new Point(0, (p.Start + p.End) / 2), Character.FacingDirection.LEFT);
			}
			foreach (PortalData p in data.RightPortals)
			{
				dest = dest ?? PortalTo(p.Name, mapName, new Point(right, (p.Start + p.End) / 2), Character.FacingDirection.RIGHT);
			}
			foreach (DoorData d in data.TopDoors)
			{
				dest = dest ?? PortalTo(d.Name, mapName, new Point((d.LeftPoint.X + d.RightX) / 2, d.LeftPoint.Y), Character.FacingDirection.UP);
			}
			foreach (DoorData d in data.BottomDoors)
			{
				dest = dest ?? PortalTo(d.Name, mapName, new Point((d.LeftPoint.X + d.RightX) / 2, d.LeftPoint.Y), Character.FacingDirection.DOWN);
			}
			return dest;
		}

		PortalDest PortalTo(string portalName, string mapName, Point where, Character.FacingDirection exitDir)
		{
			string otherName = LinkedPortal(portalName);
			Map map = otherName == null ? null : FindMapWithPortal(otherName);
			// Null when the portal is unlinked, when the other end's map has not loaded, or when
			// it is a different map.
			if (map == null || map.Name != mapName)
			{
				return null;
			}
			PortalDest dest = new PortalDest();
			dest.Dest = where;
			dest.ExitDir = exitDir;
			return dest;
		}

		public bool ReturnCharacterToHomeMap(Character c, Map from, string homeMap)
		{
			Map home = FindMap(homeMap);
			if (home == null)
			{
				return false;
			}
			// Removed before being added, so the character is never in two maps; a false result
			// leaves it untouched.
			from.RemoveCharacter(c);
			c.MyMap = home;
			home.AddCharacter(c);
			return true;
		}

		#region scenes

		void StartScene(SceneData scene)
		{
			if (scene == null)
			{
				return;
			}
			SceneFrame frame = new SceneFrame();
			frame.Scene = scene;
			// A new scene cancels every running frame, including called ones, and any pending
			// wait.
			scenes.Clear();
			waitEntry = null;
			scenes.Add(frame);
		}

		/// <summary>
		/// Runs entries until one has to wait or the scene ends; a new stage's intro follows the
		/// scene that loaded it. True when new_zone replaced this zone.
		/// </summary>
		bool UpdateScene(float dt)
		{
			// A pending wait is given the frame's dt; until it is done, no entry runs.
			if (waitEntry != null)
			{
				if (!WaitDone(waitEntry, dt))
				{
					return false;
				}
				waitEntry = null;
			}
			// Runs as many entries as it can in one frame, stopping only at a wait that is not yet
			// done.
			while (scenes.Count > 0 || introPending)
			{
				if (scenes.Count == 0)
				{
					introPending = false;
					// StartScene pushes the new stage's intro onto the now empty stack, and the
					// loop runs it at once.
					StartScene(stage.IntroScene);
					continue;
				}
				SceneFrame frame = scenes[scenes.Count - 1];
				if (frame.Index >= frame.Scene.Entries.Count)
				{
					// A finished frame is popped, and the frame that called it resumes.
					scenes.RemoveAt(scenes.Count - 1);
					continue;
				}
				// Index is advanced before the entry runs, so after a call entry pushes a frame,
				// the caller resumes past the call.
				if (RunEntry(frame.Scene.Entries[frame.Index++]))
				{
					return true;
				}
				if (waitEntry != null)
				{
					// Checked again with no time passed, so a wait that is already met (no dialog
					// showing, stage already loaded, Time 0) lets the scene go on in the same
					// frame.
					if (!WaitDone(waitEntry, 0))
					{
						return false;
					}
					waitEntry = null;
				}
			}
			return false;
		}

		/// <summary>
		/// Carries out one entry; a waiting one is left in waitEntry. True on new_zone.
		/// </summary>
		bool RunEntry(SceneDataEntry entry)
		{
			if (entry is DialogSceneDataEntry)
			{
				DialogSceneDataEntry e = (DialogSceneDataEntry)entry;
				// An unknown character name makes the entry do nothing, and the scene goes on.
				Character c = FindCharacter(e.CharacterName);
				if (c != null)
				{
					DialogManager.PushEntry(c, c.GetPortraitTextureName(e.PortraitName), e.Text);
				}
			}
			else if (entry is GodDialogSceneDataEntry)
			{
				DialogManager.PushGodEntry(((GodDialogSceneDataEntry)entry).Text);
			}
			else if (entry is WalkSceneDataEntry)
			{
				WalkSceneDataEntry e = (WalkSceneDataEntry)entry;
				Character c = FindCharacter(e.CharacterName);
				if (c != null)
				{
					c.IssueWalkCommand(e.Position, e.SpeedMultiplier, e.Relative);
				}
			}
			else if (entry is TranslateSceneDataEntry)
			{
				TranslateSceneDataEntry e = (TranslateSceneDataEntry)entry;
				Character c = FindCharacter(e.CharacterName);
				if (c != null)
				{
					c.IssueTranslateCommand(e.Position, e.SpeedMultiplier, e.Relative);
				}
			}
			else if (entry is WarpSceneDataEntry)
			{
				WarpSceneDataEntry e = (WarpSceneDataEntry)entry;
				Character c = FindCharacter(e.CharacterName);
				// The name is looked up as a character first and as a prop only if no character
				// has it.
				Prop p = c == null ? FindProp(e.CharacterName) : null;
				if (c != null)
				{
					c.IssueWarpCommand(e.Position, e.Relative, e.MapName, c == Player.PlayerCharacter);
				}
				else if (p != null)
				{
					p.Warp(e.Position, e.Relative, e.MapName);
				}
			}
			else if (entry is GoHomeSceneDataEntry)
			{
				Character c = FindCharacter(((GoHomeSceneDataEntry)entry).CharacterName);
				if (c != null)
				{
					c.IssueGoHomeCommand();
				}
			}
			else if (entry is ResetHomeSceneDataEntry)
			{
				Character c = FindCharacter(((ResetHomeSceneDataEntry)entry).CharacterName);
				if (c != null)
				{
					c.IssueResetHomeCommand();
				}
			}
			else if (entry is SetHomeSceneDataEntry)
			{
				SetHomeSceneDataEntry e = (SetHomeSceneDataEntry)entry;
				Character c = FindCharacter(e.CharacterName);
				if (c != null)
				{
					c.IssueSetHomeCommand(e.HomePos, e.HomeBehavior, e.HomeMap);
				}
			}
			else if (entry is SleepSceneDataEntry)
			{
				Character c = FindCharacter(((SleepSceneDataEntry)entry).CharacterName);
				if (c != null)
				{
					c.IssueSleepCommand();
				}
			}
			else if (entry is WakeSceneDataEntry)
			{
				Character c = FindCharacter(((WakeSceneDataEntry)entry).CharacterName);
				if (c != null)
				{
					c.IssueWakeCommand();
				}
			}
			else if (entry is PlayCharacterAnimationOnceSceneDataEntry)
			{
				PlayCharacterAnimationOnceSceneDataEntry e = (PlayCharacterAnimationOnceSceneDataEntry)entry;
				PlayAnimation(e.CharacterName, e.AnimationName, false);
			}
			else if (entry is PlayCharacterAnimationLoopSceneDataEntry)
			{
				PlayCharacterAnimationLoopSceneDataEntry e = (PlayCharacterAnimationLoopSceneDataEntry)entry;
				PlayAnimation(e.CharacterName, e.AnimationName, true);
			}
			else if (entry is FaceSceneDataEntry)
			{
				FaceSceneDataEntry e = (FaceSceneDataEntry)entry;
				Character c = FindCharacter(e.Character);
				if (c != null)
				{
					// Any string other than up, left or right gives DOWN.
					c.IssueFaceCommand(e.Direction == "up" ? Character.FacingDirection.UP : e.Direction == "left" ? Character.FacingDirection.LEFT :
						e.Direction == "right" ? Character.FacingDirection.RIGHT : Character.FacingDirection.DOWN);
				}
			}
			else if (entry is FaceCharacterSceneDataEntry)
			{
				FaceCharacterSceneDataEntry e = (FaceCharacterSceneDataEntry)entry;
				Character c = FindCharacter(e.CharacterToRotate);
				if (c != null)
				{
					c.IssueFaceCharacterCommand(e.CharacterToLookAt);
				}
			}
			else if (entry is NewStageSceneDataEntry)
			{
				// Starts the load and waits until WaitDone can adopt the stage.
				newStage = AssetManager.LoadStage("Zones/" + name + "/" + ((NewStageSceneDataEntry)entry).StageName);
				waitEntry = entry;
			}
			else if (entry is NewZoneSceneDataEntry)
			{
				string zoneName = ((NewZoneSceneDataEntry)entry).ZoneName;
				LightsEndGame game = LightsEndGame.Get();
				DialogManager.Flush();
				// Gives -1 when the name is not in G.ZoneNames.
				game.CurrentZoneIndex = Array.IndexOf(G.ZoneNames, zoneName);
				game.CurZone = new Zone(zoneName, false);
				game.NextZone = null;
				// True makes UpdateScene and Update return at once, since this zone is no longer
				// current.
				return true;
			}
			else if (entry is FadeSceneDataEntry)
			{
				brightnessRate = -1 / fadeDuration;
				waitEntry = entry;
			}
			else if (entry is BrightenSceneDataEntry)
			{
				// Brightening also clears blur, and its wait needs both to finish.
				brightnessRate = 1 / fadeDuration;
				blurRate = -1 / fadeDuration;
				waitEntry = entry;
			}
			else if (entry is BlurOutSceneDataEntry)
			{
				blurRate = 1 / fadeDuration;
				waitEntry = entry;
			}
			else if (entry is FlashSceneDataEntry)
			{
				// A flash does not wait: the scene goes on while it fades.
				flash = 1;
			}
			else if (entry is ClockSceneDataEntry)
			{
				clockTime = clockDuration;
				waitEntry = entry;
			}
			else if (entry is CallSceneDataEntry)
			{
				// An unknown name or a null scene is ignored; otherwise the shared scene runs on
				// top, before the rest of this one.
				SharedSceneData shared = stage.SharedScenes.Find(s => s.Name == ((CallSceneDataEntry)entry).SharedSceneName);
				if (shared != null && shared.Scene != null)
				{
					SceneFrame frame = new SceneFrame();
					frame.Scene = shared.Scene;
					scenes.Add(frame);
				}
			}
			else if (entry is SetSceneDataEntry)
			{
				Player.PlayerCharacter.SetFlag(((SetSceneDataEntry)entry).FlagName);
			}
			else if (entry is IfSceneDataEntry)
			{
				IfSceneDataEntry e = (IfSceneDataEntry)entry;
				if (ConditionHolds(e.FlagsString))
				{
					// The nested entry runs in place, so it may set waitEntry or report a new zone
					// just as a top-level entry does.
					return RunEntry(e.ConditionalEntry);
				}
			}
			else if (entry is SaveSceneDataEntry)
			{
				Save.RequestSave();
			}
			else if (entry is SuppressSaveSceneDataEntry)
			{
				Save.SuppressNextSave = true;
			}
			else if (entry is ScrollMapLeftSceneDataEntry)
			{
				GetCurrentMap().BeginScrollLeft(((ScrollMapLeftSceneDataEntry)entry).ScrollRate);
			}
			else if (entry is SetEarthquakeMagnitudeSceneDataEntry)
			{
				// Stays in force until another entry changes it; 0 stops the shaking.
				earthquakeMagnitude = ((SetEarthquakeMagnitudeSceneDataEntry)entry).Magnitude;
			}
			else if (entry is GameEndSceneDataEntry)
			{
				LightsEndGame.Get().GameEnd = true;
			}
			else if (entry is IntroIdolSceneDataEntry)
			{
				// Without a Statue prop nothing happens and the scene does not wait.
				Prop statue = FindProp("Statue");
				if (statue != null)
				{
					IntroIdol = true;
					WhiteFlame.Activate(statue, Player.PlayerCharacter);
					waitEntry = entry;
				}
			}
			else if (entry is DisableInteractionsSceneDataEntry)
			{
				InteractionsEnabled = false;
			}
			else if (entry is EnableInteractionsSceneDataEntry)
			{
				InteractionsEnabled = true;
			}
			else if (entry is MusicSceneDataEntry)
			{
				MusicSceneDataEntry e = (MusicSceneDataEntry)entry;
				AudioManager.PlayMusic(e.Name, e.FadePrevious, e.FadeInDuration);
			}
			else if (entry is FadeMusicSceneDataEntry)
			{
				AudioManager.FadeMusic(1.0f);
			}
			else if (entry is StickifySceneDataEntry)
			{
				Prop p = FindProp(((StickifySceneDataEntry)entry).PropName);
				if (p != null)
				{
					p.Sticky = true;
				}
			}
			else if (entry is PurchaseSceneDataEntry)
			{
				// Outside trial mode this entry does nothing.
				if (LightsEndGame.Get().IsTrialMode())
				{
					LightsEndGame.Get().BeginZonePurchase();
				}
			}
			else if (entry is WaitSceneDataEntry)
			{
				waitTime = ((WaitSceneDataEntry)entry).Time;
				waitEntry = entry;
			}
			else if (entry is WaitOnDialogSceneDataEntry || entry is WaitOnCommandsSceneDataEntry)
			{
				waitEntry = entry;
			}
			// Entry types not listed above are ignored.
			return false;
		}

		void PlayAnimation(string name, string animationName, bool loop)
		{
			Character c = FindCharacter(name);
			Prop p = c == null ? FindProp(name) : null;
			// A character takes precedence over a prop of the same name; loop chooses the looping
			// or one-shot command.
			if (c != null && loop)
			{
				c.IssuePlayAnimationLoopCommand(animationName);
			}
			else if (c != null)
			{
				c.IssuePlayAnimationOnceCommand(animationName);
			}
			else if (p != null)
			{
				p.StartAnim(animationName, loop);
			}
		}

		/// <summary>
		/// Whether the waiting entry is done, dt having passed since the last check.
		/// </summary>
		bool WaitDone(SceneDataEntry entry, float dt)
		{
			if (entry is WaitSceneDataEntry)
			{
				// Time 1.5 with 0.5-second frames counts down 1.0, 0.5, 0.0 and is done on the
				// third frame.
				waitTime -= dt;
				return waitTime <= 0;
			}
			if (entry is WaitOnDialogSceneDataEntry)
			{
				return !DialogManager.Active();
			}
			if (entry is WaitOnCommandsSceneDataEntry)
			{
				string waitName = ((WaitOnCommandsSceneDataEntry)entry).CharacterName;
				Character c = FindCharacter(waitName);
				Prop p = c == null ? FindProp(waitName) : null;
				// For a character, the wait lasts while its commands exist and will terminate;
				// with no character or prop of that name it is done at once.
				return c != null ? !c.CommandsExistAndWillTerminate() : p == null || p.CommandsDone();
			}
			if (entry is FadeSceneDataEntry)
			{
				return brightness <= 0;
			}
			if (entry is BrightenSceneDataEntry)
			{
				return brightness >= 1 && blur <= 0;
			}
			if (entry is BlurOutSceneDataEntry)
			{
				return blur >= 1;
			}
			if (entry is ClockSceneDataEntry)
			{
				return clockTime <= 0;
			}
			if (entry is IntroIdolSceneDataEntry)
			{
				if (WhiteFlame.Active())
				{
					return false;
				}
				// Clearing FlameIsStatue also turns ShowIdolY off on the next Update.
				IntroIdol = false;
				FlameIsStatue = false;
				return true;
			}
			if (entry is NewStageSceneDataEntry)
			{
				if (newStage.Asset == null)
				{
					return false;
				}
				stage = newStage.Asset;
				// The current stack finishes first; the new intro then replaces it through
				// introPending.
				introPending = true;
				return true;
			}
			// Any other entry never holds the scene.
			return true;
		}

		#endregion
	}
}
