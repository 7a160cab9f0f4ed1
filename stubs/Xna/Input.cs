// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Input devices: the keyboard is the game window's,
// and the gamepad is a device stand-in whose first pad presses A while Enter is held.
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Input
{
	/// <summary>
	/// The keys the game reads; the codes are those of Windows Forms.
	/// </summary>
	public enum Keys
	{
		Enter = 13,
		Escape = 27,
		Space = 32,
		Left = 37,
		Up = 38,
		Right = 39,
		Down = 40,
		A = 65,
		C = 67,
		D = 68,
		E = 69,
		L = 76,
		P = 80,
		Q = 81,
		R = 82,
		S = 83,
		T = 84,
		W = 87,
		X = 88,
		Y = 89,
		F1 = 112,
		F2 = 113,
		F3 = 114,
		F6 = 117
	}

	public enum ButtonState
	{
		Released,
		Pressed
	}

	public enum Buttons
	{
		A,
		Start
	}

	public struct KeyboardState
	{
		HashSet<Keys> pressed;

		internal KeyboardState(HashSet<Keys> pressed)
		{
			this.pressed = pressed;
		}

		public bool IsKeyDown(Keys key)
		{
			return pressed != null && pressed.Contains(key);
		}
	}

	public static class Keyboard
	{
		static HashSet<Keys> pressed = new HashSet<Keys>();

		/// <summary>
		/// The keys held in the game window now.
		/// </summary>
		public static KeyboardState GetState()
		{
			lock (pressed)
			{
				return new KeyboardState(new HashSet<Keys>(pressed));
			}
		}

		/// <summary>
		/// For tests: holds the key as if pressed in the window.
		/// </summary>
		public static void Press(Keys key)
		{
			lock (pressed)
			{
				pressed.Add(key);
			}
		}

		/// <summary>
		/// For tests: lets go of the key as if released in the window.
		/// </summary>
		public static void Release(Keys key)
		{
			lock (pressed)
			{
				pressed.Remove(key);
			}
		}
	}

	public struct GamePadButtons
	{
		public ButtonState A;
		public ButtonState B;
		public ButtonState X;
		public ButtonState Y;
		public ButtonState Start;
		public ButtonState Back;
		public ButtonState LeftShoulder;
		public ButtonState RightShoulder;
	}

	public struct GamePadDPad
	{
		public ButtonState Up;
		public ButtonState Down;
		public ButtonState Left;
		public ButtonState Right;
	}

	public struct GamePadThumbSticks
	{
		public Vector2 Left;
		public Vector2 Right;
	}

	/// <summary>
	/// By default nothing is pressed and the sticks are centred.
	/// </summary>
	public struct GamePadState
	{
		public GamePadButtons Buttons;
		public GamePadDPad DPad;
		public GamePadThumbSticks ThumbSticks;

		public bool IsButtonDown(Buttons button)
		{
			return (button == Input.Buttons.A ? Buttons.A : Buttons.Start) == ButtonState.Pressed;
		}
	}

	public static class GamePad
	{
		/// <summary>
		/// Pad One's A button is the Enter key; everything else is up or centred.
		/// </summary>
		public static GamePadState GetState(PlayerIndex playerIndex)
		{
			GamePadState state = new GamePadState();
			if (playerIndex == PlayerIndex.One && Keyboard.GetState().IsKeyDown(Keys.Enter))
			{
				state.Buttons.A = ButtonState.Pressed;
			}
			return state;
		}
	}
}
