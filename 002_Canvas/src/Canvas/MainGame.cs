/*
 * Declares the shared fields of the client's MonoGame Game subclass, then builds and starts it.
 * Start.Main installs the native library resolver and fills static service hooks on MainGame; the
 * photo picker and saver are set only on macOS. It then constructs the game and blocks in Run
 * until the game exits. The constructor allocates the readonly collections, grids and text editors
 * the rest of the class uses. It also restores the saved window position and size before the
 * graphics device exists. LoadMakeBonusSprite reads the key=value settings file into these fields
 * and ends with ApplyUiSettings, and player-facing text goes through thin wrappers over
 * MapData.Localizer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using App.Region;
using Apartments.Models;
using Controls;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Every translation wrapper below funnels into this call, so the text depends on
    /// MapData.Localizer.CurrentLanguage at call time. LoadMakeBonusSprite changes that language
    /// when the settings file carries a non-empty lang value.
    /// </summary>
    private static string Localize(string s) => MapData.Localizer.Translate(s);
    /// <summary>
    /// Tr, UI and AddName return exactly what Localize returns for the same input. A change to
    /// translation behaviour belongs in Localize, not in these aliases.
    /// </summary>
    private static string Tr(string s) => Localize(s);
    private static string UI(string s) => Localize(s);
    private static string AddName(string s) => Localize(s);
    /// <summary>
    /// Hands the params array straight to TranslateFormat. A call with no extra arguments passes an
    /// empty array, not null, because that is how C# fills an empty params list.
    /// </summary>
    private static string LocalizeFormat(string s, params object[] a) => MapData.Localizer.TranslateFormat(s, a);
    /// <summary>
    /// Format, TrFormat, FormatLocalized and FormatText all forward to LocalizeFormat unchanged, so
    /// identical arguments give identical results through any of them.
    /// </summary>
    private static string Format(string s, params object[] a) => LocalizeFormat(s, a);
    private static string TrFormat(string s, params object[] a) => LocalizeFormat(s, a);
    private static string FormatLocalized(string s, params object[] a) => LocalizeFormat(s, a);
    private static string FormatText(string s, params object[] a) => LocalizeFormat(s, a);
    /// <summary>
    /// Returns the localizer's detected language code. This wrapper stores nothing itself, so the
    /// result changes no field unless the caller assigns it.
    /// </summary>
    private static string DetectLanguage() => MapData.Localizer.DetectLanguage();
    private DateTime settingsRetryTime;
    private float settingsSaveDelay, lowSpecElapsed, titleBorderInset, versionPressStart = -1f;
    /// <summary>
    /// lowSpecMode is filled from the integer lowSpec setting. A stored value that int.TryParse
    /// rejects leaves the current value in place.
    /// </summary>
    private int lowSpecMode, lastLogVersion, hoveredTitleButton, pressedTitleButton;
    /// <summary>
    /// AutoLoginOn comes from the autoLogin setting, where only the exact text 1 turns it on.
    /// </summary>
    private bool AutoLoginOn, forceRedraw, wasActive, runningStateSuspended, serverSelectOpen, versionPressHandled, titleMouseDown;
    private string runningStateMap;
    /// <summary>
    /// Static, so frameDepth and the modal flags on the next line exist once per process. Every
    /// MainGame instance shares them rather than owning its own copy.
    /// </summary>
    private static int frameDepth;
    private static bool modalTickActive, modalLoopActive;
    private static string memoryInfo;
    /// <summary>
    /// Starts as an empty string, so readers can take its Length or concatenate it before anything
    /// assigns it.
    /// </summary>
    public static string StatusText = "";
    /// <summary>
    /// A static delegate that is null until assigned. Invoking it while null throws
    /// NullReferenceException.
    /// </summary>
    public static Func<long> GetNow;
    private Point _restoreWindowPos, _fullscreenWindowSize;
    private bool _restoreWindowMoved, _restoreWindowMaximized, _fullscreenWindowMaximized, _bootScaleLogged;
    private int _pendingSurfaceW, _pendingSurfaceH, _prevScroll;
    /// <summary>
    /// Field initializers like this one run before the constructor body, so _pendingCmds already
    /// exists when MainGame() starts. Each entry pairs a float with a command string.
    /// </summary>
    private readonly List<(float, string)> _pendingCmds = new();
    private long frameStartTicks, logicStartTicks, drawStartTicks, drawEndTicks, mapDrawEndTicks, effectsDrawEndTicks, swapEndTicks, pressStartMs, lastTapItemId, lastTapMs;
    private bool drawStarted, crashHandlersInstalled, dragMoved, longPressed;
    private string crashLogPath, sampledMapId;
    private double secondsSinceReport, warmupSeconds, sampleSeconds, slowTotalMs, slowMaxMs, sleepMs, logicMs, drawMs, presentMs, composeMs, mapMs, effectsMs, uiMs, swapMs, pumpMs;
    private int sampleFrames, slowFrames, backgroundSlowFrames, composeCount, hitchReports, gen0Baseline, gen1Baseline, gen2Baseline, pendingStep, clickCooldown;
    private float nextMoveTime, heldRightUntil;
    private ItemRenderer.RenderedItem heldRightItem;
    private Vector2 heldRightPoint;
    private bool muteApplied, chatLogHooked, chatHistoryRestored, restoringChatHistory, loginRunning, askingBirthDate, birthDateRequired;
    private float chatFlushTimer;
    /// <summary>
    /// A private readonly object, so every lock taken on it uses the same monitor for the life of
    /// the game, and code outside the class cannot lock on it.
    /// </summary>
    private readonly object chatLogLock = new();
    /// <summary>
    /// Only queuePlace and linkCode have initializers and start as empty strings. pendingUrl,
    /// accountToken and birthDate in the same declaration start null, so code reading them sees two
    /// different "nothing" states.
    /// </summary>
    private string queuePlace = "", linkCode = "", pendingUrl, accountToken, birthDate;
    private CancellationTokenSource deviceLinkCancel;
    private float chatContentLeft, chatContentTop, chatContentBottom, chatLineHeight, clubTimer;
    /// <summary>
    /// Allocated inline rather than in the constructor; as a readonly field it keeps the same list
    /// instance and can only be cleared or refilled.
    /// </summary>
    private readonly List<int> lineStartOffsets = new();
    private Texture2D barGradientTexture, barSheenTexture;
    private bool isClubManager, isClubActive;
    private string clubStatusText = "";
    private bool showFrameStats;
    private double retryDeadline;
    private bool streetResultLogged;
    private MapData.PackLoader atlasSource;
    private MapData.ResourceCache textureSource;
    /// <summary>
    /// Starts at TextureCache.MaxBytes, the byte limit the texture cache type declares. It is not
    /// readonly, so the budget can later be set to another value.
    /// </summary>
    private long textureMemoryBudget = TextureCache.MaxBytes;
    private MapData.Level currentMap;
    // The IME switch that Initialize/LoadContent (MainGame.Lifecycle) call: EnableIME sets Enabled; ActivateModeFromEnv changes nothing.
    private static class ImeSupport { internal static bool Enabled; internal static void EnableIME() => Enabled = true; internal static void ActivateModeFromEnv() { } }
    // Client LoadOptions: reads settings.txt back, the inverse of SaveSettings (MainGame.AppState).
    private void LoadMakeBonusSprite()
    {
        string path = GetSettingsFilePath();
        // GetSettingsFilePath supplies the location. A missing file returns here, so no field
        // changes and ApplyUiSettings does not run, leaving constructor defaults such as uiScale 1
        // and chatLogOpacity 1.
        if (!File.Exists(path)) return;
        // Collects only the keys without a recognised prefix. When a key appears twice the indexer
        // keeps the later line: music=1 followed by music=0 leaves 0.
        var s = new Dictionary<string, string>();
        // ReadAllLines loads the whole file before the loop. A read error therefore leaves this
        // method before any field or prefixed setting has been applied.
        foreach (string line in File.ReadAllLines(path))
        {
            // Only the first '=' splits the line, so a value may itself contain '='. For
            // panel.chat=10,20 the key is panel.chat and the value 10,20.
            int eq = line.IndexOf('=');
            // IndexOf gives -1 for a line with no '=' and 0 for a line that starts with one. Both
            // are skipped, so blank lines and empty keys never reach the dictionary or the prefix
            // handlers.
            if (eq <= 0) continue;
            // line[..eq] is everything before the '=', and line[(eq + 1)..] is everything after
            // it. For a line like hud.x= the value is an empty string, not null.
            string key = line[..eq], value = line[(eq + 1)..];
            // Prefixed keys are handed on at once, in file order and before any plain key is
            // applied, with the prefix cut off. key[4..] drops lab., and the other branches cut 6,
            // 4 and 10 characters for panel., hud. and panelzoom. A key like panelzoom.x does not
            // match panel. because its sixth character is z, so it still reaches its own branch.
            if (key.StartsWith("lab.")) SetRawFeatureValue(key[4..], value);
            else if (key.StartsWith("panel.")) ParsePanelLayout(key[6..], value);
            else if (key.StartsWith("hud.")) ParseRegionOffset(key[4..], value);
            else if (key.StartsWith("panelzoom.")) LoadZoomSetting(key[10..], value);
            else s[key] = value;
        }
        // Only the exact value 1 means true. Any other present value, including true or 0, sets
        // false, and an absent key leaves the field as it was.
        void ReadBool(string k, ref bool f) { if (s.TryGetValue(k, out var v)) f = v == "1"; }
        // A value that int.TryParse rejects, such as 12.5 or an empty string, leaves the field
        // unchanged instead of zeroing it.
        void ReadInt(string k, ref int f) { if (s.TryGetValue(k, out var v) && int.TryParse(v, out int n)) f = n; }
        // Settings hold integers that are divided by per on load: uiScale=125 with per 100 gives
        // 1.25f. A stored 1.25 fails int.TryParse, so the field keeps its previous value.
        void ReadScaled(string k, ref float f, float per) { if (s.TryGetValue(k, out var v) && int.TryParse(v, out int n)) f = n / per; }
        // A present key first clears the list, then adds each comma-separated entry with empty
        // pieces dropped. For example, a,,b gives [a, b] and an empty value leaves the list empty.
        // An absent key leaves the list untouched, and duplicates in the file are kept.
        void ReadList<T>(string k, List<T> l, Func<string, T> p) { if (s.TryGetValue(k, out var v)) { l.Clear(); l.AddRange(v.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p)); } }
        // Passing fields by ref lets each local helper write the MainGame field directly. The five
        // audio and notification flags here all use ReadBool's 0/1 encoding.
        ReadBool("music", ref bgmEnabled); ReadBool("sfx", ref sfxEnabled); ReadBool("notify", ref notificationsEnabled); ReadBool("broadcastMusic", ref broadcastMusicEnabled); ReadBool("otherMagicSfx", ref otherMagicSfxEnabled);
        // These five are stored as percentages: bgmVolume=40 loads as 0.4f and chatLogOpacity=100
        // as 1f.
        ReadScaled("uiScale", ref uiScale, 100f); ReadScaled("displayScale", ref displayScale, 100f); ReadScaled("bgmVolume", ref bgmVolume, 100f); ReadScaled("sfxVolume", ref sfxVolume, 100f); ReadScaled("chatLogOpacity", ref chatLogOpacity, 100f);
        ReadBool("micTransmitOff", ref micTransmitOff); ReadBool("voiceBtnHidden", ref voiceButtonHidden); ReadBool("mobileStatusHud", ref showMobileStatusHud); ReadBool("keepScreenOn", ref keepScreenOn); ReadBool("haptics", ref vibrationEnabled);
        // Several setting names differ from the fields they fill: virtualStick fills StickEnabled
        // and chatLogHidden fills isChatCollapsed. Renaming a field must keep the key string, or
        // saved files stop loading into it.
        ReadBool("virtualStick", ref StickEnabled); ReadBool("photoFrame", ref photoFrameMode); ReadBool("photoBtnHidden", ref photoButtonHidden); ReadBool("chatLogHidden", ref isChatCollapsed); ReadBool("btnMirror", ref mirrored);
        // classicChatH uses per 1, so its integer is taken as it is: classicChatH=180 gives 180f.
        // eulaVer fills termsStage as a plain integer rather than a flag.
        ReadBool("classicUi", ref classicUi); ReadBool("hideTitleBar", ref titleBarHidden); ReadScaled("classicChatH", ref classicChatHeight, 1f); ReadBool("autoLogin", ref AutoLoginOn); ReadInt("eulaVer", ref termsStage);
        // lowSpec goes through ReadInt, not ReadBool, so stored values other than 0 and 1 survive.
        // onboarded fills tutorialFinished.
        ReadBool("autoTranslate", ref autoTranslate); ReadBool("screenFx", ref screenFxEnabled); ReadInt("lowSpec", ref lowSpecMode); ReadBool("onboarded", ref tutorialFinished); ReadBool("rememberPanelPos", ref rememberPanelPositions);
        // An empty lang value is ignored. A non-empty one is written to
        // MapData.Localizer.CurrentLanguage and currentLanguage together, so every Localize call
        // after this line uses it.
        if (s.TryGetValue("lang", out var lang) && lang.Length > 0) MapData.Localizer.CurrentLanguage = currentLanguage = lang;
        // serverName is replaced only by a non-empty value; with no server key, or an empty one,
        // it keeps what it held.
        if (s.TryGetValue("server", out var server) && server.Length > 0) serverName = server;
        // Four lists are restored from comma-separated values. jobOrder parses each entry with
        // int.Parse, so an entry like x throws FormatException out of this method after jobOrder
        // has been cleared. In that case ApplyUiSettings on the next line does not run.
        ReadList("hideWords", bannedWords, w => w); ReadList("favorites", pinnedMenuKeys, w => w); ReadList("iapSeen", processedTxns, w => w); ReadList("jobOrder", jobOrder, int.Parse);
        // Runs once, after every value has been read, so it applies the final combination of
        // settings rather than intermediate states.
        ApplyUiSettings();
    }
    // A fixed address of the code, moved onto GARVINEX_SITE when that is set.
    internal static string SiteUrl(string url) => Environment.GetEnvironmentVariable("GARVINEX_SITE") is { Length: > 0 } site ? site.TrimEnd('/') + new Uri(url).PathAndQuery : url;
    /// <summary>
    /// ??= builds the player only while VoiceSink is null. Later calls keep the first instance, and
    /// an instance assigned elsewhere beforehand is left in place.
    /// </summary>
    private void LoadProfileReverseCards() => VoiceSink ??= new Audio.BgmPlayer();
    /// <summary>
    /// Read live from uiScaler.Zoom on every call; nothing here caches the zoom.
    /// </summary>
    private float GetWorldZoom() => uiScaler.Zoom;
    /// <summary>
    /// Rebuilt on each call from the current active viewport and world zoom, so a resize or zoom
    /// change shows up on the next call without any invalidation step.
    /// </summary>
    private Matrix GetCameraMatrix() => uiScaler.GetWorldMatrix(ActiveViewport(), GetWorldZoom());
    // A tap on the billboard (HitTestSpecialItem, which the hover cursor shows as clickable) shows its ad in the viewer
    // (viewedBoardId, DrawBillboardViewer) when LoadBillboard holds one, else opens its board as /전광판창 does; a right tap and the
    // other tiles have no target.
    private bool TryHandleWorldTap(Vector2 world) { string board = activeScene.HitTestSpecialItem(world.X, world.Y, cellSize, IsMobilePlatform() ? 18f : 0f)?.Id.ToString(); if (board != null && cacheSlots.ContainsKey(board)) viewedBoardId = board; else if (board != null) OpenBoard(board); return board != null; }
    private bool TryHandleRightTap(Vector2 world) => false;
    private int FindInteractableAt(float x, float y) => 0;
    // Plays an emote on the own avatar until the next move (Game1.Input clears hoverTimer).
    private void SendEmote(int id) { selectedExpression = TranslateKey(id); hoverFrame = selectedExpression; hoverLatched = true; hoverTimer = 1f; }

    /// <summary>
    /// Runs before Run, which in MonoGame then calls Initialize and LoadContent. The graphics
    /// device does not exist yet, so this body only allocates state and sets preferences.
    /// </summary>
    public MainGame()
    {
        // Created first, so that the preferred back buffer size assigned at the end of this
        // constructor is the size used when the device is created.
        graphicsManager = new GraphicsDeviceManager(this);
        // ContentManager resolves asset names relative to this folder.
        Content.RootDirectory = "Content";
        IsMouseVisible = true;
        // Each readonly collection without an initializer is allocated in this block. A readonly
        // field can be assigned only in an initializer or a constructor. A new collection field
        // left out of this list therefore stays null for the life of the game, and the first Add
        // on it throws NullReferenceException.
        recentMessages = new(); recentIds = new(); menuButtons = new(); buttonSlots = new(); pendingNotices = new(); logQueue = new();
        charWidthCache = new(); layoutCache = new(); ledgerByPair = new(); wrappedTextCache = new(); boundsCache = new(); windowRectCache = new();
        gradientPanelCache = new(); panelCache = new(); decimalCache = new(); bagItems = new(); plotsById = new(); rooms = new(); textureCache = new();
        activeLayers = new(); cardCache = new(); itemCards = new(); materialCounts = new(); numberCache = new(); suffixedNumberCache = new();
        wrapCache = new(); buttonBounds = new(); labelBounds = new(); shapeCache = new(); cacheSlots = new(); regionOffsets = new(); panelLayouts = new();
        hoverProgress = new(); panelScales = new(); selectedProgress = new(); countByKey = new(); localizedNames = new(); savedDrafts = new();
        rowsById = new(); spriteBounds = new(); activeTouches = new(); hiddenAwardIds = new(); occupiedIds = new(); equippedIds = new();
        blockedTypes = new(); claimedEventKeys = new(); bagIconKeys = new(); eventKeys = new(); stallIconKeys = new(); guildKeys = new(); resellMaterialZones = new();
        refineMaterialZones = new(); pendingNames = new(); craftMaterialZones = new(); sentIconKeys = new(); tradeInventoryZones = new(); seenRecordKeys = new(); shopIconKeys = new();
        warehouseIconKeys = new(); refineIconKeys = new(); entities = new(); floatingLabels = new(); floatingTexts = new(); sparkles = new(); timedNotices = new();
        pathCells = new(); touchRegions = new(); stallOffers = new(); familyInvites = new(); familyMembers = new(); blockedUsers = new(); chatLines = new();
        buildingEntries = new(); flashes = new(); pairs = new(); avatars = new(); awardEntries = new(); skills = new(); skillTints = new(); repairEntries = new();
        noticeList = new(); catalogEntries = new(); jobs = new(); badges = new(); shopItems = new(); bubbles = new(); listings = new(); hitRects = new();
        itemSlots = new(); menuSlots = new(); particles = new(); chatLog = new(); skillIcons = new(); chatLines2 = new(); petHearts = new(); cardOrder = new();
        equippedSlots = new(); expressionIndices = new(); jobOrder = new(); OfferedIds = new(); lineGroupIds = new(); materialIds = new(); pendingIds = new();
        resellItems = new(); bannedWords = new(); chatHistory = new(); detailLines = new(); eventLog = new(); inputHistory = new(); keysPressed = new();
        // chatHistoryLock is declared as object, so new() here creates a plain object, separate
        // from chatLogLock.
        keysReleased = new(); processedTxns = new(); skillLabels = new(); suggestions = new(); messageQueue = new(); chatHistoryLock = new();
        renderer = new(); inventory = new(); messageLog = new(); conversations = new(); mixer = new(); uiScaler = new(); ui = new();
        Offer = new(); bannedWordInput = new(); bodyInput = new(); broadcastInput = new(); cityInput = new(); confirmButton = new(); dateInput = new();
        emailInput = new(); freeInput = new(); hexInput = new(); inputBuffer = new(); mainPanel = new(); memoInput = new(); regionInput = new();
        subtitleInput = new(); tagInput = new(); titleInput = new(); avatarById = new(); emoteIcons = new();
        // Each ThrottledAction gets its own key string. These five are distinct instances, so no
        // two of them share throttling state.
        primaryBuffer = new("awardof"); secondaryBuffer = new("cashshop"); storageWindowToggle = new("storage"); resellWindowToggle = new("resell"); joyMonWindowToggle = new("joymon");
        // Three separate Random instances, so numbers drawn from one do not shift the sequences of
        // the others. StartNew starts both stopwatches here, so their elapsed time includes
        // everything before the first frame.
        random = new(); random2 = new(); rng = new(); frameClock = Stopwatch.StartNew(); gameClock = Stopwatch.StartNew();
        // Additive and AlphaBlend are MonoGame's shared predefined states. scissorState is a new
        // rasterizer state with ScissorTestEnable set, so drawing with it is clipped to
        // GraphicsDevice.ScissorRectangle.
        additiveBlend = BlendState.Additive; overlayBlend = BlendState.AlphaBlend; scissorState = new RasterizerState { ScissorTestEnable = true };
        // cellRects gets one rectangle per NpcNames entry. particles3 holds 900 entries, the value
        // of MaxParticles, and audioLevels holds 6 floats. All elements start at their default
        // values.
        cellRects = new Rectangle[NpcNames.Length]; particles3 = new QuadPoints[900]; audioLevels = new float[6];
        // The face, tile, flip and timer grids here and on the next line are all 5 by 5, so valid
        // row and column indices run from 0 to 4. Int and float cells start at 0 and bool cells at
        // false.
        faceGrid = new int[5, 5]; previousFaceGrid = new int[5, 5]; shuffledTiles = new int[5, 5]; isTilePlaced = new bool[5, 5];
        flipProgress = new float[5, 5]; matchFlashTimers = new float[5, 5]; mismatchShakeTimers = new float[5, 5];
        // These strings start empty rather than null, so Length and comparisons work on them
        // before any data arrives.
        pendingFile = ""; hostName = ""; equippedDecoration = ""; houseName = ""; nickname2 = ""; ownerName2 = ""; selectedRoomKey = ""; inputText = ""; savedInputText = "";
        nickname = ""; lastMessage = ""; // read by the decoration shop and the pet window before anything sets them
        // The chained assignment gives both hpDisplay and expDisplay -1f. uiScale and
        // chatLogOpacity start at 1f, the values that remain when no settings file exists.
        // systemDisplayScale is computed once, here, from ComputeUiScale.
        tutorialStep = -1; uiScale = 1f; chatLogOpacity = 1f; bnCap = -1; hpDisplay = expDisplay = -1f; systemDisplayScale = ComputeUiScale();
        // TryLoadWindowState must assign all three out values even when it returns false, so
        // windowSize holds whatever it wrote in either case. Only the return value says whether
        // the saved state is usable.
        _restoreWindowMoved = TryLoadWindowState(out _restoreWindowPos, out windowSize, out _restoreWindowMaximized);
        // Only a restored state moves the window and sizes the back buffer. A saved 1280×720
        // becomes PreferredBackBufferWidth 1280 and PreferredBackBufferHeight 720; without a saved
        // state MonoGame's default size stays. The saved maximized flag is only kept in
        // _restoreWindowMaximized here, not applied.
        if (_restoreWindowMoved) { windowPosition = _restoreWindowPos; graphicsManager.PreferredBackBufferWidth = windowSize.X; graphicsManager.PreferredBackBufferHeight = windowSize.Y; }
    }
    private const int MaxLines = 3;
    private const float LineSpacing = 0.3f;
    private const float LetterSpacing = 0.3f;
    private const float MessageFontSize = 15f;
    private const float MessagePaddingX = 22f;
    private const float MessagePaddingY = 3f;
    private const float MessageGap = 8f;
    private const float MessageLineHeight = 13f;
    /// <summary>
    /// Each entry carries its own text, colour and scale as named tuple elements. The list is
    /// allocated in the constructor, not here.
    /// </summary>
    private readonly List<(string Text, Color Color, float Scale)> recentMessages;
    private Rectangle safeArea;
    private float messageAlpha;
    private float messageTargetAlpha;
    private float messageScaleX;
    private float messageScaleY;
    private SpriteFontBase fontRegular;
    private readonly List<int> recentIds;
    private MapData.PathMover walker;
    private global::Navigation.PathGrid map;
    private MapData.ResourceCache spriteAnimations;
    private MapData.ResourceCache frameTable;
    private MapData.PaletteState paletteState;
    private MapData.PaletteState recolorModel;
    /// <summary>
    /// This list and the four collections after it are initialized inline, so they exist before
    /// MainGame() runs.
    /// </summary>
    private readonly List<int> recolorSlotIds = new();
    /// <summary>
    /// Each entry is an unnamed five-part tuple (long, string, int, bool, string), read by position
    /// as Item1 to Item5. blockedUsers further down uses the same shape.
    /// </summary>
    private readonly List<(long, string, int, bool, string)> clubs = new();
    private readonly List<(long, string)> subManagers = new();
    private readonly List<(long, string, int)> popularClubs = new();
    private readonly List<(int, int, int, int)> blockedAreas = new();
    /// <summary>
    /// HashSet&lt;string&gt; uses the default ordinal, case-sensitive string comparison, so keys
    /// differing only in case are separate entries. Add returns false for a key already present.
    /// </summary>
    private readonly HashSet<string> petBag = new();
    private readonly HashSet<string> loadedSpriteKeys = new();
    private readonly HashSet<string> loadedIconKeys = new();
    private readonly Dictionary<string, object> myInfoCache = new();
    /// <summary>
    /// Restored from the favorites setting by LoadMakeBonusSprite. Entries are copied as they
    /// stand, so duplicates in the file stay duplicated.
    /// </summary>
    private readonly List<string> pinnedMenuKeys = new();
    private ItemRenderer.RenderedItem pendingCandidate;
    private ItemRenderer.RenderedItem mapMenuItem;
    private IDisposable mapPicture;
    private IWindowList activeSlot;
    private RenderTarget2D previewTarget;
    private RenderTarget2D awardIconTarget;
    private Texture2D captchaImage;
    private Color[] previewPixels;
    private Color[] awardIconPixels;
    private string captchaInput = "";
    private string currentMapName = "";
    /// <summary>
    /// Starts empty. TryHandleWorldTap writes a board id here only when that id is a key of
    /// cacheSlots.
    /// </summary>
    private string viewedBoardId = "";
    private string currentAdName = "";
    private string topBidderName = "";
    private string photoPath;
    private string mapPicturePath = "";
    private string lastRecolorKey;
    private string itemFilter = "";
    private string myInfoStatus = "";
    private string busStatus = "";
    private string abilityStatus = "";
    private string jobStatus = "";
    private string mapStatus = "";
    private string mapFilter = "";
    private string clubName = "";
    private string pendingPrompt;
    /// <summary>
    /// A ten-part value tuple. == and Equals compare every component, so a change in any one of
    /// them makes two keys unequal.
    /// </summary>
    private (int, int, float, bool, float, long, long, bool, bool, object) layoutCacheKey;
    private Rectangle overlayBounds;
    private Rectangle clubPanelBounds;
    private Rectangle clubManagerBounds;
    private Rectangle popupBounds;
    private Rectangle sidePanelBounds;
    private Rectangle billboardBounds;
    private Rectangle billboardPanelRect;
    private Vector2 stickOffset;
    private Vector2 mapMenuPosition;
    private Vector2 dragOrigin;
    private Vector2 homeSlotPoint;
    private long draftBid;
    private long minBid;
    private long auctionEndUnix;
    private long adUntilUnix;
    private string openBoardId = "";
    private long nextFrameTick;
    private long clubId;
    private long pendingListingItemId;
    private long noteSelection;
    private long balanceStart;
    private long lastBlendTicks;
    private long nextRecolorRenderMs;
    private long daw;
    private long div;
    private long mapSelectedId;
    private long mapHoverId;
    private int attachedEntityId;
    private int activeWeatherId;
    private int weatherStrength;
    private int captchaLength;
    private int captchaTriesLeft;
    private int playerPose;
    /// <summary>
    /// SendEmote writes the translated expression here as well as into selectedExpression.
    /// </summary>
    private int hoverFrame;
    private int attachedStackCount;
    private int lockState;
    private int dbe;
    private int blc;
    private int selectionStart;
    private int friendSelection;
    private int itemSelection;
    private int itemSlot;
    private int itemPage;
    private int sceneId;
    private int redrawFrames;
    private int stickMoveX;
    private int stickMoveY;
    private int mobileWidth;
    private int mobileHeight;
    private int lastDrawnCellSize;
    private int lastDrawnFrame;
    private int cursorOverride;
    private int cursorShape;
    private int petStrength;
    private int petIntel;
    private int petAgility;
    private int petSense;
    private int petCocoonProgress;
    private int petHatchSecondsLeft;
    private float weatherBlend;
    private float caveBlend;
    private float captchaSecondsLeft;
    private float chatBottom;
    private float clubScroll;
    private float subManagerScroll;
    private float playerHeightOverride;
    private float keyRepeatTime;
    private float stallListScroll;
    private float resizeStartHeight;
    private float resizeStartY;
    private float clubClosureTime;
    private float moveLockedUntil;
    private float lastInputTime;
    private float mapMenuOpenTime;
    private float revealProgress;
    private float mapListScroll;
    private float mobileScale;
    private float placeGridScroll;
    private float systemDisplayScale;
    private bool awaitingDragRelease;
    private bool isTextDragging;
    private bool languageDropdownOpen;
    private bool captchaWrong;
    private bool isManagingStall;
    private bool rememberPanelPositions;
    private bool isTopBidMine;
    private bool bidSubmitting;
    private bool boardStateLoaded;
    private bool bidGoesLiveNow;
    private bool photoLoading;
    private bool screenshotPending;
    private bool timerResolutionRaised;
    private bool devCommandsEnabled;
    private bool isResizingChat;
    private bool isMenuHeld;
    private bool isClubManagerOpen;
    private bool macRightClick;
    private bool dai;
    private bool mapViewOn;
    private bool extraAreaActive, dockAreaActive;
    private bool dad;
    private bool dac;
    private bool czx;
    private bool layoutCacheValid;
    private bool isClubPanelOpen;
    private bool isClubOwner;
    private bool isClubPublic;
    private bool isSubManager;
    private bool effectsActive;
    private bool isPopupOpen;
    private bool isSidePanelOpen;
    private bool isMainOpen;
    private bool followLatest;
    private bool isMenuLocked;
    /// <summary>
    /// Set to true by SendEmote together with hoverTimer = 1f.
    /// </summary>
    private bool hoverLatched;
    private bool ignoreNextRelease;
    private bool isTransitioning;
    private bool isWardrobeOpen;
    private bool otherMagicSfxEnabled;
    private bool titleBarHidden;
    private bool repairStarted;
    private bool craftFinished;
    private bool stallRequested;
    private string playerName;
    private int playerSlot;
    private int playerPage;
    private bool nameFocused;
    private bool namePending;
    private Vector2 namePosition;
    private const float MenuButtonSize = 46f;
    private const float MenuButtonIconSize = 42f;
    private const float MenuButtonGap = 8f;
    private const float MenuBarHeight = 40f;
    private const float MenuBarPadding = 4f;
    private const float MenuLabelSize = 16f;
    private const float MenuSmallLabelSize = 14f;
    private const float MenuCornerRadius = 12f;
    private const float MenuMinWidth = 80f;
    private const float MenuMaxWidth = 480f;
    private const float MenuHoverDuration = 100f;
    private Texture2D menuIconTexture;
    private Texture2D menuBackgroundTexture;
    private readonly List<(MenuButton, Rectangle)> menuButtons;
    private bool isMenuExpanded;
    private float menuOffset;
    private float menuTargetOffset;
    private Rectangle toggleButtonBounds;
    private Rectangle inputBounds;
    private readonly Dictionary<string, float> hoverProgress;
    private readonly Dictionary<string, float> selectedProgress;
    private bool isPointerDown;
    private bool isRedrawNeeded;
    private const float RedrawThreshold = 0.0005f;
    private bool wasAwardOpen;
    private string awardWindowContentSignature;
    private readonly ThrottledAction primaryBuffer;
    private readonly HashSet<string> pendingNames;
    private string cashShopWindowContentSignature;
    private bool wasCashShopOpen;
    private string shopWindowContentSignature;
    private readonly ThrottledAction secondaryBuffer;
    private string shopWindowDetailSignature;
    private bool shopWindowOpen;
    private bool hideWordsWindowOpen;
    private string hideWordsWindowContentSignature;
    private string jobNpcWindowContentSignature;
    private bool craftWindowOpen;
    private string craftWindowContentSignature;
    private int craftInventoryRevision;
    private readonly HashSet<string> craftMaterialZones;
    private int storageWindowMode;
    private int cachedUnreadIndex;
    private int joyMonSpriteId;
    private int lastSelectedIndex;
    private int lastLayoutVersion;
    private string memoWindowContentSignature;
    private string profileWindowContentSignature;
    private string pendingPushNote;
    private string recolorWindowContentSignature;
    private string recolorWindowDetailSignature;
    private string reportWindowContentSignature;
    private readonly HashSet<string> tradeInventoryZones;
    private long requestWindowId;
    private long lastMapItemId;
    private string stallManageWindowContentSignature;
    private readonly HashSet<string> sentIconKeys;
    private readonly HashSet<string> bagIconKeys;
    private bool jobNpcWindowOpen;
    private Item homeSlot;
    private Vector2 heldPoint;
    private float zoom;
    private bool memoWindowOpen;
    private string storageWindowContentSignature;
    private bool wasStorageOpen;
    private string blockWindowContentSignature;
    private long visitId;
    private string familyWindowContentSignature;
    private bool profileWindowOpen;
    private string requestWindowContentSignature;
    private readonly HashSet<string> warehouseIconKeys;
    private readonly ThrottledAction storageWindowToggle;
    private readonly HashSet<string> refineIconKeys;
    private string apartmentKey;
    private int rankingPage;
    private bool recolorWindowOpen;
    private string buyerKey;
    private bool reportWindowOpen;
    private string clubKey;
    private bool stallManageWindowOpen;
    private string clubManagerKey;
    private bool blockWindowOpen;
    private long rankingUpdated;
    private bool familyWindowOpen;
    private string labsKey;
    private bool wasApartmentMenuOpen;
    private bool wasBuyerPickerOpen;
    private MinigameSnapshot ranking;
    private readonly HashSet<string> seenRecordKeys;
    private bool tradeWindowOpen;
    private int tradeInventoryRevision;
    private bool tradeWindowClosePending;
    private string tradeWindowContentSignature;
    /// <summary>
    /// HighlightRed, HighlightGreen and HighlightBlue are the three channels of one RGB colour,
    /// each inside the 0–255 byte range. They are internal, so other types in the assembly can read
    /// them.
    /// </summary>
    internal const int HighlightRed = 203;
    internal const int HighlightGreen = 246;
    internal const int HighlightBlue = 33;
    private RenderTarget2D portraitTarget;
    private Color[] portraitPixels;
    internal const int PortraitSize = 64;
    private RenderTarget2D thumbnailTarget;
    private Color[] thumbnailPixels;
    private bool wasClubManagerOpen;
    private string languageKey;
    private bool wasClubOpen;
    private string lastSelectionKey;
    private string lastTradeKey;
    private long shareId;
    private readonly HashSet<string> shopIconKeys;
    private bool refineWindowOpen;
    private string refineWindowContentSignature;
    private int refineInventoryRevision;
    private readonly HashSet<string> refineMaterialZones;
    private bool wasResellOpen;
    private string resellWindowContentSignature;
    private long letterId;
    private string logoutKey;
    private readonly ThrottledAction resellWindowToggle;
    private readonly HashSet<string> resellMaterialZones;
    private string placeConfirmKey;
    private bool wasFetching;
    private string lastShopKey;
    private string giftTitle;
    private long giftId;
    private float lastShopUpdateTime;
    private readonly HashSet<string> stallIconKeys;
    private bool wasLabsOpen;
    private string joyMonKey;
    private readonly HashSet<string> eventKeys;
    private readonly ThrottledAction joyMonWindowToggle;
    private readonly HashSet<string> claimedEventKeys;
    private string guildKey;
    private int guildVersion;
    private bool wasLanguageOpen;
    private bool wasLogoutRequested;
    private string guildName;
    private int guildMemberCount;
    private readonly HashSet<string> guildKeys;
    private bool wasPlaceConfirmOpen;
    private string cacheKey;
    /// <summary>
    /// Keyed by board id string. TryHandleWorldTap shows a tapped board in the viewer only when its
    /// id is a key here, and otherwise calls OpenBoard.
    /// </summary>
    private readonly Dictionary<string, TextureSlot> cacheSlots;
    private object cacheLock;
    private string cachePath;
    private bool wasRequestOpen;
    private long cacheHits;
    private long cacheMisses;
    private long cacheBytes;
    private long cacheLimit;
    private string backupKey;
    private string backupPath;
    private bool wasVisitActive;
    private bool miniGameSent;
    private bool miniGameShown;
    private bool tradeSubmitted;
    private long backupTime;
    private string backdropKey;
    private Texture2D backdrop;
    private readonly TextEditor mainPanel;
    private bool isPanelOpen;
    private Rectangle panelArea;
    private string panelTitle;
    private bool billboardsReceived;
    private bool panelDirty;
    private const int PanelWidth = 240;
    private const int PanelRowHeight = 33;
    private const int PanelHeaderHeight = 90;
    private long panelOpenedAt;
    private bool panelClosing;
    private const int PanelMaxRows = 7;
    private int? selectedIndex;
    private static string sessionUserId;
    private static Action onExit;
    private Point windowPosition;
    private Point windowSize;
    private bool windowMaximized;
    private DateTime lastSeen;
    private int frameCount;
    private int frameRate;
    private bool showFrameRate;
    private int droppedFrames;
    /// <summary>
    /// Arithmetic of these four: 600 history entries at 30 per second span 20 seconds, and 8
    /// seconds at 30 per second is 240 frames.
    /// </summary>
    private const float FrameSampleSeconds = 8f;
    private const int FrameHistoryLength = 600;
    private const float FrameSmoothing = 0.025f;
    private const int TargetFrameRate = 30;
    private int frameHistoryIndex;
    private float frameTimeAverage;
    private float[] frameHistory;
    private int frameHistoryCount;
    private static MainGame instance;
    private static int instanceCount;
    private static bool isShuttingDown;
    private static bool isCrashing;
    private const string TestSecureServerUrl = "wss://test.chat.example:5500/ws";
    private const string TestServerUrl = "ws://test.chat.example:5499/ws";
    private string serverAddress;
    private bool serverSecure;
    private float reconnectTimer;
    private bool reconnecting;
    private static string clientVersion;
    private int reconnectAttempts;
    private int reconnectDelay;
    private bool reconnectScheduled;
    private const float ReconnectTimeout = 15f;
    private const int MaxReconnectAttempts = 12;
    private string pendingFile;
    private float pendingFileTimer;
    private readonly Queue<string> messageQueue;
    private DateTime lastSend;
    private Task<string> pendingLogin;
    private string loginError;
    private bool loginInProgress;
    private const double LatencyWarningMs = 50d;
    private const double LatencySampleMs = 10d;
    private const int LatencySamples = 10;
    private const double LatencyTimeoutMs = 2000d;
    private const double JitterThresholdMs = 10d;
    private const int JitterSamples = 4;
    private const double StallThresholdMs = 600d;
    private long pingSentTicks;
    private long pingReceivedTicks;
    private long bytesSent;
    private long bytesReceived;
    private bool pingPending;
    private double latency;
    private string latencyText;
    private double jitter;
    private int pingCount;
    private int lostCount;
    private double latencyMin;
    private double latencyMax;
    private double latencyAverage;
    private double latencyVariance;
    private double sendRate;
    private double receiveRate;
    private double stallTime;
    private int stallCount;
    private long lastStatTicks;
    private long lastSentBytes;
    private long lastReceivedBytes;
    private double updateTime;
    private double drawTime;
    private double updateTimeAverage;
    private double drawTimeAverage;
    private double frameTimeMax;
    private int updateCount;
    private int drawCount;
    private int gcCount;
    private int gcCountPrevious;
    private TimeSpan elapsed;
    private int tickCount;
    private double statsTimer;
    /// <summary>
    /// A public static delegate, so one slot serves the whole process; invoking it while null
    /// throws.
    /// </summary>
    public static Action<Severity> onRoomChanged;
    private bool roomChanging;
    private bool roomLoaded;
    private float roomFade;
    private bool roomFading;
    private const float RoomFadeSeconds = 0.8f;
    private const float RoomTitleSeconds = 2.5f;
    private const float RoomTitleFadeSeconds = 2f;
    private const float RoomTitleScale = 1.3f;
    /// <summary>
    /// Nullable, so "no value" is null, which is distinct from a tuple of empty strings and zeros.
    /// </summary>
    private (string, string, int, int, int, int)? pendingKey;
    /// <summary>
    /// Both in seconds: 0.4 s before the first repeat, then one every 0.033 s, which is about 30
    /// per second.
    /// </summary>
    private const float KeyRepeatDelay = 0.4f;
    private const float KeyRepeatInterval = 0.033f;
    private Keys lastKey;
    private float keyRepeatTimer;
    private bool keyRepeating;
    private int mouseX;
    private int mouseY;
    private float mouseIdleTime;
    private MouseState mouseState;
    private int scrollWheel;
    private int previousScrollWheel;
    /// <summary>
    /// Add returns false for an id already in the set, so the same touch id is never held twice.
    /// </summary>
    private readonly HashSet<int> activeTouches;
    private readonly List<(int, int, int, int)> touchRegions;
    private bool touchActive;
    private bool touchMoved;
    private bool StickEnabled;
    private int stickTouchId;
    private Vector2 stickOrigin;
    private int stickX;
    private int stickY;
    private const float StickDeadZoneX = 0.09f;
    private const float StickDeadZoneY = 0.09f;
    private const string DefaultMapFile = "Map00103.rmm";
    private string mapFile;
    private string mapName;
    private long mapLoadedAt;
    private bool mapLoading;
    private string mapError;
    private bool isLoggedIn;
    private string pendingLoad;
    private bool isReady;
    private float stateTimer;
    private const float ConnectingFadeSeconds = 0.65f;
    private const float ConnectingTimeoutSeconds = 5f;
    private float successFadeTimer;
    private const float SuccessDisplaySeconds = 1.8f;
    private bool isConnecting;
    private const float ConnectingRetrySeconds = 6.5f;
    private const int LogoWidth = 75;
    private const int LogoHeight = 159;
    /// <summary>
    /// readonly and assigned in the constructor as its first step, so the same manager serves the
    /// whole game.
    /// </summary>
    private readonly GraphicsDeviceManager graphicsManager;
    private SpriteBatch spriteBatch;
    private Texture2D pixelTexture;
    private AtlasManager board;
    private const uint EmptyColor = 0u;
    private TextureCache overlayRenderer;
    private int equippedCharacterId;
    private readonly Random random;
    private string nickname;
    private int nicknameVersion;
    private bool avoidOverlap;
    private string playerTitle;
    private int playerGrade;
    private int expCurrent;
    private int expMax;
    private int hpCurrent;
    private int hpMax;
    private long Balance;
    private long diamondBalance;
    private long bnCap;
    private long pointBalance;
    private float balanceDisplay;
    private float hpDisplay;
    private float expDisplay;
    private float hpTrail;
    private float expTrail;
    private float playerScale;
    private int playerDirection;
    /// <summary>
    /// Texture2D is IDisposable. Removing an entry from this dictionary does not dispose the
    /// texture, and replacing a value drops the old reference without disposing it.
    /// </summary>
    private readonly Dictionary<int, Texture2D> textureCache;
    private readonly List<ScrollState> particles;
    /// <summary>
    /// TryHandleWorldTap hit-tests through this renderer, passing cellSize and 18f as the last
    /// argument on mobile platforms (0f otherwise).
    /// </summary>
    private ItemRenderer activeScene;
    private readonly OverlayList mixer;
    private TextureRegistry camera;
    private TextureLoader imageCache;
    private TextureLoader textureCache2;
    private TextureLoader textureCache3;
    private readonly ItemStore inventory;
    private ItemRenderer.RenderedItem sceneTransition;
    private readonly FriendList renderer;
    private StatRecord activePanel;
    private bool friendsLoaded;
    private int mailCount;
    private float listScrollOffset;
    private FriendEntry selectedFriend;
    private float friendListVelocity;
    private Vector2 friendListDragStart;
    private bool friendListDragging;
    private bool friendListPressed;
    private int selectedId;
    private int playerLevel;
    private int jobStage;
    private string playerName2;
    private string jobTitle;
    private bool detailOpen;
    private readonly List<string> detailLines;
    private bool detailHidden;
    private string detailNote;
    private string detailSubtitle;
    private Alignment panelKind;
    private ItemRenderer.RenderedItem mapTarget;
    private Item awaySlot;
    private int slotIndex;
    private bool isDraggingItem;
    private Vector2 dragStart;
    private long dragStartTicks;
    private long lastClickTicks;
    /// <summary>
    /// DragThreshold 14 and DragStartDistance 8 further down are separate constants, so changing
    /// one does not change the other.
    /// </summary>
    private const float DragThreshold = 14f;
    private long lastTapTicks;
    /// <summary>
    /// Typed long, so it compares with long millisecond values without a cast; 500 ms is half a
    /// second.
    /// </summary>
    private const long DoubleClickMs = 500L;
    private Item heldItem;
    private int pendingPlaceIndex;
    private int pendingPlaceCell;
    private readonly List<(float, string)> timedNotices;
    private float noticeTimer;
    private const string ParkSecureServerUrl = "wss://park.chat.example:5300/ws";
    private const string ParkServerUrl = "ws://park.chat.example:5299/ws";
    private readonly Dictionary<int, AtlasEntryInfo> avatarById;
    private int gridSize;
    private (int, int) gridOrigin;
    private (int, int) gridCursor;
    private int gridVersion;
    private readonly Stopwatch gameClock;
    private long lastUpdateTicks;
    private long lastDrawTicks;
    private int errorCount;
    private int warningCount;
    private int errorLine;
    private int errorCode;
    private bool errorShown;
    private int frameIndex;
    private float frameTimer;
    /// <summary>
    /// GetWorldZoom reads Zoom from it and GetCameraMatrix asks it for the world matrix, so both
    /// always reflect its current state.
    /// </summary>
    private readonly UiScaler uiScaler;
    private MouseState mouseState2;
    private float elapsedTime;
    private double totalSeconds;
    private float deltaTime;
    private int cellSize;
    private float cellScale;
    private FontSystem fontSystem;
    private FontSystem fallbackFontSystem;
    private Texture2D atlasTexture;
    private Texture2D arrowTexture;
    private const int DefaultFontSize = 24;
    private SamplerState pointSampler;
    public static IWindowHost ActiveSession;
    public static Action<string> onLog;
    public static Action<bool> onFocusChanged;
    /// <summary>
    /// LoadProfileReverseCards fills this only while it is still null. Being static, one instance
    /// serves the whole process.
    /// </summary>
    public static ILogger VoiceSink;
    public static IMetrics Battery;
    private string pendingMusic;
    private bool isConnected;
    private bool broadcastMusicEnabled;
    private bool voiceRecording;
    private string voiceClipPath;
    private double voiceStartTime;
    private float voiceStartElapsed;
    /// <summary>
    /// Start.Main assigns a MacInterop.VoiceSession here on every platform, before the MainGame
    /// constructor runs.
    /// </summary>
    public static IVisibility MuteSource;
    private bool voiceHandlerBound;
    private string sendSoundPath;
    private string recvSoundPath;
    private bool soundsLoaded;
    private bool isPaused;
    private string inputText;
    private int caretIndex;
    private readonly List<string> inputHistory;
    private int historyIndex;
    private string wrappedText;
    private float fontScale;
    private float pendingFontScale;
    private string placeholderText;
    private float caretBlink;
    private float inputScroll;
    private KeyboardState keyboardState;
    private readonly LogBuffer messageLog;
    private readonly List<(string, Color, bool, int)> chatLines;
    private int lastFeedVersion;
    private float lastViewportHeight;
    private float lineHeight;
    private int visibleLineCount;
    private float scrollOffset;
    private float scrollTarget;
    private bool isPressed;
    private bool isDragging;
    private float pressStartX;
    private float pressStartY;
    private float fadeAlpha;
    private int activeTouchId;
    private const float DragStartDistance = 8f;
    private int pressedLine;
    private bool isFading;
    private Color tint;
    private readonly UiRenderer ui;
    private InputState currentMode;
    private bool modeChanged;
    private TextureFileCache activeDialog;
    private TextureLoader dialogPanel;
    private TextureFileCache altDialog;
    private bool bgmEnabled;
    private bool sfxEnabled;
    private bool notificationsEnabled;
    /// <summary>
    /// Field initializers run before the constructor body, so this copies
    /// MapData.Localizer.CurrentLanguage at construction. LoadMakeBonusSprite may later replace
    /// both with the saved lang.
    /// </summary>
    private string currentLanguage = MapData.Localizer.CurrentLanguage;
    private bool isPaused2;
    private float scrollVelocity;
    private float scrollOffset2;
    private bool settingsDirty;
    private float settingsScroll;
    /// <summary>
    /// Holds a factor where 1f means 100%. The constructor sets 1f, and the uiScale setting stores
    /// a percentage divided by 100 on load.
    /// </summary>
    private float uiScale;
    /// <summary>
    /// bgmVolume and sfxVolume both load as the stored percentage divided by 100, so a stored 75
    /// becomes 0.75f.
    /// </summary>
    private float bgmVolume;
    private float sfxVolume;
    private float chatLogOpacity;
    private bool micTransmitOff;
    private bool showMobileStatusHud;
    private bool keysLocked;
    private readonly List<string> keysPressed;
    private readonly List<string> keysReleased;
    private const float HoldSelectSeconds = 0.5f;
    private int selectedIndex2;
    private float holdTime;
    private bool selectionFired;
    private bool isUiHandled;
    private float pointerScale;
    private float pointerOffset;
    private readonly List<(string, string)> pairs;
    private Vector2 pointerPosition;
    private Vector2 clickPosition;
    private bool pointerDown;
    private bool clickPending;
    private bool rightClickPending;
    private bool autoEquip;
    private int windowWidth;
    private int windowHeight;
    private int windowMode;
    private InputState secondarySelector;
    private bool fullscreen;
    private int refreshRate;
    private bool vsync;
    private int borderWidth;
    public static float DisplayDensity;
    private bool densityChanged;
    /// <summary>
    /// volatile makes each read fetch the latest written value, so a size written on another thread
    /// is seen here without a lock.
    /// </summary>
    private volatile int pendingWidth;
    private volatile int pendingHeight;
    public static bool IsMobile;
    public static float UiScale;
    public static Func<float> SafeAreaProvider;
    public static float Opacity;
    public static Func<Keys, bool> extraKeyCheck;
    private int keyCheckCount;
    private bool windowMoved;
    private Point windowDragOrigin;
    private bool windowResizing;
    private Point windowResizeOrigin;
    private bool titleBarHover;
    private float titleBarAlpha;
    private float displayScale;
    private string displayName;
    private string status;
    private bool statusEditing;
    private float statusTimer;
    private int statusLength;
    private int statusMaxLength;
    public static Action<string> onMessage;
    private float noticeScroll;
    private const int MaxNotices = 25;
    private readonly List<DrawItem> noticeList;
    /// <summary>
    /// Keys are (int, int) value tuples, so (1, 2) and (2, 1) are different entries.
    /// </summary>
    private readonly Dictionary<(int, int), int> ledgerByPair;
    private readonly Dictionary<uint, (uint, byte)> rowsById;
    private object lockObject;
    private readonly List<(AtlasFrame, float, float)> entities;
    private readonly BlendState overlayBlend;
    private const float WorldWidth = 384f;
    private const int MaxEntities = 2520;
    private const int EntityLayers = 4;
    private const float ShadowAlpha = 0.34f;
    private const float ShadowScaleX = 1.7f;
    private const float ShadowScaleY = 3.2f;
    private const float ShadowOffsetY = 0.16f;
    private const float NameTagAlpha = 0.62f;
    private const float NameTagOffsetY = -24f;
    private const float BubbleOffsetY = -16f;
    private readonly List<AtlasEntryInfo> avatars;
    private int avatarCount;
    private int avatarVersion;
    private readonly HashSet<int> occupiedIds;
    private Texture2D bgTile;
    private Texture2D fgTile;
    private Texture2D shadowTile;
    private const float SparkleRadius = 80f;
    private const float SparkleLifetime = 1.9f;
    private const float SparkleFade = 1.9f;
    private const float SparkleScale = 1.5f;
    private const float SparkleSpeed = 16f;
    private const float SparkleRise = 26f;
    private const float SparkleAlpha = 0.45f;
    private const float SparkleSize = 3f;
    private const float SparkleSpread = 14f;
    private const float SparkleInterval = 0.22f;
    private const float SparkleDamping = 0.85f;
    private readonly List<(float, float, float)> sparkles;
    private const float HeartAlpha = 0.45f;
    private const float HeartScale = 0.6f;
    private float sparkleTimer;
    private long lastErrorTicks;
    private string lastError;
    private bool screenFxEnabled;
    private bool heartsEnabled;
    private int effectWidth;
    private int effectHeight;
    private float effectTime;
    private int effectMode;
    private float saturation;
    private float tintRed;
    private float tintGreen;
    private float tintBlue;
    private float bloomStrength;
    private float ripple;
    private float noiseOffset;
    private float hueAngle;
    private float exposure;
    private int posterize;
    private bool effectsEnabled;
    private bool postPending;
    private bool effectsFailed;
    private RenderTarget2D sceneTarget;
    private RenderTarget2D blurTarget;
    private RenderTarget2D glowTarget;
    private Effect effect;
    private bool shaderLoadAttempted;
    private EffectParameter parameterA;
    private EffectParameter parameterB;
    private EffectParameter hueAngleParam;
    private EffectParameter exposureParam;
    private EffectParameter posterizeParam;
    private EffectParameter rippleParam;
    private EffectParameter noiseOffsetParam;
    private EffectParameter noiseScaleParam;
    private EffectParameter bloomThresholdParam;
    private EffectParameter bloomGainParam;
    private EffectParameter noiseTextureParam;
    private EffectTechnique gradeTechnique;
    private EffectTechnique brightTechnique;
    private Texture2D noiseTexture;
    private Texture2D softCircleTexture;
    private readonly BlendState additiveBlend;
    private RenderTarget2D blurQuarter;
    private RenderTarget2D blurEighthA;
    private RenderTarget2D blurEighthB;
    private RenderTarget2D blurHalf;
    private bool blurActive;
    private bool blurDisabled;
    private const float BlurFadeDistance = 200f;
    private const float BlurStrength = 0.42f;
    private readonly List<Vector2> petHearts;
    private const string versionFileName = "app.ver";
    private const string versionUrl = "https://download.files.example/Online/App/app.ver";
    private string localVersion;
    private string latestVersion;
    private bool updateFound;
    private bool updatePrompted;
    private const string macManifestUrl = "https://download.files.example/Online/Mac/manifest.json";
    private ContactRecord pendingBuild;
    private bool downloadInProgress;
    /// <summary>
    /// volatile flags and percentage, so a value written on another thread is read fresh on each
    /// access rather than from a cached copy.
    /// </summary>
    private volatile bool downloadFinished;
    private volatile bool downloadFailed;
    private volatile int downloadPercent;
    private int downloadAttempts;
    private string stagedAppPath;
    private string stagingDirectory;
    /// <summary>
    /// A zsh script called with a process id, the new bundle, the current bundle and a work folder;
    /// it exits 2 if any is missing. It polls every 0.5 s, up to 120 times (about 60 s), for that
    /// process to end, then checks both bundles and write access. It renames the current bundle to
    /// a backup beside it and copies the new one with ditto. On any failure it restores the backup
    /// and reopens the app before an alert that closes itself after 120 s. On success it clears
    /// quarantine, deletes the backup, relaunches, and removes the work folder after 10 s from a
    /// detached shell.
    /// </summary>
    private const string swapScript = """
#!/bin/zsh
# 게임 맥 앱 교체 도우미 — AppUpdateSwapMac.cs 가 임시 폴더에 쓰고 분리 실행한다.
# set -e 는 일부러 쓰지 않는다: 실패를 직접 붙잡아 되돌려야 하기 때문이다.
set -uo pipefail

PID="${1:-}"; NEW="${2:-}"; CUR="${3:-}"; WORK="${4:-}"
if [ -z "$PID" ] || [ -z "$NEW" ] || [ -z "$CUR" ] || [ -z "$WORK" ]; then
  echo "usage: swap.sh <pid> <new.app> <current.app> <workdir>"; exit 2
fi
BAK="$CUR.jt3old"
exec >>"$WORK/swap.log" 2>&1
echo "=== $(date '+%Y-%m-%d %H:%M:%S')  pid=$PID"
echo "new=$NEW"
echo "cur=$CUR"

# ★`display alert` 는 사용자가 누를 때까지 <b>돌아오지 않는다</b>. 그래서 알림은 반드시
#  앱을 되돌려 띄운 <b>뒤에</b> 띄운다(아래 fail 참고). 자리를 비운 사이 떠 있을 수도 있으니
#  `giving up after` 로 스스로 닫히게 해 스크립트가 영원히 매달리지 않게 한다.
alert() {
  /usr/bin/osascript -e "display alert \"게임 업데이트\" message \"$1\" giving up after 120" >/dev/null 2>&1 || true
}

fail() {
  echo "실패: $1"
  # 교체 도중이었다면 되돌린다 — 반쯤 바뀐 상태로 남기지 않는다.
  if [ ! -d "$CUR" ] && [ -d "$BAK" ]; then mv "$BAK" "$CUR"; fi
  # ★알림보다 <b>앱을 먼저</b> 띄운다. 알림은 클릭할 때까지 안 돌아오므로, 순서가 반대면
  #  사용자가 그 창을 닫기 전까지 게임이 돌아오지 않는다 — 업데이트 실패가 '앱이 사라짐'이 된다.
  if [ -d "$CUR" ]; then /usr/bin/open -a "$CUR" >/dev/null 2>&1 || true; fi
  alert "$1"
  # 실패했을 때는 작업 폴더를 남긴다 — swap.log 가 유일한 단서다.
  exit 1
}

# 1) 게임이 완전히 끝나기를 기다린다(최대 60초). 죽이지 않는다 — 저장은 정상 종료 때만 일어난다.
i=0
while kill -0 "$PID" 2>/dev/null; do
  i=$((i+1))
  if [ "$i" -gt 120 ]; then fail "게임이 종료되지 않아 업데이트를 멈췄습니다. 앱은 그대로입니다."; fi
  sleep 0.5
done
echo "게임 종료 확인"

# 2) 전제 확인 — 하나라도 어긋나면 아무것도 건드리지 않고 끝낸다.
[ -d "$NEW" ] || fail "새 앱을 찾지 못했습니다. 앱은 그대로입니다."
[ -d "$CUR" ] || fail "설치된 앱을 찾지 못했습니다."
PARENT="$(dirname "$CUR")"
[ -w "$PARENT" ] || fail "앱이 있는 폴더에 쓸 권한이 없어 업데이트하지 못했습니다. 앱은 그대로입니다."

# 3) 교체 — 기존 번들을 같은 폴더에서 이름만 바꿔 치운다(같은 볼륨 rename = 즉시).
rm -rf "$BAK"
mv "$CUR" "$BAK" || fail "기존 앱을 옮기지 못했습니다. 앱은 그대로입니다."
if ! /usr/bin/ditto "$NEW" "$CUR"; then
  rm -rf "$CUR"; mv "$BAK" "$CUR"
  fail "새 앱을 설치하지 못해 되돌렸습니다."
fi
if [ ! -x "$CUR/Contents/MacOS/Garvinex.Desktop" ]; then
  rm -rf "$CUR"; mv "$BAK" "$CUR"
  fail "새 앱이 온전하지 않아 되돌렸습니다."
fi

# 4) 격리 딱지 제거 — 내려받은 파일이라 붙어 있다. 공증본이면 없어도 열리지만,
#    "확인되지 않은 개발자" 창을 한 번 더 보지 않게 떼어 둔다.
/usr/bin/xattr -dr com.apple.quarantine "$CUR" >/dev/null 2>&1 || true

# 5) 여기까지 왔으면 성공 — 백업을 지우고 새 앱을 띄운다.
rm -rf "$BAK"
echo "교체 완료 — 재실행"
/usr/bin/open -a "$CUR" || alert "업데이트는 끝났지만 앱을 자동으로 열지 못했습니다. 직접 실행해 주세요."

# 6) 자기 자신 정리 — 실행 중인 스크립트를 스스로 지우는 건 위험하니 분리된 프로세스에 맡긴다.
/usr/bin/nohup /bin/sh -c "sleep 10; rm -rf \"$WORK\"" >/dev/null 2>&1 &
exit 0
""";
    private LanguagePackUpdater connection;
    private CancellationTokenSource languageCancelSource;
    private bool languageDone;
    private bool languageRequested;
    private bool languagePending;
    /// <summary>
    /// 20971520 is exactly 20 × 1024 × 1024. It is typed long, so it compares with resourceBytes
    /// without conversion.
    /// </summary>
    private const long ResourceConsentThreshold = 20971520L;
    /// <summary>
    /// Lets an awaiting task resume when SetResult is called with true or false. A
    /// TaskCompletionSource completes only once: a second SetResult throws, while TrySetResult
    /// returns false.
    /// </summary>
    private TaskCompletionSource<bool> resourceConsent;
    private long resourceBytes;
    private bool showResourcePrompt;
    private bool resourceAccepted;
    private ContentUpdater downloader;
    private bool streamActive;
    private bool streamReady;
    private Task streamTask;
    private bool streamFailed;
    private static string cachedDataRoot;
    private long streamBytes;
    private double streamStartTime;
    private double streamElapsed;
    private bool streamStopped;
    private double streamRetryTime;
    private const double StreamRetrySeconds = 3d;
    private bool fontFallbackActive;
    /// <summary>
    /// Static, so once set, these bytes are shared by every MainGame instance in the process.
    /// </summary>
    private static byte[] fontData;
    private Task fontLoadTask;
    private bool fontCheckDone;
    private readonly HashSet<string> blockedTypes;
    private bool chatOpen;
    private const int MaxBroadcastLength = 100;
    private bool isBroadcastOpen;
    private bool isBroadcastEditing;
    private readonly TextEditor broadcastInput;
    private const int MaxBannedWordLength = 16;
    private const int MaxBannedWords = 20;
    /// <summary>
    /// Restored from the comma-separated hideWords setting, which replaces its contents when that
    /// key is present. The loader does not apply MaxBannedWords or MaxBannedWordLength, so a file
    /// with more than 20 entries, or longer words, loads all of them.
    /// </summary>
    private readonly List<string> bannedWords;
    private bool friendsOpen;
    private bool isBannedWordEditing;
    private readonly TextEditor bannedWordInput;
    private float bannedWordScroll;
    private int currentJobId;
    private readonly List<JobEntry> jobs;
    private bool hasJobList;
    private const int MaxMemoLength = 300;
    private bool isMemoPanelOpen;
    private bool isMemoEditing;
    private bool isMemoLoaded;
    private int memoTargetId;
    private string memoTargetName;
    private readonly TextEditor memoInput;
    private readonly MessageInbox conversations;
    private float scrollOffset3;
    private long pendingPeerId;
    private float pressTime;
    private bool isPeerPending;
    private long deleteId;
    private string partnerName;
    private float closestDistance;
    private long lastPeerId;
    private float elapsedTime2;
    private int lastCount;
    private int attemptCount;
    private readonly Dictionary<string, string> savedDrafts;
    private string lastNameDraft;
    private long currentThreadId;
    private string selectedPeerName;
    private bool forceOpen;
    private bool isNamedTarget;
    private int selectedSessionId;
    private bool isAutoTarget;
    private bool bodyFocused;
    private bool isCameraLocked;
    private readonly TextEditor bodyInput;
    private readonly TextEditor emailInput;
    private bool notesRequested;
    private const int MaxMailLength = 500;
    private const int MaxMailTitleLength = 24;
    private const float ToastSeconds = 5.2f;
    private const float ToastFadeSeconds = 0.12f;
    private float toastTimer;
    private float toastDuration;
    private long toastId;
    private string toastTitle;
    private string toastBody;
    private bool toastIsInbox;
    private Rectangle toastBounds;
    private const int MaxReportLength = 120;
    private bool ReportOpen;
    private bool ReceiptOpen;
    private bool IsConfirmed;
    private int reportedId;
    private string TargetName;
    private int SelectedReason;
    private readonly TextEditor Offer;
    private MatchState Session;
    private readonly List<long> OfferedIds;
    private long OfferAmount;
    private Item SelectedItem;
    private bool CanRaise;
    private bool isInputFocused;
    private string AmountText = "";
    private long LastSentAmount;
    private float ScrollOffset;
    private readonly List<ChatConfig> skills;
    private readonly List<string> skillLabels;
    private readonly List<Texture2D> skillIcons;
    private readonly List<Color> skillTints;
    private int userStamina;
    private int userLevel;
    private int userExpLevel;
    private bool skillsLoaded;
    private float listScrollOffset2;
    private bool isSkillSubmitting;
    private bool hasDraft;
    private readonly TextEditor dateInput;
    private ChatConfig selectedSkill;
    private const int MaxSkillLevel = 100;
    private int optionIndex;
    private int intensity;
    private const int SkillMaxDays = 30;
    private const int SkillMinStamina = 10;
    private const int SkillMaxStamina = 100;
    private const int SkillStep = 10;
    private bool isDeleteDialogOpen;
    private bool isDeleteConfirmed;
    private bool isDeleting;
    private string deleteError;
    private string activeDialogText;
    private string messageKey;
    private string messageButtonLabel;
    private Action messageAction;
    private bool isApartmentMenuOpen;
    private bool hasOwnedRoom;
    private int ownedRoomNumber;
    private string selectedRoomKey;
    private bool isInOwnLobby;
    private int purchaseIndex;
    private int pendingAction;
    private bool isRoomEditorOpen;
    private TextureLoader activePanel2;
    private string roomNumberInput = "";
    private bool IsQueued3;
    private Rectangle apartmentBounds;
    private bool awardsOpen;
    private readonly List<AwardEntry> awardEntries;
    private float scrollOffset4;
    private bool awardsRequested;
    private int dragIndex = -1;
    private float hoverTime;
    private int hoverIndex;
    private float dragY;
    private bool orderChanged;
    private float lastFrameTime;
    private string ownerName;
    private readonly HashSet<int> hiddenAwardIds;
    private float listTop;
    private float listBottom;
    private float chatTop;
    private bool mirrored;
    private bool photoButtonHidden;
    private bool autoTranslate;
    private bool voiceButtonHidden;
    private readonly List<(MenuButton, Rectangle)> buttonSlots;
    private int selectionAnchor;
    private bool selectionActive;
    private int selectionEnd;
    private long lastCaretMoveTicks;
    private int caretLine;
    private bool forceCaret;
    private string savedInputText;
    private float caretOffsetX;
    public static IImporter PurchaseStore;
    private bool hasOverlay;
    private string purchaseMessage;
    private bool isPurchasePending;
    private float purchaseTimeout;
    private readonly Dictionary<string, string> localizedNames;
    /// <summary>
    /// Restored from the iapSeen setting. The loader does not apply MaxProcessedTransactions, so
    /// more than 20 stored ids all load.
    /// </summary>
    private readonly List<string> processedTxns;
    private const int MaxProcessedTransactions = 20;
    private static Action<string> onWarning;
    private static Action resendHandlers;
    private const float PurchaseRetrySeconds = 2f;
    private bool isBusy;
    private readonly Rectangle[] cellRects;
    private readonly Random rng;
    private int pendingProductIndex;
    private bool isChatCollapsed;
    private bool classicUi;
    private float classicChatHeight;
    private HudLayout? pendingChoice;
    private bool layoutDirty;
    /// <summary>
    /// A nested tuple whose last component is itself a three-part tuple. Equality compares through
    /// the nesting, component by component.
    /// </summary>
    private (int, int, float, bool, float, long, long, (bool, bool, object)) layoutState;
    private bool layoutValid;
    private Rectangle layoutBounds;
    /// <summary>
    /// Same five-part tuple shape as clubs, read by position.
    /// </summary>
    private readonly List<(long, string, int, bool, string)> blockedUsers;
    private float blockedScroll;
    private readonly List<(long, string, int)> familyMembers;
    private bool isConfirmOpen;
    private readonly TextEditor confirmButton;
    private const int MaxFamilyMembers = 20;
    private bool familyLoaded;
    private Rectangle familyPanelBounds;
    private long familyId;
    private string familyName;
    private bool familyPending;
    private bool familyIsLeader;
    private bool familyEditing;
    private float familyScroll;
    private readonly List<(long, string)> familyInvites;
    private float inviteScroll;
    private bool isLocked;
    private float hue;
    private float saturation2;
    private float brightness;
    private string dialogTitle;
    private Action<uint> onConfirm;
    private Action<uint> onColorChanged;
    private Action onCancel;
    private bool isColorPickerMode;
    private bool isHexEditing;
    private readonly TextEditor hexInput;
    /// <summary>
    /// Nullable, so "no colour chosen" is null and stays distinct from the packed value 0.
    /// </summary>
    private uint? selectedColor;
    private bool showExtendedControls;
    private float saturationLevel;
    private float brightnessLevel;
    private Texture2D backgroundTexture;
    private Texture2D glowTexture;
    private Texture2D dotTexture;
    private int pendingCount;
    private string statusText = "";
    private bool isDialogOpen;
    private long selectedItemId;
    private long equippedItemId;
    private float scrollOffset5;
    private readonly List<DetergentRow> repairEntries;
    private const int DefaultRetryLimit = 62;
    private const int RepairRowHeight = 42;
    private const float RepairHoldSeconds = 1.8f;
    private readonly List<int> expressionIndices;
    /// <summary>
    /// SendEmote stores the result of TranslateKey here and copies it into hoverFrame.
    /// </summary>
    private int selectedExpression;
    /// <summary>
    /// SendEmote sets this to 1f when it plays an emote.
    /// </summary>
    private float hoverTimer;
    private bool expressionsLoaded;
    private int expressionPage;
    private bool isPickerOpen;
    private bool isHovering;
    private int inputMode;
    private bool isDragging3;
    private bool dragTriggered;
    private bool isMenuOpen;
    private float holdTime2;
    private bool isRightMenuOpen;
    private bool rightTriggered;
    private float rightHoldTime;
    private readonly List<Rectangle> menuSlots;
    private readonly List<Rectangle> itemSlots;
    private Rectangle pickerBounds;
    private int cellPadding;
    private int cellHeight;
    private GalaxyRenderer inputMap;
    private readonly Stopwatch frameClock;
    private float skipRequestTime;
    private KeyboardState previousKeyboard;
    private float overlayAlpha;
    /// <summary>
    /// Loaded from the integer eulaVer setting, so it holds a number rather than a yes/no flag.
    /// </summary>
    private int termsStage;
    private bool termsPending;
    private bool isFamilyOpen;
    private Rectangle familyBounds;
    private int pendingAction2;
    private ChatLine originFamily;
    private ChatLine currentFamily;
    private string houseName;
    private int buildingNumber;
    private int roomNumber;
    private const int MaxHouseNameLength = 120;
    private const int MaxBuildingNumber = 11;
    private const int RoomNumberDigits = 3;
    private bool isRoundActive;
    private int currentStep;
    private int totalSteps;
    private int successCount;
    private int oscillationRate;
    private int oscillationOffset;
    private int oscillationAmplitude;
    private long roundStartMs;
    private long lastTickMs;
    private bool isWaitingForServer;
    private long expectedResultMs;
    private long minimumWaitMs;
    private int lastRoundIndex;
    private float cooldownUntil;
    private const float RoundCooldownSeconds = 0.8f;
    private bool isPanelVisible;
    private const string gameCode = "GC-CC-NP-261002-001";
    private const string buildDate = "2026.10.02";
    private const float CycleFadeIn = 0.2f;
    private const float CycleFadeOut = 0.4f;
    private const float CycleHoldSeconds = 3.8000002f;
    private const float CycleIntervalSeconds = 3600f;
    private float cooldownRemaining;
    private float cycleTimer;
    private readonly Dictionary<string, Vector2> regionOffsets;
    private Dictionary<string, Vector2> regionOffsetBackup;
    private Rectangle statsBounds;
    private Vector2 statsOffset;
    private Rectangle statsArea;
    /// <summary>
    /// Keyed by font and character together, so the same character measured in two fonts is cached
    /// twice.
    /// </summary>
    private readonly Dictionary<(SpriteFontBase, char), float> charWidthCache;
    private readonly Dictionary<(SpriteFontBase, string), TextLayout> layoutCache;
    private readonly Dictionary<long, string> numberCache;
    private readonly Dictionary<long, string> suffixedNumberCache;
    /// <summary>
    /// Keyed by exact float value, so two floats that differ in the last bit are separate entries.
    /// </summary>
    private readonly Dictionary<float, string> decimalCache;
    private Texture2D shadowTexture;
    private Texture2D highlightTexture;
    private readonly Dictionary<string, SpriteSlot> shapeCache;
    /// <summary>
    /// Keyed by text and an int together, so the same text under a different int gets its own
    /// wrapped lines.
    /// </summary>
    private readonly Dictionary<(string, int), (List<string>, float)> wrappedTextCache;
    private readonly Dictionary<HudGradientKey, TextureFader> panelCache;
    private const float GradientSheenRatio = 0.5f;
    private readonly Dictionary<HudGlowKey, TextureFader> gradientPanelCache;
    private int lastLineCapacity;
    private const float WrapFontSize = 14f;
    private readonly Dictionary<string, List<string>> wrapCache;
    private SpriteFontBase cachedFont;
    private float cachedFontSize;
    private readonly List<long> lineGroupIds;
    private long lastReadTick;
    private readonly RasterizerState scissorState;
    private const int RequestCooldownFrames = 4;
    /// <summary>
    /// pendingRequest and lastSentRequest share one nullable tuple shape. == therefore compares
    /// them component by component and treats two nulls as equal.
    /// </summary>
    private (int, int, int, int, int, bool)? pendingRequest;
    private (int, int, int, int, int, bool)? lastSentRequest;
    private int cooldownFrames;
    private bool isConfirmOpen2;
    private float lastFrameTime2;
    private float scrollOffset6;
    private long previewItemId;
    private string previewItemKey;
    private int previewVersion;
    private TextureCache previewRenderer;
    private int previewTextureId;
    private bool previewSmooth;
    private readonly Dictionary<uint, Rectangle> spriteBounds;
    private long lastItemId;
    private long lastItemTick;
    private const int PreviewSize = 130;
    private const float PreviewScale = 0.96f;
    private const float PreviewAlpha = 0.55f;
    private long activeDialogId;
    /// <summary>
    /// Sixty slots, each null until an Item is stored, so indices run from 0 to 59. The field is
    /// not readonly, so the whole array can be replaced.
    /// </summary>
    private Item[] slots = new Item[60];
    private int slotVersion;
    private Item hoveredItem;
    private long selectedItemId2;
    private Item draggedItem;
    private int quantitySlot;
    private int messageKind;
    private bool isQuantityOpen;
    private string nameInput;
    private int maxQuantity;
    private Rectangle exclusionRect;
    private int gridOriginX;
    private int gridOriginY;
    private int cellSize2;
    private int cellGap;
    private int gridColumns;
    private int commandId;
    private int nextSlotHint;
    private int lastSlotVersion;
    private bool isMerge;
    private bool pendingFocusReset;
    private bool confirmVisible;
    private int craftingSlot;
    private bool craftingOpen;
    private bool cookingMode;
    private readonly List<long> pendingIds;
    private double progress;
    private string chanceLabel;
    private bool isOpen;
    private readonly List<(Vector2, long, float, bool)> floatingTexts;
    private int lastSelectedJobId;
    private const int JobSlotsPerPage = 9;
    private float jobScrollOffset;
    private float dragStartScroll;
    private bool isDraggingJobs;
    private int pressedSlotIndex;
    private long pressStartTicks;
    private int draggedJobId;
    private bool wasPointerDown;
    private bool jobStripWasDown;
    /// <summary>
    /// Restored from the jobOrder setting with int.Parse, so a non-numeric entry makes settings
    /// loading throw after the list has been cleared.
    /// </summary>
    private readonly List<int> jobOrder;
    private double gaugeValue;
    private double heatLevel;
    private double smoothedTarget;
    private double cookingProgress;
    private float tickAccumulator;
    private int animationFrame;
    private bool fireLeftHeld;
    private bool fireRightHeld;
    private double heatTarget;
    private double heatTargetLow;
    private double gaugeStep;
    private double heatDecay;
    private double cookingTarget;
    private int activeMinigame;
    private int minigameMaterialCount;
    private int minigameDifficulty;
    private float remainingSeconds;
    private float timeLimit;
    private bool isFinishing;
    private readonly List<string> eventLog;
    private long eventLogStartTicks;
    private const int MaxEventLogEntries = 400;
    private ResampledTextureCache sound;
    private double lastFrameSeconds;
    internal const float GaugeTargetRatio = 0.8f;
    internal const float maxHeight = 20f;
    internal const float GaugeBarWidth = 8f;
    private float gaugeDelay;
    private float gaugeDuration;
    private float gaugeDelayElapsed;
    private int gaugeState;
    private float gaugeCharge;
    private float gaugeTime;
    private float gaugeHeld;
    private float gaugeCooldown;
    private int gaugePressCount;
    private bool wasGaugeHeld;
    private bool isGaugeActive;
    private bool inputBlocked;
    private string gaugeResultText;
    private Rectangle minigameBounds;
    private bool isJobDialogOpen;
    public const int EventYear = 2023;
    private double gaugeValue2;
    private double pressIntensity;
    private double smoothedTarget2;
    private double progressScore;
    private int progressLevel;
    private float stageProgress;
    private int stageCount;
    private bool hasStageBonus;
    private bool hasStageWarning;
    private int lastPressTick;
    private int lastBeatTick;
    private double maxSwing;
    private double minSwing;
    private double swingSpeed;
    private double decayRate;
    private const int GridDimension = 12;
    private readonly int[,] shuffledTiles;
    private readonly int[,] faceGrid;
    private readonly bool[,] isTilePlaced;
    private int initialMoves;
    private int pendingRow;
    private int pendingCol;
    private float cursorX;
    private float cursorY;
    private int flipBackRowA;
    private int flipBackColA;
    private int flipBackRowB;
    private int flipBackColB;
    private readonly int[,] previousFaceGrid;
    private readonly float[,] flipProgress;
    private readonly float[,] matchFlashTimers;
    private readonly float[,] mismatchShakeTimers;
    private float elapsedTime3;
    private int winRow;
    private int winCol;
    private bool isRunning;
    private long lastSyncTick;
    private float scrollOffset7;
    private TextureCache layers;
    private long lastTick;
    private readonly List<int> cardOrder;
    private readonly Dictionary<int, int> cardCache;
    private int moveCount;
    private long lastMoveTick;
    private int initialHints;
    private float previewX;
    private float previewY;
    private float previewScale;
    private uint previewColor;
    private bool hasPreview;
    private readonly Dictionary<(uint, int), Rectangle> windowRectCache;
    private const int RefineSlots = 3;
    private bool refineMode;
    private readonly List<long> materialIds;
    private long cooldownEnd;
    private int cooldownMs;
    private bool cooldownNotified;
    private Rectangle refineBounds;
    private long activeJobId;
    private const long NoJob = -1L;
    private long jobEndUnix;
    private readonly Dictionary<long, int> materialCounts;
    private long holdItemId;
    private float petTimer;
    private bool holdTriggered;
    private byte[,] noteLanes;
    private byte[,] laneMarks;
    private int scrollRow;
    private float scrollTimer;
    private float tickTimer;
    private int selectedColumn;
    private int pressState;
    private int targetScore;
    private int score;
    private float soundTimer;
    private float scrollInterval;
    private bool petMoving;
    private Vector2 windowOffset;
    private Rectangle mainBounds;
    private float lastRefreshTime;
    private string lastMessage;
    private float toastStart;
    private long petOwnerId;
    private long petBirthTime;
    private string nickname2;
    private string email;
    private string password;
    private string ownerName2;
    private string petName;
    private int petSpriteId;
    private int petLevel;
    private int petExp;
    private int petExpMax;
    private int petStage;
    private int hpCurrent2;
    private int hpMax2;
    private int petAttack;
    private int petDefense;
    private int petSpeed;
    private int petIntelligence;
    private int petCharm;
    private int happiness;
    private int petHunger;
    private int petCleanliness;
    private int fullness;
    private int fatigue;
    private int health;
    private int petMood;
    private bool isEgg;
    private bool petSick;
    private bool petSleeping;
    private bool isFollowing;
    private bool isAdult;
    private bool isBusy2;
    private bool isOwned;
    private int petCoins;
    private int petRank;
    private int petBattleCount;
    private string serverName;
    private int serverIndex;
    private bool isBagOpen;
    private Vector2 bagOffset;
    private Rectangle bagBounds;
    private int bagCapacity;
    /// <summary>
    /// Keyed by int, so at most one Item is stored per key; assigning to an existing key replaces
    /// it.
    /// </summary>
    private readonly Dictionary<int, Item> bagItems;
    private long selectedId2;
    private int selectedSlot;
    private bool hatchOpen;
    private Vector2 hatchWindowOffset;
    private Rectangle hatchBounds;
    private long hatchPrice;
    private int chosenSpecies;
    /// <summary>
    /// HashSet.Add returns false for an id already present, so each id counts once however often it
    /// is added.
    /// </summary>
    private readonly HashSet<long> equippedIds;
    private int contentHeight;
    private bool isDialogOpen2;
    private string importTitle;
    private string importName;
    private readonly Dictionary<string, int> countByKey;
    private bool settingsLoaded;
    private float settingsSaveAt;
    /// <summary>
    /// 30 seconds as a float.
    /// </summary>
    private const float SettingsSaveDelay = 30f;
    private const int TrackRetryCount = 3;
    private const int MaxLinkLength = 24;
    private bool isTracking;
    private float trackTimer;
    private bool isTyping;
    private bool isLinkEdit;
    private readonly TextEditor inputBuffer;
    private bool linkPending;
    private const int MaxChatHistory = 150;
    private const int ChatHistoryTrim = 40;
    private const float LinkCooldownSeconds = 2f;
    private const int MaxLinkRetries = 5;
    private readonly List<string> chatHistory;
    private readonly object chatHistoryLock;
    private float linkTimer;
    private bool linkSent;
    private bool linkFailed;
    private bool linkDone;
    public static Func<bool> IsForeground;
    private bool isInCutscene;
    private string authState;
    private const string gameAuthUrl = "https://chat.example/api/game-auth";
    private bool isMenuOpen2;
    private string serverUrl;
    private GameSession gameSession;
    private string authCode;
    private string deleteResultMessage;
    /// <summary>
    /// volatile, like refreshToken below, so a token written on another thread is seen by the next
    /// read without a lock.
    /// </summary>
    private volatile string sessionToken;
    private volatile string refreshToken;
    private CancellationTokenSource authCancelSource;
    private readonly TextEditor titleInput;
    private readonly TextEditor subtitleInput;
    private bool isPanelOpen2;
    private bool isDragging4;
    private bool titleEditing;
    private bool subtitleEditing;
    private string savedTitle;
    private bool titleSaved;
    private bool titleSaving;
    private string titleError;
    private readonly TextEditor tagInput;
    private bool isTagEdit;
    private readonly List<Rectangle> hitRects;
    private bool isAccountLinked;
    private bool linkDialogOpen;
    private bool linkDialogPending;
    private bool logoutRequested;
    private bool isFetching;
    private string fetchError;
    private int fetchAttempts;
    private float fetchTimer;
    private bool fetchDone;
    private int fetchVersion;
    private Texture2D profileTexture;
    private Config config;
    private F keyHook;
    /// <summary>
    /// ConcurrentQueue allows Enqueue and TryDequeue from different threads without an outside
    /// lock. pendingNotices below is the same kind of queue for string pairs.
    /// </summary>
    private readonly ConcurrentQueue<string> logQueue;
    private ILogger logger;
    private readonly ConcurrentQueue<(string, string)> pendingNotices;
    private ItemRenderer.RenderedItem hoveredEntity;
    private Vector2 hoverPosition;
    private float entityHoverTime;
    /// <summary>
    /// Static, so the grids are shared by every instance. Each value is a jagged array whose rows
    /// may have different lengths.
    /// </summary>
    private static Dictionary<string, string[][]> mapTileGrids;
    private const int MaxPathLength = 250;
    private const int MaxBuildingEntries = 50;
    private const int PathStepMs = 30;
    private const float PathSpeed = 0.5f;
    private const float PathArrivalDistance = 2f;
    private const int PathRetries = 5;
    private string scriptPath;
    private bool mapLoaded;
    private bool mapUnavailable;
    private readonly List<(int, int)> pathCells;
    private readonly List<(string, int, int)> buildingEntries;
    private TextureFileCache mapTextures;
    private string mapTitle;
    private Rectangle boundsRect;
    private bool isPanning;
    private Vector2 panStart;
    private Vector2 panOrigin;
    private Vector2 viewCenter;
    private Vector2 viewOffset;
    private bool isZooming;
    private bool zoomPending;
    private Vector2 zoomCenter;
    private float zoomScale;
    private float zoomedSize;
    private Rectangle viewBounds;
    private bool viewDirty;
    private float dragThreshold;
    private int filterMode;
    private bool showBadges;
    private bool badgesLoaded;
    private readonly List<MapStall> badges;
    private float badgeScroll;
    private long badgeUpdated;
    private bool isRegionEdit;
    private readonly TextEditor regionInput;
    private float listScroll;
    private Vector2? pendingFocus;
    private Vector2 focusPoint;
    private float focusTimer;
    private long dialogueId;
    private string currentLine;
    private string[][] dialogueLines;
    private float[] widths;
    private float[] heights;
    private long nextRefreshTick;
    private readonly List<(Vector2, int, string)> floatingLabels;
    private readonly List<(string, int, int, bool)> flashes;
    private long queueTicket;
    private bool inQueue;
    private bool queueReady;
    private float queueTimer;
    private bool queueNotified;
    private int queuePosition;
    private string queueLabel;
    private int queueBottom;
    private const float QueueFadeSeconds = 0.14f;
    private InputState activeSelector;
    private float modeTimer;
    private bool isExcelOpen;
    private string excelFileName;
    private Rectangle closeButtonBounds;
    private const string reportFileName = "분기실적_정리_v3.xlsx";
    private readonly List<string> suggestions;
    private bool isBusy3;
    private bool isCityEdit;
    private bool isSubmitting;
    private bool wantsReconnect;
    private string nicknameError;
    private readonly TextEditor cityInput;
    private bool isShopVisible;
    private bool hasPendingPurchase;
    private readonly List<NameShopRow> shopItems;
    private string equippedDecoration;
    private bool isLockedByAdmin;
    private bool isPurchasePending2;
    private int shortDays;
    private int longDays;
    private long decorationExpiresAt;
    private string purchaseError;
    private bool purchaseSucceeded;
    private long activePurchaseId;
    private float pulse;
    private Rectangle panelBounds;
    private TextRenderer profile;
    public static IWindowList WindowList;
    private string[] lines;
    private string currentText;
    private int lineIndex;
    private readonly List<UiState> chatLines2;
    private bool isQuestPanelOpen;
    private bool isQuestsDismissed;
    private bool questsLoaded;
    private bool isQuestHintReady;
    private bool isQuestHintSuppressed;
    private bool isConfirmingDismiss;
    private float questScrollOffset;
    private int nameTagBottom;
    private string joinCode = "";
    private float photoShownAt;
    private string hostName;
    private int barsBottom;
    private bool tutorialFinished;
    private int tutorialStep;
    private float stepElapsed;
    private float elapsedTime4;
    private bool stepDone;
    private const float TutorialStepSeconds = 10f;
    private const int TutorialSteps = 5;
    private bool isVisitActive;
    private readonly List<OutskirtsRow> bubbles;
    private long selectedVisitId;
    private float visitScrollOffset;
    private Vector2 panelOffset;
    private int layoutVersion;
    private readonly Dictionary<string, Vector2Pair> panelLayouts;
    private bool layoutEditing;
    private long holdStartTick;
    private bool isCopyDialogOpen;
    private bool isPanelOpen3;
    private const string copyrightNotice = "NOVAPLAY Original IP © LUMEN Corp.\nThis service is operated by NOVAPLAY under an official license.";
    private const float noticeFontSize = 11f;
    private const string homeUrl = "https://chat.example";
    private const string homeUrlEn = "https://chat.example/en";
    private readonly List<(Texture2D, string)> emoteIcons;
    private const float EmoteAlpha = 0.6f;
    private const float EmoteSeconds = 2f;
    private readonly Dictionary<string, float> panelScales;
    private readonly Dictionary<string, Rectangle> labelBounds;
    private readonly Dictionary<string, Rectangle> buttonBounds;
    private string helpText;
    private float resizeBaseZoom;
    private Vector2 resizeCenter;
    private float resizeStartDistance;
    private long pendingPurchaseRequest;
    private long purchaseStartedAt;
    private Action<bool> onSessionChanged;
    private bool resyncPending;
    private long chargeStartedAt;
    private long pendingMailRequest;
    private long mailSentAt;
    private bool mailResyncPending;
    private const long IdRange = 1000000L;
    private readonly Dictionary<long, BoundsInfo> itemCards;
    private const float CardSpacing = 30f;
    private readonly Dictionary<int, SpriteEntry> rooms;
    private int viewingId = -1;
    private Texture2D avatarTexture;
    private string ownerName3;
    private bool viewerFlagged;
    private bool viewerImageLoaded;
    private SpriteSheet lobby;
    private long viewerTime;
    private bool photoFrameMode;
    public static ISnapshotSource ActiveHouse;
    public static IBlobStore sharer;
    private float viewerZoom;
    private Vector2 cameraOffset;
    /// <summary>
    /// Viewer zoom runs from 1 at the low end to 5 at the high end.
    /// </summary>
    private const float MinViewerZoom = 1f;
    private const float MaxViewerZoom = 5f;
    private bool viewerDragging;
    private bool isDialogOpenFlag;
    private bool isDialogPending;
    private bool adsEnabled;
    private bool nightAdsEnabled;
    private string dialogHint;
    private float hintUntil;
    private bool adNotifyEnabled;
    private bool nightNotifyEnabled;
    internal const int MaxListingDays = 30;
    private const int MaxResellItems = 6;
    private bool isResellOpen;
    private readonly List<long> resellItems;
    private long pendingSaleId;
    private Rectangle resellBounds;
    private bool resellBlocked;
    private string inviteCode;
    private string roomTitle;
    private readonly List<RecordData> listings;
    private long selectedItemId3;
    private float listingScroll;
    private int PendingAction;
    private bool isAddPanelOpen;
    private string addItemDefId;
    private string addPrice;
    private string addDays;
    private string lobbyFooter = "";
    private string lobbyHeader = "";
    private readonly List<ItemDetail> catalogEntries;
    private long selectedCatalogId;
    private float scrollOffset8;
    private TextureCache currentStage;
    private long loadedId;
    private int characterId;
    private bool useAlternateBody;
    private readonly List<int> equippedSlots;
    private readonly Dictionary<int, int> activeLayers;
    private int queuedOrders;
    private long cycleDeadline;
    private int bodyIndex;
    private float previewOffsetX;
    private float previewOffsetY;
    private float previewScale2;
    private uint previewPartId;
    private bool hasResult;
    private readonly Dictionary<(uint, int), Rectangle> boundsCache;
    private bool colorMode;
    /// <summary>
    /// Each channel is a byte from 0 to 255. null is distinct from black (0, 0, 0).
    /// </summary>
    private (byte, byte, byte)? customColor;
    private (int, int) colorOffset;
    private string localeTag;
    private int preorderRank;
    private bool isPreorderFlagged;
    private const int serverPort = 52001;
    private const int maxRetries = 100;
    private long purchasingItemId;
    private bool pendingSubmit;
    private bool holdActive;
    private bool wasPointerDown2;
    private float holdStartTime;
    private bool isSearchOpen;
    private readonly List<SearchableItem> chatLog;
    private int totalListings;
    private bool isListingLoaded;
    private bool sortByPrice;
    private bool sortDescending;
    private float listScrollOffset3;
    private Rectangle panelBounds2;
    private const int ListingsPerPage = 20;
    private bool isFreeEdit;
    private string lastSearch;
    private string inputText2;
    private float searchDebounceTime;
    private readonly TextEditor freeInput;
    private bool isFreeEditPending;
    private int stallSlots;
    private int maxStallSlots;
    private readonly List<(long, long, int)> stallOffers;
    private long nextShopRefresh;
    private int pendingSlot;
    private bool isAwaitingPrice;
    private long currentAccountId;
    private long stallMaterials;
    private float stallTimer;
    private bool stallLoading;
    private float stallScroll;
    private float stallAnimation;
    private bool hasStall;
    private int pageIndex;
    private bool isFilterActive;
    private string activeFilter;
    private string playerRegion;
    private int slotCount;
    private readonly Dictionary<int, Item> plotsById;
    private int selectedPlot = -1;
    private Rectangle panelBounds3;
    private Rectangle lastClip;
    private long lastKeyTick;
    private TextEditor lastField;
    private int lastCaret;
    private bool isBuyerPickerOpen;
    private long transferTax;
    private int selectedBuyerId;
    private float listScroll2;
    private Vector2 buyerWindowOffset;
    private bool buyerPickerPending;
    private bool isOverUi;
    private bool wasOverUi;
    public static Func<bool> BlockCheck;
    public static float EdgeWidth;
    private double elapsedSeconds;
    private Texture2D glowTexture2;
    private Texture2D beamTexture;
    private const int GlowSize = 64;
    private const int NoiseSize = 256;
    private const int BeamLength = 128;
    private const float BeamCenter = 31f;
    private const double FlashFrequency = 9d;
    private const double FlashDuration = 3.5;
    private int mode;
    private int intensityPercent;
    private bool easeDensity;
    private float targetDensity;
    private float currentDensity;
    private FloatBlock[] particles2;
    private int particleCount;
    private int baseParticleCount;
    private int appliedEffect;
    private int appliedIntensity;
    private readonly Random random2;
    private float flashAmount;
    private float gustStrength;
    private float orbX;
    private float orbY;
    private float orbVelX;
    private float orbVelY;
    private float orbLife;
    private float fadeAmount;
    private float shakeStrength;
    private float shakeX;
    private float shakeY;
    private float previousPointerX;
    private float previousPointerY;
    private bool hasPreviousPointer;
    private float frameAccumulator;
    /// <summary>
    /// 0.016666668f is the float nearest to 1/60, one sixtieth of a second.
    /// </summary>
    private const float FixedTimeStep = 0.016666668f;
    private int screenWidth;
    private int screenHeight;
    private int rawViewHeight;
    private float cameraOffsetX;
    private float cameraOffsetY;
    private float cameraZoom;
    private float pixelScale;
    private float previousZoom;
    private Texture2D glowTexture3;
    private const int AudioBandCount = 64;
    private const float AudioFrameRate = 30f;
    private const int AudioSmoothing = 5;
    private readonly float[] audioLevels;
    /// <summary>
    /// Equals the length of particles3, which the constructor allocates with 900 entries.
    /// </summary>
    private const int MaxParticles = 900;
    private readonly QuadPoints[] particles3;
    private int overrideCount;
    private float burstAccumulator;
    private float flashLevel;
    private float hazeLevel;
    private const float FlashDecay = 3f;
    private const float HazeDecay = 0.5f;
    private const float HazeMax = 0.55f;

    /// <summary>
    /// Windows user32 imports. P/Invoke binds the DLL on first call, not when the class loads.
    /// GetDpiForSystem returns the system DPI, where 96 corresponds to 100% scaling.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDpiForSystem")]
    private static extern uint GetDpiForSystem();

    /// <summary>
    /// Returns the handle of the current foreground window, or zero when there is none.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// Returns the id of the thread that created the window and writes the owning process id to
    /// processId. That id can be compared with the current process id.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);
}

/// <summary>
/// Holds the program entry point, which fills MainGame's static hooks before any MainGame exists.
/// </summary>
internal static class Start
{
    /// <summary>
    /// A private, parameterless Main is a valid C# entry point. Its steps run in order: resolver,
    /// services, then the game.
    /// </summary>
    private static void Main()
    {
        // Runs first, before any MainGame code, so native library lookups made later go through
        // the installed resolver.
        NativeResolver.Install();
        MainGame.MuteSource = new MacInterop.VoiceSession();
        // The photo picker and saver are assigned only on macOS. On other platforms these statics
        // keep their previous value, null unless other code sets them.
        if (OperatingSystem.IsMacOS()) { MainGame.ActiveHouse = new MacInterop.PhotoPicker(); MainGame.sharer = new MacInterop.PhotoSaver(); }
        // using var disposes the game, and with it MonoGame's graphics resources, when Main
        // returns.
        using var game = new MainGame();
        // Run blocks until the game loop exits, so the dispose on the line above happens only
        // after the game has closed.
        game.Run();
    }
}
