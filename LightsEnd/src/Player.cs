namespace LightsEnd
{
    /// <summary>
    /// Keeps track of which character is under player control.
    /// </summary>
    public class Player
    {
        public Player()
        {
        }

        /// <summary>
        /// The character the player is currently playing.
        /// </summary>
        private static Character playerCharacter;

        /// <summary>
        /// The player character.
        /// When setting the character, the previous character is sent home.
        /// </summary>
        public static Character PlayerCharacter
        {
            get { return Player.playerCharacter; }
            // The old character is sent home before the new one is stored, so only one character
            // stays under control. Clearing the new character's MyPath removes any path it was
            // following before it was taken over.
            set
            {
                Character newChar = value;
                if (Player.playerCharacter != null)
                {
                    Player.playerCharacter.IssueGoHomeCommand();
                }
                Player.playerCharacter = newChar;
                newChar.MyPath = null;
            }
        }
    }
}
