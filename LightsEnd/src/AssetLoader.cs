/*
 * Loads game assets asynchronously on one dedicated thread. The public Load* methods wrap a name
 * in an AssetData handle and add it under a lock to a per-type pending collection. They return the
 * handle at once, and the thread later fills its Asset. Init must run before anything gets loaded,
 * and Dispose stops the thread. The loop checks the collections in a fixed order and restarts from
 * the top after each single load, so types checked earlier go first whenever both have work.
 */
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Threading;
using LightsEndData;

namespace LightsEnd
{
  class AssetLoader
  {
    /// <summary>
    /// Holds the name being loaded while a load runs and is reset to empty afterwards; only the
    /// loader thread writes it, with no lock.
    /// </summary>
    public static string CurrentlyLoadingAsset = ""; 

    private static Queue<AssetData<CollisionData>> pendingCollisionData = new Queue<AssetData<CollisionData>>();
    private static Queue<AssetData<SpriteFont>> pendingFonts = new Queue<AssetData<SpriteFont>>();
    private static Queue<AssetData<MapData>> pendingMaps = new Queue<AssetData<MapData>>();
    private static Queue<AssetData<ZoneData>> pendingZones = new Queue<AssetData<ZoneData>>();
    private static Queue<AssetData<AnimatableData>> pendingAnimatables = new Queue<AssetData<AnimatableData>>();
    private static Queue<AssetData<SFXBank>> pendingSFXBanks = new Queue<AssetData<SFXBank>>();
    private static Queue<AssetData<MusicBank>> pendingMusicBanks = new Queue<AssetData<MusicBank>>();
    private static Queue<AssetData<CharacterData>> pendingCharacters = new Queue<AssetData<CharacterData>>();
    private static Queue<AssetData<PropData>> pendingProps = new Queue<AssetData<PropData>>();
    private static Queue<AssetData<Effect>> pendingEffects = new Queue<AssetData<Effect>>();
    private static Queue<AssetData<StageData>> pendingStageData = new Queue<AssetData<StageData>>();
    /// <summary>
    /// A List rather than a Queue because LoadTextureUrgent has to reorder it or insert at index 0;
    /// LoadPendingTextures always takes index 0, so it is still served front first.
    /// </summary>
    private static List<AssetData<Texture2D>> pendingTextures = new List<AssetData<Texture2D>>();

    private static Thread assetLoaderThread;
    
    public static void Init()
    {
      assetLoaderThread = new Thread(AssetLoaderThread);
      // A foreground thread keeps the process alive while it runs, and this loop never returns on
      // its own, so the thread ends only when Dispose aborts it.
      assetLoaderThread.IsBackground = false;
      assetLoaderThread.Priority = ThreadPriority.Normal;
      assetLoaderThread.Name = "AssetLoader";
      assetLoaderThread.Start();
    }
    
    public static void Dispose()
    {
      if (assetLoaderThread != null)
      {
        assetLoaderThread.Abort();
      }
    }
    
    /// <summary>
    /// Each pass loads at most one asset and continue jumps back to the effects queue, so an effect
    /// requested while many textures are pending is loaded before the next texture. Only when every
    /// collection is empty does the thread sleep 10 ms and poll again.
    /// </summary>
    private static ThreadStart AssetLoaderThread = new ThreadStart(delegate
    {
      Thread.CurrentThread.SetProcessorAffinity(new int[] { 4 });
      while (true)
      {
        if (LoadPending(pendingEffects)) continue;
        if (LoadPending(pendingFonts)) continue;
        if (LoadPending(pendingCharacters)) continue;
        if (LoadPending(pendingProps)) continue;
        if (LoadPending(pendingAnimatables)) continue;
        if (LoadPending(pendingZones)) continue;
        if (LoadPending(pendingMaps)) continue;
        if (LoadPendingCollisionData()) continue;
        if (LoadPendingStageData()) continue;
        if (LoadPendingMusicBanks()) continue;
        if (LoadPendingTextures()) continue;
        if (LoadPendingSFXBanks()) continue;
        Thread.Sleep(10);
      }
    });

    /// <summary>
    /// Shared path for assets read through the game's ContentManager. The Count check runs before
    /// the lock is taken, and a dequeued request counts as handled, returning true, even when
    /// nothing is loaded.
    /// </summary>
    private static bool LoadPending<T>(Queue<AssetData<T>> pendingQueue)
    {
      if (pendingQueue.Count == 0)
        return false;

      AssetData<T> pendingData;
      lock (pendingQueue)
      {
        pendingData = pendingQueue.Dequeue();
      }

      var name = pendingData.Name;
      CurrentlyLoadingAsset = name;

      var game = LightsEndGame.Get();

      if (game != null) //will be null on a dedicated server
      {
        // The load runs while holding game.Abort's lock; if its Abort flag is set, the request is
        // consumed but Asset stays null, so code polling that handle never sees it filled.
        lock (game.Abort)
        {
          if (!game.Abort.Abort)
            pendingData.Asset = game.Content.Load<T>(name);
        }
      }

      CurrentlyLoadingAsset = "";

      return true;
    }

    /// <summary>
    /// Same steps as LoadPending, but it takes from the front of the texture list, which
    /// LoadTextureUrgent may just have reordered.
    /// </summary>
    private static bool LoadPendingTextures()
    {
      if (pendingTextures.Count == 0)
        return false;

      AssetData<Texture2D> pendingData;
      lock (pendingTextures)
      {
        pendingData = pendingTextures[0];
        pendingTextures.RemoveAt(0);
      }

      var name = pendingData.Name;
      CurrentlyLoadingAsset = name;

      var game = LightsEndGame.Get();

      if (game != null)
      {
        lock (game.Abort)
        {
          if (!game.Abort.Abort)
            pendingData.Asset = game.Content.Load<Texture2D>(name);
        }
      }

      CurrentlyLoadingAsset = "";

      return true;
    }

    /// <summary>
    /// Read straight from a file rather than through ContentManager, with no game or abort check,
    /// so it loads even when no game instance exists; the name "maps/cave" becomes
    /// "Content/maps/cave.dat".
    /// </summary>
    private static bool LoadPendingCollisionData()
    {
      if (pendingCollisionData.Count == 0)
        return false;

      AssetData<CollisionData> pendingData;
      lock (pendingCollisionData)
      {
        pendingData = pendingCollisionData.Dequeue();
      }

      var name = pendingData.Name;
      CurrentlyLoadingAsset = name;
      var fileName = "Content/" + name + ".dat";
      pendingData.Asset = LightsEndData.CollisionData.Read(fileName);

      CurrentlyLoadingAsset = "";

      return true;
    }

    /// <summary>
    /// Uses the same path pattern with a .txt extension and likewise skips the game and abort
    /// checks.
    /// </summary>
    private static bool LoadPendingStageData()
    {
      if (pendingStageData.Count == 0)
        return false;

      AssetData<StageData> pendingData;
      lock (pendingStageData)
      {
        pendingData = pendingStageData.Dequeue();
      }

      var name = pendingData.Name;
      CurrentlyLoadingAsset = name;
      var fileName = "Content/" + name + ".txt";
      pendingData.Asset = StageData.Read(fileName);

      CurrentlyLoadingAsset = "";

      return true;
    }

    /// <summary>
    /// The SFXBank constructor runs here on the loader thread; while it creates its wave bank it
    /// raises AudioManager.AudioLoadingFlag, so cues played in the meantime are queued rather than
    /// played.
    /// </summary>
    private static bool LoadPendingSFXBanks()
    {
      if (pendingSFXBanks.Count == 0)
        return false;

      AssetData<SFXBank> pendingData;
      lock (pendingSFXBanks)
      {
        pendingData = pendingSFXBanks.Dequeue();
      }

      var name = pendingData.Name;
      CurrentlyLoadingAsset = name;
      pendingData.Asset = new SFXBank(name);

      CurrentlyLoadingAsset = "";

      return true;
    }

    private static bool LoadPendingMusicBanks()
    {
      if (pendingMusicBanks.Count == 0)
        return false;

      AssetData<MusicBank> pendingData;
      lock (pendingMusicBanks)
      {
        pendingData = pendingMusicBanks.Dequeue();
      }

      var name = pendingData.Name;
      CurrentlyLoadingAsset = name;
      pendingData.Asset = new MusicBank(name);

      CurrentlyLoadingAsset = "";

      return true;
    }
    
    /// <summary>
    /// Every call makes a new handle, so asking twice for one name queues two loads. The caller
    /// polls the returned handle's Asset, which stays null until the loader thread reaches it.
    /// </summary>
    private static AssetData<T> Load<T>(string name, Queue<AssetData<T>> pendingQueue)
    {
      var pendingData = new AssetData<T>(name);
      lock (pendingQueue)
      {
        pendingQueue.Enqueue(pendingData);
      }

      return pendingData;
    }

    public static AssetData<CollisionData> LoadCollision(string name)
    {
      return Load(name, pendingCollisionData);
    }

    public static AssetData<SpriteFont> LoadFont(string name)
    {
      return Load(name, pendingFonts);
    }

    public static AssetData<MapData> LoadMap(string name)
    {
      return Load(name, pendingMaps);
    }

    public static AssetData<ZoneData> LoadZone(string name)
    {
      return Load(name, pendingZones);
    }

    public static AssetData<AnimatableData> LoadAnimatable(string name)
    {
      return Load(name, pendingAnimatables);
    }

    public static AssetData<SFXBank> LoadSFXBank(string name)
    {
      return Load(name, pendingSFXBanks);
    }

    public static AssetData<MusicBank> LoadMusicBank(string name)
    {
      return Load(name, pendingMusicBanks);
    }

    public static AssetData<CharacterData> LoadCharacter(string name)
    {
      return Load(name, pendingCharacters);
    }

    public static AssetData<PropData> LoadProp(string name)
    {
      return Load(name, pendingProps);
    }

    public static AssetData<Effect> LoadEffect(string name)
    {
      return Load(name, pendingEffects);
    }

    public static AssetData<StageData> LoadStage(string name)
    {
      return Load(name, pendingStageData);
    }

    /// <summary>
    /// Appends at the back, so the texture waits behind all textures already requested and behind
    /// every non-empty collection the loop checks first.
    /// </summary>
    public static AssetData<Texture2D> LoadTexture(string name)
    {
      var pendingData = new AssetData<Texture2D>(name);
      lock (pendingTextures)
      {
        pendingTextures.Add(pendingData);
      }

      return pendingData;
    }
    
    /// <summary>
    /// A request with this name that is still pending moves to index 0 and its handle is returned,
    /// so it is not queued twice; [a, b, c] with an urgent c becomes [c, a, b]. Otherwise a new
    /// request goes to the front. A texture already loaded is no longer in the list, so it is
    /// requested again.
    /// </summary>
    public static AssetData<Texture2D> LoadTextureUrgent(string name)
    {
      lock (pendingTextures)
      {
        for (var i = 0; i < pendingTextures.Count; i++)
        {
          var t = pendingTextures[i];
          if (t.Name == name)
          {
            pendingTextures.RemoveAt(i);
            pendingTextures.Insert(0, t);
            return t;
          }
        }

        var pendingData = new AssetData<Texture2D>(name);
        pendingTextures.Insert(0, pendingData);
        return pendingData;
      }
    }
  }
}
