/*
 * Runs one character in the game world: it loads the character's definition and animation set,
 * keeps an int Position and a sub-pixel floatPosition, and moves the character each frame along
 * one of several exclusive paths. Each frame UpdateAsPlayer or UpdateAsAI picks one of these:
 * walking out through a map edge (UpdateLeavingMap), walking in after arriving (UpdateLanding),
 * running the queued commands through UpdateWithCommands, or plain input or idle movement. Every
 * path ends in UpdateMovement. That method can run Collide and GetCollisionInfo against the map,
 * truncates floatPosition into Position, picks walk or idle animations with some hysteresis, and
 * advances the animation. Issue* methods only append to the command queue. The public
 * Update*ToPosition helpers return true on arrival, so a caller polling them each frame knows when
 * to stop.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using LightsEnd;

namespace LightsEnd {


/// <summary>
/// Until Loaded succeeds, the edge queries return 0, GetPortraitTextureName returns an empty string
/// and Collide lets every move through, because the collision size comes from the definition asset.
/// </summary>
public class Character : Animatable
{
    /// <summary>
    /// Y grows downward in these directions: UP moves toward negative Y and LEFT toward negative X,
    /// as the direction vectors in UpdateLeavingMap and UpdateLanding show.
    /// </summary>
    public enum FacingDirection
    {
        UP = 0,
        LEFT,
        DOWN,
        RIGHT,
    };

    /// <summary>
    /// Records which side Collide last escaped to by turning the move a quarter turn. YES_LEFT
    /// means it took the side the normPer vector points to, YES_RIGHT means the other side, and NO
    /// follows any other outcome.
    /// </summary>
    public enum JustFixedColWithRotStatus
    {
        NO = 0,
        YES_LEFT,
        YES_RIGHT,
    };
    /// <summary>
    /// The status sits inside a class so Collide can change it through the reference it receives,
    /// and the value lasts in rotFixData from one frame to the next.
    /// </summary>
    public class JustFixedColWithRot
    {
        public JustFixedColWithRotStatus Status;
    };

    /// <summary>
    /// Result of sampling the collision outline at one position. It holds whether any sample was
    /// blocked, whether any blocked sample was a character, and a unit vector pointing away from
    /// the blocked samples. The vector stays zero when nothing is blocked or when opposite samples
    /// cancel out.
    /// </summary>
    private class CollisionInfo
    {
        public bool Collided = false;
        public bool HitCharacter = false;
        public Vector2 Normal = new Vector2(0,0);
    };

    /// <summary>
    /// Base speed per second. GetSpeed scales it and the movement code multiplies by dt, so a unit
    /// move vector at dt 0.016 covers 240 * 0.016 = 3.84 units.
    /// </summary>
    private const float speed = 240;
    /// <summary>
    /// Loaded replaces this starting value with the facing chosen from homeBehavior.
    /// </summary>
    private FacingDirection curFacingDirection = FacingDirection.DOWN;
    public Map MyMap;
    public Path MyPath;
    /// <summary>
    /// Loads asynchronously: Asset stays null until ready, and Loaded polls it on every call until
    /// then.
    /// </summary>
    private AssetData<LightsEndData.CharacterData> characterData;
    /// <summary>
    /// True while an idle animation is current. UpdateMovement uses it to tell a fresh start of
    /// walking from continued walking, and it switches back to idle only once when movement stops.
    /// </summary>
    private bool idle = true;
    public LightsEndData.ZoneCharacterEntryData ZoneEntryData;
    /// <summary>
    /// SetFlag checks before adding, so each name appears at most once.
    /// </summary>
    private List<string> Flags = new List<string>();
    /// <summary>
    /// UpdateWithCommands runs this queue from the front. While it holds anything, the player input
    /// path and the AI idle path are skipped.
    /// </summary>
    private List<Command> commands = new List<Command>();
    /// <summary>
    /// Offset from Position to the top-left sample of the collision box, set in Loaded to half the
    /// collision size. For example, a 20x10 box gives (10, 5), so Position sits at the box centre.
    /// </summary>
    public Point CollisionOffset;
    public Point CollisionDimensions
    {
        get { return characterData.Asset.CollisionDimensions; }
    }
    /// <summary>
    /// Set once Loaded has called Init, so the animation set is started only once.
    /// </summary>
    private bool loaded = false;
    /// <summary>
    /// Latches true once every portrait texture has loaded, so later calls skip the texture checks.
    /// </summary>
    private bool fullyLoaded = false;
    /// <summary>
    /// Movement adds up here and Position takes its truncation. Moves of under one unit per frame
    /// therefore still accumulate instead of being lost to rounding.
    /// </summary>
    private Vector2 floatPosition;
    /// <summary>
    /// Toggled by the DebugRun command in UpdateAsPlayer; while set, GetSpeed returns four times
    /// the base speed.
    /// </summary>
    private bool debugRun = false;
    /// <summary>
    /// Serves twice: as the stick deadzone radius, and as the extra margin in the walking-direction
    /// hysteresis in UpdateMovement.
    /// </summary>
    private const float stickThreshold = 0.1f;
    /// <summary>
    /// Equals 0.01. Comparing the squared stick length against it avoids taking a square root.
    /// </summary>
    private const float stickThresholdSqu = stickThreshold * stickThreshold;
    /// <summary>
    /// Shared by every Collide call from UpdateMovement, so a sidestep chosen in one frame limits
    /// the choice in the next. A zero move resets it to NO.
    /// </summary>
    private JustFixedColWithRot rotFixData = new JustFixedColWithRot();

    // AI related vars.
    private string homeBehavior;
    /// <summary>
    /// Name of the map the character belongs on. UpdateGoHome compares it with MyMap.Name, and
    /// WarpMeHome hands it to the zone.
    /// </summary>
    private string homeMap;
    /// <summary>
    /// WarpMeHome also places the character here directly.
    /// </summary>
    private Point homePos; // position to go to when returning home.
    /// <summary>
    /// A sleeping character cannot be picked as the switch target in UpdateAsPlayer.
    /// </summary>
    private bool asleep = false;
    /// <summary>
    /// Set by IssueGoHomeCommand and cleared by ApplyHomeBehavior.
    /// </summary>
    private bool returningHome = false;

    // Portal controls.
    private bool leavingMap = false;
    /// <summary>
    /// True while walking inward after the player crosses into a new map; UpdateLanding clears it.
    /// </summary>
    private bool landing = false;
    /// <summary>
    /// Together with landPos, stored by BeginLeaveMap and used only when the player actually
    /// crosses in UpdateLeavingMap.
    /// </summary>
    private Map landMap;
    private Point landPos;
    /// <summary>
    /// Sets both the direction walked while leaving and which map edge is tested for completion.
    /// </summary>
    private FacingDirection leaveDir;
    /// <summary>
    /// Sets the direction walked after arriving and which edge UpdateLanding measures from.
    /// </summary>
    private FacingDirection landDir;
    /// <summary>
    /// Skips both the walk-out and the walk-in. It keeps its value until the next BeginLeaveMap.
    /// </summary>
    private bool instantTransition = false;
    
    /// <summary>
    /// Holds the trigger name returned by the last ProcessTriggers call, which is handed back in on
    /// the next call. It starts empty.
    /// </summary>
    private string curTrigger = "";

    // Go Home Vars.
    private Zone.PortalDest returnHomePortal = null;

    /// <summary>
    /// Places the character at its home position, with floatPosition matching, and starts loading
    /// the definition. Animation setup waits until Loaded finds the asset ready.
    /// </summary>
    public Character(LightsEndData.ZoneCharacterEntryData entry, Map myMap)
    {
        ZoneEntryData = entry;
        homeBehavior = entry.HomeBehavior;
        homePos = entry.HomePos;
        homeMap = entry.HomeMap;
        Position = entry.HomePos;
        floatPosition = new Vector2(Position.X, Position.Y);
        characterData = AssetManager.LoadCharacter("Characters/" + entry.AssetName + "/Definition");
        MyMap = myMap;
    }

    /// <summary>
    /// Works in two phases. While the definition is still null it returns false. The first call
    /// that finds the asset picks the starting idle animation and facing, computes CollisionOffset,
    /// and calls Init. Every later call simply defers to the base class, so callers can poll this
    /// every frame.
    /// </summary>
    public override bool Loaded()
    {
        if (loaded)
        {
            return base.Loaded();
        }

        if (characterData.Asset == null)
        {
            return false;
        }

        string animToStart;
        // Any homeBehavior other than IdleUp, IdleLeft or IdleRight, including an empty string,
        // starts the character facing down.
        if (homeBehavior == "IdleUp")
        {
            animToStart = "IdleUp";
            curFacingDirection = FacingDirection.UP;
        }
        else if (homeBehavior == "IdleLeft")
        {
            animToStart = "IdleLeft";
            curFacingDirection = FacingDirection.LEFT;
        }
        else if (homeBehavior == "IdleRight")
        {
            animToStart = "IdleRight";
            curFacingDirection = FacingDirection.RIGHT;
        }
        else
        {
            animToStart = "IdleDown";
            curFacingDirection = FacingDirection.DOWN;
        }
        // Integer halving: a width of 21 gives an X offset of 10, so the box then spans 11 samples
        // right of Position and 10 left.
        CollisionOffset = new Point((characterData.Asset.CollisionDimensions.X / 2), (characterData.Asset.CollisionDimensions.Y / 2));

        // Kick off animation loading.
        string animSetName = "Characters/" + ZoneEntryData.AssetName + "/AnimSet";
        Init(animSetName, animToStart);
        loaded = true;
        return base.Loaded();
    }

    /// <summary>
    /// Calls Loaded first, so polling Presentable alone is enough to trigger the animation-set
    /// Init.
    /// </summary>
    public override bool Presentable()
    {
        if (!Loaded())
        {
            return false;
        }
        return base.Presentable();
    }

    /// <summary>
    /// Requires everything Presentable does plus every portrait texture. Each call requests the
    /// textures again until all are non-null and stops at the first missing one. A definition with
    /// no portraits counts as fully loaded as soon as it is presentable.
    /// </summary>
    public bool FullyLoaded()
    {
        if (fullyLoaded)
        {
            return true;
        }
        if (!Presentable())
        {
            return false;
        }

        LightsEndData.PortraitData portrait;
        for (int i = 0; i < characterData.Asset.Portraits.Count; i++)
        {
            portrait = characterData.Asset.Portraits[i];

            AssetData<Texture2D> tex = AssetManager.LoadTexture("Characters/" + ZoneEntryData.AssetName + "/" + portrait.TextureName);
            if (tex.Asset == null)
            {
                return false;
            }
        }

        fullyLoaded = true;
        return true;
    }

    public FacingDirection CurFacingDirection
    {
        get { return curFacingDirection; }
        set { curFacingDirection = value; }
    }

    /// <summary>
    /// Sets the int and float positions together, so the next move starts exactly at x, y instead
    /// of carrying an old fraction. The view follows only when this is the player character.
    /// </summary>
    public void SetPosition(int x, int y)
    {
        Position.X = x;
        Position.Y = y;
        floatPosition.X = x;
        floatPosition.Y = y;

        if (this == Player.PlayerCharacter)
        {
            View.UpdateWithCharacterPosition(Position.X, Position.Y);
        }
    }

    /// <summary>
    /// With debugRun set the result is 240 * 4 = 960. Otherwise, holding DebugFastForward gives
    /// 2400. When both apply, debugRun wins.
    /// </summary>
    private float GetSpeed()
    {
        if (debugRun)
        {
            return speed * 2.0f * 2.0f;
        }
        if (InputManager.CommandPressed(InputManager.InputCommand.DebugFastForward))
        {
            return speed * 10;
        }
        return speed;
    }

    public string Name
    {
        get { return ZoneEntryData.Name; }
    }

    public void SetFlag(string flagName)
    {
        if (!Flags.Contains(flagName))
        {
            Flags.Add(flagName);
        }
    }

    /// <summary>
    /// Linear search over the list; it is true only after SetFlag has been called with the same
    /// exact string.
    /// </summary>
    public bool CheckFlag(string flagName)
    {
        return Flags.Contains(flagName);
    }

    /// <summary>
    /// Makes the current state the new home. The facing becomes the idle behavior, Position becomes
    /// the home point, and the home map is whichever map in the current zone holds a character with
    /// this Name.
    /// </summary>
    public void ResetHome()
    {
        switch (CurFacingDirection)
        {
            case FacingDirection.UP:
                homeBehavior = "IdleUp";
                break;
            case FacingDirection.DOWN:
                homeBehavior = "IdleDown";
                break;
            case FacingDirection.LEFT:
                homeBehavior = "IdleLeft";
                break;
            case FacingDirection.RIGHT:
                homeBehavior = "IdleRight";
                break;
        }
        homePos = Position;

        Map home = LightsEndGame.Get().CurZone.FindMapWithCharacter(Name);
        homeMap = home.Name;
    }

    /// <summary>
    /// An empty map name leaves homeMap unchanged, so a caller can move the home point within the
    /// same map.
    /// </summary>
    public void SetHome(Point homePos_, string homeBehavior_, string homeMap_)
    {
        homePos = homePos_;
        homeBehavior = homeBehavior_;
        if (homeMap_ != "")
        {
            homeMap = homeMap_;
        }
    }

    public void Sleep()
    {
        asleep = true;
    }

    public void Wake()
    {
        asleep = false;
    }

    public bool Asleep()
    {
        return asleep;
    }

    /// <summary>
    /// Gives the top of the sprite rather than of the collision box: start at Position, go down
    /// half the collision height, then up the full sprite Height. For example, Position.Y 200,
    /// collision height 10 and Height 40 give 165.
    /// </summary>
    public int TopEdgeY()
    {
        if (!Loaded())
        {
            return 0;
        }

        
        return Position.Y + characterData.Asset.CollisionDimensions.Y/2 - characterData.Asset.Height;
    }

    /// <summary>
    /// Bottom of the collision box, and of the sprite: with Position.Y 200 and collision height 10,
    /// this returns 205.
    /// </summary>
    public int BottomEdgeY()
    {
        if (!Loaded())
        {
            return 0;
        }
        
        return Position.Y + characterData.Asset.CollisionDimensions.Y/2;
    }

    /// <summary>
    /// With Position.X 100 and collision width 20, this returns 90, and RightEdgeX returns 110.
    /// </summary>
    public int LeftEdgeX()
    {
        if (!Loaded())
        {
            return 0;
        }
        
        return Position.X - characterData.Asset.CollisionDimensions.X/2;
    }

    public int RightEdgeX()
    {
        if (!Loaded())
        {
            return 0;
        }
        
        return Position.X + characterData.Asset.CollisionDimensions.X/2;
    }

    /// <summary>
    /// Same offset as TopEdgeY but relative to Position: collision height 10 and Height 40 give
    /// -35.
    /// </summary>
    public int TopEdgeDY()
    {
        if (!Loaded())
        {
            return 0;
        }
        
        return characterData.Asset.CollisionDimensions.Y/2 - characterData.Asset.Height;
    }

    public int BottomEdgeDY()
    {
        if (!Loaded())
        {
            return 0;
        }
        
        return characterData.Asset.CollisionDimensions.Y/2;
    }

    public int LeftEdgeDX()
    {
        if (!Loaded())
        {
            return 0;
        }

        // The minus binds before the division and C# integer division truncates toward zero, so a
        // width of 21 gives -10, mirroring RightEdgeDX's 10.
        return -characterData.Asset.CollisionDimensions.X/2;
    }

    public int RightEdgeDX()
    {
        if (!Loaded())
        {
            return 0;
        }

        return characterData.Asset.CollisionDimensions.X/2;
    }

    /// <summary>
    /// Only appends, so the walk starts after every earlier queued command has finished. The
    /// relative flag is stored for the command to interpret.
    /// </summary>
    public void IssueWalkCommand(Point position, float speedMultiplier, bool relative)
    {
        WalkCommand command = new WalkCommand();
        command.Position = position;
        command.SpeedMultiplier = speedMultiplier;
        command.Relative = relative;

        commands.Add(command);
    }

    public void IssueTranslateCommand(Point position, float speedMultiplier, bool relative)
    {
        if (MyMap != LightsEndGame.Get().CurZone.GetCurrentMap())
        {
            // Conversations automatically translate any necessary characters to the proper location if they aren't there,
            // so if they're not on the current map but are the target of a translate command, ignore the command.
            return;
        }
        TranslateCommand command = new TranslateCommand();
        command.Position = position;
        command.SpeedMultiplier = speedMultiplier;
        command.Relative = relative;

        commands.Add(command);
    }

    /// <summary>
    /// Appends like the other Issue methods, so the warp happens in queue order rather than at
    /// once.
    /// </summary>
    public void IssueWarpCommand(Point position, bool relative, string mapName, bool isPlayer)
    {
        WarpCommand command = new WarpCommand();
        command.Position = position;
        command.Relative = relative;
        command.MapName = mapName;

        commands.Add(command);
    }

    /// <summary>
    /// Clears the cached portal, so UpdateGoHome searches again from wherever the character is when
    /// the command reaches the front.
    /// </summary>
    public void IssueGoHomeCommand()
    {
        returningHome = true;
        returnHomePortal = null;

        GoHomeCommand command = new GoHomeCommand();
        commands.Add(command);
    }

    public void IssuePlayAnimationOnceCommand(string animationName)
    {
        PlayAnimationOnceCommand command = new PlayAnimationOnceCommand();
        command.AnimationName = animationName;

        commands.Add(command);       
    }

    public void IssuePlayAnimationLoopCommand(string animationName)
    {
        PlayAnimationLoopCommand command = new PlayAnimationLoopCommand();
        command.AnimationName = animationName;

        commands.Add(command);
    }

    /// <summary>
    /// If other commands are already queued, the face command waits its turn like the rest.
    /// </summary>
    public void IssueFaceCommand(FacingDirection direction)
    {
        FaceCommand command = new FaceCommand();
        command.Direction = direction;
        if (commands.Count == 0)
        {
            // HACK!!!
            // If this is the first command, queuing it would leave it unperformed (it doesn't count as terminating,
            // so a following face command just gets stacked on top).  Perform it right away instead.
            command.Update(this, 0);
            Animate(0);
            return;
        }
        // END HACK!!!

        commands.Add(command);        
    }

    /// <summary>
    /// Stores only the target's name, so the character being faced is looked up when the command
    /// runs, not when it is queued.
    /// </summary>
    public void IssueFaceCharacterCommand(string characterName)
    {
        FaceCharacterCommand command = new FaceCharacterCommand();
        command.CharacterName = characterName;

        commands.Add(command);
    }

    public void IssueResetHomeCommand()
    {
        ResetHomeCommand command = new ResetHomeCommand();
        commands.Add(command);
    }

    public void IssueSetHomeCommand(Point homePos_, string homeBehavior_, string homeMap_)
    {
        SetHomeCommand command = new SetHomeCommand();
        command.HomePos = homePos_;
        command.HomeBehavior = homeBehavior_;
        command.HomeMap = homeMap_;

        commands.Add(command);
    }

    public void IssueSleepCommand()
    {
        SleepCommand command = new SleepCommand();
        commands.Add(command);
    }

    public void IssueWakeCommand()
    {
        WakeCommand command = new WakeCommand();
        commands.Add(command);
    }

    /// <summary>
    /// Returns the texture path for the named portrait. An unknown name falls back to the Calm
    /// texture in the character's folder, and an unloaded character gets an empty string.
    /// </summary>
    public string GetPortraitTextureName(string portraitName)
    {
        if (!Loaded())
        {
            return "";
        }

        foreach (LightsEndData.PortraitData portrait in characterData.Asset.Portraits)
        {
            if (portrait.Name == portraitName)
            {
                return "Characters/" + ZoneEntryData.AssetName + "/" + portrait.TextureName;
            }
        }
        return "Characters/" + ZoneEntryData.AssetName + "/Calm";
    }

    public bool ReturningHome
    {
        set { returningHome = value; }
        get { return returningHome; }
    }

    /// <summary>
    /// Ends a trip home: clears returningHome and turns to the idle pose named by homeBehavior. Any
    /// other value means facing down, the same rule Loaded uses.
    /// </summary>
    public void ApplyHomeBehavior()
    {
        returningHome = false;
        if (homeBehavior == "IdleLeft")
        {
            curFacingDirection = FacingDirection.LEFT;
            StartAnim("IdleLeft");
        }
        else if (homeBehavior == "IdleUp")
        {
            curFacingDirection = FacingDirection.UP;
            StartAnim("IdleUp");
        }
        else if (homeBehavior == "IdleRight")
        {
            curFacingDirection = FacingDirection.RIGHT;
            StartAnim("IdleRight");
        }
        else
        {
            curFacingDirection = FacingDirection.DOWN;
            StartAnim("IdleDown");
        }
    }

    /// <summary>
    /// Player update with strict precedence. The landing walk-in comes first, then departure
    /// through a portal, then queued commands. Next, the character stands frozen while a dialog or
    /// scene is active, or while WhiteFlame is active and not player-controllable. Only after all
    /// that is input handled. Starting a talk, prop use or switch returns early, so no movement
    /// runs that frame.
    /// </summary>
    public void UpdateAsPlayer(float dt)
    {
        if (InputManager.CommandTriggered(InputManager.InputCommand.DebugRun))
        {
            debugRun = !debugRun;
        }
        
        // Deal with movement logic.  If the character is leaving/arriving at a portal, only deal with that.  Otherwise,
        // handle normal movement.
        if (landing)
        {
            // UpdateLanding returns true while the walk-in continues. Once it returns false, the
            // rest of this frame runs normally.
            if (UpdateLanding(dt))
            {
                return;
            }
        }
        // Portals are only checked while not already leaving. leavingMap is read again right
        // after, so a change made during CheckPortals takes effect this same frame.
        if (!leavingMap)
        {
            MyMap.CheckPortals(this);
        }
        if (leavingMap)
        {
            UpdateLeavingMap(dt);
        }
        else
        {
            // Check if the character is IN a scene.  If so, let the scene update
            if (commands.Count > 0)
            {
                UpdateWithCommands(dt);
            }
            else
            {
                Zone zone = LightsEndGame.Get().CurZone;

                // The player's character is NOT in a scene.  Check for input and deal with it accordingly.
                zone.DrawHelpA = false;
                zone.DrawHelpY = false;

                // Frozen case: input is ignored, and only the optional Y prompt over the Crystal
                // character is shown.
                if (DialogManager.Active() || LightsEndGame.Get().CurZone.SceneActive() || (WhiteFlame.Active() && !WhiteFlame.PlayerControllable()))
                {
                    // Since players can walk around somewhere other than an interacty area, show the Y button instead
                    // of the A button when frozen during Idol loading screens.
                    if (zone.ShowIdolY)
                    {
                        Character crystalGuy = zone.FindCharacter("Crystal");

                        zone.DrawHelpY = true;
                        zone.DrawHelpPos = crystalGuy.Position;
                        // Prompts are drawn 85 units above the target character's Position; the
                        // item prompt below uses 50.
                        zone.DrawHelpPos.Y -= 85;
                        LightsEndGame.Get().YButton.Animate(dt);
                    }

                    // A zero move still runs, so the idle animation is restored and the view stays
                    // centred on the player.
                    UpdateMovement(new Vector2( 0, 0), dt, MyMap, true, true);
                }
                else
                {
                    // Handle input

                    // Check if the player is trying to speak to someone.
                    if (InputManager.CommandTriggered(InputManager.InputCommand.Speak) && zone.InteractionsEnabled)
                    {
                        // Try and get the character.
                        Character talkTo;
                        // Picks whoever is in front of the player by the current facing. Talking
                        // takes priority; props are tried only when no loaded character is found.
                        talkTo = MyMap.GetInteractionCharacter(Position.X, Position.Y, curFacingDirection, false);

                        if (talkTo != null && talkTo.Loaded())
                        {
                            LightsEndGame.Get().CurZone.BeginSpeakScene(this, talkTo);
                            zone.DrawHelpA = false;
                            zone.HelpWithDialog = false;
                            return;
                        }
                        else // If the player didn't try to talk to a character, check if they were using an item.
                        {
                            Prop useProp;
                            useProp = MyMap.GetInteractionProp(Position.X, Position.Y, curFacingDirection);


                            // BeginPropUseScene is only called when a loaded prop was found, and
                            // its return value decides whether the frame ends here or falls
                            // through to movement.
                            if (useProp != null && useProp.Loaded() && LightsEndGame.Get().CurZone.BeginPropUseScene(this, useProp))
                            {
                                zone.DrawHelpA = false;
                                zone.HelpWithItems = false;
                                return;
                            }
                        }
                    }
                    else if (InputManager.CommandTriggered(InputManager.InputCommand.SwitchCharacter) && zone.InteractionsEnabled)
                    {
                        // Try and get the character.
                        Character switchTo;
                        // Uses the same facing-based lookup as talking, but a sleeping character
                        // cannot be switched to.
                        switchTo = MyMap.GetInteractionCharacter(Position.X, Position.Y, curFacingDirection, false);

                        if (switchTo != null && !switchTo.Asleep())
                        {
                            WhiteFlame.Activate(this, switchTo);

                            // Names are compared in lowercase. Music changes to Sol when switching
                            // away from the poompop character and to Poompop when switching to it;
                            // any other switch leaves the music alone.
                            if ( Name.ToLower() == "poompop" )
                            {
                                AudioManager.PlayMusic( "Sol", true, 1.0f );
                            }
                            else if ( switchTo.Name.ToLower() == "poompop" )
                            {
                                AudioManager.PlayMusic( "Poompop", true, 1.0f );
                            }
                            zone.DrawHelpY = false;
                            zone.HelpWithSwitching = false;
                            return;
                        }
                    }

                    // See if the player is facing an interactible character.
                    if (zone.HelpWithDialog || zone.HelpWithSwitching)
                    {
                        Character possibleSpeak;
                        possibleSpeak = MyMap.GetInteractionCharacter(Position.X, Position.Y, curFacingDirection, false);
                        if (possibleSpeak != null)
                        {
                            if (zone.HelpWithDialog)
                            {
                                zone.DrawHelpA = true;
                                zone.DrawHelpPos = possibleSpeak.Position;
                                zone.DrawHelpPos.Y -= 85;
                                LightsEndGame.Get().AButton.NewAnim("Idle");
                                LightsEndGame.Get().AButton.Animate(dt);
                            }
                            else
                            {
                                zone.DrawHelpY = true;
                                zone.DrawHelpPos = possibleSpeak.Position;
                                zone.DrawHelpPos.Y -= 85;
                                LightsEndGame.Get().YButton.Animate(dt);
                            }
                        }
                    }

                    if (zone.HelpWithItems)
                    {
                        Prop possibleUseProp;
                        possibleUseProp = MyMap.GetInteractionProp(Position.X, Position.Y, curFacingDirection);
                        // Only a prop named Knife shows the item prompt.
                        if (possibleUseProp != null && possibleUseProp.Name == "Knife")
                        {
                            zone.DrawHelpA = true;
                            zone.DrawHelpPos = possibleUseProp.Position;
                            zone.DrawHelpPos.Y -= 50;
                            LightsEndGame.Get().AButton.NewAnim("Idle");
                            LightsEndGame.Get().AButton.Animate(dt);
                        }
                    }

                    // See if the player is trying to move or not.
                    Vector2 dir = InputManager.GetMovementStick();
                    // Y is flipped so pushing the stick up gives negative Y, matching the D-pad
                    // branch below where up sets Y to -1.
                    Vector2 rotatedDir = new Vector2(dir.X, -dir.Y);
                    // Deadzone: a stick reading of (0.05, 0.08) has squared length 0.0089, which
                    // is below 0.01, so it counts as no input.
                    if ((rotatedDir.X * rotatedDir.X + rotatedDir.Y * rotatedDir.Y) < stickThresholdSqu)
                    {
                        rotatedDir = new Vector2(0, 0);
                    }

                    // The D-pad is read only when the stick is at rest. Up wins over down and left
                    // wins over right when both of a pair are held.
                    if (rotatedDir.X == 0 && rotatedDir.Y == 0)
                    {
                        bool wantsUP = InputManager.CommandPressed(InputManager.InputCommand.MoveUp);
                        bool wantsDOWN = InputManager.CommandPressed(InputManager.InputCommand.MoveDown);
                        bool wantsLEFT = InputManager.CommandPressed(InputManager.InputCommand.MoveLeft);
                        bool wantsRIGHT = InputManager.CommandPressed(InputManager.InputCommand.MoveRight);

                        if (wantsUP || wantsDOWN || wantsLEFT || wantsRIGHT)
                        {
                            // At least one button is pressed.
                            if (wantsUP)
                            {
                                rotatedDir.Y = -1;
                            }
                            else if (wantsDOWN)
                            {
                                rotatedDir.Y = 1;
                            }
                            if (wantsLEFT)
                            {
                                rotatedDir.X = -1;
                            }
                            else if (wantsRIGHT)
                            {
                                rotatedDir.X = 1;
                            }
                            // Normalizing keeps diagonal speed equal to straight speed: up plus
                            // left becomes about (-0.707, -0.707).
                            rotatedDir.Normalize();
                        }
                    }

                    // Now use the requested movement vector to update the character.
                    UpdateMovement(rotatedDir, dt, MyMap, true, true);

                    // Finally, check if the player is in a scene trigger.
                    curTrigger = LightsEndGame.Get().CurZone.ProcessTriggers(this, MyMap.Name, Position, curTrigger);
                }
            }
        }
    }

    /// <summary>
    /// The AI order differs from the player's. Departure is checked first and, while it runs,
    /// nothing else does. Portals are checked before the landing walk-in. Idle frames use collision
    /// but never move the view.
    /// </summary>
    public void UpdateAsAI(float dt)
    {
        // If leaving map, only do departure logic.
        if (leavingMap)
        {
            UpdateLeavingMap(dt);
        }
        else
        {
            if (!leavingMap)
            {
                MyMap.CheckPortals(this);
            }

            // Else if landing, only do stuff with landing.
            if (landing)
            {
                if (UpdateLanding(dt))
                {
                    return;
                }
            }

            // Else if scene, only do scene logic
            if (commands.Count > 0)
            {
                UpdateWithCommands(dt);
            }
            else
            {
                Vector2 noMove = new Vector2(0);
                // A zero move still switches a walking character back to its idle animation once.
                UpdateMovement(noMove, dt, MyMap, false, true);
            }
        }
    }

    /// <summary>
    /// Returns true when finished: either the home position on the home map was reached and the
    /// home behavior applied, or no portal leads toward homeMap, in which case the character stops
    /// where it is. On any other map this returns false every frame while heading for the portal.
    /// </summary>
    public bool UpdateGoHome(float dt)
    {
        // Use procedural logic to move to a specific location on the current map, or to the appropriate portal to get back to the original map.
        if (homeMap == MyMap.Name)
        {
            // Already in the correct map, so use procedural logic.
            if (UpdateMoveToPosition(homePos, dt, 1.0f))
            {
                ApplyHomeBehavior();
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {            
            // The zone's portal search runs once per trip and the result is reused on later
            // frames.
            if (returnHomePortal == null)
            {
                returnHomePortal = LightsEndGame.Get().CurZone.FindPortalToMap(MyMap, homeMap);
            }
            if (returnHomePortal == null)
            {
                // No valid path home.
                return true;
            }

            int collisionHalfX = characterData.Asset.CollisionDimensions.X / 2;
            int collisionHalfY = characterData.Asset.CollisionDimensions.Y / 2;
            Point modifiedDest;
            // Pulls the target back inside the map from the portal's Dest, against the exit
            // direction, by half the collision size plus G.CollisionAvoidanceBuffer plus 8. For
            // example, exiting UP with Dest.Y 40, collision height 20 and that buffer equal to B,
            // the target Y is 40 + 10 + B + 8.
            switch (returnHomePortal.ExitDir)
            {
                case FacingDirection.UP:
                    modifiedDest = returnHomePortal.Dest;
                    modifiedDest.Y += collisionHalfY + G.CollisionAvoidanceBuffer + 8;
                    break;
                case FacingDirection.DOWN:
                    modifiedDest = returnHomePortal.Dest;
                    modifiedDest.Y -= collisionHalfY + G.CollisionAvoidanceBuffer + 8;
                    break;
                case FacingDirection.LEFT:
                    modifiedDest = returnHomePortal.Dest;
                    modifiedDest.X += collisionHalfX + G.CollisionAvoidanceBuffer + 8;
                    break;
                case FacingDirection.RIGHT:
                default:
                    modifiedDest = returnHomePortal.Dest;
                    modifiedDest.X -= collisionHalfX + G.CollisionAvoidanceBuffer + 8;
                    break;
            }
            
            Vector2 moveVec = new Vector2(0);
            const int STOP_BUFFER = 4;
            const int CORRECTION_BUFFER = 50;
            // Once within 4 units of the target on the cross axis and at or past it along the exit
            // axis, the character walks straight out in the exit direction. For UP and DOWN it
            // must also be no more than 50 beyond the target on the far side. For example, exiting
            // UP with target Y 100, any Y from 51 to 103 qualifies. LEFT and RIGHT have no such
            // limit.
            switch (returnHomePortal.ExitDir)
            {
                case FacingDirection.UP:
                    if (Math.Abs(modifiedDest.X - Position.X) < STOP_BUFFER && Position.Y < modifiedDest.Y + STOP_BUFFER && Position.Y > modifiedDest.Y - CORRECTION_BUFFER)
                    {
                        moveVec = new Vector2(0, -1);
                    }
                    break;
                case FacingDirection.DOWN:
                    if (Math.Abs(modifiedDest.X - Position.X) < STOP_BUFFER && Position.Y > modifiedDest.Y - STOP_BUFFER && Position.Y < modifiedDest.Y + CORRECTION_BUFFER)
                    {
                        moveVec = new Vector2(0, 1);
                    }                    
                    break;
                case FacingDirection.LEFT:
                    if (Math.Abs(modifiedDest.Y - Position.Y) < STOP_BUFFER && Position.X < modifiedDest.X + STOP_BUFFER)
                    {
                        moveVec = new Vector2(-1, 0);
                    }        
                    break;
                case FacingDirection.RIGHT:
                    if (Math.Abs(modifiedDest.Y - Position.Y) < STOP_BUFFER && Position.X > modifiedDest.X - STOP_BUFFER)
                    {
                        moveVec = new Vector2(1, 0);
                    }    
                    break;
            }

            // Not lined up yet: step toward the target through the map's pathing, with the same
            // clamp as UpdateMoveToPositionShared so the last step stops on the waypoint instead
            // of overshooting it.
            if (moveVec.X == 0 && moveVec.Y == 0)
            {
                // We haven't reached our destination, so move toward it.
                int w = characterData.Asset.CollisionDimensions.X;
                int h = characterData.Asset.CollisionDimensions.Y;
                Point pos = MyMap.GetPathingMoveDest(this, modifiedDest.X, modifiedDest.Y, w, h);
                
                moveVec = new Vector2(pos.X - Position.X, pos.Y - Position.Y);
                float moveAmount = moveVec.Length();
                float maxMove = GetSpeed() * dt;
                if (moveAmount > 0)
                {
                    moveVec.Normalize();
                }
                if (moveAmount < maxMove)
                {
                    moveVec *= (moveAmount / maxMove);
                }
            }
            // Both the approach and the final walk-out ignore collision and leave the view alone.
            UpdateMovement(moveVec, dt, MyMap, false, false);
            return false;
        }
    }

    /// <summary>
    /// Follows the map's pathing toward the target; see UpdateMoveToPositionShared.
    /// </summary>
    public bool UpdateMoveToPosition(Point toPosition, float dt, float multiplier)
    {
        return UpdateMoveToPositionShared(toPosition, dt, multiplier, true);
    }

    /// <summary>
    /// Moves in a straight line toward the target, without pathing.
    /// </summary>
    public bool UpdateDirectMoveToPosition(Point toPosition, float dt, float multiplier)
    {
        return UpdateMoveToPositionShared(toPosition, dt, multiplier, false);
    }


    /// <summary>
    /// Slides straight toward toPosition with no collision, pathing or walk cycle, keeping the idle
    /// pose for the current facing. It returns false on the frame it moves, even if that step lands
    /// on the target. The next call then finds the position within 0.001 and returns true.
    /// </summary>
    public bool UpdateTranslateToPosition(Point toPosition, float dt, float multiplier)
    {
        const float autosnapThreshold = 0.001f;
        if (toPosition.X - autosnapThreshold <= floatPosition.X && floatPosition.X <= toPosition.X + autosnapThreshold && 
            toPosition.Y - autosnapThreshold <= floatPosition.Y && floatPosition.Y <= toPosition.Y + autosnapThreshold )
        {
            return true;
        }

        Vector2 moveVec = new Vector2(toPosition.X - floatPosition.X, toPosition.Y - floatPosition.Y);

        float moveAmount = moveVec.Length();
        float maxMove = GetSpeed() * multiplier * dt;
        if (moveAmount > 0)
        {
            moveVec.Normalize();
            moveVec *= multiplier;
        }

        // With multiplier 1, speed 240 and dt 0.016, maxMove is 3.84. A remaining distance of 2
        // scales the unit vector by 2 / 3.84, so the step below is exactly 2 and lands on the
        // target. Larger distances move multiplier * speed * dt.
        if (moveAmount < maxMove)
        {
            moveVec *= (moveAmount / maxMove);
        }

        floatPosition += moveVec * GetSpeed() * dt; // No collision; floatPosition and Position are kept in step.
        Position.X = (int)floatPosition.X;
        Position.Y = (int)floatPosition.Y;

        if (Player.PlayerCharacter == this)
        {
            View.UpdateWithCharacterPosition(Position.X, Position.Y);
        }

        // Since we're directly updating the character position, we need to update the animation if the character is idle.
        if (Loaded() && !idle)
        {
            idle = true;
            switch (curFacingDirection)
            {
                case FacingDirection.UP:
                    StartAnim("IdleUp");
                    break;
                case FacingDirection.DOWN:
                    StartAnim("IdleDown");
                    break;
                case FacingDirection.LEFT:
                    StartAnim("IdleLeft");
                    break;
                case FacingDirection.RIGHT:
                    StartAnim("IdleRight");
                    break;
            }
        }
        Animate(dt);

        return false;
    }

    /// <summary>
    /// Shared body of the two move-to helpers. It returns true only once floatPosition is within
    /// 0.01 of the target on both axes; otherwise it takes one clamped step and returns false.
    /// Moves use no collision and centre the view only for the player.
    /// </summary>
    private bool UpdateMoveToPositionShared(Point toPosition, float dt, float multiplier, bool usePathfinding)
    {
        // Check if the character is already approximately at the destination.
        const float autosnapThreshold = 0.01f;
        if (toPosition.X - autosnapThreshold <= floatPosition.X && floatPosition.X <= toPosition.X + autosnapThreshold && 
            toPosition.Y - autosnapThreshold <= floatPosition.Y && floatPosition.Y <= toPosition.Y + autosnapThreshold)
        {
            // commands[1] is the command queued after the running one. If it is a walk, the switch
            // to idle is skipped so the walk cycle carries straight into the next leg without a
            // one-frame idle pose.
            if ( commands.Count < 2 || !(commands[ 1 ] is WalkCommand) )
            {
                Vector2 noMove = new Vector2( 0 );
                UpdateMovement( noMove, dt, MyMap, false, false );
            }
            MyPath = null;
            return true;
        }

        Point dest = toPosition;
        // With pathfinding, dest becomes the next point toward toPosition that the map's pathing
        // reports, which can differ from the final target.
        if (usePathfinding)
        {
            int w = characterData.Asset.CollisionDimensions.X;
            int h = characterData.Asset.CollisionDimensions.Y;
            dest = MyMap.GetPathingMoveDest(this, toPosition.X, toPosition.Y, w, h);
        }

        Vector2 moveVec = new Vector2(dest.X - floatPosition.X, dest.Y - floatPosition.Y);

        float moveAmount = moveVec.Length();
        float maxMove = GetSpeed() * multiplier * dt;
        if (moveAmount > 0)
        {
            moveVec.Normalize();
            moveVec *= multiplier;
        }

        // Same clamp as in UpdateTranslateToPosition, so the final step ends exactly on dest.
        if (moveAmount < maxMove)
        {
            moveVec *= (moveAmount / maxMove);
        }
        UpdateMovement(moveVec, dt, MyMap, this == Player.PlayerCharacter, false);
        return false;
    }

    /// <summary>
    /// Needs at least one queued command; both callers check Count first. A non-terminating command
    /// at the front is dropped as soon as anything follows it, so a looping animation followed by a
    /// walk gives way to the walk. A lone non-terminating command is updated every frame and stays
    /// until another one is queued.
    /// </summary>
    public void UpdateWithCommands(float dt)
    {
        // First, skip leading commands that never terminate while others are waiting.
        Command command = commands[0];
        while (!command.Terminates() && commands.Count > 1)
        {
            commands.RemoveAt(0);
            command = commands[0];
        }
        if (command.Update(this, dt))
        {
            commands.RemoveAt(0);
        }
    }

    /// <summary>
    /// Tells whether the queue will eventually empty on its own. Two or more commands count as true
    /// because UpdateWithCommands drops a leading non-terminating command once others follow it.
    /// </summary>
    public bool CommandsExistAndWillTerminate()
    {
        // If there are MORE than one commands, return true.  Otherwise, if there are one commands,
        // return true if that command does terminate; false otherwise.
        // Otherwise, no commands, so return false.
        if (commands.Count > 1)
        {
            return true;
        }
        else if (commands.Count == 1)
        {
            if (commands[0].Terminates())
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Only records the transition. The walk-out and the map swap happen over later
    /// UpdateLeavingMap calls.
    /// </summary>
    public void BeginLeaveMap(FacingDirection leavingDir, Map landingMap, Point landingPos, FacingDirection landingDir, bool instant)
    {
        leavingMap = true;
        leaveDir = leavingDir;
        landMap = landingMap;
        landPos = landingPos;
        landDir = landingDir;
        instantTransition = instant;
    }

    /// <summary>
    /// Walks in leaveDir without collision until the relevant edge is more than 4 units past the
    /// map boundary. For example, leaving DOWN on a map 480 tall finishes once TopEdgeY exceeds
    /// 483, and leaving UP once BottomEdgeY drops below -4.
    /// </summary>
    void UpdateLeavingMap(float dt)
    {
        bool leavingDone = false;
        switch (leaveDir)
        {
            case FacingDirection.UP:
                if (BottomEdgeY() < 0 - 4)
                {
                    leavingDone = true;
                }
                break;
            case FacingDirection.DOWN:
                if (TopEdgeY() > MyMap.mapData.Asset.Dimensions.Y - 1 + 4)
                {
                    leavingDone = true;
                }
                break;
            case FacingDirection.LEFT:
                if (RightEdgeX() < 0 - 4)
                {
                    leavingDone = true;
                }
                break;
            case FacingDirection.RIGHT:
                if (LeftEdgeX() > MyMap.mapData.Asset.Dimensions.X - 1 + 4)
                {
                    leavingDone = true;
                }
                break;
        }

        // leavingDone is set once the character has fully left the map.
        if (leavingDone || instantTransition)
        {
            // The order matters. AI characters heading home are warped before the player leaves
            // the map. The player is removed from the old map before MyMap changes. landing is set
            // so the following frames walk in from landPos, and the zero move restores idle and
            // centres the view on the new map.
            if (this == Player.PlayerCharacter)
            {
                MyMap.WarpReturningAIHome();
                MyMap.RemoveCharacter(this);
                MyMap = landMap;
                landMap.AddCharacter(this);
                SetPosition(landPos.X, landPos.Y);
                leavingMap = false;
                landing = true;
                Vector2 noMove = new Vector2(0);
                UpdateMovement(noMove, dt, MyMap, true, false);
                MyMap.Update(0); // hack.
            }
            else
            {          
                // Non-player characters do not follow the portal; they are sent straight to their
                // home map and position.
                WarpMeHome();
            }
        }
        else
        {
            Vector2 moveVec = new Vector2(0);

            switch (leaveDir)
            {
                case FacingDirection.UP:
                    moveVec = new Vector2(0, -1);
                    break;
                case FacingDirection.DOWN:
                    moveVec = new Vector2(0, 1);
                    break;
                case FacingDirection.LEFT:
                    moveVec = new Vector2(-1, 0);
                    break;
                case FacingDirection.RIGHT:
                    moveVec = new Vector2(1, 0);
                    break;
            }

            UpdateMovement(moveVec, dt, MyMap, false, false);
        }
    }

    /// <summary>
    /// If the zone does not return the character, leavingMap stays true and the exit condition
    /// still holds, so UpdateLeavingMap calls this again on the next frame.
    /// </summary>
    public void WarpMeHome()
    {
        if (!LightsEndGame.Get().CurZone.ReturnCharacterToHomeMap(this, MyMap, homeMap))
        {
            return;
        }
        leavingMap = false;
        SetPosition(homePos.X, homePos.Y);
        ApplyHomeBehavior();
    }

    /// <summary>
    /// Returns true while still walking in and false once finished. It finishes when the edge is
    /// more than 4 units inside the entered border; for example, landing UP on a map 480 tall ends
    /// once BottomEdgeY is below 475. An instant transition finishes at once.
    /// </summary>
    bool UpdateLanding(float dt)
    {
        bool landingDone = false;
        switch (landDir)
        {
            case FacingDirection.UP:
                if (BottomEdgeY() < MyMap.mapData.Asset.Dimensions.Y - 1 - 4)
                {
                    landingDone = true;
                }
                break;
            case FacingDirection.DOWN:
                if (TopEdgeY() > 0 + 4)
                {
                    landingDone = true;
                }
                break;
            case FacingDirection.LEFT:
                if (RightEdgeX() < MyMap.mapData.Asset.Dimensions.X - 1 - 4)
                {
                    landingDone = true;
                }
                break;
            case FacingDirection.RIGHT:
                if (LeftEdgeX() > 0 + 4)
                {
                    landingDone = true;
                }
                break;
        }

        // landingDone is set once the character has fully entered the map.
        if (landingDone || instantTransition)
        {
            landing = false;
            return false;
        }

        Vector2 moveVec = new Vector2(0);
        switch(landDir)
        {
            case FacingDirection.UP:
                moveVec = new Vector2(0, -1);
                break;
            case FacingDirection.DOWN:
                moveVec = new Vector2(0, 1);
                break;
            case FacingDirection.LEFT:
                moveVec = new Vector2(-1, 0);
                break;
            case FacingDirection.RIGHT:
                moveVec = new Vector2(1, 0);
                break;
        }

        // Only the player's walk-in moves the view.
        bool isPlayer = (this == Player.PlayerCharacter);

        UpdateMovement(moveVec, dt, MyMap, isPlayer, false);
        return true;
    }

    /// <summary>
    /// The one place where movement is applied. moveVec gives direction and speed fraction, and its
    /// length also sets the animation rate. A non-zero move updates the position and picks a walk
    /// animation. A zero move resets the sidestep memory and switches to idle once.
    /// </summary>
    public void UpdateMovement( Vector2 moveVec, float dt, Map map, bool centerView, bool useCollision )
    {

        if( moveVec.X != 0 || moveVec.Y != 0 )
        {


            Vector2 proposedNewPosition = floatPosition + moveVec * GetSpeed() * dt;
            if (useCollision)
            {
                Vector2 oldFloatPosition = new Vector2(floatPosition.X, floatPosition.Y);
                // With collision on, Collide may return the start unchanged. A half step and then
                // a quarter step are tried next, so a gap that the full step would overshoot can
                // still be entered.
                floatPosition = Collide(floatPosition, proposedNewPosition, rotFixData, map);
                if (floatPosition == oldFloatPosition)
                {
                    // See if half actually gets us somewhere.
                    proposedNewPosition = oldFloatPosition + moveVec * GetSpeed() * 0.5f * dt;
                    floatPosition = Collide(floatPosition, proposedNewPosition, rotFixData, map);

                    // Oh well,  try quarter.
                    if (floatPosition == oldFloatPosition)
                    {
                        proposedNewPosition = floatPosition + moveVec * GetSpeed() * 0.25f * dt;
                        floatPosition = Collide(floatPosition, proposedNewPosition, rotFixData, map);
                    }
                }
            }
            else
            {
                floatPosition = proposedNewPosition;
            }
            // Casting to int truncates toward zero, so 10.9 becomes 10 and -0.5 becomes 0.
            Position.X = (int)floatPosition.X;
            Position.Y = (int)floatPosition.Y;
            // Update the current animation, if need be.
            if (Loaded())
            {
                Vector2 normMoveVec = moveVec;
                normMoveVec.Normalize();
                if (idle)
                {
                    // If the player is NOT moving, then just choose a good orientation based on the direction of the vector.
                    idle = false;
                    // Starting from rest, a horizontal walk is chosen when the absolute X of the
                    // normalized move exceeds G.Sqrt2 / 2. Otherwise negative Y means up and
                    // anything else means down.
                    if (normMoveVec.X > G.Sqrt2 / 2)
                    {
                        StartAnim("WalkRight");
                        curFacingDirection = FacingDirection.RIGHT;
                    }
                    else if (normMoveVec.X < -G.Sqrt2 / 2)
                    {
                        StartAnim("WalkLeft");
                        curFacingDirection = FacingDirection.LEFT;
                    }
                    else if (normMoveVec.Y < 0)
                    {
                        StartAnim("WalkUp");
                        curFacingDirection = FacingDirection.UP;
                    }
                    else
                    {
                        StartAnim("WalkDown");
                        curFacingDirection = FacingDirection.DOWN;
                    }
                }
                else
                {
                    // If the player IS moving, then start anims in a way that continues a moving animation.  That is,
                    // take into consideration whether the player was previously heading horizontally or vertically and
                    // more generously consider
                    //
                    // "the same".
                    bool wantsUp = false;
                    bool wantsDown = false;
                    bool wantsRight = false;
                    bool wantsLeft = false;

                    // While walking, the current facing is kept unless the move turns clearly. A
                    // component against the facing beyond G.Sqrt2 / 2 flips to the opposite
                    // direction. A sideways component beyond G.Sqrt2 / 2 plus 0.1 turns to that
                    // side, and so does a move that is partly backward and partly sideways. A
                    // slight diagonal therefore keeps the current walk animation instead of
                    // flickering.
                    float threshold = (G.Sqrt2 / 2) + stickThreshold;
                    switch (curFacingDirection)
                    {
                        case FacingDirection.UP:
                            if (normMoveVec.Y > G.Sqrt2 / 2)
                            {
                                wantsDown = true;
                            }
                            else if (normMoveVec.X < -threshold)
                            {
                                wantsLeft = true;
                            }
                            else if (normMoveVec.Y > 0 && normMoveVec.X < 0)
                            {
                                wantsLeft = true;
                            }
                            else if (normMoveVec.X > threshold)
                            {
                                wantsRight = true;
                            }
                            else if (normMoveVec.Y > 0 && normMoveVec.X > 0)
                            {
                                wantsRight = true;
                            } 
                            break;
                        case FacingDirection.DOWN:
                            if (normMoveVec.Y < -G.Sqrt2 / 2)
                            {
                                wantsUp = true;
                            }
                            else if (normMoveVec.X < -threshold)
                            {
                                wantsLeft = true;
                            }
                            else if (normMoveVec.Y < 0 && normMoveVec.X < 0)
                            {
                                wantsLeft = true;
                            }
                            else if (normMoveVec.X > threshold)
                            {
                                wantsRight = true;
                            }
                            else if (normMoveVec.Y < 0 && normMoveVec.X > 0)
                            {
                                wantsRight = true;
                            }
                            break;
                        case FacingDirection.LEFT:
                            if (normMoveVec.X > G.Sqrt2 / 2)
                            {
                                wantsRight = true;
                            }
                            else if (normMoveVec.Y > threshold)
                            {
                                wantsDown = true;
                            }
                            else if (normMoveVec.X > 0 && normMoveVec.Y > 0)
                            {
                                wantsDown = true;
                            }
                            else if (normMoveVec.Y < -threshold)
                            {
                                wantsUp = true;
                            }
                            else if (normMoveVec.X > 0 && normMoveVec.Y < 0)
                            {
                                wantsUp = true;
                            }
                            break;
                        case FacingDirection.RIGHT:
                            if (normMoveVec.X < -G.Sqrt2 / 2)
                            {
                                wantsLeft = true;
                            }
                            else if (normMoveVec.Y > threshold)
                            {
                                wantsDown = true;
                            }
                            else if (normMoveVec.X < 0 && normMoveVec.Y > 0)
                            {
                                wantsDown = true;
                            }
                            else if (normMoveVec.Y < -threshold)
                            {
                                wantsUp = true;
                            }
                            else if (normMoveVec.X < 0 && normMoveVec.Y < 0)
                            {
                                wantsUp = true;
                            }
                            break;
                    }

                    if (wantsUp)
                    {
                        StartAnim("WalkUp");
                        curFacingDirection = FacingDirection.UP;
                    }
                    else if (wantsDown)
                    {
                        StartAnim("WalkDown");
                        curFacingDirection = FacingDirection.DOWN;
                    }
                    else if (wantsRight)
                    {
                        StartAnim("WalkRight");
                        curFacingDirection = FacingDirection.RIGHT;
                    }
                    else if (wantsLeft)
                    {
                        StartAnim("WalkLeft");
                        curFacingDirection = FacingDirection.LEFT;
                    }
                }
            }
        }
        else
        {
            // With the memory cleared, the next blocked move may sidestep to either side.
            rotFixData.Status = JustFixedColWithRotStatus.NO;
            if (Loaded() && !idle)
            {
                idle = true;
                switch (curFacingDirection)
                {
                    case FacingDirection.UP:
                        StartAnim("IdleUp");
                        break;
                    case FacingDirection.DOWN:
                        StartAnim("IdleDown");
                        break;
                    case FacingDirection.LEFT:
                        StartAnim("IdleLeft");
                        break;
                    case FacingDirection.RIGHT:
                        StartAnim("IdleRight");
                        break;
                }
            }
        }

        // The view follows only when the caller asks for it and no WhiteFlame is active.
        if (centerView && !WhiteFlame.Active())
        {
            View.UpdateWithCharacterPosition(Position.X, Position.Y);
        }

        // Animation time scales with the move length. A zero move passes 0, and a step scaled down
        // to stop on a target advances the animation by less.
        Animate(dt * moveVec.Length());
    }

    /// <summary>
    /// Samples only the outline of the box. It checks every pixel of the top and bottom rows, and
    /// the left and right columns on every second inner row starting at 2; the row step of height
    /// minus 1 makes j take just the first and last rows. Each blocked sample subtracts its offset
    /// from the box centre, so Normal points away from the blockage. For example, a 20x10 box with
    /// offset (10, 5) blocked only at i 19, j 9 gives -(9, 4), which normalizes to about (-0.91,
    /// -0.40).
    /// </summary>
    private CollisionInfo GetCollisionInfo( Vector2 pos, Map map, Point collisionDimensions, Point collisionOffset, bool ignoreCharacters ) 
    {
        int x = (int)pos.X;
        int y = (int)pos.Y;

        CollisionInfo ret = new CollisionInfo();

        for (int i = 0; i < collisionDimensions.X; i++)
        {
            // Top/Bottom 'row'
            for (int j = 0; j <= collisionDimensions.Y - 1; j += collisionDimensions.Y - 1)
            {
                // Figure out if a collision happened at this point.
                int xtest = x - collisionOffset.X + i;
                int ytest = y - collisionOffset.Y + j;

                bool isChar;
                if (!map.IsPixelPassable(xtest, ytest, this, ignoreCharacters, out isChar))
                {
                    if ( isChar )
                    {
                        ret.HitCharacter = true;
                    }
                    ret.Collided = true;
                    ret.Normal -= new Vector2(i - collisionOffset.X, j - collisionOffset.Y);
                }
            }
        }

        // Inner rows, every second one.
        for (int j = 2; j < collisionDimensions.Y - 2; j += 2)
        {
            // Left/right 'row'
            for (int i = 0; i <= collisionDimensions.X - 1; i += collisionDimensions.X - 1)
            {
                // Figure out if a collision happened at this point.
                int xtest = x - collisionOffset.X + i;
                int ytest = y - collisionOffset.Y + j;

                bool isChar;
                if (!map.IsPixelPassable(xtest, ytest, this, ignoreCharacters, out isChar))
                {
                    if ( isChar )
                    {
                        ret.HitCharacter = true;
                    }
                    ret.Collided = true;
                    ret.Normal -= new Vector2(i - collisionOffset.X, j - collisionOffset.Y);
                }
            }
        }

        // Normal is normalized only when non-zero, because normalizing a zero vector would divide
        // by zero.
        if (ret.Normal.X != 0 || ret.Normal.Y != 0)
        {
            ret.Normal.Normalize();
        }

        return ret;
    }

    // JustFixedRot is a silly hack to get around a little bit of cyclic non-monotonic weirdness.
    // See comment below.
    private Vector2 Collide( Vector2 start, Vector2 desiredEnd, JustFixedColWithRot rotFixData, Map map )
    {
        // Decides where this step from start toward desiredEnd may end. A free move, or one that
        // starts already overlapping scenery, returns desiredEnd. A blocked move tries, in order,
        // sliding along the surface, a quarter-turn sidestep, or staying at start. rotFixData
        // carries the last sidestep side between calls.
        if( start == desiredEnd )
        {
            rotFixData.Status = JustFixedColWithRotStatus.NO;
            return desiredEnd;
        }

        // Without the definition there is no collision size, so the move passes unchecked.
        if (!Loaded())
        {
            rotFixData.Status = JustFixedColWithRotStatus.NO;
            return desiredEnd;
        }

        try
        {
            bool ignoreCharacters = false;
            // Check if we're IN a collision.
            CollisionInfo info = GetCollisionInfo( start, map, CollisionDimensions, CollisionOffset, ignoreCharacters );

            // If the box already overlaps something, characters are ignored for the rest of this
            // call. If it still overlaps scenery, the move is allowed so the character can get
            // free instead of staying pinned.
            if (info.Collided)
            {
                ignoreCharacters = true;
                info = GetCollisionInfo(start, map, CollisionDimensions, CollisionOffset, ignoreCharacters);
                if (info.Collided)
                {
                    rotFixData.Status = JustFixedColWithRotStatus.NO;
                    return desiredEnd;
                }
            }
            
            // We're not in one, so see if the new position would collide with something.
            // If it doesn't, just return the desired position.

            info = GetCollisionInfo(desiredEnd, map, CollisionDimensions, CollisionOffset, ignoreCharacters);
            if (!info.Collided)
            {
                rotFixData.Status = JustFixedColWithRotStatus.NO;
                return desiredEnd;
            }

            // We failed the last test, so we're not at the desired end, we're not in a collision at the current position, but the desiredEnd collides..
            // Hack! -- if we hit a character, force the path to only go 30% of the way towards the desired end.
            Vector2 hack;
            // A step of (10, 0) into a character becomes (3, 0) before the blocked-move handling
            // below.
            if (info.HitCharacter)
            {
                hack = desiredEnd - start;
                hack *= 0.3f;
                desiredEnd = start + hack;
            }


            // Originally, we'd start at desiredEnd, and move in step until we were colliding a little bit after we hit something.
            // This didn't really work, because once we _started_ colliding, we cannot reverse out!  So, we would find the first
            // collision point and bail.
            //
            // We now assume that we are leaving a collision after we collide with some step along the path from start to
            // desiredEnd, and make additional attempts to move out past that initial collision, up to some maximum movement.
            //
            // This should make cleanly backing away from a weird spot always possible.
            //
            // Fun note - we can't move _exactly_ along the normal of the colliding body, because if we are moving in the exact opposite direction,
            // the collision detection will say that we can actually go through it!
            float originalMoveLength = (desiredEnd - start).Length();
            float moveAmount = originalMoveLength;
            Vector2 moveDir = (desiredEnd - start);
            Vector2 moveDirNorm = moveDir;
            moveDirNorm.Normalize();
            // Every pass returns except when the normal is zero. In that case the probe is pulled
            // one unit back from desiredEnd toward start and sampled again. If the probe shrinks
            // to zero length, the final return keeps the character at start.
            while (moveAmount > 0)
            {
                if (info.Normal.X == 0 && info.Normal.Y == 0)
                {
                    // Need this to avoid getting 'stuck' in collisions due to numerical error, and silly case check below.
                    moveAmount -= 1.0f;
                    info = GetCollisionInfo(start + moveDirNorm * moveAmount, map, CollisionDimensions, CollisionOffset, ignoreCharacters);
                    continue;
                }

                // Try 'sliding' down collision surface.
                Vector2 colNormal = info.Normal;
                Vector2 desiredMoveDir = moveDir;
                
                // if the collision normal and the movedirection point in opposite directions in either axis,
                // zero the move dir in that axis.
                if (colNormal.X < 0 && desiredMoveDir.X > 0)
                {
                    desiredMoveDir.X = 0;
                }
                if (colNormal.X > 0 && desiredMoveDir.X < 0)
                {
                    desiredMoveDir.X = 0;
                }
                if (colNormal.Y > 0 && desiredMoveDir.Y < 0)
                {
                    desiredMoveDir.Y = 0;
                }
                if (colNormal.Y < 0 && desiredMoveDir.Y > 0)
                {
                    desiredMoveDir.Y = 0;
                }
                if (desiredMoveDir.X != 0 || desiredMoveDir.Y != 0)
                {                    
                    desiredMoveDir.Normalize();
                    desiredMoveDir *= originalMoveLength;

                    Vector2 slidePos = start + desiredMoveDir;
                    info = GetCollisionInfo(slidePos, map, CollisionDimensions, CollisionOffset, ignoreCharacters);
                    if (!info.Collided)
                    {
                        rotFixData.Status = JustFixedColWithRotStatus.NO;
                        return slidePos;
                    }
                }

                // A dot product below -0.999 means the move points almost exactly into the
                // surface, within about 2.6 degrees, so sliding had nothing left to work with.
                if (Vector2.Dot(moveDirNorm, colNormal) < -0.999f)
                {
                    // If we are moving directly into a collision (even taking into account sliding above), we might be dealing with 
                    // a one-pixel thick collision so see if a shorter bounding box could navigate it.
                    const int new_h = 15;
                    // Only boxes shorter than 15 get a retry. The retry samples a box 15 high with
                    // the same width at the probe point. A taller box, or a retry that still faces
                    // head-on, keeps the character at start.
                    if (CollisionDimensions.Y >= new_h)
                    {
                        return start;
                    }

                    Point backupUpDims = new Point(CollisionDimensions.X, new_h);
                    Point backupUpOffset = new Point(backupUpDims.X / 2, new_h / 2);
                    info = GetCollisionInfo(start + moveDirNorm * moveAmount, map, backupUpDims, backupUpOffset, ignoreCharacters);
                    colNormal = info.Normal;
                    if (Vector2.Dot(moveDirNorm, colNormal) < -0.999f)
                    {
                        return start;
                    }
                }


               
                // normPer is the normal turned a quarter turn: normal (0, -1) gives (1, 0).
                Vector2 normPer = new Vector2(-colNormal.Y, colNormal.X);

                // wantPosNormPer is true when the move leans toward normPer. mult is then -1,
                // which decides which way the move is rotated below.
                bool wantPosNormPer = Vector2.Dot(normPer, moveDirNorm) > 0;
                

                // Select a move amount further away from the collision:
                float mult = wantPosNormPer ? -1 : 1;

                // normPer (not normal) is the 'right' vector (there's precisely one normal, and basically one 'side' to
                // consistently make decisions with like this; the other vector is just normal*(-1)).  Given this, we know which side of the
                // collision we need to go to.
                if( wantPosNormPer && rotFixData.Status == JustFixedColWithRotStatus.YES_RIGHT )
                {
                    // Whatever, no rotfix.  Return start.
                    return start;
                }
                // Together with the check above, this stops sidesteps from alternating. After a
                // sidestep that set YES_RIGHT, a frame wanting the other side stays put, and
                // likewise after YES_LEFT. This holds until a zero move or another outcome resets
                // the status to NO.
                if( !wantPosNormPer && rotFixData.Status == JustFixedColWithRotStatus.YES_LEFT )
                {
                    // Whatever, no rotfix.  Return start.
                    return start;
                }


                // Moving along the normal vector works well, aside from the cycle problem.

                // Rotate the move direction a quarter turn towards the chosen side.
                Vector2 rotMoveDir;
                // Turns moveDir a quarter turn and keeps its full length. mult 1 gives (-y, x) and
                // mult -1 gives (y, -x), so (4, 0) becomes (0, 4) or (0, -4).
                rotMoveDir.X = moveDir.X * 0 - moveDir.Y * mult * 1;
                rotMoveDir.Y = moveDir.Y * 0 + moveDir.X * mult * 1;

                Vector2 rotBackPos = start + rotMoveDir;
                info = GetCollisionInfo(rotBackPos, map, CollisionDimensions, CollisionOffset, ignoreCharacters);
                if (!info.Collided)
                {
                    // Records the side taken, so the guard above refuses the opposite sidestep on
                    // the next blocked frame.
                    rotFixData.Status = wantPosNormPer ? JustFixedColWithRotStatus.YES_LEFT : JustFixedColWithRotStatus.YES_RIGHT;                   
                    return rotBackPos;
                }

                // Neither sliding nor the sidestep found free space, so the character stays put
                // and the next attempt may choose either side.
                rotFixData.Status = JustFixedColWithRotStatus.NO;
                return start;
            }
            // Pulled back all the way with no direction found: the character stays put.
            return start;
        }
        catch (Map.CollisionAssetNotLoaded)
        {
            // just assume we're not close enough and do nothing.
        }

        // Reached only after CollisionAssetNotLoaded, so the move goes through without any
        // collision check.
        return desiredEnd;
    }
}
}
