/*
 * Runs the game as a chain of screen states held in boolean flags: a Sysabex splash, a title menu
 * that picks the controller and handles sign-in and save loading, a purchase screen, a pause
 * overlay, a loading screen and the zone gameplay loop. Update and Draw each test these flags in a
 * fixed priority order, and only the first matching state is updated each frame. The title, pause
 * and purchase screens share cursorIndex and the stick edge latches. Each move between menus and
 * gameplay swaps the active InputManager command set, and the pause path saves and restores the
 * gameplay set. Zones are created ahead of use so they can finish loading: loadZone from the title
 * screen, and nextZone once the current zone is fully loaded.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace LightsEnd
{
	/// <summary>
	/// Its constructor is private, so the only instance comes from ConstructSingleton, and other
	/// code reaches it through Get.
	/// </summary>
	public class LightsEndGame : Game
	{
		GraphicsDeviceManager graphics;
		SpriteBatch spriteBatch;
		/// <summary>
		/// The zone that Update and Draw run during gameplay; it is null on the title screen after
		/// a return from a zone.
		/// </summary>
		Zone curZone;
		/// <summary>
		/// The zone after CurrentZoneIndex, created once curZone is fully loaded and then polled
		/// each frame so it can keep loading.
		/// </summary>
		Zone nextZone;
		/// <summary>
		/// Built on the title screen from the saved zone, or zone 1 when there is no save, and
		/// polled there each frame while the menu is open.
		/// </summary>
		Zone loadZone;
		/// <summary>
		/// On the title menu, rows are 0 Continue, 1 New Game, 2 Credits, then 3 Purchase and 4
		/// Exit in trial mode, or 3 Exit otherwise. On the pause menu, 0 resumes and 1 quits to the
		/// menu.
		/// </summary>
		int cursorIndex = 1;
		/// <summary>
		/// The trial welcome box shows once per run, until OK or Cancel dismisses it.
		/// </summary>
		bool trialWelcome = true;
		string menuMusicString = "Title";
		bool inTitleScreen = true;
		/// <summary>
		/// While set, Update and Draw handle only the splash; UpdateSysabex clears it, and nothing
		/// sets it again.
		/// </summary>
		bool inSysabex = true;
		
		/// <summary>
		/// Stays true until a pad presses A or Start on the title screen, which fixes
		/// CurrentPlayerIndex.
		/// </summary>
		public bool GettingPlayer = true;

		public Animatable AButton;
		public Animatable XButton;
		public Animatable YButton;
		public Animatable MenuAButton;
		
		/// <summary>
		/// Receives a copy of the back buffer in DrawPauseScreen. LoadContent gives it the back
		/// buffer's size and format, which ResolveBackBuffer needs.
		/// </summary>
		public ResolveTexture2D ResolveTexture;

		public AssetData<Effect> BlurOutEffect;
		public AssetData<Effect> FadeEffect;
		public AssetData<Effect> FlashEffect;
		public AssetData<Effect> AlphaEffect;
		public AssetData<Effect> WhiteAlphaEffect;

		public FlameClockClass FlameClock;
		/// <summary>
		/// Read and cleared at the start of the next Update, which sends the game back to the title
		/// menu.
		/// </summary>
		public bool GameEnd;
		
		/// <summary>
		/// Records that a profile was signed in when the save was requested, so a later sign-out
		/// can be seen and the save state reset.
		/// </summary>
		bool isSignedIn;
		bool saveFileLoaded;
		bool saveFileRequested;
		/// <summary>
		/// Zone index read from the save. A value of 0 means there is nothing to continue: the
		/// Continue row is grey and the cursor cannot reach it.
		/// </summary>
		int continueZone;
		
		bool creditsScreen;
		/// <summary>
		/// On the overwrite warning, 0 is OK and 1 is Cancel; the Y position of the flame cursor
		/// comes from this value.
		/// </summary>
		int warningCursorIndex;
		bool warningScreen;
		
		/// <summary>
		/// Edge latches for UpdateStickNavigation, shared by the title and pause menus.
		/// </summary>
		bool stickUp;
		bool stickDown;

		bool pauseScreen;
		bool pauseWarningScreen;
		/// <summary>
		/// Set when the controller is chosen. It stops that same held press of A from also choosing
		/// a menu row, until MenuOK is released.
		/// </summary>
		bool gotPlayerAHeld;
		
		bool askedToSignInOnce;
		bool completedInitialSignIn;

		bool purchaseScreen;
		/// <summary>
		/// Counts how many keys of the password sequence have been typed in order; 7 unlocks the
		/// splash.
		/// </summary>
		int passwordPos = 0;
		/// <summary>
		/// True when the purchase screen was opened from inside a zone through BeginZonePurchase,
		/// which changes how the screen is left.
		/// </summary>
		public bool ZonePurchase;
		bool showPurchaseError;

		bool inLoadingScreen;
		/// <summary>
		/// Loops over 0 to 3 seconds and drives the fade of the loading text.
		/// </summary>
		float loadingScreenAnimProgress;

		/// <summary>
		/// Index into G.ZoneNames for the zone being played. A new game starts at this value, and
		/// debug warps and zone preloading move from it.
		/// </summary>
		public int CurrentZoneIndex = G.StartZone;
		public PlayerIndex CurrentPlayerIndex;
		/// <summary>
		/// AbortLock is a class, so every holder of this reference sees the flag once it is set
		/// before Exit, in Dispose or in UnloadContent.
		/// </summary>
		public AbortLock Abort = new AbortLock();

		public class AbortLock
		{
			public bool Abort;
		}

		AssetData<Texture2D> titleScreenTexture;
		AssetData<Texture2D> purchaseScreenTexture;
		AssetData<Texture2D> sysabexTexture;
		AssetData<Texture2D> pauseTexture;
		AssetData<Texture2D> pauseWarningTexture;

		float sysabexProgress;

		/// <summary>
		/// Makes sure SecondaryLoad runs only once, on the first frame the splash texture is ready.
		/// </summary>
		bool secondaryLoadBegun;
		
		AssetData<Texture2D> gameJustSavedTexture;
		AssetData<Texture2D> gameSavingTexture;
		AssetData<Texture2D> saveLoadEnabledTexture;
		AssetData<Texture2D> saveLoadDisabledTexture;

		/// <summary>
		/// After a debug warp, the right stick must come back within 0.1 of center before it can
		/// warp again, so holding the stick over moves only one zone.
		/// </summary>
		static bool warpStickCentered = true;

		/// <summary>
		/// Creates the instance only when none exists; Main calls this before Run.
		/// </summary>
		public static void ConstructSingleton()
		{
			if (singletonGame == null)
			{
				singletonGame = new LightsEndGame();
			}
		}

		/// <summary>
		/// Returns null before ConstructSingleton and after UnloadContent clears the field.
		/// </summary>
		public static LightsEndGame Get()
		{
			return singletonGame;
		}

		private static LightsEndGame singletonGame;
		
		/// <summary>
		/// The AssetLoader, Save and F initializers run here, before Initialize and LoadContent
		/// begin loading assets.
		/// </summary>
		LightsEndGame()
		{
			graphics = new GraphicsDeviceManager(this);
			graphics.PreferredBackBufferWidth = G.ScreenWidth;
			graphics.PreferredBackBufferHeight = G.ScreenHeight;
			if (G.DrawSafeAreaOverlay)
			{
				var overlay = new SafeAreaOverlay(this);
				Components.Add(overlay);
			}
			Content.RootDirectory = "Content";
  			// With a variable time step, each Update gets the real elapsed time, which Update caps
  			// at 1/30 s.
  			IsFixedTimeStep = false;

			AssetLoader.Init();

			Save.Init();
			
			F.Init();

			if (G.IsXbox)
			{
				// Gamer services back the Guide calls used for sign-in, trial mode and the
				// marketplace.
				Components.Add(new GamerServicesComponent(this));
			}
		}

		public Zone CurZone
		{
			get { return curZone; }
			set { curZone = value; }
		}

		public Zone NextZone
		{
			get { return nextZone; }
			set { nextZone = value; }
		}

		/// <summary>
		/// Only the menu command set and the debug commands are active at start, since the game
		/// opens on the splash and title screens.
		/// </summary>
		protected override void Initialize()
		{
			InputManager.Init();

			if (G.EnableDebugFeatures)
			{
				InputManager.ActivateCommand(InputManager.InputCommand.DebugQuit);
				InputManager.ActivateCommand(InputManager.InputCommand.DebugNextZone);
				InputManager.ActivateCommand(InputManager.InputCommand.DebugPreviousZone);
			}

			InputManager.ActivateCommand(InputManager.InputCommand.MenuOK);
			InputManager.ActivateCommand(InputManager.InputCommand.MenuPurchase);
			InputManager.ActivateCommand(InputManager.InputCommand.MenuCancel);
			InputManager.ActivateCommand(InputManager.InputCommand.MenuNavigateUp);
			InputManager.ActivateCommand(InputManager.InputCommand.MenuNavigateDown);

			graphics.GraphicsDevice.Clear(Color.Black);
			// The splash texture is requested here, ahead of the rest, so the splash can draw as
			// soon as it arrives; its arrival also triggers SecondaryLoad.
			sysabexTexture = AssetManager.LoadTexture("Menu/Sysabex");
			
			// Game.Initialize calls LoadContent, so fonts, effects and the sprite batch are set up
			// after the splash texture request.
			base.Initialize();
		}

		protected override void LoadContent()
		{
			Fonts.LoadContent(Content);

			PresentationParameters pp = GraphicsDevice.PresentationParameters;
			int width = pp.BackBufferWidth;
			int height = pp.BackBufferHeight;
			SurfaceFormat format = pp.BackBufferFormat;
			this.ResolveTexture = new ResolveTexture2D(graphics.GraphicsDevice, width, height, 1, format);
			
			BlurOutEffect = AssetManager.LoadEffect("Effects/BlurOut");
			FadeEffect = AssetManager.LoadEffect("Effects/Fade");
			FlashEffect = AssetManager.LoadEffect("Effects/Flash");
			AlphaEffect = AssetManager.LoadEffect("Effects/Alpha");
			WhiteAlphaEffect = AssetManager.LoadEffect("Effects/WhiteAlpha");

			spriteBatch = new SpriteBatch(GraphicsDevice);
			
			if (G.ForceTrialMode)
			{
				Guide.SimulateTrialMode = true;
			}
		}
		
		/// <summary>
		/// Deferred loads, started once from UpdateSysabex after the splash texture arrives. Under
		/// G.AutoLoad the title texture is never requested, and DrawTitleScreen then just clears to
		/// black. The purchase texture is loaded only if trial mode is reported at this moment.
		/// </summary>
		void SecondaryLoad()
		{
			if (G.EnableSound)
			{
				AudioManager.LoadMusic();
			}
			
			if (!G.AutoLoad)
			{
				titleScreenTexture = AssetManager.LoadTexture("Menu/TitleScreen");
			}

			MenuAButton = new Animatable("Animations/AFlame/AnimSet", "Idle");
			DialogManager.LoadAssets();

			// Without this texture, DrawPurchaseScreen clears to black.
			if (IsTrialMode())
			{
				purchaseScreenTexture = AssetManager.LoadTexture("Menu/PurchaseScreen");
			}
			if (G.EnableSound)
			{
				AudioManager.LoadSFXBank("sfx");
			}
			pauseTexture = AssetManager.LoadTexture("Menu/Pause");
			pauseWarningTexture = AssetManager.LoadTexture("Menu/PauseWarning");

			gameJustSavedTexture = AssetManager.LoadTexture("HUD/GameSaved");
			gameSavingTexture = AssetManager.LoadTexture("HUD/Saving");
			
			saveLoadEnabledTexture = AssetManager.LoadTexture("HUD/SaveLoadEnabled");
			saveLoadDisabledTexture = AssetManager.LoadTexture("HUD/SaveLoadDisabled");

			AButton = new Animatable("Animations/AFlame/AnimSet", "Idle");
			XButton = new Animatable("Animations/XFlame/AnimSet", "Idle");
			YButton = new Animatable("Animations/YFlame/AnimSet", "Idle");			

			FlameClock = new FlameClockClass();
			FlameClock.Face = AssetManager.LoadTexture("HUD/Clock/Face");
			FlameClock.Flame = AssetManager.LoadTexture("HUD/Clock/Flame");
			FlameClock.HourHand = AssetManager.LoadTexture("HUD/Clock/HourHand");
			FlameClock.MinuteHand = AssetManager.LoadTexture("HUD/Clock/MinuteHand");
			FlameClock.Pendulum = AssetManager.LoadTexture("HUD/Clock/Pendulum");
			
			WhiteFlame.Object = new Animatable("Animations/WhiteFlame/AnimSet", "Idle");
		}

		/// <summary>
		/// Abort is raised before the base disposal runs.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			Abort.Abort = true;
			base.Dispose(disposing);
		}

		protected override void UnloadContent()
		{
			Abort.Abort = true;
			// Clearing the singleton makes Get return null after unload.
			singletonGame = null;

			Fonts.UnloadContent();
			
			AssetLoader.Dispose();

			Save.Dispose();

			if (ResolveTexture != null)
			{
				ResolveTexture.Dispose();
				ResolveTexture = null;	
			}
		}

		/// <summary>
		/// Moves through stages in order: pick the controller, first sign-in, load the save,
		/// dismiss overlays, move the cursor, act on the selection. An unfinished stage returns
		/// early, so later stages run only once earlier ones are done.
		/// </summary>
		void UpdateTitleScreen(float dt)
		{
			MenuAButton.Animate(dt);
			if (GettingPlayer)
			{
				// All four pads are read directly because no player index has been chosen yet.
				// When several press at once, the first in the order One to Four wins.
				var pad0 = GamePad.GetState(PlayerIndex.One);
				var pad1 = GamePad.GetState(PlayerIndex.Two);
				var pad2 = GamePad.GetState(PlayerIndex.Three);
				var pad3 = GamePad.GetState(PlayerIndex.Four);

				if (pad0.IsButtonDown(Buttons.A) || pad0.IsButtonDown(Buttons.Start))
				{
					CurrentPlayerIndex = PlayerIndex.One;
					GettingPlayer = false;
				}
				else if (pad1.IsButtonDown(Buttons.A) || pad1.IsButtonDown(Buttons.Start))
				{
					CurrentPlayerIndex = PlayerIndex.Two;
					GettingPlayer = false;
				}
				else if (pad2.IsButtonDown(Buttons.A) || pad2.IsButtonDown(Buttons.Start))
				{
					CurrentPlayerIndex = PlayerIndex.Three;
					GettingPlayer = false;
				}
				else if (pad3.IsButtonDown(Buttons.A) || pad3.IsButtonDown(Buttons.Start))
				{
					CurrentPlayerIndex = PlayerIndex.Four;
					GettingPlayer = false;
				}

				if (!GettingPlayer)
				{
					gotPlayerAHeld = true;
				}
				return;
			}
			else if (gotPlayerAHeld)
			{
				// Cleared only once MenuOK is no longer held.
				if (!InputManager.CommandPressed(InputManager.InputCommand.MenuOK))
				{
					gotPlayerAHeld = false;
				}
			}

			// If a profile is already signed in, this stage ends at once. Otherwise the sign-in
			// guide is shown a single time, and the stage ends, with the save-disabled message,
			// once the guide is no longer visible.
			if (!completedInitialSignIn)
			{
				if (F.SignedIn())
				{
					completedInitialSignIn = true;
					return;
				}

				if (!askedToSignInOnce)
				{
					if (!F.SignedIn())
					{
						Guide.ShowSignIn(1, false);
						askedToSignInOnce = true;
					}
				}

				if (!F.GuideVisible())
				{
					completedInitialSignIn = true;
					Save.ShowSaveLoadDisabledMessage();
				}

				return;
			}
			
			// RequestLoad is issued once, then AskForLoadZone is polled every frame until it
			// reports a result in continueZone. The cursor then starts on Continue if a zone was
			// saved, or on New Game if not.
			if (!saveFileLoaded && F.SignedIn())
			{
				isSignedIn = true;
				if (!saveFileRequested)
				{
					saveFileRequested = true;
					Save.RequestLoad();
				}
				
				if (Save.AskForLoadZone(ref continueZone))
				{
					saveFileLoaded = true;
					cursorIndex = continueZone != 0 ? 0 : 1;
					if (continueZone != 0)
					{
						loadZone = new Zone(G.ZoneNames[continueZone], true);
					}
					else
					{
						loadZone = new Zone(G.ZoneNames[1], true);
					}
				}
				return;
			}
			else if (!F.SignedIn() && isSignedIn)
			{
				loadZone = null;
				continueZone = 0;
				isSignedIn = false;
				saveFileLoaded = false;
				saveFileRequested = false;
				cursorIndex = 1;
			}
			
			if (loadZone != null)
			{
				// Polled every frame, as nextZone is during gameplay, so its loading can move on
				// while the menu is open.
				loadZone.FullyLoaded();
			}
			
			// Each overlay takes all input until OK or Cancel dismisses it, and the menu
			// underneath does not move meanwhile.
			if (showPurchaseError)
			{
				if (InputManager.CommandTriggered(InputManager.InputCommand.MenuOK) || InputManager.CommandTriggered(InputManager.InputCommand.MenuCancel))
				{
					showPurchaseError = false;
				}
				return;
			}
			
			if (IsTrialMode() && trialWelcome)
			{
				if (InputManager.CommandTriggered(InputManager.InputCommand.MenuOK) || InputManager.CommandTriggered(InputManager.InputCommand.MenuCancel))
				{
					trialWelcome = false;	
				}

				return;
			}
			else if (creditsScreen)
			{
				if (InputManager.CommandTriggered(InputManager.InputCommand.MenuOK) || InputManager.CommandTriggered(InputManager.InputCommand.MenuCancel))
				{
					creditsScreen = false;
				}
				
				return;
			}

			bool stickJustPressedUp;
			bool stickJustPressedDown;
			UpdateStickNavigation(out stickJustPressedUp, out stickJustPressedDown);

			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuNavigateUp) || stickJustPressedUp)
			{
				if (warningScreen)
				{
					// The warning has two rows, so adding 1 modulo 2 switches rows whether the
					// stick goes up or down.
					warningCursorIndex = (warningCursorIndex + 1) % 2;	
				}
				else
				{
					cursorIndex--;
					// The top row is 0 when there is a save to continue, otherwise 1. Going up
					// past it wraps to the bottom row. Example: no save, trial, cursor 1, up gives
					// 0, which is below 1, so the cursor goes to 4.
					if (cursorIndex < (continueZone != 0 ? 0 : 1))
					{
						cursorIndex = IsTrialMode() ? 4 : 3;
					}
				}
			}
			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuNavigateDown) || stickJustPressedDown)
			{
				if (warningScreen)
				{
					warningCursorIndex = (warningCursorIndex + 1) % 2;
				}
				else
				{
					cursorIndex++;
					// Example: not trial, cursor 3, down gives 4, which reaches the limit of 4, so
					// the cursor wraps to 0 with a save or 1 without one.
					if (cursorIndex >= 5 || (!IsTrialMode() && cursorIndex >= 4))
					{
						cursorIndex = (continueZone != 0 ? 0 : 1);
					}
				}

			}
			
			if (warningScreen)
			{
				// Cancel returns before the OK handling, so an OK in the same frame is ignored.
				if (InputManager.CommandTriggered(InputManager.InputCommand.MenuCancel))
				{
					warningScreen = false;
					return;
				}
			}

			bool startGame = false;
			int zoneToStart = 0;
			// gotPlayerAHeld keeps the press that chose the controller from also choosing a row.
			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuOK) && !gotPlayerAHeld)
			{
				if (warningScreen)
				{
					if (warningCursorIndex == 1)
					{
						warningScreen = false;
					}
					else if (warningCursorIndex == 0)
					{
						// Confirming the overwrite deletes the save and starts at
						// CurrentZoneIndex.
						startGame = true;
						zoneToStart = this.CurrentZoneIndex;

						Save.DeleteSave();
					}
				}
				else if (cursorIndex == 0)
				{
					startGame = true;
					zoneToStart = this.continueZone;
					Save.SuppressNextSave = true;
					showPurchaseError = false;
				}
				else if (cursorIndex == 1)
				{
					// New Game starts at once if there is no save. If there is one, it opens the
					// overwrite warning with the cursor on Cancel.
					if (continueZone == 0)
					{
						startGame = true;
						zoneToStart = this.CurrentZoneIndex;
					}
					else
					{
						warningCursorIndex = 1;
						warningScreen = true;
					}
					showPurchaseError = false;
				}
				else if (cursorIndex == 2)
				{
					creditsScreen = true;
					showPurchaseError = false;
				}
				else if (IsTrialMode() && cursorIndex == 3)
				{
					AttemptPurchase();
				}
				else if (cursorIndex == 3 || cursorIndex == 4)
				{
					showPurchaseError = false;
					if (IsTrialMode())
					{
						purchaseScreen = true;
					}
					else
					{
						Abort.Abort = true;
						Exit();
					}
				}
			}
			
			// Under G.AutoLoad the game starts on the first frame that reaches this point,
			// whatever was selected.
			if (G.AutoLoad)
			{
				startGame = true;
				zoneToStart = this.CurrentZoneIndex;
				Save.SuppressNextSave = true;
			}
			
			if (startGame)
			{
				// The chosen zone is built here, with false as its second argument, and the menu
				// commands are swapped for gameplay commands.
				curZone = new Zone(G.ZoneNames[zoneToStart], false);
				this.inTitleScreen = false;
				this.CurrentZoneIndex = zoneToStart;
				SwitchInputCommandsTitleToZone();
			}
		}

		/// <summary>
		/// On Xbox the value comes from the Guide; elsewhere it comes from G.ForceTrialMode.
		/// </summary>
		public bool IsTrialMode()
		{
			if (G.IsXbox)
			{
				return Guide.IsTrialMode;
			}
			return G.ForceTrialMode;
		}

		/// <summary>
		/// With no profile signed in, the error overlay is shown. If the Guide is already visible,
		/// nothing happens. Any exception from opening the marketplace is turned into the same
		/// error overlay.
		/// </summary>
		void AttemptPurchase()
		{
			if (!F.SignedIn())
			{
				showPurchaseError = true;
				return;
			}

			if (!F.GuideVisible())
			{
				try
				{
					Guide.ShowMarketplace(CurrentPlayerIndex);
				}
				catch (Exception)
				{
					showPurchaseError = true;
				}
			}
		}

		/// <summary>
		/// Waits for the splash texture, starts SecondaryLoad, and then leaves the splash once four
		/// things hold: more than 2 s have passed (or G.SkipSysabex), the title assets are loaded,
		/// music is ready or not needed, and any password has been typed.
		/// </summary>
		void UpdateSysabex(float dt)
		{
			if (sysabexTexture != null && sysabexTexture.Asset != null)
			{
				if (!secondaryLoadBegun)
				{
					secondaryLoadBegun = true;
					SecondaryLoad();
				}

				if (G.PasswordProtect)
				{
					// A key moves passwordPos on only if it is the next key in a fixed seven-key
					// sequence. A wrong key is ignored and does not reset the count.
					if (InputManager.KeyPressed(Keys.C) && passwordPos == 0 ||
						InputManager.KeyPressed(Keys.R) && passwordPos == 1 ||
						InputManager.KeyPressed(Keys.Y) && passwordPos == 2 ||
						InputManager.KeyPressed(Keys.S) && passwordPos == 3 ||
						InputManager.KeyPressed(Keys.T) && passwordPos == 4 ||
						InputManager.KeyPressed(Keys.A) && passwordPos == 5 ||
						InputManager.KeyPressed(Keys.L) && passwordPos == 6)
					{
						passwordPos++;
					}
				}

				sysabexProgress += dt;
				if (sysabexProgress > 2.0f || G.SkipSysabex)
				{
					if (G.AutoLoad || MenuAButton != null && MenuAButton.Loaded() &&
						titleScreenTexture != null && titleScreenTexture.Asset != null)
					{
						if (AudioManager.MusicReady() || !G.EnableSound || G.AutoLoad)
						{
							if (!G.PasswordProtect || passwordPos >= 7)
							{
								if (G.EnableSound && !G.AutoLoad)
								{
									AudioManager.PlayMusic(menuMusicString, true, 0.0f);
								}
								inSysabex = false;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Called from inside a zone. It saves the gameplay command set and activates the menu set
		/// before showing the purchase screen.
		/// </summary>
		public void BeginZonePurchase()
		{
			this.SwitchInputCommandsZoneToPause();
			ZonePurchase = true;
			purchaseScreen = true;
		}

		void UpdatePurchaseScreen()
		{
			// The error overlay closes when OK or Cancel is held, not only on the frame it is
			// first pressed.
			if (showPurchaseError)
			{
				if (InputManager.CommandPressed(InputManager.InputCommand.MenuOK) || InputManager.CommandPressed(InputManager.InputCommand.MenuCancel))
				{
					showPurchaseError = false;
				}

				return;
			}

			// Once trial mode ends, the screen closes. A purchase started in a zone returns to
			// that zone with its saved commands; otherwise the title cursor is reset.
			if (!IsTrialMode())
			{
				purchaseScreen = false;
				showPurchaseError = false;
				cursorIndex = continueZone != 0 ? 0 : 1;
				if (ZonePurchase)
				{
					this.SwitchInputCommandsPauseToZone();
				}
				ZonePurchase = false;
				return;
			}

			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuOK))
			{
				Abort.Abort = true;
				Exit();
			}
			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuCancel))
			{
				purchaseScreen = false;
				showPurchaseError = false;
				
				// A purchase screen opened from a zone returns to the title menu when cancelled.
				// The menu command set from BeginZonePurchase stays active, and the title screen
				// reads that set.
				if (ZonePurchase)
				{
					this.PauseToMenuInit();	
				}
				ZonePurchase = false;
			}
			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuPurchase))
			{
				AttemptPurchase();
			}
		}

		/// <summary>
		/// Does not save the menu set, so a later SwitchInputCommandsZoneToPause saves this
		/// gameplay set.
		/// </summary>
		void SwitchInputCommandsTitleToZone()
		{
			InputManager.DisactivateCommand(InputManager.InputCommand.MenuOK);
			InputManager.DisactivateCommand(InputManager.InputCommand.MenuPurchase);
			InputManager.DisactivateCommand(InputManager.InputCommand.MenuCancel);
			InputManager.DisactivateCommand(InputManager.InputCommand.MenuNavigateUp);
			InputManager.DisactivateCommand(InputManager.InputCommand.MenuNavigateDown);			
			
			InputManager.ActivateCommand(InputManager.InputCommand.MoveUp);
			InputManager.ActivateCommand(InputManager.InputCommand.MoveLeft);
			InputManager.ActivateCommand(InputManager.InputCommand.MoveRight);
			InputManager.ActivateCommand(InputManager.InputCommand.MoveDown);
			InputManager.ActivateCommand(InputManager.InputCommand.Speak);

			InputManager.ActivateCommand(InputManager.InputCommand.SwitchCharacter);
			InputManager.ActivateCommand(InputManager.InputCommand.MenuOpen);

			if (G.EnableDebugFeatures)
			{
				InputManager.ActivateCommand(InputManager.InputCommand.DebugRun);
				InputManager.ActivateCommand(InputManager.InputCommand.DebugSkipGod);
				InputManager.ActivateCommand(InputManager.InputCommand.DebugFastForward);
			}
		}

		/// <summary>
		/// Must be paired with SwitchInputCommandsPauseToZone to get the saved gameplay commands
		/// back. GameEnd and a cancelled zone purchase instead go to the title menu with the menu
		/// set still active.
		/// </summary>
		void SwitchInputCommandsZoneToPause()
		{
			InputManager.SaveCommands();
			InputManager.DisactivateAllCommands();

			if (G.EnableDebugFeatures)
			{
				InputManager.ActivateCommand(InputManager.InputCommand.DebugQuit);
				InputManager.ActivateCommand(InputManager.InputCommand.DebugNextZone);
				InputManager.ActivateCommand(InputManager.InputCommand.DebugPreviousZone);
			}

			InputManager.ActivateCommand(InputManager.InputCommand.MenuOK);
			InputManager.ActivateCommand(InputManager.InputCommand.MenuPurchase);
			InputManager.ActivateCommand(InputManager.InputCommand.MenuCancel);
			InputManager.ActivateCommand(InputManager.InputCommand.MenuNavigateUp);
			InputManager.ActivateCommand(InputManager.InputCommand.MenuNavigateDown);
		}

		void SwitchInputCommandsPauseToZone()
		{
			InputManager.RestoreCommands();
		}

		/// <summary>
		/// Reports a press only on the frame the stick first passes 0.7 in either direction, and
		/// the stick must return inside that range before it can report again. Example: Y at 0.8
		/// for three frames gives true only on the first.
		/// </summary>
		void UpdateStickNavigation(out bool stickJustPressedUp, out bool stickJustPressedDown)
		{
			Vector2 thumbStickPos = InputManager.GetMovementStick();
			stickJustPressedUp = false;
			if (thumbStickPos.Y > 0.7f)
			{
				if (!stickUp)
				{
					stickUp = true;
					stickJustPressedUp = true;
				}
			}
			else
			{
				stickUp = false;
			}

			stickJustPressedDown = false;
			if (thumbStickPos.Y < -0.7f)
			{
				if (!stickDown)
				{
					stickDown = true;
					stickJustPressedDown = true;
				}
			}
			else
			{
				stickDown = false;
			}
		}

		/// <summary>
		/// Resets to the title menu at zone 1 with the cursor on New Game and no zone loaded. It
		/// clears the save flags so the title screen reads the save again. The controller and
		/// sign-in stages stay complete, so they are skipped.
		/// </summary>
		private void PauseToMenuInit()
		{
			this.CurrentZoneIndex = 1;
			cursorIndex = 1;
			curZone = null;
			continueZone = 0;
			pauseWarningScreen = false;
			pauseScreen = false;

			saveFileLoaded = false;
			saveFileRequested = false;
			
			loadZone = null;

			inTitleScreen = true;
			warningScreen = false;

			DialogManager.Flush();

			AudioManager.PlayMusic(menuMusicString, true, 0.0f);
		}

		/// <summary>
		/// Two rows: 0 resumes and 1 asks to quit. Cancel resumes, or closes the quit warning. OK
		/// on row 1 opens the warning with the cursor on its OK row.
		/// </summary>
		void UpdatePauseScreen(float dt)
		{
			MenuAButton.Animate(dt);

			bool stickJustPressedUp;
			bool stickJustPressedDown;
			UpdateStickNavigation(out stickJustPressedUp, out stickJustPressedDown);

			int cursorMax = pauseWarningScreen ? 2 : 2;
			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuNavigateUp) || stickJustPressedUp)
			{
				if (pauseWarningScreen)
				{
					warningCursorIndex = (warningCursorIndex + 1) % 2;
				}
				else
				{
					cursorIndex--;
					if (cursorIndex < 0)
					{
						cursorIndex = cursorMax - 1;
					}
				}

			}
			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuNavigateDown) || stickJustPressedDown)
			{
				if (pauseWarningScreen)
				{
					warningCursorIndex = (warningCursorIndex + 1) % 2;
				}
				else
				{
					cursorIndex++;
					if (cursorIndex >= cursorMax)
					{
						cursorIndex = 0;
					}
				}

			}

			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuCancel))
			{
				if (pauseWarningScreen)
				{
					pauseWarningScreen = false;
					return;
				}
				else
				{
					// Resuming restores the gameplay commands and the music volume that was
					// lowered when the menu opened.
					SwitchInputCommandsPauseToZone();
					AudioManager.RestoreMusicVolume();
					pauseScreen = false;
				}
			}

			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuOK))
			{
				if (pauseWarningScreen)
				{
					if (warningCursorIndex == 0)
					{
						// Confirming the quit goes straight to the title menu, leaving the menu
						// command set active for it.
						PauseToMenuInit();
						return;
					}
					else if (warningCursorIndex == 1)
					{
						pauseWarningScreen = false;
					}
				}

				else 
				{
					if (cursorIndex == 0)
					{
						SwitchInputCommandsPauseToZone();
						AudioManager.RestoreMusicVolume();
						pauseScreen = false;
					}
					else if (cursorIndex == 1)
					{
						warningCursorIndex = 0;
						pauseWarningScreen = true;
					}
				}
			}
		}

		/// <summary>
		/// Only one screen is updated per frame, in this order: splash, loading screen, purchase
		/// screen, title, pause, then gameplay. Audio and save updates run in every state.
		/// </summary>
		protected override void Update(GameTime gameTime)
		{
			// In trial mode, the game closes once play goes past zone 7.
			if (IsTrialMode() && CurrentZoneIndex > 7)
			{
				Exit();
			}

			if (GameEnd)
			{
				GameEnd = false;
				// The gameplay commands are saved and the menu set is activated before the title
				// reset, so the title screen gets menu input.
				SwitchInputCommandsZoneToPause();
				PauseToMenuInit();
			}
			
			InputManager.Update();

			if (InputManager.CommandTriggered(InputManager.InputCommand.DebugQuit))
			{
				Abort.Abort = true;
				Exit();
			}
			
			float dt = F.GetDT(gameTime);
            // Caps long frames. Example: a 0.1 s stall becomes 1/30 ≈ 0.033 s, so zones never step
            // more than one 30 fps frame.
            if (dt > 1.0f / 30.0f) dt = 1.0f / 30.0f;
			
			AudioManager.Update(dt);
			Save.Update(dt);

			if (inSysabex)
			{
				UpdateSysabex(dt);
				base.Update(gameTime);
				return;
			}

			// Nothing past this point runs until the fonts have loaded.
			if (!Fonts.Loaded()) return;

			if (inLoadingScreen)
			{
				// The timer wraps at 3 s. Example: 2.98 + 0.05 = 3.03 becomes 0.03.
				loadingScreenAnimProgress += dt;
				if (loadingScreenAnimProgress >= 3)
				{
					loadingScreenAnimProgress -= 3;
				}
			}

			// Draw sets inLoadingScreen and clears it once curZone is presentable, so the zone is
			// not updated while the loading text shows.
			if (inLoadingScreen)
			{
				base.Update(gameTime);
				return;
			}

			if (purchaseScreen)
			{
				this.UpdatePurchaseScreen();
				base.Update(gameTime);
				return;
			}

			if (inTitleScreen)
			{
				this.UpdateTitleScreen(dt);
				base.Update(gameTime);
				return;
			}

			if (pauseScreen)
			{
				this.UpdatePauseScreen(dt);
				base.Update(gameTime);
				return;
			}

			// Zone 25 has no pause menu. Opening the pause menu returns at once, so the zone does
			// not update on that frame.
			if (InputManager.CommandTriggered(InputManager.InputCommand.MenuOpen) && CurrentZoneIndex != 25)
			{
				SwitchInputCommandsZoneToPause();
				AudioManager.QuietMusicVolume();
				pauseScreen = true;
				cursorIndex = 0;
				return;
			}

			if (G.EnableDebugFeatures)
			{
				if (!warpStickCentered)
				{
					if (Math.Abs(InputManager.GetRightStick().X) < 0.1f)
					{
						warpStickCentered = true;
					}
				}
				else
				{
					int whichZoneWarp = 0;

					if (InputManager.CommandTriggered(InputManager.InputCommand.DebugNextZone) || InputManager.GetRightStick().X > 0.8f)
					{
						whichZoneWarp = 1;						
					}
					if (InputManager.CommandTriggered(InputManager.InputCommand.DebugPreviousZone) || InputManager.GetRightStick().X < -0.8f)
					{
						whichZoneWarp = -1;
					}
					if (whichZoneWarp != 0)
					{
						warpStickCentered = false;
						int newZone = CurrentZoneIndex + whichZoneWarp;

						// Warps outside zones 0 to 25 are ignored. A warp builds the zone at once
						// and drops the preloaded nextZone.
						if (newZone >= 0 && newZone <= 25)
						{
							DialogManager.Flush();
							CurrentZoneIndex = newZone;
							CurZone = new Zone(G.ZoneNames[newZone], false);
							NextZone = null;
						}
					}
				}

			}
			
			bool reload;
			do
			{
				// Runs the zone again with the same dt for as long as its Update returns true.
				reload = curZone.Update(dt);
			}
			while (reload);
			DialogManager.Update(dt);

			// Once the current zone is fully loaded, the next zone (up to index 25) is created and
			// then polled so it can keep loading in the background.
			if (curZone.FullyLoaded())
			{
				if (nextZone == null)
				{
					int curIndex = LightsEndGame.Get().CurrentZoneIndex;
					if (curIndex < 25)
					{
						nextZone = new Zone(G.ZoneNames[curIndex + 1], true);
					}
				}
				if (nextZone != null && nextZone.Presentable())
				{
					nextZone.FullyLoaded(); //See if there is anything else to load in.
				}
			}

			base.Update(gameTime);
		}

		/// <summary>
		/// The splash is drawn at its native size at a fixed position of 340, 100.
		/// </summary>
		void DrawSysabex()
		{
			graphics.GraphicsDevice.Clear(Color.Black);
			if (sysabexTexture != null && sysabexTexture.Asset != null)
			{
				spriteBatch.Begin();
				spriteBatch.Draw(sysabexTexture.Asset,
					new Rectangle(340, 100, sysabexTexture.Asset.Width, sysabexTexture.Asset.Height), Color.White);
				spriteBatch.End();
			}
		}

		void DrawLoadingScreen()
		{
			// With p the timer in [0, 3), the value is 1.5 − p for p < 1.5, otherwise 1.5 − (3 −
			// p), and it is capped at 1. Example: p = 0 gives 1, p = 1 gives 0.5, p = 1.5 gives 0,
			// and p = 2.5 gives 1 again.
			float fadeVal = 1.5f - (this.loadingScreenAnimProgress < 1.5f ? this.loadingScreenAnimProgress / (1.0f) : (3.0f - this.loadingScreenAnimProgress)/(1.0f));
			fadeVal = Math.Min(1.0f, fadeVal);

			graphics.GraphicsDevice.Clear(Color.Black);
			
			spriteBatch.Begin();
			Vector2 pos = new Vector2(G.ScreenWidth / 2f, G.ScreenHeight / 2f - 20);
			Fonts.DrawPartialText(spriteBatch, Fonts.DialogFont, "Loading...", pos, true, Color.White, fadeVal);
			spriteBatch.End();
		}

		/// <summary>
		/// Draws the background, then one overlay chosen in the same order that UpdateTitleScreen
		/// handles them. The purchase error, if any, is drawn last in its own batch.
		/// </summary>
		void DrawTitleScreen()
		{
			if (titleScreenTexture != null && titleScreenTexture.Asset != null)
			{
				spriteBatch.Begin();
				spriteBatch.Draw(titleScreenTexture.Asset, new Rectangle(0, 0, G.ScreenWidth, G.ScreenHeight), Color.White);

				if (GettingPlayer)
				{
					MenuAButton.DrawInScreenCoords = true;
					MenuAButton.Position = new Point(G.ScreenWidth / 2 + 20, 450);
					MenuAButton.Draw(spriteBatch);
				}
				else if (IsTrialMode() && trialWelcome)
				{
					if (DialogManager.DialogBackground != null
						&& DialogManager.DialogBackground.Asset != null)
					{
						Vector2 pos = new Vector2(120, 250);

						spriteBatch.Draw(DialogManager.DialogBackground.Asset,
							pos, Color.White);
						Vector2 textP = new Vector2(pos.X + 22, pos.Y + 14);
						Color textColor = Color.White;
						Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Welcome, trial user! This game automatically saves", textP, false, textColor);
						textP.Y += 44;
						Fonts.DrawText(spriteBatch, Fonts.DialogFont, "your progress. When your trial time expires, you may", textP, false, textColor);
						textP.Y += 44;
						Fonts.DrawText(spriteBatch, Fonts.DialogFont, "restart the game and load your saved game. In", textP, false, textColor);
						textP.Y += 44;
						Fonts.DrawText(spriteBatch, Fonts.DialogFont, "this way, you can complete the entire first chapter!", textP, false, textColor);

						MenuAButton.DrawInScreenCoords = true;
						MenuAButton.Position = new Point(1032, 494);
						MenuAButton.Draw(spriteBatch);
					}
				}
				
				else if (creditsScreen)
				{
					Vector2 textP = new Vector2(650, 360);
					Color textColor = Color.White;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Design, Programming, Dialog, Music",
						textP, true, textColor);
					textP.Y += 44;
					textColor = Color.Yellow;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Alex Morgan",
						textP, true, textColor);
					textP.Y += 70;

					textColor = Color.White;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Artwork",
						textP, true, textColor);
					textP.Y += 44;
					textColor = Color.Yellow;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Sam Rivers",
						textP, true, textColor);

					MenuAButton.DrawInScreenCoords = true;
					MenuAButton.Position = new Point(650, 630);
					MenuAButton.Draw(spriteBatch);
				}
				else if (warningScreen)
				{
					Vector2 textP = new Vector2(650, 360);
					Color textColor = Color.Yellow;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Warning:",
						textP, true, textColor);
					textP.Y += 50;
					textColor = Color.White;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Previous progress will be lost!",
						textP, true, textColor);

					textP.Y = 500;
					textP.X = 400;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "OK - Overwrite previous save",
						textP, false, textColor);
					textP.Y += 50;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Cancel",
						textP, false, textColor);
					if (!showPurchaseError)
					{
						// The flame cursor sits at y 530 or 580, beside the OK or Cancel row.
						MenuAButton.Position = new Point(370, 530 + warningCursorIndex * 50);
					
						MenuAButton.DrawInScreenCoords = true;
						MenuAButton.Draw(spriteBatch);
					}
				}

				else if (this.saveFileLoaded || (completedInitialSignIn && !F.SignedIn()))
				{
					Vector2 textP = new Vector2(460, 360);
					// Continue is grey when there is no saved zone, the same case in which the
					// cursor cannot reach it.
					Color textColor = continueZone == 0 ? Color.Gray : Color.White;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Continue Previous Game",
						textP, false, textColor);
					textP.Y += 50;
					textColor = Color.White;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "New Game",
						textP, false, textColor);
					textP.Y += 50;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Credits",
						textP, false, textColor);
					textP.Y += 50;
					
					// The Purchase row only appears in trial mode, which pushes Exit down a row,
					// matching the title cursor indices.
					if (IsTrialMode())
					{
						Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Purchase Full Game",
							textP, false, textColor);
						textP.Y += 50;
					}
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Exit",
						textP, false, textColor);

					if (!showPurchaseError)
					{
						// Example: cursorIndex 2 puts the flame at y 490, beside Credits drawn at
						// y 460.
						MenuAButton.Position = new Point(428, 390 + cursorIndex * 50);
					
						MenuAButton.DrawInScreenCoords = true;
						MenuAButton.Draw(spriteBatch);
					}
				}
				spriteBatch.End();
			}
			else
			{
				graphics.GraphicsDevice.Clear(Color.Black);
			}

			if (showPurchaseError)
			{
				DrawPurchaseError();
			}
		}

		/// <summary>
		/// Uses DialogManager.DialogBackground, whose assets are loaded in SecondaryLoad.
		/// </summary>
		void DrawPurchaseError()
		{
			spriteBatch.Begin();
			
			Vector2 pos = new Vector2(120, 250);

			spriteBatch.Draw(DialogManager.DialogBackground.Asset,
				pos, Color.White);
			Vector2 textP = new Vector2(pos.X + 22, pos.Y + 14);
			Color textColor = Color.White;
			
			Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Error: The active controller must have a LIVE-enabled", textP, false, textColor);
			textP.Y += 44;
			Fonts.DrawText(spriteBatch, Fonts.DialogFont, "profile signed in with appropriate permissions. Please", textP, false, textColor);
			textP.Y += 44;
			Fonts.DrawText(spriteBatch, Fonts.DialogFont, "restart the game and try again.", textP, false, textColor);

			MenuAButton.DrawInScreenCoords = true;
			MenuAButton.Position = new Point(1032, 494);
			MenuAButton.Draw(spriteBatch);

			spriteBatch.End();
		}

		void DrawPurchaseScreen()
		{
			if (purchaseScreenTexture != null && purchaseScreenTexture.Asset != null)
			{
				spriteBatch.Begin();
				spriteBatch.Draw(purchaseScreenTexture.Asset, new Rectangle(0, 0, G.ScreenWidth, G.ScreenHeight), Color.White);
				spriteBatch.End();
			}
			else
			{
				graphics.GraphicsDevice.Clear(Color.Black);
			}
			
			if (showPurchaseError)
			{
				DrawPurchaseError();
			}
		}

		/// <summary>
		/// The zone already drawn this frame is copied from the back buffer and drawn back through
		/// the Fade effect with fade set to 0.6. Immediate sort mode makes the effect pass that was
		/// begun apply to that sprite draw. The pause panel is then centered on top.
		/// </summary>
		void DrawPauseScreen()
		{
			if (FadeEffect.Asset != null)
			{
				graphics.GraphicsDevice.ResolveBackBuffer(ResolveTexture);

				spriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Immediate, SaveStateMode.None);
				float fadeVal = 0.6f;

				Effect fadeEffect = FadeEffect.Asset;
				fadeEffect.Begin();
				fadeEffect.Parameters["fade"].SetValue(fadeVal);
				fadeEffect.CurrentTechnique.Passes[0].Begin();
				Viewport viewport = graphics.GraphicsDevice.Viewport;
				spriteBatch.Draw(ResolveTexture, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.White);
				spriteBatch.End();

				fadeEffect.CurrentTechnique.Passes[0].End();
				fadeEffect.End();
			}

			spriteBatch.Begin();
			if (pauseWarningScreen)
			{
				if (pauseTexture != null && pauseTexture.Asset != null && pauseWarningTexture != null && pauseWarningTexture.Asset != null)
				{
					Texture2D main = pauseTexture.Asset;
					Texture2D warning = pauseWarningTexture.Asset;
					// The warning panel is placed with the pause panel's centered origin but drawn
					// at its own size.
					Rectangle rect = new Rectangle(G.ScreenWidth / 2 - main.Width / 2, G.ScreenHeight / 2 - main.Height / 2, warning.Width, warning.Height);
					spriteBatch.Draw(warning, rect, Color.White);
				}

				if (MenuAButton != null && MenuAButton.Loaded())
				{
					MenuAButton.Position = new Point(455, 455 + warningCursorIndex * 50);
					MenuAButton.DrawInScreenCoords = true;
					MenuAButton.Draw(spriteBatch);
				}
			}
			else
			{
				if (pauseTexture != null && pauseTexture.Asset != null)
				{
					Texture2D tex = pauseTexture.Asset;
					Rectangle rect = new Rectangle(G.ScreenWidth / 2 - tex.Width / 2, G.ScreenHeight / 2 - tex.Height / 2, tex.Width, tex.Height);
					spriteBatch.Draw(tex, rect, Color.White);
				}

				if (MenuAButton != null && MenuAButton.Loaded())
				{
					// Example: cursorIndex 1 puts the flame at y 322.
					MenuAButton.Position = new Point(500, 275 + cursorIndex * 47);
					MenuAButton.DrawInScreenCoords = true;
					MenuAButton.Draw(spriteBatch);
				}
			}
			spriteBatch.End();
		}

		/// <summary>
		/// Draws the message at x 120, centered vertically, and skips it while F.GuideVisible() is
		/// true.
		/// </summary>
		void DrawSaveMessage(AssetData<Texture2D> asset)
		{
			if (asset != null && asset.Asset != null && !F.GuideVisible())
			{
				spriteBatch.Begin();
				Texture2D tex = asset.Asset;
				Rectangle rect = new Rectangle(120, G.ScreenHeight/2 - tex.Height/2, tex.Width, tex.Height);
				spriteBatch.Draw(asset.Asset, rect, Color.White);
				spriteBatch.End();
			}
		}

		/// <summary>
		/// The purchase screen, title screen, loading screen or zone is drawn first. The pause
		/// overlay, loading asset name and save messages then go on top.
		/// </summary>
		protected override void Draw(GameTime gameTime)
		{
			if (inSysabex)
			{
				DrawSysabex();
				base.Draw(gameTime);
				return;
			}

			if (!Fonts.Loaded())
			{
				graphics.GraphicsDevice.Clear(Color.Black);
				base.Draw(gameTime);
				return;
			}
			
			// Zone 1 never shows the loading screen.
			bool isTitleZone = this.CurrentZoneIndex == 1;

			if (purchaseScreen)
			{
				this.DrawPurchaseScreen();
			}			
			else if (inTitleScreen)
			{
				this.DrawTitleScreen();
			}
			else if (G.LoadingScreens && !curZone.Presentable() && !isTitleZone)
			{
				// Entering the loading screen here, in Draw, restarts its timer and makes Update
				// hold the zone from the next frame on.
				if (!inLoadingScreen)
				{
					inLoadingScreen = true;
					loadingScreenAnimProgress = 0;
				}
				this.DrawLoadingScreen();
			}
			else
			{
				inLoadingScreen = false;
				curZone.Draw(gameTime, graphics, spriteBatch);
			}

			if (pauseScreen)
			{
				this.DrawPauseScreen();
			}
			
			if (G.ShowLoadingFiles)
			{
				string assetName = AssetLoader.CurrentlyLoadingAsset;
				if (assetName != "")
				{
					spriteBatch.Begin();
					Vector2 textP = new Vector2(30, 670);
					// The asset name is drawn white on the plain loading and title screens and
					// grey over gameplay.
					Color textColor = (inLoadingScreen || inTitleScreen) ? Color.White : Color.Gray;
					Fonts.DrawText(spriteBatch, Fonts.DialogFont, "Loading " + assetName, textP, false, textColor);
					spriteBatch.End();
				}
			}
			
			// Only one save message is drawn per frame, chosen in this priority order.
			if (Save.Saving)
			{
				DrawSaveMessage(gameSavingTexture);
			}
			else if (Save.GameJustSaved)
			{
				DrawSaveMessage(gameJustSavedTexture);
			}
			else if (Save.SaveLoadEnabledMessage)
			{
				DrawSaveMessage(saveLoadEnabledTexture);
			}
			else if (Save.SaveLoadDisabledMessage)
			{
				DrawSaveMessage(saveLoadDisabledTexture);
			}
			
			base.Draw(gameTime);
		}

		static void Main(String[] args)
		{
			ConstructSingleton();
			// Run returns when the game exits, and Dispose then raises Abort through the override
			// above.
			singletonGame.Run();
			singletonGame.Dispose();
		}
	}
}
