/*
 * Runs the game's startup, content loading, shutdown and per-frame drawing. Initialize wires
 * window events, text input and IME handling, then the framework's LoadContent creates textures
 * and image loaders. It then picks the login screen, a deferred load or an automatic connection,
 * queues start-up commands taken from environment variables, and builds the font systems. On
 * mobile, surface size changes are recorded by SetPendingSurfaceSize and applied later by
 * ApplySurfaceSize; the two share the PendingWriteCount/PendingReadCount pair. RenderFrame draws
 * either a pre-game screen or the clipped world passes, then DrawWorld draws the UI layer, where
 * panels drawn later cover earlier ones.
 */
using Client.Assets;
using Client.Audio;
using Client.LiveKit;
using Client.Media;
using Client.Net;
using b;
using FontStashSharp;
using Joytalk3.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Client;

public partial class MainGame : Game
{
    /// <summary>
    /// Returns i unchanged unless the layout item at i has the GroupGPrimary choice, in which case
    /// it steps to i + 1. For example, if layoutItems[2] is GroupGPrimary, 2 becomes 3. Only one
    /// step is taken, and the following item is not itself checked.
    /// </summary>
    private static int AdjustIndex(int i)
    {
        if (layoutItems[i].Choice != ScreenState.GroupGPrimary)
        {
            return i;
        }
        return i + 1;
    }

    /// <summary>
    /// Falls back to the built-in CityNames table when no maps have been loaded from JSON.
    /// GetMapEntry makes the same choice, so any index from 0 to MapCount() - 1 reads from one
    /// source and the two lists are never mixed.
    /// </summary>
    private int MapCount()
    {
        if (mapEntries.Count <= 0)
        {
            return CityNames.Length;
        }
        return mapEntries.Count;
    }

    /// <summary>
    /// Fallback entries have their second element passed through Localize, while JSON entries are
    /// returned exactly as stored.
    /// </summary>
    private (string, string) GetMapEntry(int i)
    {
        if (mapEntries.Count <= 0)
        {
            return (CityNames[i].Item1, Localize(CityNames[i].Item2));
        }
        return mapEntries[i];
    }

    /// <summary>
    /// If "maps" is missing or is not an array, the current list is kept. Otherwise the list is
    /// replaced. Each element contributes (num, name) only when num is a non-empty string, and a
    /// missing, non-string or empty name falls back to the number. For example, {"num":"7"} yields
    /// ("7","7") and {"name":"x"} is dropped.
    /// </summary>
    private void LoadMapsFromJson(global::System.Text.Json.JsonElement i)
    {
        if (!i.TryGetProperty("maps", out var maps) || maps.ValueKind != global::System.Text.Json.JsonValueKind.Array)
        {
            return;
        }
        // The list is cleared only after the array has been confirmed, so a malformed payload
        // keeps the old maps. An empty array does clear them, and MapCount then reverts to
        // CityNames.
        mapEntries.Clear();
        foreach (global::System.Text.Json.JsonElement item in maps.EnumerateArray())
        {
            string number = (item.TryGetProperty("num", out var numValue) && numValue.ValueKind == global::System.Text.Json.JsonValueKind.String) ? (numValue.GetString() ?? "") : "";
            string name = (item.TryGetProperty("name", out var nameValue) && nameValue.ValueKind == global::System.Text.Json.JsonValueKind.String) ? (nameValue.GetString() ?? "") : "";
            if (number.Length > 0)
            {
                mapEntries.Add((number, name.Length > 0 ? name : number));
            }
        }
        // busProgress is reset to 0 after every accepted array, including an empty one.
        busProgress = 0f;
    }

    /// <summary>
    /// Calls Localize once per fixed place name and discards each result, so the only effect is
    /// whatever Localize does when it is asked.
    /// </summary>
    private static void PreloadCityNames()
    {
        Localize("루팡시티");
        Localize("삐에로시티");
        Localize("쇼팽시티");
        Localize("앨리스시티");
        Localize("로미오시티");
        Localize("줄리엣시티");
        Localize("새내기시티");
        Localize("연인의섬");
        Localize("모래속의사막");
        Localize("나무속의숲");
        Localize("신촌");
        Localize("가을신촌");
        Localize("부산");
        Localize("백두산");
        Localize("남원");
        Localize("제주도");
        Localize("해피새내기");
        Localize("여름숲");
        Localize("겨울숲");
    }

    /// <summary>
    /// Returns false only when the screen is GroupGPrimary, every listed panel, dialog, prompt and
    /// session field is closed, false, null or zero, and no item is selected. Any other screen
    /// always counts as having an overlay. A newly added panel that is not added to this condition
    /// will not count as an overlay.
    /// </summary>
    private bool HasActiveOverlay()
    {
        if (screen == ScreenState.GroupGPrimary && !isNameFilterActive && !clubWindowOpen && !clubManagerOpen && !isSelling && !isHousingOpen && !isFamilyMenuOpen && !hasSelection && !hasHover && !showResult && !isSearchOpen && !isLoading2 && !HasBoardTarget() && !HasShopTarget() && !dialogOpen && !isPanelOpen && !broadcastPanelOpen && !memoPanelOpen && !bannedWordsPanelOpen && !blockPanelOpen && !languageOpen && activeDialog == null && !inputLocked && !jobNpcOpen && queuedObject == null && activeDialog2 == null && !confirmOpen && !isBusy && !isLogoutPromptOpen && !isBlocked && !isSettingsOpen && !HasSelection3() && !isCaptchaActive && !isTaskPanelHidden && !HasOwnerAwards() && !isPopupOpen && !NeedsLogin && currentStack == null && activeSessionId == 0L && activeStack == null && exchangeSession == null)
        {
            // Once every other condition has passed, selectedItem alone decides the result.
            return selectedItem != null;
        }
        return true;
    }

    /// <summary>
    /// True on iOS or Android and false on every other platform.
    /// </summary>
    private static bool IsMobilePlatform()
    {
        if (!System.OperatingSystem.IsIOS())
        {
            return System.OperatingSystem.IsAndroid();
        }
        return true;
    }

    /// <summary>
    /// On mobile, copies MasterVolume into the scaler's DeviceScale. It does nothing on desktop or
    /// while scaler is still null.
    /// </summary>
    public void ApplyDeviceScale()
    {
        if (IsMobilePlatform() && scaler != null)
        {
            scaler.DeviceScale = MasterVolume;
        }
    }

    /// <summary>
    /// Records a requested surface size for ApplySurfaceSize to apply later. Calls on desktop and
    /// non-positive sizes are ignored, so a zero pair keeps meaning that nothing is pending.
    /// </summary>
    public void SetPendingSurfaceSize(int j, int k)
    {
        if (IsMobilePlatform() && j > 0 && k > 0)
        {
            PendingWriteCount = j;
            PendingReadCount = k;
        }
    }

    /// <summary>
    /// Queues a resize when the iOS window bounds differ from either the back buffer size or the
    /// touch panel display size, for example after a rotation swaps width and height. Zero-sized
    /// bounds are skipped.
    /// </summary>
    private void SyncIosWindowSize()
    {
        if (!System.OperatingSystem.IsIOS())
        {
            return;
        }
        Rectangle clientBounds = base.Window.ClientBounds;
        if (clientBounds.Width <= 0 || clientBounds.Height <= 0)
        {
            return;
        }
        PresentationParameters presentationParameters = base.GraphicsDevice.PresentationParameters;
        if (presentationParameters.BackBufferWidth != clientBounds.Width || presentationParameters.BackBufferHeight != clientBounds.Height || TouchPanel.DisplayWidth != clientBounds.Width || TouchPanel.DisplayHeight != clientBounds.Height)
        {
            SetPendingSurfaceSize(clientBounds.Width, clientBounds.Height);
        }
    }

    /// <summary>
    /// Consumes a pending size once. If the back buffer already matches, only the touch panel
    /// mapping is resynchronised; otherwise the back buffer and viewport are changed to the new
    /// size.
    /// </summary>
    private void ApplySurfaceSize()
    {
        int width = PendingWriteCount;
        int height = PendingReadCount;
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // The pair is zeroed before any work is done, so a resize that throws is dropped and not
        // retried every frame.
        PendingWriteCount = PendingReadCount = 0;
        PresentationParameters presentationParameters = base.GraphicsDevice.PresentationParameters;
        int backBufferWidth = presentationParameters.BackBufferWidth;
        int backBufferHeight = presentationParameters.BackBufferHeight;
        // The back buffer already has this size, but touch coordinates can still be mapped to an
        // older size, so they are checked separately.
        if (backBufferWidth == width && backBufferHeight == height)
        {
            if (TouchPanel.DisplayWidth != width || TouchPanel.DisplayHeight != height)
            {
                TouchPanel.DisplayWidth = width;
                TouchPanel.DisplayHeight = height;
                global::System.Console.WriteLine($"[boot] touch panel {width}x{height} 로 재동기화");
            }
            return;
        }
        try
        {
            GraphicsManager.PreferredBackBufferWidth = width;
            GraphicsManager.PreferredBackBufferHeight = height;
            GraphicsManager.ApplyChanges();
            // The viewport is set explicitly after ApplyChanges so drawing covers the whole new
            // buffer.
            base.GraphicsDevice.Viewport = new Viewport(0, 0, width, height);
            global::System.Console.WriteLine($"[boot] surface {backBufferWidth}x{backBufferHeight} → {width}x{height} (vp={base.GraphicsDevice.Viewport.Width}x{base.GraphicsDevice.Viewport.Height})");
        }
        catch (global::System.Exception ex)
        {
            // A failure is only logged. The old surface stays in use and the request has already
            // been cleared.
            global::System.Console.WriteLine("[boot] surface resize 실패: " + ex.Message);
        }
    }

    /// <summary>
    /// On Windows the result is system DPI divided by 96 and never below 1; for example, 144 dpi
    /// gives 1.5 and 72 dpi gives 1. On macOS, AmbientVolume is used when it is above 1. Every
    /// other case, including any exception, yields 1.
    /// </summary>
    private static float GetDisplayScale()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return MathF.Max(1f, (float)GetDpiForSystem() / 96f);
            }
            if (OperatingSystem.IsMacOS() && AmbientVolume > 1f)
            {
                return AmbientVolume;
            }
        }
        catch
        {
        }
        return 1f;
    }

    /// <summary>
    /// Applies to desktop only. With saved state, the saved position is applied only if a window of
    /// the current size there would be visible on a screen, and the window is maximised if it was
    /// saved that way. Without saved state, the window always starts maximised.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        if (!IsMobilePlatform())
        {
            Rectangle clientBounds = base.Window.ClientBounds;
            if (hasSavedWindowState)
            {
                if (WindowHelper.IsVisibleOnScreen(DragStart.X, DragStart.Y, clientBounds.Width, clientBounds.Height))
                {
                    base.Window.Position = DragStart;
                }
                if (savedMaximized)
                {
                    WindowHelper.Maximize(base.Window.Handle);
                }
            }
            else
            {
                WindowHelper.Maximize(base.Window.Handle);
            }
        }
    }

    /// <summary>
    /// Entering full screen first remembers the windowed size and maximised state, then uses the
    /// adapter's current display mode without a hardware mode switch. Leaving full screen restores
    /// the remembered size and maximises the window again if it was maximised before. It does
    /// nothing on mobile.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (IsMobilePlatform())
        {
            return;
        }
        if (!GraphicsManager.IsFullScreen)
        {
            Rectangle clientBounds = base.Window.ClientBounds;
            // The size is clamped so a restored window is never smaller than 640x360; a 500x300
            // window comes back as 640x360.
            DragEnd = new Point(global::System.Math.Max(640, clientBounds.Width), global::System.Math.Max(360, clientBounds.Height));
            wasMaximized = WindowHelper.IsMaximized(base.Window.Handle);
            DisplayMode currentDisplayMode = base.GraphicsDevice.Adapter.CurrentDisplayMode;
            GraphicsManager.PreferredBackBufferWidth = currentDisplayMode.Width;
            GraphicsManager.PreferredBackBufferHeight = currentDisplayMode.Height;
            GraphicsManager.HardwareModeSwitch = false;
            GraphicsManager.IsFullScreen = true;
        }
        else
        {
            // DragEnd stays at zero if full screen was never entered through this method, and the
            // current preferred size is then kept.
            if (DragEnd.X > 0 && DragEnd.Y > 0)
            {
                GraphicsManager.PreferredBackBufferWidth = DragEnd.X;
                GraphicsManager.PreferredBackBufferHeight = DragEnd.Y;
            }
            GraphicsManager.IsFullScreen = false;
        }
        // One ApplyChanges serves both branches. Maximising comes after it because the window is
        // windowed only once the change has been applied.
        GraphicsManager.ApplyChanges();
        if (!GraphicsManager.IsFullScreen && wasMaximized)
        {
            WindowHelper.Maximize(base.Window.Handle);
        }
    }

    protected override void Initialize()
    {
        InstallCrashHandlers();
        base.Window.Title = Localize("조이톡");
        InitializeSecurity();
        StartDiagnostics();
        EnableCursorLock();
        // RefreshLayout and UpdateInput are both subscribed to Activated, so both run each time
        // the window regains focus.
        base.Activated += RefreshLayout;
        if (!IsMobilePlatform())
        {
            base.Window.AllowUserResizing = true;
        }
        base.Activated += UpdateInput;
        // An environment variable can preset the player name. Blank values are ignored, and other
        // values are trimmed.
        string nameVariable = global::System.Environment.GetEnvironmentVariable("JOYTALK3_NAME");
        if (!string.IsNullOrWhiteSpace(nameVariable))
        {
            playerName = nameVariable.Trim();
        }
        base.Window.TextInput += OnTextInput;
        // For the IME UI, "1" forces it on and "0" forces it off. Any other value, including
        // unset, enables it only when the system language code is "ja" or "zh". It is enabled
        // before ClipManager.Initialize runs.
        string imeVariable = global::System.Environment.GetEnvironmentVariable("JOYTALK3_IME_UI") ?? "";
        string language = GetSystemLanguageCode();
        if (imeVariable == "1" || (imeVariable != "0" && (language == "ja" || language == "zh")))
        {
            ClipManager.EnableImeUi();
        }
        ClipManager.Initialize();
        // Text, submit and scroll events are routed to the game only if a panel exists at this
        // point.
        if (ActivePanel != null)
        {
            ActivePanel.SetTextHandler(RouteTextInput);
            ActivePanel.SetSubmitHandler(HandleSubmit);
            ActivePanel.SetScrollHandler(HandleScroll);
        }
        StartStreetSync();
        CheckForUpdates();
        // While a resource check is pending, StartWorld is skipped here. LoadContent likewise
        // parks the server in pendingLoad in that case.
        if (!resourceCheckPending)
        {
            StartWorld();
        }
        // base.Initialize comes last. In MonoGame it calls LoadContent, so everything set above is
        // available there.
        base.Initialize();
    }

    protected override void LoadContent()
    {
        spriteBatch = new SpriteBatch(base.GraphicsDevice);
        // A 1x1 white texture that DrawWorld passes to ui.Begin as its pixel texture.
        pixelTexture = new Texture2D(base.GraphicsDevice, 1, 1);
        pixelTexture.SetData(new Color[1] { Color.White });
        frameTexture = CreateShadowTexture(64, 24);
        arrowTexture = CreateConeTexture(32, 18);
        ui.SetFrame(frameTexture, 24);
        // Bus and icon images come from local asset folders. The other loaders use fixed remote
        // base addresses, and one loader has no base address at all. trimBackground is enabled for
        // some loaders and not others.
        busImages = new AssetCatalog(base.GraphicsDevice, global::System.IO.Path.Combine("Assets", "Bus"));
        busCache = new ContentLoader(base.GraphicsDevice, "https://cdn.example/client/bus/", trimBackground: false);
        assets = new AssetCatalog(base.GraphicsDevice, global::System.IO.Path.Combine("Assets", "Icons"));
        assetHost = new AssetHost(base.GraphicsDevice);
        imageCache = new TextureCache(base.GraphicsDevice);
        contentLoader = new ContentLoader(base.GraphicsDevice, null, trimBackground: true);
        badgeImages = new ContentLoader(base.GraphicsDevice, "https://cdn.example/client/award/", trimBackground: true);
        photoCache = new ContentLoader(base.GraphicsDevice, "https://cdn.example/client/guide/", trimBackground: false);
        LoadOptions();
        InitializeAudio();
        InitializeLanguageManifest();
        // Takes the current wheel value as the baseline, so the first frame does not read the
        // wheel's full accumulated value as a scroll.
        lastScrollValue = Mouse.GetState().ScrollWheelValue;
        EnsureRenderers();
        // The server comes from an environment variable or, failing that, from GetSecureSocketUrl.
        // The value "off", in any letter case, runs offline and skips all connection logic.
        string server = global::System.Environment.GetEnvironmentVariable("JOYTALK3_SERVER");
        if (string.IsNullOrWhiteSpace(server))
        {
            server = GetSecureSocketUrl();
        }
        bool online = !string.Equals(server, "off", global::System.StringComparison.OrdinalIgnoreCase);
        if (online)
        {
            bool forceLogin = global::System.Environment.GetEnvironmentVariable("JOYTALK3_LOGIN") == "1";
            bool devDevice = !string.IsNullOrWhiteSpace(global::System.Environment.GetEnvironmentVariable("JOYTALK3_DEVICE"));
            bool hasAccount = LoadAccount().Length != 0;
            bool hasDevice = HasDeviceId();
            // Auto-enter requires a saved account or device id, and also either a mobile platform
            // or auto login being enabled.
            bool autoEnter = (hasAccount || hasDevice) && (IsMobilePlatform() || autoLoginEnabled);
            global::System.Console.WriteLine($"[boot] 로그인화면 판정: account={hasAccount} device={hasDevice} mobile={IsMobilePlatform()} autoLogin={autoLoginEnabled} → autoEnter={autoEnter} forceLogin={forceLogin} devDevice={devDevice}");
            // The login screen is shown when it is forced, or when neither auto-enter nor a
            // developer device applies. For example, a desktop with a saved account, auto login
            // off and no developer device gets showLogin = true.
            bool showLogin = forceLogin || (!autoEnter && !devDevice);
            // Without accepted terms, the login screen is always shown. isConsentPending2 records
            // whether it would otherwise have been skipped.
            if (!HasAcceptedTerms())
            {
                isConsentPending2 = !showLogin;
                showLogin = true;
            }
            // There are three outcomes: BeginConnect for the login screen, deferral into
            // pendingLoad while a resource check is pending, or AutoConnect.
            if (showLogin)
            {
                BeginConnect(server);
            }
            else if (resourceCheckPending)
            {
                pendingLoad = server;
            }
            else
            {
                AutoConnect(server);
            }
        }
        // Online runs start with forwardInput false, which keeps RenderFrame on its pre-game
        // screens. Offline runs set it true, so the world pass draws at once.
        forwardInput = !online;
        string startCommands = global::System.Environment.GetEnvironmentVariable("JOYTALK3_STARTCMD");
        if (!string.IsNullOrEmpty(startCommands))
        {
            // Commands are split on ';' with empty pieces dropped, and each piece is trimmed.
            // Pieces starting with '/' go to HandleCommand and the rest are sent as chat; for
            // example, "/who; hi" runs "/who" and then sends "hi".
            string[] commands = startCommands.Split(';', global::System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string command in commands)
            {
                string trimmed = command.Trim();
                if (trimmed.StartsWith("/"))
                {
                    HandleCommand(trimmed);
                }
                else
                {
                    SendChatText(trimmed);
                }
            }
        }
        string delayedCommandText = global::System.Environment.GetEnvironmentVariable("JOYTALK3_CMDAFTER");
        if (!string.IsNullOrEmpty(delayedCommandText))
        {
            // Each entry must be "delay|command". Entries with no '|', with '|' as the first
            // character, or whose delay does not parse are dropped. For example, "2.5|/who" adds
            // (2.5, "/who"). The delay is parsed with the current culture.
            string[] commands = delayedCommandText.Split(';', global::System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in commands)
            {
                int separator = entry.IndexOf('|');
                float delay;
                if (separator > 0 && float.TryParse(entry[..separator], out delay))
                {
                    delayedCommands.Add((delay, entry[(separator + 1)..].Trim()));
                }
            }
        }
        // Fonts are located and built first, then the CJK font load is started. The language is
        // applied last, with false as its second argument.
        FindFontFiles();
        BeginCjkFontLoad();
        ApplyLanguage(languageCode, false);
    }

    public void ReleaseResources()
    {
        // Settings are flushed with the force flag, then the chat log is flushed. Any exception
        // from stopping Listener is swallowed so shutdown continues.
        FlushSettingsIfDue(true);
        FlushChatLog();
        try
        {
            Listener?.Stop();
        }
        catch
        {
        }
    }

    protected override void UnloadContent()
    {
        // Null-conditional calls let unloading proceed even if LoadContent never created a given
        // loader.
        contentLoader?.Unload();
        badgeImages?.Unload();
        photoCache?.Unload();
        busCache?.Unload();
        busImages?.Unload();
        assets?.Unload();
        ClearNotices();
        ui?.Unload();
        base.UnloadContent();
    }

    protected override void OnExiting(object j, ExitingEventArgs k)
    {
        // Logs the exit and deletes the running-state record. Settings are flushed here and once
        // more inside ReleaseResources, and the cursor lock enabled in Initialize is released
        // before the base handler runs.
        LogBoot($"[exit] 정상 종료 (창 닫기/Alt+F4) — 활성={base.IsActive}");
        DeleteRunningState();
        FlushSettingsIfDue(true);
        ReleaseResources();
        DisableCursorLock();
        base.OnExiting(j, k);
    }

    /// <summary>
    /// Textures are cached per grade number, including null results, so a missing or undecodable
    /// file is only looked up once. The application base directory is searched before the working
    /// directory.
    /// </summary>
    private Texture2D LoadGradeTexture(int i)
    {
        if (gradeTextures.TryGetValue(i, out var value))
        {
            return value;
        }
        Texture2D texture2D = null;
        string[] array = new string[2]
        {
            global::System.IO.Path.Combine(global::System.AppContext.BaseDirectory, "Assets", "etc", $"grade{i}.png"),
            global::System.IO.Path.Combine("Assets", "etc", $"grade{i}.png")
        };
        foreach (string path in array)
        {
            if (global::System.IO.File.Exists(path))
            {
                try
                {
                    using global::System.IO.FileStream stream = global::System.IO.File.OpenRead(path);
                    texture2D = Texture2D.FromStream(base.GraphicsDevice, stream);
                }
                catch
                {
                    texture2D = null;
                }
                // The loop stops at the first path that exists, even if decoding it failed, so the
                // second location is then not tried.
                break;
            }
        }
        gradeTextures[i] = texture2D;
        return texture2D;
    }

    /// <summary>
    /// Searches the application base directory and then the working directory for the first
    /// available pair: NanumSquareRound before NanumGothic. The first regular file found wins, and
    /// the bold file is optional (an empty string when absent). BuildFontSystems runs once and the
    /// search stops. If nothing is found, the paths keep their previous values and nothing is
    /// built.
    /// </summary>
    private void FindFontFiles()
    {
        string[] array = new string[2] { global::System.AppContext.BaseDirectory, "" };
        foreach (string baseDirectory in array)
        {
            var fontPairs = new (string, string)[2]
            {
                ("NanumSquareRoundR.ttf", "NanumSquareRoundB.ttf"),
                ("NanumGothic-Regular.ttf", "NanumGothic-Bold.ttf")
            };
            for (int j = 0; j < fontPairs.Length; j++)
            {
                (string, string) tuple = fontPairs[j];
                string item = tuple.Item1;
                string item2 = tuple.Item2;
                string regularPath = global::System.IO.Path.Combine(baseDirectory, "Assets", item);
                if (global::System.IO.File.Exists(regularPath))
                {
                    regularFontPath = regularPath;
                    string boldPath = global::System.IO.Path.Combine(baseDirectory, "Assets", item2);
                    boldFontPath = (global::System.IO.File.Exists(boldPath) ? boldPath : "");
                    BuildFontSystems();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The regular system gets the primary file, a scaled NanumGothic from the same folder, the
    /// language-name font, each option font not tagged "bold", and then SwapScriptBytes.
    /// FontStashSharp looks glyphs up in the order fonts were added, so earlier fonts take
    /// precedence. A bold system is built only when a bold path exists.
    /// </summary>
    private void BuildFontSystems()
    {
        if (regularFontPath.Length == 0)
        {
            return;
        }
        // lastSourceVersion is reset to -1 on every build attempt, even one that fails afterwards.
        lastSourceVersion = -1;
        try
        {
            List<(string, string)> list = GetLanguageOptions();
            FontSystem regularSystem = new(new FontSystemSettings
            {
                FontLoader = FontLoaderHelper.Loader
            });
            regularSystem.AddFont(global::System.IO.File.ReadAllBytes(regularFontPath));
            AddFontFile(regularSystem, GetNanumFontPath(bold: false), GetFontScale(bold: false));
            AddFontFile(regularSystem, GetLangFontPath(bold: false));
            foreach (var path in from z in list
                                 where z.Item1 != "bold"
                                 select z.Item2)
            {
                AddFontFile(regularSystem, path);
            }
            AddFallbackFont(regularSystem, SwapScriptBytes);
            // fontSystem is replaced only after the regular set is complete, so an exception
            // earlier leaves the previous system in place. If there is no bold path,
            // fallbackFontSystem keeps whatever value it had.
            fontSystem = regularSystem;
            if (boldFontPath.Length != 0)
            {
                FontSystem boldSystem = new(new FontSystemSettings
                {
                    FontLoader = FontLoaderHelper.Loader
                });
                boldSystem.AddFont(global::System.IO.File.ReadAllBytes(boldFontPath));
                AddFontFile(boldSystem, GetNanumFontPath(bold: true), GetFontScale(bold: true));
                AddFontFile(boldSystem, GetLangFontPath(bold: true));
                // For example, options [("bold", a), ("x", b)] give the regular system b and the
                // bold system a. With no "bold" entries, the bold system receives every option.
                List<(string, string)> boldList = list.FindAll((z) => z.Item1 == "bold");
                foreach (var item in ((boldList.Count > 0) ? boldList : list))
                {
                    string text = item.Item2;
                    AddFontFile(boldSystem, text);
                }
                AddFallbackFont(boldSystem, SwapScriptBytes);
                fallbackFontSystem = boldSystem;
            }
        }
        catch (global::System.Exception ex)
        {
            LogBoot("font build 실패: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    private string GetNanumFontPath(bool bold)
    {
        // Looks beside the primary file, using the bold one when bold is requested and present.
        // Returns an empty string when there is no directory or the NanumGothic file is missing.
        string directoryName = global::System.IO.Path.GetDirectoryName(bold && boldFontPath.Length != 0 ? boldFontPath : regularFontPath);
        if (string.IsNullOrEmpty(directoryName))
        {
            return "";
        }
        string text = global::System.IO.Path.Combine(directoryName, bold ? "NanumGothic-Bold.ttf" : "NanumGothic-Regular.ttf");
        if (!global::System.IO.File.Exists(text))
        {
            return "";
        }
        return text;
    }

    /// <summary>
    /// Searches the application base directory and then the working directory, returning an empty
    /// string if neither contains the file.
    /// </summary>
    private static string GetLangFontPath(bool bold)
    {
        string fileName = (bold ? "LangNames-Bold.ttf" : "LangNames-Regular.ttf");
        string[] array = new string[2] { global::System.AppContext.BaseDirectory, "" };
        foreach (string path in array)
        {
            string text = global::System.IO.Path.Combine(path, "Assets", fileName);
            if (global::System.IO.File.Exists(text))
            {
                return text;
            }
        }
        return "";
    }

    /// <summary>
    /// Any failure, including an empty or missing path, is silently skipped, so absent optional
    /// fonts leave the system as it was. The scale is applied to the bytes before they are added.
    /// </summary>
    private static void AddFontFile(FontSystem i, string path, float scale = 1f)
    {
        try
        {
            byte[] array = global::System.IO.File.ReadAllBytes(path);
            if (scale != 1f)
            {
                FontLoaderHelper.ApplyScale(array, scale);
            }
            i.AddFont(array);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns 0.87 for regular and 0.85 for bold only when the chosen primary file name starts
    /// with NanumSquareRound, in any letter case; otherwise 1. The result scales the NanumGothic
    /// file added after the primary, so a NanumSquareRoundR primary gets its Gothic fallback at
    /// 0.87.
    /// </summary>
    private float GetFontScale(bool bold)
    {
        if (!global::System.IO.Path.GetFileName((bold && boldFontPath.Length != 0) ? boldFontPath : regularFontPath).StartsWith("NanumSquareRound", global::System.StringComparison.OrdinalIgnoreCase))
        {
            return 1f;
        }
        if (!bold)
        {
            return 0.87f;
        }
        return 0.85f;
    }

    /// <summary>
    /// A null byte array is skipped. A failing add is logged and the font system stays usable.
    /// </summary>
    private static void AddFallbackFont(FontSystem i, byte[] bytes)
    {
        if (bytes != null)
        {
            try
            {
                i.AddFont(bytes);
            }
            catch (global::System.Exception ex)
            {
                LogBoot("cjk fallback add 실패: " + ex.GetType().Name + " " + ex.Message);
            }
        }
    }

    private void RenderFrame(GameTime i)
    {
        // Shows a pre-game screen while street sync is active, chat is open, input is not
        // forwarded, the game is busy or login is needed; otherwise the world is drawn. On every
        // path that returns normally, clickPending and allowAutoEquip are cleared at the end, so
        // they last a single frame.
        MarkDrawStart();
        ui.BeginFrame();
        Viewport viewport;
        // Logs the device scale, viewport and world/UI scales once, on the first frame.
        if (!bootLogged)
        {
            bootLogged = true;
            Viewport bootViewport = base.GraphicsDevice.Viewport;
            global::System.Console.WriteLine($"[boot] deviceScale={MasterVolume:F3} vp={bootViewport.Width}x{bootViewport.Height} world={scaler.WorldScale(bootViewport.Width, bootViewport.Height):F2} ui={scaler.UiScale(bootViewport.Width, bootViewport.Height):F2}");
        }
        UpdateOverlay();
        base.GraphicsDevice.Clear(new Color(24, 30, 40));
        viewport = base.GraphicsDevice.Viewport;
        ResetPendingBox();
        ui.SetBackground(null, Rectangle.Empty);
        if (IsStreetSyncActive() || isChatOpen || !forwardInput || isBusy || NeedsLogin)
        {
            // Checks in order: open chat shows the login panel; busy with forwarded input shows
            // DrawOverlay2; NeedsLogin with forwarded input shows the queue screen. Anything else,
            // including street sync and an online run before forwardInput is set, shows the
            // background.
            if (!IsStreetSyncActive() && isChatOpen)
            {
                DrawLoginPanel(viewport);
            }
            else if (!IsStreetSyncActive() && forwardInput && isBusy)
            {
                DrawOverlay2(viewport);
            }
            else if (!IsStreetSyncActive() && forwardInput && NeedsLogin)
            {
                DrawQueueScreen(viewport);
            }
            else
            {
                DrawBackground(viewport);
            }
            DrawAgeRating(viewport);
            FlushPendingBox();
            DrawBackdrop(viewport);
            base.Draw(i);
            clickPending = false;
            allowAutoEquip = false;
            return;
        }
        // When the safe viewport's height differs, the device viewport is switched to it. The
        // finally block restores the full viewport even if a pass throws.
        Viewport viewport2 = GetSafeViewport(viewport);
        bool flag = viewport2.Height != viewport.Height;
        if (flag)
        {
            base.GraphicsDevice.Viewport = viewport2;
        }
        Matrix matrix;
        try
        {
            matrix = scaler.CreateWorldMatrix(viewport2, GetCamera());
            AdvanceFrame((float)i.ElapsedGameTime.TotalSeconds, viewport2, matrix);
            // An extra translation by savedTop and savedSize is applied only when either one is
            // non-zero.
            if (savedTop != 0f || savedSize != 0f)
            {
                matrix *= Matrix.CreateTranslation(savedTop, savedSize, 0f);
            }
            Rectangle scissorRectangle = new Rectangle(0, 0, viewport2.Width, viewport2.Height);
            // With a map, the scissor excludes the area above and left of world point (64, 32) on
            // screen, rounded up and clamped at 0. For example, a transformed point at (100.2,
            // 40.0) clips from (101, 40).
            if (currentMap != null)
            {
                Vector2 vector = Vector2.Transform(new Vector2(64f, 32f), matrix);
                int left = global::System.Math.Max(0, (int)MathF.Ceiling(vector.X));
                int top = global::System.Math.Max(0, (int)MathF.Ceiling(vector.Y));
                scissorRectangle = Rectangle.Intersect(new Rectangle(left, top, viewport2.Width - left, viewport2.Height - top), scissorRectangle);
            }
            BeginEffectPass(viewport2, (float)i.ElapsedGameTime.TotalSeconds);
            // The previous scissor rectangle is saved and restored after the map and transition
            // passes, so later passes are not clipped.
            Rectangle scissorRectangle2 = base.GraphicsDevice.ScissorRectangle;
            base.GraphicsDevice.ScissorRectangle = scissorRectangle;
            // Linear or point filtering is chosen again every frame from the scaler's decision for
            // this viewport.
            defaultSampler = (scaler.UseLinearFiltering(viewport2) ? SamplerState.LinearClamp : SamplerState.PointClamp);
            spriteBatch.Begin(SpriteSortMode.Deferred, null, defaultSampler, null, scissorState, null, matrix);
            if (currentMap != null)
            {
                DrawMapLayer(viewport2, matrix);
            }
            spriteBatch.End();
            MarkFlushTimestamp(0);
            if (mapRenderer != null)
            {
                mapRenderer.IsDirty = false;
            }
            // Transition pieces are drawn with additive blending and linear sampling, tinted white
            // scaled by each piece's opacity.
            if (TransitionEvents.Count > 0)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, additiveBlend, SamplerState.LinearClamp, null, scissorState, null, matrix);
                foreach (var item in TransitionEvents)
                {
                    AssetPiece piece = item.Item1;
                    float x = item.Item2;
                    float y = item.Item3;
                    spriteBatch.Draw(piece.Texture, new Vector2(x, y), piece.Source, Color.White * piece.Opacity, 0f, Vector2.Zero, piece.Scale, SpriteEffects.None, 0f);
                }
                spriteBatch.End();
            }
            base.GraphicsDevice.ScissorRectangle = scissorRectangle2;
            DrawScene(viewport2);
            EndEffectPass(viewport2, matrix, flag);
            MarkFlushTimestamp(1);
            DrawWorldOverlay(viewport2, matrix);
        }
        finally
        {
            RestoreRenderTarget();
            if (flag)
            {
                base.GraphicsDevice.Viewport = viewport;
            }
        }
        // When a safe viewport was used, DrawFrame runs with the full viewport; otherwise DrawChat
        // runs.
        if (flag)
        {
            DrawFrame(viewport, matrix);
        }
        else
        {
            DrawChat(viewport);
        }
        // The UI layer uses the safe viewport whenever one was applied.
        DrawWorld(flag ? viewport2 : viewport, matrix);
        FlushPendingBox();
        DrawPreview();
        if (showStats)
        {
            DrawDebugStats(viewport, (float)i.ElapsedGameTime.TotalSeconds);
        }
        // Once pulseTimer reaches 0.65, the wait screen replaces the connection status.
        if (pulseTimer >= 0.65f)
        {
            DrawWaitScreen(viewport);
        }
        else
        {
            DrawConnectionStatus(viewport);
        }
        DrawAgeRating(viewport);
        DrawSpreadsheet(viewport);
        DrawOverlay(viewport);
        DrawBackdrop(viewport);
        base.Draw(i);
        clickPending = false;
        allowAutoEquip = false;
    }

    private void DrawWorld(Viewport j, Matrix k)
    {
        // Returns before Begin when no font system exists, so nothing needs ending. Every later
        // early return calls End first. UI scale is the scaler's UI scale times uiScale; for
        // example, 1.5 × 0.8 gives 1.2. Panels drawn later sit on top of earlier ones.
        DrawContext context = new();
        context.game = this;
        context.viewport = j;
        if (fontSystem == null)
        {
            return;
        }
        float scale = scaler.GetUiScale(context.viewport) * uiScale;
        spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
        ui.Begin(spriteBatch, base.GraphicsDevice, pixelTexture, fontSystem, scale, pointerPosition, clickPosition, pointerDown, clickPending, panelStyle);
        // An active snapshot shows only the editor and skips the rest of the UI.
        if (HasSnapshot())
        {
            DrawEditor(context.viewport);
            spriteBatch.End();
            return;
        }
        DrawStatusLabel(context.viewport);
        DrawNoticeBanner(context.viewport);
        DrawQueueBadge(context.viewport);
        DrawTestServerBadge(context.viewport);
        // On any screen other than GroupDSecondary, SaveAndReset(false) runs each frame while
        // either of these flags is set.
        if (screen != ScreenState.GroupDSecondary)
        {
            if (isDialogOpen2 || hasUnread)
            {
                SaveAndReset(false);
            }
        }
        if (screen != ScreenState.GroupESecondary && hudHidden)
        {
            CancelSkillSelection();
        }
        // When the selector is shown, the picker's bounds are set as modal while the other panels
        // draw, and the picker itself is drawn near the end. Without the selector, the picker is
        // drawn alone and the rest is skipped.
        if (inputLocked && showSelector)
        {
            ui.SetModalBounds(GetPickerBounds(context.viewport));
        }
        if (inputLocked && !showSelector)
        {
            DrawColorPicker(context.viewport);
            spriteBatch.End();
            return;
        }
        // Unless HasKeyword("minigame") is true, a floating panel keyed by the request count is
        // shown. If context.OnShown marks it visible, only the captcha overlay may follow before
        // returning.
        if (pendingRequests != 0 && !HasKeyword("minigame"))
        {
            context.isVisible = false;
            ShowFloatingPanel(context.viewport, $"mg{pendingRequests}", context.OnShown, null);
            if (context.isVisible)
            {
                if (isCaptchaActive)
                {
                    DrawCaptchaOverlay(context.viewport);
                }
                spriteBatch.End();
                return;
            }
        }
        DrawMeter(context.viewport, k);
        DrawHoverArea(context.viewport, k);
        DrawFloatingTexts(k);
        DrawViewWithFade(context.viewport, screen);
        AutoOpenTaskPanel();
        if (isTaskPanelHidden)
        {
            DrawTaskPanel(context.viewport);
        }
        else
        {
            DrawTaskHint(context.viewport);
        }
        DrawTutorialOverlay(context.viewport);
        // Each panel from here on is drawn only while its state is set, and many are also skipped
        // when HasKeyword returns true for their keyword; for example, the storage window is
        // skipped when HasKeyword("storage") is true.
        if (jobNpcOpen && !HasKeyword("jobnpc"))
        {
            DrawJobBoard(context.viewport);
        }
        if (isSelling && !HasKeyword("resell"))
        {
            DrawSellPanel(context.viewport);
        }
        if (HasBoardTarget())
        {
            DrawBillboardPanel(context.viewport);
        }
        if (isSearchOpen)
        {
            DrawStallPanel(context.viewport);
        }
        if (isLoading2)
        {
            DrawNicknameShop(context.viewport);
        }
        if (isNameFilterActive && !HasKeyword("storage"))
        {
            DrawStorageWindow(context.viewport);
        }
        if (isHousingOpen && !HasKeyword("apart"))
        {
            DrawApartmentPanel(context.viewport);
        }
        if (clubWindowOpen && !HasKeyword("club"))
        {
            DrawClubWindow(context.viewport);
        }
        if (clubManagerOpen && !HasKeyword("clubmgr"))
        {
            DrawClubManagerWindow(context.viewport);
        }
        if (isFamilyMenuOpen && !HasKeyword("family"))
        {
            DrawFamilyMenu(context.viewport);
        }
        if (tradeActive && !HasKeyword("villatrade"))
        {
            DrawTradeWindow(context.viewport);
        }
        if (neighborsLoaded && !HasKeyword("outskirts"))
        {
            DrawNeighborPanel(context.viewport);
        }
        if (hasSelection && !HasKeyword("joymon"))
        {
            DrawPetPanel(context.viewport);
        }
        if (showResult && !HasKeyword("joymonbuy"))
        {
            DrawHatchPanel(context.viewport);
        }
        if (activeDialog2 != null)
        {
            DrawPopup(context.viewport);
        }
        if (isTransferPromptOpen)
        {
            DrawTransferPrompt(context.viewport);
        }
        if (HasShopTarget())
        {
            DrawAdPreview(context.viewport);
        }
        if (isCaptchaActive)
        {
            DrawCaptchaOverlay(context.viewport);
        }
        if (isBlocked)
        {
            DrawDeleteAccountDialog(context.viewport);
        }
        if (isLogoutPromptOpen && !HasKeyword("logout"))
        {
            DrawLogoutDialog(context.viewport);
        }
        if (isSettingsOpen)
        {
            DrawConsentDialog(context.viewport);
        }
        if (queuedObject != null && !HasKeyword("mapitemmenu"))
        {
            DrawTradePanel(context.viewport);
        }
        if (isPopupOpen && screen != ScreenState.GroupFPrimary && !HasKeyword("cashshop"))
        {
            DrawDiamondShop(context.viewport);
        }
        if (HasOwnerAwards() && !HasKeyword("awardof"))
        {
            DrawAwardsPanel(context.viewport);
        }
        if (dialogOpen && !HasKeyword("profile"))
        {
            DrawPlayerCard(context.viewport);
        }
        if (activeDialog != null && !HasKeyword("request"))
        {
            DrawTradeRequest(context.viewport);
        }
        if (broadcastPanelOpen)
        {
            DrawBroadcastPanel(context.viewport);
        }
        if (isRepairOpen)
        {
            DrawRepairPanel(context.viewport);
        }
        if (lockDialogItemId != 0L)
        {
            DrawLockDialog(context.viewport);
        }
        if (isPanelOpen && !HasKeyword("report"))
        {
            DrawReportPanel(context.viewport);
        }
        if (memoPanelOpen && !HasKeyword("memo"))
        {
            DrawMemoPanel(context.viewport);
        }
        if (blockPanelOpen && !HasKeyword("block"))
        {
            DrawBlockPanel(context.viewport);
        }
        if (bannedWordsPanelOpen && !HasKeyword("hidewords"))
        {
            DrawBannedWordPanel(context.viewport);
        }
        if (languageOpen && !HasKeyword("lang"))
        {
            DrawLanguageDialog(context.viewport);
        }
        if (activeStack != null && !HasKeyword("placeconfirm"))
        {
            DrawPlacementDialog(context.viewport);
        }
        if (pendingDeleteId != 0L)
        {
            DrawDeleteDialog(context.viewport);
        }
        if (currentStack != null)
        {
            // Split and buy dialogs are drawn through WithScaledViewport with 300x230 and 300x262
            // sizes and the compactDialogs setting.
            WithScaledViewport(context.viewport, 300, 230, compactDialogs, DrawSplitDialog);
        }
        if (activeSessionId != 0L)
        {
            WithScaledViewport(context.viewport, 300, 262, compactDialogs, DrawBuyPanel);
        }
        DrawStackPreview(context.viewport, k);
        DrawHoverPreview(context.viewport, k);
        DrawToast(context.viewport);
        if (inputLocked && showSelector)
        {
            // The modal bounds are cleared before the picker draws, so the picker sits above every
            // panel drawn earlier.
            ui.ClearModalBounds();
            DrawColorPicker(context.viewport);
        }
        // The confirm popup and nickname dialog come after the picker, so they are drawn topmost.
        if (confirmOpen)
        {
            DrawConfirmPopup(context.viewport);
        }
        if (isBusy)
        {
            DrawNicknameDialog(context.viewport);
        }
        spriteBatch.End();
    }
}
