// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Audio (XACT): there is no sound card and no audio
// file here. Engines and banks read nothing; a cue keeps its name and whether it plays.
using System;

namespace Microsoft.Xna.Framework.Audio
{
	public enum AudioStopOptions
	{
		AsAuthored
	}

	/// <summary>
	/// Never thrown here; the game catches it.
	/// </summary>
	public class NoAudioHardwareException : Exception
	{
	}

	public class AudioEngine : IDisposable
	{
		public AudioEngine(string settingsFile)
		{
		}

		public void Update()
		{
		}

		public void Dispose()
		{
		}
	}

	public class WaveBank : IDisposable
	{
		public WaveBank(AudioEngine audioEngine, string nonStreamingWaveBankFilename)
		{
		}

		public WaveBank(AudioEngine audioEngine, string streamingWaveBankFilename, int offset, short packetsize)
		{
		}

		public void Dispose()
		{
		}
	}

	public class SoundBank : IDisposable
	{
		public SoundBank(AudioEngine audioEngine, string filename)
		{
		}

		public Cue GetCue(string name)
		{
			return new Cue(name);
		}

		/// <summary>
		/// The cue plays and ends at once.
		/// </summary>
		public void PlayCue(string name)
		{
		}

		public void Dispose()
		{
		}
	}

	public class Cue : IDisposable
	{
		internal Cue(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }

		public bool IsPlaying { get; private set; }

		public void Play()
		{
			IsPlaying = true;
		}

		public void Stop(AudioStopOptions options)
		{
			IsPlaying = false;
		}

		/// <summary>
		/// With no sound, a variable (the volume) changes nothing.
		/// </summary>
		public void SetVariable(string name, float value)
		{
		}

		public void Dispose()
		{
		}
	}
}
