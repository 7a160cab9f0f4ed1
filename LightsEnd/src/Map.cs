/*
 * Loads one map of a zone and serves it while it is current. Loaded must be polled until it
 * returns true: its first calls request the texture grid and packed collision bitmap, and once
 * collision arrives it builds one A* node per waypoint. Each frame Update runs props, AI, the
 * player, scrolling and the statue camera, while Draw and ClampView read and write the shared
 * static View.Position. Pathfinding works on 4-pixel collision cells: BuildPath makes one waypoint
 * route per Path, and GetNextPoint then uses TestVisibility and TestLine to choose the farthest
 * point along it that the footprint can reach.
 */
using LightsEndData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LightsEnd
{
    public class Map
    {
        /// <summary>
        /// Pixel margin added around collision extents. It lengthens the interaction probe in front
        /// of the player and widens the blocking boxes in IsPixelPassable, 10 pixels on each side.
        /// </summary>
        private const int characterCollisionBuffer = 10;

        /// <summary>
        /// Asset handle whose Asset stays null until loading finishes. Its Dimensions are compared
        /// against pixel positions and screen sizes throughout, so they are the map's size in
        /// pixels.
        /// </summary>
        public AssetData<MapData> mapData;

        /// <summary>
        /// The map's name, the last segment of its path.
        /// </summary>
        public string Name;

        /// <summary>
        /// The map's path below the Maps folder.
        /// </summary>
        private string pathName;

        /// <summary>
        /// Number of texture pages across and down, derived in Loaded from the map dimensions.
        /// </summary>
        private int numHorizontalTextures;
        private int numVerticalTextures;

        /// <summary>
        /// (horizontal texture index, vertical texture index, used for combining to build the map)
        /// </summary>
        private AssetData<Texture2D>[,] textures;

        /// <summary>
        /// Stays null until Loaded first sees the definition. Being non-null is what stops Loaded
        /// from requesting the textures and collision again, so it also marks that the loads have
        /// begun.
        /// </summary>
        private AssetData<CollisionData> collisionData;

        /// <summary>
        /// Latches true once collision data and NodeField exist. Texture pages may still be loading
        /// at that point, which is why Presentable checks them separately.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// Which characters are placed in the map?
        /// </summary>
        private List<Character> characters = new List<Character>();

        /// <summary>
        /// Which props are placed in the map?
        /// </summary>
        private List<Prop> props = new List<Prop>();

        /// <summary>
        /// Kind of a hack, but if true, scroll horizontally to the left.
        /// </summary>
        private bool scrollLeft;

        /// <summary>
        /// Horizontal scroll offset in pixels, advanced by Update and wrapped back by the map
        /// width.
        /// </summary>
        private float scrollPos;

        /// <summary>
        /// Pixels of scroll per unit of dt, set by BeginScrollLeft.
        /// </summary>
        private float scrollRate;

        /// <summary>
        /// A name with slashes selects a nested folder. For example, "Forest/Cave" loads
        /// "Maps/Forest/Cave/Definition", keeps "Forest/Cave" for the later texture and collision
        /// paths, and sets Name to "Cave".
        /// </summary>
        public Map(string name)
        {
            mapData = AssetManager.LoadMap("Maps/" + name + "/Definition");
            pathName = name;
            string[] split = name.Split('/');
            Name = split[split.Length - 1];
        }

        /// <returns>
        /// Whether all of the textures are loaded.
        /// </returns>
        public bool Loaded()
        {
            // Once true, later calls return at once without touching any asset.
            if( loaded )
            {
                return loaded;
            }
            // Nothing can be sized until the definition arrives, so every poll returns false until
            // then.
            if( mapData.Asset == null )
            {
                return false;
            }
            // Load stuff.
            if( collisionData == null )
            {
                // Ceiling division, so a partial page at the edge still gets a texture. With a
                // page size of 512, a width of 1024 gives 1023/512+1 = 2 pages and a width of 1025
                // gives 3.
                numHorizontalTextures = (mapData.Asset.Dimensions.X - 1) / G.MapTextureSize + 1;
                numVerticalTextures = (mapData.Asset.Dimensions.Y - 1) / G.MapTextureSize + 1;
                textures = new AssetData<Texture2D>[numHorizontalTextures, numVerticalTextures];
                for( int x = 0; x < numHorizontalTextures; ++x )
                {
                    for( int y = 0; y < numVerticalTextures; ++y )
                    {
                        // Pages are named by column then row, for example Texture_1_0 for the
                        // second column of the top row.
                        string assetPath = "Maps/" + pathName + "/Textures/Texture_" + x + "_" + y;
                        textures[x, y] = AssetManager.LoadTexture(assetPath);
                    }
                }
                // Requested after the textures. The non-null handle keeps this block from running
                // again on later polls.
                collisionData = AssetManager.LoadCollision("Maps/" + pathName + "/Collision");
            }
            // Only collision is awaited here. Textures are checked in Presentable, and Draw skips
            // any page that has not arrived yet.
            if( collisionData.Asset == null )
            {
                return false;
            }

            // One Node per waypoint, in the same order, so the indices in each waypoint's
            // VisibleWaypointIndices address NodeField directly in BuildPath.
            int len = collisionData.Asset.Waypoints.Length;
            NodeField = new Node[len];
            for (int i = 0; i < len; i++)
            {
                NodeField[i] = new Node(collisionData.Asset.Waypoints[i]);
            }
            
            loaded = true;
            return true;
        }

        /// <returns>
        /// Whether we can render the map.
        /// </returns>
        public bool Presentable()
        {
            // Calling Loaded here also drives the lazy asset requests, so polling Presentable
            // alone is enough to finish loading.
            if( !Loaded() )
            {
                return false;
            }
            // Texture assets must not be null, all characters must be presentable, and all props must be presentable.
            for( int x = 0; x < numHorizontalTextures; ++x )
            {
                for( int y = 0; y < numVerticalTextures; ++y )
                {
                    if( textures[x, y].Asset == null )
                    {
                        return false;
                    }
                }
            }
            foreach( Character character in characters )
            {
                if( !character.Presentable() )
                {
                    return false;
                }
            }
            foreach( Prop prop in props )
            {
                if( !prop.Presentable() )
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds the characters' own FullyLoaded checks on top of Presentable.
        /// </summary>
        public bool FullyLoaded()
        {
            // No need(?) to check palette assets for players, which are used to animate the textures.
            // That might change.
            if( !Presentable() )
            {
                return false;
            }
            // While this could change in the future, currently all loaded props do not have any extraneous assets that might not be loaded.
            // Therefore, it's unnecessary to check the props, unlike the characters, which are done below.
            foreach( Character character in characters )
            {
                if( !character.FullyLoaded() )
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates a character bound to this map. When isPlayer is set, it replaces the global
        /// Player.PlayerCharacter that Update, the interaction queries and IsPixelPassable all
        /// read.
        /// </summary>
        public void AddCharacter(ZoneCharacterEntryData character, bool isPlayer)
        {
            Character charObject = new Character(character, this);
            characters.Add(charObject);
            if( isPlayer )
            {
                Player.PlayerCharacter = charObject;
            }
        }

        public void AddProp(ZonePropEntryData prop)
        {
            Prop propObject = new Prop(prop, this);
            props.Add(propObject);
        }

        /// <summary>
        /// Adds an existing character object without checking for duplicates. A character added
        /// twice would be updated twice per frame and found twice by the queries.
        /// </summary>
        public void AddCharacter(Character character)
        {
            characters.Add(character);
        }

        public void AddProp(Prop prop)
        {
            props.Add(prop);
        }

        /// <summary>
        /// Case insensitive. Returns null if not found.
        /// </summary>
        public Character FindCharacter(string instanceName)
        {
            // Returns the first match in insertion order. The comparison lowercases both sides, so
            // a null instanceName throws NullReferenceException rather than returning null.
            foreach (Character c in characters)
            {
                if (c.ZoneEntryData.Name.ToLower() == instanceName.ToLower())
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Case insensitive. Returns null if not found.
        /// </summary>
        public Prop FindProp(string instanceName)
        {
            // Same first-match, lowercased comparison as FindCharacter, over the prop list.
            foreach (Prop p in props)
            {
                if (p.ZoneEntryData.Name.ToLower() == instanceName.ToLower())
                {
                    return p;
                }
            }
            return null;
        }

        public void RemoveCharacter(Character character)
        {
            // List.Remove drops only the first occurrence and does nothing if the character is
            // absent.
            characters.Remove(character);
        }

        public void RemoveProp(Prop prop)
        {
            props.Remove(prop);
        }

        /// <summary>
        /// Appends without clearing the list, characters first and then props, skipping anything
        /// not yet loaded. Sorting for draw order is left to the caller.
        /// </summary>
        public void AddToDraw(List<Animatable> drawList)
        {
            foreach (Character c in characters)
            {
                if( c.Loaded() )
                {
                    drawList.Add(c);
                }
            }
            foreach (Prop p in props)
            {
                if( p.Loaded() )
                {
                    drawList.Add(p);
                }
            }
        }

        /// <summary>
        /// Order matters: props animate first, then AI characters, then the player, the scroll and
        /// finally the statue camera. The camera runs last so that it overrides any view movement
        /// the player update made.
        /// </summary>
        public void Update(float dt)
        {  
            // Animate props.
            foreach( Prop prop in props )
            {
                prop.Animate(dt);
            }

            // AI-controlled characters.
            List<Character> tempCharacters = new List<Character>();
            tempCharacters.AddRange(characters);
            foreach (Character c in tempCharacters)
            {
                // Read on every iteration, so a change of player during the loop is respected.
                Character player = Player.PlayerCharacter;
                if( c != player && c.Loaded() )
                {
                    c.UpdateAsAI(dt);
                }
            }

            // Update player character and stuff.
            {
                Character player = Player.PlayerCharacter;
                // The player is updated only by the map it stands on. Player.PlayerCharacter must
                // be set before the first Update, because it is dereferenced here without a check.
                if( player.Loaded() && this == player.MyMap )
                {
                    player.UpdateAsPlayer(dt);
                    if( WhiteFlame.Active() )
                    {
                        WhiteFlame.Update(dt);
                    }
                    // Keeps the camera inside the map after player movement and the White Flame
                    // have moved it.
                    player.MyMap.ClampView();
                }
            }

            // Scroll the map, if that's a thing that's currently happening.
            if( scrollLeft )
            {
                // Wraps by one map width. For example, with a width of 2000, scrollPos 1990 plus a
                // step of 30 becomes 2020 and then 20.
                scrollPos += dt * scrollRate;
                int mapX = mapData.Asset.Dimensions.X;
                if (scrollPos >= mapX)
                {
                    scrollPos -= mapX;
                }
            }

            // If the White Flame is in its idol position, make sure to always update the view!
            // If the White Flame has begun actually animating, then this would take the camera off the White Flame and ruin stuff!
            Zone zone = LightsEndGame.Get().CurZone;
            // The camera is pinned to the statue only when the flame is a statue on the player's
            // map, the flame is inactive and the intro idol is not showing.
            if( zone.FlameIsStatue && this == Player.PlayerCharacter.MyMap && !WhiteFlame.Active() && !zone.IntroIdol )
            {
                Prop statue = zone.FindProp("Statue");
                // Centres the view on a point StatueYOffset pixels above the statue's position.
                View.UpdateWithCharacterPosition(statue.Position.X, statue.Position.Y - WhiteFlame.StatueYOffset);
                ClampView();
            }
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (!Loaded())
            {
                return;
            }

            // Clamped before View.Position is read, so the tile maths below never starts outside
            // the map.
            ClampView();
            // Top-left corner of the visible area in map pixels. Pages are drawn at their map
            // position minus this point.
            Point basePagePoint = View.Position;
            // Textures.
            int numPages = textures.GetLength(0);
            int mapWidth = mapData.Asset.Dimensions.X;
            int basePageIndex = basePagePoint.X;

            // Scroll left by moving the page index forward.
            if( scrollLeft )
            {
                // Moving the source offset forward makes the image slide left on screen.
                basePageIndex += (int) scrollPos;
            }

            // First, normalize the base page index, so that the loops have smaller counts for performance.
            basePageIndex %= mapWidth;
            int startVerticalIndex = basePagePoint.Y / G.MapTextureSize;
            // Inclusive upper row, so a row that is only partly visible at the bottom is still
            // drawn.
            int endVerticalIndex = (basePagePoint.Y + G.ScreenHeight) / G.MapTextureSize;

            Zone zone = LightsEndGame.Get().CurZone;
            // Each pass draws one column of pages, from the current source offset to the page's
            // right edge, then advances the screen x and the source offset by that drawn width.
            // For example, with 512-pixel pages and a source offset of 700, page 1 is drawn at x =
            // -188; x then moves by 324 and the source reaches 1024, the start of page 2.
            for ( int x = 0; x < G.ScreenWidth; )
            {
                // The modulo wraps back to the first column when scrolling runs past the last
                // page.
                int pageIndex = (basePageIndex / G.MapTextureSize) % numPages;
                int basePageOffset = basePageIndex % G.MapTextureSize;
                // The width is taken from row 0, so a page that is still loading there would throw
                // here. Every row in a column is advanced by this one width.
                int width = textures[pageIndex, 0].Asset.Width;
                for ( int y = startVerticalIndex; y <= endVerticalIndex; ++y )
                {
                    AssetData<Texture2D> assetData = textures[pageIndex, y];
                    if( assetData.Asset == null )
                    {
                        continue;
                    }
                    // Screen position is the page's map position minus the view, shifted by the
                    // zone's earthquake offset. The page is drawn at its own texture size.
                    Rectangle destination = new Rectangle(x - basePageOffset + (int)zone.EarthquakeOffset.X, y * G.MapTextureSize - basePagePoint.Y + (int)zone.EarthquakeOffset.Y - 1, assetData.Asset.Width, assetData.Asset.Height);
                    spriteBatch.Draw(assetData.Asset, destination, Color.White);
                }
                basePageIndex += width - basePageOffset;
                // The modulo makes the map repeat horizontally, so a scrolled view wraps back to
                // the left edge of the map.
                basePageIndex %= mapWidth;

                x += width - basePageOffset;
            }
                
        }

        /// <summary>
        /// Keeps View.Position between 0 and the map size minus the screen size minus one. For
        /// example, a 1000-pixel-wide map on an 800-pixel screen allows X values from 0 to 199.
        /// </summary>
        public void ClampView()
        {
            if (!Loaded())
            {
                return;
            }

            if (View.Position.X < 0)
            {
                View.Position.X = 0;
            }
            if (View.Position.Y < 0)
            {
                View.Position.Y = 0;
            }

            // The upper clamp runs after the lower one, so a map narrower or shorter than the
            // screen leaves a negative view coordinate.
            int maxViewX = mapData.Asset.Dimensions.X - G.ScreenWidth - 1;
            int maxViewY = mapData.Asset.Dimensions.Y - G.ScreenHeight - 1;
            if (View.Position.X > maxViewX)
            {
                View.Position.X = maxViewX;
            }
            if (View.Position.Y > maxViewY)
            {
                View.Position.Y = maxViewY;
            }
        }

        /// <summary>
        /// Only the rate changes on later calls. scrollPos keeps its value, so the scroll continues
        /// from where it is.
        /// </summary>
        public void BeginScrollLeft(float scrollRate_)
        {
            scrollLeft = true;
            scrollRate = scrollRate_;
        }

        /// <summary>
        /// Linear 1D search in our dumb implementation; I'm sure there are ways to speed this up, but whatever.
        /// </summary>
        public Character GetInteractionCharacter(int x, int y, Character.FacingDirection facingDirection, bool allowReturningHome)
        {
            // Unit step for the facing direction, used to push the probe point out in front of the
            // caller.
            int dx = 0;
            int dy = 0;
            switch (facingDirection)
            {
                case Character.FacingDirection.UP:
                    dy = -1;
                    break;
                case Character.FacingDirection.LEFT:
                    dx = -1;
                    break;
                case Character.FacingDirection.DOWN:
                    dy = 1;
                    break;
                case Character.FacingDirection.RIGHT:
                    dx = 1;
                    break;
            }

            Character player = Player.PlayerCharacter;
            // The probe distance is the player's collision offset plus the buffer. For example, an
            // X offset of 12 facing left from (100,100) probes (78,100).
            int collX = player.CollisionOffset.X + characterCollisionBuffer;
            int collY = player.CollisionOffset.Y + characterCollisionBuffer;

            int hitboxX = x + dx * collX;
            int hitboxY = y + dy * collY;

            Character best = null;
            // Large sentinel value that any real squared distance replaces.
            int bestDistance = 999999999;
            foreach (Character c in characters)
            {
                // Skips the player, characters not yet loaded and, unless allowReturningHome is
                // set, characters walking back home.
                if (c != Player.PlayerCharacter && c.Loaded() && (allowReturningHome || !c.ReturningHome))
                {
                    int cOffsetX = c.Position.X;
                    int cOffsetY = c.Position.Y;
                    // Half-extent is the character's collision offset plus 30. The test is
                    // inclusive on the low side and exclusive on the high side.
                    int cSizeX = c.CollisionOffset.X + 30;
                    int cSizeY = c.CollisionOffset.Y + 30;
                    if (cOffsetX - cSizeX <= hitboxX && hitboxX < cOffsetX + cSizeX &&
                        cOffsetY - cSizeY <= hitboxY && hitboxY < cOffsetY + cSizeY)
                    {
                        // Check to ignore enforcers behind us.
                        switch (facingDirection)
                        {
                            // In C#, continue inside this switch skips to the next character,
                            // discarding any box hit that lies behind the player's own position on
                            // the facing axis.
                            case Character.FacingDirection.UP:
                                if (player.Position.Y < c.Position.Y) { continue; }
                                break;
                            case Character.FacingDirection.DOWN:
                                if (player.Position.Y > c.Position.Y) { continue; }
                                break;
                            case Character.FacingDirection.LEFT:
                                if (player.Position.X < c.Position.X) { continue; }
                                break;
                            default:
                                if (player.Position.X > c.Position.X) { continue; }
                                break;
                        }

                        // Distance is measured from (x,y), not from the probe point, and kept
                        // squared. The nearest hit wins, and on a tie the earlier character in the
                        // list stays.
                        int offsetX = c.Position.X - x;
                        int offsetY = c.Position.Y - y;
                        int dist2 = offsetX * offsetX + offsetY * offsetY;
                        if (dist2 < bestDistance)
                        {
                            bestDistance = dist2;
                            best = c;
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Linear 1D search in our dumb implementation; I'm sure there are ways to speed this up, but whatever.
        /// </summary>
        public Prop GetInteractionProp(int x, int y, Character.FacingDirection facingDirection)
        {
            int dx = 0;
            int dy = 0;
            switch (facingDirection)
            {
                case Character.FacingDirection.UP:
                    dy = -1;
                    break;
                case Character.FacingDirection.LEFT:
                    dx = -1;
                    break;
                case Character.FacingDirection.DOWN:
                    dy = 1;
                    break;
                case Character.FacingDirection.RIGHT:
                    dx = 1;
                    break;
            }

            Character player = Player.PlayerCharacter;
            int collX = player.CollisionOffset.X + characterCollisionBuffer;
            int collY = player.CollisionOffset.Y + characterCollisionBuffer;

            int hitboxX = x + dx * collX;
            int hitboxY = y + dy * collY;

            // Unlike the character search, this returns the first loaded prop in list order whose
            // box holds the probe, not the nearest.
            foreach (Prop p in props)
            {
                if( p.Loaded() )
                {
                    int pOffsetX = p.Position.X;
                    int pOffsetY = p.Position.Y;
                    int pSizeX = p.CollisionOffset.X + 30;
                    int pSizeY = p.CollisionOffset.Y + 30;
                    if (pOffsetX - pSizeX <= hitboxX && hitboxX < pOffsetX + pSizeX &&
                        pOffsetY - pSizeY <= hitboxY && hitboxY < pOffsetY + pSizeY)
                    {
                        // Check to ignore props behind us.
                        switch (facingDirection)
                        {
                            case Character.FacingDirection.UP:
                                // continue skips to the next prop, so props behind the player on
                                // the facing axis are ignored.
                                if (player.Position.Y < p.Position.Y) { continue; }
                                break;
                            case Character.FacingDirection.DOWN:
                                if (player.Position.Y > p.Position.Y) { continue; }
                                break;
                            case Character.FacingDirection.LEFT:
                                if (player.Position.X < p.Position.X) { continue; }
                                break;
                            default:
                                if (player.Position.X > p.Position.X) { continue; }
                                break;
                        }

                        return p;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// If the character stands on a portal at the map's edge, or in a doorway, moves it across.
        /// </summary>
        public void CheckPortals(Character character)
        {
            if( !Loaded() )
            {
                return;
            }

            PortalData portal = null;
            Character.FacingDirection direction = Character.FacingDirection.DOWN;
            // A character counts as touching an edge within 2 pixels of it. The sides are tried
            // left, right, top, then bottom, and each later side is tried only if no portal was
            // found yet.
            if( character.LeftEdgeX() <= 2 )
            {
                // The loop has no break, so if portal spans overlap, the last matching portal on
                // that side wins.
                foreach( PortalData p in mapData.Asset.LeftPortals )
                {
                    // Side portals are matched on the character's Y position, inclusive at both
                    // ends. Top and bottom portals are matched on X.
                    if( character.Position.Y >= p.Start && character.Position.Y <= p.End )
                    {
                        portal = p;
                        direction = Character.FacingDirection.LEFT;
                    }
                }
            }
            // The right edge threshold is the last pixel minus 2. For example, a 1000-pixel-wide
            // map triggers at RightEdgeX >= 997.
            if( portal == null && character.RightEdgeX() >= mapData.Asset.Dimensions.X - 1 - 2 )
            {
                foreach( PortalData p in mapData.Asset.RightPortals )
                {
                    if( character.Position.Y >= p.Start && character.Position.Y <= p.End )
                    {
                        portal = p;
                        direction = Character.FacingDirection.RIGHT;
                    }
                }
            }
            if( portal == null && character.TopEdgeY() <= 2 )
            {
                foreach( PortalData p in mapData.Asset.TopPortals )
                {
                    if( character.Position.X >= p.Start && character.Position.X <= p.End )
                    {
                        portal = p;
                        direction = Character.FacingDirection.UP;
                    }
                }
            }
            if( portal == null && character.BottomEdgeY() >= mapData.Asset.Dimensions.Y - 1 - 2 )
            {
                foreach( PortalData p in mapData.Asset.BottomPortals )
                {
                    if( character.Position.X >= p.Start && character.Position.X <= p.End )
                    {
                        portal = p;
                        direction = Character.FacingDirection.DOWN;
                    }
                }
            }
            if( portal != null )
            {
                // Passing false marks an edge crossing, as opposed to the door crossings below,
                // which pass true.
                LightsEndGame.Get().CurZone.CrossPortal(portal.Name, character, direction, false);
                return;
            }

            // Doors.
            DoorData door = null;
            // Top doors match a band 20 pixels tall ending at LeftPoint.Y, between LeftPoint.X and
            // RightX inclusive. Doors are tried only when no edge portal matched.
            foreach( DoorData d in mapData.Asset.TopDoors )
            {
                if( character.Position.X >= d.LeftPoint.X && character.Position.X <= d.RightX &&
                    character.Position.Y <= d.LeftPoint.Y && character.Position.Y >= d.LeftPoint.Y - 20 )
                {
                    door = d;
                    direction = Character.FacingDirection.UP;
                }
            }
            // Bottom doors match the 20 pixels starting at LeftPoint.Y. They are checked after the
            // top doors, so a bottom match overrides a top one.
            foreach( DoorData d in mapData.Asset.BottomDoors )
            {
                if( character.Position.X >= d.LeftPoint.X && character.Position.X <= d.RightX &&
                    character.Position.Y >= d.LeftPoint.Y && character.Position.Y <= d.LeftPoint.Y + 20 )
                {
                    door = d;
                    direction = Character.FacingDirection.DOWN;
                }
            }
            if( door != null )
            {
                LightsEndGame.Get().CurZone.CrossPortal(door.Name, character, direction, true);
            }
        }

        public class CollisionAssetNotLoaded : Exception
        {
            public CollisionAssetNotLoaded() : base() { }
        }

        /// <summary>
        /// Returns true if the pixel is passable. hitCharacter is set when a character or a sticky prop blocks it.
        /// </summary>
        public bool IsPixelPassable(int x, int y, Character me, bool ignoreCharacters, out bool hitCharacter)
        {
            // Cleared first, so it can only be true on the two character and prop blocking returns
            // below.
            hitCharacter = false;
            // collisionData itself is null until Loaded has requested it, and reading .Asset would
            // then throw NullReferenceException. Callers must therefore have polled Loaded at
            // least once after the definition arrived.
            if (collisionData.Asset == null)
            {
                throw new CollisionAssetNotLoaded();
            }
            // Everything outside the map bounds is impassable.
            if (x < 0 || x >= mapData.Asset.Dimensions.X || y < 0 || y >= mapData.Asset.Dimensions.Y)
            {
                return false;
            }

            int w = collisionData.Asset.Width;
            // Collision is one bit per 4x4-pixel cell, stored row by row, least significant bit
            // first. For example, with a grid width of 100, pixel (10,9) is cell (2,2), so offset
            // 202, byte 25, bit 2 and mask 4.
            int cellX = x / 4;
            int cellY = y / 4;
            int offset = w * cellY + cellX;
            int offsetByte = offset / 8;
            int offsetBit = offset - 8 * offsetByte;
            byte offsetBitMask = (byte) (1 << offsetBit);

            byte bitTest = collisionData.Asset.Bytes[offsetByte];
            byte result = (byte) ( bitTest & offsetBitMask );
            // A clear bit means blocked and a set bit means open.
            if (result == 0)
            {
                return false;
            }

            // Pathfinding line tests take this early return, so only terrain shapes routes and
            // characters are handled at move time.
            if (ignoreCharacters)
            {
                return true;
            }
            Character player = Player.PlayerCharacter;
            // Now test if we are colliding with other character pixels.
            // This does not allow for characters to stack per se, just for characters
            // to check each others' positions.
            foreach (Character c in characters)
            {
                if( !c.Loaded() )
                {
                    continue;
                }

                // Skips the asking character, the player and characters returning home. None of
                // these ever block.
                if (c != me && c != player && !c.ReturningHome)
                {
                    // Character boxes are trimmed horizontally. They run from X - offset + 8, for
                    // a width of the collision width minus 16. For example, an offset of 16 and a
                    // width of 32 at X = 100 give pixels 92 to 107. Vertically the box is widened
                    // by 10 on each side.
                    int cLeft = c.Position.X - c.CollisionOffset.X - characterCollisionBuffer + 18;
                    if (cLeft <= x)
                    {
                        int cRight = cLeft + c.CollisionDimensions.X + 20 - 18*2;
                        if (cRight > x)
                        {
                            int cTop = c.Position.Y - c.CollisionOffset.Y - characterCollisionBuffer;
                            if (cTop <= y)
                            {
                                int cBottom = cTop + c.CollisionDimensions.Y + 20;
                                if (cBottom > y)
                                {
                                    hitCharacter = true;
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            foreach (Prop p in props )
            {
                if( !p.Loaded() )
                {
                    continue;
                }

                // Prop boxes are widened by the buffer on every side. They are not filtered by me
                // or by the player, so props block every caller.
                int cLeft = p.Position.X - p.CollisionOffset.X - characterCollisionBuffer;
                if (cLeft <= x)
                {
                    int cRight = cLeft + p.CollisionDimensions.X + 20;
                    if (cRight > x)
                    {
                        int cTop = p.Position.Y - p.CollisionOffset.Y - characterCollisionBuffer;
                        if (cTop <= y)
                        {
                            int cBottom = cTop + p.CollisionDimensions.Y + 20;
                            if (cBottom > y)
                            {
                                // Any prop blocks, but only sticky props report through
                                // hitCharacter.
                                hitCharacter = p.Sticky;
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Convenience overload for callers that do not need to know whether a character blocked.
        /// </summary>
        public bool IsPixelPassable(int x, int y, Character me, bool ignoreCharacters)
        {
            bool dummy;
            return IsPixelPassable(x, y, me, ignoreCharacters, out dummy);
        }

        #region A* Pathfinding etc

        /// <summary>
        /// Steps through collision cells from start to end, endpoints included, testing each cell's
        /// top-left pixel with characters ignored. It returns false at the first blocked cell.
        /// </summary>
        private bool TestLine(int startX, int startY, int endX, int endY, Character me)
        {
            int w = Math.Abs(endX - startX);
            int h = Math.Abs(endY - startY);

            int x = startX;
            int y = startY;

            int dX1, dX2, dY1, dY2, dXStep, dYStep, den, num;

            // Which quadrant is the line traveling?
            if (w >= h)
            {
                dX1 = w;
                dX2 = (endX >= startX ? 1 : -1);
                dY1 = 0;
                dY2 = 0;
                dYStep = (endY >= startY ? 1 : -1);
                dXStep = 0;
                den = h;
                
                num = w;
            }
            else
            {
                dX1 = h;
                dX2 = 0;
                dY1 = (endY >= startY ? 1 : -1);
                dY2 = (endY >= startY ? 1 : -1);
                dYStep = 0;
                dXStep = (endX >= startX ? 1 : -1);
                den = w;
                num = h;
            }

            // Starting the accumulator at half of num rounds the minor axis. For example, (0,0) to
            // (4,2) tests (0,0), (1,1), (2,1), (3,2) and (4,2).
            int numAdd = num / 2;
            for (int i = 0; i <= dX1; i++)
            {
                if( !IsPixelPassable(4 * x, 4 * y, me, true) )
                {
                    return false;
                }

                x += dX2;
                y += dY2;

                numAdd += den;
                if (numAdd >= num)
                {
                    x += dXStep;
                    y += dYStep;
                    numAdd -= num;
                }
            }
            return true;
        }

        /// <summary>
        /// Treats the move as clear only if straight lines from the start to the end are open for
        /// every cell across the footprint's leading and trailing rows.
        /// </summary>
        private bool TestVisibility(int colX, int colY, int colDXMin, int colDYMin, int colDXMax, int colDYMax, int colEndX, int colEndY, int colMapWidth, int colMapHeight, Character me)
        {
            bool isVertical;
            int normAmount;
            int normAmountMax;
            int altAmountMin;
            int altAmountMax;

            // Lines are spread across the axis perpendicular to the dominant direction, with the
            // front and back edges taken along the dominant axis.
            if (Math.Abs(colEndY - colY) > Math.Abs(colEndX - colX))
            {
                isVertical = true;
                normAmount = colDXMin;
                normAmountMax = colDXMax;
                altAmountMin = colDYMin;
                altAmountMax = colDYMax;
            }
            else
            {
                isVertical = false;
                normAmount = colDYMin;
                normAmountMax = colDYMax;
                altAmountMin = colDXMin;
                altAmountMax = colDXMax;
            }

            // First test the common path, not doing any additional filling.
            for (int i = 0; i < 2; ++i)
            {
                // The first pass offsets the lines back by the min extent and the second forward
                // by the max extent.
                int off = (i == 0 ? -altAmountMin : altAmountMax);
                int dx = (isVertical ? 0 : off);
                int dy = (!isVertical ? 0 : off);

                // For example, a min of 3 and a max of 3 give six lines per pass, offset -3 to 2,
                // so twelve lines in all. If both are zero, no line runs and the test passes.
                for (int n = 0; n < normAmount + normAmountMax; ++n)
                {
                    int dxFlip = (!isVertical ? 0 : n - normAmount) + dx;
                    int dyFlip = (isVertical ? 0 : n - normAmount) + dy;

                    int lineStartX = colX + dxFlip;
                    int lineStartY = colY + dyFlip;
                    int lineEndX = colEndX + dxFlip;
                    int lineEndY = colEndY + dyFlip;
                    // Lines with either end off the grid are skipped instead of failing, so
                    // footprints hanging over the map border do not block.
                    if (lineStartX < 0 || lineEndX < 0 || lineStartY < 0 || lineEndY < 0 || lineStartX >= colMapWidth || lineEndX >= colMapWidth || lineStartY >= colMapHeight || lineEndY >= colMapHeight)
                    {
                        continue;
                    }
                    if (!TestLine(lineStartX, lineStartY, lineEndX, lineEndY, me))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Scans the path from the goal back to CurPoint and takes the farthest point that is
        /// within range and visible. On the way it updates the Path's cache fields. When nothing
        /// qualifies it falls back to the last BestPoint.
        /// </summary>
        private Point GetNextPoint(Character me, int colX, int colY, int colDXMin, int colDYMin, int colDXMax, int colDYMax, int colDXMinThin, int colDYMinThin, int colDXMaxThin, int colDYMaxThin, int colMapWidth, int colMapHeight)
        {
            List<Point> path = me.MyPath.Points;
            if (path.Count == 0)
            {
                // An empty path returns the character's own cell, which GetPathingMoveDest treats
                // as a failed path.
                return new Point(colX, colY);
            }

            // Start at the end (the goal is last), iterate backwards, i from path.Count - 1 to me.MyPath.CurPoint.
            for (int i = path.Count - 1; i >= me.MyPath.CurPoint && i >= 0; --i)
            {
                Point p = path[i];

                // Immediately skip if it's too far away, since these values are constant when the waypoints are small.
                int dx = colX - p.X;
                int dy = colY - p.Y;
                int dist2 = dx * dx + dy * dy;
                // Squared distance in cells, so the cut-off is 120 cells, or 480 pixels.
                if (dist2 <= 120 * 120 * 1)
                {
                    // If it's our final goal, use the thin set. Otherwise, use the regular set.
                    if (i == path.Count - 1)
                    {
                        // The goal is tested with the unpadded footprint, so it can be reached
                        // even when the padded one would touch walls.
                        if (!TestVisibility(colX, colY, colDXMinThin, colDYMinThin, colDXMaxThin, colDYMaxThin, p.X, p.Y, colMapWidth, colMapHeight, me))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (!TestVisibility(colX, colY, colDXMin, colDYMin, colDXMax, colDYMax, p.X, p.Y, colMapWidth, colMapHeight, me))
                        {
                            continue;
                        }
                    }


                    // Set curIndex, if necessary.
                    if (me.MyPath.CurPoint != i)
                    {
                        // Moving to a different waypoint invalidates the cached subdivision
                        // progress.
                        me.MyPath.CurPoint = i;
                        me.MyPath.CurSubdivision = 0;
                    }

                    // Return point if goal.
                    if (i == path.Count - 1)
                    {
                        me.MyPath.BestPoint = p;
                        return p;
                    }

                    // Otherwise, try to subdivide. Notice that this does 5 tests EXPENSIVE TESTS at once here.
                    Point pp = path[i+1];
                    // A binary search along the segment toward the next point. Each visible probe
                    // moves forward by a halving amount, and each blocked probe moves back by it.
                    float step = 0.5f;
                    float scaleDown = 0.25f;
                    byte flags = 0;
                    Point pCur = new Point(p.X, p.Y);

                    float x = p.X;
                    float y = p.Y;
                    float xDiff = pp.X - x;
                    float yDiff = pp.Y - y;

                    // Doing 5 of these steps may be a silly idea, since it's expensive.
                    for (int s = 0; s < 5; ++s)
                    {
                        int probeX = (int)(x + step * xDiff);
                        int probeY = (int)(y + step * yDiff);
                        dx = colX - probeX;
                        dy = colY - probeY;
                        dist2 = dx * dx + dy * dy;
                        bool notInRange = dist2 > 120 * 120;
                        // Should this notInRange thing be here? It shouldn't hurt either way.
                        if (!notInRange && TestVisibility(colX, colY, colDXMin, colDYMin, colDXMax, colDYMax, probeX, probeY, colMapWidth, colMapHeight, me))
                        {
                            // Hits are recorded most significant bit first, so larger flags mean
                            // farther along. For example, a hit at 0.5, a miss at 0.75 and a hit
                            // at 0.625 give 128 | 32 = 160.
                            flags |= (byte)((128 >> s));
                            step += scaleDown;
                            pCur.X = probeX;
                            pCur.Y = probeY;
                        }
                        else
                        {
                            step -= scaleDown;
                        }
                        scaleDown /= 2;
                    }

                    // Okay, we're at the goal, we have a subdivision, which is different from last time, to use.
                    if (i == me.MyPath.CurPoint && flags >= me.MyPath.CurSubdivision)
                    {
                        // Hack for skipping

                        int distX = Math.Abs(pCur.X - colX);
                        int distY = Math.Abs(pCur.Y - colY);
                        int numOk = 3;
                        // If the chosen point is within 3 cells on both axes, the character is
                        // already there, so it advances to the next waypoint and heads straight
                        // for it.
                        if (distX < numOk && distY < numOk)
                        {
                            pCur = pp;
                            me.MyPath.CurPoint = i + 1;
                            me.MyPath.CurSubdivision = 0;
                            me.MyPath.BestPoint = pCur;
                            return pCur;
                        }

                        me.MyPath.CurSubdivision = flags;
                        me.MyPath.BestPoint = pCur;
                        return pCur;
                    }
                }
            }
            
            // No visible points. Let's just stay here.
            return me.MyPath.BestPoint;
        }

        public Point GetPathingMoveDest(Character me, int endX, int endY, int width, int height)
        {
            // Returns (0,0) as a dummy destination while the map is still loading.
            if (!Loaded() || collisionData.Asset == null)
            {
                return new Point(0, 0);
            }

            int x = me.Position.X;
            int y = me.Position.Y;

            int halfWidthMe = width / 2;
            int halfHeightMe = height / 2;

            // The padded footprint, grown by G.CollisionAvoidanceBuffer on each side, keeps routes
            // off walls. The plain one is used for the goal and for choosing waypoints.
            int paddedWidth = width + G.CollisionAvoidanceBuffer * 2;
            int paddedHeight = height + G.CollisionAvoidanceBuffer * 2;

            int halfWidth = paddedWidth / 2;
            int halfHeight = paddedHeight / 2;

            int normX = x / 4;
            // Cell counts from the character's cell out to each padded edge. For example, x = 100
            // with a half-width of 20 gives cell 25, with edges in cells 20 and 30, so both counts
            // are 5.
            int colDXMin = normX - (x - halfWidth) / 4;
            int colDXMax = (x + halfWidth) / 4 - normX;
            int normY = y / 4;
            int colDYMin = normY - (y - halfHeight) / 4;
            int colDYMax = (y + halfHeight) / 4 - normY;

            int endXNorm = endX / 4;
            int endYNorm = endY / 4;

            // Secondary results.
            int thinDXMin = normX - (x - halfWidthMe) / 4;
            int thinDXMax = (x + halfWidthMe) / 4 - normX;
            int thinDYMin = normY - (y - halfHeightMe) / 4;
            int thinDYMax = (y + halfHeightMe) / 4 - normY;

            // Map constants.
            int mapWidth = collisionData.Asset.Width;
            int mapHeight = collisionData.Asset.Height;

            // Initialize path.
            if (me.MyPath == null)
            {
                me.MyPath = new Path();
                
                // Find closest waypoint to me. Regrettably a Θ(N) operation. Look into using a tree, or something.
                int bestDist = int.MaxValue;
                Node start = null;
                // Picks the nearest waypoint the unpadded footprint can see, by squared cell
                // distance. The visibility test runs only on candidates that are already closer,
                // to limit its cost.
                for (int i = 0; i < NodeField.Length; ++i)
                {
                    Node n = NodeField[i];
                    Waypoint wp = n.Me;
                    int offX = normX - wp.Pos.X;
                    int offY = normY - wp.Pos.Y;
                    int distSquared = offX * offX + offY * offY;
                    if (distSquared < bestDist && TestVisibility(normX, normY, thinDXMin, thinDYMin, thinDXMax, thinDYMax, wp.Pos.X, wp.Pos.Y, mapWidth, mapHeight, me))
                    {
                        bestDist = distSquared;
                        start = n;
                    }
                }
                // Without a visible start or end waypoint, the path stays empty, and the
                // empty-path handling below discards it so the next call plans again.
                if( start != null )
                {
                    // Find closest waypoint to goal. Redundant if we could check for changes in the goal.
                    bestDist = int.MaxValue;
                    Node end = null;
                    for (int i = 0; i < NodeField.Length; ++i)
                    {
                        Node n = NodeField[i];
                        Waypoint wp = n.Me;
                        int offX = endXNorm - wp.Pos.X;
                        int offY = endYNorm - wp.Pos.Y;
                        int distSquared = offX * offX + offY * offY;
                        if (distSquared < bestDist && TestVisibility(endXNorm, endYNorm, thinDXMin, thinDYMin, thinDXMax, thinDYMax, wp.Pos.X, wp.Pos.Y, mapWidth, mapHeight, me))
                        {
                            bestDist = distSquared;
                            end = n;
                        }
                    }

                    if( end != null )
                    {
                        // BuildPath adds nothing when there is no route, but the goal cell is
                        // still appended, leaving a path that holds only the goal.
                        BuildPath(me.MyPath, start, end);

                        // Add the final point.
                        me.MyPath.Points.Add(new Point(endXNorm, endYNorm));
                        
                    }
                }

                if( me.MyPath.Points.Count > 0 )
                {
                    // Seeds the fallback destination with the first route point.
                    me.MyPath.BestPoint = new Point();
                    me.MyPath.BestPoint.X = me.MyPath.Points[0].X;
                    me.MyPath.BestPoint.Y = me.MyPath.Points[0].Y;
                }
            }

            Point p = GetNextPoint(me, normX, normY, colDXMin, colDYMin, colDXMax, colDYMax, thinDXMin, thinDYMin, thinDXMax, thinDYMax, mapWidth, mapHeight);
            // Getting back its own cell while away from the goal means no progress is possible.
            // Clearing MyPath forces a fresh plan on the next call, and this call still returns
            // the current cell.
            if (p.X == normX && p.Y == normY)
            {
                if (normX != endXNorm || normY != endYNorm)
                {
                    me.MyPath = null;
                }
            }

            // Don't interpolate the final point.
            Point ret;
            // The exact goal pixel is returned. Other points map to the centre of their cell, so
            // cell (25,30) becomes pixel (102,122).
            if (p.X == endXNorm && p.Y == endYNorm)
            {
                ret = new Point(endX, endY);
            }
            else
            {
                // Convert back to pixel coordinates.
                ret = new Point(p.X * 4 + 2, p.Y * 4 + 2);
            }
            return ret;
        }

        /// <summary>
        /// Per-waypoint A* record. OpenOrClosed is compared against stamps that change with each
        /// search, so searches need not clear it.
        /// </summary>
        public class Node
        {
            public Waypoint Me;
            public Node From;
            public float Cost;
            public float Heuristic;
            public float Score;
            public int OpenOrClosed;

            public Node(Waypoint me)
            {
                Me = me;
            }
        }

        /// <summary>
        /// Parallel to the collision asset's waypoints. It is null until Loaded builds it.
        /// </summary>
        public Node[] NodeField;

        /// <summary>
        /// Clears every stamp so that none can match the stamps of the restarted sequence.
        /// </summary>
        public void ResetNodeField()
        {
            if( NodeField == null )
            {
                return;
            }

            OpenClosedBase = 0;
            for (int i = 0; i < NodeField.Length; ++i )
            {
                NodeField[i].OpenOrClosed = 0;
            }
        }

        /// <summary>
        /// Each search uses base+1 for open and base+2 for closed, then adds 3. Stamps left by
        /// earlier searches therefore never match. For example, the first search uses 1 and 2 and
        /// the next uses 4 and 5.
        /// </summary>
        public int OpenClosedBase;
        private void BuildPath(Path path, Map.Node start, Map.Node goal)
        {
            int open = OpenClosedBase + 1;
            int closed = OpenClosedBase + 2;

            float startHeuristic = H(start, goal);
            start.Cost = 0;
            start.Heuristic = startHeuristic;
            start.Score = 0;
            start.From = null;
            start.OpenOrClosed = open;

            List<Node> list = new List<Node>();
            list.Add(start);
            Node result = null;
            // The open list is searched linearly for the lowest score. On a tie the earliest entry
            // wins.
            while( list.Count > 0 )
            {
                // Find the best node.
                Node best = null;
                int bestIndex = 0;
                for(int i = 0; i < list.Count; ++i )
                {
                    Node n = list[i];
                    if( best == null || n.Score < best.Score )
                    {
                        best = n;
                        bestIndex = i;
                    }
                }

                list.RemoveAt(bestIndex);
                best.OpenOrClosed = closed;
                // The goal is tested when it is removed from the open list, not when it is
                // discovered, so its cost is final.
                if( best == goal )
                {
                    result = best;
                    break;
                }

                Waypoint wp = best.Me;
                for( int i = 0; i < wp.VisibleWaypointIndices.Length; ++i )
                {
                    Node n = NodeField[wp.VisibleWaypointIndices[i]];
                    Waypoint neighbourWp = n.Me;
                    // Closed nodes are settled, so they are never reopened.
                    if( n.OpenOrClosed == closed )
                    {
                        continue;
                    }

                    float dx = wp.Pos.X - neighbourWp.Pos.X;
                    float dy = wp.Pos.Y - neighbourWp.Pos.Y;
                    Vector2 diff = new Vector2(dx, dy);
                    // Edge cost is the straight-line distance between waypoints, in cells.
                    float nodeCost = diff.Length();
                    float newCost = nodeCost + best.Cost;

                    if( n.OpenOrClosed == open )
                    {
                        // Only a cheaper route replaces an open node's parent. The heuristic stays
                        // as computed when the node was first opened.
                        if( newCost < n.Cost )
                        {
                            n.Cost = newCost;
                            n.Score = newCost + n.Heuristic;
                            n.From = best;
                        }
                    }
                    else
                    {
                        n.From = best;
                        n.Cost = newCost;
                        n.Heuristic = H(n, goal);
                        n.Score = n.Cost + n.Heuristic;
                        n.OpenOrClosed = open;
                        list.Add(n);
                    }
                }
            }

            // The stamps advance even when no route is found. Near int.MaxValue everything is
            // reset so the stamps cannot overflow.
            OpenClosedBase += 3;
            if( OpenClosedBase > int.MaxValue - 50 )
            {
                ResetNodeField();
            }

            if( result == null )
            {
                return;
            }

            List<Point> pointList = new List<Point>();
            Node currentResult = result;
            // Follows the parent links from the goal back to the start, then appends the points in
            // reverse so they run from start to goal.
            while( currentResult.From != null )
            {
                pointList.Add(currentResult.Me.Pos);
                currentResult = currentResult.From;
            }
            pointList.Add(currentResult.Me.Pos);
            for (int i = pointList.Count - 1; i >= 0; --i )
            {
                path.Points.Add(pointList[i]);
            }
        }

        /// <summary>
        /// The straight-line distance never exceeds the sum of the Euclidean edge costs, so the
        /// first goal removed from the open list lies on a shortest route.
        /// </summary>
        private float H(Map.Node test, Map.Node goal)
        {
            float dx = goal.Me.Pos.X - test.Me.Pos.X;
            float dy = goal.Me.Pos.Y - test.Me.Pos.Y;
            Vector2 diff = new Vector2(dx, dy);
            return diff.Length();
        }

        public void WarpReturningAIHome()
        {
            // Iterates over a copy so that WarpMeHome can change this map's character list during
            // the loop.
            List<Character> tempCharacters = new List<Character>();
            tempCharacters.AddRange(characters);
            foreach (Character c in tempCharacters)
            {
                if( c.ReturningHome )
                {
                    c.WarpMeHome();
                }
            }
        }
#endregion
    }
}
