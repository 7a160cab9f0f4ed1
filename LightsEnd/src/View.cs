/*
 * Keeps the camera position and runs the white-flame transfer effect. View.Position is the
 * screen's top-left corner in world coordinates, set so a given point is centred. WhiteFlame holds
 * static state for one transfer: Activate records the endpoints and resets T. Each Update then
 * steps T through brighten, fade, travel, brighten and fade phases and hands player control over
 * at the halfway mark. It also moves the flame and centres the view on it, and at the end centres
 * on the new character.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace LightsEnd
{
	public class View
	{
		public static Point Position = new Point(0, 0);

		public static void UpdateWithCharacterPosition(int x, int y)
		{
			View.Position.X = x - G.ScreenWidth / 2;
			View.Position.Y = y - G.ScreenHeight / 2;
		}

		public static void UpdateWithWhiteFlame()
		{
			View.Position.X = WhiteFlame.Object.Position.X - G.ScreenWidth / 2;
			// Subtracting DrawYOffset undoes the offset added to the flame's position, so the view
			// centres on character height.
			View.Position.Y = (WhiteFlame.Object.Position.Y - WhiteFlame.DrawYOffset) - G.ScreenHeight / 2;
		}
	}

	public class WhiteFlame
	{
		public static Animatable Object;
		public static Point StartPos = new Point(0, 0);
		public static Point EndPos = new Point(0, 0);
		public static float T = 0;

		public static Character Character1 = null;
		public static Character Character2 = null;
		public static Prop Prop1 = null;

		public static float BrightenTime1 = 0.3f;
		public static float FadeTime1 = 0.4f;
		public static float TravelTime = 0.3f;
		public static float BrightenTime2 = 0.4f;
		public static float FadeTime2 = 0.4f;
		/// <summary>
		/// Computed once at class initialization, so later changes to a phase length leave these
		/// totals stale. With the defaults, the phases end at 0.3, 0.7, 1.0, 1.4 and 1.8 seconds.
		/// </summary>
		public static float FadeTime1Total = BrightenTime1 + FadeTime1;
		public static float TravelTimeTotal = FadeTime1Total + TravelTime;
		public static float BrightenTime2Total = TravelTimeTotal + BrightenTime2;
		public static float Duration = BrightenTime2Total + FadeTime2;
		public static int DrawYOffset = 125;

		static bool characterSwitched = false;
		static bool active = false;
		static bool resetAnim = false;

		public static void Activate(Character char1, Character char2)
		{
			Prop1 = null;
			Character1 = char1;
			Character2 = char2;
			active = true;
			T = 0;
			characterSwitched = false;
			StartPos = new Point(char1.Position.X, char1.Position.Y + WhiteFlame.DrawYOffset);
			EndPos = new Point(char2.Position.X, char2.Position.Y + WhiteFlame.DrawYOffset);
			WhiteFlame.Object.Position = WhiteFlame.StartPos;
			WhiteFlame.Object.WhiteAlpha = 0.0f;
			resetAnim = false;
		}

		static public int StatueYOffset = 130;

		public static void Activate(Prop prop, Character character)
		{
			Prop1 = prop;
			Character1 = null;
			Character2 = character;
			active = true;
			T = 0;
			characterSwitched = false;
			// With the defaults, the flame starts at the prop's y minus 5.
			StartPos = new Point(prop.Position.X, prop.Position.Y + DrawYOffset - StatueYOffset);
			EndPos = new Point(character.Position.X, character.Position.Y + WhiteFlame.DrawYOffset);
			Object.Position = WhiteFlame.StartPos;
			Object.WhiteAlpha = 0.0f;
			resetAnim = false;
		}

		public static bool Active() { return active; }

		public static bool PlayerControllable() { return WhiteFlame.T > WhiteFlame.BrightenTime2Total; }

		public static void Update(float dt)
		{
			Animatable ch;
			if (Character1 != null)
				ch = Character1;
			else
				ch = Prop1;

			if (!WhiteFlame.active) return;

			// For a prop source during travel, T drops by 0.85·dt before the dt is added. The
			// flame moves at 15% speed, so the 0.3-second travel takes about 2 seconds.
			if (Character1 == null)
			{
				if (T > FadeTime1Total && T < TravelTimeTotal)
				{
					T -= dt * 0.85f;
				}// if fade test
			}
			// if character is null and in fade test

			T += dt;
			if (InputManager.CommandPressed(InputManager.InputCommand.DebugFastForward))
				T += dt * 10.0f;

			// End if ticker too long
			if (T > Duration)
			{
				WhiteFlame.active = false;
				Character2.Flash = 0.0f;
				WhiteFlame.Object.WhiteAlpha = -1.0f;

				View.UpdateWithCharacterPosition(Character2.Position.X, Character2.Position.Y);
				return;
			}

			// Initial fade start
			if (T < WhiteFlame.BrightenTime1)
			{
				// Linear brighten; T 0.15 gives Flash 0.5.
				ch.Flash = T / WhiteFlame.BrightenTime1;
			}
			// Initial fade end
			else if (T < WhiteFlame.BrightenTime1 + WhiteFlame.FadeTime1)
			{
				if (!resetAnim)
				{
					resetAnim = true;
					Object.StartAnim("Idle");
				}

				float specificT = T - WhiteFlame.BrightenTime1;

				float charFade = specificT / WhiteFlame.FadeTime1;
				ch.Flash = 1.0f - charFade;
				WhiteFlame.Object.WhiteAlpha = charFade;
			}
			else
			{
				ch.Flash = 0.0f;
				WhiteFlame.Object.WhiteAlpha = -1.0f;
			}

			// Flames in new shape effects
			if (TravelTimeTotal < T && T < BrightenTime2Total)
			{
				// Runs after the block above, so here it overwrites the -1 WhiteAlpha as the new
				// character brightens from 0 to 1.
				float t = (T - TravelTimeTotal) / BrightenTime2;
				Character2.Flash = t;
				WhiteFlame.Object.WhiteAlpha = 1.0f - Character2.Flash;
			}
			else if (T > BrightenTime2Total)
			{
				float t = (T - BrightenTime2Total) / FadeTime2;
				Character2.Flash = 1.0f - t;
				WhiteFlame.Object.WhiteAlpha = 0.0f;
			}

			// Switch between player characters because flame in middle
			if (!characterSwitched && T > Duration * 0.5f)
			{
				// A prop source leaves the player character unchanged.
				if (Character1 != null)
					Player.PlayerCharacter = Character2;
				characterSwitched = true;
			}

			// Update the position of the flame
			// Player controllable
			if (WhiteFlame.PlayerControllable())
			{
				WhiteFlame.Object.Position = WhiteFlame.Character2.Position;
				WhiteFlame.Object.Position.Y += WhiteFlame.DrawYOffset;
			}
			else if (T < FadeTime1Total)
			{
				WhiteFlame.Object.Position = WhiteFlame.StartPos;
			}
			else if (T > TravelTimeTotal)
			{
				WhiteFlame.Object.Position = WhiteFlame.EndPos;
			}
			else
			{
				// Linear interpolation; T 0.85 gives t 0.5, the midpoint.
				float t = (T - FadeTime1Total) / TravelTime;
				float oneMinusT = 1.0f - t;

				WhiteFlame.Object.Position = new Point(
					(int)(EndPos.X * t + StartPos.X * oneMinusT),
					(int)(EndPos.Y * t + StartPos.Y * oneMinusT));
			}

			WhiteFlame.Object.Animate(dt);

			View.UpdateWithWhiteFlame();
		}
	}

	/// <summary>
	/// Code here treats a null Asset as not yet available.
	/// </summary>
	public class AssetData<T>
	{
		public AssetData(String name)
		{
			this.Name = name;
		}

		public T Asset;
		public String Name;
	}
}
