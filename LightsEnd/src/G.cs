using System;

namespace LightsEnd
{
    /// <summary>
    /// Static holder for game-wide settings, the zone list and shared constants. It has no instance
    /// state, so the constructor does nothing.
    /// </summary>
    class G
    {
        public G()
        {
        }

        /// <summary>
        /// Which zone should the game start at after the title screen.  1 == first playable zone
        /// </summary>
        public static int StartZone = 1;

        /// <summary>
        /// Whether loading screens are shown during zone transitions.
        /// </summary>
        public static bool LoadingScreens = true;

        /// <summary>
        /// Whether the FPS counter is shown.
        /// </summary>
        public static bool ShowFPS = false;

        /// <summary>
        /// Whether the files being loaded during loading screens are displayed.
        /// </summary>
        public static bool ShowLoadingFiles = false;

        /// <summary>
        /// Whether zone transitions are automatic or require user input.
        /// </summary>
        public static bool AutomaticallyLoad = false;

        /// <summary>
        /// Whether to draw the safe area overlay on top of the game.
        /// </summary>
        public static bool DrawSafeAreaOverlay = false;

        /// <summary>
        /// Whether to enable semi-cheat keys like warping between zones, skipping rows of gods, etc.
        /// </summary>
        public static bool EnableDebugFeatures = false;

        /// <summary>
        /// Whether to allow the user to save / load data on the PC platform.
        /// </summary>
        public static bool PCSaveLoad = true;

        /// <summary>
        /// Whether to enable the sound effects and music.
        /// </summary>
        public static bool EnableSound = true;

        /// <summary>
        /// Whether to force the game to be played in trial mode.
        /// </summary>
        public static bool ForceTrialMode = false;

        /// <summary>
        /// Whether or not to show the wares in the Thorware store that actually cost money.
        /// </summary>
        public static bool SkipThorware = false;

        /// <summary>
        /// Whether or not to leave security unlocked in pc mode.
        /// </summary>
        public static bool PCSecurity = true;

        /// <summary>
        /// Zone names in play order. Index 0 is the character test zone, so StartZone = 1 selects
        /// "01_Intro" and StartZone = 0 selects the test zone. Inserting or removing an entry
        /// shifts every later index, including what StartZone points at.
        /// </summary>
        public static string[] ZoneNames = new[] {
            "_CharacterTest",
            "01_Intro",
            "02_CrystalLectured",
            "03_FindTheBook",
            "04_WitchDance1",
            "05_Abducted",
            "06_PrisonCamp",
            "07_WitchDance2",
            "08_RichesStolen",
            "09_MeetPoompop",
            "10_WelcomeToOasis",
            "11_RideToExile",
            "12_WelcomeToExile",
            "13_ExileRecruitment",
            "14_ReturnToOasis",
            "15_WelcomeToSol",
            "16_RideToRedGrove",
            "17_WelcomeToRedGrove",
            "18_ReturnToSol",
            "19_WelcomeToSanctuary",
            "20_WarPlans",
            "21_Battle",
            "22_ReturnToSanctuary",
            "23_DarkSol",
            "24_LightsEnd",
            "25_Resolution",
        };

        /// <summary>
        /// Shared constant Sqrt2.
        /// </summary>
        public static float Sqrt2 = (float)Math.Sqrt(2);

        /// <summary>
        /// Shared constant Sqrt3.
        /// </summary>
        public static float Sqrt3 = (float)Math.Sqrt(3);
        
        /// <summary>
        /// Game screen resolution.
        /// </summary>
        public static int ScreenWidth = 1280;

        /// <summary>
        /// Game screen resolution.
        /// </summary>
        public static int ScreenHeight = 720;

        /// <summary>
        /// The dimensions of the map texture to use.
        /// </summary>
        public static int MapTextureSize = 512;

        /// <summary>
        /// The distance within which one NPC will move out of the way when another attempts to walk on the tile where the first is standing.
        /// </summary>
        public static int CollisionAvoidanceBuffer = 12;

        /// <summary>
        /// controls a bunch of stuff for xbox achievements.
        /// </summary>
        public static bool IsXbox = true;

        /// <summary>
        /// Controls whether or not the game automatically loads a save file and skips auto-loads. 
        /// </summary>
        public static bool AutoLoad = false;

        /// <summary>
        /// Globally available random number generator.
        /// </summary>
        public static Random Rand = new Random();

        /// <summary>
        /// Global flag read elsewhere. Nothing in this file reads it.
        /// </summary>
        public static bool PasswordProtect = false;

        /// <summary>
        /// Whether the splash screen moves on to the title as soon as the menu assets are ready,
        /// without holding for its 2 seconds.
        /// </summary>
        public static bool SkipSysabex = false;
    }
}
