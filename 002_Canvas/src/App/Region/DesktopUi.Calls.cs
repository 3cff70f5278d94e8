global using UiRenderer = App.Region.DesktopUi;
using System.Collections.Generic;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace App.Region;

// The call shapes MainGame uses, each forwarded to the DesktopUi member doing that work.
public partial class DesktopUi
{
    public bool A() => IsDragging;
    public float a() => _fontScale;
    public bool b() => MouseReleased;
    public void c() => RestoreInput();
    public void I() => EndBatch();
    public void B(bool sc) => BeginBatch(sc);
    public void A(SpriteBatch sb, GraphicsDevice gd, Texture2D px, FontSystem fs, float s, Vector2 m, Vector2 p, bool down, bool up, int wh) => BeginFrame(sb, gd, px, fs, s, m, p, down, up, wh);
    public bool A(Rectangle r) => IsStablePressTarget(r);
    public void a(Rectangle r) => BlockInputUnder(r);
    public void C(Rectangle r) => CapturePanel(r);
    public Rectangle d(Rectangle r) => BeginClip(r);
    public void E(Rectangle r) => EndClip(r);
    public void f(Rectangle r) => DrawDefaultPanel(r);
    public int A(float v) => Sc(v);
    public void A(Rectangle r, Color c) => Fill(r, c);
    public void A(Rectangle r, Color? fill) => DrawPanel(r, fill);
    public void a(Rectangle r, Color c) => DrawSoftCircle(r, c);
    public void A(Rectangle r, Color c, float t) => DrawCheck(r, c, t);
    public void A(Rectangle r, Color c, int rad) => RoundRect(r, c, rad);
    public void a(Rectangle r, Color c, int w) => DrawOutline(r, c, w);
    public void A(Rectangle r, Color c0, Color c1, int rad, byte sh) => RoundGradient(r, c0, c1, rad, sh);
    public void A(Vector2 p0, Vector2 p1, float w, Color c) => Line(p0, p1, w, c);
    public void A(Viewport vp, byte al) => DimScreen(vp, al);
    public void A(string t, Vector2 pos, float s, Color c) => DrawText(t, pos, s, c);
    public void A(string t, Vector2 pos, float s, Color c, int al) => DrawText(t, pos, s, c, al);
    public void A(string t, Rectangle r, float s, Color c) => DrawTextCentered(t, r, s, c);
    public void a(string t, Rectangle r, float s, Color c, int al) => DrawTextCentered(t, r, s, c, al);
    public float a(string t, Rectangle r, float s, Color c) => DrawWrappedText(t, r, s, c);
    public float B(string t, Rectangle r, float s, Color c) => DrawWrappedTextCentered(t, r, s, c);
    public void A(string name, Rectangle r, Color c, float ratio) => DrawVectorIcon(name, r, c, ratio);
    public float A(string t, float s) => MeasureTextWidth(t, s);
    public string A(string t, float w, float s) => Ellipsize(t, w, s);
    public float A(string t, int w, float s) => MeasureWrappedHeight(t, w, s);
    public bool A(Rectangle r, string l, float s = 15f) => Button(r, l, s);
    public bool a(Rectangle r, string l, float s = 15f) => PrimaryButton(r, l, s);
    public bool B(Rectangle r, string l, float s) => WarmButton(r, l, s);
    public bool b(Rectangle r, string l, float s = 15f) => TextButton(r, l, s);
    public bool a(Rectangle r, bool key) => CloseButton(r, key);
    public bool A(Rectangle r, string l, bool on, float s) => Toggle(r, l, on, s);
    public bool A(int id, Rectangle r, string l, ref float value, float min, float max, string vt, float s) => Slider(id, r, l, ref value, min, max, vt, s);
    public bool A(int id, Rectangle r, ref Vector2 p) => DragHandle(id, r, ref p);
    public void A(int id, Rectangle r, float h, ref float y) => ScrollArea(id, r, h, ref y);
    public void A(Rectangle r, float h, float y, float time) => DrawScrollHint(r, h, y, time);
    public int A(int id, Rectangle r, IReadOnlyList<(Texture2D?, string)> cards, ref float y, int cols, int cw, int ch) => CardGrid(id, r, cards, ref y, cols, cw, ch);
    public bool A(int id, Rectangle r, ref float hue, ref float sat, ref float value) => ColorPicker(id, r, ref hue, ref sat, ref value);

    public static bool A(Rectangle r, Vector2 p) => Contains(r, p);
    public static string A(string t, int n) => SafePrefix(t, n);
    public static Color A(int r, int g, int b, int a) => Premul(r, g, b, a);
    public static Color a(int a) => Steel(a);
    public static Color a(uint a) => Steel((int)a);
    public static Color B(int a) => Ink(a);
    public static Color C(int a) => Cyan(a);
    public static Color a(bool on, bool hover) => BorderColor(on, hover);
    public static Color b(bool on) => CardFill(on);
    // The lower stop of the CardFill gradient: the same hue at about half the brightness.
    public static Color C(bool on) => on ? Premul(2, 11, 27, 162) : Premul(7, 10, 18, 184);
    public static Color fhc => AccentOrange;
    public static Color fhd => AccentHover;
    public static Color fhe => TextDim;
    public static Color fhf => HighlightLine;
    public static Color fhh => TextLight;
    public static Color flf => TextLight;

    public bool HandCursor { set => HandCursorActive = value; }
    public bool WantsHandCursor { set => HandCursorActive = value; }
    public bool fga { set => HandCursorActive = value; }
    public bool pointerCaptured { set => HandCursorActive = value; }
    public int Scale(float v) => Sc(v);
    public int Px(float v) => Sc(v);
    public float GetFontScale() => _fontScale;
    public float GetScale() => _fontScale;
    public float ScaleFactor() => _fontScale;
    public float TextScale() => _fontScale;
    public void Begin(SpriteBatch sb, GraphicsDevice gd, Texture2D px, FontSystem fs, float s) => BindGraphics(sb, gd, px, fs, s);
    public void Begin(SpriteBatch sb, GraphicsDevice gd, Texture2D px, FontSystem fs, float s, Vector2 m, Vector2 p, bool down, bool up, int wh) => BeginFrame(sb, gd, px, fs, s, m, p, down, up, wh);
    public void BeginFrame() => EvictRoundGradients();
    public void Dispose() => DisposeResources();
    public bool Clicked() => MouseReleased;
    public bool IsPointerDown() => MouseDown;
    public Vector2 PointerPosition() => MousePos;
    public bool HasOpenPanel() => PanelDrawn;
    public bool ClickConsumed() => IsDragging;
    public bool IsInputCaptured() => IsDragging;
    public bool IsInputBlocked() => IsDragging;
    public bool IsPointerCaptured() => IsDragging;
    public bool IsPointerConsumed() => IsDragging;
    public bool IsPopupOpen() => IsDragging;
    public bool IsScrollDragging() => IsDragging;
    public bool IsScrolling() => IsDragging;
    public Rectangle PushClip(Rectangle r) => BeginClip(r);
    public void PopClip(Rectangle prev) => EndClip(prev);
    public void EndScroll(Rectangle prev) => EndClip(prev);
    public void EndScroll(Rectangle r, float h, float y, float time) => DrawScrollHint(r, h, y, time);
    public void BeginScroll(int id, Rectangle r, float h, ref float y) => ScrollArea(id, r, h, ref y);
    public void HandleScroll(int id, Rectangle r, float h, ref float y) => ScrollArea(id, r, h, ref y);
    public void Scroll(int id, Rectangle r, float h, ref float y) => ScrollArea(id, r, h, ref y);
    public void UpdateScroll(int id, Rectangle r, float h, ref float y) => ScrollArea(id, r, h, ref y);
    public bool DragTitleBar(int id, Rectangle r, ref Vector2 p) => DragHandle(id, r, ref p);
    public bool HandleDrag(int id, Rectangle r, ref Vector2 p) => DragHandle(id, r, ref p);
    public int CharIndexAt(string t, float ox, float x, float s) => CaretIndexAt(t, ox, x, s);
    public int CharIndexAt(string t, Rectangle r, float s, float x, float y) => CaretIndexAtPoint(t, r, s, x, y);
    public float MeasureText(string t, float s) => MeasureTextWidth(t, s);
    public bool DrawButton(Rectangle r, string l, float s) => Button(r, l, s);
    public bool DrawSelectedButton(Rectangle r, string l, float s) => WarmButton(r, l, s);
    public void Frame(Rectangle r) => DrawDefaultPanel(r);
    public void DrawLine(Vector2 p0, Vector2 p1, float w, Color c) => Line(p0, p1, w, c);
    public void FillRect(Rectangle r, Color c) => Fill(r, c);
    public void FillRect(Rectangle r, Color c, int rad) => RoundRect(r, c, rad);
    public void FillRounded(Rectangle r, Color c, int rad) => RoundRect(r, c, rad);
    public void FillRoundedRect(Rectangle r, Color c, int rad) => RoundRect(r, c, rad);
    public void Text(string t, Vector2 pos, float s, Color c) => DrawText(t, pos, s, c);
    public void Text(string t, Rectangle r, float s, Color c) => DrawTextCentered(t, r, s, c);
    public void DrawText(string t, Rectangle r, float s, Color c) => DrawTextCentered(t, r, s, c);
    public void DrawCenteredText(string t, Rectangle r, float s, Color c) => DrawTextCentered(t, r, s, c);
    public int DrawList(int id, Rectangle r, IReadOnlyList<string> items, IReadOnlyList<Texture2D> icons, IReadOnlyList<Color> colors, ref float y, int rh, float fs) => ListBox(id, r, items, icons, colors, ref y, rh, fs);
    public int IconGrid(int id, Rectangle r, IReadOnlyList<(Texture2D?, string)> cards, ref float y, int cols, int cw, int ch) => CardGrid(id, r, cards, ref y, cols, cw, ch);

    public static Color TitleColor => TextLight;
    public static Color TextColor => TextLight;
    public static Color Rgba(int r, int g, int b, int a) => Premul(r, g, b, a);
    public static bool Hit(Rectangle r, Vector2 p) => Contains(r, p);
    public static bool HitTest(Rectangle r, Vector2 p) => Contains(r, p);
    public static Color Accent(int a) => Cyan(a);
    public static Color AccentColor(int a) => Cyan(a);
    public static Color Field(int a) => Ink(a);
    public static Color RowFill(int a) => Ink(a);
    public static Color BorderColor(int a) => Steel(a);
    public static Color Frame(int a) => Steel(a);
    public static Color SlotBorderColor(bool on, bool hover) => BorderColor(on, hover);
    public static Color SlotBorderColor(bool on) => C(on);
    public static Color SlotBottomColor(bool on) => C(on);
}
