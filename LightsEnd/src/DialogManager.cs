/*
 * Queues dialog boxes and plays them one at a time. PushEntry and PushGodEntry wrap the text,
 * split it into box-sized entries and append them to a shared static list; the first element is
 * the entry on screen. Update, called each frame with elapsed seconds, applies hasten input to
 * that entry. Once the entry reports Done, the next-dialog command marks it LastBreath, and the
 * following Update removes it. Input commands are swapped as the queue fills and empties, so
 * speaking and character switching stay blocked while dialog runs.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace LightsEnd
{
	public class DialogManager
	{
		public static AssetData<Texture2D> DialogBackground;

		/// <summary>
		/// Index 0 is the only entry updated and drawn; later entries wait untouched.
		/// </summary>
		static List<DialogEntry> entries = new List<DialogEntry>();

		public static void PushEntry(Character character, string portraitTextureName, string text)
		{
			// If it's the first new dialog set active
			if (entries.Count == 0)
			{
				// Runs only when the queue was empty, so pushing onto a running dialog leaves the
				// command state of the current entry alone.
				InputManager.DisactivateCommand(InputManager.InputCommand.Speak);
				InputManager.DisactivateCommand(InputManager.InputCommand.SwitchCharacter);
				InputManager.ActivateCommand(InputManager.InputCommand.DialogHasten);
			}

			// Ensure the text fits in the dialog box
			List<string> lines = Fonts.BreakTextIntoList(text, Fonts.DialogFont.Asset, 768);

			// Break the dialog into multiple entries if the dialog doesn't fit in the rectangle
			while (lines.Count > 7)
			{
				// Each pass moves the first 7 lines into their own entry. For example, 16 wrapped
				// lines give entries of 7, 7 and 2, while exactly 7 lines skip the loop. An empty
				// text still adds one entry with no lines.
				List<string> entryLines = new List<string>();
				for (int i = 0; i < 7; i++)
					entryLines.Add(lines[i]);
				entries.Add(new CommonDialogEntry(character, portraitTextureName, entryLines));
				lines.RemoveRange(0, 7);
			}

			// Add the (possibly interuptted) dialog
			entries.Add(new CommonDialogEntry(character, portraitTextureName, lines));
			
		}

		/// <summary>
		/// Same queueing for narration with no speaker: it wraps with the god font to the screen
		/// width less 200 pixels and puts up to 9 lines in each entry.
		/// </summary>
		public static void PushGodEntry(string text)
		{
			// If it's the first new dialog set active
			if (entries.Count == 0)
			{
				InputManager.DisactivateCommand(InputManager.InputCommand.Speak);
				InputManager.DisactivateCommand(InputManager.InputCommand.SwitchCharacter);
				InputManager.ActivateCommand(InputManager.InputCommand.DialogHasten);
			}

			// Ensure the text fits in the dialog box
			List<string> lines = Fonts.BreakTextIntoList(text, Fonts.GodFont.Asset, G.ScreenWidth - 200);

			// Break the dialog into multiple entries if the dialog doesn't fit in the rectangle
			while (lines.Count > 9)
			{
				List<string> entryLines = new List<string>();
				for (int i = 0; i < 9; i++)
					entryLines.Add(lines[i]);
				entries.Add(new GodDialogEntry(entryLines));
				lines.RemoveRange(0, 9);
			}

			// Add the (possibly interuptted) dialog
			entries.Add(new GodDialogEntry(lines));

		}

		/// <summary>
		/// Hasten input is applied before entry.Update so a skip shows this frame. LastBreath is
		/// checked before Done, so an entry flagged here gets one more Update and Draw before
		/// removal.
		/// </summary>
		public static void Update(float dt)
		{
			// No update when there aren't any entries
			if (entries.Count == 0)
				return;

			// Get the current dialog entry
			DialogEntry entry = entries[0];

			// Hasten the current dialog
			if (InputManager.CommandTriggered(InputManager.InputCommand.DialogHasten) ||
				InputManager.CommandTriggered(InputManager.InputCommand.DebugSkipGod) ||
				InputManager.CommandPressed(InputManager.InputCommand.DebugFastForward))
				entry.Hasten();

			// Holding the button matters only to entries that override HoldHasten; the common
			// entry inherits the empty base version.
			if (InputManager.CommandPressed(InputManager.InputCommand.DialogHasten))
				entry.HoldHasten(dt);

			// Update the entry
			entry.Update(dt);

			if (entry.LastBreath)
			{
				// Remove the current entry if it's done
				entries.RemoveAt(0);

				// After hastening they must release next button
				InputManager.DisactivateCommand(InputManager.InputCommand.DialogNext);
				
				// Remove active if that was the last entry
				if (entries.Count == 0)
				{
					// Speaking and switching come back only when the queue drains; DialogNext was
					// just turned off and stays off.
					InputManager.ActivateCommand(InputManager.InputCommand.Speak);
					InputManager.ActivateCommand(InputManager.InputCommand.SwitchCharacter);
				}
				else
				{
					// Another entry follows, so hasten is re-enabled; the finished entry's Done
					// had switched it off.
					InputManager.ActivateCommand(InputManager.InputCommand.DialogHasten);
				}
			}
			else if (entry.Done())
			{
				// Continue the dialog
				if (InputManager.CommandTriggered(InputManager.InputCommand.DialogNext) || InputManager.CommandPressed(InputManager.InputCommand.DebugFastForward))
				{
					// Only flagged here; the removal and command swaps happen at the top of the
					// next Update.
					entry.LastBreath = true;
				}
			}
		}

		/// <summary>
		/// False when the only remaining entry is already on LastBreath, so callers see the dialog
		/// end one frame before Update removes it.
		/// </summary>
		public static bool Active() { return entries.Count > 0 && (entries.Count != 1 || !entries[0].LastBreath); }

		/// <summary>
		/// Clears the queue without touching any input command.
		/// </summary>
		public static void Flush() { entries.Clear(); }

		public static void Draw(SpriteBatch spriteBatch)
		{
			// No update when there aren't any entries
			if (entries.Count == 0)
				return;

			// Draw the entry
			entries[0].Draw(spriteBatch);

		}

		public static void LoadAssets()
		{
			DialogBackground = AssetManager.LoadTexture("HUD/DialogBackground");
		}

		/// <summary>
		/// ticker is the seconds of progress each subclass reveals by. LastBreath is set by
		/// DialogManager.Update once the player advances past a finished entry.
		/// </summary>
		abstract class DialogEntry
		{
			// Hasten the dialog going
			public abstract void Hasten();

			// Update the dialog
			public abstract void Update(float dt);

			// Draw the dialog
			public abstract void Draw(SpriteBatch spriteBatch);

			// Return whether the entry is done
			public abstract bool Done();

			protected float ticker;

			public bool LastBreath;

			public virtual void HoldHasten(float dt) { }
		}

		/// <summary>
		/// Narration that reveals one line every 1.6 seconds, centred from y 100 with 60 pixels per
		/// line.
		/// </summary>
		class GodDialogEntry : DialogEntry
		{
			List<string> Lines;
			bool done;
			const float secondsPerLine = 1.6f;

			public GodDialogEntry(List<string> lines)
			{
				this.Lines = lines;
			}

			public override void Update(float dt)
			{
				// Blank lines advance three times as fast, taking about 0.53 seconds instead of
				// 1.6.
				int lineIndex = (int)(ticker / secondsPerLine);

				if (lineIndex < Lines.Count && Lines[lineIndex] == "")
					ticker += dt * 3.0f;
				else
					ticker += dt;
				
				// Only once done and when the current zone index is 25 is the elapsed time also
				// added to the zone's EndGameMusicHack.
				if (LightsEndGame.Get().CurrentZoneIndex == 25 && done)
					LightsEndGame.Get().CurZone.EndGameMusicHack += dt;

				LightsEndGame.Get().AButton.NewAnim("Idle");
				LightsEndGame.Get().AButton.Animate(dt);
			}

			public override void Draw(SpriteBatch spriteBatch)
			{
				Color fontColor = Color.White;

				Point drawPos = new Point(G.ScreenWidth / 2, 100);

				// Whole lines revealed so far. For example, ticker 4.0 gives 2 full lines, and the
				// third is drawn with portion 0.5.
				int numDisplayLines = (int)(ticker / secondsPerLine);

				int i = 0;
				for (; i < Lines.Count; i++)
				{
					if (i >= numDisplayLines) break;

					Vector2 position = new Vector2(drawPos.X, drawPos.Y + i * 60);

					Fonts.DrawText(spriteBatch, Fonts.GodFont, Lines[i], position, true, fontColor);
				}

				if (i < Lines.Count)
				{
					float portionVisible = ticker / secondsPerLine - numDisplayLines;
					portionVisible = Math.Min(portionVisible, 1.0f);
					Vector2 position = new Vector2(drawPos.X, drawPos.Y + i * 60);
					Fonts.DrawPartialText(spriteBatch, Fonts.GodFont, Lines[i], position, true, fontColor, portionVisible);
				}

				if (done)
				{
                    LightsEndGame game = LightsEndGame.Get();

					// The A prompt is drawn through the alpha effect, so the batch is ended and
					// restarted in Immediate mode to apply it, then restarted plain for later
					// drawing.
					if (game.AButton.Loaded() && game.AlphaEffect.Asset != null && game.CurrentZoneIndex != 25)
					{
						spriteBatch.End();
						spriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Immediate, SaveStateMode.None);
						// Fades the prompt in over 0.3 seconds after the last line; with 3 lines
						// it starts at ticker 4.8 and is opaque at 5.1.
						float alpha = (ticker - secondsPerLine * Lines.Count) / 0.3f;
						alpha = Math.Min(1.0f, Math.Max(0.0f, alpha));
						Effect alphaEffect = game.AlphaEffect.Asset;
						alphaEffect.Begin();
						alphaEffect.Parameters["alpha"].SetValue(alpha);
						alphaEffect.CurrentTechnique.Passes[0].Begin();
						game.AButton.Position = new Point(G.ScreenWidth / 2, 100 + 60 * Lines.Count + 50);
						game.AButton.DrawInScreenCoords = true;
						game.AButton.Draw(spriteBatch);
						spriteBatch.End();
						alphaEffect.CurrentTechnique.Passes[0].End();
						alphaEffect.End();
						spriteBatch.Begin();
					}
				}
					

			}

			/// <summary>
			/// The first true result switches hasten off and DialogNext on, once, because done
			/// latches. Draw reads done as set here.
			/// </summary>
			public override bool Done()
			{
				if (done)
					return true;
				if (ticker > secondsPerLine * Lines.Count)
				{
					InputManager.DisactivateCommand(InputManager.InputCommand.DialogHasten);
					InputManager.ActivateCommand(InputManager.InputCommand.DialogNext);
					done = true;
				}
				return done;
			}

			/// <summary>
			/// Only the debug commands skip, by putting ticker one second past the end; the
			/// ordinary hasten trigger does nothing here.
			/// </summary>
			public override void Hasten()
			{
				if (InputManager.CommandTriggered(InputManager.InputCommand.DebugSkipGod) ||
					InputManager.CommandPressed(InputManager.InputCommand.DebugFastForward))
					ticker = secondsPerLine * Lines.Count + 1;
			}

			/// <summary>
			/// Adds a second dt on top of Update's, so holding the button doubles the reveal speed.
			/// </summary>
			public override void HoldHasten(float dt)
			{
				ticker += dt;
			}
		}

		class CommonDialogEntry : DialogEntry
		{
			public Character SpeakingCharacter;
			public AssetData<Texture2D> PortraitTexture;
			List<string> Lines;
			/// <summary>
			/// The reveal completes when the displayed count reaches this total, so an entry with
			/// no text is done at once.
			/// </summary>
			int NumTextCharacters = 0;
			const float showTextRate = 60.0f;
			bool boxTop, portraitLeft;

			bool locationSet;

			float portraitLoadTime;

			bool done;

			public CommonDialogEntry(Character character, string portraitTextureName, List<string> lines)
			{
				this.SpeakingCharacter = character;
				this.PortraitTexture = AssetManager.LoadTextureUrgent(portraitTextureName);
				this.Lines = lines;

				NumTextCharacters = 0;

				// Add the number of characters for each line to the total
				for (int i = 0; i < lines.Count; i++)
					NumTextCharacters += lines[i].Length;
			}

			public override void Update(float dt)
			{
				if (PortraitTexture.Asset != null)
					ticker += dt;
				else
				{
					// ticker does not advance until the portrait loads; this counter wraps every 3
					// seconds and only pulses the Loading text.
					portraitLoadTime += dt;
					if (portraitLoadTime >= 3.0f)
						portraitLoadTime -= 3.0f;
				}

				LightsEndGame.Get().AButton.NewAnim("Still");

				LightsEndGame.Get().XButton.NewAnim("Still");
			}

			public override bool Done()
			{
				if (done)
					return true;

				if (GetNumDisplayCharacters() == NumTextCharacters)
				{
					done = true;
					InputManager.DisactivateCommand(InputManager.InputCommand.DialogHasten);
					InputManager.ActivateCommand(InputManager.InputCommand.DialogNext);
				}

				return done;
			}

			public override void Hasten()
			{
				// Ignored while the portrait is missing. Otherwise ticker goes one second past the
				// time needed (120 characters need 2 s, so ticker becomes 3), and
				// GetNumDisplayCharacters clamps it.
				if (PortraitTexture.Asset != null)
					ticker = NumTextCharacters / showTextRate + 1;
			}

			private int GetNumDisplayCharacters() { return Math.Min(NumTextCharacters, (int)(ticker * showTextRate)); }

			/// <summary>
			/// For lines of 5 and 6 characters with 8 shown, the first line is taken whole (count
			/// 5). The second would reach 11, so it is cut to 3 characters. With everything shown,
			/// the loop returns at the list's end.
			/// </summary>
			private List<string> GetDisplayLines()
			{
				List<string> displayLines = new List<string>();

				if (this.Lines.Count == 0)
					return displayLines;

				int charCounter = 0;
				int displayCharacters = GetNumDisplayCharacters();

				int lineIndex = 0;
				string line = this.Lines[0];

				while (charCounter + line.Length <= displayCharacters)
				{
					displayLines.Add(line);
					charCounter += line.Length;
					lineIndex++;
					if (lineIndex >= this.Lines.Count) return displayLines;
					line = this.Lines[lineIndex];
				}
				
				line = this.Lines[lineIndex];
				int numExtraChars = displayCharacters - charCounter;

				line = line.Remove(numExtraChars,line.Length - numExtraChars);
				displayLines.Add(line);

				return displayLines;
			}

			public override void Draw(SpriteBatch spriteBatch)
			{
				// Box and portrait side are fixed on the first Draw, from the speaker's position
				// at that moment.
				if (!locationSet)
				{
					locationSet = true;

					int characterTop = SpeakingCharacter.TopEdgeY();
					int viewTop = View.Position.Y;
					int characterRelativeTop = characterTop - viewTop;
					if (SpeakingCharacter.MyMap != LightsEndGame.Get().CurZone.GetCurrentMap())
					{
						this.boxTop = true;
						portraitLeft = true;
					} // If speaker isn't in the current map
					else
					{
						// The box goes to the top when the speaker's top edge lies lower than 50
						// pixels above mid-screen.
						this.boxTop = characterRelativeTop > G.ScreenHeight / 2 - 50;

						if (SpeakingCharacter.CurFacingDirection == Character.FacingDirection.RIGHT || SpeakingCharacter.CurFacingDirection == Character.FacingDirection.DOWN)
							portraitLeft = true;
						else
							portraitLeft = false;
					} // if speaker is in the current map
				}

				// Draw the dialog background box
				if (DialogManager.DialogBackground == null || DialogManager.DialogBackground.Asset == null)
					return;

				Point topLeft = new Point(120, 60);
				if (!this.boxTop)
					topLeft.Y = G.ScreenHeight - 1 - 60 - DialogManager.DialogBackground.Asset.Height;

				Rectangle boxRect = new Rectangle(topLeft.X, topLeft.Y, DialogManager.DialogBackground.Asset.Width, DialogManager.DialogBackground.Asset.Height);
				spriteBatch.Draw(DialogManager.DialogBackground.Asset, boxRect, Color.White);

				// Draw the portrait
				if (PortraitTexture.Asset != null)
				{
					Point portraitCorner = new Point(topLeft.X + 12, topLeft.Y + 12);

					if (!portraitLeft)
						portraitCorner.X = topLeft.X + DialogManager.DialogBackground.Asset.Width - 1 - 12 - PortraitTexture.Asset.Width;

					Rectangle curRect = new Rectangle(portraitCorner.X, portraitCorner.Y, PortraitTexture.Asset.Width, PortraitTexture.Asset.Height);

					Rectangle sourceRectangle;
					// A right-side portrait is mirrored by a negative-width source rectangle
					// starting at the texture's right edge.
					if (portraitLeft)
						sourceRectangle = new Rectangle(0, 0, PortraitTexture.Asset.Width, PortraitTexture.Asset.Height);
					else
						sourceRectangle = new Rectangle(PortraitTexture.Asset.Width, 0, -PortraitTexture.Asset.Width, PortraitTexture.Asset.Height);

					spriteBatch.Draw(PortraitTexture.Asset, curRect, sourceRectangle, Color.White);

					// Draw the text
					Point textCorner = new Point(topLeft.X + 12 + 10, topLeft.Y + 12 + 2);
					if (portraitLeft)
						textCorner.X += PortraitTexture.Asset.Width;

					
					
					{
						List<string> displayLines = GetDisplayLines();
						for (int i = 0; i < displayLines.Count; i++)
						{
							Vector2 position = new Vector2(textCorner.X, textCorner.Y + i * 44);
							Fonts.DrawText(spriteBatch, Fonts.DialogFont, displayLines[i], position, false, Color.White);
						}
					}
					{
						// The prompt sits at fixed x 1000 or 800, 212 pixels below the box top: X
						// while text reveals, A once done.
						Vector2 bindWaitPosition = new Vector2();
						if (portraitLeft)
							bindWaitPosition.X = 1000;
						else
							bindWaitPosition.X = 800;
						bindWaitPosition.Y = topLeft.Y + 212;

						LightsEndGame curGame = LightsEndGame.Get();

						if (done)
						{
							if (curGame.AButton.Loaded())
							{
								curGame.AButton.Position = new Point((int)bindWaitPosition.X + 32, (int)bindWaitPosition.Y + 32);
								curGame.AButton.DrawInScreenCoords = true;
								curGame.AButton.Draw(spriteBatch);
							}
						}
						else
						{
							if (curGame.XButton.Loaded())
							{
								curGame.XButton.Position = new Point((int)bindWaitPosition.X + 32, (int)bindWaitPosition.Y + 32);
								curGame.XButton.DrawInScreenCoords = true;
								curGame.XButton.Draw(spriteBatch);
							}
						}
					}
				}
				else
				{
					// Mirrors the 3-second cycle at 1.5, subtracts from 1.5 and caps at 1. That
					// gives 1 near 0 and 3 seconds and 0 at 1.5 (1 s gives 0.5). The result is
					// passed as the visible portion of the Loading text.
					float alpha = portraitLoadTime < 1.5f ? portraitLoadTime / 1.0f : (3.0f - portraitLoadTime) / 1.0f;
					alpha = 1.5f - alpha;

					alpha = Math.Min(1.0f, alpha);
					Color color = Color.Gray;
					float loadingY = topLeft.Y + 150;
					Vector2 position = new Vector2(G.ScreenWidth / 2f, loadingY);
					Fonts.DrawPartialText(spriteBatch, Fonts.DialogFont, "Loading...", position, true, color, alpha);
				}

			}
		}
	}
}
