using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace LightsEnd
{
	// Tools for calculating and displaying FPS
	class F
	{
		const int fpsRecordLen = 60;
		private static float[] fpsRecord = new float[F.fpsRecordLen];
		private static int fpsRecordPos = 0;

		// Returns the time delta for an update in seconds
		public static float GetDT(GameTime gameTime)
		{
			TimeSpan elapsed = gameTime.ElapsedRealTime;
			// A frame under 1 ms reports 0.001 s to keep 1/dt finite.
			return elapsed.TotalMilliseconds < 1 ? 0.001f : (float)gameTime.ElapsedRealTime.TotalSeconds;
		}

		// Draws the minimum FPS over the last second or so
		public static void DrawFPS(SpriteBatch spriteBatch, GameTime gameTime)
		{
			float dt = F.GetDT(gameTime);
			float curFPS = 1 / dt;
			F.fpsRecord[fpsRecordPos] = curFPS;
			F.fpsRecordPos++;
			if (F.fpsRecordPos >= F.fpsRecordLen)
				F.fpsRecordPos = 0;

			// Starts at 100 so the reported value is capped at 100 even when every recorded frame
			// is faster.
			float minFPS = 100.0f;
			for (int i = 0; i < F.fpsRecordLen; i++)
				minFPS = Math.Min(fpsRecord[i], minFPS);

			string fpsText = string.Join(" ", new string[] { "FPS:", minFPS.ToString() });
			// Teal only when the slowest of the last 60 frames reached 60 FPS.
			Color color = minFPS >= 60 ? Color.Teal : Color.Red;

			Fonts.DrawText(spriteBatch, Fonts.StandardFont, fpsText, new Vector2(100.0f, 20.0f), false, color);
		}

		// Sets up the minimum calculations
		public static void Init()
		{
			// Fills the ring with 100 so unfilled slots don't pull the minimum down before 60
			// frames are recorded.
			for (int i = 0; i < F.fpsRecordLen; i++)
				F.fpsRecord[i] = 100;
		}

		/// <summary>
		/// Always true off the Xbox; false while a player is still being chosen.
		/// </summary>
		public static bool SignedIn()
		{
			if (!G.IsXbox)
				return true;

			LightsEndGame game = LightsEndGame.Get();

			if (game.GettingPlayer)
				return false;

			return Gamer.SignedInGamers[game.CurrentPlayerIndex] != null;
		}

		public static bool GuideVisible()
		{
			return G.IsXbox && Guide.IsVisible;
		}


	}
}
