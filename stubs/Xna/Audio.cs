// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Audio (XACT): there is no sound card and no audio
// file here. Engines and banks read nothing; a cue keeps its name, whether it plays, and its
// variables.
using System;
using System.Collections.Generic;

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
		Dictionary<string, float> variables = new Dictionary<string, float>();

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

		public void SetVariable(string name, float value)
		{
			variables[name] = value;
		}

		public void Dispose()
		{
		}
	}
}
