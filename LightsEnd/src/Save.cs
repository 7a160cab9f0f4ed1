/*
 * Runs saving and loading as a static state machine. Public calls only raise request flags.
 * Update, called each frame with elapsed seconds, switches no-save mode on and off, gets a storage
 * device through the asynchronous Guide selector, checks it every 3 seconds, times the 2-second
 * status messages and turns pending requests into flags for the file thread. That thread, started
 * by Init, does the file work on save.sav in the "LightsEnd" container, which holds a single
 * zone-index byte.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace LightsEnd
{
	public class Save
	{
		private static bool settingSaveLocation = false;
		
		private static IAsyncResult result;
		
		private static Thread fileThread;
		
		private static bool saveRequested = false;
		
		private static StorageDevice storageDevice = null;
		
		public static bool Saving = false;
		
		public static bool GameJustSaved = false;
		
		private static float messageCounter = 0f;
		
		public static bool SuppressNextSave = false;
		
		private static bool deleteRequested = false;
		
		private static bool attemptedToGetStorageDevice = false;
		
		public static bool StorageDeviceDisconnect = false;
		
		public static bool SaveLoadEnabledMessage = false;
		
		public static bool SaveLoadDisabledMessage = false;
		
		private static float storageDevicePing = 3f;
		
		public static bool SuppressNextSaveLoadEnabledMessage = true;
		
		/// <summary>
		/// While SuppressNextSave is set, exactly one request is swallowed and the flag is cleared.
		/// </summary>
		public static void RequestSave()
		{
			if (SuppressNextSave)
			{
				SuppressNextSave = false;
				return;
			}
			Save.saveRequested = true;
		}
		
		public static void DeleteSave()
		{
			Save.deleteRequested = true;
		}
		
		public static void ShowSaveLoadDisabledMessage()
		{
			// Shows only the disabled message for 2 seconds by clearing the other message flags.
			// It also lets the next enabled message show.
			Save.messageCounter = 2f;
			Save.SaveLoadDisabledMessage = true;
			Save.SuppressNextSaveLoadEnabledMessage = false;
			Save.GameJustSaved = false;
			Save.SaveLoadEnabledMessage = false;
		}
		
		public static void Update(float dt)
		{
			if (!G.IsXbox && !G.PCSaveLoad)
			{
				return;
			}
			// The message timer pauses while F.GuideVisible() returns true.
			if (Save.messageCounter > 0f && !F.GuideVisible())
			{
				Save.messageCounter -= dt;
				if (Save.messageCounter <= 0f)
				{
					Save.GameJustSaved = false;
					Save.SaveLoadDisabledMessage = (Save.SaveLoadEnabledMessage = false);
				}
			}
			// Connection checks only run once a device has been obtained. They happen every 3
			// seconds, not every frame.
			if (Save.storageDevice != null && Save.attemptedToGetStorageDevice)
			{
				Save.storageDevicePing -= dt;
				if (Save.storageDevicePing < 0f)
				{
					Save.storageDevicePing = 3f;
					if (!Save.storageDevice.IsConnected)
					{
						Save.StorageDeviceDisconnect = true;
						if (!Save.noSaveMode)
						{
							Save.noSaveMode = true;
							Save.ShowSaveLoadDisabledMessage();
						}
					}
				}
			}
			if (Save.noSaveMode == false && !F.SignedIn())
			{
				Save.noSaveMode = true;
				Save.ShowSaveLoadDisabledMessage();
			}
			// noSaveMode starts true, so the first signed-in frame with no device attempt yet
			// leaves no-save mode here. The selector step below then runs. While
			// StorageDeviceDisconnect stays set, or after a selector attempt that returned no
			// device, this branch cannot leave no-save mode.
			if (Save.noSaveMode && F.SignedIn() && (!Save.attemptedToGetStorageDevice || Save.storageDevice != null) && !Save.StorageDeviceDisconnect)
			{
				Save.noSaveMode = false;
				if (Save.storageDevice != null)
				{
					if (Save.SuppressNextSaveLoadEnabledMessage)
					{
						Save.SuppressNextSaveLoadEnabledMessage = false;
					}
					else
					{
						Save.SaveLoadEnabledMessage = true;
						Save.SaveLoadDisabledMessage = false;
						Save.messageCounter = 2f;
					}
				}
			}
			if (Save.noSaveMode == false && Save.storageDevice == null && Save.attemptedToGetStorageDevice == false)
			{
				if (!F.GuideVisible() && !Save.settingSaveLocation)
				{
					Save.settingSaveLocation = true;
					// The selector is started with no callback. Its completion is polled through
					// result.IsCompleted on later frames, and settingSaveLocation keeps a second
					// selector from opening in the meantime.
					Save.result = Guide.BeginShowStorageDeviceSelector(LightsEndGame.Get().CurrentPlayerIndex, null, null);
				}
				if (Save.settingSaveLocation && Save.result.IsCompleted)
				{
					Save.storageDevice = Guide.EndShowStorageDeviceSelector(Save.result);
					Save.settingSaveLocation = false;
					if (Save.storageDevice == null)
					{
						Save.noSaveMode = true;
						Save.ShowSaveLoadDisabledMessage();
					}
					else
					{
						if (Save.SuppressNextSaveLoadEnabledMessage)
						{
							Save.SuppressNextSaveLoadEnabledMessage = false;
						}
						else
						{
							Save.SaveLoadEnabledMessage = true;
							Save.SaveLoadDisabledMessage = false;
							Save.messageCounter = 2f;
						}
					}
					// This is set whether or not a device was chosen, so the selector is shown
					// only once.
					Save.attemptedToGetStorageDevice = true;
				}
			}
			if (Save.saveRequested || Save.loadRequested || Save.deleteRequested)
			{
				// In no-save mode, pending requests are dropped instead of queued. With no
				// connected device outside no-save mode, they stay pending for a later frame.
				if (Save.noSaveMode)
				{
					Save.saveRequested = false;
					Save.loadRequested = false;
					Save.deleteRequested = false;
					return;
				}
				if (Save.storageDevice != null && Save.storageDevice.IsConnected)
				{
					if (Save.saveRequested)
					{
						Save.saveRequested = false;
						Save.SaveGame();
					}
					if (Save.loadRequested)
					{
						Save.loadRequested = false;
						Save.LoadGame();
					}
					if (Save.deleteRequested)
					{
						Save.deleteRequested = false;
						Save.DeleteGame();
					}
				}
			}
		}
		
		private static void SaveGame()
		{
			// SaveGame, LoadGame and DeleteGame only hand work to the file thread through these
			// flags.
			Save.requestThreadSave = true;
		}
		
		public static void RequestLoad()
		{
			// Clearing loadDone makes AskForLoadZone report false until the file thread finishes
			// this load.
			Save.loadDone = false;
			Save.loadRequested = true;
		}
		
		private static void LoadGame()
		{
			Save.requestThreadLoad = true;
		}
		
		private static void DeleteGame()
		{
			Save.requestThreadDelete = true;
		}
		
		public static bool AskForLoadZone(ref int zoneIndex)
		{
			// In no-save mode, callers get zone 0 at once and do not wait for a load.
			if (Save.noSaveMode)
			{
				zoneIndex = 0;
				return true;
			}
			if (!Save.loadDone)
			{
				zoneIndex = 0;
				return false;
			}
			zoneIndex = Save.zoneLoaded;
			return true;
		}
		
		private static bool loadRequested = false;
		
		private static int zoneLoaded = 0;
		
		private static bool noSaveMode = true;
		
		private static bool requestThreadSave = false;
		
		private static bool requestThreadLoad = false;
		
		private static bool requestThreadDelete = false;
		
		private static bool loadDone = false;
		
		private static ThreadStart FileThread = delegate()
		{
			Thread.CurrentThread.SetProcessorAffinity(new int[]
			{
				4
			});
			// Each pass serves at most one request, checking save, then load, then delete. It
			// sleeps 10 ms when there is nothing to do.
			for (;;)
			{
				if (Save.requestThreadSave)
				{
					lock (Save.storageDevice)
					{
						Save.requestThreadSave = false;
						Save.Saving = true;
						if (Save.storageDevice != null)
						{
							StorageContainer storageContainer = Save.storageDevice.OpenContainer("LightsEnd");
							if (storageContainer != null)
							{
								string path = System.IO.Path.Combine(storageContainer.Path, "save.sav");
								FileStream fileStream = null;
								try
								{
									fileStream = File.Create(path);
									if (fileStream != null && fileStream.CanWrite)
									{
										LightsEndGame lightsEndGame = LightsEndGame.Get();
										if (lightsEndGame != null)
										{
											// The zone index is stored as one byte, so only 0 to
											// 255 round-trip. For example, 300 would be written as
											// 44.
											fileStream.WriteByte((byte)lightsEndGame.CurrentZoneIndex);
										}
										fileStream.Close();
										storageContainer.Dispose();
										Save.Saving = false;
										Save.GameJustSaved = true;
										// These flags are set from the file thread, and Update's
										// timer clears them after 2 seconds.
										Save.messageCounter = 2f;
									}
								}
								catch (IOException)
								{
									// A save that fails, e.g. on full storage, ends here, so the
									// thread goes on serving requests.
									if (fileStream != null)
										fileStream.Close();
									storageContainer.Dispose();
									Save.Saving = false;
								}
							}
						}
					}
				}
				else if (Save.requestThreadLoad)
				{
					lock (Save.storageDevice)
					{
						Save.requestThreadLoad = false;
						if (Save.storageDevice != null)
						{
							StorageContainer storageContainer = Save.storageDevice.OpenContainer("LightsEnd");
							if (storageContainer != null)
							{
								string path = System.IO.Path.Combine(storageContainer.Path, "save.sav");
								if (File.Exists(path))
								{
									FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read);
									if (fileStream == null || !fileStream.CanRead)
									{
										continue;
									}
									// ReadByte returns -1 on an empty file, which loads as no
									// save, zone 0.
									Save.zoneLoaded = Math.Max(0, fileStream.ReadByte());
									fileStream.Close();
								}
								storageContainer.Dispose();
								// loadDone is set even when no file exists. zoneLoaded then keeps
								// its earlier value, which is 0 at start and after a delete.
								Save.loadDone = true;
							}
						}
					}
				}
				else if (Save.requestThreadDelete)
				{
					lock (Save.storageDevice)
					{
						Save.requestThreadDelete = false;
						if (Save.storageDevice != null)
						{
							StorageContainer storageContainer = Save.storageDevice.OpenContainer("LightsEnd");
							if (storageContainer != null)
							{
								string path = System.IO.Path.Combine(storageContainer.Path, "save.sav");
								if (File.Exists(path))
								{
									File.Delete(path);
									// Resetting zoneLoaded means a load after this delete, which
									// finds no file, yields zone 0.
									Save.zoneLoaded = 0;
								}
								storageContainer.Dispose();
							}
						}
					}
				}
				else
				{
					Thread.Sleep(10);
				}
			}
		};
		
		public static void Init()
		{
			Save.fileThread = new Thread(Save.FileThread);
			// As a foreground thread whose loop never ends, it keeps the process alive until
			// Dispose aborts it.
			Save.fileThread.IsBackground = false;
			Save.fileThread.Priority = ThreadPriority.Normal;
			Save.fileThread.Name = "File";
			Save.fileThread.Start();
		}
		
		public static void Dispose()
		{
			if (Save.fileThread != null)
			{
				Save.fileThread.Abort();
			}
		}
	}
}
