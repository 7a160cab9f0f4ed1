using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Content = Microsoft.Xna.Framework.Content;
using Xna = Microsoft.Xna.Framework;

using LightsEndData;

namespace LightsEnd
{
    /// <summary>
    /// A sprite drawn from one frame grid of a shared texture. It loads lazily: Loaded() is polled
    /// until its data arrives, and only then is the first animation started.
    /// </summary>
    public class Animatable
    {
        public AssetData<AnimatableData> animatableData;
        protected AssetData<Texture2D> texture;
        private bool loaded;

        private string animOnLoad;

        private AnimData curAnim;
        private int curFrameIndex;
        private float timeSpentOnCurFrame;

        public Point Position = new Point( 0, 0 );
        public float Flash;
        public float WhiteAlpha = -1.0f;
        public bool DrawInScreenCoords = false;
        protected bool Looping;
        private bool done;

        public Animatable( string animatableName, string animName )
        {
            Init( animatableName, animName );
        }

        public Animatable()
        {}

        public void Init( string animatableName, string animName )
        {
            // The cache hands back the same entry for the same name, so its Asset may still be
            // null here. Loaded() checks for that before anything is read from it.
            animatableData = AssetManager.LoadAnimatable( animatableName );
            animOnLoad = animName;
        }

        /// <summary>
        /// Returns false until the animatable data is present. The first time it returns true, it
        /// requests the texture and starts animOnLoad, and after that it always returns true.
        /// Presentable() is the check that also waits for the texture itself.
        /// </summary>
        public virtual bool Loaded()
        {
            if ( loaded )
                return true;

            if ( animatableData == null || animatableData.Asset == null )
                return false;

            // Only this one texture goes through the urgent path, and every other texture is
            // requested normally.
            if ( animatableData.Asset.TextureName == "Animations/AFlame/Sprite" )
                texture = AssetManager.LoadTextureUrgent( animatableData.Asset.TextureName ); // This is really damn expensive otherwise because of that shit-flame decal map.
            else
                texture = AssetManager.LoadTexture( animatableData.Asset.TextureName );

            loaded = true;

            // This runs only after loaded is set, because StartAnim throws when loaded is false.
            // An unknown animOnLoad name makes this first poll throw.
            StartAnim( animOnLoad );

            return true;
        }

        public virtual bool Presentable()
        {
            if ( !Loaded() )
                return false;

            return ( texture.Asset != null );
        }

        /// <summary>
        /// Requires Loaded() to have returned true. It throws if no animation in the set has
        /// exactly this name. The animation always restarts from frame 0, even when it is the one
        /// already playing.
        /// </summary>
        public void StartAnim( string name, bool looping )
        {
            if ( !loaded )
            {
                throw new Exception( "Animatable started without having finished loading." );
            }

            curAnim = animatableData.Asset.Anims.Find( animData => animData.Name == name );
            if ( curAnim == null )
            {
                throw new Exception( "Anim name not found." );
            }

            Looping = looping;
            done = false;
            curFrameIndex = 0;
            timeSpentOnCurFrame = 0.0f;
        }

        public void StartAnim( string name )
        {
            StartAnim( name, true );
        }

        /// <summary>
        /// Needs an animation already started (curAnim non-null). Use this for animations that
        /// should keep their place when asked for again, and StartAnim for a forced restart.
        /// </summary>
        public void NewAnim( string name )
        {
            // Don't start the anim if it's already going.
            if ( curAnim.Name == name )
                return;

            StartAnim( name );
        }
        
        /// <summary>
        /// A looping animation never reports done.
        /// </summary>
        public bool CurrentAnimationDone()
        {
            return !Looping && done;
        }

        /// <summary>
        /// Advances at most one frame per call, and the leftover time carries over. With 0.1 s
        /// frames and dt = 0.25, one call moves one frame and keeps 0.15, so the next call advances
        /// again.
        /// </summary>
        public void Animate( float dt )
        {
            if ( !Loaded() )
                return;

            timeSpentOnCurFrame += dt;
            FrameData curFrame = curAnim.Frames[ curFrameIndex ];

            if ( timeSpentOnCurFrame >= curFrame.Duration )
            {
                timeSpentOnCurFrame -= curFrame.Duration;
                curFrameIndex++;

                if ( curFrameIndex >= curAnim.Frames.Count )
                {
                    if ( Looping )
                    {
                        curFrameIndex = 0;
                    }
                    else
                    {
                        done = true;
                        // A finished non-looping animation stays on its last frame instead of
                        // indexing past the end.
                        curFrameIndex--;
                    }
                }
            }
        }

        /// <summary>
        /// The spriteBatch must already be begun. After the flash or white paths it is begun again
        /// with default settings, so any state the caller began it with does not carry past this
        /// sprite.
        /// </summary>
        public void Draw( SpriteBatch spriteBatch )
        {
            if ( curAnim == null )
                return;

            if ( texture == null || texture.Asset == null )
                return;

            FrameData curFrame = curAnim.Frames[ curFrameIndex ];

            Point texLoc = curFrame.TextureLoc;
            int w = animatableData.Asset.FrameDimensions.X;
            int h = animatableData.Asset.FrameDimensions.Y;

            Point drawOffset = animatableData.Asset.DrawOffset;

            // The pivot is mirrored inside the frame. With w = 32 and an offset of 10, the flipped
            // offset is 32 - 10 - 1 = 21.
            if ( curFrame.Flip )
                drawOffset.X = w - drawOffset.X - 1;

            Rectangle sourceRect;

            if ( !curFrame.Flip )
                sourceRect = new Rectangle( texLoc.X * w, texLoc.Y * h, w, h );
            else
                sourceRect = new Rectangle( ( 1 + texLoc.X ) * w, texLoc.Y * h, -w, h );

            Zone curZone = LightsEndGame.Get().CurZone;
            Point viewPosition = View.Position;

            Rectangle destRect;
            // Screen-space sprites ignore both the view scroll and the zone's earthquake shake.
            if ( DrawInScreenCoords )
                destRect = new Rectangle( Position.X - drawOffset.X, Position.Y - drawOffset.Y, w, h );
            else
                destRect = new Rectangle( Position.X - drawOffset.X - viewPosition.X + (int) curZone.EarthquakeOffset.X,
                                          Position.Y - drawOffset.Y - viewPosition.Y + (int) curZone.EarthquakeOffset.Y, w, h );

            LightsEndGame game = LightsEndGame.Get();
            // Flash takes precedence over WhiteAlpha. Either effect is skipped, and the plain draw
            // used, while its asset has not loaded yet.
            if ( Flash > 0 && game.FlashEffect.Asset != null )
            {
                // The batch is restarted so the effect pass applies to this one sprite only. The
                // pass is wrapped around the draw, and the Immediate batch draws the sprite while
                // the pass is active.
                spriteBatch.End();
                spriteBatch.Begin( SpriteBlendMode.AlphaBlend, SpriteSortMode.Immediate, SaveStateMode.None );

                // Flash values outside 0..1 are clamped. Any value above 0 turns the effect on.
                float flashAmount = Math.Min( 1.0f, Math.Max( 0.0f, Flash ) );

                Effect e = game.FlashEffect.Asset;
                e.Begin();
                e.Parameters[ "flash" ].SetValue( flashAmount );

                e.CurrentTechnique.Passes[ 0 ].Begin();
                spriteBatch.Draw( texture.Asset, destRect, sourceRect, Color.White );
                e.CurrentTechnique.Passes[ 0 ].End();

                e.End();

                spriteBatch.End();
                spriteBatch.Begin();
            }
            else if ( WhiteAlpha >= 0.0f && game.WhiteAlphaEffect.Asset != null )
            {
                spriteBatch.End();
                spriteBatch.Begin( SpriteBlendMode.AlphaBlend, SpriteSortMode.Immediate, SaveStateMode.None );

                float whiteAlpha = Math.Min( 1.0f, Math.Max( 0.0f, WhiteAlpha ) );

                Effect e = game.WhiteAlphaEffect.Asset;
                e.Begin();
                e.Parameters[ "alpha" ].SetValue( whiteAlpha );

                e.CurrentTechnique.Passes[ 0 ].Begin();
                spriteBatch.Draw( texture.Asset, destRect, sourceRect, Color.White );
                e.CurrentTechnique.Passes[ 0 ].End();

                e.End();

                spriteBatch.End();
                spriteBatch.Begin();
            }
            else
            {
                spriteBatch.Draw( texture.Asset, destRect, sourceRect, Color.White );
            }
            
        }
    }

    /// <summary>
    /// A scene object placed from a zone entry and owned by one map at a time. It loads in two
    /// stages: first its prop definition, then the animation set named by that definition's folder.
    /// </summary>
    public class Prop : Animatable
    {
        AssetData< PropData > propData;
        public Map MyMap;

        public ZonePropEntryData ZoneEntryData;
        
        public string Name
        {
            get { return ZoneEntryData.Name; }
        }

        public Point CollisionDimensions
        {
            get { return propData.Asset.CollisionDimensions; }
        }

        public Point CollisionOffset;

        public bool Sticky;

        /// <summary>
        /// This shadows the base class's own flag. It records that Init has already been called, so
        /// Init runs once and later calls only poll base.Loaded().
        /// </summary>
        bool loaded; // animatable.Loaded() was called.
        bool fullyLoaded;

        public Prop( ZonePropEntryData entry, Map myMap )
        {
            ZoneEntryData = entry;
            Position = entry.Position;

            propData = AssetManager.LoadProp( "Props/" + ZoneEntryData.AssetName + "/Definition" );
            MyMap = myMap;
        }

        public override bool Loaded()
        {
            if ( loaded )
                return base.Loaded();

            if ( propData.Asset == null )
                return false;

            // Collision is centred on the position. A 30x20 box gives an offset of (15, 10), and
            // odd sizes round down.
            CollisionOffset = new Point( propData.Asset.CollisionDimensions.X / 2,
                                         propData.Asset.CollisionDimensions.Y / 2 );

            Init( "Props/" + ZoneEntryData.AssetName + "/AnimSet", ZoneEntryData.AnimName );

            loaded = true;
            return base.Loaded();
        }

        public override bool Presentable()
        {
            if ( !Loaded() )
                return false;

            return base.Presentable();
        }

        /// <summary>
        /// After it first returns true, the texture is not checked again.
        /// </summary>
        public bool FullyLoaded()
        {
            // You are guaranteed to be fully loaded if you are presentable (as defined above).

            if ( fullyLoaded )
                return true;

            if ( !Presentable() )
                return false;

            fullyLoaded = true;
            return true;
        }

        /// <summary>
        /// An empty mapName, the current map's name, or a name not found in the current zone all
        /// leave the prop on its map. In every case the new position is still applied. A relative
        /// position is added to the current one.
        /// </summary>
        public void Warp( Point position, bool relative, string mapName )
        {
            if ( mapName != "" )
            {
                if ( MyMap.Name != mapName )
                {
                    // Change maps.
                    Map map = LightsEndGame.Get().CurZone.FindMap( mapName );
                    if ( map != null )
                    {
                        // The prop is removed from the old map before being added to the new one,
                        // so it is never listed on both.
                        MyMap.RemoveProp( this );
                        MyMap = map;
                        map.AddProp( this );
                        // Put prop temporarily off-screen so that TempDraw doesn't draw it where it isn't supposed to be.
                        SetPosition( -200, -200 );
                    }
                }
            }

            if ( relative )
                SetPosition( Position.X + position.X, Position.Y + position.Y );
            else
                SetPosition( position.X, position.Y );
        }

        public void SetPosition( int x, int y )
        {
            Position.X = x;
            Position.Y = y;
        }

        /// <summary>
        /// Looping animations count as finished straight away. A finished one-shot animation is
        /// replaced by the entry's own animation, set to loop, before reporting done.
        /// </summary>
        public bool CommandsDone()
        {
            if ( Looping )
                return true;

            // Current animation assumed to be finite.
            if ( CurrentAnimationDone() )
            {
                StartAnim( ZoneEntryData.AnimName, true );
                return true;
            }

            return false;
        }
    }

	static class Fonts
    {
        enum FontType
        {
            STANDARD = 0,
            DIALOG,
            GOD
        };

        static AssetData< SpriteFont > standardFont;
        static AssetData< SpriteFont > dialogFont;
        static AssetData< SpriteFont > godFont;
        static bool loaded = false;
        public static AssetData< Effect > TextFadeEffect;

        public static AssetData< SpriteFont > StandardFont
        {
            get { return standardFont; }
        }
        
        public static AssetData< SpriteFont > DialogFont
        {
            get { return dialogFont; }
        }

        public static AssetData< SpriteFont > GodFont
        {
            get { return godFont; }
        }

        public static void LoadContent( ContentManager contentManager )
        {
            TextFadeEffect = AssetManager.LoadEffect( "Effects/TextFade" );

            standardFont = AssetManager.LoadFont( "Fonts/StandardFont" );
            dialogFont = AssetManager.LoadFont( "Fonts/DialogFont" );
            godFont = AssetManager.LoadFont( "Fonts/GodFont" );
        }

        /// <summary>
        /// Once true it stays true. LoadContent must run first, since TextFadeEffect is
        /// dereferenced here.
        /// </summary>
        public static bool Loaded()
        {
            if ( loaded )
                return true;

            loaded = ( TextFadeEffect.Asset != null && standardFont.Asset != null && dialogFont.Asset != null && godFont.Asset != null );
            return loaded;
        }

        public static void UnloadContent()
        {
            standardFont = null;
            dialogFont = null;
            godFont = null;
        }

        /// <summary>
        /// Breaks text into lines that are no longer than the specified number of characters per each line
        /// without breaking words apart.
        /// </summary>
        /// <remarks>
        /// If maximumCharactersPerLine value is less than 1 - ArgumentOutOfRangeException is thrown.
        /// If text is null or empty  - empty string is returned.
        /// If text's length is less than maximumCharactersPerLine - text is returned unchanged.
        /// If words are longer than maximum number of characters per each line - they will not be broken,
        /// instead each long word will be added to new line in its own line.
        /// </remarks>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when maximumCharactersPerLine is specified as less than 1.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when maximumLines are specified as less than 1.</exception>
        /// <param name="text">A string to break into lines of specific length.</param>
        /// <param name="maximumCharactersPerLine">Maximum length in number of characters for each line.</param>
        /// <param name="maximumLines">Limit on how many lines will be returned.</param>
        /// <returns>String consisting of lines not longer than maximumCharactersPerLine.</returns>
        public static string BreakTextIntoLines( string text, int maximumCharactersPerLine, int maximumLines )
        {
            //Validate arguments and check for special return cases
            if ( maximumLines <= 0 )
                throw new ArgumentOutOfRangeException( "maximumLines" );

            if ( maximumCharactersPerLine <= 0 )
                throw new ArgumentOutOfRangeException( "maximumCharactersPerLine" );

            if ( string.IsNullOrEmpty( text ) )
                return string.Empty;

            if ( text.Length < maximumCharactersPerLine )
                return text;

            //Instantiate StringBuilder for returned string, we cannot modify returned string because strings in C# are immutable.
            var result = new System.Text.StringBuilder( text );
            int lineStart = 0;

            //Find last space prior to maximum length of each line and replace it with \n
            for ( int i = 0, oldPosition = 0; text.Length - oldPosition > maximumCharactersPerLine && i < maximumLines; i++ )
            {
                //Start from the last break
                int position = oldPosition;

                //As long as space was found and maximumLength is not reached - keep finding new spaces and save previous positions
                while ( position >= 0 && position < lineStart + maximumCharactersPerLine )
                {
                    oldPosition = position;
                    position = text.IndexOf( ' ', oldPosition + 1 );
                }

                //A word longer than a line goes on its own line
                if ( oldPosition <= lineStart )
                {
                    // There is no space after an over-long word, so the rest of the text stays on
                    // this line.
                    if ( position < 0 )
                        break;
                    oldPosition = position;
                }

                //Replace last known maximum space position with \n
                result.Replace( ' ', '\n', oldPosition, 1 );
                lineStart = oldPosition + 1;
            }

            //return resulting string
            return result.ToString();
        }

        /// <summary>
        /// Breaks text into lines that are no longer than the specified number of characters per each line
        /// without breaking words apart.
        /// </summary>
        /// <remarks>
        /// If maximumCharactersPerLine value is less than 1 - ArgumentOutOfRangeException is thrown.
        /// If text is null or empty  - empty string is returned.
        /// If text's length is less than maximumCharactersPerLine - text is returned unchanged.
        /// If words are longer than maximum number of characters per each line - they will not be broken,
        /// instead each long word will be added to new line in its own line.
        /// </remarks>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when maximumCharactersPerLine is specified as less than 1.</exception>
        /// <param name="text">A string to break into lines of specific length.</param>
        /// <param name="maximumCharactersPerLine">Maximum length in number of characters for each line.</param>
        /// <returns>String consisting of lines not longer than maximumCharactersPerLine.</returns>
        public static string BreakTextIntoLines( string text, int maximumCharactersPerLine )
        {
            //Validate arguments and check for special return cases
            if ( maximumCharactersPerLine <= 0 )
                throw new ArgumentOutOfRangeException( "maximumCharactersPerLine" );

            if ( string.IsNullOrEmpty( text ) )
                return string.Empty;

            if ( text.Length < maximumCharactersPerLine )
                return text;

            //Instantiate StringBuilder for returned string, we cannot modify returned string because strings in C# are immutable.
            var result = new System.Text.StringBuilder( text );
            int oldPosition = 0;
            int lineStart = 0;

            //Find last space prior to maximum length of each line and replace it with \n
            while ( text.Length - oldPosition > maximumCharactersPerLine )
            {
                //Start from the last break
                int position = oldPosition;

                //As long as space was found and maximumLength is not reached - keep finding new spaces and save previous positions
                while (position >= 0 && position < lineStart + maximumCharactersPerLine)
                {
                    oldPosition = position;
                    position = text.IndexOf(' ', oldPosition + 1);
                }

                //A word longer than a line goes on its own line
                if ( oldPosition <= lineStart )
                {
                    if ( position < 0 )
                        break;
                    oldPosition = position;
                }

                //Replace last known maximum space position with \n
                result.Replace( ' ', '\n', oldPosition, 1 );
                lineStart = oldPosition + 1;
            }

            //return resulting string
            return result.ToString();
        }

        /// <summary>
        /// Breaks text into lines that can be no longer than a given width
        /// </summary>
        ///
        /// <param name="text">The string to break into lines</param>
        /// <param name="font">The font used to draw the text</param>
        /// <param name="rowWidth">The number of pixels available horizontally</param>
        /// <returns>A string collection containg each row</returns>
        public static List< string > BreakTextIntoList( string text, SpriteFont font, int rowWidth )
        {
            if ( font == null )
                throw new ArgumentNullException( "font" );

            if ( rowWidth <= 0 )
                throw new ArgumentOutOfRangeException( "rowWidth" );

            List< string > lines = new List< string >();

            if ( string.IsNullOrEmpty( text ) )
            {
                lines.Add( string.Empty );
                return lines;
            }

            // Construct lines by packing words together until no longer able.
            string[] paragraphs = text.Split( '\n' );
            foreach ( string paragraph in paragraphs )
            {
                string[] words = paragraph.Split( ' ' );
                for ( int currentWord = 0; currentWord < words.Length; )
                {
                    int wordsWritten = 0;
                    string currentCandidate = ""; // The string that we're trying to figure out will fit on this line.
                    
                    // The first word of a row is always accepted, even if it is wider than
                    // rowWidth on its own, so the loop always moves forward.
                    for ( ; currentWord < words.Length; currentWord++ )
                    {
                        // Store the current candidate temporarily and append the current word to it.
                        string newCandidate = currentCandidate;
                        if ( newCandidate.Length < 1 )
                            newCandidate += words[ currentWord ];
                        else if ( newCandidate[ newCandidate.Length - 1 ] == '.' || newCandidate[ newCandidate.Length - 1 ] == '?' || newCandidate[ newCandidate.Length - 1 ] == '!' )
                            newCandidate = newCandidate + "  " + words[ currentWord ];
                        else
                            newCandidate = newCandidate + " " + words[ currentWord ];
                        
                        // If the word pushes us over the width limit, leave it until the next line.
                        if ( wordsWritten > 0 && font.MeasureString( newCandidate ).X > rowWidth )
                        {
                            break;
                        }

                        // Othewise keep the new candidate and start testing the next word.
                        currentCandidate = newCandidate;
                        wordsWritten++;
                    }

                    // Add line to collection.
                    lines.Add( currentCandidate );
                }
            }

            return lines;
        }

        /// <summary>
        /// Does nothing while the font asset has not loaded. When centered, only X is adjusted.
        /// </summary>
        public static void DrawText( SpriteBatch spriteBatch, AssetData< SpriteFont > fontAsset, string text, Vector2 position, bool centered, Color color )
        {
            if ( spriteBatch == null )
                throw new ArgumentNullException( "spriteBatch" );

            if ( fontAsset == null )
                throw new ArgumentNullException( "fontAsset" );

            if ( string.IsNullOrEmpty( text ) )
                return;

            SpriteFont fontSprite = fontAsset.Asset;
            
            // If the font didn't load, stop rendering it, it's no big deal, since we'll
            // lose the whole level otherwise.
            if ( fontSprite == null )
                return;

            Vector2 drawPosition = position;

            if ( centered )
            {
                Vector2 textSize = fontSprite.MeasureString( text );
                // Half the measured width, truncated to a whole pixel, so the text starts at a
                // whole-pixel offset.
                drawPosition.X -= (int)textSize.X / 2;
            }

            spriteBatch.DrawString( fontSprite, text, drawPosition, color );
        }

        /// <summary>
        /// Draws text that fades out below a moving edge. verticalAmountToDraw is measured in rows.
        /// Nothing is drawn until the TextFade effect has loaded.
        /// </summary>
        public static void DrawPartialText( SpriteBatch spriteBatch, AssetData< SpriteFont > fontAsset, string text, Vector2 position, bool centered, Color color, float verticalAmountToDraw )
        {
            if ( spriteBatch == null )
                throw new ArgumentNullException( "spriteBatch" );

            if ( fontAsset == null )
                throw new ArgumentNullException( "fontAsset" );

            if ( string.IsNullOrEmpty( text ) )
                return;

            SpriteFont fontSprite = fontAsset.Asset;
            
            // If the font didn't load, stop rendering it, it's no big deal, since we'll
            // lose the whole level otherwise.
            if ( fontSprite == null )
                return;

            if ( TextFadeEffect == null || TextFadeEffect.Asset == null )
                return;

            Effect e = TextFadeEffect.Asset;

            Vector2 drawPosition = position;

            if ( centered )
            {
                Vector2 textSize = fontSprite.MeasureString( text );
                drawPosition.X -= (int)textSize.X / 2;
            }

            // With LineSpacing = 30, rowHeight is 60. Then y = 100 and an amount of 1.5 give
            // endBlendY = 100 + 10 + 90 = 200 and startBlendY = 160, a 40-pixel fade band.
            float rowHeight = 40 + fontSprite.LineSpacing - 10;
            float blendY_end = drawPosition.Y + 10 + rowHeight * verticalAmountToDraw;
            float blendY_start = blendY_end - 40;

            spriteBatch.End();
            // The effect is begun before the batch, and the batch is ended before the effect. As
            // with Animatable.Draw, the caller's batch is left begun with default settings.
            e.Begin();
            spriteBatch.Begin( SpriteBlendMode.AlphaBlend, SpriteSortMode.Immediate, SaveStateMode.None );
            e.Parameters[ "startBlendY" ].SetValue( blendY_start );
            e.Parameters[ "endBlendY" ].SetValue( blendY_end );

            // The shader takes the colour as separate 0..1 channels.
            e.Parameters[ "r" ].SetValue( color.R / 255.0f );
            e.Parameters[ "g" ].SetValue( color.G / 255.0f );
            e.Parameters[ "b" ].SetValue( color.B / 255.0f );

            e.CurrentTechnique.Passes[ 0 ].Begin();
            spriteBatch.DrawString( fontSprite, text, drawPosition, color );
            e.CurrentTechnique.Passes[ 0 ].End();

            spriteBatch.End();
            e.End();
            spriteBatch.Begin();
        }
    }

    /// <summary>
    /// A cache that gives one shared AssetData per name per asset kind. Entries are never removed,
    /// and names are compared exactly, with case mattering.
    /// </summary>
    class AssetManager
    {
        static List< AssetData< Texture2D > > textures = new List< AssetData< Texture2D > >();
        static List< AssetData< CollisionData > > collisionData = new List< AssetData< CollisionData > >();
        static List< AssetData< SpriteFont > > fonts = new List< AssetData< SpriteFont > >();
        static List< AssetData< MapData > > maps = new List< AssetData< MapData > >();
        static List<AssetData<ZoneData>> zones = new List<AssetData<ZoneData>>();
        static List<AssetData<AnimatableData>> animatables = new List<AssetData<AnimatableData>>();
        static List<AssetData<SFXBank>> sfxBanks = new List<AssetData<SFXBank>>();
        static List<AssetData<MusicBank>> musicBanks = new List<AssetData<MusicBank>>();
        static List<AssetData<CharacterData>> characters = new List<AssetData<CharacterData>>();
        static List<AssetData<PropData>> props = new List<AssetData<PropData>>();
        static List<AssetData<Effect>> effects = new List<AssetData<Effect>>();
        static List<AssetData<StageData>> stageData = new List<AssetData<StageData>>();

        static List<string> urgentTextureNames = new List<string>();

        private delegate AssetData<T> AssetLoadFn<T>( string name );

        public static AssetData<Texture2D> LoadTexture( string name )
        {
            return LoadAsset<Texture2D>( name, textures, new AssetLoadFn<Texture2D>( AssetLoader.LoadTexture ) );
        }

        public static AssetData< CollisionData > LoadCollision( string name )
        {
            return LoadAsset<CollisionData>( name, collisionData, new AssetLoadFn<CollisionData>( AssetLoader.LoadCollision ) );
        }

        public static AssetData<SpriteFont> LoadFont( string name )
        {
            return LoadAsset<SpriteFont>( name, fonts, new AssetLoadFn<SpriteFont>( AssetLoader.LoadFont ) );
        }

        public static AssetData<MapData> LoadMap( string name )
        {
            return LoadAsset<MapData>( name, maps, new AssetLoadFn<MapData>( AssetLoader.LoadMap ) );
        }

        public static AssetData<ZoneData> LoadZone( string name )
        {
            return LoadAsset<ZoneData>( name, zones, new AssetLoadFn<ZoneData>( AssetLoader.LoadZone ) );
        }

        public static AssetData<AnimatableData> LoadAnimatable(string name)
        {
            return LoadAsset<AnimatableData>(name, animatables, new AssetLoadFn<AnimatableData>(AssetLoader.LoadAnimatable));
        }

        public static AssetData<SFXBank> LoadSFXBank( string name )
        {
            return LoadAsset<SFXBank>( name, sfxBanks, new AssetLoadFn<SFXBank>( AssetLoader.LoadSFXBank ) );
        }

        public static AssetData<MusicBank> LoadMusicBank( string name )
        {
            return LoadAsset<MusicBank>( name, musicBanks, new AssetLoadFn<MusicBank>( AssetLoader.LoadMusicBank ) );
        }

        public static AssetData<CharacterData> LoadCharacter( string name )
        {
            return LoadAsset<CharacterData>( name, characters, new AssetLoadFn<CharacterData>( AssetLoader.LoadCharacter ) );
        }

        public static AssetData<PropData> LoadProp( string name )
        {
            return LoadAsset<PropData>( name, props, new AssetLoadFn<PropData>( AssetLoader.LoadProp ) );
        }

        public static AssetData<Effect> LoadEffect( string name )
        {
            return LoadAsset < Effect > ( name, effects, new AssetLoadFn < Effect >( AssetLoader.LoadEffect ) );
        }

        public static AssetData<StageData> LoadStage( string name )
        {
            return LoadAsset<StageData>( name, stageData, new AssetLoadFn<StageData>( AssetLoader.LoadStage ) );
        }

        /// <summary>
        /// This is a linear search by name. On a miss, the loader's result is stored and returned
        /// even if its Asset is still null, so callers keep polling Asset.
        /// </summary>
        private static AssetData<T> LoadAsset<T>( string name, List<AssetData<T>> list, AssetLoadFn<T> assetLoadFn  )
        {
            foreach ( var data in list )
            {
                if ( data.Name == name )
                {
                    return data;
                }
            }

            AssetData<T> newData = assetLoadFn(name);
            list.Add( newData );
            return newData;
        }

        /// <summary>
        /// Shares the texture list with LoadTexture, so both return the same entry for a name. An
        /// urgent load is issued at most once per name, even if the texture was first requested
        /// normally.
        /// </summary>
        public static AssetData< Texture2D > LoadTextureUrgent( string name )
        {
            // First see if it's already been loaded.
            foreach ( var data in textures )
            {
                if ( data.Name == name )
                {
                    foreach ( var urgentName in urgentTextureNames )
                    {
                        if ( urgentName == name )
                        {
                            return data;
                        }
                    }

                    urgentTextureNames.Add( name );
                    // The entry already in the cache is returned, so everything holding it keeps
                    // the same object.
                    AssetLoader.LoadTextureUrgent( name );
                    return data;
                }
            }

            AssetData< Texture2D > newData = AssetLoader.LoadTextureUrgent( name );
            textures.Add( newData );
            urgentTextureNames.Add( name );
            return newData;
        }
    }
}
