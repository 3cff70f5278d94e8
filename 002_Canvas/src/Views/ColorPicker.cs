global using ColorPickerDialog = Views.ColorPickerPopup;
using System;
using System.Drawing;
using App.Panels;
using Controls;
using Launcher;

namespace Views;

/// <summary>
/// Colour picker of the recolor (RecolorPopup) and shop (PickerPanel) windows. A palette click raises ColorChanged, OK
/// raises ColorCommitted, and every hide raises Cancelled (callers ignore it once committed). The shade pair given to ShowFor is handed back unchanged.
/// </summary>
internal sealed class ColorPickerPopup : PopupForm
{
    const int Cell = 18, Columns = 12, Rows = 7;
    readonly Palette palette = new();
    Action<Color> changed, committed;
    Action cancelled;
    Color color;
    /// <summary>
    /// These are only carried. ShowFor sets them and the getters return them, and nothing here
    /// reads them otherwise.
    /// </summary>
    public int BS = 100, BV = 100;

    public ColorPickerPopup()
    {
        Text = "색상";
        palette.SetPadding(ScalePoint(8, 8));
        palette.SetMargin(ScaleSize(Columns * Cell, Rows * Cell));
        palette.Pick = c => { color = c; changed?.Invoke(c); };
        Controls.Add(palette);
        int y = 16 + Rows * Cell;
        // Commits before hiding, so the Cancelled raised by the hide comes after ColorCommitted.
        Controls.Add(MakeButton("확인", 8, y, () => { committed?.Invoke(color); Hide(); }));
        Controls.Add(MakeButton("취소", 16 + Columns * Cell / 2, y, Hide));
        SetClientSize(ScaleValue(16 + Columns * Cell), ScaleValue(y + 34));
    }

    ImageButton MakeButton(string text, int x, int y, Action onClick)
    {
        var b = new ImageButton { Text = text };
        b.SetPadding(ScalePoint(x, y));
        b.SetMargin(ScaleSize(Columns * Cell / 2 - 4, 26));
        b.SetMargin((_, _) => onClick());
        return b;
    }

    public void ShowFor(ClassicWindow owner, Color start, (int, int)? shade)
    {
        color = start;
        (BS, BV) = shade ?? (100, 100);
        SetPadding(new Point(owner.GetRight(), owner.GetTop()));
        Show();
    }

    public int GetBlendStart() => BS;
    public int GetBlendValue() => BV;
    public void AddColorChanged(Action<Color> h) => changed += h;
    /// <summary>
    /// The paired Add methods feed the same delegates, so a handler added under both names runs
    /// twice.
    /// </summary>
    public void AddColorChanging(Action<Color> h) => changed += h;
    public void AddColorCommitted(Action<Color> h) => committed += h;
    public void AddColorAccepted(Action<Color> h) => committed += h;
    public void AddCancelled(Action h) => cancelled += h;
    public void AddClosed(Action h) => cancelled += h;

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!GetVisibleFlag()) cancelled?.Invoke();
    }

    /// <summary>Row 0 greys, rows 1-6 twelve hues from light to dark.</summary>
    sealed class Palette : Control2
    {
        public Action<Color> Pick;

        static Color At(int col, int row)
        {
            // A grey ramp over twelve columns: column 0 gives 0, column 6 gives 6*255/11 = 139,
            // and column 11 gives 255.
            if (row == 0) { int g = col * 255 / (Columns - 1); return Color.FromArgb(g, g, g); }
            // HSL at full saturation, with hue col*30 degrees and lightness from 0.85 at row 1
            // down to 0.25 at row 6. For row 1, column 0, c=0.3 and m=0.7, which gives
            // (255,178,178).
            double l = 0.85 - (row - 1) * 0.12, c = (1 - Math.Abs(2 * l - 1)), h = col * 30 / 60.0, x = c * (1 - Math.Abs(h % 2 - 1)), m = l - c / 2;
            (double r, double g2, double b) = (int)h switch { 0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x), 3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x) };
            return Color.FromArgb((int)((r + m) * 255), (int)((g2 + m) * 255), (int)((b + m) * 255));
        }

        protected override void SetMargin(PaintArgs e)
        {
            base.SetMargin(e);
            float w = GetWidth() / (float)Columns, h = GetHeight() / (float)Rows;
            for (int row = 0; row < Rows; row++)
                for (int col = 0; col < Columns; col++)
                    using (var brush = new SolidBrush(At(col, row)))
                        e.Renderer.FillRectangle(brush, new Rectangle((int)(col * w), (int)(row * h), (int)w + 1, (int)h + 1));
        }

        protected override void SetMargin(MouseArgs e)
        {
            base.SetMargin(e);
            // Max(1, …) avoids dividing by zero before the palette has a size. Points outside the
            // grid pick nothing.
            int col = e.X * Columns / Math.Max(1, GetWidth()), row = e.Y * Rows / Math.Max(1, GetHeight());
            if (col >= 0 && col < Columns && row >= 0 && row < Rows) Pick?.Invoke(At(col, row));
        }
    }
}
