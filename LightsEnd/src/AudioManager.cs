/*
 * Plays sound effects and music through XACT banks from a static manager that both the game and
 * the loader thread touch. Banks are requested through AssetManager and stay unusable until their
 * Asset is filled. The per-call Update plays held music and cues, ticks each loaded engine and
 * advances music fades. AudioUpdateLock and AudioLoadingFlag keep Update and cue playback away
 * while an SFXBank builds its wave bank. MusicBank holds one current cue and one pending cue, and
 * it cross-fades by fading the current cue out before starting the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Audio;

namespace LightsEnd
{
  public class AudioManager
  {
    public static string AudioSettingsPath = "Content\\Audio\\LightsEndAudio.xgs";
    /// <summary>
    /// The SFXBank constructor sets this while it builds its wave bank; while it is true, Update
    /// returns early and SFXBank.PlayCue queues cues instead of playing them.
    /// </summary>
    public static bool AudioLoadingFlag = false;
    public static AudioUpdateLockType AudioUpdateLock = new AudioUpdateLockType();
    public class AudioUpdateLockType { }

    /// <summary>
    /// Every bank requested through LoadSFXBank is registered here whether or not it has loaded
    /// yet; entries whose Asset is still null are skipped.
    /// </summary>
    private static List<AssetData<SFXBank>> sfxBanks = new List<AssetData<SFXBank>>();
    private static AssetData<MusicBank> musicBank;
   
    public class QueuedCue
    {
      public SFXBank SfxBank;
      public string CueName;

      public QueuedCue(SFXBank bank, string cueName)
      {
        this.SfxBank = bank;
        this.CueName = cueName;
      }
    }
    public static List<QueuedCue> QueuedCues = new List<QueuedCue>();

    public static void Dispose()
    {
      foreach (var sfxBank in sfxBanks)
      {
        if (sfxBank.Asset != null)
          sfxBank.Asset.Dispose();
      }

      var music = GetMusicBank();
      if (music != null)
        music.Dispose();
    }

    public static void LoadMusic()
    {
      if (musicBank == null)
      {
        musicBank = AssetManager.LoadMusicBank("music");
      } 
    }

    /// <summary>
    /// Becomes true only after MusicBank.Update has run once, and every music call waits for it.
    /// </summary>
    private static bool musicUpdateRunOnce = false;
    public static bool MusicReady()
    {
      if (!musicUpdateRunOnce)
        return false;
      if (musicBank == null)
        return false;
      return musicBank.Asset != null;
    }

    public static AssetData<SFXBank> LoadSFXBank(string name)
    {
      var asset = AssetManager.LoadSFXBank(name);
      sfxBanks.Add(asset);
      return asset;
    }
    
    /// <summary>
    /// Only the latest music request made before the bank is ready is kept; any earlier one is
    /// overwritten.
    /// </summary>
    private static string queuedMusic = "";
    private static float queuedMusicFadeInDuration = 0;
    public static void Update(float dt)
    {
      if (!G.EnableSound)
        return;

      lock (AudioUpdateLock)
      {
        if (AudioLoadingFlag)
          return;

        // This check runs before musicPlayer.Update, so on the first Update after the bank loads,
        // MusicReady is still false and the held music starts one call later.
        if (queuedMusic != "" && MusicReady())
        {
          PlayMusic(queuedMusic, false, queuedMusicFadeInDuration);
          queuedMusic = "";
          queuedMusicFadeInDuration = 0;
        }

        // Copying and clearing first means a cue that PlayCue re-queues, if AudioLoadingFlag gets
        // set meanwhile, lands in the emptied list for the next call instead of changing the list
        // being iterated.
        var cuesToPlay = new List<QueuedCue>();
        foreach (var cue in QueuedCues)
        {
          cuesToPlay.Add(cue);     
        }

        QueuedCues.Clear();

        foreach (var cue in cuesToPlay)
        {
          cue.SfxBank.PlayCue(cue.CueName);
        }

        foreach (var sfxBank in sfxBanks)
        {
          if (sfxBank.Asset != null)
            sfxBank.Asset.Update();
        }

        var musicPlayer = GetMusicBank();
        if (musicPlayer != null)
        {
          musicPlayer.Update(dt);
          musicUpdateRunOnce = true;
        }
      }
    }

    /// <summary>
    /// Returns the first registered bank with that name, or null if none matches or its Asset is
    /// still loading, in which case PlayCue drops the cue.
    /// </summary>
    private static SFXBank GetSFXBank(string name)
    {
      foreach (var bank in sfxBanks)
      {
        if (bank.Name == name)
          return bank.Asset;
      }

      return null;
    }
    
    private static MusicBank GetMusicBank()
    {
      return musicBank?.Asset;
    }
    
    public static void PlayCue(string bankName, string cueName)
    {
      if (!G.EnableSound)
      return;

      var bank = GetSFXBank(bankName);

      if (bank == null)
        return;

      bank.PlayCue(cueName);
    }

    public static void PlayMusic(string cueName, bool fadePrevious, float fadeInTime)
    {
      if (!G.EnableSound)
      return;

      var bank = GetMusicBank();
      // Until the bank is loaded and updated, the request is stored for Update to play later; the
      // music calls below simply do nothing in that state.
      if (bank == null || !musicUpdateRunOnce)
      {
        queuedMusic = cueName;
        queuedMusicFadeInDuration = fadeInTime;
        return;
      }

      bank.PlayMusic(cueName, fadePrevious, fadeInTime);
    }

    public static void StopMusic()
    {
      var bank = GetMusicBank();
      if (bank == null || !musicUpdateRunOnce)
        return;

      bank.StopMusic();
    }

    public static void QuietMusicVolume()
    {
      var bank = GetMusicBank();
      if (bank == null || !musicUpdateRunOnce)
        return;

      bank.QuietVolume();
    }

    public static void RestoreMusicVolume()
    {
      var bank = GetMusicBank();
      if (bank == null || !musicUpdateRunOnce)
        return;

      bank.RestoreVolume();
    }

    public static void FadeMusic(float fadeTime)
    {
      var bank = GetMusicBank();
      if (bank == null || !musicUpdateRunOnce)
        return;

      bank.Fade(fadeTime);
    }
  }

  public class AudioBank
  {
    protected AudioEngine audioEngine;
    protected SoundBank soundBank;
    protected WaveBank waveBank;

    /// <summary>
    /// Creates only the engine and sound bank; subclasses add the wave bank. Valid needs all three,
    /// so the bank is unusable until a subclass sets it. Without audio hardware every field is
    /// cleared and later calls do nothing.
    /// </summary>
    protected AudioBank(string bankName)
    {
      try
      {
        var audioFile = "Content\\Audio\\" + bankName + "SoundBank.xsb";
        audioEngine = new AudioEngine(AudioManager.AudioSettingsPath);
        soundBank = new SoundBank(audioEngine, audioFile);
      }
      catch (NoAudioHardwareException)
      {
        Invalidate();
      }
    }

    protected bool Valid()
    {
      return audioEngine != null && soundBank != null && waveBank != null;
    }

    protected void Invalidate()
    {
      audioEngine = null;
      waveBank = null;
      soundBank = null;
    }
    
    protected Cue GetCue(string cueName)
    {
      if (string.IsNullOrEmpty(cueName))
        return null;

      if (!Valid())
        return null;

      return soundBank.GetCue(cueName);
    }

    public void Update()
    {
      if (audioEngine != null)
        audioEngine.Update();
    }

    /// <summary>
    /// Disposes the sound bank, then the wave bank, then the engine, nulling each so a second call
    /// skips them.
    /// </summary>
    public virtual void Dispose()
    {
      if (soundBank != null)
      {
        soundBank.Dispose();
        soundBank = null;
      }

      if (waveBank != null)
      {
        waveBank.Dispose();
        waveBank = null;
      }

      if (audioEngine != null)
      {
        audioEngine.Dispose();
        audioEngine = null;
      }
    }
  }

  public class SFXBank : AudioBank
  {
    public SFXBank(string bankName) : base(bankName)
    {
      try
      {
        var waveFile = "Content\\Audio\\" + bankName + "WaveBank.xwb";
        AudioManager.AudioLoadingFlag = true;

        // Taking and releasing the lock after raising the flag waits out any Update already
        // running on another thread; Updates that start later see the flag and return early until
        // the wave bank exists.
        lock (AudioManager.AudioUpdateLock)
        {
        }

        waveBank = new WaveBank(audioEngine, waveFile);

        AudioManager.AudioLoadingFlag = false;
      }
      catch (NoAudioHardwareException)
      {
        // The flag is cleared on failure too; if it were left set, Update would keep returning
        // early.
        AudioManager.AudioLoadingFlag = false;
        Invalidate();
      }
    }
    
    public void PlayCue(string cueName)
    {
      if (!Valid())
        return;

      lock (AudioManager.AudioUpdateLock)
      {
        //If a sound wasn't cleaned up very well it could crash
        if (AudioManager.AudioLoadingFlag)
          AudioManager.QueuedCues.Add(new AudioManager.QueuedCue(this, cueName));
        else
        {
          soundBank.PlayCue(cueName);
        }
      }
    }
  }

  public class MusicBank : AudioBank
  {
    /// <summary>
    /// During a fade out, musicFadeTime counts up from 0 toward musicFadeDuration; during a fade
    /// in, musicFadeInTime counts toward musicFadeInDuration. The cue's Volume variable follows
    /// these counters in Update.
    /// </summary>
    private float musicFadeDuration = 1f;
    private float musicFadeInDuration = 1f;
    private Cue musicCue;
    /// <summary>
    /// The cue that starts once the current fade out ends; only one is held, and a newer request
    /// disposes it.
    /// </summary>
    private Cue nextMusicCue;
    private float nextMusicFadeInDuration = 0;
    private bool musicFading = false;
    private float musicFadeTime = 0f;
    private bool musicFadingIn = false;
    private float musicFadeInTime = 0f;

    /// <summary>
    /// While this is set, Update freezes any fade in progress at its current point.
    /// </summary>
    private bool musicQuiet = false;

    public MusicBank(string bankName) : base(bankName)
    {
      try
      {
        var waveFile = "Content\\Audio\\" + bankName + "WaveBank.xwb";
        // The four-argument WaveBank constructor opens a streaming wave bank, so music is read as
        // it plays instead of being loaded whole.
        waveBank = new WaveBank(audioEngine, waveFile, 0, 4);
      }
      catch (NoAudioHardwareException)
      {
        Invalidate();
      }
    }

    /// <summary>
    /// With no cue playing, the new one starts at once. When fadePrevious is false, the current cue
    /// stops, any pending cue is dropped and the new one starts. When fadePrevious is true, the new
    /// cue is stored as next and a fade out of length 1 begins; Update starts the stored cue when
    /// that fade ends. A fade in sets Volume to 0 before Play, and Update raises it.
    /// </summary>
    public void PlayMusic(string cueName, bool fadePrevious, float fadeInTime)
    {
      if (!Valid())
        return;

      if (musicCue != null && musicCue.Name == cueName)
        return; //Already playing

      if (musicCue == null) //First cue, play it easily
      {
        musicCue = GetCue(cueName);
        if (musicCue != null)
        {
          if (fadeInTime > 0)
          {
            musicFadingIn = true;
            musicFadeInTime = 0;
            musicFadeInDuration = fadeInTime;
            musicCue.SetVariable("Volume", 0);
          }
          musicCue.Play();
        }
      }
      else if (!fadePrevious) //Overlay music
      {
        var newMusic = GetCue(cueName);
        if (newMusic != null)
        {
          StopMusic();
          if (nextMusicCue != null)
            nextMusicCue.Dispose();
          nextMusicCue = null;
        musicCue = newMusic;
        if (fadeInTime > 0)
        {
          musicFadingIn = true;
          musicFadeInTime = 0;
          musicFadeInDuration = fadeInTime;
          musicCue.SetVariable("Volume", 0);
        }
        musicCue.Play();
        }
     }
      else //Set up the next music cue to prepare for a fade
      {
        if (nextMusicCue != null)
          nextMusicCue.Dispose();
        nextMusicCue = GetCue(cueName);
        nextMusicFadeInDuration = fadeInTime;
        // Fade ignores this call if a fade is already running, so that fade continues and ends
        // into the newly stored cue.
        if (nextMusicCue != null)
          Fade(1f);
      }
    }

    public void StopMusic()
    {
      if (musicCue != null)
      {
        musicCue.Stop(AudioStopOptions.AsAuthored);
        musicCue.Dispose();
        musicCue = null;
      }
      // A fade in or out ends with the cue it was fading.
      musicFading = false;
      musicFadingIn = false;
    }

    public void QuietVolume()
    {
      musicQuiet = true;
      if (musicCue == null)
        return;
     musicCue.SetVariable("Volume", 0.6f);
    }

   public void RestoreVolume()
    {
      musicQuiet = false;
      if (musicCue == null)
        return;
      musicCue.SetVariable("Volume", 1f);
    }

    public void Fade(float fadeTime)
    {
      //If we're already setting this up we don't need to do anything else
      if (musicCue == null)
        return;

      // A call made while a fade is running is ignored, so that fade keeps its duration and
      // progress.
      if (!musicFading)
      {
        musicFading = true;
        musicFadeTime = 0;
        musicFadeDuration = fadeTime;

        //If we were already quierting the music, make the transition smoother
        if (musicQuiet)
        {
          musicQuiet = false;
          // Starting the clock partway in makes the first volume match QuietVolume's 0.6; with
          // fadeTime 2, musicFadeTime starts at 0.8 and the volume is 1 - 0.8 / 2 = 0.6.
          musicFadeTime = 0.4f * fadeTime;
        }
      }
    }

    public override void Dispose()
    {
      // Stopping first disposes the current cue, then the pending cue goes, and only after that
      // the engine and banks.
      StopMusic();
      if (nextMusicCue != null)
        nextMusicCue.Dispose();
      base.Dispose();
    }

    /// <summary>
    /// Fade out takes precedence over fade in. Volume is clamped to 0..1; for example, a fade of
    /// duration 1 at musicFadeTime 0.25 gives a volume of 0.75.
    /// </summary>
    public void Update(float dt)
    {
      if (!musicQuiet)
      {
        if (musicFading)
        {
          musicFadeTime += dt;
          var fadeVolume = 1f - musicFadeTime / musicFadeDuration;
          fadeVolume = Math.Min(1.0f, Math.Max(0.0f, fadeVolume));


          musicCue.SetVariable("Volume", fadeVolume);



          // When the fade passes its duration, StopMusic disposes the old cue and clears both fade
          // flags. The pending cue, if any, then becomes current with its own fade in.
          if (musicFadeTime > musicFadeDuration)
          {
            musicFadeTime = 0;
            musicFading = false;

            musicFadeInTime = 0;
            musicFadingIn = false;

            StopMusic();

            //If there's a cue we're transitioning to, now is the time to start it up
            if (nextMusicCue != null)
            {
              musicCue = nextMusicCue;

              if (nextMusicFadeInDuration > 0)
              {
                musicFadingIn = true;
                musicFadeInTime = 0;
                musicFadeInDuration = nextMusicFadeInDuration;
                musicCue.SetVariable("Volume", 0);
              }
              musicCue.Play();

              nextMusicCue = null;
              nextMusicFadeInDuration = 0;
            }
          }
        }
        else if (musicFadingIn)
        {
          musicFadeInTime += dt;
          var fadeVolume = musicFadeInTime / musicFadeInDuration;
          fadeVolume = Math.Min(1.0f, Math.Max(0.0f, fadeVolume));

          musicCue.SetVariable("Volume", fadeVolume);

          if (musicFadeInTime > musicFadeInDuration)
          {
            musicFadeInTime = 0;
            musicFadingIn = false;
          }
        }
      }

      // The base Update ticks the audio engine on every call, even while the music is quiet.
      Update();
    }


  }
}
