/*
 * A dark-themed color picker window that combines a hue strip, a saturation/value field, RGB
 * sliders, RGB and hex text boxes, current and original swatches, a recent-color grid and two
 * optional percentage sliders. Every input writes currentColor together with the hue, currentSat
 * and currentVal state, then redraws the views and rewrites the other inputs. While the code
 * writes to those inputs, updatingInputs makes their change handlers return early, so edits don't
 * loop back. Show loads the color with colorChanged muted, Accept records the color in the recent
 * list and reports it, and Cancel, Escape or a user close only hides the window and raises closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Widgets;

namespace Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ColorPickerControl : DpiAwareControl
{
    /// <summary>
    /// Dark palette: field fills the text inputs, border outlines the swatches, and fg colors label
    /// and input text.
    /// </summary>
    private static readonly Color bg = Color.FromArgb(30, 30, 30);
    private static readonly Color field = Color.FromArgb(45, 45, 45);
    private static readonly Color border = Color.FromArgb(70, 70, 70);
    private static readonly Color fg = Color.FromArgb(220, 220, 220);
    private static readonly Color accent = Color.FromArgb(0, 122, 204);

    /// <summary>
    /// This list is static, so every picker instance shares one most-recent-first history, and it
    /// outlives hiding; Accept keeps it at most MaxRecent long.
    /// </summary>
    private static readonly List<Color> recentColors = new();

    /// <summary>
    /// Both bitmaps are 256 pixels wide, and RenderField also uses this width as the row stride of
    /// fieldPixels.
    /// </summary>
    private const int HueWidth = 256;
    private const int HueHeight = 30;
    private const int FieldHeight = 180;
    /// <summary>
    /// Swatches are 25 units square on a 30-unit pitch, with six per row, so MaxRecent of 12 fills
    /// two rows.
    /// </summary>
    private const int SwatchSize = 25;
    private const int SwatchGap = 5;
    private const int SwatchColumns = 6;
    private const int MaxRecent = 12;

    /// <summary>
    /// wheel hosts the horizontal hue strip and valueBar hosts the saturation/value field, as the
    /// paint and pointer handlers below show.
    /// </summary>
    private readonly CheckControl wheel;
    private readonly CheckControl valueBar;
    private readonly CheckControl currentSwatch;
    private readonly CheckControl originalSwatch;
    private readonly CheckControl recentGrid;
    private readonly SliderBar rSlider;
    private readonly SliderBar gSlider;
    private readonly SliderBar bSlider;
    private readonly ClientTextInput rField, gField, bField, hexField;
    private readonly ActionButton okButton;
    private readonly ActionButton cancelButton;
    private readonly Imaging.Bitmap hueBitmap;
    private readonly Imaging.Bitmap fieldBitmap;
    /// <summary>
    /// This must hold HueWidth × FieldHeight ints, because RenderField writes that many indices and
    /// copies the whole array into a locked region of that size.
    /// </summary>
    private readonly int[] fieldPixels;
    private readonly Pen markerPen;
    private readonly Pen markerOutlinePen;

    /// <summary>
    /// These are percentage sliders that Show seeds clamped to 0..200, and boostControls lists what
    /// SetBoostVisible shows or hides.
    /// </summary>
    private readonly SliderBar repSlider;
    private readonly SliderBar fanSlider;
    private readonly TextLabel repValueLabel, fanValueLabel;
    private readonly ControlBase[] boostControls;

    /// <summary>
    /// This is true while the boost controls are displayed; when it is false, BoostAValue and
    /// BoostBValue report 100.
    /// </summary>
    private bool jammed;
    /// <summary>
    /// Hue is in degrees, and sat and val run 0..1; they are kept apart from currentColor so that
    /// PickSatVal can drive saturation or value to 0 without losing the hue.
    /// </summary>
    private float hue;
    private float currentSat;
    private float currentVal;
    /// <summary>
    /// lastCommitted is the color last passed to SelectedColor; the original swatch paints it, and
    /// clicking that swatch restores it.
    /// </summary>
    private Color currentColor;
    private Color lastCommitted;
    private bool updatingInputs;
    /// <summary>
    /// This is true only during Show's setup, which keeps RaiseColorChanged silent while color and
    /// boost values load.
    /// </summary>
    private bool syncing;
    private Action<Color> colorChanged;
    private Action<Color> onColorCommitted;
    private Action closed;

    /// <summary>
    /// When the boost controls are displayed, this returns the rep slider's value; otherwise it
    /// returns 100.
    /// </summary>
    public int BoostAValue
    {
        get
        {
            if (!jammed)
            {
                return 100;
            }

            return repSlider.GetValue();
        }
    }

    public int BoostBValue
    {
        get
        {
            if (!jammed)
            {
                return 100;
            }

            return fanSlider.GetValue();
        }
    }

    /// <summary>
    /// colorChanged fires on each live edit unless syncing is set, onColorCommitted fires only from
    /// Accept, and closed fires only from Cancel.
    /// </summary>
    public void SubscribeColorChanged(Action<Color> handler)
    {
        colorChanged += handler;
    }

    public void UnsubscribeColorChanged(Action<Color> handler)
    {
        colorChanged -= handler;
    }

    public void SubscribeColorPicked(Action<Color> handler)
    {
        onColorCommitted += handler;
    }

    public void UnsubscribeColorPicked(Action<Color> handler)
    {
        onColorCommitted -= handler;
    }

    public void SubscribeClosed(Action handler)
    {
        closed += handler;
    }

    public void UnsubscribeClosed(Action handler)
    {
        closed -= handler;
    }

    /// <summary>
    /// The setter also resets lastCommitted, so the original swatch follows it, and ApplyColor
    /// pushes the color into every view and input.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color SelectedColor
    {
        get => currentColor;
        set
        {
            currentColor = value;
            lastCommitted = value;
            ApplyColor(value);
        }
    }

    /// <summary>
    /// Converts unscaled layout units to device pixels through the base class's ScaleValue.
    /// </summary>
    private Point ScaledPoint(int x, int y)
    {
        return new Point(ScaleValue(x), ScaleValue(y));
    }

    private Size ScaledSize(int width, int height)
    {
        return new Size(ScaleValue(width), ScaleValue(height));
    }

    /// <summary>
    /// The label is not kept in a field, so its text can't be changed after creation.
    /// </summary>
    private void AddLabel(string text, int x, int y)
    {
        TextLabel label = new TextLabel();
        label.Text = text;
        label.SetLocation(ScaledPoint(x, y + 3));
        label.SetAutoSize(true);
        label.SetForegroundColor(fg);
        label.Font = new Font("맑은 고딕", 9f, FontFamilyKind.Proportional, FontCharset.Default, 0);
        Children.Add(label);
    }

    /// <summary>
    /// The 0..255 range matches one RGB channel byte.
    /// </summary>
    private SliderBar CreateSlider(int x, int y, int width)
    {
        SliderBar slider = new SliderBar();
        slider.SetLocation(ScaledPoint(x, y));
        slider.SetAutoSize(false);
        slider.SetOuterSize(ScaledSize(width, 35));
        slider.SetMinimum(0);
        slider.SetMaximum(255);
        slider.SetOrientation(ScrollMode.Horizontal);
        slider.SetBackgroundColor(bg);
        slider.SetTabStop(false);
        Children.Add(slider);
        return slider;
    }

    private ClientTextInput CreateTextInput(int x, int y, int width)
    {
        ClientTextInput input = new ClientTextInput();
        input.SetLocation(ScaledPoint(x, y));
        input.SetOuterSize(ScaledSize(width, 28));
        input.SetBackgroundColor(field);
        input.SetForegroundColor(fg);
        ((IFocusable)input).SetBorder(BorderKind.FixedSingle);
        input.Font = new Font("Consolas", 9f, FontFamilyKind.Monospace, FontCharset.Default, 0);
        ((IFocusable)input).SetTextAlignment(LabelAlignment.Center);
        Children.Add(input);
        return input;
    }

    /// <summary>
    /// With syncing set, loading the color and the boost values raises no colorChanged, and the
    /// finally block clears the flag even if a setter throws. A null boost hides the boost sliders
    /// and seeds both with 100, while (250, -5) becomes 200 and 0.
    /// </summary>
    public void Show(NativeWindow owner, Color color, (int, int)? boost = null)
    {
        syncing = true;
        try
        {
            SelectedColor = color;
            SetBoostVisible(boost != null);
            repSlider.SetValue(Math.Clamp(boost?.Item1 ?? 100, 0, 200));
            fanSlider.SetValue(Math.Clamp(boost?.Item2 ?? 100, 0, 200));
        }
        finally
        {
            syncing = false;
        }

        // A window that is already visible keeps its position and is only brought forward.
        if (IsShown())
        {
            ActivateWindow();
            return;
        }

        RefreshLayout();
        PlaceBeside(owner);
        base.Show(owner);
    }

    /// <summary>
    /// The early return stops a repeated call from growing or shrinking the height twice. Showing
    /// the controls moves OK and Cancel to y 385 and adds 70 scaled units of height; hiding
    /// reverses both.
    /// </summary>
    private void SetBoostVisible(bool on)
    {
        if (jammed == on)
        {
            return;
        }

        jammed = on;
        int delta = (on ? 1 : 0) * 70;
        foreach (ControlBase control in boostControls)
        {
            control.SetDisplayed(on);
        }

        okButton.SetLocation(ScaledPoint(280, 315 + delta));
        cancelButton.SetLocation(ScaledPoint(375, 315 + delta));

        SetContentSize(new Size(GetContentSize().Width, GetContentSize().Height + (on ? ScaleValue(70) : -ScaleValue(70))));
    }

    /// <summary>
    /// The window goes to the owner's right with an 8-unit gap, flips to the left if it would
    /// overflow, centers over the owner if that passes the left edge, then is clamped into the
    /// working area. For example, with a work area of 0..1920, an owner right edge of 1800 and a
    /// width of 500, x starts at 1808, which overflows, so it flips left.
    /// </summary>
    private void PlaceBeside(NativeWindow owner)
    {
        Rectangle work = ScreenHelper.FromControl(owner).GetWorkingArea();
        int x = owner.GetRight() + ScaleValue(8);
        int y = owner.GetTop();
        if (x + GetWidth() > work.Right)
        {
            x = owner.GetLeft() - GetWidth() - ScaleValue(8);
        }

        if (x < work.Left)
        {
            x = owner.GetLeft() + (owner.GetWidth() - GetWidth()) / 2;
        }

        // Math.Max keeps the upper bound at least the lower bound, since Math.Clamp throws when
        // min exceeds max, as it would for a window larger than the work area.
        x = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - GetWidth()));
        y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - GetHeight()));
        SetLocation(new Point(x, y));
    }

    /// <summary>
    /// A call while hidden, such as a second Enter, does nothing. Removing before inserting moves
    /// an existing equal color to the front instead of duplicating it.
    /// </summary>
    private void Accept()
    {
        if (!IsShown())
        {
            return;
        }

        recentColors.Remove(currentColor);
        recentColors.Insert(0, currentColor);
        // Only one color is added per call, so dropping the single entry at index 12 keeps the
        // count at 12 or fewer.
        if (recentColors.Count > MaxRecent)
        {
            recentColors.RemoveAt(MaxRecent);
        }

        Hide();
        onColorCommitted?.Invoke(currentColor);
    }

    /// <summary>
    /// The recent list is left alone, and currentColor is not reverted.
    /// </summary>
    private void Cancel()
    {
        if (!IsShown())
        {
            return;
        }

        Hide();
        closed?.Invoke();
    }

    /// <summary>
    /// Column x gets hue x/255 × 360, so x=128 gives about 180.7°, and x=255 gives 360°, which
    /// HsvToColor wraps to red. Every row holds the same color. The finally block unlocks the
    /// bitmap even if the copy throws.
    /// </summary>
    private void BuildHueBitmap()
    {
        int[] pixels = new int[HueWidth * HueHeight];
        for (int x = 0; x < HueWidth; x++)
        {
            int argb = HsvToColor(x / (HueWidth - 1f) * 360f, 1f, 1f).ToArgb();
            for (int y = 0; y < HueHeight; y++)
            {
                pixels[y * HueWidth + x] = argb;
            }
        }

        FilterOptions data = hueBitmap.LockBits(new Rectangle(0, 0, HueWidth, HueHeight),
            BitmapFormat.WriteOnly, PixelFormat.Argb32);
        try
        {
            Marshal.Copy(pixels, 0, data.Handle, pixels.Length);
        }
        finally
        {
            hueBitmap.UnlockBits(data);
        }
    }

    // S across / V down for the current hue.
    private void RenderField()
    {
        int[] pixels = fieldPixels;
        // Row y has value 1 − y/179, so the top row is full brightness and the bottom row is
        // black, while column x has saturation x/255. That is 46,080 conversions on every hue
        // change.
        for (int y = 0; y < FieldHeight; y++)
        {
            float v = 1f - y / (float)(FieldHeight - 1);
            int rowOffset = y * HueWidth;
            for (int x = 0; x < HueWidth; x++)
            {
                pixels[rowOffset + x] = HsvToColor(hue, x / (HueWidth - 1f), v).ToArgb();
            }
        }

        FilterOptions data = fieldBitmap.LockBits(new Rectangle(0, 0, HueWidth, FieldHeight),
            BitmapFormat.WriteOnly, PixelFormat.Argb32);
        try
        {
            Marshal.Copy(pixels, 0, data.Handle, pixels.Length);
        }
        finally
        {
            fieldBitmap.UnlockBits(data);
        }

        valueBar.Redraw();
    }

    /// <summary>
    /// The 256-pixel strip is stretched to the control with nearest-neighbor sampling. The marker
    /// sits at hue/360 × (w−1), so hue 180 at w=256 gives x=127, and the outline rectangle extends
    /// 1 pixel past the inner one on each side.
    /// </summary>
    private void OnHuePaint(object sender, PaintEventArgs e)
    {
        Canvas g = e.Renderer;
        g.Hinting = HintingMode.NearestNeighbor;
        g.Options = OptionSet.Half;
        int w = wheel.GetWidth();
        int h = wheel.GetHeight();
        g.DrawBitmap(hueBitmap, new Rectangle(0, 0, w, h));
        int x = (int)(hue / 360f * (w - 1));
        g.DrawRectangle(markerPen, x - ScaleValue(3), 0, ScaleValue(6), h - 1);
        g.DrawRectangle(markerOutlinePen, x - ScaleValue(4), -1, ScaleValue(8), h + 1);
    }

    /// <summary>
    /// Antialiasing is switched on only after the bitmap is drawn, so only the marker ellipses are
    /// smoothed. Saturation sets the marker's x, and 1 − value sets its y.
    /// </summary>
    private void OnFieldPaint(object sender, PaintEventArgs e)
    {
        Canvas g = e.Renderer;
        g.Hinting = HintingMode.NearestNeighbor;
        g.Options = OptionSet.Half;
        int w = valueBar.GetWidth();
        int h = valueBar.GetHeight();
        g.DrawBitmap(fieldBitmap, new Rectangle(0, 0, w, h));
        g.Antialias = AntialiasMode.AntiAlias;
        int cx = (int)(currentSat * (w - 1));
        int cy = (int)((1f - currentVal) * (h - 1));
        int dot = ScaleValue(6);
        int halo = ScaleValue(7);
        g.DrawEllipse(markerPen, cx - dot, cy - dot, dot * 2, dot * 2);
        g.DrawEllipse(markerOutlinePen, cx - halo, cy - halo, halo * 2, halo * 2);
    }

    /// <summary>
    /// The border is drawn at size − 1 so its right and bottom edges stay inside the control.
    /// </summary>
    private static void PaintSwatch(Canvas g, Color c, Size size)
    {
        using (ColorBrush fill = new ColorBrush(c))
        {
            g.FillRectangle(fill, 0, 0, size.Width, size.Height);
            using (Pen edge = new Pen(border, 1f))
            {
                g.DrawRectangle(edge, 0, 0, size.Width - 1, size.Height - 1);
            }
        }
    }

    /// <summary>
    /// Entry i goes to column i % 6 and row i / 6 on a 30-unit pitch, so i=7 lands at (30, 30)
    /// before scaling.
    /// </summary>
    private void OnRecentPaint(object sender, PaintEventArgs e)
    {
        int cell = ScaleValue(SwatchSize);
        int step = ScaleValue(30);
        using Pen edge = new Pen(border, 1f);
        List<Color> listCopy = recentColors;
        int limit = Math.Min(listCopy.Count, MaxRecent);
        for (int i = 0; i < limit; i++)
        {
            int x = (i % SwatchColumns) * step;
            int y = (i / SwatchColumns) * step;
            using ColorBrush brush = new ColorBrush(listCopy[i]);
            e.Renderer.FillRectangle(brush, x, y, cell, cell);
            e.Renderer.DrawRectangle(edge, x, y, cell - 1, cell - 1);
        }
    }

    /// <summary>
    /// The click maps to a cell on the same 30-unit pitch, so the gap beside a swatch counts as
    /// part of it. At scale 1, (65, 35) gives column 2 and row 1, which is index 8. Clicks right of
    /// the six columns or past the list's end are ignored, and picking a color does not commit it.
    /// </summary>
    private void OnRecentClick(object sender, PointerEventArgs e)
    {
        int cell = ScaleValue(30);
        int column = e.X / cell;
        int row = e.Y / cell;
        if (column >= SwatchColumns) return;
        int index = row * SwatchColumns + column;
        if (index >= 0 && index < recentColors.Count)
        {
            ApplyColor(recentColors[index]);
        }
    }

    /// <summary>
    /// x is quantized to 0..255 across the strip width and then turned into degrees, so x=128 at
    /// width 256 gives 180.7°. Saturation and value are kept, and the field is re-rendered because
    /// its pixels depend on hue.
    /// </summary>
    private void PickHue(int x)
    {
        int h = Math.Clamp((int)Math.Round(x * 255f / Math.Max(1, wheel.GetWidth() - 1)), 0, 255);
        hue = h / 255f * 360f;
        RenderField();
        wheel.Redraw();
        currentColor = HsvToColor(hue, currentSat, currentVal);
        SyncInputs();
    }

    /// <summary>
    /// Saturation snaps to 256 steps and value snaps to the field's 180 rows, with the top row as
    /// value 1. Pointer positions outside the control are clamped, and hue is left untouched.
    /// </summary>
    private void PickSatVal(int x, int y)
    {
        int s = Math.Clamp((int)Math.Round(x * 255f / Math.Max(1, valueBar.GetWidth() - 1)), 0, 255);
        int v = Math.Clamp((int)Math.Round(y * (FieldHeight - 1f) / Math.Max(1, valueBar.GetHeight() - 1)), 0, FieldHeight - 1);
        currentSat = s / 255f;
        currentVal = 1f - v / (float)(FieldHeight - 1);
        valueBar.Redraw();
        currentColor = HsvToColor(hue, currentSat, currentVal);
        SyncInputs();
    }

    /// <summary>
    /// Rewrites the sliders, the RGB boxes and the uppercase hex text from currentColor, so
    /// (255,128,0) becomes "#FF8000". The flag is cleared before the notification, so a
    /// subscriber's writes to the inputs are handled normally.
    /// </summary>
    private void SyncInputs()
    {
        if (updatingInputs)
        {
            return;
        }

        updatingInputs = true;
        rSlider.SetValue(currentColor.R);
        gSlider.SetValue(currentColor.G);
        bSlider.SetValue(currentColor.B);
        rField.Text = currentColor.R.ToString();
        gField.Text = currentColor.G.ToString();
        bField.Text = currentColor.B.ToString();
        hexField.Text = $"#{currentColor.R:X2}{currentColor.G:X2}{currentColor.B:X2}";
        currentSwatch.Redraw();
        updatingInputs = false;
        RaiseColorChanged();
    }

    /// <summary>
    /// Resets everything from an RGB color: it derives HSV again, re-renders the field, redraws
    /// every view including the original swatch, and rewrites all the inputs.
    /// </summary>
    private void ApplyColor(Color color)
    {
        currentColor = color;
        ColorToHsv(color, out hue, out currentSat, out currentVal);
        RenderField();
        wheel.Redraw();
        valueBar.Redraw();
        originalSwatch.Redraw();
        SyncInputs();
    }

    /// <summary>
    /// The flags name the source of the value, so the control being edited is not overwritten.
    /// Slider changes rewrite the boxes and hex, hex input rewrites the sliders and boxes, and
    /// RGB-box input rewrites the sliders and hex. HSV is derived from RGB again, so any gray
    /// resets hue to 0.
    /// </summary>
    private void ApplyRgb(int r, int g, int b, bool fromSliders, bool fromHex)
    {
        currentColor = Color.FromArgb(r, g, b);
        ColorToHsv(currentColor, out hue, out currentSat, out currentVal);
        updatingInputs = true;
        if (!fromSliders)
        {
            rSlider.SetValue(r);
            gSlider.SetValue(g);
            bSlider.SetValue(b);
        }

        if (fromSliders || fromHex)
        {
            rField.Text = r.ToString();
            gField.Text = g.ToString();
            bField.Text = b.ToString();
        }

        if (!fromHex)
        {
            hexField.Text = $"#{r:X2}{g:X2}{b:X2}";
        }

        updatingInputs = false;
        RenderField();
        wheel.Redraw();
        valueBar.Redraw();
        currentSwatch.Redraw();
        RaiseColorChanged();
    }

    private void OnSliderChanged(object sender, EventArgs e)
    {
        if (updatingInputs)
        {
            return;
        }

        ApplyRgb(rSlider.GetValue(), gSlider.GetValue(), bSlider.GetValue(), true, false);
    }

    /// <summary>
    /// The color changes only when all three boxes parse. Out-of-range numbers are clamped for the
    /// color but left as typed, so "300" stays in the box while red becomes 255.
    /// </summary>
    private void OnRgbTextChanged(object sender, EventArgs e)
    {
        if (updatingInputs)
        {
            return;
        }

        if (int.TryParse(rField.Text, out int r) &&
            int.TryParse(gField.Text, out int g) &&
            int.TryParse(bField.Text, out int b))
        {
            ApplyRgb(
                Math.Clamp(r, 0, 255),
                Math.Clamp(g, 0, 255),
                Math.Clamp(b, 0, 255),
                false,
                false);
        }
    }

    /// <summary>
    /// Surrounding whitespace and leading '#' characters are stripped, and exactly six characters
    /// must remain. "#1e90ff" gives (30,144,255), while non-hex digits make Convert.ToInt32 throw
    /// and nothing changes.
    /// </summary>
    private void OnHexChanged(object sender, EventArgs e)
    {
        if (updatingInputs)
        {
            return;
        }

        string text = hexField.Text.Trim().TrimStart('#');
        if (text.Length != 6)
        {
            return;
        }

        try
        {
            int r = Convert.ToInt32(text.Substring(0, 2), 16);
            int g = Convert.ToInt32(text.Substring(2, 2), 16);
            int b = Convert.ToInt32(text.Substring(4, 2), 16);
            ApplyRgb(r, g, b, false, true);
        }
        catch
        {
            // Invalid value; leave the wheel and other fields
        }
    }

    /// <summary>
    /// The boost slider handlers call this too, so subscribers hear boost changes through the same
    /// callback even when the color is unchanged.
    /// </summary>
    private void RaiseColorChanged()
    {
        if (!syncing)
        {
            colorChanged?.Invoke(currentColor);
        }
    }

    /// <summary>
    /// The hue is split into six 60° sectors, with 360° wrapping to sector 0 through % 6. Channels
    /// are truncated rather than rounded, so hue 30° at full saturation and value gives f=0.5,
    /// t2=0.5 and the color (255,127,0).
    /// </summary>
    private static Color HsvToColor(float hue, float sat, float val)
    {
        int hi = ((int)(hue / 60f)) % 6;
        float f = hue / 60f - (int)(hue / 60f);
        float p = val * (1f - sat);
        float q = val * (1f - f * sat);
        float t2 = val * (1f - (1f - f) * sat);

        float r, g, b;
        switch (hi)
        {
            case 0: r = val; g = t2; b = p; break;
            case 1: r = q; g = val; b = p; break;
            case 2: r = p; g = val; b = t2; break;
            case 3: r = p; g = q; b = val; break;
            case 4: r = t2; g = p; b = val; break;
            default: r = val; g = p; b = q; break;
        }

        return Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
    }

    /// <summary>
    /// The hue formula depends on which channel is largest. In C#, % keeps the sign, so the red
    /// branch can go negative and is wrapped afterwards: (255,0,128) gives −30.1°, which becomes
    /// 329.9°. Grays give hue 0, and black also gives saturation 0.
    /// </summary>
    private static void ColorToHsv(Color t, out float h, out float s, out float val)
    {
        float r = t.R / 255f, g = t.G / 255f, b = t.B / 255f;
        float top = Math.Max(r, Math.Max(g, b));
        float bottom = Math.Min(r, Math.Min(g, b));
        float d = top - bottom;
        val = top;
        s = top == 0 ? 0 : d / top;
        if (d == 0)
        {
            h = 0;
        }
        else if (top == r)
        {
            h = 60 * (((g - b) / d) % 6);
        }
        else if (top == g)
        {
            h = 60 * (((b - r) / d) + 2);
        }
        else
        {
            h = 60 * (((r - g) / d) + 4);
        }

        if (h < 0) h += 360;
    }

    /// <summary>
    /// Releases the bitmaps and pens that the control holds, only when disposing; the static recent
    /// list is not touched.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            hueBitmap.Dispose();
            fieldBitmap.Dispose();
            markerPen.Dispose();
            markerOutlinePen.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnHueMouseDown(object sender, PointerEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            PickHue(e.X);
        }
    }

    /// <summary>
    /// Handling moves with the left button down, as well as presses, makes dragging update
    /// continuously.
    /// </summary>
    private void OnHueMouseMove(object sender, PointerEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            PickHue(e.X);
        }
    }

    private void OnFieldMouseDown(object sender, PointerEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            PickSatVal(e.X, e.Y);
        }
    }

    private void OnFieldMouseMove(object sender, PointerEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            PickSatVal(e.X, e.Y);
        }
    }

    private void OnCurrentSwatchPaint(object sender, PaintEventArgs e)
    {
        PaintSwatch(e.Renderer, currentColor, currentSwatch.GetOuterSize());
    }

    private void OnOriginalSwatchPaint(object sender, PaintEventArgs e)
    {
        PaintSwatch(e.Renderer, lastCommitted, originalSwatch.GetOuterSize());
    }

    /// <summary>
    /// Reverts to the last committed color without committing it or closing the window.
    /// </summary>
    private void OnOriginalSwatchClick(object sender, EventArgs e)
    {
        ApplyColor(lastCommitted);
    }

    /// <summary>
    /// Shows the value with a percent sign and notifies subscribers, unless syncing is set.
    /// </summary>
    private void OnRepSliderChanged(object sender, EventArgs e)
    {
        repValueLabel.Text = $"{repSlider.GetValue()}%";
        RaiseColorChanged();
    }

    private void OnFanSliderChanged(object sender, EventArgs e)
    {
        fanValueLabel.Text = $"{fanSlider.GetValue()}%";
        RaiseColorChanged();
    }

    private void OnOkClick(object sender, EventArgs e)
    {
        Accept();
    }

    private void OnCancelClick(object sender, EventArgs e)
    {
        Cancel();
    }

    /// <summary>
    /// Escape cancels and Enter accepts, and both mark the key handled.
    /// </summary>
    private void OnKeyDown(object sender, KeyStateEventArgs e)
    {
        if (e.KeyCode == KeyCategory.Escape)
        {
            Cancel();
            e.Handled = true;
            return;
        }

        if (e.KeyCode == KeyCategory.Enter)
        {
            Accept();
            e.Handled = true;
        }
    }

    /// <summary>
    /// A user close is turned into a hide plus Cancel, so the instance stays alive and Show can
    /// reuse it; other close reasons go through.
    /// </summary>
    private void OnClosing(object sender, ClosingEventArgs e)
    {
        if (e.Host == CloseKind.UserClosing)
        {
            e.Cancel = true;
            Cancel();
        }
    }
}
