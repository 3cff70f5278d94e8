global using ItemArgs = App.ItemEventArgs;
global using ListItem = Controls.MenuItem;
global using MenuItemBase = Controls.MenuItem;
global using DialogOutcome = Launcher.ItemState;
global using Padding = Launcher.Thickness;
using System;
using System.Collections.Generic;
using System.Drawing;
using Apartments.Models;
using App;
using Canvas;

namespace Launcher
{
    /// <summary>Character casing of a text field (a: upper).</summary>
    public enum p { Normal, a, b }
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
        public ScrollChangeReason Reason() => reason;
        public int OldValue() => oldValue;
        public int NewValue() => newValue;
        public ScrollSource Source() => source;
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
        public void DrawBackground() { using (var b = new Controls.SolidBrush(backColor)) graphics.FillRectangle(b, bounds); }
    }
}

namespace App
{
    public delegate void G(object sender, Launcher.z e);
}

namespace App.Layout
{
    public enum MenuStyle { Default }
    public enum DismissReason { AppClicked, ItemClicked }
    public interface IDialogHost { }
    public delegate void DismissedEventHandler(object sender, DismissedEventArgs e);
    public class DismissedEventArgs(DismissReason reason) : EventArgs { public DismissReason Reason => reason; }
    public delegate void ClosedEventHandler(object sender, ClosedEventArgs e);
    public class ClosedEventArgs(DismissReason reason) : EventArgs { public DismissReason Reason => reason; }

    /// <summary>The native target of every popup menu item: jtMenu: runs the action stored under the item's tag.</summary>
    public static class MenuActionTarget
    {
        public static readonly Dictionary<nint, Action> Actions = new();
        delegate void MenuAction(nint self, nint sel, nint sender);
        static readonly MenuAction callback = (self, sel, sender) => { if (Actions.TryGetValue((nint)NativeApi.SendInteger(sender, NativeApi.Selector("tag")), out var a)) a(); };
        static nint handle;
        public static nint Handle
        {
            get
            {
                if (handle != 0) return handle;
                nint cls = NativeApi.AllocateClassPair(NativeApi.GetClass("NSObject"), "JTMenuTarget", 0);
                NativeApi.AddMethod(cls, "jtMenu:", callback, "v@:@");
                NativeApi.RegisterClassPair(cls);
                return handle = NativeApi.NewObject("JTMenuTarget");
            }
        }
    }
}

namespace Controls
{
    /// <summary>An entry of a popup menu: caption, image, click, enabled/shown state.</summary>
    public class MenuItem
    {
        FontSource image;
        bool enabled = true, shown = true;
        public string Caption { get; set; } = "";
        public string Text => Caption;
        public event EventHandler Click;
        public void SetImage(FontSource value) => image = value;
        public bool IsShown() => shown;
        public bool IsEnabled() => enabled;
        public bool IsChecked() => this is MenuButton b && b.Checked;
        public MenuItemCollection GetDropDownItems() => (this as MenuButton)?.SubItems;
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }
}
