/*
 * Keeps the game's local app state and runs each frame. The account string goes to the platform
 * token store when one exists, or else to a per-user file, which is DPAPI-wrapped on Windows.
 * Settings are written as key=value lines through a dirty flag and a delay that Update counts
 * down. Update runs input, session polling, classic-window sync and movement in a fixed order, and
 * frameDepth marks a running Update or Draw so that TickDuringModalMove cannot re-enter.
 * ShouldDrawFrame decides when an idle frame may be skipped, and a running.json marker lets the
 * next launch report a session that never removed it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;


namespace Canvas;

public partial class MainGame : Game
{
	/// <summary>
	/// True when the device environment variable holds any non-blank text, or when LoadDeviceId
	/// returns a non-empty string. Any exception on the way counts as no saved device.
	/// </summary>
	private static bool HasSavedDevice()
	{
		try
		{
			if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GARVINEX_DEVICE")))
			{
				return true;
			}
			return LoadDeviceId(out bool _).Length > 0;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// The same path serves reading, writing, migrating and deleting, so all account file handling
	/// meets in one place under the user's roaming application data folder.
	/// </summary>
	private static string GetAccountFilePath()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvinex", "account.txt");
	}

	/// <summary>
	/// A token-store value wins over the file, and any file copy holding that same value is
	/// removed. With no token store, only the file is read.
	/// </summary>
	private static string LoadAccount()
	{
		TokenStoreBase store = Identity2.Session;
		if (store != null)
		{
			string account = ReadSecureDeviceId(store, "account", out var storeFailed);
			if (account.Length > 0)
			{
				DeleteFileIfMatches(GetAccountFilePath(), account);
				return account;
			}
			// A failed store read returns empty instead of falling back to the file, and the file
			// stays in place for a later attempt.
			if (storeFailed)
			{
				return "";
			}
			// The store had nothing, so the file's account, if any, goes through MigrateDeviceFile
			// with the "account" key.
			return MigrateDeviceFile(store, "account", GetAccountFilePath(), out var _);
		}
		try
		{
			if (!File.Exists(GetAccountFilePath()))
			{
				return "";
			}
			string content = File.ReadAllText(GetAccountFilePath()).Trim();
			// The "dpapi:" prefix marks base64 of ProtectedData bytes in CurrentUser scope. Only
			// Windows can unwrap it, so every other OS gets empty, and a corrupt blob or one from
			// another Windows user also gives empty.
			if (content.StartsWith("dpapi:"))
			{
				if (!OperatingSystem.IsWindows())
				{
					return "";
				}
				try
				{
					byte[] plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(content.Substring("dpapi:".Length)), null, DataProtectionScope.CurrentUser);
					return Encoding.UTF8.GetString(plainBytes);
				}
				catch
				{
					return "";
				}
			}
			// Text without the prefix is a plain account. It is saved again before it is returned,
			// so on Windows a file holding "abc" becomes a "dpapi:" line while "abc" is still
			// returned.
			if (content.Length > 0)
			{
				SaveAccount(content);
			}
			return content;
		}
		catch
		{
			return "";
		}
	}

	/// <summary>
	/// The token store is tried first. When it accepts the value, the file is deleted so only one
	/// copy exists. When it refuses or throws, the value goes to the file instead, and file errors
	/// are swallowed without telling the caller.
	/// </summary>
	private static void SaveAccount(string account)
	{
		TokenStoreBase store = Identity2.Session;
		if (store != null)
		{
			try
			{
				if (store.StorePassword("account", account))
				{
					TryDeleteFile(GetAccountFilePath());
					return;
				}
			}
			catch
			{
			}
		}
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(GetAccountFilePath()));
			if (OperatingSystem.IsWindows())
			{
				byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(account), null, DataProtectionScope.CurrentUser);
				File.WriteAllText(GetAccountFilePath(), "dpapi:" + Convert.ToBase64String(protectedBytes));
			}
			else
			{
				File.WriteAllText(GetAccountFilePath(), account);
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Each removal has its own try, so a token-store failure still lets the file be deleted.
	/// </summary>
	private static void ClearAccount()
	{
		try
		{
			Identity2.Session?.DeletePassword("account");
		}
		catch
		{
		}
		try
		{
			File.Delete(GetAccountFilePath());
		}
		catch
		{
		}
	}

	/// <summary>
	/// Only the first line starting with "window=" counts, and Substring(7) drops exactly that
	/// prefix. A missing file, a missing line or any read error returns false with zero outputs.
	/// </summary>
	private static bool TryLoadWindowState(out Point position, out Point size, out bool maximized)
	{
		position = (size = Point.Zero);
		maximized = false;
		try
		{
			string settingsPath = GetSettingsFilePath();
			if (!File.Exists(settingsPath))
			{
				return false;
			}
			string[] lines = File.ReadAllLines(settingsPath);
			foreach (string line in lines)
			{
				if (line.StartsWith("window=", StringComparison.Ordinal))
				{
					return ParseWindowState(line.Substring(7), out position, out size, out maximized);
				}
			}
		}
		catch
		{
		}
		return false;
	}

	/// <summary>
	/// Expects "x,y,width,height,maximized" with each part trimmed. For "100, 50, 1280, 720, 1" it
	/// gives position (100,50), size (1280,720) and maximized true. Fields after the fifth are
	/// ignored, and any value other than "1" in the fifth means not maximized.
	/// </summary>
	private static bool ParseWindowState(string value, out Point position, out Point size, out bool maximized)
	{
		position = (size = Point.Zero);
		maximized = false;
		string[] parts = value.Split(',', StringSplitOptions.TrimEntries);
		if (parts.Length < 5 || !int.TryParse(parts[0], out var x) || !int.TryParse(parts[1], out var y) || !int.TryParse(parts[2], out var width) || !int.TryParse(parts[3], out var height))
		{
			return false;
		}
		// The size must be 640×400 up to 16000 on each side, while the position is not checked. A
		// rejected line leaves the zeroed outputs from the top of the method.
		if (width < 640 || height < 400 || width > 16000 || height > 16000)
		{
			return false;
		}
		position = new Point(x, y);
		size = new Point(width, height);
		maximized = parts[4] == "1";
		return true;
	}

	private static string GetSettingsFilePath()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvinex", "settings.txt");
	}

	/// <summary>
	/// Writes the whole file to a uniquely named temp file and then moves it over the settings file
	/// with overwrite, so a failed write never leaves half a settings file behind.
	/// </summary>
	private bool SaveSettings()
	{
		// During the two-second backoff after a failure, the method returns false without touching
		// disk, and FlushSettings then keeps the dirty flag set.
		if (DateTime.UtcNow < settingsRetryTime)
		{
			return false;
		}
		string tempPath = null;
		try
		{
			string settingsPath = GetSettingsFilePath();
			Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
			tempPath = settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
			// Fractions are stored as rounded integer percent, so a uiScale of 1.15 becomes 115.
			// classicChatHeight is stored as rounded pixels, lists are comma-joined, and the
			// window line is written only after TrackWindowBounds has recorded a width.
			File.WriteAllText(tempPath, string.Concat($"music={(bgmEnabled ? 1 : 0)}\n" + $"sfx={(sfxEnabled ? 1 : 0)}\n" + $"notify={(notificationsEnabled ? 1 : 0)}\n" + $"broadcastMusic={(broadcastMusicEnabled ? 1 : 0)}\n" + $"otherMagicSfx={(otherMagicSfxEnabled ? 1 : 0)}\n" + $"uiScale={(int)MathF.Round(uiScale * 100f)}\n" + $"displayScale={(int)MathF.Round(displayScale * 100f)}\n" + $"bgmVolume={(int)MathF.Round(bgmVolume * 100f)}\n" + $"sfxVolume={(int)MathF.Round(sfxVolume * 100f)}\n" + $"chatLogOpacity={(int)MathF.Round(chatLogOpacity * 100f)}\n" + $"micTransmitOff={(micTransmitOff ? 1 : 0)}\n" + $"voiceBtnHidden={(voiceButtonHidden ? 1 : 0)}\n" + $"mobileStatusHud={(showMobileStatusHud ? 1 : 0)}\n" + $"keepScreenOn={(keepScreenOn ? 1 : 0)}\n" + $"haptics={(vibrationEnabled ? 1 : 0)}\n" + $"virtualStick={(StickEnabled ? 1 : 0)}\n" + $"photoFrame={(photoFrameMode ? 1 : 0)}\n" + $"photoBtnHidden={(photoButtonHidden ? 1 : 0)}\n" + $"chatLogHidden={(isChatCollapsed ? 1 : 0)}\n" + $"btnMirror={(mirrored ? 1 : 0)}\n" + $"classicUi={(classicUi ? 1 : 0)}\n" + $"hideTitleBar={(titleBarHidden ? 1 : 0)}\n" + $"classicChatH={(int)MathF.Round(classicChatHeight)}\n" + $"autoLogin={(AutoLoginOn ? 1 : 0)}\n" + $"eulaVer={termsStage}\n" + $"autoTranslate={(autoTranslate ? 1 : 0)}\n" + $"screenFx={(screenFxEnabled ? 1 : 0)}\n" + $"lowSpec={lowSpecMode}\n" + $"onboarded={(tutorialFinished ? 1 : 0)}\n" + $"lang={currentLanguage}\n" + $"hideWords={string.Join(",", bannedWords)}\n" + $"favorites={string.Join(",", pinnedMenuKeys)}\n" + $"server={serverName}\n" + $"iapSeen={string.Join(",", processedTxns)}\n" + $"jobOrder={string.Join(",", jobOrder)}\n" + $"rememberPanelPos={(rememberPanelPositions ? 1 : 0)}\n", SerializeFeatures(), SerializePanelLayout(), SerializeOffsets(), SerializeZoomSettings(), (windowSize.X > 0) ? $"window={windowPosition.X},{windowPosition.Y},{windowSize.X},{windowSize.Y},{(windowMaximized ? 1 : 0)}\n" : ""));
			File.Move(tempPath, settingsPath, overwrite: true);
			// Clearing the retry time lets the next call write at once.
			settingsRetryTime = default(DateTime);
			return true;
		}
		catch
		{
			// On failure, both the frame countdown and the wall-clock gate are set to two seconds
			// from now, so the next attempt waits either way.
			settingsDirty = true;
			settingsSaveDelay = 2f;
			settingsRetryTime = DateTime.UtcNow.AddSeconds(2.0);
			return false;
		}
		finally
		{
			if (tempPath != null)
			{
				try
				{
					// After a successful move the temp path no longer exists, and deleting a
					// missing file does not throw. Only a failed write leaves a real file here to
					// remove.
					File.Delete(tempPath);
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Uses Math.Max, so a mark never shortens a pending wait: 0.35 after 1.0 keeps 1.0. A new 0.35
	/// mark arriving with 0.1 left does push the wait back up to 0.35, so a steady run of changes
	/// keeps postponing the write.
	/// </summary>
	private void MarkSettingsDirty(float delay = 0.35f)
	{
		settingsDirty = true;
		settingsSaveDelay = Math.Max(settingsSaveDelay, delay);
	}

	/// <summary>
	/// force skips only the frame delay. SaveSettings still honors its retry time, and the dirty
	/// state is cleared only when a write succeeds.
	/// </summary>
	private void FlushSettings(bool force = false)
	{
		if (!settingsDirty)
		{
			return;
		}
		if (!force && settingsSaveDelay > 0f)
		{
			return;
		}
		if (SaveSettings())
		{
			settingsDirty = false;
			settingsSaveDelay = 0f;
		}
	}

	private void TickSaveDelay(float deltaSeconds)
	{
		if (!settingsDirty)
		{
			return;
		}
		// Once the countdown reaches zero, writing waits while the pointer is held, so a drag in
		// progress is saved after the pointer is released.
		settingsSaveDelay = Math.Max(0f, settingsSaveDelay - deltaSeconds);
		if (settingsSaveDelay <= 0f && !pointerDown)
		{
			FlushSettings(force: true);
		}
	}

	/// <summary>
	/// Mobile and fullscreen keep no window bounds. Client bounds smaller than 400×300, or with a
	/// coordinate below -30000, are ignored entirely.
	/// </summary>
	private void TrackWindowBounds()
	{
		if (IsMobilePlatform() || graphicsManager.IsFullScreen)
		{
			return;
		}
		bool windowMaximized = WindowInterop.IsWindowZoomed(((Game)this).Window.Handle);
		Rectangle clientBounds = ((Game)this).Window.ClientBounds;
		if (clientBounds.Width >= 400 && clientBounds.Height >= 300 && clientBounds.X >= -30000 && clientBounds.Y >= -30000)
		{
			bool fillsWorkArea = windowMaximized;
			if (this.windowMaximized != fillsWorkArea)
			{
				this.windowMaximized = fillsWorkArea;
				MarkSettingsDirty(1f);
			}
			// While maximized, position and size stay as last recorded, so the saved size stays
			// the restored one. The one exception is when nothing has been recorded yet
			// (windowSize.X <= 0).
			if (!fillsWorkArea || this.windowSize.X <= 0)
			{
				if (clientBounds.X != this.windowPosition.X || clientBounds.Y != this.windowPosition.Y || clientBounds.Width != this.windowSize.X || clientBounds.Height != this.windowSize.Y)
				{
					this.windowPosition = new Point(clientBounds.X, clientBounds.Y);
					this.windowSize = new Point(clientBounds.Width, clientBounds.Height);
					MarkSettingsDirty(1f);
				}
			}
		}
	}

	/// <summary>
	/// Clamps values that may come straight from the settings file: uiScale to 0.8–1.3, both
	/// volumes to 0–1 and chat log opacity to 0.35–1. It then pushes the clamped volumes and the
	/// mic setting to their sinks.
	/// </summary>
	private void ApplyUiSettings()
	{
		uiScale = Math.Clamp(uiScale, 0.8f, 1.3f);
		ApplyDisplayScale();
		bgmVolume = Math.Clamp(bgmVolume, 0f, 1f);
		sfxVolume = Math.Clamp(sfxVolume, 0f, 1f);
		chatLogOpacity = Math.Clamp(chatLogOpacity, 0.35f, 1f);
		VoiceSink?.WriteNumber(bgmVolume);
		VoiceSink?.WriteSample(sfxVolume);
		MuteSource?.SetVisible(!micTransmitOff);
		if (IsMobilePlatform())
		{
			onFocusChanged?.Invoke(keepScreenOn);
		}
	}

	/// <summary>
	/// A displayScale of zero or below means following systemDisplayScale. A positive value is
	/// clamped, so 3.0 becomes 2.5 and 0.5 becomes 0.75, and mobile leaves uiScaler untouched.
	/// </summary>
	private void ApplyDisplayScale()
	{
		if (!IsMobilePlatform())
		{
			if (displayScale > 0f)
			{
				displayScale = Math.Clamp(displayScale, 0.75f, 2.5f);
			}
			uiScaler.referenceSize = ((displayScale > 0f) ? displayScale : systemDisplayScale);
		}
	}

	/// <summary>
	/// True when any listed panel, dialog, busy or cutscene flag is set, or when a dialog id is
	/// nonzero.
	/// </summary>
	private bool NeedsFullRedraw()
	{
		if (!detailOpen && !ReportOpen && !isBroadcastOpen && !isMemoPanelOpen && !friendsOpen && !chatOpen && !isPanelOpen3 && activePanel == null && !isLocked && !isSidePanelOpen && pendingPrompt == null && activeDialogText == null && !isBusy && !isBusy3 && !logoutRequested && !isDeleteDialogOpen && !isDialogOpenFlag && !IsViewerOpen() && !isFetching && !isDialogOpen2 && !isQuestPanelOpen && !HasOwnerAwards() && !hasOverlay && !isInCutscene && !isBuyerPickerOpen && !isVisitActive && !isWardrobeOpen && !isDialogOpen)
		{
			return activeDialogId != 0;
		}
		return true;
	}

	/// <summary>
	/// True when any of this second group of panels is open, or when billboard or ticker text
	/// exists.
	/// </summary>
	private bool NeedsUpdate()
	{
		if (!isFilterActive && !isClubPanelOpen && !isClubManagerOpen && !isResellOpen && !isApartmentMenuOpen && !isFamilyOpen && !isMainOpen && !isBagOpen && !isSearchOpen && !isShopVisible && !HasBillboardText())
		{
			return HasTickerText();
		}
		return true;
	}

	/// <summary>
	/// A weatherId outside 1..Length-1 counts as no weather (0). True while the applied preset
	/// differs, or while weatherBlend is more than 0.002 from its target. For example,
	/// weatherStrength 60 gives a target of 0.6, so a blend of 0.59 still draws.
	/// </summary>
	private bool HasScaleChanged()
	{
		int filter = ((weatherId > 0 && weatherId < WeatherPresets.Length) ? weatherId : 0);
		if (filter == activeWeatherId)
		{
			float strength = ((filter > 0) ? ((float)weatherStrength / 100f) : 0f);
			return Math.Abs(strength - weatherBlend) > 0.002f;
		}
		return true;
	}

	/// <summary>
	/// Matters only with avoidOverlap set. True while a bar trail is positive, while balanceTween
	/// is below 1, or while a displayed HP or EXP ratio is more than 0.0005 from the real one.
	/// Math.Max(1, …) keeps a max of 0 from dividing by zero.
	/// </summary>
	private bool HasCameraMoved()
	{
		if (!avoidOverlap)
		{
			return false;
		}
		if (hpTrail <= 0f && expTrail <= 0f && balanceTween >= 1f)
		{
			float hpRatio = (float)hpCurrent / (float)Math.Max(1, hpMax);
			float expRatio = (float)expCurrent / (float)Math.Max(1, expMax);
			if (!(Math.Abs(hpDisplay - hpRatio) > 0.0005f))
			{
				return Math.Abs(expDisplay - expRatio) > 0.0005f;
			}
			return true;
		}
		return true;
	}

	/// <summary>
	/// Can only raise redraw, never clear it, and only in classic UI.
	/// </summary>
	private void RequireClassicUiRedraw(ref bool redraw)
	{
		if (!classicUi)
		{
			return;
		}
		if (forceRedraw)
		{
			redraw = true;
			return;
		}
		if (isRedrawNeeded)
		{
			redraw = true;
		}
	}

	/// <summary>
	/// Without the "idleDrawSkip" feature, every frame is drawn. Otherwise the first true check
	/// wins, and the checks that store what they saw (viewport size and focus, log version) report
	/// each change once, to whichever call reaches them first.
	/// </summary>
	private bool ShouldDrawFrame()
	{
		if (!IsFeatureEnabled("idleDrawSkip"))
		{
			return true;
		}
		Viewport viewport = ((Game)this).GraphicsDevice.Viewport;
		// A resize or focus change records the new values and also resets lastInputTime to now.
		if (viewport.Width != windowWidth || viewport.Height != windowHeight || ((Game)this).IsActive != wasActive)
		{
			windowWidth = viewport.Width;
			windowHeight = viewport.Height;
			wasActive = ((Game)this).IsActive;
			lastInputTime = elapsedTime;
			return true;
		}
		if (NeedsFullRedraw() || NeedsUpdate())
		{
			return true;
		}
		if (HasBlockingState())
		{
			return true;
		}
		if (IsExcelOpen())
		{
			return true;
		}
		if (scrollOffset3 > 0.001f || isPickerOpen || isMenuOpen)
		{
			return true;
		}
		if (activeMinigame != 0)
		{
			return true;
		}
		if (rooms.Count > 0 || itemCards.Count > 0)
		{
			return true;
		}
		if (tutorialStep >= 0)
		{
			return true;
		}
		if (stateTimer >= 0.65f || successFadeTimer > 0f || isConnecting || gameSession?.IsBanned() == true) // the ban screen's seconds count down (DrawBanNotice)
		{
			return true;
		}
		// The version is stored when the change is seen, so one new log entry draws one frame.
		if (messageLog.GetVersion() != lastLogVersion)
		{
			lastLogVersion = messageLog.GetVersion();
			return true;
		}
		if (chatLines.Count > 0 && Math.Abs(scrollTarget - scrollOffset) > 0.01f)
		{
			return true;
		}
		if (HasCameraMoved())
		{
			return true;
		}
		if (HasScaleChanged() || appliedEffect != 0)
		{
			return true;
		}
		if (occupiedIds.Count > 0)
		{
			return true;
		}
		if (clickPending || autoEquip)
		{
			return true;
		}
		bool redraw = false;
		RequireClassicUiRedraw(ref redraw);
		return redraw;
	}

	/// <summary>
	/// Runs only while lowSpecMode is 0, meaning undecided, and never on mobile. An existing
	/// "fpsCap" entry decides mode 1 without measuring.
	/// </summary>
	private void UpdateLowSpecDetection(float deltaSeconds)
	{
		if (IsMobilePlatform() || lowSpecMode != 0)
		{
			return;
		}
		if (countByKey.ContainsKey("fpsCap"))
		{
			lowSpecMode = 1;
			MarkSettingsDirty();
			return;
		}
		// Sampling restarts whenever the window loses focus, there is no session, or the street
		// view is active, so only uninterrupted in-world play is measured.
		if (!((Game)this).IsActive || gameSession == null || IsStreetActive())
		{
			lowSpecElapsed = 0f;
			frameHistoryCount = 0;
			return;
		}
		// The first 8 seconds of steady play are skipped before any frame interval is recorded.
		if ((lowSpecElapsed += deltaSeconds) < 8f)
		{
			return;
		}
		if (frameHistory == null)
		{
			frameHistory = new float[600];
		}
		frameHistory[frameHistoryCount++] = deltaSeconds;
		if (frameHistoryCount < 600)
		{
			return;
		}
		// After 600 samples the sorted middle element, index 300, is the median. A median above 25
		// ms (slower than 40 fps) picks mode 2; for example 0.031 s is logged as 31.0 ms and turns
		// effects off with a 30 fps cap.
		Array.Sort(frameHistory);
		float median = frameHistory[300];
		// Dropping the array frees it once the decision is made.
		frameHistory = null;
		bool isLowSpec = median > 0.025f;
		lowSpecMode = (isLowSpec ? 2 : 1);
		WriteBootLog($"[lowspec] 프레임 간격 중앙값 {median * 1000f:0.0}ms → {(isLowSpec ? "저사양 모드" : "보통")}");
		if (isLowSpec)
		{
			screenFxEnabled = false;
			SetFeatureValue("fpsCap", 30);
			ShowNotification(Localize("PC 사양에 맞춰 화면 효과를 끄고 초당 30장으로 그려요. 고급설정·연구소에서 바꿀 수 있어요."), null);
		}
		MarkSettingsDirty();
	}

	/// <summary>
	/// Counts as inside while Update or Draw is on the stack, because each one raises frameDepth
	/// for its whole body.
	/// </summary>
	public static bool IsInFrameCallback()
	{
		return frameDepth > 0;
	}

	public static bool IsModalLoopActive()
	{
		return modalLoopActive;
	}

	private static void SetModalLoopActive(bool active)
	{
		modalLoopActive = active;
	}

	/// <summary>
	/// Reached through Builtins.RunFixedTicks. Does nothing before the first Update sets instance,
	/// during its own tick, or inside a running Update or Draw. Exceptions are logged and swallowed
	/// so they do not leave the tick.
	/// </summary>
	public static void TickDuringModalMove()
	{
		MainGame game = instance;
		if (game == null || modalTickActive || frameDepth > 0)
		{
			return;
		}
		modalTickActive = true;
		// The flag makes FilterMouseState report all buttons released for this tick's input.
		SetModalLoopActive(active: true);
		try
		{
			game.Tick();
		}
		catch (Exception ex)
		{
			Console.WriteLine("[modal] 창 이동 중 프레임 실패: " + ex.Message);
		}
		finally
		{
			SetModalLoopActive(active: false);
			modalTickActive = false;
		}
	}

	/// <summary>
	/// Keeps position and both wheels, but reports all five buttons released, so a tick run while
	/// moving the window sees no button pressed.
	/// </summary>
	private static MouseState FilterMouseState(MouseState state)
	{
		if (IsModalLoopActive())
		{
			return new MouseState(state.X, state.Y, state.ScrollWheelValue, Microsoft.Xna.Framework.Input.ButtonState.Released, Microsoft.Xna.Framework.Input.ButtonState.Released, Microsoft.Xna.Framework.Input.ButtonState.Released, Microsoft.Xna.Framework.Input.ButtonState.Released, Microsoft.Xna.Framework.Input.ButtonState.Released, state.HorizontalScrollWheelValue);
		}
		return state;
	}

	protected override void Update(GameTime gameTime)
	{
		if (instance == null)
		{
			instance = this;
		}
		// Decremented in finally, so an exception inside Update cannot leave frameDepth raised and
		// block later modal ticks.
		frameDepth++;
		try
		{
			float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
			elapsedTime += dt; totalSeconds = gameTime.TotalGameTime.TotalSeconds;
			KeyboardState keyboard = Keyboard.GetState();
			BeginFrameTiming();
			ThrottleFrame();
			MarkLogicStart();
			ApplyBackBufferSize();
			// Captured before UpdatePointerState, so press is pointerDown && !wasDown and release
			// is wasDown && !pointerDown everywhere below.
			bool wasDown = pointerDown;
			UpdatePointerState();
			// A right-button release (Control+click on macOS) is this frame's one-shot secondary click (lock dialog, copy, add-all); Draw clears it with clickPending.
			MouseState mouse = FixMacMouseState(FilterMouseState(Mouse.GetState()), keyboard);
			if (mouse.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Released && mouseState2.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed) autoEquip = true;
			// Stored only after the comparison above, so the next frame sees this frame's right
			// button.
			mouseState2 = mouse;
			// borderWidth gets the wheel change since last frame. Adding it to _prevScroll makes
			// _prevScroll equal the current wheel value.
			borderWidth = mouse.ScrollWheelValue - _prevScroll; _prevScroll += borderWidth;
			if (!IsUiBlocking() && !isPaused && !isFetching && GetActiveScene() == null && !isBusy3) HandleKeyboardInput(keyboard); // job keys stay out of any focused text field (nickname, login, the chat field, the captcha's answer) and of the open nickname dialog
			// Ctrl+V (Command+V on macOS) pastes into the text field being edited, once per press.
			if ((keyboard.IsKeyDown(Keys.LeftControl) || keyboard.IsKeyDown(Keys.RightControl) || OperatingSystem.IsMacOS() && (keyboard.IsKeyDown(Keys.LeftWindows) || keyboard.IsKeyDown(Keys.RightWindows))) && keyboard.IsKeyDown(Keys.V) && !keyboardState.IsKeyDown(Keys.V)) ProcessBlockingState();
			UpdateFrame(dt);
			UpdateTimers(dt); TickToast(dt); DecayChatBubbles(dt);
			UpdateToasts(dt); // received photo bubbles age, expire and take hover
			TickCaptcha(dt); TickRequest(dt);
			if (focusTimer > 0f) focusTimer = Math.Max(0f, focusTimer - dt); // the map view's dot on a found building shows for its seconds
			PollSession();
			ProcessPendingActions();
			CheckPendingOperations();
			CheckResultTimeout(); FlushRemoteSettings(); CheckFontLoad();
			if (classicUi && IsDesktopPlatform()) { Controls.ClassicWindowHost.SetWindowHandleFactory(() => TitlebarHider.GetCocoaWindow(Window.Handle)); Controls.ClassicWindowHost.InitializeWindow(); }
			if (Controls.ClassicWindowHost.IsInitialized()) SyncAll(); // each classic window opens, fills and closes from the game's state
			if (Controls.ClassicWindowHost.IsInitialized()) Controls.ClassicWindowHost.DrainUiQueue(this);
			CheckStreetResult();
			UpdateLanguageState();
			NotifyUpdate();
			// World input runs only with a loaded map, a ready state, no open menu and no street
			// view.
			bool inWorld = currentMap != null && isReady && !isMenuOpen2 && !IsStreetActive();
			if (inWorld) UpdateInput(pointerDown && !wasDown, wasDown && !pointerDown, dt);
			if (inWorld && !isUiHandled) UpdateInput(pointerDown && !wasDown, pointerDown, wasDown && !pointerDown, dt); // the emote button: a tap shows emote 62, a hold opens the picker (its release is no walk)
			if (inWorld) ProcessTextInput(pointerDown && !wasDown, pointerDown, wasDown && !pointerDown, true, dt, ref isUiHandled);
			if (inWorld) HandleFunctionKeys(keyboard);
			if (inWorld) AdvanceTutorial(dt);
			// Moves at 5 per second toward 1 while currentMode is UpperB and toward 0 otherwise,
			// so a full reveal takes 0.2 s.
			revealProgress = Math.Clamp(revealProgress + (currentMode == InputState.UpperB ? dt : -dt) * 5f, 0f, 1f);
			UpdateScrollSmoothing(dt);
			// A pending click is consumed by the first handler that claims it. The order below
			// sets priority: toast, input field, photo viewer, HUD buttons, pointer handling,
			// right-release handling, then the world's left click.
			if (clickPending && inWorld && TryDismissToast(true)) clickPending = false; // the note toast (drawn on top): its tap opens the thread, or the inbox
			if (clickPending && inWorld && !isUiHandled && !isPaused && !IsGameplayLocked() && ContainsPoint(clickPosition.X, clickPosition.Y)) { OpenInput(); clickPending = false; }
			if (clickPending && inWorld && HandleViewerTap(clickPosition)) clickPending = false; // a tap on the open photo viewer closes it (or saves / shares)
			// The HUD's chat 닫기/열기 toggle, mic and photo buttons, unless a panel is drawn over them.
			if (clickPending && inWorld && !isUiHandled && !IsGameplayLocked() && !IsTouchOnUiElement(clickPosition))
			{
				if (IsChatToggleHit(clickPosition)) { ToggleChat(); clickPending = false; }
				else if (IsPointInVoiceButton(clickPosition.X, clickPosition.Y)) { UpdateVoiceChat(); clickPending = false; }
				else if (IsPointInPhotoButton(clickPosition.X, clickPosition.Y)) { AttachSessionImage(); clickPending = false; }
			}
			// A handled pointer event consumes the click only when nothing is dragged or held and
			// no dialog is open.
			if (inWorld && !isUiHandled && HandlePointerInput(pointerPosition, pointerDown && !wasDown, pointerDown, wasDown && !pointerDown, true) && draggedItem == null && heldItem == null && activeDialogId == 0L) clickPending = false;
			if (clickPending && inWorld && !isUiHandled && inputMode != 0) HandleRightRelease(clickPosition);
			if (clickPending && inWorld && !isUiHandled && !IsGameplayLocked() && !IsTouchOnUiElement(clickPosition)) HandleLeftClick(clickPosition);
			if (autoEquip && inWorld && !isUiHandled && !IsGameplayLocked() && !IsTouchOnUiElement(pointerPosition)) HandleRightClick(pointerPosition); // the right-button release in the world: a person's card, a script NPC's inspect
			(int moveX, int moveY) = GetKeyboardMoveInput(keyboard);
			// The local walker takes keyboard movement. Every other avatar advances with zero
			// input and follows its own motion state.
			walker?.Advance(dt, map, moveX, moveY);
			foreach (var other in avatarById.Values) other.Motion.Advance(dt, map, 0, 0);
			ReportWalk();
			if (inWorld) { ApplyPendingTarget(); UpdateCursorShape(pointerPosition, pointerDown); }
			// Settings, window and low-spec ticks run after input, so a change made this frame
			// starts its delay at once.
			TickSaveDelay(dt);
			TrackWindowBounds();
			UpdateLowSpecDetection(dt);
			TickRunningState(dt);
			UpdateIdleDraw(keyboard);
			// The press-edge checks (IsNewKeyDown, IsNewKeyPress, copy, paste) compare with this snapshot of the frame before.
			keyboardState = keyboard;
			base.Update(gameTime);
		}
		finally
		{
			frameDepth--;
		}
	}

	protected override void Draw(GameTime gameTime)
	{
		// Draw also raises frameDepth, so a modal tick cannot run while a frame is being drawn.
		frameDepth++;
		try
		{
			DrawFrame(gameTime);
		}
		finally
		{
			frameDepth--;
		}
	}

	private bool IsTestServer()
	{
		// Only the exact value "test" selects the test server, and any other value counts as live.
		return serverName == "test";
	}

	/// <summary>
	/// SelectServer connects with this secure address.
	/// </summary>
	private string GetSecureSocketUrl()
	{
		if (!IsTestServer())
		{
			return "wss://park.example:5300/ws";
		}
		return "wss://test.example:5500/ws";
	}

	private string GetSocketUrl()
	{
		if (!IsTestServer())
		{
			return "ws://park.example:5299/ws";
		}
		return "ws://test.example:5499/ws";
	}

	/// <summary>
	/// The result is cached in clientVersion after the first call. Build metadata after '+' is cut,
	/// so "1.4.2+abc" becomes "1.4.2", although a '+' at index 0 is kept. An empty result falls
	/// back to the three-part assembly version, then to "1.0".
	/// </summary>
	private static string GetGameVersion()
	{
		if (clientVersion != null)
		{
			return clientVersion;
		}
		Assembly assembly = typeof(MainGame).Assembly;
		string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
		int plusIndex = version.IndexOf('+');
		if (plusIndex > 0)
		{
			version = version.Substring(0, plusIndex);
		}
		if (version.Length == 0)
		{
			version = assembly.GetName().Version?.ToString(3) ?? "1.0";
		}
		return clientVersion = version;
	}

	/// <summary>
	/// A long press of 0.5 s that starts on the label and is not captured by other UI opens the
	/// server dialog once. versionPressStart below 0 means no press is in progress.
	/// </summary>
	private void DrawVersionLabel(Rectangle bounds, float fontSize = 11.5f)
	{
		string text = (IsTestServer() ? $"v{GetGameVersion()} · TEST" : $"v{GetGameVersion()}");
		Color col = (IsTestServer() ? new Color(255, 176, 64) : new Color(120, 132, 148));
		ui.DrawTextCentered(text, bounds, fontSize, col);
		if (serverSelectOpen)
		{
			return;
		}
		bool hovered = UiRenderer.Contains(bounds, pointerPosition);
		if (pointerDown && hovered && !ui.IsPointerCaptured() && UiRenderer.Contains(bounds, clickPosition))
		{
			if (versionPressStart < 0f)
			{
				versionPressStart = elapsedTime;
				versionPressHandled = false;
			}
			else if (!versionPressHandled && elapsedTime - versionPressStart >= 0.5f)
			{
				versionPressHandled = true;
				serverSelectOpen = true;
				ResetInputFlags();
			}
			// The bar grows to half the label width over the press, so 0.25 s held gives progress
			// 0.5 and a bar a quarter of the label wide.
			float progress = Math.Clamp((elapsedTime - versionPressStart) / 0.5f, 0f, 1f);
			ui.RoundRect(new Rectangle(bounds.X + bounds.Width / 4, bounds.Bottom - ui.Sc(2f), (int)((float)(bounds.Width / 2) * progress), ui.Sc(2f)), UiRenderer.Cyan(200), ui.Sc(1f));
			return;
		}
		// Releasing or sliding off resets the press so the next one starts from zero. This is
		// skipped while the dialog is open, because the method returns earlier.
		if (!pointerDown || !hovered)
		{
			versionPressStart = -1f;
			versionPressHandled = false;
		}
	}

	private void DrawServerSelectDialog(Viewport viewport)
	{
		if (!serverSelectOpen)
		{
			return;
		}
		// The panel is 300 scaled pixels wide, narrowed to leave 12 on each side on small screens.
		// Its height is 150 plus two server rows.
		int width = Math.Min(ui.Sc(300f), viewport.Width - ui.Sc(24f));
		int rowHeight = ui.Sc(46f);
		int height = ui.Sc(150f) + rowHeight * 2;
		Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
		ui.DimScreen(viewport, 160);
		ui.DrawPanel(panel);
		ui.DrawTextCentered(Localize("접속 서버"), new Rectangle(panel.X, panel.Y + ui.Sc(14f), width, ui.Sc(28f)), 18f, UiRenderer.TitleColor);
		int left = panel.X + ui.Sc(16f);
		int innerWidth = width - ui.Sc(32f);
		int y = panel.Y + ui.Sc(52f);
		ui.DrawWrappedText(Localize("테스트 서버는 계정과 데이터가 완전히 다릅니다. 개발 확인용이에요."), new Rectangle(left, y, innerWidth, ui.Sc(34f)), 11.5f, new Color(178, 190, 206));
		y += ui.Sc(40f);
		(string, string)[] servers = new(string, string)[2]
		{
			("live", Localize("본서버")),
			("test", Localize("테스트 서버"))
		};
		for (int i = 0; i < 2; i++)
		{
			var (key, label) = servers[i];
			bool selected = serverName == key;
			Rectangle rowBounds = new Rectangle(left, y, innerWidth, rowHeight - ui.Sc(6f));
			// The current server is drawn as a warm button. Clicking it only closes the dialog,
			// while the other row switches servers.
			if (selected ? ui.WarmButton(rowBounds, label, 14f) : ui.Button(rowBounds, label, 14f))
			{
				serverSelectOpen = false;
				if (!selected)
				{
					SelectServer(key);
				}
			}
			y += rowHeight;
		}
		int closeHeight = ui.Sc(40f);
		if (ui.Button(new Rectangle(left, panel.Bottom - closeHeight - ui.Sc(12f), innerWidth, closeHeight), Localize("닫기"), 15f))
		{
			serverSelectOpen = false;
		}
	}

	/// <summary>
	/// Anything but "test" becomes "live". Settings are written immediately rather than through the
	/// delay, and then a new connection starts to the chosen secure address.
	/// </summary>
	private void SelectServer(string server)
	{
		serverName = ((server == "test") ? "test" : "live");
		SaveSettings();
		ShowNotification((IsTestServer() ? Localize("테스트 서버로 접속합니다.") : Localize("본서버로 접속합니다.")), null);
		BeginConnect(GetSecureSocketUrl());
	}

	private void DrawTestBadge(Viewport viewport)
	{
		if (!IsTestServer())
		{
			return;
		}
		string text = Localize("테스트 서버");
		float fontSize = 12f;
		int width = (int)ui.MeasureTextWidth(text, fontSize) + ui.Sc(22f);
		int height = ui.Sc(22f);
		bool portrait = (float)viewport.Height > (float)viewport.Width;
		// Centered horizontally and placed just below GetSafeBottom for the current orientation.
		Rectangle badge = new Rectangle((viewport.Width - width) / 2, (int)GetSafeBottom(portrait) + ui.Sc(4f), width, height);
		ui.RoundRect(badge, new Color(196, 118, 16, 225), ui.Sc(6f));
		ui.DrawTextCentered(text, badge, fontSize, Color.White);
	}

	/// <summary>
	/// Windows only. Hit codes of 10 and above are caption buttons. A button fires on release only
	/// when that release is over the same button the press began on, and it reads the raw mouse,
	/// not FilterMouseState.
	/// </summary>
	private void UpdateNativeMouseCapture()
	{
		if (!OperatingSystem.IsWindows())
		{
			return;
		}
		TitleBar.Update(((Game)this).Window.Handle, titleBarHidden, systemDisplayScale);
		bool titleBarActive = TitleBar.IsActive();
		// Opacity takes the title bar height when the bar is active and 0 when it is not.
		Opacity = (titleBarActive ? TitleBar.Height : 0f);
		titleBorderInset = (titleBarActive && !TitleBar.IsMaximized() ? TitleBar.BorderSize : 0f);
		if (!titleBarActive)
		{
			hoveredTitleButton = (pressedTitleButton = 0);
			titleMouseDown = false;
			return;
		}
		MouseState state = Mouse.GetState();
		PresentationParameters presentationParameters = ((Game)this).GraphicsDevice.PresentationParameters;
		int hit = TitleBar.HitTest(state.X, state.Y, presentationParameters.BackBufferWidth, presentationParameters.BackBufferHeight, TitleBar.IsMaximized());
		hoveredTitleButton = ((hit >= 10 && TitleBar.IsHoverEnabled()) ? hit : 0);
		bool mouseDown = state.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed;
		if (mouseDown && !titleMouseDown)
		{
			pressedTitleButton = hoveredTitleButton;
		}
		else if (!mouseDown && titleMouseDown)
		{
			int pressed = pressedTitleButton;
			pressedTitleButton = 0;
			if (pressed != 0 && pressed == hoveredTitleButton)
			{
				TitleBar.Invoke(pressed);
			}
		}
		titleMouseDown = mouseDown;
	}

	/// <summary>
	/// Buttons are laid out right to left from right: id 10 is the X with a red hover, 11 is
	/// maximize or restore, and 12 is the minimize line. A hover shows only when no other button is
	/// pressed.
	/// </summary>
	private void DrawWindowControls(int right)
	{
		if (!OperatingSystem.IsWindows() || !TitleBar.IsActive())
		{
			return;
		}
		int buttonWidth = TitleBar.ButtonWidth;
		int barHeight = TitleBar.Height;
		// Sizes scale from a 32-pixel bar, so a 48-pixel bar gives scale 1.5, a line thickness of
		// 2 and a 15-pixel glyph.
		float scale = (float)barHeight / 32f;
		float thickness = MathF.Max(1f, MathF.Round(scale));
		int glyphSize = (int)MathF.Round(10f * scale);
		Color baseColor = Color.White * (((Game)this).IsActive ? 0.92f : 0.5f);
		for (int index = 0; index < 3; index++)
		{
			int buttonId = 10 + index;
			Rectangle rectangle = new Rectangle(right - buttonWidth * (index + 1), 0, buttonWidth, barHeight);
			bool hovered = hoveredTitleButton == buttonId && (pressedTitleButton == 0 || pressedTitleButton == buttonId);
			bool pressed = hovered && pressedTitleButton == buttonId;
			Color col = baseColor;
			if (hovered)
			{
				Color col2 = ((buttonId == 10) ? (new Color(196, 43, 28) * (pressed ? 0.8f : 1f)) : (Color.White * (pressed ? 0.2f : 0.12f)));
				spriteBatch.Draw(pixelTexture, rectangle, col2);
				col = Color.White;
			}
			int glyphX = rectangle.X + (buttonWidth - glyphSize) / 2;
			int glyphY = (barHeight - glyphSize) / 2;
			if (buttonId == 12)
			{
				spriteBatch.Draw(pixelTexture, new Rectangle(glyphX, glyphY + glyphSize / 2, glyphSize, (int)thickness), col);
			}
			else if (buttonId == 10)
			{
				// Each stroke is a pixel stretched to glyph×√2 and turned ±π/4. The origin (0,
				// 0.5) centers its thickness on the diagonal.
				float diagonal = (float)glyphSize * MathF.Sqrt(2f);
				spriteBatch.Draw(pixelTexture, new Vector2(glyphX, glyphY), null, col, 0.7853982f, new Vector2(0f, 0.5f), new Vector2(diagonal, thickness), SpriteEffects.None, 0f);
				spriteBatch.Draw(pixelTexture, new Vector2(glyphX, glyphY + glyphSize), null, col, -0.7853982f, new Vector2(0f, 0.5f), new Vector2(diagonal, thickness), SpriteEffects.None, 0f);
			}
			else if (!TitleBar.IsMaximized())
			{
				DrawRectOutline(glyphX, glyphY, glyphSize, glyphSize, (int)thickness, col);
			}
			else
			{
				// Restore draws a lower-left square plus the top and right edges of a second
				// square shifted by the offset, at least 2 pixels.
				int offset = Math.Max(2, (int)MathF.Round(2f * scale));
				DrawRectOutline(glyphX, glyphY + offset, glyphSize - offset, glyphSize - offset, (int)thickness, col);
				spriteBatch.Draw(pixelTexture, new Rectangle(glyphX + offset, glyphY, glyphSize - offset, (int)thickness), col);
				spriteBatch.Draw(pixelTexture, new Rectangle(glyphX + glyphSize - (int)thickness, glyphY, (int)thickness, glyphSize - offset), col);
			}
		}
	}

	/// <summary>
	/// Top and bottom span the full width, and the sides fill only the gap between them, so corners
	/// are not drawn twice.
	/// </summary>
	private void DrawRectOutline(int x, int y, int width, int height, int thickness, Color color)
	{
		spriteBatch.Draw(pixelTexture, new Rectangle(x, y, width, thickness), color);
		spriteBatch.Draw(pixelTexture, new Rectangle(x, y + height - thickness, width, thickness), color);
		spriteBatch.Draw(pixelTexture, new Rectangle(x, y + thickness, thickness, height - thickness * 2), color);
		spriteBatch.Draw(pixelTexture, new Rectangle(x + width - thickness, y + thickness, thickness, height - thickness * 2), color);
	}

	private static void ReadStaticFlag()
	{
		_ = Battery;
	}

	/// <summary>
	/// Does nothing when no marker file is in use. false suspends writes and deletes the marker,
	/// and true resumes and rewrites it at once.
	/// </summary>
	public void SetRunningFlag(bool running)
	{
		if (pendingFile.Length != 0)
		{
			runningStateSuspended = !running;
			if (running)
			{
				WriteRunningState();
				return;
			}
			try
			{
				File.Delete(pendingFile);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Skipped on mobile except iOS. A marker left by the last run is passed to DescribeLastSession
	/// on a background task before the new marker overwrites it. Any failure empties pendingFile,
	/// which turns every marker method off.
	/// </summary>
	private void StartRunState(string directory)
	{
		if (IsMobilePlatform() && !OperatingSystem.IsIOS())
		{
			return;
		}
		try
		{
			pendingFile = Path.Combine(directory, "running.json");
			if (File.Exists(pendingFile))
			{
				string marker = File.ReadAllText(pendingFile);
				pendingLogin = Task.Run(() => DescribeLastSession(marker));
			}
			WriteRunningState();
		}
		catch
		{
			pendingFile = "";
		}
	}

	/// <summary>
	/// Keeps only the newest 12 entries, stamped with local time to tenths of a second. These
	/// entries become the marker's "trail" array.
	/// </summary>
	private void AppendTrailEntry(string message)
	{
		if (pendingFile.Length == 0)
		{
			return;
		}
		messageQueue.Enqueue($"{DateTime.Now:HH:mm:ss.f} {message}");
		while (messageQueue.Count > 12)
		{
			messageQueue.Dequeue();
		}
	}

	private void TickRunningState(float deltaSeconds)
	{
		// The timer advances only while a marker is active and not suspended. A rewrite happens
		// every 15 s, or at once when currentMapName differs from the map last written.
		if (pendingFile.Length != 0 && !runningStateSuspended && (!((pendingFileTimer += deltaSeconds) < 15f) || runningStateMap != currentMapName))
		{
			pendingFileTimer = 0f;
			WriteRunningState();
		}
	}

	private void WriteRunningState()
	{
		if (runningStateSuspended)
		{
			return;
		}
		// Recorded before the write attempt, so a failed write does not retrigger on every frame
		// for the same map.
		runningStateMap = currentMapName;
		try
		{
			using MemoryStream memoryStream = new MemoryStream();
			using (Utf8JsonWriter utf8JsonWriter = new Utf8JsonWriter(memoryStream))
			{
				utf8JsonWriter.WriteStartObject();
				utf8JsonWriter.WriteString("start", lastSend.ToString("o"));
				utf8JsonWriter.WriteString("alive", DateTime.UtcNow.ToString("o"));
				utf8JsonWriter.WriteNumber("ver", 1.0);
				utf8JsonWriter.WriteNumber("rev", 9);
				utf8JsonWriter.WriteString("map", currentMapName);
				utf8JsonWriter.WriteString("ui", classicUi ? "classic" : "default");
				utf8JsonWriter.WriteNumber("job", currentJobId);
				// Only mobile adds device text, memory, player count and back-buffer size.
				if (IsMobilePlatform())
				{
					utf8JsonWriter.WriteString("dev", StatusText);
					utf8JsonWriter.WriteNumber("avail", GetNow?.Invoke() ?? (-1L));
					utf8JsonWriter.WriteString("mem", memoryInfo);
					utf8JsonWriter.WriteNumber("players", avatarById.Count);
					PresentationParameters presentationParameters = base.GraphicsDevice?.PresentationParameters;
					if (presentationParameters != null)
					{
						utf8JsonWriter.WriteString("scr", $"{presentationParameters.BackBufferWidth}x{presentationParameters.BackBufferHeight}");
					}
				}
				utf8JsonWriter.WriteStartArray("trail");
				foreach (string item in messageQueue)
				{
					utf8JsonWriter.WriteStringValue(item);
				}
				utf8JsonWriter.WriteEndArray();
				utf8JsonWriter.WriteEndObject();
			}
			// Written in place, and any failure is ignored.
			File.WriteAllBytes(pendingFile, memoryStream.ToArray());
		}
		catch
		{
		}
	}

	private void DeleteRunState()
	{
		if (pendingFile.Length != 0)
		{
			try
			{
				File.Delete(pendingFile);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Waits until a session exists. Clearing pendingLogin reports the last run once, and capturing
	/// the session keeps the report on the session present now.
	/// </summary>
	private void ContinueRunState()
	{
		Task<string> task = pendingLogin;
		if (task == null || gameSession == null)
		{
			return;
		}
		pendingLogin = null;
		GameSession session = gameSession;
		task.ContinueWith(t => session.ReportError("unclean-exit", "", t.Result, "", GetPlatformName(), ""));
	}
}

// Process-wide state shared by the Mac helpers (game menu, title-bar inset, modal ticks).
internal static class Builtins
{
	/// <summary>
	/// Holds the macOS game menu injector for the process.
	/// </summary>
	internal static MacInterop.MenuBarInjector macOsGameMenu;
	internal static float titlebarInset;
	/// <summary>
	/// Read fresh from DpiScaler on every access.
	/// </summary>
	internal static float retinaScale => DpiScaler.GetScale();
	/// <summary>
	/// Forwards to MainGame.TickDuringModalMove, which does nothing when a frame is already
	/// running.
	/// </summary>
	internal static void RunFixedTicks() => MainGame.TickDuringModalMove();
}
