// Stand-in for XNA 3.1's Microsoft.Xna.Framework.GamerServices: the sign-in guide signs one local
// profile in, the marketplace answers unpaid (trial mode), and the storage device selector gives
// the storage device at once.
using System;
using System.Threading;
using Microsoft.Xna.Framework.Storage;

namespace Microsoft.Xna.Framework.GamerServices
{
	public class Gamer
	{
		static SignedInGamerCollection signedInGamers = new SignedInGamerCollection();

		public static SignedInGamerCollection SignedInGamers
		{
			get { return signedInGamers; }
		}
	}

	public class SignedInGamer : Gamer
	{
		internal SignedInGamer()
		{
		}
	}

	public class SignedInGamerCollection
	{
		SignedInGamer[] gamers = new SignedInGamer[4];

		/// <summary>
		/// The profile signed in on the pad, or null.
		/// </summary>
		public SignedInGamer this[PlayerIndex index]
		{
			get { return gamers[(int)index]; }
			internal set { gamers[(int)index] = value; }
		}
	}

	public static class Guide
	{
		static int signInPanes;

		/// <summary>
		/// True from ShowSignIn or ShowMarketplace until the GamerServicesComponent's next Update.
		/// </summary>
		public static bool IsVisible { get; private set; }

		/// <summary>
		/// The marketplace answers unpaid, so this is true; only tests set it false, and simulating
		/// trial mode keeps it true.
		/// </summary>
		public static bool IsTrialMode
		{
			get { return trialMode || SimulateTrialMode; }
			set { trialMode = value; }
		}

		static bool trialMode = true;

		public static bool SimulateTrialMode { get; set; }

		/// <summary>
		/// The next Update signs a profile in on pads One to paneCount.
		/// </summary>
		public static void ShowSignIn(int paneCount, bool onlineOnly)
		{
			IsVisible = true;
			signInPanes = paneCount;
		}

		/// <summary>
		/// Buys nothing.
		/// </summary>
		public static void ShowMarketplace(PlayerIndex player)
		{
			IsVisible = true;
		}

		public static IAsyncResult BeginShowStorageDeviceSelector(PlayerIndex player, AsyncCallback callback, object state)
		{
			return new CompletedResult(state);
		}

		public static StorageDevice EndShowStorageDeviceSelector(IAsyncResult result)
		{
			return new StorageDevice();
		}

		internal static void Update()
		{
			for (int i = 0; i < signInPanes && i < 4; i++)
			{
				Gamer.SignedInGamers[(PlayerIndex)i] = new SignedInGamer();
			}
			signInPanes = 0;
			IsVisible = false;
		}

		class CompletedResult : IAsyncResult
		{
			public CompletedResult(object state)
			{
				AsyncState = state;
			}

			public object AsyncState { get; private set; }

			public WaitHandle AsyncWaitHandle
			{
				get { return new ManualResetEvent(true); }
			}

			public bool CompletedSynchronously
			{
				get { return true; }
			}

			public bool IsCompleted
			{
				get { return true; }
			}
		}
	}

	public class GamerServicesComponent : GameComponent
	{
		public GamerServicesComponent(Game game) : base(game)
		{
		}

		/// <summary>
		/// Closes the guide, signing in the profile it was asked for.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			Guide.Update();
		}
	}
}
