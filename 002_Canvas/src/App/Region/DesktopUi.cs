/*
 * Immediate-mode UI drawn through a SpriteBatch. Each frame the caller passes input to BeginFrame,
 * then calls widget methods that draw and also return whether they were clicked, changed or
 * scrolled; no widget objects are kept. All widgets share per-frame pointer state and a single
 * active drag id, and a release consumed by one control is hidden from the controls drawn after
 * it. Rounded shapes come from a nine-slice texture or from cached generated gradients. Clipped
 * widgets end and restart the batch around a scissor rectangle.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace App.Region;

/// <summary>
/// 즉시 모드(Immediate mode) 방식의 UI 지오메트리 빌더.
/// 모든 좌표·크기는 기기 스케일에 맞게 Sc() 함수로 변환해서 그린다.
/// </summary>
public partial class DesktopUi
{
    /// <summary>
    /// Graphics handles start null and are set by BeginFrame or BindGraphics, so every drawing
    /// method assumes one of those ran first on this instance.
    /// </summary>
    private SpriteBatch _sb = null!;
    private GraphicsDevice _gd = null!;
    private Texture2D _pixel = null!;
    private FontSystem _font = null!;
    /// <summary>
    /// Multiplier applied to every size through Sc and Font; BeginFrame, BindGraphics and
    /// MultiplyScale floor it at 0.5, so Sc(10) at scale 1.25 gives 12 px.
    /// </summary>
    private float _fontScale = 1f;
    /// <summary>
    /// Optional camera matrix passed to batches started by BeginClip, EndClip and BeginBatch;
    /// BeginFrame and BindGraphics reset it to null, and DrawBackdrop draws nothing while it is
    /// set.
    /// </summary>
    private Matrix? _transform;

    // 9분할 둥근 모서리 텍스처
    private Texture2D? _roundedTex;
    /// <summary>
    /// Width in texels of each corner slice of _roundedTex; RoundRect stretches those slices to the
    /// requested radius.
    /// </summary>
    private int _roundedCorner;
    // 끝이 둥근 선분용 1×4 텍스처
    private Texture2D? _capTex;

    /// <summary>
    /// Rasterizer state shared by every scissored batch; the scissor rectangle itself is set on the
    /// device just before each Begin.
    /// </summary>
    private readonly RasterizerState _scissor = new() { ScissorTestEnable = true };

    // 라운드 그라데이션 텍스처 캐시 — 프레임당 새 텍스처를 만들지 않도록 치수·색으로 키를 잡아 재사용한다.
    private readonly Dictionary<RoundedGradientKey, Texture2D> _rgCache = new();
    /// <summary>
    /// Last-use stamp per gradient key, taken from _rgTick; EvictRoundGradients sorts on it to drop
    /// the least recently drawn textures first.
    /// </summary>
    private readonly Dictionary<RoundedGradientKey, long> _rgLastUse = new();
    private long _rgTick;
    /// <summary>
    /// Running estimate of cached gradient memory at 4 bytes per pixel, added when a texture is
    /// created and subtracted when it is evicted; a 200×40 gradient counts 32,000 bytes.
    /// </summary>
    private long _rgBytes;
    /// <summary>
    /// Eviction runs only when the entry count or the byte total exceeds its limit.
    /// </summary>
    private const int RgMaxEntries = 256;
    private const long RgMaxBytes = 32L * 1024 * 1024;

    /// <summary>
    /// The key covers size, clamped radius, both colors as packed values and sheen, so a change in
    /// any of them produces a new texture rather than a reuse.
    /// </summary>
    private readonly record struct RoundedGradientKey(int W, int H, int Radius, uint Top, uint Bottom, byte Sheen);

    private Texture2D? _glowTex;
    /// <summary>
    /// Eased scroll target per CardGrid id, kept across frames so wheel scrolling can glide toward
    /// it.
    /// </summary>
    private readonly Dictionary<int, float> _gridScrollTargets = new();

    // 입력 상태
    private Vector2 _mousePos;
    /// <summary>
    /// Where the current or last press began. ConsumeRelease, BlockInputUnder and BeginClip move it
    /// far off-screen so later hit tests fail.
    /// </summary>
    private Vector2 _pressPos;
    private bool _mouseDown;
    private bool _mouseReleased;
    private bool _mousePressed;
    private bool _prevMouseDown;
    /// <summary>
    /// Wheel delta for this frame; the widgets treat 120 as one notch.
    /// </summary>
    private int _scrollDelta;
    /// <summary>
    /// Id of the widget that owns the current drag, or -1. ListBox, ScrollArea, CardGrid,
    /// DragHandle, Slider and ColorPicker all share it, so their ids must differ from each other.
    /// BeginFrame clears it once the button is up and no release is pending.
    /// </summary>
    private int _activeDragId = -1;
    private float _dragStartY;
    private float _dragStartScroll;
    private Vector2 _dragStartMouse;
    private Vector2 _dragStartPos;
    /// <summary>
    /// Threshold in unscaled pixels, multiplied by _fontScale; at scale 1.5 the pointer must move
    /// more than 12 px from the press point before _dragging turns on.
    /// </summary>
    private const float DragThreshold = 8f;
    /// <summary>
    /// Once set during a press it stays set until the next press, so a release after any long move
    /// is not a click even if the pointer came back.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Slider whose press is waiting for the first clear movement to choose between a horizontal
    /// drag and giving up on a vertical one; -1 when none.
    /// </summary>
    private int _sliderPendingId = -1;
    private bool _sliderAxisDecided;

    /// <summary>
    /// Rebuilt every frame: BeginFrame clears it and any widget under the pointer sets it, so the
    /// caller can read it after drawing to pick the cursor.
    /// </summary>
    public bool HandCursorActive;

    // 누른 컨트롤이 다음 프레임에도 같은 자리에 있는지 확인하기 위한 기록
    private Rectangle _hitRect;
    /// <summary>
    /// Hit record carried over from the previous frame and compared in IsStablePressTarget.
    /// </summary>
    private Rectangle _prevHitRect;
    private int _hitIndex = -1;
    private int _prevHitIndex = -1;
    /// <summary>
    /// Counts IsStablePressTarget calls this frame, which gives each pressable control an index in
    /// draw order.
    /// </summary>
    private int _hitCounter;
    private Vector2 _lastPressPos;
    /// <summary>
    /// Starts at (-1,-1) so the first frame always sees a changed press position.
    /// </summary>
    private Vector2 _prevPressPos = new(-1f, -1f);

    private Vector2 _savedMousePos;
    private Vector2 _savedPressPos;
    /// <summary>
    /// True between BlockInputUnder and RestoreInput; _savedMousePos and _savedPressPos hold the
    /// real pointer positions in the meantime.
    /// </summary>
    private bool _inputBlocked;

    // 패널 캡처 (크기 조절 손잡이)
    private bool _panelCaptureActive;
    /// <summary>
    /// First panel rectangle recorded between BeginPanelCapture and EndPanelCapture; later panels
    /// are ignored.
    /// </summary>
    private Rectangle? _capturedPanel;
    private int _gripSize;
    private int _gripMargin;
    private bool _gripActive;

    // 패널 뒤 배경 텍스처
    private Texture2D? _backdropTex;
    private Rectangle _backdropRect;
    /// <summary>
    /// Tint level for the backdrop blit. It is reset to 1 each frame and multiplied down by each
    /// DimScreen call.
    /// </summary>
    private float _backdropBrightness = 1f;

    // 키 입력으로 버튼을 누르는 상태
    private bool _keyActivateRequested;
    private bool _keyActivateCapturing;
    private (Rectangle Rect, string Label)? _keyActivateCandidate;
    private (Rectangle Rect, string Label)? _keyActivateTarget;

    /// <summary>
    /// Start tick per pulse id, set by StartPulse and removed by DrawPulse once PulseDurationMs has
    /// passed.
    /// </summary>
    private readonly Dictionary<int, long> _pulseStarts = new();
    private const float PulseDurationMs = 550f;

    private Texture2D? _softCircleTex;
    /// <summary>
    /// Pointer positions saved by BeginClip and restored by EndClip, with the innermost clip on
    /// top.
    /// </summary>
    private readonly Stack<(Vector2, Vector2)> _clipStack = new();

    // 색상 선택기 텍스처
    private Texture2D? _hueStripTex;
    private Texture2D? _saturationTex;
    private Texture2D? _valueTex;
    /// <summary>
    /// Sizes of the generated color picker textures; the gradient loops divide by 63 so the last of
    /// the 64 texels reaches full strength.
    /// </summary>
    private const int HueStripSize = 256;
    private const int SvGradientSize = 64;

    public static readonly Color AccentOrange = new(0xFF, 0x8C, 0x42);
    public static readonly Color AccentHover = new(0xFF, 0xB3, 0x66);
    public static readonly Color TextDim = new(0xD4, 0xA5, 0x74);
    public static readonly Color HighlightLine = AccentOrange;
    public static readonly Color Positive = new(0x74, 0x96, 0xDA);
    public static readonly Color TextLight = new(0xDE, 0xEE, 0xF6);

    public DesktopUi()
    {
    }

    public bool IsDragging => _dragging;
    public float FontScale() => _fontScale;
    public Vector2 MousePos => _mousePos;
    public bool MouseReleased => _mouseReleased;
    public bool MouseDown => _mouseDown;
    /// <summary>
    /// Set by DrawPanel and cleared by each BeginFrame.
    /// </summary>
    public bool PanelDrawn { get; private set; }
    /// <summary>
    /// False until graphics are bound, because _font starts out null.
    /// </summary>
    public bool HasFont => _font != null;
    public (Texture2D? Texture, Rectangle Rect) Backdrop => (_backdropTex, _backdropRect);

    public void BeginFrame(SpriteBatch spriteBatch, GraphicsDevice gd, Texture2D pixel, FontSystem fontSystem, float scale,
        Vector2 mousePos, Vector2 pressPos, bool mouseDown, bool mouseReleased, int scrollDelta)
    {
        // BeginFrame must run before any widget. Its order matters: the press edge is detected
        // against the previous frame's button state, and the drag, slider and active-drag flags
        // reset only on a new press or when the button is up with no release pending.
        _sb = spriteBatch;
        _gd = gd;
        _pixel = pixel;
        _font = fontSystem;
        // A scale below 0.5 is raised to 0.5, so a zero or negative scale still yields usable
        // sizes.
        _fontScale = MathF.Max(0.5f, scale);
        _transform = null;
        _mousePos = mousePos;
        _pressPos = pressPos;
        _mouseDown = mouseDown;
        _mouseReleased = mouseReleased;
        _scrollDelta = scrollDelta;
        _inputBlocked = false;
        PanelDrawn = false;
        _backdropBrightness = 1f;
        // RequestKeyActivate sets the request. The next BeginFrame turns it into capturing, and
        // buttons drawn in that frame record a candidate. The frame after that promotes the
        // candidate to the target that MatchKeyActivate answers. Reading _keyActivateCapturing
        // before it is overwritten is what carries the candidate over.
        _keyActivateTarget = _keyActivateCapturing ? _keyActivateCandidate : null;
        _keyActivateCandidate = null;
        _keyActivateCapturing = _keyActivateRequested;
        _keyActivateRequested = false;
        // 푸시/팝 짝이 맞지 않은 채 프레임이 끝나도 다음 프레임에 남지 않도록 초기화한다.
        _clipStack.Clear();
        // Press edge: true only on the first frame the button is down. PressedIn and the widgets
        // that start drags test it.
        _mousePressed = mouseDown && !_prevMouseDown;
        _prevMouseDown = mouseDown;
        if (_mousePressed)
        {
            _dragging = false;
            _sliderPendingId = -1;
            _sliderAxisDecided = false;
        }
        // At scale 1, a press at (100,100) with the pointer at (106,106) is 8.49 px away, past 8,
        // so _dragging is set. The test also runs on the release frame, so a fast flick that ends
        // far away still counts as a drag.
        if ((mouseDown || mouseReleased) && Vector2.Distance(mousePos, _pressPos) > DragThreshold * _fontScale)
            _dragging = true;
        if (!mouseDown && !mouseReleased)
        {
            _sliderPendingId = -1;
            _sliderAxisDecided = false;
            _activeDragId = -1;
        }
        HandCursorActive = false;
        // Moving the hit record into the prev fields before clearing it lets IsStablePressTarget
        // compare this frame's controls with whatever held the press last frame.
        _prevHitRect = _hitRect;
        _prevHitIndex = _hitIndex;
        _prevPressPos = _lastPressPos;
        _hitRect = Rectangle.Empty;
        _hitIndex = -1;
        _hitCounter = 0;
        _lastPressPos = pressPos;
    }

    public bool IsStablePressTarget(Rectangle r)
    {
        // Each call gives the control the next draw-order index and remembers it as the hit if it
        // contains the press point. It answers yes on a new press, when last frame recorded no
        // hit, when the index matches last frame's hit, or when the rectangle is within a
        // tolerance of last frame's hit rectangle. Otherwise it answers no.
        int index = _hitCounter++;
        // The last control drawn that contains the press wins the hit record, because later calls
        // overwrite it.
        if (Contains(r, _pressPos))
        {
            _hitRect = r;
            _hitIndex = index;
        }
        if (_prevPressPos != _lastPressPos || _prevHitIndex < 0)
            return true;
        if (index == _prevHitIndex)
            return true;
        // The tolerance is at least 4 px and grows with scale. Sc(4) at scale 2 gives 8, so each
        // edge and size may differ by up to 8 px from last frame's hit.
        int tolerance = Math.Max(4, Sc(4f));
        return Math.Abs(r.X - _prevHitRect.X) <= tolerance
            && Math.Abs(r.Y - _prevHitRect.Y) <= tolerance
            && Math.Abs(r.Width - _prevHitRect.Width) <= tolerance
            && Math.Abs(r.Height - _prevHitRect.Height) <= tolerance;
    }

    public void BlockInputUnder(Rectangle r)
    {
        // While either the pointer or the press lies in r, controls hit-tested after this call
        // cannot see the pointer, because both positions move far off-screen. The real values are
        // saved only once, so a second call before RestoreInput does not overwrite them.
        if (_inputBlocked || (!Contains(r, _mousePos) && !Contains(r, _pressPos))) return;
        _savedMousePos = _mousePos;
        _savedPressPos = _pressPos;
        _inputBlocked = true;
        _mousePos = _pressPos = new Vector2(-100000f, -100000f);
    }

    public void RestoreInput()
    {
        // Does nothing without a preceding block. BeginFrame also clears the blocked flag, and the
        // next frame's input replaces the positions anyway.
        if (!_inputBlocked) return;
        _mousePos = _savedMousePos;
        _pressPos = _savedPressPos;
        _inputBlocked = false;
    }

    public void BindGraphics(SpriteBatch spriteBatch, GraphicsDevice gd, Texture2D pixel, FontSystem fontSystem, float scale)
    {
        // Rebinds graphics and scale like BeginFrame but leaves input and per-frame state alone,
        // so the drawing helpers work without starting a new input frame.
        _sb = spriteBatch;
        _gd = gd;
        _pixel = pixel;
        _font = fontSystem;
        _fontScale = MathF.Max(0.5f, scale);
        _transform = null;
    }

    private bool ConsumeIf(bool clicked)
    {
        // The release is consumed only when the control reports a click, so one release fires at
        // most one control; controls drawn later see no release and a press point off-screen.
        if (clicked) ConsumeRelease();
        return clicked;
    }

    public void ConsumeRelease()
    {
        // After this, every pressedInside test fails for the rest of the frame, because _pressPos
        // lies far outside any rectangle.
        _mouseReleased = false;
        _pressPos = new Vector2(-99999f, -99999f);
    }

    public void SetRoundedTexture(Texture2D tex, int cornerSize)
    {
        // RoundRect reads the texture's width as its size on both axes and cornerSize as the texel
        // width of each corner slice. Until this is called, RoundRect falls back to a plain fill.
        _roundedTex = tex;
        _roundedCorner = cornerSize;
    }

    public int Sc(float v)
    {
        // Scales a design length and truncates it, never returning less than 1: Sc(0.5f) at scale
        // 1 is 1, and Sc(9f) at scale 1.5 is 13.
        return Math.Max(1, (int)(v * _fontScale));
    }

    /// <summary>
    /// 월드 카메라 변환을 설정한다. null이면 변환 없음.
    /// </summary>
    public void SetTransform(Matrix? transform)
    {
        // Stays in effect until it is changed again or BeginFrame or BindGraphics resets it.
        _transform = transform;
    }

    /// <summary>
    /// Sizes are truncated after scaling and floored at min (10 by default), so Font(8f) at scale 1
    /// requests size 10.
    /// </summary>
    private SpriteFontBase Font(float size, int min = 10) =>
        _font.GetFont((float)Math.Max(min, (int)(size * _fontScale)));

    // ------------------------------------------------------------------
    // 기본 도형
    // ------------------------------------------------------------------

    public void Fill(Rectangle r, Color c)
    {
        _sb.Draw(_pixel, r, c);
    }

    // ------------------------------------------------------------------
    // 체크 표시
    // ------------------------------------------------------------------

    public void DrawCheckBadge(Rectangle r)
    {
        // A square r gives a cyan circle, since the radius is half the width and RoundRect clamps
        // it. The dark check's stroke is 18% of the width, at least 2 px.
        RoundRect(r, Cyan(230), r.Width / 2);
        DrawCheck(r, new Color(12, 22, 30), MathF.Max(2f, r.Width * 0.18f));
    }

    public void DrawCheck(Rectangle r, Color c, float t)
    {
        // Check vertices as fractions of r: from the left arm down to (0.44,0.72), then up to the
        // top-right point, drawn as two square-ended Line strokes.
        Vector2 p1 = new(r.X + r.Width * 0.24f, r.Y + r.Height * 0.52f);
        Vector2 p2 = new(r.X + r.Width * 0.44f, r.Y + r.Height * 0.72f);
        Vector2 p3 = new(r.X + r.Width * 0.78f, r.Y + r.Height * 0.28f);
        Line(p1, p2, t, c);
        Line(p2, p3, t, c);
    }

    public void Line(Vector2 from, Vector2 to, float thickness, Color c)
    {
        // Stretches the 1×1 pixel to len by thickness and rotates it; origin (0,0.5) centers the
        // stroke on the from–to axis. Segments shorter than 0.01 are skipped because they have no
        // direction.
        Vector2 d = to - from;
        float len = d.Length();
        if (len <= 0.01f) return;

        _sb.Draw(_pixel, from, null, c, MathF.Atan2(d.Y, d.X), new Vector2(0f, 0.5f), new Vector2(len, MathF.Max(1f, thickness)), SpriteEffects.None, 0f);
    }

    /// <summary>끝이 둥근 (캡) 두꺼운 선분. Line() 은 사각 막대라 꺾이는 곳에 돌출부가 생긴다.</summary>
    private void RoundLine(Vector2 from, Vector2 to, float thickness, Color c)
    {
        Vector2 d = to - from;
        float len = d.Length();
        if (len <= 0.01f) return;

        // The 1×4 strip is made lazily and again after disposal. Under SpriteBatch's default
        // linear sampling, its transparent first and last texels soften the stroke's long edges.
        if (_capTex == null || _capTex.IsDisposed)
        {
            _capTex = new Texture2D(_gd, 1, 4);
            _capTex.SetData(new[] { Color.Transparent, Color.White, Color.White, Color.Transparent });
        }
        Vector2 dir = d / len;
        // Each end is pushed out by half the thickness so consecutive segments overlap at joints.
        // The strip is scaled to twice the thickness, so each texel row covers half the thickness
        // and the two opaque middle rows cover exactly the thickness. With thickness 4 the start
        // moves 2 px back, the length becomes len+4 and each row is 2 px tall.
        float cap = thickness * 0.5f;
        float stripH = MathF.Max(2f, thickness * 2f);
        _sb.Draw(_capTex, from - dir * cap, null, c, MathF.Atan2(d.Y, d.X),
                 new Vector2(0f, 2f), new Vector2(len + cap * 2f, stripH / 4f), SpriteEffects.None, 0f);
    }

    // ------------------------------------------------------------------
    // 둥근 모서리 사각형 (텍스처 9분할)
    // ------------------------------------------------------------------

    public void RoundRect(Rectangle r, Color c, int radius)
    {
        // Empty rectangles draw nothing. Without a nine-slice texture the shape degrades to a
        // square fill.
        if (r.Width <= 0 || r.Height <= 0) return;

        if (_roundedTex == null)
        { Fill(r, c); return; }

        // The radius is clamped to the range from 1 to half the shorter side; a 100×30 rectangle
        // asked for radius 20 uses 15.
        int maxRadius = Math.Max(1, Math.Min(r.Width, r.Height) / 2);
        radius = Math.Clamp(radius, 1, maxRadius);

        Texture2D tex = _roundedTex;
        int texSize = tex.Width;
        int corner = _roundedCorner;
        // Texture corners of corner texels are drawn at cr×cr, edges stretch along one axis and
        // the body along both. A 64-texel texture with corner 16 has a 32-texel middle. For a
        // 100×40 rectangle at radius 8: corners 8×8, top and bottom edges 84×8, sides 8×24, body
        // 84×24.
        int mid = texSize - corner * 2;
        int cr = radius;
        int left = r.X, top = r.Y, right = r.Right, bottom = r.Bottom;
        int innerLeft = left + cr, innerTop = top + cr;
        int innerRight = right - cr, innerBottom = bottom - cr;
        // 코너
        Slice(0, 0, corner, corner, left, top, cr, cr);
        Slice(texSize - corner, 0, corner, corner, innerRight, top, cr, cr);
        Slice(0, texSize - corner, corner, corner, left, innerBottom, cr, cr);
        Slice(texSize - corner, texSize - corner, corner, corner, innerRight, innerBottom, cr, cr);
        // 가장자리
        Slice(corner, 0, mid, corner, innerLeft, top, innerRight - innerLeft, cr);
        Slice(corner, texSize - corner, mid, corner, innerLeft, innerBottom, innerRight - innerLeft, cr);
        Slice(0, corner, corner, mid, left, innerTop, cr, innerBottom - innerTop);
        Slice(texSize - corner, corner, corner, mid, innerRight, innerTop, cr, innerBottom - innerTop);
        // 몸체
        Slice(corner, corner, mid, mid, innerLeft, innerTop, innerRight - innerLeft, innerBottom - innerTop);

        void Slice(int sx, int sy, int sw, int sh, int dx, int dy, int dw, int dh)
        {
            // Skips zero or negative destination sizes, which occur when the radius takes up a
            // whole side.
            if (dw > 0 && dh > 0)
                _sb.Draw(tex, new Rectangle(dx, dy, dw, dh), new Rectangle(sx, sy, sw, sh), c);
        }
    }

    /// <summary>
    /// SDF 기반 라운드 그라데이션. 텍스처는 치수·색상 단위로 캐시해 재사용한다.
    /// </summary>
    public void RoundGradient(Rectangle r, Color top, Color bottom, int radius, byte sheen = 0)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        radius = Math.Clamp(radius, 1, Math.Max(1, Math.Min(r.Width, r.Height) / 2));

        // The key uses the clamped radius, so requests that differ only above the clamp share one
        // texture.
        var key = new RoundedGradientKey(r.Width, r.Height, radius, top.PackedValue, bottom.PackedValue, sheen);
        if (!_rgCache.TryGetValue(key, out Texture2D? tex))
        {
            tex = MakeRoundGradientTexture(r.Width, r.Height, radius, top, bottom, sheen);
            _rgCache[key] = tex;
            // Bytes are counted only for new textures. Nothing here evicts, so EvictRoundGradients
            // must be called to bring the cache back within its limits.
            _rgBytes += (long)r.Width * r.Height * 4;
        }
        // Every draw, hit or miss, gets a fresh stamp, so recently drawn textures sort last for
        // eviction.
        _rgLastUse[key] = ++_rgTick;
        // The texture already holds premultiplied colors at exactly r's size, so it is drawn one
        // texel per pixel with a white tint.
        _sb.Draw(tex, r, Color.White);
    }

    /// <summary>캐시 용량을 넘으면 오래 안 쓴 텍스처부터 치운다.</summary>
    public void EvictRoundGradients()
    {
        // Returns at once when both the entry count (256) and the byte total (32 MiB) are within
        // limits. Otherwise it sorts keys oldest-use first and disposes textures until both limits
        // hold; 300 entries under the byte limit lose the 44 least recently drawn.
        if (_rgCache.Count <= RgMaxEntries && _rgBytes <= RgMaxBytes) return;
        var keys = new List<RoundedGradientKey>(_rgCache.Keys);
        keys.Sort((a, b) => _rgLastUse[a].CompareTo(_rgLastUse[b]));
        foreach (RoundedGradientKey k in keys)
        {
            if (_rgCache.Count <= RgMaxEntries && _rgBytes <= RgMaxBytes) return;
            _rgCache[k].Dispose();
            _rgCache.Remove(k);
            _rgLastUse.Remove(k);
            _rgBytes -= (long)k.W * k.H * 4;
        }
    }

    private Texture2D MakeRoundGradientTexture(int w, int h, int r, Color top, Color bottom, byte sheen)
    {
        // Each row's color is a smoothstepped blend from top to bottom, optionally brightened by a
        // sheen band. Each pixel is then multiplied by a one-pixel anti-aliased coverage taken
        // from its signed distance to the rounded box.
        var pixels = new Color[w * h];
        float cx = w * 0.5f, cy = h * 0.5f;
        // hx and hy are the half-extents of the straight-edged inner box the radius wraps around;
        // the 0.01 floor keeps them positive when the radius equals half a side.
        float hx = Math.Max(0.01f, cx - r), hy = Math.Max(0.01f, cy - r);
        for (int y = 0; y < h; y++)
        {
            // Smoothstep of the row fraction: row 0 is pure top, the last row pure bottom and ty
            // 0.5 an even mix, with gentler change near both ends than a linear ramp.
            float ty = h <= 1 ? 0f : y / (float)(h - 1);
            float smooth = ty * ty * (3f - 2f * ty);
            Color baseColor = Lerp(top, bottom, smooth);
            if (sheen > 0)
            {
                // The sheen band peaks at 16% of the height and falls linearly to zero 22% away,
                // so rows outside roughly 0–38% are unchanged. Brightening moves RGB toward the
                // alpha value, which is white in premultiplied form, by band × sheen / 255.
                float band = MathF.Max(0f, 1f - MathF.Abs(ty - 0.16f) / 0.22f);
                baseColor = Brighten(baseColor, new Color(baseColor.A, baseColor.A, baseColor.A, baseColor.A), band * sheen / 255f);
            }
            for (int x = 0; x < w; x++)
            {
                float dx = MathF.Abs(x + 0.5f - cx) - hx;
                float dy = MathF.Abs(y + 0.5f - cy) - hy;
                float outside = MathF.Max(dx, 0f), bottomOutside = MathF.Max(dy, 0f);
                // Rounded-box signed distance, positive outside and negative inside. For 40×20 at
                // radius 5: hx 15, hy 5; pixel (0,0) has dx = dy = 4.5, distance 6.36 − 5 = 1.36
                // and coverage clamp(0.5 − 1.36) = 0, so it is transparent. Interior pixels have
                // negative distance and coverage 1.
                float dist = MathF.Sqrt(outside * outside + bottomOutside * bottomOutside)
                    + MathF.Min(MathF.Max(dx, dy), 0f) - r;
                float edge = Math.Clamp(0.5f - dist, 0f, 1f);
                // Multiplying all four channels by coverage keeps the result premultiplied,
                // matching SpriteBatch's default alpha blending.
                pixels[y * w + x] = Multiply(baseColor, edge);
            }
        }
        Texture2D tex = new(_gd, w, h);
        tex.SetData(pixels);
        return tex;
    }

    private static Color Lerp(Color a, Color b, float t)
    {
        // Blends each channel with t clamped to 0..1 and truncates to bytes; blending 0 to 255 at
        // t 0.5 gives 127.
        t = Math.Clamp(t, 0f, 1f);
        return new Color((byte)(a.R + (b.R - a.R) * t),
                         (byte)(a.G + (b.G - a.G) * t),
                         (byte)(a.B + (b.B - a.B) * t),
                         (byte)(a.A + (b.A - a.A) * t));
    }

    private static Color Brighten(Color a, Color b, float t)
    {
        // Blends RGB only and keeps a's alpha, so a brightened premultiplied color keeps its
        // coverage.
        t = Math.Clamp(t, 0f, 1f);
        return new Color((byte)(a.R + (b.R - a.R) * t),
                         (byte)(a.G + (b.G - a.G) * t),
                         (byte)(a.B + (b.B - a.B) * t),
                         a.A);
    }

    private static Color Multiply(Color a, float t)
    {
        // Scales every channel, which keeps premultiplied colors consistent; t is clamped so
        // coverage above 1 cannot overflow a byte.
        t = Math.Clamp(t, 0f, 1f);
        return new Color((byte)(a.R * t), (byte)(a.G * t), (byte)(a.B * t), (byte)(a.A * t));
    }

    public void DimScreen(Viewport vp, byte alpha = 150)
    {
        // Covers the viewport with translucent black and scales backdrop brightness by the same
        // amount; alpha 150 leaves 41%, so the next backdrop is tinted at level 105. Registering
        // the viewport as a press target records a press anywhere as a hit, unless a control drawn
        // later also contains the press.
        Fill(new Rectangle(0, 0, vp.Width, vp.Height), new Color((byte)0, (byte)0, (byte)0, alpha));
        _backdropBrightness *= 1f - alpha / 255f;
        HandCursorActive = true;
        IsStablePressTarget(new Rectangle(0, 0, vp.Width, vp.Height));
    }

    public float MultiplyScale(float f)
    {
        // Multiplies the current scale, floored at 0.5, and returns the old value so the caller
        // can restore it with SetScale; SetScale assigns directly, without that floor.
        float old = _fontScale;
        _fontScale = MathF.Max(0.5f, _fontScale * f);
        return old;
    }

    /// <summary>폰트 스케일을 절대값으로 설정한다.</summary>
    public void SetScale(float f) => _fontScale = f;

    public void BeginPanelCapture(int gripSize = 0, int gripMargin = 0, bool gripActive = false)
    {
        // The first panel passed to CapturePanel after this is recorded and, when gripSize is
        // positive, gets a resize grip. EndPanelCapture closes the window and returns the
        // rectangle, or null if no panel was drawn.
        _panelCaptureActive = true;
        _capturedPanel = null;
        _gripSize = gripSize;
        _gripMargin = gripMargin;
        _gripActive = gripActive;
    }

    /// <summary>
    /// The grip square of _gripSize sits _gripMargin in from the right and bottom edges; a panel
    /// with right 500 and bottom 400, size 16 and margin 4 gives (480,380,16,16).
    /// </summary>
    public Rectangle GetResizeGripRect(Rectangle r) =>
        new(r.Right - _gripSize - _gripMargin, r.Bottom - _gripSize - _gripMargin, _gripSize, _gripSize);

    public void CapturePanel(Rectangle r)
    {
        // Outside a capture window, or once a panel is captured, further calls do nothing, so only
        // the first panel of the window carries the grip.
        if (!_panelCaptureActive || _capturedPanel.HasValue) return;
        _capturedPanel = r;
        if (_gripSize > 0) DrawResizeGrip(GetResizeGripRect(r), _gripActive);
    }

    public Rectangle? EndPanelCapture()
    {
        _panelCaptureActive = false;
        return _capturedPanel;
    }

    public bool PressedIn(Rectangle r)
    {
        // True only on the frame the button goes down with the pointer inside; unlike widget
        // clicks it ignores release, drag and stability.
        return _mousePressed && Contains(r, _mousePos);
    }

    public void DrawResizeGrip(Rectangle r, bool active)
    {
        // Draws six dots in a triangle at the bottom-right corner, with column c holding 3 − c
        // dots. For width 20 the dot is 4 and the step max(5, 8) = 8, so dots sit 0, 8 and 16 px
        // in from the corner.
        if (Contains(r, _mousePos)) HandCursorActive = true;
        Color c = active || Contains(r, _mousePos) ? Cyan(255) : Cyan(120);
        int dot = Math.Max(2, r.Width / 5);
        int step = Math.Max(dot + 1, r.Width * 2 / 5);
        for (int col = 0; col < 3; col++)
        {
            for (int row = 0; col + row < 3; row++)
            {
                RoundRect(new Rectangle(r.Right - dot - col * step, r.Bottom - dot - row * step, dot, dot), c, Math.Max(1, dot / 2));
            }
        }
    }

    public void DrawPanel(Rectangle r, Color? fill = null)
    {
        // Draw order: press target, drop shadow, steel border, inner fill, top highlight, then
        // CapturePanel. A captured grip therefore lies over the panel background but under
        // anything the caller draws afterwards. Without a fill color, the inner area shows the
        // backdrop texture when one is drawn, with a more transparent gradient over it.
        IsStablePressTarget(r);
        PanelDrawn = true;
        int radius = Sc(10f);
        DrawPanelShadow(r, radius);
        RoundRect(r, Steel(128), radius);
        Rectangle inner = Inset(r, Sc(2f));
        int innerRadius = Math.Max(1, radius - Sc(2f));
        if (fill.HasValue)
        {
            RoundRect(inner, fill.Value, innerRadius);
        }
        else
        {
            // DrawBackdrop returns false when it drew nothing; in that case the more opaque
            // gradient is used instead.
            bool blurred = DrawBackdrop(inner, innerRadius);
            if (blurred)
                RoundGradient(inner, Premul(26, 36, 62, 164), Premul(11, 15, 28, 190), innerRadius, 4);
            else
                RoundGradient(inner, Premul(24, 32, 54, 220), Premul(11, 15, 28, 214), innerRadius, 4);
            // The gloss covers at most Sc(48) or half the inner height at the top and fades to
            // transparent.
            Rectangle gloss = new(inner.X, inner.Y, inner.Width, Math.Min(Sc(48f), inner.Height / 2));
            RoundGradient(gloss, Premul(92, 140, 214, blurred ? 46 : 40), Premul(92, 140, 214, 0), innerRadius, 0);
        }
        DrawTopHighlight(inner);
        CapturePanel(r);
        if (Contains(r, _mousePos)) HandCursorActive = true;
    }

    public void SetBackdrop(Texture2D tex, Rectangle rect)
    {
        // The rectangle is the screen area the texture stands for; DrawBackdrop maps panel
        // coordinates into texture coordinates through it, so the two may differ in size.
        _backdropTex = tex;
        _backdropRect = rect;
    }

    private bool DrawBackdrop(Rectangle r, int radius)
    {
        // Copies the part of the backdrop behind r, tinted by _backdropBrightness, in a rounded
        // shape built from one-pixel rows. Corner rows are inset along the circle and the middle
        // is drawn as a single span.
        Texture2D? tex = _backdropTex;
        if (tex == null || tex.IsDisposed || _transform.HasValue) return false;
        if (r.Width <= 0 || r.Height <= 0 || _backdropRect.Width <= 0 || _backdropRect.Height <= 0) return false;

        // Texels per screen pixel; a 480-wide texture for a 960-wide rectangle gives 0.5, so a 100
        // px span samples 50 texels.
        float scaleX = (float)tex.Width / _backdropRect.Width;
        float scaleY = (float)tex.Height / _backdropRect.Height;
        byte level = (byte)Math.Clamp(_backdropBrightness * 255f, 0f, 255f);
        Color tint = new(level, level, level, (byte)255);
        int cr = Math.Clamp(radius, 0, Math.Min(r.Width, r.Height) / 2);
        for (int row = 0; row < cr; row++)
        {
            float dy = cr - (row + 0.5f);
            // Inset for each corner row, from the circle equation; at radius 4, row 0 (dy 3.5) is
            // inset 3 px and row 3 (dy 0.5) 1 px.
            int inset = (int)MathF.Ceiling(cr - MathF.Sqrt(cr * cr - dy * dy));
            DrawSpan(r.X + inset, r.Y + row, r.Width - inset * 2, 1);
            DrawSpan(r.X + inset, r.Bottom - 1 - row, r.Width - inset * 2, 1);
        }
        DrawSpan(r.X, r.Y + cr, r.Width, r.Height - cr * 2);
        return true;

        void DrawSpan(int x, int y, int w, int h)
        {
            if (w <= 0 || h <= 0) return;
            Rectangle src = new((int)MathF.Round((x - _backdropRect.X) * scaleX),
                                (int)MathF.Round((y - _backdropRect.Y) * scaleY),
                                Math.Max(1, (int)MathF.Round(w * scaleX)),
                                Math.Max(1, (int)MathF.Round(h * scaleY)));
            _sb.Draw(tex, new Rectangle(x, y, w, h), src, tint);
        }
    }

    private static Rectangle Inset(Rectangle r, int amount)
    {
        // Shrinks r by amount on every side; a rectangle thinner than twice amount gets a zero or
        // negative size, which RoundRect skips.
        return new Rectangle(r.X + amount, r.Y + amount, r.Width - amount * 2, r.Height - amount * 2);
    }

    private void DrawPanelShadow(Rectangle r, int radius)
    {
        // Two stacked translucent shapes offset downward: a wider, fainter one and a same-size
        // darker one.
        RoundRect(new Rectangle(r.X - Sc(2f), r.Y + Sc(3f), r.Width + Sc(4f), r.Height + Sc(5f)), new Color(0, 0, 0, 34), radius + Sc(3f));
        RoundRect(new Rectangle(r.X, r.Y + Sc(3f), r.Width, r.Height), new Color(0, 0, 0, 60), radius);
    }

    private void DrawTopHighlight(Rectangle r)
    {
        // A faint line inset Sc(12) from both sides and Sc(3) from the top, skipped when the panel
        // is too narrow for it.
        int h = Math.Max(1, Sc(1f));
        Rectangle line = new(r.X + Sc(12f), r.Y + Sc(3f), r.Width - Sc(24f), h);
        if (line.Width > 0)
            RoundRect(line, Premul(255, 255, 255, 18), Math.Max(1, h));
    }

    private void DrawGlow(Rectangle r, float fx, float fy, float size, int alpha)
    {
        // Approximates a radial glow with five concentric cyan circles centered at (fx,fy) of r,
        // drawn from the largest and faintest to the smallest and strongest, with alpha following
        // the square of the weight. At alpha 100 and size 50, i = 5 draws a 50 px circle at alpha
        // 4 and i = 1 a 10 px circle at alpha 100.
        if (r.Width <= 0 || r.Height <= 0 || alpha <= 0) return;
        float cx = r.X + r.Width * fx;
        float cy = r.Y + r.Height * fy;
        for (int i = 5; i >= 1; i--)
        {
            float scale = i / 5f;
            float weight = (5 - i + 1) / 5f;
            int d = Math.Max(1, (int)(size * scale));
            int a = (int)(alpha * weight * weight);
            if (a > 0)
            {
                Rectangle dot = new((int)(cx - d / 2f), (int)(cy - d / 2f), d, d);
                RoundRect(dot, Cyan(a), Math.Max(1, d / 2));
            }
        }
    }

    private void DrawGlowEllipse(Rectangle r, int alpha)
    {
        // Stretches the cached glow texture over 94%×90% of r, centered a little right of and
        // below the middle, at opacity alpha / 255.
        if (r.Width <= 0 || r.Height <= 0 || alpha <= 0) return;
        float cx = r.X + r.Width * 0.52f;
        float cy = r.Y + r.Height * 0.62f;
        int w = Math.Max(1, (int)(r.Width * 0.94f));
        int h = Math.Max(1, (int)(r.Height * 0.9f));
        Rectangle dst = new((int)(cx - w / 2f), (int)(cy - h / 2f), w, h);
        _sb.Draw(GetGlowTexture(), dst, Color.White * (Math.Clamp(alpha, 0, 255) / 255f));
    }

    private Texture2D GetGlowTexture()
    {
        // Built once and rebuilt after disposal. Coverage falls from the center as a squared
        // smoothstep and reaches zero at the inscribed circle; colors are scaled by alpha, so the
        // texture is premultiplied.
        Texture2D? cached = _glowTex;
        if (cached != null && !cached.IsDisposed) return cached;

        const int size = 128;
        var pixels = new Color[size * size];
        float rx = Math.Max(0.5f, size / 2f);
        float ry = Math.Max(0.5f, size / 2f);
        for (int y = 0; y < size; y++)
        {
            float ny = (y + 0.5f - size / 2f) / ry;
            for (int x = 0; x < size; x++)
            {
                float nx = (x + 0.5f - size / 2f) / rx;
                float dist = MathF.Sqrt(nx * nx + ny * ny);
                if (dist >= 1f) continue;
                float t = 1f - dist;
                float k = t * t * (3f - 2f * t);
                k *= k;
                byte a = (byte)Math.Clamp((int)(255f * k), 0, 255);
                pixels[y * size + x] = new Color((byte)(20 * a / 255), (byte)(198 * a / 255), a, a);
            }
        }
        var tex = new Texture2D(_gd, size, size);
        // If the upload fails, the new texture is disposed before rethrowing, so no half-made
        // texture gets cached.
        try
        {
            tex.SetData(pixels);
        }
        catch
        {
            tex.Dispose();
            throw;
        }
        _glowTex = tex;
        return tex;
    }

    public void DisposeResources()
    {
        // Releases the gradient cache and the lazily made soft-circle, glow and cap textures,
        // nulling them so their getters build fresh ones on next use.
        foreach (Texture2D tex in _rgCache.Values)
            tex.Dispose();
        _rgCache.Clear();
        _rgLastUse.Clear();
        _rgBytes = 0;
        _softCircleTex?.Dispose();
        _softCircleTex = null;
        _glowTex?.Dispose();
        _glowTex = null;
        _capTex?.Dispose();
        _capTex = null;
    }

    private static int PulseAmount(bool selected, bool hover)
    {
        // Even-valued oscillation for lit controls: time in seconds modulo 100 s drives a sine at
        // 1.75 rad/s, with amplitude 30 when selected and 22 when only hovered. Hovered at wave
        // 0.5, 5.5 rounds to 6, giving 12; with neither flag set the result is 0.
        if (!selected && !hover) return 0;
        float t = Environment.TickCount64 % 100000L / 1000f;
        float wave = 0.5f + 0.5f * MathF.Sin(t * 1.75f);
        int amplitude = selected ? 30 : 22;
        return (int)MathF.Round(wave * amplitude / 2f) * 2;
    }

    private void DrawButtonFrame(Rectangle r, int radius, bool pressed, bool hover, bool primary)
    {
        // Draws a shadow Sc(2) lower, a border, then a gradient inset by Sc(1), choosing colors by
        // pressed, then hover, then idle. The one-pixel top shine is dropped while pressed, and
        // primary buttons get brighter fills and more sheen.
        RoundRect(new Rectangle(r.X, r.Y + Sc(2f), r.Width, r.Height), Premul(0, 0, 0, 54), radius);
        Color border, top, bottom;
        if (primary)
        {
            border = Premul(150, 232, 255, pressed ? 255 : hover ? 235 : 200);
            top = pressed ? Premul(14, 118, 176, 246) : hover ? Premul(44, 182, 240, 246) : Premul(30, 160, 222, 244);
            bottom = pressed ? Premul(8, 92, 148, 246) : hover ? Premul(20, 136, 202, 246) : Premul(12, 116, 184, 244);
        }
        else
        {
            border = pressed ? Cyan(220) : hover ? Cyan(170) : Steel(112);
            top = pressed ? Premul(16, 96, 140, 240) : hover ? Premul(36, 78, 122, 236) : Premul(36, 50, 82, 230);
            bottom = pressed ? Premul(12, 122, 164, 240) : hover ? Premul(20, 56, 96, 236) : Premul(21, 31, 55, 230);
        }
        RoundRect(r, border, radius);
        Rectangle inner = Inset(r, Sc(1f));
        int innerRadius = Math.Max(1, radius - Sc(1f));
        RoundGradient(inner, top, bottom, innerRadius, (byte)(primary ? 18 : 8));
        int shineWidth = inner.Width - innerRadius * 2;
        if (!pressed && shineWidth > 0)
            Fill(new Rectangle(inner.X + innerRadius, inner.Y, shineWidth, Math.Max(1, Sc(1f))), Premul(255, 255, 255, primary ? 54 : 26));
    }

    private void DrawButtonSurface(Rectangle r, int radius, bool pressed, bool hover, float opacity = 1f)
    {
        // At full opacity, surfaces wider than 1.55 × height (such as 100×40) go to
        // DrawButtonFrame. The rest get shadow, border, gradient and glow, with every alpha scaled
        // by opacity through Fade. The glow is an ellipse for a wide inner area and stacked
        // circles otherwise, and lit surfaces add the pulse to border and glow.
        float alpha = Math.Clamp(opacity, 0f, 1f);
        if (alpha >= 1f && r.Width > r.Height * 1.55f)
        {
            DrawButtonFrame(r, radius, pressed, hover, false);
            return;
        }
        bool lit = pressed | hover;
        int pulse = PulseAmount(pressed, hover);
        RoundRect(new Rectangle(r.X + Sc(1f), r.Y + Sc(2f), r.Width, r.Height), Premul(0, 0, 0, Fade(42)), radius);
        RoundRect(r, lit ? Cyan(Fade((pressed ? 158 : 134) + pulse)) : Steel(Fade(76)), radius);
        Rectangle inner = Inset(r, Sc(1f));
        Color top = pressed ? Premul(6, 42, 72, Fade(208)) : hover ? Premul(7, 38, 66, Fade(196)) : Premul(7, 19, 36, Fade(158));
        Color bottom = pressed ? Premul(12, 132, 164, Fade(228)) : hover ? Premul(10, 104, 136, Fade(204)) : Premul(8, 52, 82, Fade(152));
        RoundGradient(inner, top, bottom, Math.Max(1, radius - Sc(1f)), (byte)Fade(lit ? 26 : 10));
        if (inner.Width > inner.Height * 1.55f)
        {
            DrawGlowEllipse(inner, Fade(lit ? 88 + pulse * 2 : 40));
            return;
        }
        DrawGlow(inner, 0.56f, 0.58f, Math.Min(inner.Width, inner.Height) * 0.78f, Fade(lit ? 96 + pulse * 2 : 46));

        int Fade(int v) => (int)Math.Clamp(v * alpha, 0f, 255f);
    }

    // ------------------------------------------------------------------
    // 텍스트
    // ------------------------------------------------------------------

    private void DrawOutlinedText(SpriteFontBase font, string text, Vector2 pos, Color color, Color outline, int alpha = 255)
    {
        // The outline is four copies offset by max(1, scale) px left, right, up and down, plus a
        // darker copy down-right, all under the text; every color is scaled by alpha so faded text
        // stays premultiplied.
        int a = Math.Clamp(alpha, 0, 255);
        Color outlineColor = new(outline.R * a / 255, outline.G * a / 255, outline.B * a / 255, outline.A * a / 255);
        Color textColor = new(color.R * a / 255, color.G * a / 255, color.B * a / 255, color.A * a / 255);
        float o = Math.Max(1f, _fontScale);
        _sb.DrawString(font, text, pos + new Vector2(-o, 0f), outlineColor);
        _sb.DrawString(font, text, pos + new Vector2(o, 0f), outlineColor);
        _sb.DrawString(font, text, pos + new Vector2(0f, -o), outlineColor);
        _sb.DrawString(font, text, pos + new Vector2(0f, o), outlineColor);
        _sb.DrawString(font, text, pos + new Vector2(o, o), new Color(0, 0, 0, a * 120 / 255));
        _sb.DrawString(font, text, pos, textColor);
    }

    private void DrawOutlinedLabel(string text, Rectangle r, float size, Color color, int alpha = 255)
    {
        SpriteFontBase font = Font(size);
        Vector2 textSize = font.MeasureString(text);
        // Centers the measured text in r; wider text extends past r's sides.
        Vector2 pos = new(r.X + (r.Width - textSize.X) / 2f, r.Y + (r.Height - textSize.Y) / 2f);
        DrawOutlinedText(font, text, pos, color, Premul(0, 32, 52, 230), alpha);
    }

    public void DrawText(string text, Vector2 pos, float size, Color color)
    {
        SpriteFontBase font = Font(size);
        // Text with a one-pixel black shadow at alpha 180.
        _sb.DrawString(font, text, new Vector2(pos.X + 1f, pos.Y + 1f), new Color(0, 0, 0, 180));
        _sb.DrawString(font, text, pos, color);
    }

    public void DrawText(string text, Vector2 pos, float size, Color color, int alpha)
    {
        SpriteFontBase font = Font(size);
        // Alpha scales both text and shadow; alpha 128 draws the shadow at 90.
        int a = Math.Clamp(alpha, 0, 255);
        Color shadow = new(0, 0, 0, 180 * a / 255);
        Color textColor = new(color.R * a / 255, color.G * a / 255, color.B * a / 255, color.A * a / 255);
        _sb.DrawString(font, text, new Vector2(pos.X + 1f, pos.Y + 1f), shadow);
        _sb.DrawString(font, text, pos, textColor);
    }

    public void DrawTextCentered(string text, Rectangle r, float size, Color color)
    {
        SpriteFontBase font = Font(size);
        Vector2 textSize = font.MeasureString(text);
        // Centered on r's middle using the measured string size.
        Vector2 pos = new(r.X + (r.Width - textSize.X) / 2f, r.Y + (r.Height - textSize.Y) / 2f);
        _sb.DrawString(font, text, new Vector2(pos.X + 1f, pos.Y + 1f), new Color(0, 0, 0, 180));
        _sb.DrawString(font, text, pos, color);
    }

    public void DrawTextCentered(string text, Rectangle r, float size, Color color, int alpha)
    {
        SpriteFontBase font = Font(size);
        Vector2 textSize = font.MeasureString(text);
        Vector2 pos = new(r.X + (r.Width - textSize.X) / 2f, r.Y + (r.Height - textSize.Y) / 2f);
        // Alpha scales both the centered text and its shadow the same way as the positioned
        // overload.
        int a = Math.Clamp(alpha, 0, 255);
        Color shadow = new(0, 0, 0, 180 * a / 255);
        Color textColor = new(color.R * a / 255, color.G * a / 255, color.B * a / 255, color.A * a / 255);
        _sb.DrawString(font, text, new Vector2(pos.X + 1f, pos.Y + 1f), shadow);
        _sb.DrawString(font, text, pos, textColor);
    }

    /// <summary>서로게이트 쌍을 하나로 묶어 다음 글자를 꺼낸다. 짝이 없는 서로게이트는 "?".</summary>
    public static string NextGrapheme(string text, ref int index)
    {
        // Returns one code point as a string. A valid surrogate pair moves index onto its low half
        // so the caller's loop increment steps past it, and a lone surrogate yields "?".
        char c = text[index];
        if (char.IsHighSurrogate(c) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
        {
            index++;
            return text.Substring(index - 1, 2);
        }
        if (!char.IsSurrogate(c))
            return c.ToString();
        return "?";
    }

    public static string SafePrefix(string text, int length)
    {
        // A length at or past the end returns the whole text. A cut that would keep a high
        // surrogate without its low half drops it, so "a😀" cut at 2 gives "a".
        if (length >= text.Length) return text;
        if (length > 0 && char.IsHighSurrogate(text[length - 1]))
            length--;
        return text.Substring(0, Math.Max(0, length));
    }

    private static float MeasureCharAt(SpriteFontBase font, string text, int index)
    {
        char c = text[index];
        // The low half of a pair measures 0 because the pair's full width is charged at its high
        // half, so summing over indexes gives line widths.
        if (char.IsLowSurrogate(c) && index > 0 && char.IsHighSurrogate(text[index - 1]))
            return 0f;
        if (char.IsHighSurrogate(c) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            return font.MeasureString(text.Substring(index, 2)).X;
        return font.MeasureString(char.IsSurrogate(c) ? "?" : c.ToString()).X;
    }

    public float DrawWrappedText(string text, Rectangle r, float size, Color color)
    {
        // Wraps per code point, not per word. A glyph starts a new line when it would pass r.Width
        // and the line already has content, so one glyph wider than r still gets a line of its
        // own. Returns the y below the last drawn line, or the top of the first line that would
        // not fit when it stops early at r.Bottom.
        SpriteFontBase font = Font(size);
        // Line height is a Hangul glyph's measured height plus Sc(3). CaretPosition,
        // CaretIndexAtPoint and MeasureWrappedHeight use the same rule, so their positions line up
        // with the drawn text.
        float lineHeight = font.MeasureString("가").Y + Sc(3f);
        float y = r.Y;
        float lineWidth = 0f;
        var line = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Carriage returns are dropped, so CRLF breaks only once.
            if (c == '\r') continue;
            if (c == '\n')
            {
                FlushLine();
                line.Clear();
                lineWidth = 0f;
                y += lineHeight;
                if (y + lineHeight > r.Bottom) return y;
                continue;
            }
            // NextGrapheme may move i onto the low half of a pair, and the loop increment then
            // steps past it.
            string glyph = NextGrapheme(text, ref i);
            float w = font.MeasureString(glyph).X;
            if (lineWidth + w > r.Width && line.Length > 0)
            {
                FlushLine();
                line.Clear();
                lineWidth = 0f;
                y += lineHeight;
                if (y + lineHeight > r.Bottom) return y;
            }
            line.Append(glyph);
            lineWidth += w;
        }
        FlushLine();
        return y + lineHeight;

        void FlushLine()
        {
            if (line.Length == 0) return;
            string s = line.ToString();
            _sb.DrawString(font, s, new Vector2(r.X + 1, y + 1f), new Color(0, 0, 0, 180));
            _sb.DrawString(font, s, new Vector2(r.X, y), color);
        }
    }

    public float DrawWrappedTextCentered(string text, Rectangle r, float size, Color color)
    {
        // Same wrapping and return values as DrawWrappedText, but each finished line is centered
        // in r using its measured width.
        SpriteFontBase font = Font(size);
        float lineHeight = font.MeasureString("가").Y + Sc(3f);
        float y = r.Y;
        float lineWidth = 0f;
        var line = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r') continue;
            if (c == '\n')
            {
                FlushLine();
                line.Clear();
                lineWidth = 0f;
                y += lineHeight;
                if (y + lineHeight > r.Bottom) return y;
                continue;
            }
            string glyph = NextGrapheme(text, ref i);
            float w = font.MeasureString(glyph).X;
            if (lineWidth + w > r.Width && line.Length > 0)
            {
                FlushLine();
                line.Clear();
                lineWidth = 0f;
                y += lineHeight;
                if (y + lineHeight > r.Bottom) return y;
            }
            line.Append(glyph);
            lineWidth += w;
        }
        FlushLine();
        return y + lineHeight;

        void FlushLine()
        {
            if (line.Length == 0) return;
            string s = line.ToString();
            float x = r.X + (r.Width - font.MeasureString(s).X) / 2f;
            _sb.DrawString(font, s, new Vector2(x + 1f, y + 1f), new Color(0, 0, 0, 180));
            _sb.DrawString(font, s, new Vector2(x, y), color);
        }
    }

    public float MeasureTextWidth(string text, float size)
    {
        // Returns 0 before any font is bound.
        if (_font != null)
            return Font(size).MeasureString(text).X;
        return 0f;
    }

    public string Ellipsize(string text, float maxWidth, float size)
    {
        // Returns "" for empty text or no width, and the text itself when it fits. Otherwise it
        // returns the longest surrogate-safe prefix plus "…", found by binary search, or just "…"
        // when no prefix fits.
        if (string.IsNullOrEmpty(text) || maxWidth <= 0f) return "";
        SpriteFontBase font = Font(size);
        if (font.MeasureString(text).X <= maxWidth) return text;

        float ellipsisWidth = font.MeasureString("…").X;
        int lo = 0;
        int hi = text.Length;
        while (lo < hi)
        {
            // Upper midpoint, so lo = mid always makes progress; with lo 3 and hi 4 it tests 4 and
            // the loop ends either way.
            int mid = (lo + hi + 1) / 2;
            if (font.MeasureString(SafePrefix(text, mid)).X + ellipsisWidth <= maxWidth)
                lo = mid;
            else
                hi = mid - 1;
        }
        if (lo > 0)
            return SafePrefix(text, lo) + "…";
        return "…";
    }

    public int CaretIndexAt(string text, float originX, float x, float size)
    {
        // Single-line hit test: measures each prefix from the start and returns the boundary whose
        // width is nearest x − originX, skipping positions inside a surrogate pair; on ties the
        // earlier index wins.
        SpriteFontBase font = Font(size);
        float target = x - originX;
        int best = 0;
        float bestDist = float.MaxValue;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i > 0 && i < text.Length && char.IsLowSurrogate(text[i]) && char.IsHighSurrogate(text[i - 1]))
                continue;
            float width = i == 0 ? 0f : font.MeasureString(text.Substring(0, i)).X;
            float dist = Math.Abs(width - target);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = i;
            }
        }
        return best;
    }

    public Vector2 CaretPosition(string text, Rectangle r, float size, int index)
    {
        // Replays DrawWrappedText's wrap rule up to index to find the caret's top-left, with index
        // clamped to the text. A caret just before a glyph that would wrap stays at the end of the
        // earlier line, because a new line starts only when that glyph is placed.
        SpriteFontBase font = Font(size);
        float lineHeight = font.MeasureString("가").Y + Sc(3f);
        float y = r.Y;
        float x = 0f;
        int count = 0;
        index = Math.Clamp(index, 0, text.Length);
        for (int i = 0; i < index; i++)
        {
            char c = text[i];
            if (c == '\r') continue;
            if (c == '\n')
            {
                y += lineHeight;
                x = 0f;
                count = 0;
                continue;
            }
            float w = MeasureCharAt(font, text, i);
            if (x + w > r.Width && count > 0)
            {
                y += lineHeight;
                x = 0f;
                count = 0;
            }
            x += w;
            count++;
        }
        return new Vector2(r.X + x, y);
    }

    public int CaretIndexAtPoint(string text, Rectangle r, float size, float x, float y)
    {
        // Scores every caret boundary against the point. Vertical distance to a line's middle
        // counts 1000 times horizontal distance, so line choice dominates. A point 3 px below a
        // line's middle and 200 px right of its end scores 3200 there, beating a boundary on a
        // line whose middle is 17 px away.
        SpriteFontBase font = Font(size);
        float lineHeight = font.MeasureString("가").Y + Sc(3f);
        float lineY = r.Y;
        float lineX = 0f;
        int count = 0;
        int best = 0;
        float bestScore = float.MaxValue;
        Consider(0, r.X, lineY);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r')
            {
                // A '\r' adds a boundary at the current x without advancing it.
                Consider(i + 1, r.X + lineX, lineY);
            }
            else if (c == '\n')
            {
                lineY += lineHeight;
                lineX = 0f;
                count = 0;
                Consider(i + 1, r.X, lineY);
            }
            else
            {
                float w = MeasureCharAt(font, text, i);
                if (lineX + w > r.Width && count > 0)
                {
                    lineY += lineHeight;
                    lineX = 0f;
                    count = 0;
                }
                lineX += w;
                count++;
                Consider(i + 1, r.X + lineX, lineY);
            }
        }
        return best;

        void Consider(int index, float cx, float cy)
        {
            float score = Math.Abs(cy + lineHeight * 0.5f - y) * 1000f + Math.Abs(cx - x);
            if (score < bestScore)
            {
                bestScore = score;
                best = index;
            }
        }
    }

    public float MeasureWrappedHeight(string text, int maxWidth, float size)
    {
        // Counts lines with the same wrap rule as DrawWrappedText but with no height limit; an
        // empty string still counts one line, so it measures one line height.
        SpriteFontBase font = Font(size);
        float lineHeight = font.MeasureString("가").Y + Sc(3f);
        int lines = 1;
        float width = 0f;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r') continue;
            if (c == '\n')
            {
                lines++;
                width = 0f;
                continue;
            }
            float w = font.MeasureString(NextGrapheme(text, ref i)).X;
            if (width + w > maxWidth && width > 0f)
            {
                lines++;
                width = 0f;
            }
            width += w;
        }
        return lines * lineHeight;
    }

    // ------------------------------------------------------------------
    // 버튼
    // ------------------------------------------------------------------

    public void RequestKeyActivate()
    {
        // Picked up by the next BeginFrame, which starts the three-frame sequence described there.
        _keyActivateRequested = true;
    }

    // Any labelled button can take the key; the last one drawn in the capture frame wins.
    private static bool IsKeyActivatableLabel(string label) => !string.IsNullOrEmpty(label);

    private bool MatchKeyActivate(Rectangle r, string label)
    {
        // In the target frame, the button with the same rectangle and label fires and the target
        // is cleared so only one match fires. In the capture frame, each call overwrites the
        // candidate, so the last eligible button drawn is kept.
        if (_keyActivateTarget is { } target && target.Rect == r && target.Label == label)
        {
            _keyActivateTarget = null;
            return true;
        }
        if (_keyActivateCapturing)
            _keyActivateCandidate = (r, label);
        return false;
    }

    public bool Button(Rectangle r, string label, float size = 15f)
    {
        // Key activation is checked first: a matching button draws pressed and reports a click
        // without consuming the mouse release. Otherwise a click needs a release this frame, a
        // press that began inside, the pointer still inside, no drag and a stable press target;
        // the release is then consumed.
        if (_keyActivateCapturing || _keyActivateTarget.HasValue)
        {
            if (IsKeyActivatableLabel(label) && MatchKeyActivate(r, label))
            {
                DrawButtonSurface(r, Sc(8f), true, true, 1f);
                DrawOutlinedLabel(label, r, size, Color.White, 255);
                return true;
            }
        }
        bool stable = IsStablePressTarget(r);
        bool hover = Contains(r, _mousePos);
        bool pressedInside = hover && Contains(r, _pressPos);
        if (hover) HandCursorActive = true;
        int radius = Sc(8f);
        DrawButtonSurface(r, radius, _mouseDown & pressedInside, hover, 1f);
        DrawOutlinedLabel(label, r, size, Color.White, 255);
        return ConsumeIf((_mouseReleased && pressedInside && !_dragging) & stable);
    }

    public bool PrimaryButton(Rectangle r, string label, float size = 15f)
    {
        // Same click rules as Button with the primary frame, but it never answers key activation.
        bool stable = IsStablePressTarget(r);
        bool hover = Contains(r, _mousePos);
        bool pressedInside = hover && Contains(r, _pressPos);
        if (hover) HandCursorActive = true;
        DrawButtonFrame(r, Sc(8f), _mouseDown & pressedInside, hover, true);
        DrawOutlinedLabel(label, r, size, Color.White, 255);
        return ConsumeIf((_mouseReleased && pressedInside && !_dragging) & stable);
    }

    public bool CloseButton(Rectangle r, bool allowKey = true)
    {
        // With allowKey it is matched for key activation under the fixed label "✕". The surface
        // radius is half the height, so a square gives a circle, and the cross arms reach 22% of
        // the shorter side each way.
        if (allowKey)
        {
            if (_keyActivateCapturing || _keyActivateTarget.HasValue)
            {
                if (MatchKeyActivate(r, "✕"))
                    return true;
            }
        }
        bool stable = IsStablePressTarget(r);
        bool hover = Contains(r, _mousePos);
        bool pressedInside = hover && Contains(r, _pressPos);
        if (hover) HandCursorActive = true;
        DrawButtonSurface(r, r.Height / 2, _mouseDown & pressedInside, hover, 1f);
        Vector2 center = new(r.Center.X, r.Center.Y);
        float arm = MathF.Min(r.Width, r.Height) * 0.22f;
        float thickness = MathF.Max(2f, Sc(2f));
        Line(center + new Vector2(-arm, -arm), center + new Vector2(arm, arm), thickness, Color.White);
        Line(center + new Vector2(-arm, arm), center + new Vector2(arm, -arm), thickness, Color.White);
        return ConsumeIf((_mouseReleased && pressedInside && !_dragging) & stable);
    }

    public void StartPulse(int id)
    {
        // Records the start time; PulseButton draws the flash until PulseDurationMs has passed.
        _pulseStarts[id] = Environment.TickCount64;
    }

    public bool PulseButton(Rectangle r, string label, float size, int pulseId)
    {
        // The flash is drawn after the button so it sits on top; pulse id 0 means no flash.
        bool clicked = TextButton(r, label, size);
        if (pulseId != 0)
            DrawPulse(r, Sc(8f), pulseId);
        return clicked;
    }

    private void DrawPulse(Rectangle r, int radius, int id)
    {
        if (!_pulseStarts.TryGetValue(id, out long start)) return;
        float t = (Environment.TickCount64 - start) / PulseDurationMs;
        if (t >= 1f)
        {
            _pulseStarts.Remove(id);
            return;
        }
        // Envelope: linear rise over the first 15% (about 82 ms), then a squared fall. At t 0.575,
        // (0.575 − 0.15) / 0.85 = 0.5, squared to 0.25, so the outer glow alpha is 18.
        float k = t < 0.15f ? t / 0.15f : 1f - (t - 0.15f) / 0.85f;
        if (t >= 0.15f) k *= k;
        int grow = Sc(3f);
        RoundRect(new Rectangle(r.X - grow, r.Y - grow, r.Width + grow * 2, r.Height + grow * 2), Premul(120, 230, 255, (int)(72f * k)), radius + grow);
        RoundRect(r, Premul(205, 248, 255, (int)(105f * k)), radius);
        RoundRect(new Rectangle(r.X + Sc(1f), r.Y + Sc(1f), r.Width - Sc(2f), r.Height - Sc(2f)), Premul(255, 255, 255, (int)(85f * k)), Math.Max(1, radius - Sc(1f)));
    }

    public bool DragHandle(int id, Rectangle r, ref Vector2 position)
    {
        // A press inside r takes the shared drag id. While the button is held, position follows
        // the pointer by the distance moved since the press, and the method returns true on the
        // release frame. No drag threshold applies.
        if (Contains(r, _mousePos)) HandCursorActive = true;
        if (_mousePressed && Contains(r, _mousePos))
        {
            _activeDragId = id;
            _dragStartMouse = _mousePos;
            _dragStartPos = position;
        }
        if (_activeDragId == id && _mouseDown)
            position = _dragStartPos + (_mousePos - _dragStartMouse);
        if (_activeDragId == id && _mouseReleased)
        {
            _activeDragId = -1;
            return true;
        }
        return false;
    }

    // ------------------------------------------------------------------
    // 목록 · 스크롤
    // ------------------------------------------------------------------

    public int ListBox(int id, Rectangle r, IReadOnlyList<string> items, ref float scroll, int rowHeight, float fontSize = 15f)
    {
        return ListBox(id, r, items, (IReadOnlyList<Texture2D>?)null, (IReadOnlyList<Color>?)null, ref scroll, rowHeight, fontSize);
    }

    public int ListBox(int id, Rectangle r, IReadOnlyList<string> items, IReadOnlyList<Texture2D>? icons, IReadOnlyList<Color>? colors, ref float scroll, int rowHeight, float fontSize = 15f)
    {
        // Handles input first (drag, wheel, clamp, click), then draws rows clipped to r: it ends
        // the batch, sets the scissor to r within the viewport and starts a scissored batch, and
        // afterwards restores the previous scissor and starts a plain batch.
        if (Contains(r, _mousePos)) HandCursorActive = true;
        // Scroll range is content height minus view height, never negative; 10 rows of 40 in a
        // 300-high list give 100.
        float maxScroll = MathF.Max(0f, items.Count * rowHeight - r.Height);
        if (_mousePressed && Contains(r, _mousePos))
        {
            _activeDragId = id;
            _dragStartY = _mousePos.Y;
            _dragStartScroll = scroll;
        }
        // Drag scrolling waits for the shared drag threshold, so small jitters still count as
        // clicks.
        if (_activeDragId == id && _mouseDown && _dragging)
            scroll = _dragStartScroll - (_mousePos.Y - _dragStartY);
        if (_scrollDelta != 0 && Contains(r, _mousePos))
            scroll -= _scrollDelta / 120f * rowHeight * 1.5f;
        scroll = Math.Clamp(scroll, 0f, maxScroll);

        int clicked = -1;
        bool stable = IsStablePressTarget(r);
        if (_activeDragId == id && _mouseReleased)
        {
            // A click needs this list to own the drag, no drag movement, the pointer still inside
            // and a stable target. The row adds scroll to the pointer's offset: 50 px below the
            // top with scroll 100 and rowHeight 40 gives row 3.
            if ((!_dragging && Contains(r, _mousePos)) & stable)
            {
                int row = (int)((_mousePos.Y - r.Y + scroll) / rowHeight);
                if (row >= 0 && row < items.Count)
                    clicked = row;
            }
            _activeDragId = -1;
        }

        RoundRect(r, new Color(18, 22, 32, 235), Sc(8f));
        _sb.End();
        Rectangle prevScissor = _gd.ScissorRectangle;
        _gd.ScissorRectangle = Rectangle.Intersect(r, new Rectangle(0, 0, _gd.Viewport.Width, _gd.Viewport.Height));
        _sb.Begin(SpriteSortMode.Deferred, null, null, null, _scissor, null, null);

        SpriteFontBase font = Font(fontSize);
        int iconSpace = icons != null ? rowHeight : 0;
        for (int i = 0; i < items.Count; i++)
        {
            int y = r.Y + i * rowHeight - (int)scroll;
            // Only rows overlapping the view are drawn; the scissor trims partial ones.
            if (y + rowHeight >= r.Y && y <= r.Bottom)
            {
                Rectangle row = new(r.X, y, r.Width, rowHeight);
                // Hover is suppressed while this list is dragged and needs the pointer in both the
                // row and the list.
                bool rowHover = (_activeDragId == id && _dragging) || !Contains(row, _mousePos) ? false : Contains(r, _mousePos);
                if (rowHover)
                    _sb.Draw(_pixel, row, new Color(60, 82, 122, 210));

                Color color = colors != null && i < colors.Count ? colors[i] : Color.White;
                if (icons != null && i < icons.Count)
                {
                    Texture2D? icon = icons[i];
                    if (icon != null)
                    {
                        int iconSize = rowHeight - Sc(10f);
                        _sb.Draw(icon, new Rectangle(r.X + Sc(6f), y + Sc(5f), iconSize, iconSize), color);
                    }
                }
                Vector2 textSize = font.MeasureString(items[i]);
                Vector2 pos = new(r.X + Sc(12f) + iconSpace, y + (rowHeight - textSize.Y) / 2f);
                _sb.DrawString(font, items[i], new Vector2(pos.X + 1f, pos.Y + 1f), new Color(0, 0, 0, 180));
                _sb.DrawString(font, items[i], pos, color);
            }
        }

        _sb.End();
        _gd.ScissorRectangle = prevScissor;
        _sb.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
        // Consuming the release hides it from controls drawn after the list.
        if (clicked >= 0)
            ConsumeRelease();
        return clicked;
    }

    public void ScrollArea(int id, Rectangle r, float contentHeight, ref float scroll)
    {
        // Updates scroll only and draws nothing: the same drag and clamp rules as ListBox, with
        // one wheel notch moving 1.5 × Sc(40).
        if (Contains(r, _mousePos)) HandCursorActive = true;
        float maxScroll = MathF.Max(0f, contentHeight - r.Height);
        if (_mousePressed && Contains(r, _mousePos))
        {
            _activeDragId = id;
            _dragStartY = _mousePos.Y;
            _dragStartScroll = scroll;
        }
        if (_activeDragId == id && _mouseDown && _dragging)
            scroll = _dragStartScroll - (_mousePos.Y - _dragStartY);
        if (_activeDragId == id && _mouseReleased)
            _activeDragId = -1;
        if (_scrollDelta != 0 && Contains(r, _mousePos))
            scroll -= _scrollDelta / 120f * Sc(40f) * 1.5f;
        scroll = Math.Clamp(scroll, 0f, maxScroll);
    }

    private Texture2D GetSoftCircleTexture()
    {
        // Built once. Coverage is the cube of the distance-to-edge fraction, so it fades quickly
        // from the center; gray equals alpha, making it premultiplied white, and 63.5 is the
        // center of the 128-texel grid.
        if (_softCircleTex != null) return _softCircleTex;

        const int size = 128;
        var pixels = new Color[size * size];
        float half = 63.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float nx = (x - half) / half;
                float ny = (y - half) / half;
                float dist = MathF.Sqrt(nx * nx + ny * ny);
                float f = MathF.Max(0f, 1f - dist);
                byte a = (byte)(f * (f * f) * 255f);
                pixels[y * size + x] = new Color(a, a, a, a);
            }
        }
        _softCircleTex = new Texture2D(_gd, size, size);
        _softCircleTex.SetData(pixels);
        return _softCircleTex;
    }

    public void DrawSoftCircle(Rectangle r, Color c)
    {
        // Tinted by c; nothing is drawn for empty rectangles or zero alpha.
        if (r.Width > 0 && r.Height > 0 && c.A > 0)
            _sb.Draw(GetSoftCircleTexture(), r, c);
    }

    /// <summary>아래로 더 스크롤할 내용이 남아 있으면 하단에 빛과 화살표를 그린다.</summary>
    public void DrawScrollHint(Rectangle r, float contentHeight, float scroll, float time)
    {
        // remain fades the hint over the last Sc(60) px of scroll; maxScroll 500 with scroll 470
        // at scale 1 gives 0.5. Alpha also pulses with time, and nothing is drawn at alpha 1 or
        // below.
        if (contentHeight <= r.Height) return;
        float maxScroll = MathF.Max(1f, contentHeight - r.Height);
        float remain = MathF.Min(1f, (maxScroll - scroll) / Sc(60f));
        if (remain <= 0.02f) return;
        float wave = 0.55f + 0.45f * MathF.Sin(time * 2.2f);
        int alpha = (int)(64f * remain * wave);
        if (alpha <= 1) return;

        Texture2D glow = GetSoftCircleTexture();
        // Only the top half of the soft circle is used, squashed into a band at r's bottom, so the
        // glow is brightest along that edge.
        Rectangle src = new(0, 0, glow.Width, glow.Height / 2);
        int w = (int)(r.Width * 0.78f);
        int h = Math.Min(Sc(34f), r.Height / 4);
        Rectangle dst = new(r.X + (r.Width - w) / 2, r.Bottom - h, w, h);
        _sb.Draw(glow, dst, src, Premul(150, 190, 255, alpha));

        // The arrow bobs by up to half of Sc(2) in step with the glow's pulse.
        float bob = MathF.Sin(time * 2.2f) * Sc(2f) * 0.5f;
        float cx = r.X + r.Width * 0.5f;
        float cy = r.Bottom - Sc(10f) + bob;
        int arm = Sc(8f);
        int drop = Sc(4f);
        Color arrow = Premul(214, 232, 255, Math.Min(230, alpha * 3));
        Line(new Vector2(cx - arm, cy - drop), new Vector2(cx, cy + drop), Sc(2f), arrow);
        Line(new Vector2(cx, cy + drop), new Vector2(cx + arm, cy - drop), Sc(2f), arrow);
    }

    public Rectangle BeginClip(Rectangle r)
    {
        // Starts a scissored batch with the current transform and returns the previous scissor,
        // which must be passed to EndClip. Pointer positions are pushed; if the press began
        // outside r, both pointer and press are hidden from the clipped content, so it neither
        // hovers nor clicks.
        _sb.End();
        Rectangle previous = _gd.ScissorRectangle;
        _gd.ScissorRectangle = Rectangle.Intersect(r, new Rectangle(0, 0, _gd.Viewport.Width, _gd.Viewport.Height));
        _sb.Begin(SpriteSortMode.Deferred, null, null, null, _scissor, null, _transform);
        _clipStack.Push((_mousePos, _pressPos));
        if (!Contains(r, _pressPos))
        {
            _pressPos = new Vector2(-100000f, -100000f);
            _mousePos = new Vector2(-100000f, -100000f);
        }
        return previous;
    }

    public void EndClip(Rectangle previous)
    {
        // Restores the given scissor, starts an unscissored batch with the current transform and
        // pops the pointer saved by the matching BeginClip; nested clips must close in reverse
        // order.
        _sb.End();
        _gd.ScissorRectangle = previous;
        _sb.Begin(SpriteSortMode.Deferred, null, null, null, null, null, _transform);
        if (_clipStack.Count > 0)
        {
            (Vector2 mouse, Vector2 press) = _clipStack.Pop();
            _mousePos = mouse;
            _pressPos = press;
        }
    }

    public void EndBatch()
    {
        // EndBatch and BeginBatch let callers pause the batch; BeginBatch uses the shared scissor
        // state only when asked, and always the current transform.
        _sb.End();
    }

    public void BeginBatch(bool scissor)
    {
        if (scissor)
        {
            _sb.Begin(SpriteSortMode.Deferred, null, null, null, _scissor, null, _transform);
            return;
        }
        _sb.Begin(SpriteSortMode.Deferred, null, null, null, null, null, _transform);
    }

    public int CardGrid(int id, Rectangle r, IReadOnlyList<(Texture2D?, string)> cards, ref float scroll, int columns, int cellWidth, int cellHeight)
    {
        // Eased scrolling: the wheel moves a stored target, a drag moves scroll directly, and
        // otherwise scroll closes 32% of the gap each frame, snapping within 0.4 px. Easing from 0
        // toward 100 gives 32, then 53.8, then 68.6.
        if (Contains(r, _mousePos)) HandCursorActive = true;
        // Rounds up: 7 cards in 3 columns need 3 rows.
        int rows = (cards.Count + columns - 1) / columns;
        float maxScroll = MathF.Max(0f, rows * cellHeight - r.Height);
        if (!_gridScrollTargets.TryGetValue(id, out float target))
            target = scroll;
        target = Math.Clamp(target, 0f, maxScroll);
        // When scroll sits at the top while idle but the stored target does not, the target is
        // reset, so a caller that put scroll back to 0 is not pulled down again.
        if (scroll <= 0.01f && target > 0.01f && !_mouseDown && _scrollDelta == 0)
            target = 0f;
        if (_mousePressed && Contains(r, _mousePos))
        {
            _activeDragId = id;
            _dragStartY = _mousePos.Y;
            _dragStartScroll = scroll;
            // A press stops the easing by setting the target to the current scroll.
            target = scroll;
        }
        if (_activeDragId == id && _mouseDown && _dragging)
        {
            scroll = _dragStartScroll - (_mousePos.Y - _dragStartY);
            target = scroll;
        }
        if (_scrollDelta != 0 && Contains(r, _mousePos))
            target -= _scrollDelta / 120f * cellHeight * 0.72f;
        target = Math.Clamp(target, 0f, maxScroll);
        if (_activeDragId != id || !_mouseDown)
        {
            scroll += (target - scroll) * 0.32f;
            if (MathF.Abs(target - scroll) < 0.4f)
                scroll = target;
        }
        scroll = Math.Clamp(scroll, 0f, maxScroll);
        // Stored per id so the target survives to the next frame.
        _gridScrollTargets[id] = target;
        bool dragging = _activeDragId == id && _dragging;

        RoundRect(r, new Color(18, 22, 32, 235), Sc(8f));
        _sb.End();
        Rectangle prevScissor = _gd.ScissorRectangle;
        _gd.ScissorRectangle = Rectangle.Intersect(r, new Rectangle(0, 0, _gd.Viewport.Width, _gd.Viewport.Height));
        _sb.Begin(SpriteSortMode.Deferred, null, null, null, _scissor, null, null);

        SpriteFontBase font = Font(12f, 9);
        int gap = Sc(6f);
        int captionHeight = Sc(20f);
        int gridWidth = columns * cellWidth;
        // The grid is centered horizontally, and each cell is inset by half the gap on every side.
        int startX = r.X + (r.Width - gridWidth) / 2;
        int clicked = -1;
        bool stable = IsStablePressTarget(r);
        for (int i = 0; i < cards.Count; i++)
        {
            int col = i % columns;
            int row = i / columns;
            Rectangle cell = new(startX + col * cellWidth + gap / 2, r.Y + row * cellHeight - (int)scroll + gap / 2, cellWidth - gap, cellHeight - gap);
            if (cell.Bottom >= r.Y && cell.Y <= r.Bottom)
            {
                bool hover = !dragging && Contains(cell, _mousePos) && Contains(r, _mousePos);
                Texture2D? image = cards[i].Item1;
                if (image != null)
                    _sb.Draw(image, cell, Color.White);
                else
                    _sb.Draw(_pixel, cell, new Color(50, 60, 80));

                Rectangle caption = new(cell.X, cell.Bottom - captionHeight, cell.Width, captionHeight);
                _sb.Draw(_pixel, caption, new Color((byte)0, (byte)0, (byte)0, hover ? (byte)200 : (byte)140));
                Vector2 textSize = font.MeasureString(cards[i].Item2);
                Vector2 pos = new(cell.X + (cell.Width - textSize.X) / 2f, caption.Y + (captionHeight - textSize.Y) / 2f);
                _sb.DrawString(font, cards[i].Item2, new Vector2(pos.X + 1f, pos.Y + 1f), new Color(0, 0, 0, 200));
                _sb.DrawString(font, cards[i].Item2, pos, Color.White);

                if (hover)
                {
                    Color border = new(255, 220, 120);
                    int b = Sc(2f);
                    _sb.Draw(_pixel, new Rectangle(cell.X, cell.Y, cell.Width, b), border);
                    _sb.Draw(_pixel, new Rectangle(cell.X, cell.Bottom - b, cell.Width, b), border);
                    _sb.Draw(_pixel, new Rectangle(cell.X, cell.Y, b, cell.Height), border);
                    _sb.Draw(_pixel, new Rectangle(cell.Right - b, cell.Y, b, cell.Height), border);
                }
                // A card click needs press and release both inside the card and the grid, no drag,
                // and a stable target for the grid as a whole; the last such card drawn wins.
                if ((_mouseReleased && !_dragging) & stable && Contains(r, _mousePos) && Contains(r, _pressPos)
                    && Contains(cell, _mousePos) && Contains(cell, _pressPos))
                    clicked = i;
            }
        }

        _sb.End();
        _gd.ScissorRectangle = prevScissor;
        _sb.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
        // Drag ownership is released only after drawing, so this frame's drag still suppresses
        // hover and clicks.
        if (_activeDragId == id && _mouseReleased)
            _activeDragId = -1;
        if (clicked >= 0)
            ConsumeRelease();
        return clicked;
    }

    // ------------------------------------------------------------------
    // 메뉴
    // ------------------------------------------------------------------

    public void DrawMenuPanel(Rectangle r)
    {
        // Registers as a press target, then draws a two-tone rounded panel with the accent bar
        // along its top.
        IsStablePressTarget(r);
        int radius = Sc(16f);
        RoundRect(r, new Color(92, 63, 39), radius);
        RoundRect(Inset(r, Sc(2f)), new Color(34, 26, 21, 250), radius - Sc(2f));
        DrawAccentBar(r);
        if (Contains(r, _mousePos)) HandCursorActive = true;
    }

    public void DrawAccentBar(Rectangle r)
    {
        // The bar is inset Sc(16) from both sides and split into thirds, with the middle taking
        // the remainder (width 100 gives 33, 34, 33), plus a faint glow strip just below it.
        int h = Math.Max(2, Sc(2f));
        int margin = Sc(16f);
        Rectangle bar = new(r.X + margin, r.Y + Sc(2f), r.Width - margin * 2, h);
        if (bar.Width <= 0) return;
        int third = bar.Width / 3;
        _sb.Draw(_pixel, new Rectangle(bar.X, bar.Y, third, h), AccentOrange);
        _sb.Draw(_pixel, new Rectangle(bar.X + third, bar.Y, bar.Width - third * 2, h), AccentHover);
        _sb.Draw(_pixel, new Rectangle(bar.Right - third, bar.Y, third, h), AccentOrange);
        _sb.Draw(_pixel, new Rectangle(bar.X, bar.Y + h, bar.Width, Sc(2f)), new Color((byte)255, (byte)160, (byte)90, (byte)70));
    }

    public bool MenuItem(Rectangle r, Texture2D? icon, string label, float size = 17f)
    {
        // The icon fits the row height less Sc(12), capped at Sc(28). The label starts two
        // paddings plus the icon width in, even when there is no icon. Click rules match Button.
        bool stable = IsStablePressTarget(r);
        bool hover = Contains(r, _mousePos);
        bool pressedInside = hover && Contains(r, _pressPos);
        if (hover)
        {
            HandCursorActive = true;
            RoundRect(r, new Color(255, 140, 66, 45), Sc(10f));
        }
        Color iconColor = hover ? HighlightLine : TextDim;
        int pad = Sc(14f);
        int iconSize = Math.Min(r.Height - Sc(12f), Sc(28f));
        if (icon != null)
            _sb.Draw(icon, new Rectangle(r.X + pad, r.Y + (r.Height - iconSize) / 2, iconSize, iconSize), iconColor);

        SpriteFontBase font = Font(size, 11);
        Vector2 textSize = font.MeasureString(label);
        Vector2 pos = new(r.X + pad * 2 + iconSize, r.Y + (r.Height - textSize.Y) / 2f);
        _sb.DrawString(font, label, new Vector2(pos.X + 1f, pos.Y + 1f), new Color(0, 0, 0, 180));
        _sb.DrawString(font, label, pos, hover ? AccentHover : new Color(232, 216, 200));
        return ConsumeIf((_mouseReleased && pressedInside && !_dragging) & stable);
    }

    public bool WarmButton(Rectangle r, string label, float size = 15f)
    {
        // Same click rules as Button, with a state-colored fill inside a fixed border.
        bool stable = IsStablePressTarget(r);
        bool hover = Contains(r, _mousePos);
        bool pressedInside = hover && Contains(r, _pressPos);
        if (hover) HandCursorActive = true;
        int radius = Sc(11f);
        Color fill = _mouseDown & pressedInside ? new Color(230, 116, 40) : hover ? new Color(120, 74, 40) : new Color(70, 48, 30);
        RoundRect(r, new Color(150, 96, 52), radius);
        RoundRect(Inset(r, Sc(1f)), fill, radius - Sc(1f));
        DrawTextCentered(label, r, size, hover ? Color.White : new Color(235, 220, 205));
        return ConsumeIf((_mouseReleased && pressedInside && !_dragging) & stable);
    }

    // ------------------------------------------------------------------
    // 색상 도우미 (미리 곱한 알파)
    // ------------------------------------------------------------------

    public static Color Premul(int r, int g, int b, int a)
    {
        // Scales RGB by a / 255 with integer division, giving the premultiplied form SpriteBatch's
        // default blending expects; Premul(255,255,255,18) is (18,18,18,18).
        return new Color(r * a / 255, g * a / 255, b * a / 255, a);
    }

    /// <summary>
    /// Named tints built through Premul.
    /// </summary>
    public static Color Steel(int a) => Premul(122, 145, 190, a);

    public static Color Ink(int a) => Premul(14, 18, 30, a);

    public static Color Sky(int a) => Premul(38, 168, 255, a);

    public static Color Cyan(int a) => Premul(20, 198, 255, a);

    public static Color Periwinkle(int a) => Premul(120, 150, 218, a);

    public static Color Gold(int a) => Premul(246, 196, 80, a);

    public static Color BorderColor(bool active, bool hover)
    {
        // Active takes precedence over hover.
        if (!active)
        {
            if (!hover)
                return Steel(108);
            return Cyan(160);
        }
        return Cyan(200);
    }

    public static Color RowFill(bool selected)
    {
        if (!selected)
            return Premul(7, 11, 22, 204);
        return Premul(12, 62, 122, 176);
    }

    public static Color CardFill(bool selected)
    {
        if (!selected)
            return Premul(15, 22, 40, 190);
        return Premul(5, 24, 60, 168);
    }

    public void DrawDefaultPanel(Rectangle r)
    {
        DrawPanel(r, null);
    }

    public bool TextButton(Rectangle r, string label, float size = 15f)
    {
        // Alias for Button, including key activation.
        return Button(r, label, size);
    }

    // ------------------------------------------------------------------
    // 토글 · 슬라이더
    // ------------------------------------------------------------------

    public bool Toggle(Rectangle r, string label, bool on, float size = 16f)
    {
        // Click rules match Button. The method only reports the click, so the caller flips on. The
        // label font shrinks one point at a time, down to 11, while the label is too wide for the
        // space left of the track, and is ellipsized if it still does not fit.
        bool stable = IsStablePressTarget(r);
        bool hover = Contains(r, _mousePos);
        bool pressedInside = hover && Contains(r, _pressPos);
        if (hover) HandCursorActive = true;

        int radius = Sc(9f);
        RoundRect(r, hover ? Cyan(76) : Premul(8, 12, 22, 46), radius);
        RoundRect(new Rectangle(r.X + Sc(1f), r.Y + Sc(1f), r.Width - Sc(2f), r.Height - Sc(2f)),
                  hover ? Premul(9, 30, 48, 126) : Premul(6, 10, 20, 62), Math.Max(1, radius - Sc(1f)));

        int trackWidth = Sc(46f);
        int trackHeight = Sc(24f);
        // Label space is the width minus left padding, gap, track and right padding; at scale 1,
        // 300 − 14 − 8 − 46 − 14 = 218.
        float available = r.Width - Sc(14f) - Sc(8f) - trackWidth - Sc(14f);
        float fontSize = size;
        SpriteFontBase font = Font(fontSize, 11);
        if (available > 0f && font.MeasureString(label).X > available)
        {
            while (fontSize > 11f && font.MeasureString(label).X > available)
            {
                fontSize--;
                font = Font(fontSize, 11);
            }
            if (font.MeasureString(label).X > available)
                label = Ellipsize(label, available, fontSize);
        }

        Vector2 textSize = font.MeasureString(label);
        Vector2 pos = new(r.X + Sc(14f), r.Y + (r.Height - textSize.Y) / 2f);
        Color textColor = on ? Color.White : new Color(188, 200, 214);
        _sb.DrawString(font, label, new Vector2(pos.X + 1f, pos.Y + 1f), new Color(0, 0, 0, 180));
        _sb.DrawString(font, label, pos, textColor);

        Rectangle track = new(r.Right - Sc(14f) - trackWidth, r.Y + (r.Height - trackHeight) / 2, trackWidth, trackHeight);
        RoundRect(new Rectangle(track.X + Sc(1f), track.Y + Sc(2f), track.Width, track.Height), Premul(0, 0, 0, 56), trackHeight / 2);
        RoundRect(track, on ? Cyan(hover ? 176 : 132) : Steel(hover ? 126 : 72), trackHeight / 2);
        RoundRect(new Rectangle(track.X + Sc(1f), track.Y + Sc(1f), track.Width - Sc(2f), track.Height - Sc(2f)),
                  on ? Premul(6, 52, 76, hover ? 206 : 188) : Premul(8, 12, 22, hover ? 194 : 174),
                  Math.Max(1, trackHeight / 2 - Sc(1f)));

        int knob = Sc(18f);
        // The knob rests at the right end when on and at the left when off.
        int knobX = on ? track.Right - Sc(3f) - knob : track.X + Sc(3f);
        Rectangle knobRect = new(knobX, track.Y + (track.Height - knob) / 2, knob, knob);
        RoundRect(new Rectangle(knobRect.X + Sc(1f), knobRect.Y + Sc(1f), knobRect.Width, knobRect.Height), Premul(0, 0, 0, 70), knob / 2);
        RoundRect(knobRect, on ? new Color(185, 246, 255, 235) : new Color(102, 116, 134, 225), knob / 2);
        if (on)
            RoundRect(new Rectangle(knobRect.X + knob / 2 - Sc(2f), knobRect.Y + knob / 2 - Sc(2f), Sc(4f), Sc(4f)), Cyan(150), Sc(2f));
        return ConsumeIf((_mouseReleased && pressedInside && !_dragging) & stable);
    }

    public bool Slider(int id, Rectangle r, string label, ref float value, float min, float max, string valueText, float size = 14f)
    {
        // Axis lock: a press in the enlarged hit area marks the slider pending, and the first
        // movement past the threshold decides. Mostly horizontal movement takes the drag and
        // tracks the pointer; vertical movement gives the slider up. A release without any drag
        // jumps to the tap point. Returns true when the value changed by more than 0.0005.
        bool hover = Contains(r, _mousePos);
        if (hover) HandCursorActive = true;

        SpriteFontBase font = Font(size);
        Vector2 labelPos = new(r.X + Sc(12f), r.Y + Sc(6f));
        _sb.DrawString(font, label, new Vector2(labelPos.X + 1f, labelPos.Y + 1f), new Color(0, 0, 0, 170));
        _sb.DrawString(font, label, labelPos, Color.White);

        SpriteFontBase valueFont = Font(size - 1f);
        Vector2 valueSize = valueFont.MeasureString(valueText);
        Vector2 valuePos = new(r.Right - Sc(12f) - valueSize.X, r.Y + Sc(7f));
        _sb.DrawString(valueFont, valueText, new Vector2(valuePos.X + 1f, valuePos.Y + 1f), new Color(0, 0, 0, 170));
        _sb.DrawString(valueFont, valueText, valuePos, new Color(190, 230, 240));

        int trackHeight = Sc(8f);
        Rectangle track = new(r.X + Sc(12f), r.Bottom - Sc(18f), r.Width - Sc(24f), trackHeight);
        float before = value;
        // A range of 0.0001 or less ignores input and shows the fill at zero.
        bool hasRange = max > min + 0.0001f;
        // The hit area reaches Sc(10) past each end and Sc(16) above the track, 34 scaled px tall.
        Rectangle hitArea = new(track.X - Sc(10f), track.Y - Sc(16f), track.Width + Sc(20f), Sc(34f));

        if (hasRange && _mousePressed && Contains(hitArea, _mousePos))
        {
            _sliderPendingId = id;
            _sliderAxisDecided = false;
        }
        if (hasRange && _mouseDown && _sliderPendingId == id && !_sliderAxisDecided)
        {
            Vector2 delta = _mousePos - _pressPos;
            float dx = MathF.Abs(delta.X);
            float dy = MathF.Abs(delta.Y);
            float threshold = DragThreshold * _fontScale;
            if (dx > threshold && dx > dy)
            {
                _sliderAxisDecided = true;
                _activeDragId = id;
            }
            else if (dy > threshold)
            {
                _sliderAxisDecided = true;
                _sliderPendingId = -1;
            }
        }
        if (hasRange && _activeDragId == id && _mouseDown)
        {
            // Maps pointer x to a value; with track x 100, width 200, pointer 150 and range 0..100
            // the result is 25.
            float t = Math.Clamp((_mousePos.X - track.X) / Math.Max(1f, (float)track.Width), 0f, 1f);
            value = min + (max - min) * t;
        }
        if (hasRange && _mouseReleased && _sliderPendingId == id && _activeDragId != id && !_dragging && Contains(hitArea, _mousePos))
        {
            float t = Math.Clamp((_mousePos.X - track.X) / Math.Max(1f, (float)track.Width), 0f, 1f);
            value = min + (max - min) * t;
        }
        if (_activeDragId == id && _mouseReleased)
            _activeDragId = -1;

        float fraction = hasRange ? Math.Clamp((value - min) / (max - min), 0f, 1f) : 0f;
        bool active = hover || _activeDragId == id;
        RoundRect(track, Steel(hover ? 92 : 66), trackHeight / 2);
        RoundRect(new Rectangle(track.X + Sc(1f), track.Y + Sc(1f), track.Width - Sc(2f), track.Height - Sc(2f)),
                  Premul(6, 11, 22, 170), Math.Max(1, trackHeight / 2 - Sc(1f)));
        // The fill is at least one track height wide so its rounded ends stay visible at low
        // values.
        int fillWidth = Math.Max(trackHeight, (int)(track.Width * fraction));
        RoundRect(new Rectangle(track.X, track.Y, fillWidth, track.Height), Cyan(active ? 170 : 130), trackHeight / 2);

        int knob = Sc(20f);
        // The knob is centered on the fraction point, so at the ends it overhangs the track by
        // half its width.
        int knobX = track.X + (int)(track.Width * fraction) - knob / 2;
        Rectangle knobRect = new(knobX, track.Y + trackHeight / 2 - knob / 2, knob, knob);
        RoundRect(new Rectangle(knobRect.X + Sc(1f), knobRect.Y + Sc(2f), knobRect.Width, knobRect.Height), Premul(0, 0, 0, 68), knob / 2);
        RoundRect(knobRect, new Color(185, 246, 255, active ? 245 : 220), knob / 2);
        return Math.Abs(value - before) > 0.0005f;
    }

    /// <summary>세 줄 메뉴 버튼.</summary>
    public void MenuButton(Rectangle r, bool active)
    {
        // Draws only and returns nothing, so the caller tests clicks on r itself.
        bool hover = Contains(r, _mousePos);
        int radius = Sc(8f);
        DrawButtonSurface(r, radius, active, hover, 1f);

        int lineWidth = r.Width - Sc(16f);
        int lineHeight = Math.Max(2, Sc(3f));
        int gap = Sc(5f);
        int x0 = r.X + Sc(8f);
        // Three bars centered vertically: with height 40, bar 3 and gap 5 they sit 11, 19 and 27
        // px from the top, the middle one covering 19–22 around the center.
        int y0 = r.Y + r.Height / 2 - (lineHeight + gap) - lineHeight / 2;
        Color dot = active | hover ? new Color(0xF6, 0xF8, 0xFA) : new Color(0xD7, 0xE4, 0xE8);
        for (int i = 0; i < 3; ++i)
            RoundRect(new Rectangle(x0, y0 + i * (lineHeight + gap), lineWidth, lineHeight), dot, Math.Max(1, lineHeight / 2));
        if (hover) HandCursorActive = true;
    }

    // ------------------------------------------------------------------
    // 아이콘 칸
    // ------------------------------------------------------------------

    public void IconTile(Rectangle r, Texture2D? icon, string? label, bool selected, bool favorite, float highlight, float opacity = 1f, string? vectorIcon = null)
    {
        // The surface is lit when selected or highlighted, and its hover argument is the selected
        // flag rather than the pointer. A vector icon name takes precedence over the texture. The
        // label and star fade with opacity, and a positive highlight adds a cyan overlay up to
        // alpha 120.
        float alpha = Math.Clamp(opacity, 0f, 1f);
        int radius = Sc(8f);
        DrawButtonSurface(r, radius, selected || highlight > 0f, selected, alpha);

        bool hasLabel = !string.IsNullOrEmpty(label);
        int iconSize = Math.Min(r.Width, r.Height) - Sc(hasLabel ? 20f : 14f);
        float iconCenterY = hasLabel ? r.Y + r.Height * 0.4f : r.Y + r.Height * 0.5f;
        if (!string.IsNullOrEmpty(vectorIcon))
        {
            DrawTileVectorIcon(vectorIcon, r, iconSize, iconCenterY, alpha, selected || highlight > 0f);
        }
        else if (icon != null && iconSize > 0)
        {
            Rectangle src = new(0, 0, icon.Width, icon.Height);
            // The texture is fitted into the icon box keeping its aspect ratio; 64×32 into 40
            // gives 40×20.
            float fit = Math.Min((float)iconSize / Math.Max(1, src.Width), (float)iconSize / Math.Max(1, src.Height));
            int w = Math.Max(1, (int)MathF.Round(src.Width * fit));
            int h = Math.Max(1, (int)MathF.Round(src.Height * fit));
            Rectangle dst = new(r.X + (r.Width - w) / 2, (int)MathF.Round(iconCenterY - h * 0.5f), w, h);
            _sb.Draw(icon, dst, src, Color.White * alpha);
        }

        if (!string.IsNullOrEmpty(label))
        {
            SpriteFontBase font = Font(11f, 9);
            Vector2 textSize = font.MeasureString(label);
            Vector2 pos = new(r.X + (r.Width - textSize.X) / 2f, r.Bottom - textSize.Y - Sc(3f));
            DrawOutlinedText(font, label, pos, Color.White, Premul(0, 32, 52, 230), Fade(225));
        }
        if (favorite)
        {
            SpriteFontBase starFont = Font(13f);
            Vector2 starPos = new(r.Right - starFont.MeasureString("★").X - Sc(3f), r.Y + Sc(1f));
            _sb.DrawString(starFont, "★", new Vector2(starPos.X + 1f, starPos.Y + 1f), new Color(0, 0, 0, Fade(160)));
            _sb.DrawString(starFont, "★", starPos, new Color(255, 214, 96, Fade(255)));
        }
        if (highlight > 0f)
            RoundRect(r, Cyan((int)Math.Clamp(highlight * 120f, 0f, 120f)), radius);
        if (Contains(r, _mousePos)) HandCursorActive = true;

        int Fade(int v) => (int)(v * alpha);
    }

    private void DrawTileVectorIcon(string name, Rectangle r, int size, float centerY, float alpha, bool lit)
    {
        // The color is multiplied by opacity so the strokes stay premultiplied.
        Color c = (lit ? new Color(246, 252, 254) : new Color(218, 234, 239)) * Math.Clamp(alpha, 0f, 1f);
        DrawVectorIcon(name, r, size, centerY, c);
    }

    /// <summary>벡터 아이콘을 사각형 가운데에 그린다.</summary>
    public void DrawVectorIcon(string name, Rectangle r, Color c, float ratio = 0.92f)
    {
        // The private overload multiplies by 0.92 again, so the drawn size comes out as ratio
        // times the shorter side; 50×40 at the default ratio draws about 36.8 px.
        int size = (int)(Math.Min(r.Width, r.Height) * ratio / 0.92f);
        DrawVectorIcon(name, r, size, r.Y + r.Height * 0.5f, c);
    }

    private void DrawVectorIcon(string name, Rectangle r, int size, float centerY, Color c)
    {
        // Icons are laid out in a unit square of side s (at least Sc(14)), centered horizontally
        // in r and vertically on centerY; every shape below uses fractions of s, and unknown names
        // draw nothing.
        float s = Math.Max((float)Sc(14f), size * 0.92f);
        float ox = r.X + (r.Width - s) * 0.5f;
        float top = centerY - s * 0.5f;
        float th = MathF.Max(1.35f, s * 0.073f);   // 선 두께: 아이콘 크기에 비례
        switch (name)
        {
            case "item":
                Seg(0.5f, 0.08f, 0.14f, 0.28f); Seg(0.5f, 0.08f, 0.86f, 0.28f);
                Seg(0.14f, 0.28f, 0.5f, 0.48f); Seg(0.86f, 0.28f, 0.5f, 0.48f);
                Seg(0.14f, 0.28f, 0.14f, 0.72f); Seg(0.86f, 0.28f, 0.86f, 0.72f);
                Seg(0.14f, 0.72f, 0.5f, 0.92f); Seg(0.86f, 0.72f, 0.5f, 0.92f);
                Seg(0.5f, 0.48f, 0.5f, 0.92f);
                return;
            case "job":
                Box(0.35f, 0.12f, 0.3f, 0.2f, 0.06f);
                Box(0.11f, 0.27f, 0.78f, 0.58f, 0.1f);
                Seg(0.13f, 0.53f, 0.42f, 0.53f);
                Seg(0.58f, 0.53f, 0.87f, 0.53f);
                Box(0.43f, 0.47f, 0.14f, 0.12f, 0.03f);
                return;
            case "ability":
                Seg(0.5f, 0.08f, 0.58f, 0.4f); Seg(0.58f, 0.4f, 0.9f, 0.5f);
                Seg(0.9f, 0.5f, 0.58f, 0.6f); Seg(0.58f, 0.6f, 0.5f, 0.92f);
                Seg(0.5f, 0.92f, 0.42f, 0.6f); Seg(0.42f, 0.6f, 0.1f, 0.5f);
                Seg(0.1f, 0.5f, 0.42f, 0.4f); Seg(0.42f, 0.4f, 0.5f, 0.08f);
                return;
            case "myinfo":
                Circle(0.5f, 0.3f, 0.17f);
                ArcAt(0.5f, 0.91f, 0.37f, 0.3f, MathF.PI, MathF.PI * 2, 12);
                return;
            case "friend":
                Circle(0.35f, 0.31f, 0.14f); Circle(0.67f, 0.36f, 0.12f);
                ArcAt(0.35f, 0.86f, 0.28f, 0.24f, MathF.PI, MathF.PI * 2, 10);
                ArcAt(0.68f, 0.88f, 0.24f, 0.21f, MathF.PI, MathF.PI * 2, 10);
                return;
            case "note":
                Box(0.09f, 0.21f, 0.82f, 0.6f, 0.08f);
                Seg(0.12f, 0.29f, 0.5f, 0.57f); Seg(0.5f, 0.57f, 0.88f, 0.29f);
                Seg(0.12f, 0.75f, 0.38f, 0.51f); Seg(0.88f, 0.75f, 0.62f, 0.51f);
                return;
            case "bus":
                Box(0.11f, 0.13f, 0.78f, 0.68f, 0.1f);
                Seg(0.17f, 0.55f, 0.83f, 0.55f);
                Seg(0.5f, 0.22f, 0.5f, 0.5f);
                Circle(0.3f, 0.82f, 0.08f); Circle(0.7f, 0.82f, 0.08f);
                return;
            case "web":
                Circle(0.5f, 0.5f, 0.4f);
                ArcAt(0.5f, 0.5f, 0.17f, 0.4f, 0f, MathF.PI * 2, 14);
                Seg(0.1f, 0.5f, 0.9f, 0.5f); Seg(0.16f, 0.3f, 0.84f, 0.3f); Seg(0.16f, 0.7f, 0.84f, 0.7f);
                return;
            case "settings":
                SliderRow(0.24f, 0.34f); SliderRow(0.5f, 0.68f); SliderRow(0.76f, 0.44f);
                return;
            case "map":
                Seg(0.08f, 0.28f, 0.36f, 0.16f); Seg(0.36f, 0.16f, 0.64f, 0.28f);
                Seg(0.64f, 0.28f, 0.92f, 0.16f); Seg(0.92f, 0.16f, 0.92f, 0.72f);
                Seg(0.92f, 0.72f, 0.64f, 0.84f); Seg(0.64f, 0.84f, 0.36f, 0.72f);
                Seg(0.36f, 0.72f, 0.08f, 0.84f); Seg(0.08f, 0.84f, 0.08f, 0.28f);
                Seg(0.36f, 0.16f, 0.36f, 0.72f); Seg(0.64f, 0.28f, 0.64f, 0.84f);
                return;
            case "voice":
                Box(0.4f, 0.1f, 0.2f, 0.4f, 0.1f);
                ArcAt(0.5f, 0.44f, 0.22f, 0.22f, 0f, MathF.PI, 12);
                Seg(0.5f, 0.66f, 0.5f, 0.82f); Seg(0.36f, 0.82f, 0.64f, 0.82f);
                return;
            case "photo":
                Box(0.1f, 0.3f, 0.8f, 0.54f, 0.1f);
                Seg(0.32f, 0.3f, 0.38f, 0.18f); Seg(0.38f, 0.18f, 0.62f, 0.18f);
                Seg(0.62f, 0.18f, 0.68f, 0.3f);
                Circle(0.5f, 0.57f, 0.15f);
                return;
            case "emote":
                Circle(0.5f, 0.5f, 0.4f);
                Seg(0.36f, 0.4f, 0.36f, 0.42f); Seg(0.64f, 0.4f, 0.64f, 0.42f);
                ArcAt(0.5f, 0.56f, 0.2f, 0.16f, 0.15f, MathF.PI - 0.15f, 10);
                break;
        }

        // Pt maps unit coordinates to the screen; Seg, Circle, ArcAt and Box pass the shared
        // thickness th and color c to RoundLine, Arc and RoundRectOutline.
        Vector2 Pt(float x, float y) => new(ox + x * s, top + y * s);

        void Seg(float ax, float ay, float bx, float by) =>
            RoundLine(Pt(ax, ay), Pt(bx, by), th, c);

        void Circle(float cx, float cy, float rad) =>
            Arc(Pt(cx, cy), rad * s, rad * s, 0f, MathF.PI * 2, 14, th, c);

        void ArcAt(float cx, float cy, float rx, float ry, float start, float end, int steps) =>
            Arc(Pt(cx, cy), rx * s, ry * s, start, end, steps, th, c);

        void Box(float x, float y, float w, float h, float rad) =>
            RoundRectOutline(ox + x * s, top + y * s, w * s, h * s, rad * s, th, c);

        // 가로줄 위에 손잡이 원 하나
        void SliderRow(float y, float knob)
        {
            // The line is split around the knob, leaving 0.035 of clearance beyond the 0.1 radius
            // on each side.
            Seg(0.1f, y, knob - 0.1f - 0.035f, y);
            Seg(knob + 0.1f + 0.035f, y, 0.9f, y);
            Circle(knob, y, 0.1f);
        }
    }

    private void Arc(Vector2 center, float rx, float ry, float start, float end, int steps, float thickness, Color c)
    {
        // Approximates an elliptical arc with steps straight RoundLine pieces. Angles are radians
        // and screen y points down, so π to 2π runs across the top half.
        Vector2 prev = center + new Vector2(MathF.Cos(start) * rx, MathF.Sin(start) * ry);
        for (int i = 1; i <= steps; i++)
        {
            float angle = MathHelper.Lerp(start, end, (float)i / steps);
            Vector2 next = center + new Vector2(MathF.Cos(angle) * rx, MathF.Sin(angle) * ry);
            RoundLine(prev, next, thickness, c);
            prev = next;
        }
    }

    /// <summary>모서리 r의 둥근 사각형 선을 긋고 모서리를 원호로 채운다.</summary>
    private void RoundRectOutline(float x, float y, float w, float h, float r, float t, Color c)
    {
        // The radius is clamped to half the shorter side. Straight sides run between corner
        // centers, and each corner is a quarter arc of three segments.
        r = MathF.Min(r, MathF.Min(w, h) * 0.5f);
        RoundLine(new Vector2(x + r, y), new Vector2(x + w - r, y), t, c);
        RoundLine(new Vector2(x + w, y + r), new Vector2(x + w, y + h - r), t, c);
        RoundLine(new Vector2(x + w - r, y + h), new Vector2(x + r, y + h), t, c);
        RoundLine(new Vector2(x, y + h - r), new Vector2(x, y + r), t, c);
        Arc(new Vector2(x + r, y + r), r, r, MathF.PI, MathF.PI * 1.5f, 3, t, c);
        Arc(new Vector2(x + w - r, y + r), r, r, MathF.PI * 1.5f, MathF.PI * 2, 3, t, c);
        Arc(new Vector2(x + w - r, y + h - r), r, r, 0f, MathF.PI * 0.5f, 3, t, c);
        Arc(new Vector2(x + r, y + h - r), r, r, MathF.PI * 0.5f, MathF.PI, 3, t, c);
    }

    /// <summary>갈색 톤의 세 줄 메뉴 버튼.</summary>
    public void MenuButtonWarm(Rectangle r, bool active)
    {
        // Draws only and returns nothing; active or hover brightens the fill and lines.
        bool hover = Contains(r, _mousePos);
        int radius = Sc(12f);
        RoundRect(r, new Color(0x5C, 0x3F, 0x27), radius);
        RoundRect(Inset(r, Sc(2f)),
                  active | hover ? new Color(0x40, 0x2C, 0x1C) : new Color(0x28, 0x1E, 0x18, 0xEB),
                  radius - Sc(2f));

        Color lineColor = active | hover ? HighlightLine : TextDim;
        int lineWidth = r.Width - Sc(16f);
        int lineHeight = Math.Max(2, Sc(3f));
        int gap = Sc(5f);
        int x0 = r.X + Sc(8f);
        int y0 = r.Y + r.Height / 2 - (lineHeight + gap) - lineHeight / 2;
        for (int i = 0; i < 3; ++i)
            RoundRect(new Rectangle(x0, y0 + i * (lineHeight + gap), lineWidth, lineHeight), lineColor, Math.Max(1, lineHeight / 2));
    }

    public static bool Contains(Rectangle r, Vector2 p)
    {
        // Edges count as inside on all sides, unlike Rectangle.Contains, which excludes the right
        // and bottom edges; a point exactly on r.Right is inside here.
        return p.X >= r.X && p.X <= r.Right && p.Y >= r.Y && p.Y <= r.Bottom;
    }

    // ------------------------------------------------------------------
    // 색상 선택기
    // ------------------------------------------------------------------

    private void EnsureColorPickerTextures()
    {
        // All three textures are created together, so checking one is enough.
        if (_hueStripTex != null) return;

        var hue = new Color[HueStripSize];
        // Hue runs down 256 texels; index 255 maps to 360°, which HsvToRgb wraps back to 0.
        for (int i = 0; i < HueStripSize; i++)
        {
            (byte r, byte g, byte b) = HsvToRgb(i / 255f * 360f, 1f, 1f);
            hue[i] = new Color((int)r, (int)g, (int)b);
        }
        _hueStripTex = new Texture2D(_gd, 1, HueStripSize);
        _hueStripTex.SetData(hue);

        var saturation = new Color[SvGradientSize];
        for (int i = 0; i < SvGradientSize; i++)
        {
            // The saturation overlay is premultiplied white fading from opaque at the left to
            // clear at the right; the value overlay darkens from clear at the top to opaque black
            // at the bottom. Drawn over a pure hue fill, the two form the saturation-value square.
            byte a = (byte)(255 - (int)(255f * i / 63f));
            saturation[i] = new Color(a, a, a, a);
        }
        _saturationTex = new Texture2D(_gd, SvGradientSize, 1);
        _saturationTex.SetData(saturation);

        var value = new Color[SvGradientSize];
        for (int i = 0; i < SvGradientSize; i++)
        {
            byte a = (byte)(int)(255f * i / 63f);
            value[i] = new Color((byte)0, (byte)0, (byte)0, a);
        }
        _valueTex = new Texture2D(_gd, 1, SvGradientSize);
        _valueTex.SetData(value);
    }

    public bool ColorPicker(int id, Rectangle r, ref float hue, ref float saturation, ref float value)
    {
        // The saturation-value field on the left and the hue strip on the right are separate drag
        // targets. Dragging updates the refs and returns true on every frame the drag is held,
        // even when the values did not change.
        EnsureColorPickerTextures();
        if (Contains(r, _mousePos)) HandCursorActive = true;

        int stripWidth = Math.Max(Sc(16f), r.Width / 10);
        int gap = Sc(10f);
        Rectangle field = new(r.X, r.Y, r.Width - stripWidth - gap, r.Height);
        Rectangle strip = new(r.Right - stripWidth, r.Y, stripWidth, r.Height);
        bool changed = false;
        int fieldId = id;
        // XOR with a nonzero constant yields an id different from id, so the strip and the field
        // own their drags separately.
        int stripId = id ^ 0x5000;

        if (_mousePressed && Contains(field, _mousePos))
            _activeDragId = fieldId;
        if (_activeDragId == fieldId && _mouseDown)
        {
            // With the field 200×200 at (0,0) and the pointer at (50,150), saturation is 0.25 and
            // value 0.25.
            saturation = Math.Clamp((_mousePos.X - field.X) / Math.Max(1, field.Width), 0f, 1f);
            value = 1f - Math.Clamp((_mousePos.Y - field.Y) / Math.Max(1, field.Height), 0f, 1f);
            changed = true;
        }
        if (_activeDragId == fieldId && _mouseReleased)
            _activeDragId = -1;

        if (_mousePressed && Contains(strip, _mousePos))
            _activeDragId = stripId;
        if (_activeDragId == stripId && _mouseDown)
        {
            // Hue follows pointer height: a quarter of the way down gives 90°.
            hue = Math.Clamp((_mousePos.Y - strip.Y) / Math.Max(1, strip.Height), 0f, 1f) * 360f;
            changed = true;
        }
        if (_activeDragId == stripId && _mouseReleased)
            _activeDragId = -1;

        (byte red, byte green, byte blue) = HsvToRgb(hue, 1f, 1f);
        _sb.Draw(_pixel, field, new Color((int)red, (int)green, (int)blue));
        _sb.Draw(_saturationTex, field, Color.White);
        _sb.Draw(_valueTex, field, Color.White);
        DrawOutline(field, new Color((byte)0, (byte)0, (byte)0, (byte)150), Sc(1f));

        float cx = field.X + saturation * field.Width;
        float cy = field.Y + (1f - value) * field.Height;
        // The cursor is dark over bright values and white over dark ones.
        DrawPickerCursor(new Vector2(cx, cy), Sc(7f), value > 0.5f ? new Color(20, 20, 20) : Color.White);

        _sb.Draw(_hueStripTex, strip, Color.White);
        DrawOutline(strip, new Color((byte)0, (byte)0, (byte)0, (byte)150), Sc(1f));
        float markerY = strip.Y + hue / 360f * strip.Height;
        Rectangle marker = new(strip.X - Sc(2f), (int)(markerY - Sc(2f)), strip.Width + Sc(4f), Sc(4f));
        RoundRect(marker, Color.White, Sc(2f));
        DrawOutline(marker, new Color((byte)0, (byte)0, (byte)0, (byte)160), 1);
        return changed;
    }

    public void DrawOutline(Rectangle r, Color c, int thickness)
    {
        // All four bars lie inside r.
        _sb.Draw(_pixel, new Rectangle(r.X, r.Y, r.Width, thickness), c);
        _sb.Draw(_pixel, new Rectangle(r.X, r.Bottom - thickness, r.Width, thickness), c);
        _sb.Draw(_pixel, new Rectangle(r.X, r.Y, thickness, r.Height), c);
        _sb.Draw(_pixel, new Rectangle(r.Right - thickness, r.Y, thickness, r.Height), c);
    }

    private void DrawPickerCursor(Vector2 center, int radius, Color c)
    {
        // A square ring centered on the point, with a one-pixel dark outline around it.
        int size = radius * 2;
        Rectangle box = new((int)(center.X - radius), (int)(center.Y - radius), size, size);
        DrawOutline(box, c, Math.Max(1, Sc(2f)));
        Rectangle shadow = new(box.X - 1, box.Y - 1, box.Width + 2, box.Height + 2);
        DrawOutline(shadow, new Color((byte)0, (byte)0, (byte)0, (byte)120), 1);
    }

    public static (byte R, byte G, byte B) HsvToRgb(float h, float s, float v)
    {
        // Hue in degrees is wrapped into 0..360 even when negative, so −30 becomes 330. For h 90,
        // s 1, v 1: chroma 1 and x 0.5 give (127,255,0) after truncation.
        h = (h % 360f + 360f) % 360f;
        float chroma = v * s;
        float x = chroma * (1f - MathF.Abs(h / 60f % 2f - 1f));
        float m = v - chroma;
        float r, g, b;
        if (h < 60f) { r = chroma; g = x; b = 0f; }
        else if (h < 120f) { r = x; g = chroma; b = 0f; }
        else if (h < 180f) { r = 0f; g = chroma; b = x; }
        else if (h < 240f) { r = 0f; g = x; b = chroma; }
        else if (h < 300f) { r = x; g = 0f; b = chroma; }
        else { r = chroma; g = 0f; b = x; }
        return ((byte)Math.Clamp((r + m) * 255f, 0f, 255f),
                (byte)Math.Clamp((g + m) * 255f, 0f, 255f),
                (byte)Math.Clamp((b + m) * 255f, 0f, 255f));
    }

    public static (float H, float S, float V) RgbToHsv(byte red, byte green, byte blue)
    {
        // Returns hue in degrees with saturation and value in 0..1; (255,128,0) gives about 30.1°,
        // 1, 1. Grays get hue 0, and black also gets saturation 0.
        float r = red / 255f;
        float g = green / 255f;
        float b = blue / 255f;
        float max = MathF.Max(r, MathF.Max(g, b));
        float min = MathF.Min(r, MathF.Min(g, b));
        float delta = max - min;
        float h = 0f;
        if (delta > 1e-06f)
        {
            if (max == r)
                h = 60f * ((g - b) / delta % 6f);
            else if (max == g)
                h = 60f * ((b - r) / delta + 2f);
            else
                h = 60f * ((r - g) / delta + 4f);
        }
        // The red branch's remainder is negative when blue exceeds green, so 360 is added.
        if (h < 0f)
            h += 360f;
        float s = max <= 1e-06f ? 0f : delta / max;
        return (h, s, max);
    }
}
