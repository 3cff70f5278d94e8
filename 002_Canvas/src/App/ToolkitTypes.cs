global using ItemArgs = App.ItemEventArgs;
global using ListItem = App.Layout.DismissReason;
global using MenuStyle = Controls.ThemeHost;
global using DismissedEventArgs = App.CancelItemEventArgs;
global using ClosedEventArgs = App.ItemEventArgs;
global using MenuItemBase = Controls.MenuItem;
global using DialogOutcome = Launcher.ItemState;
global using Padding = Launcher.Thickness;
global using NumericTextBox = Controls.NumberBox;
using System;
using System.Collections.Generic;
using System.Drawing;
using Apartments.Models;
using App;
using Canvas;

namespace Launcher
{
    /// <summary>Character casing of a text field.</summary>
    public enum CharacterCasing { Normal, Upper, Lower }
    /// <summary>Paint flags (a|b|f|h = user paint, resize redraw, all painting in paint, double buffer).</summary>
    [Flags] public enum ControlStyles { a = 1, b = 2, f = 4, h = 8 }
    /// <summary>
    /// Row comes from the magnitude (0x1–0x4 top, 0x10–0x40 middle, 0x100 and up bottom). Shifting
    /// that row's nibble down leaves 1, 2 or 4 for left, centre or right. For 0x20 the row is 1 and
    /// 0x20 &gt;&gt; 4 = 2, so the column is 1. Any nibble other than 1 or 2 lands in column 2.
    /// </summary>
    public enum SizeMode { Normal, StretchImage, AutoSize, CenterImage, Zoom }
    public enum CheckState { Unchecked, Checked, Indeterminate }
    /// <summary>Selection mode of a list (None: no selection).</summary>
    public enum DrawMode { None, a }
    public enum ListBoxStyle { Normal, OwnerDraw }
    public enum DisplayStyle { Normal, Button }
    public enum RootElement { Simple, DropDown, DropDownList }
    public enum LayoutKind { None, Top, Bottom, Left, Right, Fill }
    public enum ScrollChangeReason { SmallDecrement, SmallIncrement, LargeDecrement, LargeIncrement, ThumbPosition, c }
    public enum ScrollSource { a, Vertical }
    public delegate void ScrolledEventHandler(object sender, ScrolledEventArgs e);
    public class ScrolledEventArgs : EventArgs
    {
        readonly ScrollChangeReason reason; readonly int oldValue, newValue; readonly ScrollSource source;
        public ScrolledEventArgs(ScrollChangeReason reason, int oldValue, int newValue, ScrollSource source) { this.reason = reason; this.oldValue = oldValue; this.newValue = newValue; this.source = source; }
    }
    public delegate void ItemPaintHandler(object sender, ItemPaintEventArgs e);
    /// <summary>One owner-drawn list row: where, which item, its state and colours.</summary>
    public class ItemPaintEventArgs : EventArgs
    {
        readonly Graphics2 graphics; readonly FontSpec font; readonly Rectangle bounds; readonly int index; readonly ContentFlags state; readonly Color foreColor, backColor;
        public ItemPaintEventArgs(Graphics2 graphics, FontSpec font, Rectangle bounds, int index, ContentFlags state, Color foreColor, Color backColor) { this.graphics = graphics; this.font = font; this.bounds = bounds; this.index = index; this.state = state; this.foreColor = foreColor; this.backColor = backColor; }
        public Graphics2 Graphics() => graphics;
        public Rectangle Bounds() => bounds;
        public int Index() => index;
        public ContentFlags State() => state;
        public FontSpec Font() => font;
        public Color ForeColor() => foreColor;
        public Color BackColor() => backColor;
        /// <summary>
        /// Fills the row's whole bounds in its back colour, and disposes the brush after each call.
        /// </summary>
        public void DrawBackground() { using (var b = new Controls.SolidBrush(backColor)) graphics.FillRectangle(b, bounds); }
    }
}

namespace App
{
    public delegate void ClosingHandler(object sender, Codes.ClosingEventArgs e);
    /// <summary>Button text and alignment helpers (Behavior holds ContentAlignment values: Snap top-left … Expand bottom-right).</summary>
    internal static class DrawingHelpers
    {
        /// <summary>Drops single '&amp;' marks and turns "&amp;&amp;" into '&amp;' when mnemonics are on.</summary>
        public static string ProcessMnemonic(string text, bool useMnemonic)
        {
            // Without mnemonics, or with no '&' at all, the same string comes back unchanged.
            if (!useMnemonic || text.IndexOf('&') < 0) return text;
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // A lone '&' is dropped and "&&" becomes one '&', so "Save && &Exit" gives "Save &
                // Exit". A trailing '&' is dropped too.
                if (text[i] != '&') sb.Append(text[i]);
                else if (i + 1 < text.Length && text[i + 1] == '&') { sb.Append('&'); i++; }
            }
            return sb.ToString();
        }
        /// <summary>Column and row, each 0..2 (left/top, centre, right/bottom).</summary>
        public static (int, int) GetAlignment(Behavior a)
        {
            int v = (int)a, row = v >= 0x100 ? 2 : v >= 0x10 ? 1 : 0, col = (v >> (4 * row)) switch { 1 => 0, 2 => 1, _ => 2 };
            return (col, row);
        }
        /// <summary>
        /// Alpha is kept and each channel is clamped. R 250 with amount 20 gives 255, and a
        /// negative amount darkens no lower than 0.
        /// </summary>
        public static Color AdjustBrightness(Color c, int amount) => Color.FromArgb(c.A, Math.Clamp(c.R + amount, 0, 255), Math.Clamp(c.G + amount, 0, 255), Math.Clamp(c.B + amount, 0, 255));
        public static Rectangle AlignRectangle(Size size, Rectangle bounds, Behavior a)
        {
            var (col, row) = GetAlignment(a);
            // Centring uses integer division: a 30-wide size in bounds at X 10 with width 101
            // lands at 10 + 35 = 45. A size wider than the bounds starts left of bounds.X.
            int x = col == 0 ? bounds.X : col == 1 ? bounds.X + (bounds.Width - size.Width) / 2 : bounds.Right - size.Width;
            int y = row == 0 ? bounds.Y : row == 1 ? bounds.Y + (bounds.Height - size.Height) / 2 : bounds.Bottom - size.Height;
            return new Rectangle(x, y, size.Width, size.Height);
        }
    }
}

namespace App.Layout
{
    public enum DismissReason { AppClicked, ItemClicked, CloseCalled }
    public interface IDialogHost { }
    public delegate void DismissedEventHandler(object sender, App.CancelItemEventArgs e);
    public delegate void ClosedEventHandler(object sender, App.ItemEventArgs e);

    /// <summary>The native target of every popup menu item: jtMenu: runs the action stored under the item's tag.</summary>
    public static class MenuActionTarget
    {
        public static Dictionary<nint, Action> Actions => Apartments.Models.NativeWindowHost.MenuActions;
        public static nint Handle => Apartments.Models.NativeWindowHost.MenuTargetHandle;
    }
}

namespace Controls
{
    /// <summary>Numeric entry box (also called NumericTextBox): a text field filling the box; the value is the digits of its text.</summary>
    public class NumberBox : Control2
    {
        readonly App.Panels.CharacterTextField field = new App.Panels.CharacterTextField();
        /// <summary>
        /// The inner field's text changes are raised as this box's own TextChanged.
        /// </summary>
        public NumberBox() { Controls.Add(field); field.AddTextChanged((s, e) => OnTextChanged(e)); }
        public override string Text2() => field.Text;
        public override void SetMargin(string value) => field.Text = value;
        /// <summary>
        /// Keeps the inner field covering the client area after every resize.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { field.SetMargin(GetClientRectangle()); base.OnSizeChanged(e); }
        /// <summary>
        /// Text that TryParseDigits rejects reads as 0.
        /// </summary>
        public decimal Value() => Apartments.Models.NumberFormatter.TryParseDigits(Text, out long v) ? v : 0;
    }
    /// <summary>Base of a scroll viewport's two step buttons (forward: the down/right one).</summary>
    public class ScrollButtonBase : Control2 { internal ScrollButtonBase(App.Scrolling.ScrollViewport viewport, bool forward) { } }
    /// <summary>An entry of a popup menu: caption, image, click, enabled/shown state.</summary>
    public class MenuItem
    {
        FontSource image;
        bool enabled = true, shown = true;
        public string Caption { get; set; } = "";
        public string Text => Caption;
        public event EventHandler Click;
        public event EventHandler<MouseArgs> MouseDown;
        Color foreColor; Launcher.Thickness padding;
        public void SetForeColor(Color v) => foreColor = v;
        public void SetPadding(Launcher.Thickness v) => padding = v;
        public void SetImage(FontSource value) => image = value;
        public bool IsShown() => shown;
        public bool IsEnabled() => enabled;
        /// <summary>
        /// Only a MenuButton carries a check state, so plain items are never checked.
        /// </summary>
        public bool IsChecked() => this is MenuButton b && b.Checked;
        /// <summary>
        /// Null for anything that is not a MenuButton.
        /// </summary>
        public MenuItemCollection GetDropDownItems() => (this as MenuButton)?.SubItems;
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }
}
