/*
 * Runs the game's boot, resize, shutdown and per-frame drawing. Initialize wires input, IME and
 * session handlers, and base.Initialize then leads into LoadContent. LoadContent creates textures
 * and caches, decides between the login screen and direct entry, queues startup commands and
 * builds the fonts. LoadFontFiles stores the chosen regular and bold font paths in displayName and
 * status; BuildFontSystems, GetFontPath and GetFontScale read those two fields later. Each frame,
 * DrawFrame either draws a full-screen state screen or renders the world through the camera
 * transform and then calls DrawInterface. DrawInterface layers the HUD and open panels, such as
 * the resell panel, in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Region;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Applies a pending surface size held in _pendingSurfaceW/_pendingSurfaceH. A request of 0 or
    /// less in either dimension means nothing is pending.
    /// </summary>
    private void ApplyBackBufferSize()
    {
        int want = _pendingSurfaceW, wanth = _pendingSurfaceH;
        if (want <= 0 || wanth <= 0) return;
        // The request is cleared before any resize is attempted. A request whose ApplyChanges
        // throws is therefore dropped, not retried on every call.
        _pendingSurfaceW = _pendingSurfaceH = 0;
        var pp = GraphicsDevice.PresentationParameters;
        int w = pp.BackBufferWidth, h = pp.BackBufferHeight;
        // If the back buffer already has the requested size, only the touch panel is checked. For
        // example, a request of 1080x1920 on a 1080x1920 buffer never calls ApplyChanges.
        if (w == want && h == wanth)
        {
            // backbuffer 는 맞지만 TouchPanel 좌표계가 어긋나 있으면 강제 재동기화.
            if (TouchPanel.DisplayWidth != want || TouchPanel.DisplayHeight != wanth)
            {
                TouchPanel.DisplayWidth = want;
                TouchPanel.DisplayHeight = wanth;
                Console.WriteLine($"[boot] touch panel {want}x{wanth} 로 재동기화");
            }
            return;
        }
        // A failed resize is only logged. The old back buffer stays in place and the pending size
        // is already zeroed.
        try
        {
            graphicsManager.PreferredBackBufferWidth = want;
            graphicsManager.PreferredBackBufferHeight = wanth;
            // The viewport is set right after ApplyChanges, so drawing uses the new full size from
            // the next frame.
            graphicsManager.ApplyChanges();
            // GraphicsDevice 의 viewport 를 직접 명시 설정한다.
            GraphicsDevice.Viewport = new Viewport(0, 0, want, wanth);
            Console.WriteLine($"[boot] surface {w}x{h} → {want}x{wanth} (vp={GraphicsDevice.Viewport.Width}x{GraphicsDevice.Viewport.Height})");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[boot] surface resize 실패: {ex.Message}");
        }
    }

    /// <summary>화면 DPI 배율(96 DPI=1).</summary>
    private static float ComputeUiScale()
    {
        try
        {
            // On Windows the scale is the system DPI over 96, never below 1. For example, 144 DPI
            // gives 1.5 and 72 DPI gives 1. On macOS only an existing UiScale above 1 is kept.
            // Other platforms, and any exception, give 1.
            if (OperatingSystem.IsWindows())
                return MathF.Max(1f, GetDpiForSystem() / 96f);
            if (OperatingSystem.IsMacOS() && UiScale > 1f) return UiScale;
        }
        catch { }
        return 1f;
    }

    /// <summary>저장된 창 좌표로 이동하고 필요하면 최대화한다.</summary>
    private void ApplyWindowPlacement()
    {
        // Mobile platforms have no window to place, so nothing is done there.
        if (IsMobilePlatform()) return;
        var b = Window.ClientBounds;
        // With a saved position, the window moves there only if that spot is on screen at the
        // current client size. It is maximized only when the saved state was maximized. Without a
        // saved position, the window is always maximized.
        if (_restoreWindowMoved)
        {
            // 복원 좌표로 이동, 화면 밖이면 생략.
            if (WindowInterop.IsWindowPosOnScreen(_restoreWindowPos.X, _restoreWindowPos.Y, b.Width, b.Height))
                Window.Position = _restoreWindowPos;
            if (_restoreWindowMaximized)
            {
                WindowInterop.MaximizeWindow(Window.Handle);
                return;
            }
        }
        else
        {
            WindowInterop.MaximizeWindow(Window.Handle);
        }
    }

    /// <summary>창 모드와 전체화면을 전환한다.</summary>
    private void ToggleFullScreen()
    {
        // Entering fullscreen records the windowed size and maximized state so that leaving can
        // restore them.
        if (IsMobilePlatform()) return;
        if (!graphicsManager.IsFullScreen)
        {
            var b = Window.ClientBounds;
            // The remembered size has a floor of 640x360. For example, a 500x300 window is
            // restored as 640x300 → 640x360.
            _fullscreenWindowSize = new Point(Math.Max(640, b.Width), Math.Max(360, b.Height));
            _fullscreenWindowMaximized = WindowInterop.IsWindowZoomed(Window.Handle);
            var m = GraphicsDevice.Adapter.CurrentDisplayMode;
            graphicsManager.PreferredBackBufferWidth = m.Width;
            graphicsManager.PreferredBackBufferHeight = m.Height;
            // HardwareModeSwitch false gives borderless fullscreen at the desktop display mode's
            // resolution instead of changing the display mode.
            graphicsManager.HardwareModeSwitch = false;
            graphicsManager.IsFullScreen = true;
        }
        else
        {
            // A zero size means no windowed size was recorded. The current preferred size is then
            // kept.
            if (_fullscreenWindowSize.X > 0 && _fullscreenWindowSize.Y > 0)
            {
                graphicsManager.PreferredBackBufferWidth = _fullscreenWindowSize.X;
                graphicsManager.PreferredBackBufferHeight = _fullscreenWindowSize.Y;
            }
            graphicsManager.IsFullScreen = false;
        }
        graphicsManager.ApplyChanges();
        // Maximizing has to wait until after ApplyChanges has left fullscreen, or the window would
        // not be in windowed mode yet.
        if (!graphicsManager.IsFullScreen && _fullscreenWindowMaximized) WindowInterop.MaximizeWindow(Window.Handle);
    }

    protected override void Initialize()
    {
        // Crash handlers are installed first so that failures in the rest of the setup are
        // covered.
        InstallCrashHandlers();
        Window.Title = UI("조이톡");
        StartInputHooks();
        InitWindowsHooks();
        EnableProcessTuning();
        Activated += OnWindowActivated;
        if (!IsMobilePlatform()) Window.AllowUserResizing = true;
        Activated += OnWindowDeactivated;
        // A non-blank nickname from this environment variable replaces the default, with
        // surrounding whitespace removed.
        var nm = Environment.GetEnvironmentVariable("GARVINEX_NAME");
        if (!string.IsNullOrWhiteSpace(nm)) nickname = nm.Trim();
        Window.TextInput += OnTextInput;

        // CJK(ja/zh) 클라이언트인지 판정해 IME 플래그를 세팅한다.
        // GARVINEX_IME_UI="1"/"0" 으로 강제 가능. 미지정 시 언어로 자동 판정.
        string imeOverride = Environment.GetEnvironmentVariable("GARVINEX_IME_UI") ?? "";
        string langGuess = DetectLanguage();
        // IME is on when the override is "1". It is also on when the override is not "0" and the
        // detected language is ja or zh. For example, override "0" with language ja leaves IME
        // off, and an empty override with zh turns it on.
        if (imeOverride == "1" || (imeOverride != "0" && (langGuess == "ja" || langGuess == "zh")))
            ImeSupport.EnableIME();
        ImeSupport.ActivateModeFromEnv();

        // The three handlers are attached only when a session already exists at this point.
        if (ActiveSession != null)
        {
            ActiveSession.SetReadyHandler(SetFocusedInputText);
            ActiveSession.SetComposingHandler(SubmitFocusedInput);
            ActiveSession.SetCommitKeyHandler(RecallHistory);
        }

        StartStreetSync();
        CheckForUpdate();
        // The world is entered here only when no stream is active. When a stream is active,
        // LoadContent stores the server in pendingLoad instead.
        if (!streamActive) EnterWorld();
        // In MonoGame, base.Initialize is what leads into LoadContent, so every setting above is
        // already in place when content loads.
        base.Initialize();
    }

    protected override void LoadContent()
    {
        spriteBatch = new SpriteBatch(GraphicsDevice);
        pixelTexture = new Texture2D(GraphicsDevice, 1, 1);
        // A 1x1 white texture lets solid rectangles be drawn as tinted stretched sprites.
        pixelTexture.SetData(new[] { Color.White });
        atlasTexture = CreateRadialGlowTexture(64, 24);
        arrowTexture = CreateFadeTexture(32, 18);
        ui.SetRoundedTexture(atlasTexture, 24);

        activeDialog = new TextureFileCache(GraphicsDevice, Path.Combine("Assets", "Bus"));
        dialogPanel = new TextureLoader(GraphicsDevice, "https://assets.example/client/bus/", false);
        altDialog = new TextureFileCache(GraphicsDevice, Path.Combine("Assets", "Icons"));

        activeScene = new ItemRenderer(GraphicsDevice);
        camera = new TextureRegistry(GraphicsDevice);
        imageCache = new TextureLoader(GraphicsDevice, null, true);
        textureCache2 = new TextureLoader(GraphicsDevice, "https://assets.example/client/award/", true);
        textureCache3 = new TextureLoader(GraphicsDevice, "https://assets.example/client/guide/", false);
        LoadMakeBonusSprite();
        LoadProfileReverseCards();
        LoadLanguageManifest();

        MouseState ms = Mouse.GetState();
        // The scroll baseline is taken from the current wheel value rather than zero, so later
        // comparisons start from where the wheel is at boot.
        _prevScroll = ms.ScrollWheelValue;
        CreateWorldRenderers();

        string server = Environment.GetEnvironmentVariable("GARVINEX_SERVER");
        // A blank server variable falls back to GetSecureSocketUrl. The value "off", in any letter
        // case, disables the server entirely.
        if (string.IsNullOrWhiteSpace(server)) server = GetSecureSocketUrl();
        bool wantServer = !string.Equals(server, "off", StringComparison.OrdinalIgnoreCase);
        if (wantServer)
        {
            bool forceLogin = Environment.GetEnvironmentVariable("GARVINEX_LOGIN") == "1";
            bool hasDevice = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GARVINEX_DEVICE"));
            bool hasAccount = LoadAccount().Length > 0;
            bool hasSession = HasSavedDevice();
            // Direct entry needs a saved account or a saved device, plus either a mobile platform
            // or auto-login.
            bool directAuto = (hasAccount | hasSession) && (IsMobilePlatform() || AutoLoginOn);
            // 로그인화면 판정 근거를 남긴다.
            Console.WriteLine($"[boot] 로그인화면 판정: account={hasAccount} device={hasSession} " +
                $"mobile={IsMobilePlatform()} autoLogin={AutoLoginOn} → autoEnter={directAuto} " +
                $"forceLogin={forceLogin} devDevice={hasDevice}");
            // GARVINEX_LOGIN=1 always shows the login screen. Otherwise it is shown only when
            // auto-entry is off and no GARVINEX_DEVICE is set.
            bool loginPick = forceLogin || (!directAuto && !hasDevice);
            // 약관 미동의 상태면 로그인 화면으로 시작.
            if (!IsTermsAccepted()) { termsPending = !loginPick; loginPick = true; }
            // The login screen opens a connection. Otherwise, an active stream defers login by
            // storing the server in pendingLoad, and without a stream the login starts now.
            if (loginPick)
                BeginConnect(server);
            else if (streamActive)
                pendingLoad = server;
            else
                LoginAs(server);
        }
        // Without a server the client is ready at once. With one, isReady stays false until set
        // elsewhere.
        isReady = !wantServer;

        // 부팅 후 초기 명령 큐 — ';' 로 구분.
        var cmds = Environment.GetEnvironmentVariable("GARVINEX_STARTCMD");
        // Empty pieces are dropped and each command is trimmed. For example, "/home; hi" runs
        // HandleChatCommand("/home") and sends "hi" as chat, and the chat is skipped when there is
        // no session.
        if (!string.IsNullOrEmpty(cmds))
            foreach (string raw in cmds.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string cmd = raw.Trim();
                if (cmd.StartsWith("/")) HandleChatCommand(cmd); else gameSession?.SendChat(cmd);
            }

        // 예약 명령: "초|명령[;초|명령]".
        string sched = Environment.GetEnvironmentVariable("GARVINEX_CMDAFTER");
        if (!string.IsNullOrEmpty(sched))
            foreach (string entry in sched.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Each entry needs text before the first '|'. For example, "2.5|/wave" queues
                // (2.5, "/wave"), while "|x" and "abc|x" are skipped.
                int bar = entry.IndexOf('|');
                if (bar <= 0) continue;
                if (float.TryParse(entry.Substring(0, bar), out float sec))
                    _pendingCmds.Add((sec, entry.Substring(bar + 1).Trim()));
            }
        // Fonts are built last, after the language manifest loaded above, because BuildFontSystems
        // reads the language entries.
        LoadFontFiles();
        StartFontLoad();
        ShowLocalizedMessage(currentLanguage, false);
    }

    /// <summary>
    /// Settings and the chat log are flushed before the session is closed. Exceptions from Close
    /// are swallowed so that shutdown always completes.
    /// </summary>
    public void ShutdownSession()
    {
        FlushSettings(true);
        FlushChatLog();
        try
        {
            gameSession?.Close();
        }
        catch { }
    }

    /// <summary>
    /// The null checks let unloading run even if LoadContent did not finish creating every cache.
    /// </summary>
    protected override void UnloadContent()
    {
        imageCache?.Shutdown();
        textureCache2?.Shutdown();
        textureCache3?.Shutdown();
        dialogPanel?.Shutdown();
        activeDialog?.DisposeAll();
        altDialog?.DisposeAll();
        ClearToasts();
        ui?.DisposeResources();
        base.UnloadContent();
    }

    /// <summary>창 닫기/Alt+F4/OS 정상 종료 신호 → 상태 저장 후 종료.</summary>
    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        // The run state is deleted first, before the flushes and the session close.
        WriteBootLog($"[exit] 정상 종료 (창 닫기/Alt+F4) — 활성={IsActive}");
        DeleteRunState();
        FlushSettings(true);
        ShutdownSession();
        RestoreProcessTuning();
        base.OnExiting(sender, args);
    }

    /// <summary>
    /// Returns a grade texture, loading each grade at most once per cache lifetime.
    /// </summary>
    private Texture2D LoadGradeTexture(int grade)
    {
        if (textureCache.TryGetValue(grade, out Texture2D cached)) return cached;
        Texture2D tex = null;
        // The executable's directory is tried before the working directory. The first file that
        // exists is used.
        foreach (string path in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "Assets", "etc", $"grade{grade}.png"),
                     Path.Combine("Assets", "etc", $"grade{grade}.png"),
                 })
        {
            if (!File.Exists(path)) continue;
            try
            {
                using (FileStream fs = File.OpenRead(path))
                    tex = Texture2D.FromStream(GraphicsDevice, fs);
            }
            catch { tex = null; }
            // The loop stops at the first existing file even if decoding failed. A failed decode
            // therefore gives null, and the working-directory copy is never tried.
            break;
        }
        // Null is cached too, so a missing or broken grade image is not looked up on disk again.
        textureCache[grade] = tex;
        return tex;
    }

    private void LoadFontFiles()
    {
        // Base directories are tried in order, and within each one the two font pairs are tried in
        // order. The first regular file found wins.
        foreach (string baseDir in new[] { AppContext.BaseDirectory, "" })
        {
            foreach ((string regular, string bold) in new[]
                     {
                         ("NanumSquareRoundR.ttf", "NanumSquareRoundB.ttf"),
                         ("NanumGothic-Regular.ttf", "NanumGothic-Bold.ttf"),
                     })
            {
                string path = Path.Combine(baseDir, "Assets", regular);
                if (!File.Exists(path)) continue;
                displayName = path;
                string boldPath = Path.Combine(baseDir, "Assets", bold);
                // A missing bold file leaves status empty. BuildFontSystems then builds only the
                // regular system.
                status = File.Exists(boldPath) ? boldPath : "";
                BuildFontSystems();
                return;
            }
        }
    }

    private void BuildFontSystems()
    {
        // Without a regular font path there is nothing to build, and fontSystem keeps its previous
        // value.
        if (displayName.Length == 0) return;
        lastFeedVersion = -1;
        try
        {
            List<(string, string)> languages = GetLanguageEntries();
            // FontStashSharp looks up glyphs in the order fonts were added. The primary file comes
            // first, then the same-folder companion, the language-name font, the non-bold language
            // entries and finally the CJK fallback bytes.
            var regular = new FontSystem(new FontSystemSettings { FontLoader = ScaledFontLoader.Default });
            regular.AddFont(File.ReadAllBytes(displayName));
            // Helpers that return "" add nothing, because AddFontFile swallows the read failure on
            // an empty path.
            AddFontFile(regular, GetFontPath(false), GetFontScale(false));
            AddFontFile(regular, FindLangFontPath(false), 1f);
            foreach ((string weight, string path) in languages)
            {
                if (weight != "bold") AddFontFile(regular, path, 1f);
            }
            AddFallbackFont(regular, fontData);
            fontSystem = regular;
            // With no bold path, fallbackFontSystem keeps its earlier value.
            if (status.Length == 0) return;

            var bold = new FontSystem(new FontSystemSettings { FontLoader = ScaledFontLoader.Default });
            bold.AddFont(File.ReadAllBytes(status));
            AddFontFile(bold, GetFontPath(true), GetFontScale(true));
            AddFontFile(bold, FindLangFontPath(true), 1f);
            List<(string, string)> boldEntries = languages.FindAll(entry => entry.Item1 == "bold");
            // Language entries tagged "bold" are used when there are any. Otherwise every language
            // entry is added to the bold system.
            foreach ((string _, string path) in boldEntries.Count > 0 ? boldEntries : languages)
                AddFontFile(bold, path, 1f);
            AddFallbackFont(bold, fontData);
            fallbackFontSystem = bold;
        }
        catch (Exception ex)
        {
            // A failure anywhere keeps whichever systems were already assigned. For example, if
            // the bold build throws, fontSystem is already set.
            WriteBootLog("font build 실패: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    private string GetFontPath(bool bold)
    {
        // The bold companion is looked for next to the bold file when there is one, and otherwise
        // next to the regular file.
        string dir = Path.GetDirectoryName(bold && status.Length > 0 ? status : displayName);
        // A bare file name has no directory, so no companion is looked for.
        if (string.IsNullOrEmpty(dir)) return "";
        string path = Path.Combine(dir, bold ? "NanumGothic-Bold.ttf" : "NanumGothic-Regular.ttf");
        if (!File.Exists(path)) return "";
        return path;
    }

    private static string FindLangFontPath(bool bold)
    {
        string file = bold ? "LangNames-Bold.ttf" : "LangNames-Regular.ttf";
        // The executable's directory is tried before the working directory. A result of "" means
        // neither has the file.
        foreach (string baseDir in new[] { AppContext.BaseDirectory, "" })
        {
            string path = Path.Combine(baseDir, "Assets", file);
            if (File.Exists(path)) return path;
        }
        return "";
    }

    /// <summary>
    /// Any failure is ignored, including an empty path, a missing file or bad font data. That font
    /// is simply absent from the system.
    /// </summary>
    private static void AddFontFile(FontSystem system, string path, float scale = 1f)
    {
        try
        {
            byte[] data = File.ReadAllBytes(path);
            // Only a scale other than 1 is registered with ScaledFontLoader for these bytes.
            if (scale != 1f) ScaledFontLoader.SetScale(data, scale);
            system.AddFont(data);
        }
        catch { }
    }

    private float GetFontScale(bool bold)
    {
        // Only a primary file whose name starts with the checked prefix is scaled down. Every
        // other primary gives 1.
        if (!Path.GetFileName(bold && status.Length > 0 ? status : displayName)
                .StartsWith("NanumSquareRound", StringComparison.OrdinalIgnoreCase))
            return 1f;
        // The companion added with this scale is shrunk to 0.87 for regular and 0.85 for bold. For
        // example, a 20px request renders it at about 17.4px or 17px.
        if (!bold) return 0.87f;
        return 0.85f;
    }

    /// <summary>설치된 폰트의 CJK 글리프를 폴백으로 합친다.</summary>
    private static void AddFallbackFont(FontSystem system, byte[] bytes)
    {
        // A null byte array means no fallback was loaded, so nothing is added.
        if (bytes == null) return;
        try { system.AddFont(bytes); }
        catch (Exception ex) { WriteBootLog("cjk fallback add 실패: " + ex.GetType().Name + " " + ex.Message); }
    }

    private void DrawFrame(GameTime gameTime)
    {
        MarkDrawStart();
        // Frame bookkeeping runs before anything is drawn, so every branch below sees the same
        // state.
        ui.EvictRoundGradients();
        // The scale figures are logged once, on the first drawn frame only.
        if (!_bootScaleLogged)
        {
            _bootScaleLogged = true;
            Viewport vp = GraphicsDevice.Viewport;
            Console.WriteLine($"[boot] deviceScale={systemDisplayScale:F3} vp={vp.Width}x{vp.Height} world={uiScaler.ComputeFinalScale(vp.Width, vp.Height):F2} ui={uiScaler.ComputeLayoutScale(vp.Width, vp.Height):F2}");
        }
        UpdateIntro();
        GraphicsDevice.Clear(new Color(24, 30, 40));
        Viewport fullViewport = GraphicsDevice.Viewport;
        ClearPendingRequest();
        ui.SetBackdrop(null, Rectangle.Empty);
        // Any of these states replaces the world view. The branches are checked in order: login
        // screen, then RenderFrame, then loading screen, with the splash screen as the fallback.
        if (IsStreetActive() || isMenuOpen2 || !isReady || isBusy3 || isInCutscene)
        {
            if (!IsStreetActive() && isMenuOpen2)
                DrawLoginScreen(fullViewport);
            else if (!IsStreetActive() && isReady && isBusy3)
                RenderFrame(fullViewport);
            else if (!IsStreetActive() && isReady && isInCutscene)
                DrawLoadingScreen(fullViewport);
            else
                DrawSplashScreen(fullViewport);
            DrawAgeRating(fullViewport);
            FlushPendingRequest();
            DrawVignette(fullViewport);
            base.Draw(gameTime);
            // Click and auto-equip flags last one frame. Clearing them here keeps a click from
            // being handled again next frame.
            clickPending = false;
            autoEquip = false;
            return;
        }

        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // The scene may be shorter than the window. In that case the viewport is narrowed for
        // world drawing and restored in the finally block.
        Viewport sceneViewport = ClampViewportToLayout(fullViewport);
        bool clipped = sceneViewport.Height != fullViewport.Height;
        if (clipped) GraphicsDevice.Viewport = sceneViewport;
        Matrix transform;
        try
        {
            // The scaler offset follows the walker's world position, which is set before the
            // matrix is built.
            if (walker != null) uiScaler.Offset = (Vector2)walker.WorldPosition;
            transform = uiScaler.GetWorldMatrix(sceneViewport, GetWorldZoom());
            UpdateFrame(dt, sceneViewport, transform);
            // Shake is added after UpdateFrame, so only rendering is offset, not the transform
            // that UpdateFrame received.
            if (shakeX != 0f || shakeY != 0f)
                transform *= Matrix.CreateTranslation(shakeX, shakeY, 0f);
            var clip = new Rectangle(0, 0, sceneViewport.Width, sceneViewport.Height);
            if (currentMap != null)
            {
                // The world point (64, 32) is mapped to screen space. The clip then starts at that
                // point's rounded-up position, never below 0.
                Vector2 corner = Vector2.Transform(new Vector2(64f, 32f), transform);
                int left = Math.Max(0, (int)MathF.Ceiling(corner.X));
                int top = Math.Max(0, (int)MathF.Ceiling(corner.Y));
                clip = Rectangle.Intersect(new Rectangle(left, top, sceneViewport.Width - left, sceneViewport.Height - top), clip);
            }
            BeginFrameEffects(sceneViewport, dt);
            // The scissor rectangle is saved so that the HUD and panels after the world pass are
            // not clipped.
            Rectangle savedScissor = GraphicsDevice.ScissorRectangle;
            GraphicsDevice.ScissorRectangle = clip;
            pointSampler = uiScaler.NeedsPixelSnap(sceneViewport) ? SamplerState.LinearClamp : SamplerState.PointClamp;
            // scissorState is passed as the rasterizer state so that the ScissorRectangle set
            // above applies to this batch.
            spriteBatch.Begin(SpriteSortMode.Deferred, null, pointSampler, null, scissorState, null, transform);
            if (currentMap != null) DrawMap(sceneViewport, transform);
            spriteBatch.End();
            MarkDrawPhase(0);
            if (board != null) board.NeedsRedraw = false;
            // DrawMap collects mirrored tile frames into entities. They are drawn here in a second
            // batch with overlayBlend and linear sampling.
            if (entities.Count > 0)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, overlayBlend, SamplerState.LinearClamp, null, scissorState, null, transform);
                foreach ((AtlasFrame frame, float x, float y) in entities)
                {
                    spriteBatch.Draw(frame.Texture, new Vector2(x, y), frame.SourceRectangle, Color.White * frame.Opacity,
                        0f, Vector2.Zero, frame.Scale, SpriteEffects.None, 0f);
                }
                spriteBatch.End();
            }
            GraphicsDevice.ScissorRectangle = savedScissor;
            DrawScene(sceneViewport);
            DrawPostProcess(sceneViewport, transform, clipped);
            MarkDrawPhase(1);
            DrawWorldOverlay(sceneViewport, transform);
        }
        finally
        {
            // The finally block restores the full viewport even if world drawing throws, so the
            // HUD always has the full window.
            ResetTarget();
            if (clipped) GraphicsDevice.Viewport = fullViewport;
        }
        // With a narrowed scene, DrawScene draws on the full viewport. Otherwise DrawHud is used.
        if (clipped)
            DrawScene(fullViewport, transform);
        else
            DrawHud(fullViewport);
        DrawInterface(clipped ? sceneViewport : fullViewport, transform);
        FlushPendingRequest();
        DrawViewer();
        if (showFrameStats) DrawFrameStats(fullViewport, dt);
        // A state timer of at least 0.65 shows the full status screen. Below that, only the
        // connection overlay is shown.
        if (stateTimer >= 0.65f)
            DrawStatusScreen(fullViewport);
        else
            DrawConnectionOverlay(fullViewport);
        DrawAgeRating(fullViewport);
        DrawSpreadsheet(fullViewport);
        DrawIntro(fullViewport);
        DrawVignette(fullViewport);
        base.Draw(gameTime);
        clickPending = false;
        autoEquip = false;
    }

    private void DrawInterface(Viewport viewport, Matrix transform)
    {
        // Nothing is drawn until a font system exists, because every panel below draws text.
        if (fontSystem == null) return;
        float scale = uiScaler.GetLayoutScale(viewport) * uiScale;
        spriteBatch.Begin();
        ui.BeginFrame(spriteBatch, GraphicsDevice, pixelTexture, fontSystem, scale, pointerPosition, clickPosition, pointerDown, clickPending, borderWidth);
        // While a position backup exists, only the layout editor is drawn.
        if (HasPositionBackup())
        {
            DrawLayoutEditor(viewport);
            spriteBatch.End();
            return;
        }
        DrawInfoBar(viewport);
        DrawTitleBanner(viewport);
        DrawQueueBanner(viewport);
        DrawTestBadge(viewport);
        // Target input is committed when leaving mode LowerD with the body focused or the camera
        // locked. A draft skill is cancelled outside mode LowerE.
        if (currentMode != InputState.LowerD)
        {
            if (bodyFocused || isCameraLocked) CommitTargetInput(false);
        }
        if (currentMode != InputState.LowerE && hasDraft) CancelSkill();
        if (isLocked && isColorPickerMode) ui.BlockInputUnder(GetDialogBounds(viewport));
        // Without picker mode, the color dialog takes the whole interface pass.
        if (isLocked && !isColorPickerMode)
        {
            DrawColorDialog(viewport);
            spriteBatch.End();
            return;
        }
        // A minigame that reports itself as covering ends the pass. Only the captcha dialog can
        // still be drawn above it.
        if (activeMinigame != 0 && !IsNameAvailable("minigame"))
        {
            bool minigameCovered = false;
            RunZoomedPanel(viewport, $"mg{activeMinigame}", () => minigameCovered = UpdateMinigame(viewport), null);
            if (minigameCovered)
            {
                if (isFetching) DrawCaptchaDialog(viewport);
                spriteBatch.End();
                return;
            }
        }
        // Panels below are drawn in order, so each later panel appears over the earlier ones.
        DrawRoundBar(viewport, transform);
        DrawSelectionHighlight(viewport, transform);
        DrawFloatingTexts(transform);
        DrawToasts(transform, transform.M11);
        DrawMode(viewport, currentMode);
        ShowPendingQuestHint();
        if (isQuestPanelOpen) DrawQuestPanel(viewport);
        else DrawQuestBanner(viewport);
        DrawTutorialHint(viewport);
        if (isJobDialogOpen && !IsNameAvailable("jobnpc")) DrawJobAgency(viewport);
        if (isResellOpen && !IsNameAvailable("resell")) DrawResellPanel(viewport);
        if (HasBillboardText()) DrawBillboardPanel(viewport);
        if (isSearchOpen) DrawStallListings(viewport);
        if (isShopVisible) DrawNicknameShop(viewport);
        if (isFilterActive && !IsNameAvailable("storage")) DrawStorage(viewport);
        if (isApartmentMenuOpen && !IsNameAvailable("apart")) DrawApartmentPanel(viewport);
        if (isClubPanelOpen && !IsNameAvailable("club")) DrawClubPanel(viewport);
        if (isClubManagerOpen && !IsNameAvailable("clubmgr")) DrawClubManagerPanel(viewport);
        if (isFamilyOpen && !IsNameAvailable("family")) DrawFamilyPanel(viewport);
        if (isBuyerPickerOpen && !IsNameAvailable("villatrade")) DrawTransferWindow(viewport);
        if (isVisitActive && !IsNameAvailable("outskirts")) DrawOutskirtsPanel(viewport);
        if (isMainOpen && !IsNameAvailable("joymon")) DrawPetInfoWindow(viewport);
        if (isWardrobeOpen && !IsNameAvailable("joymonbuy")) DrawHatchWindow(viewport);
        if (activeDialogText != null) DrawMessage(viewport);
        if (isDialogOpen2) DrawImportDialog(viewport);
        if (HasTickerText()) DrawBillboardViewer(viewport);
        if (isFetching) DrawCaptchaDialog(viewport);
        if (isDeleteDialogOpen) DrawDeleteAccountDialog(viewport);
        if (logoutRequested && !IsNameAvailable("logout")) DrawLogoutDialog(viewport);
        if (isDialogOpenFlag) DrawConsentDialog(viewport);
        if (heldRightItem != null && !IsNameAvailable("mapitemmenu")) DrawItemMenu(viewport);
        if (hasOverlay && currentMode != InputState.UpperF && !IsNameAvailable("cashshop")) DrawPurchaseDialog2(viewport);
        if (HasOwnerAwards() && !IsNameAvailable("awardof")) DrawAwardsPanel(viewport);
        if (detailOpen && !IsNameAvailable("profile")) DrawPlayerCard(viewport);
        if (activePanel != null && !IsNameAvailable("request")) DrawRequestDialog(viewport);
        if (isBroadcastOpen) DrawBroadcastPanel(viewport);
        if (isDialogOpen) DrawRepairDialog(viewport);
        if (activeDialogId != 0L) DrawLockDialog(viewport);
        if (ReportOpen && !IsNameAvailable("report")) DrawReportDialog(viewport);
        if (isMemoPanelOpen && !IsNameAvailable("memo")) DrawMemoPanel(viewport);
        if (chatOpen && !IsNameAvailable("block")) DrawBlockPanel(viewport);
        if (friendsOpen && !IsNameAvailable("hidewords")) DrawBannedWordPanel(viewport);
        if (isPanelOpen3 && !IsNameAvailable("lang")) DrawLanguagePicker(viewport);
        if (heldItem != null && !IsNameAvailable("placeconfirm")) DrawPlacementDialog(viewport);
        if (deleteId != 0L) DrawDeleteDialog(viewport);
        // The quantity and purchase dialogs are drawn inside a scaled viewport with base sizes
        // 300x230 and 300x262.
        if (draggedItem != null) RunInScaledViewport(viewport, 300, 230, isQuantityOpen, DrawQuantityDialog);
        if (purchasingItemId != 0L) RunInScaledViewport(viewport, 300, 262, isQuantityOpen, DrawPurchaseDialog);
        DrawMarker(viewport, transform);
        DrawWithSavedState(viewport, transform);
        DrawToast(viewport);
        // In picker mode the color dialog is drawn after every other panel, so it appears above
        // them. Input is restored just before it is drawn.
        if (isLocked && isColorPickerMode)
        {
            ui.RestoreInput();
            DrawColorDialog(viewport);
        }
        if (isBusy) DrawConfirmDialog(viewport);
        if (isBusy3) DrawNicknameDialog(viewport);
        spriteBatch.End();
    }

    private void DrawMap(Viewport viewport, Matrix transform)
    {
        // entities is refilled on every call. DrawFrame draws it right after this map batch.
        entities.Clear();
        GetViewBounds(viewport, transform, out float left, out float top, out float right, out float bottom);
        if (board != null)
        {
            MapData.FrameRect[,] cells = currentMap.GetCells();
            // Alpha is forced to 255, so the status blend only darkens the tile color and never
            // makes tiles see-through.
            Color tint = Color.White * ComputeStatusBlend();
            tint.A = 255;
            // Tiles are 64 wide and 32 high, and only tiles inside the view bounds are visited.
            // For example, top=100 and bottom=300 cover rows 3 to 9, clamped to the map height.
            for (int y = Math.Max(0, (int)(top / 32f)); y <= Math.Min(currentMap.Height - 1, (int)(bottom / 32f)); y++)
                for (int x = Math.Max(0, (int)(left / 64f)); x <= Math.Min(currentMap.Width - 1, (int)(right / 64f)); x++)
                {
                    // Tile id 0 is empty and never looked up.
                    List<AtlasFrame> frames = cells[x, y].TileId == 0 ? null : board.GetWidthBatches(cells[x, y].TileId, cells[x, y].TileFrame, -1);
                    if (frames == null) continue;
                    foreach (AtlasFrame frame in frames)
                    {
                        // Mirrored frames are deferred to the second batch in DrawFrame. All
                        // others are drawn now with the tint scaled by the frame's opacity.
                        if (frame.IsMirrored) entities.Add((frame, x * 64 + frame.OriginX, y * 32 + frame.OriginY));
                        else DrawSpriteAt(frame, new Vector2(x * 64 + frame.OriginX, y * 32 + frame.OriginY), tint * frame.Opacity);
                    }
                }
        }
        DrawVisibleEntities(left, top, right, bottom);
        // Avatars are sorted by world Y, so those lower on screen are drawn later and appear in
        // front.
        avatars.Sort((a, b) => a.Motion.WorldPosition.Y.CompareTo(b.Motion.WorldPosition.Y));
        foreach (AtlasEntryInfo avatar in avatars) DrawEntity(avatar, transform);
        ApplyTransform(transform);
    }

    private void DrawWorldOverlay(Viewport viewport, Matrix transform)
    {
        spriteBatch.Begin(SpriteSortMode.Deferred, overlayBlend, SamplerState.LinearClamp, null, null, null, transform);
        DrawParticles();
        spriteBatch.End();
    }

    private void DrawFrameStats(Viewport viewport, float dt)
    {
        if (fontSystem == null) return;
        spriteBatch.Begin();
        // The frame rate is 1/dt, so dt=0.02 shows 50 fps, and a zero dt shows 0 instead of
        // dividing by zero.
        spriteBatch.DrawString(fontSystem.GetFont(14), $"{(dt > 0f ? 1f / dt : 0f):0} fps · {logicMs:0} / {drawMs:0} / {mapMs:0} ms", new Vector2(8f, viewport.Height - 24f), Color.White);
        spriteBatch.End();
    }

    private void DrawResellPanel(Viewport viewport)
    {
        // The slot index is rebuilt before any slot is read through slots and ResolveSlotCount.
        RebuildSlotIndex();
        int cell = ui.A(46f);
        int gap = ui.A(5f);
        int gridWidth = 6 * cell + 5 * gap;
        int columnGap = ui.A(16f);
        // Side-by-side layout is used only when both six-column grids, the gap and the margins fit
        // in the viewport width.
        bool sideBySide = 2 * gridWidth + columnGap + ui.A(32f) <= viewport.Width - ui.A(16f);
        int panelWidth = (sideBySide ? (2 * gridWidth + columnGap + ui.A(32f)) : Math.Min(gridWidth + ui.A(32f), viewport.Width - ui.A(16f)));
        // In side-by-side layout the sell grid always has 5 rows. Stacked, it has one row per 6
        // items plus one, clamped to 1..5. For example, 0 items give 1 row, 7 give 2 and 30 give
        // 5.
        int sellRows = (sideBySide ? 5 : Math.Clamp(resellItems.Count / 6 + 1, 1, 5));
        int sellHeight = sellRows * (cell + gap) - gap;
        int inventoryHeight = 5 * (cell + gap) - gap;
        int panelHeight = (sideBySide ? Math.Min(ui.A(40f) + Math.Max(sellHeight, inventoryHeight) + ui.A(24f) + ui.A(64f), viewport.Height - ui.A(24f)) : Math.Min(ui.A(70f) + sellHeight + ui.A(16f) + 5 * (cell + gap) + ui.A(64f), viewport.Height - ui.A(24f)));
        Vector2 offset = GetPanelOffset("resell", panelWidth, panelHeight, viewport, 12);
        Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
        resellBounds = panel;
        ui.DrawDefaultPanel(panel);
        TryDragPanel("resell", 59, new Rectangle(panel.X, panel.Y, panelWidth, ui.A(34f)));
        int left = panel.X + ui.A(16f);
        int contentWidth = panelWidth - ui.A(32f);
        ui.DrawTextCentered(Localize("고물상 — 되팔기"), new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 17f, UiRenderer.TextLight);
        int top = panel.Y + ui.A(40f);
        int gridTop = top;
        int sellLeft = (sideBySide ? left : (left + (contentWidth - gridWidth) / 2));
        int removeIndex = -1;
        for (int i = 0; i < sellRows * 6; i++)
        {
            Rectangle slot = new Rectangle(sellLeft + i % 6 * (cell + gap), top + i / 6 * (cell + gap), cell, cell);
            ui.Fill(slot, new Color(0, 0, 0, 210));
            ui.DrawOutline(slot, UiRenderer.Steel(120), ui.A(1f));
            if (i < resellItems.Count)
            {
                Item item = FindItemById(resellItems[i]);
                if (item != null)
                {
                    DrawSlot(slot, item);
                    if (item.Quantity > 1)
                    {
                        ui.DrawText((string)$"{item.Quantity}", new Vector2(slot.Right - ui.A(14f), slot.Bottom - ui.A(15f)), 10f, Color.White);
                    }
                }
                // Clicking an occupied sell slot marks that entry for removal. It also clears
                // clickPending, so the click does not reach other controls.
                if (clickPending && !ui.IsDragging && UiRenderer.Contains(slot, pointerPosition))
                {
                    clickPending = false;
                    removeIndex = i;
                }
            }
        }
        // Removal happens after the loop, so the list is not changed while its slots are being
        // drawn.
        if (removeIndex >= 0 && removeIndex < resellItems.Count)
        {
            resellItems.RemoveAt(removeIndex);
            CommitSale();
        }
        // Order of precedence: the equipped-item warning, then the empty selection, then the
        // amount once pendingSaleId is zero or more, and otherwise the waiting text.
        string status = (resellBlocked ? Localize("기능복이 있어요! 팔면 기능도 사라져요") : ((resellItems.Count == 0) ? Localize("팔 물건을 올려보세요") : ((pendingSaleId >= 0) ? LocalizeFormat("받을 금액: {0:N0} BN", new object[] { pendingSaleId }) : Localize("금액 계산 중…"))));
        int statusY = (sideBySide ? (gridTop + Math.Max(sellHeight, inventoryHeight) + ui.A(6f)) : (top + sellHeight + ui.A(6f)));
        ui.DrawTextCentered(status, new Rectangle(panel.X, statusY, panelWidth, ui.A(16f)), 10f, resellBlocked ? new Color(255, 110, 100) : ((pendingSaleId >= 0 && resellItems.Count > 0) ? new Color(255, 214, 90) : new Color(170, 182, 198)));
        top = (sideBySide ? gridTop : (statusY + ui.A(18f)));
        int inventoryLeft = (sideBySide ? (left + gridWidth + columnGap) : (left + (contentWidth - gridWidth) / 2));
        int firstRow = DrawScrollbar(new Rectangle(inventoryLeft, top, gridWidth, 5 * (cell + gap)), 6, cell + gap, 5);
        // Only the five rows from firstRow are drawn, and never past ResolveSlotCount. For
        // example, firstRow 2 shows slots 12 to 41.
        for (int j = firstRow * 6; j < (firstRow + 5) * 6 && j < ResolveSlotCount(); j++)
        {
            Rectangle slot = new Rectangle(inventoryLeft + j % 6 * (cell + gap), top + (j / 6 - firstRow) * (cell + gap), cell, cell);
            ui.RoundRect(slot, UiRenderer.Ink(150), ui.A(6f));
            Item item = slots[j];
            if (item == null)
            {
                continue;
            }
            // Locked items are never marked as picked, even if their id is already in
            // resellItems, and cannot be clicked.
            bool locked = IsItemLocked(item) || item.Locked;
            bool picked = !locked && resellItems.Contains(item.Id);
            DrawSlot(slot, item);
            if (locked)
            {
                ui.Fill(slot, new Color(0, 0, 0, 150));
            }
            if (picked)
            {
                ui.Fill(slot, new Color(0, 0, 0, 130));
                int markSize = (int)((float)slot.Width * 0.52f);
                ui.DrawCheckBadge(new Rectangle(slot.X + (slot.Width - markSize) / 2, slot.Y + (slot.Height - markSize) / 2, markSize, markSize));
            }
            if (item.Quantity > 1)
            {
                ui.DrawText((string)$"{item.Quantity}", new Vector2(slot.Right - ui.A(14f), slot.Bottom - ui.A(15f)), 10f, Color.White);
            }
            if (!locked && !picked && clickPending && !ui.IsDragging && UiRenderer.Contains(slot, pointerPosition))
            {
                clickPending = false;
                // The sell list holds at most 30 ids. A click beyond that is used up but adds
                // nothing.
                if (resellItems.Count < 30)
                {
                    resellItems.Add(item.Id);
                    CommitSale();
                }
            }
        }
        int buttonHeight = ui.A(38f);
        int buttonWidth = (contentWidth - ui.A(10f)) / 2;
        int y = panel.Bottom - buttonHeight - ui.A(12f);
        // Closing clears the selection and the warning flag, so the next opening starts empty.
        if (ui.TextButton(new Rectangle(left, y, buttonWidth, buttonHeight), Localize("닫기"), 15f))
        {
            isResellOpen = false;
            resellItems.Clear();
            resellBlocked = false;
        }
        // The button is evaluated first, so it is always drawn. A sale is sent only if it was
        // clicked, the list is not empty and ConfirmSale returns true.
        if (ui.TextButton(new Rectangle(left + buttonWidth + ui.A(10f), y, buttonWidth, buttonHeight), resellBlocked ? Localize("그래도 팔기") : Localize("팔기"), 15f) && resellItems.Count > 0 && ConfirmSale())
        {
            gameSession?.SendResell(resellItems);
        }
    }

    private void DrawMenuButtons(Viewport viewport)
    {
        bool classic = currentMode == InputState.UpperB;
        Rectangle bar = GetToolbarBounds(viewport);
        ui.MenuButton(bar, classic);
        bool notePinned = pinnedMenuKeys.Contains("note");
        if (mailCount > 0 && !classic && !notePinned) DrawUnreadBadge(bar, 1f, false);
        // The button column is skipped when not in classic mode, not revealing and with nothing
        // pinned.
        if (!classic && revealProgress <= 0.001f && pinnedMenuKeys.Count == 0) return;

        int size = bar.Width;
        int gap = ui.Sc(8f);
        int top = bar.Bottom + gap;
        float eased = EaseOutCubic(revealProgress);
        // keysReleased is rebuilt each frame from the pinned keys that are still available, in
        // pinned order. Its index is the pinned button's stacking slot under the bar.
        keysReleased.Clear();
        foreach (string key in pinnedMenuKeys)
        {
            int index = Array.FindIndex(MenuEntries, button => button.key == key);
            if (index >= 0 && IsItemAvailable(in MenuEntries[index])) keysReleased.Add(key);
        }
        for (int i = 0; i < MenuEntries.Length; i++)
        {
            MenuButton button = MenuEntries[i];
            if (!IsItemAvailable(in button)) continue;
            int slot = keysReleased.IndexOf(button.key);
            bool pinned = slot >= 0;
            Rectangle home = GetToolButtonSlot(NextVisibleIndex(i), bar, size, gap, top);
            Rectangle rect;
            float alpha;
            if (pinned)
            {
                // A pinned button slides from its stacked slot below the bar toward its home slot
                // as the eased reveal goes from 0 to 1.
                rect = LerpRectangle(new Rectangle(bar.X, top + slot * (size + gap), size, size), home, eased);
                alpha = 1f;
            }
            else
            {
                // An unpinned button shrinks and fades by its own fade amount. At 0.001 or below
                // it is skipped.
                float fade = ComputeFadeAmount(i);
                if (fade <= 0.001f) continue;
                rect = ScaleRectangle(home, fade);
                alpha = fade;
            }
            // Hover counts only in classic mode or for pinned buttons. Classic mode tests the home
            // slot, not the animated one.
            bool hovered = (classic | pinned) && UiHelpers.Contains(classic ? home : rect, pointerPosition);
            ui.IconTile(rect, null, classic ? UI(button.label) : null, hovered, pinned, GetSelectionProgress(i), alpha, button.key);
            if (button.key == "note" && mailCount > 0) DrawUnreadBadge(rect, alpha, pinned);
        }
    }

    private void DrawUnreadBadge(Rectangle rect, float alpha, bool leftSide)
    {
        if (mailCount <= 0 || fontSystem == null) return;
        alpha = Math.Clamp(alpha, 0f, 1f);
        // An almost invisible badge (alpha 0.05 or less) is not drawn.
        if (alpha <= 0.05f) return;

        int Fade(int value) => (int)(value * alpha);

        // Large counts are shortened: 150 gives "99+", 12 gives "9+" and 7 gives "7".
        string text = mailCount > 99 ? "99+" : mailCount > 9 ? "9+" : mailCount.ToString();
        SpriteFontBase font = fontSystem.GetFont(Math.Max(9, (int)(11f * ui.GetScale())));
        Vector2 size = font.MeasureString(text);
        int height = Math.Max(ui.Sc(17f), rect.Height / 4);
        // The badge is at least as wide as it is tall, so short counts make a round pill.
        int width = Math.Max(height, (int)MathF.Ceiling(size.X) + ui.Sc(10f));
        // leftSide anchors the badge just past the left edge, which pinned buttons use. Otherwise
        // it hangs off the top-right corner.
        int x = leftSide ? rect.X - ui.Sc(4f) : rect.Right - width + ui.Sc(5f);
        int y = rect.Y - ui.Sc(5f);
        var badge = new Rectangle(x, y, width, height);
        int radius = Math.Max(1, height / 2);
        // Three layers are drawn: an offset shadow, a pale rim and an inset red fill. Each alpha
        // is scaled through Fade.
        ui.RoundRect(new Rectangle(badge.X + ui.Sc(1f), badge.Y + ui.Sc(2f), badge.Width, badge.Height), UiHelpers.Premul(0, 0, 0, Fade(90)), radius);
        ui.RoundRect(badge, UiHelpers.Premul(255, 255, 255, Fade(58)), radius);
        ui.RoundRect(new Rectangle(badge.X + ui.Sc(1f), badge.Y + ui.Sc(1f), badge.Width - ui.Sc(2f), badge.Height - ui.Sc(2f)),
            UiHelpers.Premul(228, 76, 96, Fade(232)), Math.Max(1, radius - ui.Sc(1f)));
        Vector2 textSize = font.MeasureString(text);
        var pos = new Vector2(badge.X + (badge.Width - textSize.X) / 2f, badge.Y + (badge.Height - textSize.Y) / 2f);
        spriteBatch.DrawString(font, text, pos + new Vector2(1f, 1f), new Color(0, 0, 0, Fade(150)));
        spriteBatch.DrawString(font, text, pos, Color.White * alpha);
    }

    private static float EaseOutCubic(float t)
    {
        // The input is clamped to 0..1 before easing. For example, 0.5 gives 1 − 0.5³ = 0.875, and
        // 2 gives 1.
        return 1f - MathF.Pow(1f - Math.Clamp(t, 0f, 1f), 3f);
    }
}
