/*
 * Turns packed game content into plain data objects by three routes: content-pipeline readers that
 * fill portrait, character, portal, trigger and zone records field by field; a text parser that
 * turns scene script lines into a list of typed command entries; and a file loader for a packed
 * collision grid with waypoints. The zone and character readers build on the smaller readers by
 * asking the content reader for whole lists of those record types. Scene scripts are read one
 * character at a time from a shared BinaryReader, and each finished line goes to ProcessLine,
 * which maps its first word to one entry type. A section header word stops parsing and rewinds the
 * shared stream so the caller can read that line itself. Collision files are opened by path and
 * closed again before the method returns.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace LightsEndData
{
	#region data_resources

	/// <summary>
	/// Name is stored lowercased by its reader, which matches dialog lines whose portrait names are
	/// also lowercased when parsed, so "Happy" and "happy" name the same portrait.
	/// </summary>
	public class PortraitData
	{
		public string Name;
		public string TextureName;

		public class PortraitDataReader : ContentTypeReader<PortraitData>
		{
			/// <summary>
			/// Reuses existingInstance when the pipeline supplies one, else makes a new record; the
			/// two strings are read in a fixed order that must match the order in which the asset
			/// was written.
			/// </summary>
			protected override PortraitData Read(ContentReader input, PortraitData existingInstance)
			{
				PortraitData portrait = existingInstance;
				if (portrait == null)
					portrait = new PortraitData();

				portrait.Name = input.ReadString().ToLower();
				portrait.TextureName = input.ReadString();

				return portrait;
			}
		}
	}

	public class CharacterData
	{
		public List<PortraitData> Portraits = new List<PortraitData>();
		public Point CollisionDimensions;
		public int Height;

		public class CharacterDataReader : ContentTypeReader<CharacterData>
		{
			/// <summary>
			/// Reads a Point, then an Int32, then a portrait list, in that order; each portrait in
			/// the list goes through PortraitDataReader, so its name arrives already lowercased.
			/// </summary>
			protected override CharacterData Read(ContentReader input, CharacterData existingInstance)
			{
				CharacterData character = existingInstance;
				if (character == null)
					character = new CharacterData();

				character.CollisionDimensions = input.ReadObject<Point>();
				character.Height = input.ReadInt32();
				// AddRange appends, so when existingInstance already holds portraits the new ones
				// are added after them rather than replacing them.
				character.Portraits.AddRange(input.ReadObject<List<PortraitData>>());

				// Halving with integer division, doubling and adding one makes each dimension odd:
				// 10 becomes 10/2*2+1 = 11, while 11 stays 11/2*2+1 = 11.
				character.CollisionDimensions.X = character.CollisionDimensions.X / 2 * 2 + 1;
				character.CollisionDimensions.Y = character.CollisionDimensions.Y / 2 * 2 + 1;

				return character;
			}
		}
	}

	public class PortalLinkData
	{
		public string Portal1Name;
		public string Portal2Name;

		public class PortalLinkDataReader : ContentTypeReader<PortalLinkData>
		{
			protected override PortalLinkData Read(ContentReader input, PortalLinkData existingInstance)
			{
				PortalLinkData portalLink = existingInstance;
				if (portalLink == null)
					portalLink = new PortalLinkData();

				portalLink.Portal1Name = input.ReadString();
				portalLink.Portal2Name = input.ReadString();

				return portalLink;
			}
		}
	}

	public class TriggerData
	{
		public string Name;
		public string Map;
		public Point TopLeft;
		public Point BottomRight;

		public class TriggerDataReader : ContentTypeReader<TriggerData>
		{
			/// <summary>
			/// Name and Map come first as strings, then the two corner Points; the values are only
			/// copied, so TopLeft is not forced to lie above or left of BottomRight.
			/// </summary>
			protected override TriggerData Read(ContentReader input, TriggerData existingInstance)
			{
				TriggerData trigger = existingInstance;
				if (trigger == null)
					trigger = new TriggerData();

				trigger.Name = input.ReadString();
				trigger.Map = input.ReadString();
				trigger.TopLeft = input.ReadObject<Point>();
				trigger.BottomRight = input.ReadObject<Point>();

				return trigger;
			}
		}
	}

	public class ZoneCharacterEntryData
	{
		public string Name;
		public string AssetName;
		public string HomeMap;
		public Point HomePos;
		public string HomeBehavior;

		public class ZoneCharacterEntryDataReader : ContentTypeReader<ZoneCharacterEntryData>
		{
			/// <summary>
			/// Reads three strings, the home Point, then the behavior string, in that fixed order.
			/// </summary>
			protected override ZoneCharacterEntryData Read(ContentReader input, ZoneCharacterEntryData existingInstance)
			{
				ZoneCharacterEntryData data = existingInstance;
				if (data == null)
					data = new ZoneCharacterEntryData();

				data.Name = input.ReadString();
				data.AssetName = input.ReadString();
				data.HomeMap = input.ReadString();
				data.HomePos = input.ReadObject<Point>();
				data.HomeBehavior = input.ReadString();

				return data;
			}
		}
	}

	public class ZonePropEntryData
	{
		public string Name;
		public string AssetName;
		public string MapName;
		public Point Position;
		public string AnimName;

		public class ZonePropEntryDataReader : ContentTypeReader<ZonePropEntryData>
		{
			/// <summary>
			/// Same layout as the character entry: three strings, a Point, then the animation name.
			/// </summary>
			protected override ZonePropEntryData Read(ContentReader input, ZonePropEntryData existingInstance)
			{
				ZonePropEntryData data = existingInstance;
				if (data == null)
					data = new ZonePropEntryData();

				data.Name = input.ReadString();
				data.AssetName = input.ReadString();
				data.MapName = input.ReadString();
				data.Position = input.ReadObject<Point>();
				data.AnimName = input.ReadString();

				return data;
			}
		}
	}

	public class ZoneData
	{
		public List<string> Maps = new List<string>();
		public List<PortalLinkData> PortalLinks = new List<PortalLinkData>();
		public List<TriggerData> Triggers = new List<TriggerData>();
		public List<ZoneCharacterEntryData> Characters = new List<ZoneCharacterEntryData>();
		public List<ZonePropEntryData> Props = new List<ZonePropEntryData>();
		public string StartStage;

		public class ZoneDataReader : ContentTypeReader<ZoneData>
		{
			/// <summary>
			/// Reads five lists and then the start stage string; each list goes through ReadObject,
			/// so the element readers above handle every record.
			/// </summary>
			protected override ZoneData Read(ContentReader input, ZoneData existingInstance)
			{
				ZoneData data = existingInstance;
				if (data == null)
					data = new ZoneData();

				// As with CharacterData, AddRange appends to whatever a reused instance already
				// holds.
				data.Maps.AddRange(input.ReadObject<List<string>>());
				data.PortalLinks.AddRange(input.ReadObject<List<PortalLinkData>>());
				data.Triggers.AddRange(input.ReadObject<List<TriggerData>>());
				data.Characters.AddRange(input.ReadObject<List<ZoneCharacterEntryData>>());
				data.Props.AddRange(input.ReadObject<List<ZonePropEntryData>>());
				data.StartStage = input.ReadString();

				return data;
			}
		}
	}
	#endregion

	#region scene_data_types

	/// <summary>
	/// Base for every scene command; Update does nothing and Done returns true, and none of the
	/// entry types declared below override either.
	/// </summary>
	public abstract class SceneDataEntry
	{
		public virtual void Update(float dt) { }
		public virtual bool Done()
		{
			return true;
		}
	}

	/// <summary>
	/// Built from "dialog" or "d" lines; PortraitName falls back to "calm", and Text has each
	/// backslash-n pair turned into a real line break.
	/// </summary>
	public class DialogSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
		public string PortraitName;
		public string Text = "";
	}

	/// <summary>
	/// Text is every word after the command, rejoined by single spaces.
	/// </summary>
	public class GodDialogSceneDataEntry : SceneDataEntry
	{
		public string Text = "";
	}

	public class WaitOnDialogSceneDataEntry : SceneDataEntry
	{
	}

	/// <summary>
	/// Built from "walk" lines, where Relative defaults to true and SpeedMultiplier to 1.
	/// </summary>
	public class WalkSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
		public Point Position;
		public bool Relative;
		public float SpeedMultiplier;
	}

	/// <summary>
	/// Built from "warp" lines and also from "/walk" and "/translate"; MapName stays empty unless a
	/// warp line names a map.
	/// </summary>
	public class WarpSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
		public Point Position;
		public bool Relative;
		public string MapName = "";
	}

	public class TranslateSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
		public Point Position;
		public bool Relative;
		public float SpeedMultiplier;
	}

	/// <summary>
	/// Time is parsed with the invariant culture, so a script writes 0.5 with a dot whatever the
	/// machine's locale.
	/// </summary>
	public class WaitSceneDataEntry : SceneDataEntry
	{
		public float Time;
	}

	public class WaitOnCommandsSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
	}

	public class GoHomeSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
	}

	public class PlayCharacterAnimationOnceSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
		public string AnimationName;
	}

	public class PlayCharacterAnimationLoopSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
		public string AnimationName;
	}

	public class FaceSceneDataEntry : SceneDataEntry
	{
		public string Character;
		public string Direction;
	}

	public class FaceCharacterSceneDataEntry : SceneDataEntry
	{
		public string CharacterToRotate;
		public string CharacterToLookAt;
	}

	public class NewStageSceneDataEntry : SceneDataEntry
	{
		public string StageName;
	}

	public class NewZoneSceneDataEntry : SceneDataEntry
	{
		public string ZoneName;
	}

	public class BrightenSceneDataEntry : SceneDataEntry
	{
	}

	public class FadeSceneDataEntry : SceneDataEntry
	{
	}

	public class CallSceneDataEntry : SceneDataEntry
	{
		public string SharedSceneName;
	}

	public class SetSceneDataEntry : SceneDataEntry
	{
		public string FlagName;
	}

	/// <summary>
	/// FlagsString is the raw second word of the line, kept unparsed; ConditionalEntry is the
	/// single entry produced from the rest of the line.
	/// </summary>
	public class IfSceneDataEntry : SceneDataEntry
	{
		public string FlagsString;
		public SceneDataEntry ConditionalEntry;
	}

	public class ResetHomeSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
	}

	/// <summary>
	/// HomeMap stays empty unless the set_home line ends with "map" and a name.
	/// </summary>
	public class SetHomeSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
		public string HomeMap = "";
		public Point HomePos;
		public string HomeBehavior;
	}

	public class SleepSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
	}

	public class WakeSceneDataEntry : SceneDataEntry
	{
		public string CharacterName;
	}

	public class SaveSceneDataEntry : SceneDataEntry
	{
	}

	public class ScrollMapLeftSceneDataEntry : SceneDataEntry
	{
		public float ScrollRate;
	}

	public class SetEarthquakeMagnitudeSceneDataEntry : SceneDataEntry
	{
		public float Magnitude;
	}

	public class BlurOutSceneDataEntry : SceneDataEntry
	{
	}

	public class FlashSceneDataEntry : SceneDataEntry
	{
	}

	public class ClockSceneDataEntry : SceneDataEntry
	{
	}

	public class SuppressSaveSceneDataEntry : SceneDataEntry
	{
	}

	public class GameEndSceneDataEntry : SceneDataEntry
	{
	}

	public class IntroIdolSceneDataEntry : SceneDataEntry
	{
	}

	public class DisableInteractionsSceneDataEntry : SceneDataEntry
	{
	}

	public class EnableInteractionsSceneDataEntry : SceneDataEntry
	{
	}

	/// <summary>
	/// FadePrevious defaults to true and FadeInDuration is either 0 or 1, set by option words on
	/// the music line.
	/// </summary>
	public class MusicSceneDataEntry : SceneDataEntry
	{
		public string Name;
		public bool FadePrevious;
		public float FadeInDuration;
	}

	public class FadeMusicSceneDataEntry : SceneDataEntry
	{
	}

	public class StickifySceneDataEntry : SceneDataEntry
	{
		public string PropName;
	}

	public class PurchaseSceneDataEntry : SceneDataEntry
	{
	}

	/// <summary>
	/// Entries holds the parsed commands in the order their lines appear in the script.
	/// </summary>
	public class SceneData
	{
		public List<SceneDataEntry> Entries = new List<SceneDataEntry>();
		/// <summary>
		/// Returns true to keep reading and false when the line starts another section; every other
		/// line either adds one entry or adds nothing.
		/// </summary>
		private bool ProcessLine(ref string readLine, ref System.IO.BinaryReader reader)
		{
			// Splitting on single spaces means doubled spaces give empty words; a line that begins
			// with a space has an empty first word and is skipped by the next check.
			string[] separatedString = readLine.Split(' ');
			if (separatedString.Length == 0 || separatedString[0] == "")
				return true; // continue processing other lines

			// The check above guarantees separatedString[0] is non-empty, so indexing its first
			// character cannot go out of range.
			if (separatedString[0] == "Begin" || separatedString[0] == "Shared" || separatedString[0] == "Trigger" ||
				separatedString[0][0] == '*' || separatedString[0][0] == '>' || separatedString[0][0] == ']') // this reserves entire first characters for code. text starting with these characters (like yelling for example :P ) will be interpreted as code line starts >_<
			{
				// The line was split on '\n' with any '\r' dropped, so its stored length omits
				// both line-end characters; stepping back its UTF-8 byte count + 2 lands on the
				// line's first character only for "\r\n" endings. Returning false leaves this
				// header line unread for the caller.
				reader.BaseStream.Position -= System.Text.Encoding.UTF8.GetByteCount(readLine) + 2; // back the reader before the line started, minus 2 to account for \n\r characters
				return false; // done processing. go back to trigger read
			}
			// "d bob p happy Hello there" gives CharacterName "bob", PortraitName "happy" and Text
			// "Hello there"; the "p" form needs more than four words, so "d bob p happy" alone
			// keeps portrait "calm" and text "p happy".
			if (separatedString[0] == "dialog" || separatedString[0] == "d")
			{
				if (separatedString.Length > 2)
				{
					DialogSceneDataEntry dialogEntry = new DialogSceneDataEntry();
					dialogEntry.CharacterName = separatedString[1];
					int dialogStart = 2;
					if (separatedString.Length > 4 && separatedString[2] == "p")
					{
						dialogEntry.PortraitName = separatedString[3].ToLower();
						dialogStart = 4;
					}
					else
					{
						dialogEntry.PortraitName = "calm";
					}
					// Words are rejoined with single spaces and no trailing space; empty words
					// from doubled spaces still add a space each, so "a  b" comes back as "a  b".
					for (int s = dialogStart; s < separatedString.Length; s++)
					{
						dialogEntry.Text += separatedString[s];
						if (s < separatedString.Length - 1)
							dialogEntry.Text += ' ';
					}
					// The script holds a backslash followed by n; this turns that two-character
					// pair into a real line break.
					dialogEntry.Text = dialogEntry.Text.Replace("\\n", "\n");
					Entries.Add(dialogEntry);
				}
			}
			else if (separatedString[0] == "god_dialog")
			{
				if (separatedString.Length > 1)
				{
					GodDialogSceneDataEntry godDialogEntry = new GodDialogSceneDataEntry();
					for (int s = 1; s < separatedString.Length; s++)
					{
						godDialogEntry.Text += separatedString[s];
						if (s < separatedString.Length - 1)
							godDialogEntry.Text += ' ';
					}
					godDialogEntry.Text = godDialogEntry.Text.Replace("\\n", "\n");
					Entries.Add(godDialogEntry);
				}
			}
			else if (separatedString[0] == "walk" || separatedString[0] == "/walk")
			{
				// Needs the name and two coordinates; int.Parse throws FormatException on a
				// non-number, and that exception leaves Read as well.
				if (separatedString.Length >= 4)
				{
					string characterName = separatedString[1];
					int x = int.Parse(separatedString[2]);
					int y = int.Parse(separatedString[3]);
					bool backwards = separatedString[0] == "/walk";
					bool relative = true; // changes on "abs" flag
					float speedMultiplier = 1.0f; // changes on "speed" flag
					// Flags after the coordinates may come in any order; "speed" consumes the next
					// word as its value, and a trailing "speed" with no value is ignored, so "walk
					// bob 3 -2 speed 1.5 abs" gives absolute (3,-2) at 1.5.
					for (int s = 4; s < separatedString.Length; s++)
					{
						string flag = separatedString[s];
						if (flag == "abs")
							relative = false;
						else if (flag == "speed" && s + 1 < separatedString.Length)
						{
							s++;
							speedMultiplier = float.Parse(separatedString[s], System.Globalization.CultureInfo.InvariantCulture);
						}
					}
					// The slash form yields a WarpSceneDataEntry with the same point and relative
					// flag; the speed value is parsed but not carried over, and MapName stays
					// empty.
					if(backwards)
					{
						// go backwards to the given point
						WarpSceneDataEntry warpEntry = new WarpSceneDataEntry();
						warpEntry.CharacterName = characterName;
						warpEntry.Position = new Point(x, y);
						warpEntry.Relative = relative;
						Entries.Add(warpEntry);
					}
					else
					{
						WalkSceneDataEntry walkEntry = new WalkSceneDataEntry();
						walkEntry.CharacterName = characterName;
						walkEntry.Position = new Point(x, y);
						walkEntry.Relative = relative;
						walkEntry.SpeedMultiplier = speedMultiplier;
						Entries.Add(walkEntry);
					}
				}
			}
			else if(separatedString[0] == "warp" || separatedString[0] == "/warp")
			{
				// Unlike walk, warp is absolute by default, and only the exact word "rel" as the
				// fifth word makes it relative.
				if(separatedString.Length >= 4)
				{
					WarpSceneDataEntry warpEntry = new WarpSceneDataEntry();
					warpEntry.CharacterName = separatedString[1];
					int x = int.Parse(separatedString[2]);
					int y = int.Parse(separatedString[3]);
					warpEntry.Position = new Point(x, y);
					warpEntry.Relative = separatedString.Length >= 5 && separatedString[4] == "rel";
					// The map may sit in either place: "warp bob 5 6 map town" takes it from the
					// sixth word, while "warp bob 5 6 rel map town" fails this test because the
					// fifth word is "rel" and is caught by the next one.
					if (separatedString.Length >= 6 && separatedString[4] == "map")
						warpEntry.MapName = separatedString[5];
					if (separatedString.Length >= 7 && separatedString[5] == "map")
						warpEntry.MapName = separatedString[6];
					Entries.Add(warpEntry);
				}
			}
			else if (separatedString[0] == "translate" || separatedString[0] == "/translate")
			{
				// Same word layout and flag rules as walk; the slash form likewise becomes a warp
				// that drops the speed.
				if(separatedString.Length >= 4)
				{
					string characterName = separatedString[1];
					int x = int.Parse(separatedString[2]);
					int y = int.Parse(separatedString[3]);
					bool backwards = separatedString[0] == "/translate";
					bool relative = true; // changes on "abs" flag
					float speedMultiplier = 1.0f; // changes on "speed" flag
					for (int s = 4; s < separatedString.Length; s++)
					{
						string flag = separatedString[s];
						if (flag == "abs")
							relative = false;
						else if (flag == "speed" && s + 1 < separatedString.Length)
						{
							s++;
							speedMultiplier = float.Parse(separatedString[s], System.Globalization.CultureInfo.InvariantCulture);
						}
					}
					if(backwards)
					{
						WarpSceneDataEntry warpEntry = new WarpSceneDataEntry();
						warpEntry.CharacterName = characterName;
						warpEntry.Position = new Point(x, y);
						warpEntry.Relative = relative;
						Entries.Add(warpEntry);
					}
					else
					{
						TranslateSceneDataEntry translateEntry = new TranslateSceneDataEntry();
						translateEntry.CharacterName = characterName;
						translateEntry.Position = new Point(x, y);
						translateEntry.Relative = relative;
						translateEntry.SpeedMultiplier = speedMultiplier;
						Entries.Add(translateEntry);
					}
				}
			}
			else if (separatedString[0] == "wait" && separatedString.Length >= 2)
			{
				WaitSceneDataEntry waitEntry = new WaitSceneDataEntry();
				waitEntry.Time = float.Parse(separatedString[1], System.Globalization.CultureInfo.InvariantCulture);
				Entries.Add(waitEntry);
			}
			else if (separatedString[0] == "wait_dialog" || separatedString[0] == "/wait_dialog")
			{
				Entries.Add(new WaitOnDialogSceneDataEntry());
			}
			else if (separatedString[0] == "wait_commands" || separatedString[0] == "/wait_commands")
			{
				if (separatedString.Length >= 2)
				{
					WaitOnCommandsSceneDataEntry waitEntry = new WaitOnCommandsSceneDataEntry();
					waitEntry.CharacterName = separatedString[1];
					Entries.Add(waitEntry);
				}
			}
			else if (separatedString[0] == "go_home" && separatedString.Length >= 2)
			{ 
				GoHomeSceneDataEntry goHomeEntry = new GoHomeSceneDataEntry();
				goHomeEntry.CharacterName = separatedString[1];
				Entries.Add(goHomeEntry);
			}
			else if (separatedString[0] == "anim_once" && separatedString.Length >= 3)
			{
				PlayCharacterAnimationOnceSceneDataEntry animOnceEntry = new PlayCharacterAnimationOnceSceneDataEntry();
				animOnceEntry.CharacterName = separatedString[1];
				animOnceEntry.AnimationName = separatedString[2];
				Entries.Add(animOnceEntry);
			}
			else if (separatedString[0] == "anim_loop" && separatedString.Length >= 3)
			{
				PlayCharacterAnimationLoopSceneDataEntry animLoopEntry = new PlayCharacterAnimationLoopSceneDataEntry();
				animLoopEntry.CharacterName = separatedString[1];
				animLoopEntry.AnimationName = separatedString[2];
				Entries.Add(animLoopEntry);
			}
			else if ((separatedString[0] == "face" || separatedString[0] == "/face") && separatedString.Length >= 3)
			{
				// Only these four lowercase words count as directions; anything else, including
				// "Left", is taken as the name of a character to look at.
				string thirdString = separatedString[2]; // this should either be a direction or a character name
				if (thirdString == "right" || thirdString == "left" || thirdString == "up" || thirdString == "down")
				{
					FaceSceneDataEntry faceEntry = new FaceSceneDataEntry();
					faceEntry.Character = separatedString[1];
					faceEntry.Direction = separatedString[2];
					Entries.Add(faceEntry);
				}
				else // it's another character
				{
					FaceCharacterSceneDataEntry faceCharEntry = new FaceCharacterSceneDataEntry();
					faceCharEntry.CharacterToRotate = separatedString[1];
					faceCharEntry.CharacterToLookAt = separatedString[2];
					Entries.Add(faceCharEntry);
				}
			}
			else if (separatedString[0] == "new_stage" && separatedString.Length >= 2)
			{
				NewStageSceneDataEntry newStageEntry = new NewStageSceneDataEntry();
				newStageEntry.StageName = separatedString[1];
				Entries.Add(newStageEntry);
			}
			else if (separatedString[0] == "new_zone" && separatedString.Length >= 2)
			{
				NewZoneSceneDataEntry newZoneEntry = new NewZoneSceneDataEntry();
				newZoneEntry.ZoneName = separatedString[1];
				Entries.Add(newZoneEntry);
			}
			else if (separatedString[0] == "brighten" || separatedString[0] == "/brighten")
			{
				Entries.Add(new BrightenSceneDataEntry());
			}
			else if (separatedString[0] == "fade" || separatedString[0] == "/fade")
			{
				Entries.Add(new FadeSceneDataEntry());
			}
			else if ((separatedString[0] == "call" || separatedString[0] == "/call") && separatedString.Length >= 2)
			{
				CallSceneDataEntry callEntry = new CallSceneDataEntry();
				callEntry.SharedSceneName = separatedString[1];
				Entries.Add(callEntry);
			}
			else if ((separatedString[0] == "set" || separatedString[0] == "/set") && separatedString.Length >= 2)
			{
				SetSceneDataEntry setEntry = new SetSceneDataEntry();
				setEntry.FlagName = separatedString[1];
				Entries.Add(setEntry);
			}
			else if ((separatedString[0] == "if" || separatedString[0] == "/if") && separatedString.Length > 2)
			{
				// Rejoins the words after the flag string into one line, e.g. "if seen_bob walk
				// bob 1 2" leaves remainder "walk bob 1 2".
				string remainder = "";
				for(var i = 2; i < separatedString.Length - 1; i++ )
				{
					remainder += separatedString[i];
					remainder += " ";
				}
				remainder += separatedString[separatedString.Length - 1];
				// The remainder is parsed by a fresh SceneData with the same reader, so another
				// command, including another "if", can be nested; only its first entry is kept,
				// and a remainder that yields no entry drops the whole if.
				SceneData remainderScene = new SceneData();
				remainderScene.ProcessLine(ref remainder, ref reader);

				if (remainderScene.Entries.Count > 0)
				{
					IfSceneDataEntry ifEntry = new IfSceneDataEntry();
					ifEntry.FlagsString = separatedString[1];
					ifEntry.ConditionalEntry = remainderScene.Entries[0];
					Entries.Add(ifEntry);
				}
			}
			else if (separatedString[0] == "reset_home" || separatedString[0] == "/reset_home")
			{
				if (separatedString.Length > 1)
				{
					ResetHomeSceneDataEntry resetEntry = new ResetHomeSceneDataEntry();
					resetEntry.CharacterName = separatedString[1];
					Entries.Add(resetEntry);
				}
			}
			else if (separatedString[0] == "set_home" || separatedString[0] == "/set_home")
			{
				// Needs name, x, y and behavior; "set_home bob 4 5 idle map house" also sets
				// HomeMap to "house".
				if (separatedString.Length > 4)
				{
					SetHomeSceneDataEntry setEntry = new SetHomeSceneDataEntry();
					setEntry.CharacterName = separatedString[1];
					setEntry.HomePos.X = int.Parse(separatedString[2]);
					setEntry.HomePos.Y = int.Parse(separatedString[3]);
					setEntry.HomeBehavior = separatedString[4];
					if (separatedString.Length > 6 && separatedString[5] == "map")
						setEntry.HomeMap = separatedString[6];
					Entries.Add(setEntry);
				}
			}
			else if (separatedString[0] == "sleep" || separatedString[0] == "/sleep")
			{
				if (separatedString.Length > 1)
				{
					SleepSceneDataEntry sleepEntry = new SleepSceneDataEntry();
					sleepEntry.CharacterName = separatedString[1];
					Entries.Add(sleepEntry);
				}
			}
			else if (separatedString[0] == "wake" || separatedString[0] == "/wake")
			{
				if (separatedString.Length > 1)
				{
					WakeSceneDataEntry wakeEntry = new WakeSceneDataEntry();
					wakeEntry.CharacterName = separatedString[1];
					Entries.Add(wakeEntry);
				}
			}
			else if (separatedString[0] == "save" || separatedString[0] == "/save")
			{
				SaveSceneDataEntry saveEntry = new SaveSceneDataEntry();
				Entries.Add(saveEntry);
			}
			else if (separatedString[0] == "scroll_map_left" || separatedString[0] == "/scroll_map_left")
			{
				if (separatedString.Length > 1)
				{
					ScrollMapLeftSceneDataEntry scrollEntry = new ScrollMapLeftSceneDataEntry();
					// Parsed with the invariant culture like the other float arguments, so
					// decimals use a dot.
					scrollEntry.ScrollRate = float.Parse(separatedString[1], System.Globalization.CultureInfo.InvariantCulture);
					Entries.Add(scrollEntry);
				}
			}
			else if (separatedString[0] == "earthquake" || separatedString[0] == "/earthquake")
			{
				if (separatedString.Length > 1)
				{
					SetEarthquakeMagnitudeSceneDataEntry earthquakeEntry = new SetEarthquakeMagnitudeSceneDataEntry();
					earthquakeEntry.Magnitude = float.Parse(separatedString[1], System.Globalization.CultureInfo.InvariantCulture);
					Entries.Add(earthquakeEntry);
				}
			}
			else if (separatedString[0] == "blur" || separatedString[0] == "/blur")
			{
				Entries.Add(new BlurOutSceneDataEntry());
			}
			else if (separatedString[0] == "clock")
			{
				Entries.Add(new ClockSceneDataEntry());
			}
			else if (separatedString[0] == "flash")
			{
				Entries.Add(new FlashSceneDataEntry());
			}
			else if (separatedString[0] == "suppress_save")
			{
				Entries.Add(new SuppressSaveSceneDataEntry());
			}
			else if (separatedString[0] == "game_end")
			{
				Entries.Add(new GameEndSceneDataEntry());
			}
			else if (separatedString[0] == "intro_idol")
			{
				Entries.Add(new IntroIdolSceneDataEntry());
			}
			else if (separatedString[0] == "disable_interactions")
			{
				Entries.Add(new DisableInteractionsSceneDataEntry());
			}
			else if (separatedString[0] == "enable_interactions")
			{
				Entries.Add(new EnableInteractionsSceneDataEntry());
			}
			else if (separatedString[0] == "music" && separatedString.Length > 1)
			{
				// "music theme nofade fadein" gives FadePrevious false and FadeInDuration 1;
				// option words are matched case-insensitively but the name is kept as written, and
				// "fadein" counts in the third or fourth word while "nofade" counts only in the
				// third.
				MusicSceneDataEntry musicEntry = new MusicSceneDataEntry();
				musicEntry.Name = separatedString[1];
				musicEntry.FadePrevious = true;
				if (separatedString.Length > 2 && separatedString[2].ToLower() == "nofade")
					musicEntry.FadePrevious = false;
				musicEntry.FadeInDuration = 0.0f;
				if ((separatedString.Length > 2 && separatedString[2].ToLower() == "fadein") ||
					(separatedString.Length > 3 && separatedString[3].ToLower() == "fadein"))
					musicEntry.FadeInDuration = 1.0f;
				Entries.Add(musicEntry);
			}
			else if (separatedString[0] == "fade_music")
			{
				Entries.Add(new FadeMusicSceneDataEntry());
			}
			else if (separatedString[0] == "stickify" || separatedString[0] == "/stickify")
			{
				if (separatedString.Length > 1)
				{
					StickifySceneDataEntry stickifyEntry = new StickifySceneDataEntry();
					stickifyEntry.PropName = separatedString[1];
					Entries.Add(stickifyEntry);
				}
			}
			else if (separatedString[0] == "purchase")
			{
				Entries.Add(new PurchaseSceneDataEntry());
			}

			// Lines whose first word matches no command also reach here, so unknown commands are
			// skipped without error.
			return true; // continue processing other lines
		}

		/// <summary>
		/// Builds lines one decoded character at a time: "\n" ends a line and "\r" is dropped, so
		/// "\n" and "\r\n" endings split the same way. Returns early when ProcessLine reports a
		/// section start, leaving the stream rewound for the caller; otherwise reads to the end of
		/// the stream.
		/// </summary>
		public static SceneData Read(ref System.IO.BinaryReader reader)
		{
			SceneData data = new SceneData();
			string readingLine = "";

			while (reader.BaseStream.Position != reader.BaseStream.Length)
			{
				// ReadChar decodes with the reader's encoding and may advance Position by several
				// bytes for one character, which is why the rewind in ProcessLine counts bytes
				// rather than characters.
				char c = reader.ReadChar();
				if (c == '\n')
				{
					// process and reset line
					if (!data.ProcessLine(ref readingLine, ref reader))
						return data;

					// The buffer is cleared only after a line was processed and parsing goes on.
					readingLine = "";
				}
				else if (c != '\r') // skip \r characters
				{
					readingLine += c;
				}
			}

			// and one last time just in case
			if(readingLine != "")
				data.ProcessLine(ref readingLine, ref reader);

			return data;
		}

	}
	#endregion
	#region collision_data_types

	/// <summary>
	/// Pos and the list of indices are filled exactly as read from the collision file.
	/// </summary>
	public class Waypoint
	{
		public Microsoft.Xna.Framework.Point Pos = new Point();
		public int[] VisibleWaypointIndices;
	}

	/// <summary>
	/// Bytes holds Width times Height cells packed eight to a byte, followed in the file by the
	/// waypoint list.
	/// </summary>
	public class CollisionData
	{
		public int Width;
		public int Height;
		public byte[] Bytes;
		public Waypoint[] Waypoints;

		/// <summary>
		/// The file holds Int32 width, Int32 height, the packed cell bytes, an Int32 waypoint
		/// count, then per waypoint X, Y, an index count and that many Int32 indices.
		/// </summary>
		public static CollisionData Read(string fileName)
		{
			CollisionData newCollisionData = new CollisionData();
			System.IO.FileStream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
			System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);

			// The finally block closes reader and stream whether reading finishes or throws, e.g.
			// EndOfStreamException from ReadInt32 on a truncated file.
			try
			{
				newCollisionData.Width = reader.ReadInt32();
				newCollisionData.Height = reader.ReadInt32();

				// Rounds the cell count up to whole bytes: 10 by 3 gives 30 cells and 29/8+1 = 4
				// bytes, 8 by 1 gives 7/8+1 = 1; a 0 by 0 grid still reads 1 byte because -1/8
				// truncates to 0.
				int byteCount = (newCollisionData.Width * newCollisionData.Height - 1) / 8 + 1;
				// ReadBytes returns a shorter array instead of throwing if the file ends early, so
				// Bytes.Length can fall below byteCount.
				newCollisionData.Bytes = reader.ReadBytes(byteCount);

				int waypointCount = reader.ReadInt32();
				newCollisionData.Waypoints = new Waypoint[waypointCount];
				for (int i = 0; i < waypointCount; i++)
				{
					Waypoint waypoint = newCollisionData.Waypoints[i] = new Waypoint();
					waypoint.Pos.X = reader.ReadInt32();
					waypoint.Pos.Y = reader.ReadInt32();
					int visibleWayPointCount = reader.ReadInt32();
				
					waypoint.VisibleWaypointIndices = new int[visibleWayPointCount];
					for(int vWPCount = 0; vWPCount < visibleWayPointCount; vWPCount++)
					{
						// Indices are stored as read, one Int32 each, in file order.
						waypoint.VisibleWaypointIndices[vWPCount] = reader.ReadInt32();
					}
				}
			}
			finally
			{
				// BinaryReader.Close also closes the underlying stream, so the stream is already
				// closed before stream.Close runs.
				reader.Close();
				stream.Close();
			}


			return newCollisionData;
		}

	}


	#endregion

}
