using System;
using Microsoft.Xna.Framework;

namespace LightsEnd
{
    /// <summary>
    /// Base class for character commands. Uses Strategy pattern.
    /// Generic commands that apply to Characters live here.
    /// </summary>
    public abstract class Command
    {
        // returns true if this action is completed
        public abstract bool Update(Character c, float dt);
        /// <summary>
        /// Returns false for commands that never complete on their own, such as looping animations.
        /// </summary>
        public virtual bool Terminates()
        {
            return true;
        }      
    }

    // Walking to a place. Completes action when character gets there
    public class WalkCommand : Command
    {
        public Point Position;
        public float SpeedMultiplier = 1.0f;
        public bool Relative = false;
        /// <summary>
        /// Guards the one-time conversion of the relative offset into an absolute target; without
        /// it the offset would be re-added every frame and the target would keep moving away.
        /// </summary>
        private bool relativePositionDetermined = false;

        public override bool Update(Character c, float dt)
        {
            if(Relative && !relativePositionDetermined)
            {
                // Overwrites Position in place, so a relative command instance cannot be reused: a
                // second run would treat the stored absolute target as an offset.
                Position.X = c.Position.X + Position.X;
                Position.Y = c.Position.Y + Position.Y;
                relativePositionDetermined = true;
            }
            if (c.UpdateDirectMoveToPosition(Position, dt, SpeedMultiplier))
                return true;
            return false;
        }

    }

    // Directly move to a location. Completes once we get there
    public class TranslateCommand : Command
    {
        public Point Position;
        public bool Relative = false;
        public float SpeedMultiplier = 1.0f;
        private bool relativePositionDetermined = false;

        public override bool Update(Character c, float dt)
        {
            if(Relative && !relativePositionDetermined)
            {
                // Same one-time conversion as WalkCommand; e.g. offset (2,-1) from (5,5) becomes
                // the fixed target (7,4).
                Position.X = c.Position.X + Position.X;
                Position.Y = c.Position.Y + Position.Y;
                relativePositionDetermined = true;
            }
            if (c.UpdateTranslateToPosition(Position, dt, SpeedMultiplier))
                return true;
            return false;
        }
    }

    // Warp to a position. Completes immediately
    public class WarpCommand : Command
    {
        public Point Position;
        public bool Relative = false;
        public string MapName;

        public override bool Update(Character c, float dt)
        {
            // An empty MapName, or the name of the map already in use, skips the map change and
            // only repositions the character.
            if(MapName != "" && c.MyMap.Name != MapName)
            {
                Map m = LightsEndGame.Get().CurZone.FindMap(MapName);
                // If no map with that name is found, the character stays on its current map but is
                // still moved to Position there.
                if(m != null)
                {
                    // Removal happens before MyMap is reassigned so the character is taken off the
                    // map it actually belongs to.
                    c.MyMap.RemoveCharacter(c);
                    c.MyMap = m;
                    m.AddCharacter(c);

                }
            }
            // A relative warp is applied on every Update call; it is harmless here only because
            // the command completes on its first update.
            if(Relative)
                c.SetPosition(c.Position.X + Position.X, c.Position.Y + Position.Y);
            else
                c.SetPosition(Position.X, Position.Y);

            return true;
        }
    }

    // Go back to a stored home position and idle. Completes once we are at home
    public class GoHomeCommand : Command
    {
        public override bool Update(Character c, float dt)
        {
            if (c.UpdateGoHome(dt))
                return true;
            return false;
        }
    }

    // Clear the stored home position/map
    public class ResetHomeCommand : Command
    {
        public override bool Update(Character c, float dt)
        {
            c.ResetHome();
            return true;
        }
    }

    // Set the stored home position
    public class SetHomeCommand : Command
    {
        public Point HomePos;
        public string HomeBehavior;
        public string HomeMap;
        public override bool Update(Character c, float dt)
        {
            c.SetHome(HomePos, HomeBehavior, HomeMap);
            return true;
        }
    }

    // Sleep so we are not doing anything on each update. Call Wake() 
    // to resume processing
    public class SleepCommand : Command
    {
        public override bool Update(Character c, float dt)
        {
            c.Sleep();
            return true;
        }
    }

    // Wake up again after a SleepCommand.
    public class WakeCommand : Command
    {
        public override bool Update(Character c, float dt)
        {
            c.Wake();
            return true;
        }
    }

    // Play an animation once. Completes when the animation is done
    public class PlayAnimationOnceCommand : Command
    {
        public string AnimationName;
        /// <summary>
        /// Ensures StartAnim runs only on the first update; restarting it each frame would keep
        /// resetting the animation.
        /// </summary>
        private bool begun = false;
        public override bool Update(Character c, float dt)
        {
            if (!begun)
            {
                begun = true;
                c.StartAnim(AnimationName, false);
            }
            c.Animate(dt);
            if (c.CurrentAnimationDone())
                return true;
            return false;
        }
    }

    /// Play an animation in a loop with no end
    public class PlayAnimationLoopCommand : Command
    {
        public string AnimationName;
        private bool begun = false;
        /// <summary>
        /// Signals that this command never completes, since Update always returns false.
        /// </summary>
        public override bool Terminates()
        {
            return false;
        }
        public override bool Update(Character c, float dt)
        {
            if (!begun)
            {
                begun = true;
                c.StartAnim(AnimationName, true);
            }
            c.Animate(dt);
            return false;
        }
    }

    // This commands makes the character face in the given direction
    public class FaceCommand : Command
    {
        public Character.FacingDirection Direction;

        public override bool Update(Character c, float dt)
        {
            c.CurFacingDirection = Direction;

            // A Direction outside the four cases sets CurFacingDirection but starts no idle
            // animation.
            switch(Direction)
            {
                case Character.FacingDirection.LEFT:
                    c.StartAnim("IdleLeft");
                    break;
                case Character.FacingDirection.RIGHT:
                    c.StartAnim("IdleRight");
                    break;
                case Character.FacingDirection.UP:
                    c.StartAnim("IdleUp");
                    break;
                case Character.FacingDirection.DOWN:
                    c.StartAnim("IdleDown");
                    break;
            }
            return true;       
        }
    }

    // This command makes the character face another character
    // Currently it only orients the character to the nearest cardinal direction.
    public class FaceCharacterCommand : Command
    {
        public string CharacterName;
        public override bool Update(Character c, float dt)
        {
            Character other = LightsEndGame.Get().CurZone.FindCharacter(CharacterName);
            // A missing target character is not an error; the command completes without changing
            // facing.
            if(other == null) return true;
            // Facing is skipped when the other character is not on the current map, because its
            // coordinates belong to a different map.
            if(other.MyMap != LightsEndGame.Get().CurZone.GetCurrentMap()) return true;
            int xDiff = other.Position.X - c.Position.X;
            int yDiff = other.Position.Y - c.Position.Y;

            // Compares distances along each axis; e.g. a difference of (3,-5) faces UP because
            // |-5| > |3|.
            if(Math.Abs(xDiff) > Math.Abs(yDiff)) // more left/right than up/down
            {
                if(xDiff > 0)
                {
                    c.CurFacingDirection = Character.FacingDirection.RIGHT;
                    c.StartAnim("IdleRight");
                }
                else
                {
                    c.CurFacingDirection = Character.FacingDirection.LEFT;
                    c.StartAnim("IdleLeft");
                }
            }
            else // more up/down than left/right (or equal)
            {
                if(yDiff > 0)
                {
                    c.CurFacingDirection = Character.FacingDirection.DOWN;
                    c.StartAnim("IdleDown");
                }
                else
                {
                    c.CurFacingDirection = Character.FacingDirection.UP;
                    c.StartAnim("IdleUp");
                }
            }
            return true;
        }
    }
}
