/*
 * Turns raw keyboard and gamepad state into named game commands. Update runs once per frame: it
 * shifts the last frame's keyboard and gamepad snapshots into the previous slots, reads new ones
 * (the gamepad for the game's current player index), and clears the StillActivating flag on every
 * active entry. Init must run first, because it builds the table that maps each command to its
 * keys and buttons. A command reports input only while it is in the activated list, so each screen
 * enables the commands it cares about; SaveCommands and RestoreCommands let a screen swap its set
 * in and then put the old set back.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace LightsEnd
{
    class InputManager
    {
        /// <summary>
        /// Current and previous snapshots are kept so a "triggered" check can find the frame where
        /// an input went from up to down. Before the first Update the previous snapshots are
        /// default values (all released), so an input held at startup counts as triggered on the
        /// first frame.
        /// </summary>
        private static GamePadState currentGamePadState;
        private static GamePadState previousGamePadState;
        private static KeyboardState currentKeyboardState;
        private static KeyboardState previousKeyboardState;

        /// <summary>
        /// Commands that may currently report input. ActivateCommand keeps at most one entry per
        /// command.
        /// </summary>
        private static List<InputCommandEntry> activatedCommands = new List<InputCommandEntry>();
        /// <summary>
        /// Holds the same InputCommandEntry objects as the active list, not copies, so a
        /// StillActivating flag cleared after saving stays cleared when the set is restored.
        /// </summary>
        private static List<InputCommandEntry> savedCommands = new List<InputCommandEntry>(); // snapshot of activated commands
        
        /// <summary>
        /// Internal names for the gamepad inputs that can be bound. It covers the face buttons,
        /// Start, Back, the D-pad and the shoulder buttons; triggers and stick clicks cannot be
        /// bound.
        /// </summary>
        private enum GamePadButtons
        {
            Start,
            Back,
            A,
            B,
            X,
            Y,
            Up,
            Down,
            Left,
            Right,
            LBumper,
            RBumper
        }

        /// <summary>
        /// Read straight from the current snapshot, with no check of activated commands or the
        /// loading-screen gate that applies to CommandPressed and CommandTriggered.
        /// </summary>
        public static Vector2 GetMovementStick()
        {
            return currentGamePadState.ThumbSticks.Left;
        }

        public static Vector2 GetRightStick() {
            return currentGamePadState.ThumbSticks.Right;
        }

        /// <summary>
        /// Alternative bindings for one command. Any single key or button in either list is enough
        /// to satisfy the command.
        /// </summary>
        private class InputCommandMap
        {
            public List<GamePadButtons> gamePadButtons = new List<GamePadButtons>();
            public List<Keys> keyboardKeys = new List<Keys>();
        }
        
        /// <summary>
        /// Indexed by (int)InputCommand and null until Init has run.
        /// </summary>
        private static InputCommandMap[] inputCommandMaps;
        
        private static bool Pressed(ButtonState state)
        {
            return state == ButtonState.Pressed;
        }

        private static bool Released(ButtonState state)
        {
            return state == ButtonState.Released;
        }

        /// <summary>
        /// Level check: true on every frame the button is held. Unlisted values fall through to
        /// false.
        /// </summary>
        private static bool GamePadButtonPressed(GamePadButtons gamePadKey)
        {
            switch (gamePadKey)
            {
                case GamePadButtons.Start:
                    return Pressed(currentGamePadState.Buttons.Start);
                case GamePadButtons.Back:
                    return Pressed(currentGamePadState.Buttons.Back);
                case GamePadButtons.A:
                    return Pressed(currentGamePadState.Buttons.A);
                case GamePadButtons.B:
                    return Pressed(currentGamePadState.Buttons.B);
                case GamePadButtons.X:
                    return Pressed(currentGamePadState.Buttons.X);
                case GamePadButtons.Y:
                    return Pressed(currentGamePadState.Buttons.Y);
                case GamePadButtons.Up:
                    return Pressed(currentGamePadState.DPad.Up);
                case GamePadButtons.Down:
                    return Pressed(currentGamePadState.DPad.Down);
                case GamePadButtons.Left:
                    return Pressed(currentGamePadState.DPad.Left);
                case GamePadButtons.Right:
                    return Pressed(currentGamePadState.DPad.Right);
                case GamePadButtons.LBumper:
                    return Pressed(currentGamePadState.Buttons.LeftShoulder);
                case GamePadButtons.RBumper:
                    return Pressed(currentGamePadState.Buttons.RightShoulder);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Edge check: true only when the button is down now and was up in the previous snapshot. A
        /// button held for three frames returns true on the first frame only.
        /// </summary>
        private static bool GamePadButtonTriggered(GamePadButtons gamePadKey)
        {
            switch (gamePadKey)
            {
                case GamePadButtons.Start:
                    return Pressed(currentGamePadState.Buttons.Start) && Released(previousGamePadState.Buttons.Start);
                case GamePadButtons.Back:
                    return Pressed(currentGamePadState.Buttons.Back) && Released(previousGamePadState.Buttons.Back);
                case GamePadButtons.A:
                    return Pressed(currentGamePadState.Buttons.A) && Released(previousGamePadState.Buttons.A);
                case GamePadButtons.B:
                    return Pressed(currentGamePadState.Buttons.B) && Released(previousGamePadState.Buttons.B);
                case GamePadButtons.X:
                    return Pressed(currentGamePadState.Buttons.X) && Released(previousGamePadState.Buttons.X);
                case GamePadButtons.Y:
                    return Pressed(currentGamePadState.Buttons.Y) && Released(previousGamePadState.Buttons.Y);
                case GamePadButtons.Up:
                    return Pressed(currentGamePadState.DPad.Up) && Released(previousGamePadState.DPad.Up);
                case GamePadButtons.Down:
                    return Pressed(currentGamePadState.DPad.Down) && Released(previousGamePadState.DPad.Down);
                case GamePadButtons.Left:
                    return Pressed(currentGamePadState.DPad.Left) && Released(previousGamePadState.DPad.Left);
                case GamePadButtons.Right:
                    return Pressed(currentGamePadState.DPad.Right) && Released(previousGamePadState.DPad.Right);
                case GamePadButtons.LBumper:
                    return Pressed(currentGamePadState.Buttons.LeftShoulder) && Released(previousGamePadState.Buttons.LeftShoulder);
                case GamePadButtons.RBumper:
                    return Pressed(currentGamePadState.Buttons.RightShoulder) && Released(previousGamePadState.Buttons.RightShoulder);
                default:
                    return false;
            }
        }

        public static bool KeyPressed(Keys key)
        {
            return currentKeyboardState.IsKeyDown(key);
        }

        /// <summary>
        /// Example: W down in frames 5 and 6 and up in frame 7 gives true in frame 5 and false in
        /// frames 6 and 7.
        /// </summary>
        public static bool KeyTriggered(Keys key)
        {
            return currentKeyboardState.IsKeyDown(key) && !previousKeyboardState.IsKeyDown(key);
        }

        /// <summary>
        /// Every InputCommand below CommandCount needs a map here; CommandPressed and
        /// CommandTriggered index this array directly, with no null check, once a command is
        /// active. Some inputs are shared: E drives Speak, DialogNext and MenuOK, and Start drives
        /// DialogHasten, DialogNext, MenuOpen and MenuOK. Which of these fires depends on which
        /// commands the current screen has activated.
        /// </summary>
        private static void InitInputCommandMaps()
        {
            inputCommandMaps = new InputCommandMap[(int)InputCommand.CommandCount];
            InputCommandMap inputCommandMap;

            inputCommandMap = inputCommandMaps[(int)InputCommand.MoveUp] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.W);
            inputCommandMap.keyboardKeys.Add(Keys.Up);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Up);

            inputCommandMap = inputCommandMaps[(int)InputCommand.MoveRight] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.D);
            inputCommandMap.keyboardKeys.Add(Keys.Right);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Right);

            inputCommandMap = inputCommandMaps[(int)InputCommand.MoveDown] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.S);
            inputCommandMap.keyboardKeys.Add(Keys.Down);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Down);

            inputCommandMap = inputCommandMaps[(int)InputCommand.MoveLeft] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.A);
            inputCommandMap.keyboardKeys.Add(Keys.Left);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Left);

            inputCommandMap = inputCommandMaps[(int)InputCommand.Speak] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.E);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.A);

            inputCommandMap = inputCommandMaps[(int)InputCommand.DialogHasten] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.Q);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Start);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.X);

            inputCommandMap = inputCommandMaps[(int)InputCommand.DialogNext] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.E);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Start);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.A);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.B);

            inputCommandMap = inputCommandMaps[(int)InputCommand.SwitchCharacter] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.Space);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Y);

            inputCommandMap = inputCommandMaps[(int)InputCommand.MenuOpen] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.F1);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Start);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Back);

            inputCommandMap = inputCommandMaps[(int)InputCommand.MenuNavigateUp] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.W);
            inputCommandMap.keyboardKeys.Add(Keys.Up);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Up);

            inputCommandMap = inputCommandMaps[(int)InputCommand.MenuNavigateDown] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.S);
            inputCommandMap.keyboardKeys.Add(Keys.Down);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Down);

            inputCommandMap = inputCommandMaps[(int)InputCommand.MenuOK] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.Enter);
            inputCommandMap.keyboardKeys.Add(Keys.Space);
            inputCommandMap.keyboardKeys.Add(Keys.E);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Start);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.A);

            inputCommandMap = inputCommandMaps[(int)InputCommand.MenuCancel] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.Escape);
            inputCommandMap.keyboardKeys.Add(Keys.Q);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Back);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.B);
 
            inputCommandMap = inputCommandMaps[(int)InputCommand.MenuPurchase] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.P);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.X);

            inputCommandMap = inputCommandMaps[(int)InputCommand.DebugQuit] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.F6);
            inputCommandMap.keyboardKeys.Add(Keys.Escape);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.Back);

            inputCommandMap = inputCommandMaps[(int)InputCommand.DebugRun] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.R);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.RBumper);

            // Keyboard only: no gamepad button is bound.
            inputCommandMap = inputCommandMaps[(int)InputCommand.DebugSkipGod] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.T);

            inputCommandMap = inputCommandMaps[(int)InputCommand.DebugFastForward] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.X);
            inputCommandMap.gamePadButtons.Add(GamePadButtons.LBumper);

            // Both zone-warp commands are keyboard only.
            inputCommandMap = inputCommandMaps[(int)InputCommand.DebugNextZone] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.F3);

            inputCommandMap = inputCommandMaps[(int)InputCommand.DebugPreviousZone] = new InputCommandMap();
            inputCommandMap.keyboardKeys.Add(Keys.F2);
        }

        /// <summary>
        /// A new entry starts with StillActivating set, so it reports nothing until the next Update
        /// clears the flag. This keeps the press that caused the activation, for example the button
        /// that opened a menu, from also firing the new command in that frame. Activating a command
        /// that is already active keeps the existing entry and its flag.
        /// </summary>
        public static void ActivateCommand(InputCommand inputCommand)
        {
            if (activatedCommands.Find((InputCommandEntry entry) => { return entry.Command == inputCommand; }) == null)
            {
                InputCommandEntry entry = new InputCommandEntry(inputCommand);
                activatedCommands.Add(entry);
            }
        }

        /// <summary>
        /// Removes every entry for the command and does nothing if none exists.
        /// </summary>
        public static void DisactivateCommand(InputCommand inputCommand)
        {
            activatedCommands.RemoveAll((InputCommandEntry entry) => { return entry.Command == inputCommand; });
        }

        /// <summary>
        /// Replaces the previous snapshot and does not touch the active list.
        /// </summary>
        public static void SaveCommands()
        {
            savedCommands.Clear();
            foreach (InputCommandEntry entry in activatedCommands)
            {
                savedCommands.Add(entry);
            }
        }

        /// <summary>
        /// Swaps the active set back to the last snapshot; commands activated after SaveCommands
        /// are dropped. If SaveCommands was never called, this leaves the active set empty.
        /// </summary>
        public static void RestoreCommands()
        {
            activatedCommands.Clear();
            foreach (InputCommandEntry entry in savedCommands)
            {
                activatedCommands.Add(entry);
            }
        }

        public static void DisactivateAllCommands()
        {
            activatedCommands.Clear();
        }

        /// <summary>
        /// Level version: true while any bound key or button of an active, settled command is held.
        /// It returns from the first matching entry, checking keyboard keys before gamepad buttons.
        /// Example: with MoveUp active and Up held on the D-pad, W and the Up arrow fail, then the
        /// D-pad Up check returns true.
        /// </summary>
        public static bool CommandPressed(InputCommand command)
        {
            // While loading screens are on and the current zone's Presentable() returns false,
            // every command reads as not pressed. Input is checked normally when no zone exists
            // yet.
            if (G.LoadingScreens && LightsEndGame.Get().CurZone != null && !LightsEndGame.Get().CurZone.Presentable())
            {
                return false;
            }

            foreach (InputCommandEntry entry in activatedCommands)
            {
                // An entry activated during this frame is skipped until Update has cleared its
                // flag.
                if (entry.Command == command && !entry.StillActivating)
                {
                    InputCommandMap inputCommandMap = inputCommandMaps[(int)command];
                    foreach (Keys key in inputCommandMap.keyboardKeys)
                    {
                        if (KeyPressed(key))
                        {
                            return true;
                        }
                    }
                    foreach (GamePadButtons key in inputCommandMap.gamePadButtons)
                    {
                        if (GamePadButtonPressed(key))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            return false;
        }

        public static bool CommandTriggered(InputCommand command)
        {
            // Same gate as CommandPressed, except DebugQuit stays live so quitting still works
            // while a zone is not presentable.
            if (G.LoadingScreens && LightsEndGame.Get().CurZone != null && !LightsEndGame.Get().CurZone.Presentable() &&
                command != InputCommand.DebugQuit)
            {
                return false;
            }

            foreach (InputCommandEntry entry in activatedCommands)
            {
                if (entry.Command == command && !entry.StillActivating)
                {
                    InputCommandMap inputCommandMap = inputCommandMaps[(int)command];
                    foreach (Keys key in inputCommandMap.keyboardKeys)
                    {
                        if (KeyTriggered(key))
                        {
                            return true;
                        }
                    }
                    foreach (GamePadButtons key in inputCommandMap.gamePadButtons)
                    {
                        if (GamePadButtonTriggered(key))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            return false;
        }

        public static void Init()
        {
            InitInputCommandMaps();
        }

        /// <summary>
        /// Must be called exactly once per frame, before any command queries. A second call in the
        /// same frame would make the previous and current snapshots equal and hide that frame's
        /// triggers.
        /// </summary>
        public static void Update()
        {
            previousKeyboardState = currentKeyboardState;
            currentKeyboardState = Keyboard.GetState();
            previousGamePadState = currentGamePadState;
            currentGamePadState = GamePad.GetState(LightsEndGame.Get().CurrentPlayerIndex);

            // Clearing the flags here means commands activated during the last frame become usable
            // from this frame onward, with edge detection measured against this new snapshot.
            foreach (InputCommandEntry entry in activatedCommands)
            {
                entry.StillActivating = false;
            }
        }

        /// <summary>
        /// The values double as indexes into inputCommandMaps. CommandCount must stay last because
        /// it sizes that array.
        /// </summary>
        public enum InputCommand
        {
            MoveUp,
            MoveRight,
            MoveDown,
            MoveLeft,
            Speak,
            DialogHasten,
            DialogNext,
            SwitchCharacter,
            MenuOpen,
            MenuNavigateUp,
            MenuNavigateDown,
            MenuOK,
            MenuCancel,
            MenuPurchase,
            DebugQuit,
            DebugRun,
            DebugSkipGod,
            DebugFastForward,
            DebugNextZone,
            DebugPreviousZone,
            CommandCount
        }

        /// <summary>
        /// One activated command plus its settling flag. It is a class, so the active list and the
        /// saved list share the same objects.
        /// </summary>
        private class InputCommandEntry
        {
            public InputCommand Command;
            /// <summary>
            /// True from creation until the next Update, which blocks input for the frame in which
            /// the command was activated.
            /// </summary>
            public bool StillActivating = true;

            public InputCommandEntry(InputCommand command)
            {
                Command = command;
            }
        }
    }
}
