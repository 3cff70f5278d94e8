/*
 * Provides a polling timer, app path helpers, a message box builder, a tooltip registry,
 * colour-scheme and theme holders, item event arguments, and menu item types. PollTimer keeps its
 * own deadline in nextTick and adds itself to NativeWindowHost.TickListeners while running. Each
 * CheckTick call is handed the current tick, and once that tick reaches the deadline it moves the
 * deadline forward and raises Tick through NativeWindowHost.RunSafely. Tooltips sit in one static
 * table shared by every ItemStyle and keyed by control, so a lookup can walk from a control up
 * through its parents. The menu types feed MenuItemCollection, which builds MenuButton instances
 * for its callers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using Apartments.Models;
using App;
using App.Panels;
using Canvas;
using Controls;

namespace App
{
    /// <summary>
    /// Has no timer of its own; it only fires when CheckTick is called with a tick at or past the
    /// stored deadline.
    /// </summary>
    public class PollTimer : IDisposable
    {
        public PollTimer()
        {
            return;
        }

        public PollTimer(IContainer container)
        {
            return;
        }

        /// <summary>
        /// Changing this does not move a deadline already set; the new value applies at the next
        /// Start or after the next firing.
        /// </summary>
        public int Interval
        {
            get
            {
                return this.interval;
            }

            set
            {
                this.interval = value;
            }
        }

        public void Start()
        {
            this.Running = true;
            return;
        }

        public void Stop()
        {
            this.Running = false;
            return;
        }

        public bool Running
        {
            get
            {
                return this.running;
            }

            set
            {
                // Setting the same value again is not a no-op when it is true: the deadline
                // restarts from now, but the timer is not added to the listener set a second time.
                // Setting false again does nothing.
                if (this.running == value)
                {
                    if (value)
                    {
                        this.nextTick = Environment.TickCount64 + this.Interval;
                    }

                    return;
                }

                this.running = value;
                if (value)
                {
                    // With Interval 100 and TickCount64 at 5000, nextTick becomes 5100, so
                    // CheckTick(5099) returns and CheckTick(5100) fires.
                    this.nextTick = Environment.TickCount64 + this.Interval;
                    NativeWindowHost.TickListeners.Add(this);
                }
                else
                {
                    // Stopping takes the timer out of the shared listener set, so the
                    // NativeWindowHost.TickListeners collection no longer holds this timer.
                    NativeWindowHost.TickListeners.Remove(this);
                }
            }
        }

        public object Tag
        {
            get
            {
                return this.tag;
            }

            set
            {
                this.tag = value;
            }
        }

        /// <summary>
        /// Subscription is lock-free. Each pass reads the field, builds a new delegate and swaps it
        /// in only if the field still holds what was read; otherwise it retries with the newer
        /// value, so concurrent adds or removes are not lost.
        /// </summary>
        public event EventHandler Tick
        {
            add
            {
                EventHandler previous;
                var current = this.tickHandler;
                do
                {
                    previous = current;
                    var combined = (EventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref this.tickHandler, combined, previous);
                }
                while (current != previous);
            }

            remove
            {
                EventHandler previous;
                var current = this.tickHandler;
                do
                {
                    previous = current;
                    // Removing a handler that was never added leaves the list unchanged, and
                    // removing the last one leaves the field null.
                    var reduced = (EventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref this.tickHandler, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Does nothing unless the timer is running and the given tick has reached the deadline.
        /// </summary>
        internal void CheckTick(long tick)
        {
            if (!this.running || tick < this.nextTick)
            {
                return;
            }

            // The next deadline counts from the observed tick, not the old deadline, so a late
            // check fires once rather than catching up. With Interval 100, deadline 5100 and a
            // check at 5350, it fires once and the next deadline is 5450. Math.Max keeps an
            // Interval of 0 or below at one tick, so it cannot fire again on the same tick. The
            // deadline is set before the handlers run, so a handler that calls Start keeps its own
            // reset.
            this.nextTick = tick + Math.Max(1, this.Interval);
            NativeWindowHost.RunSafely(this.OnTick);
            return;
        }

        private void OnTick()
        {
            // The field is read once; with no subscribers nothing is raised.
            this.tickHandler?.Invoke(this, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// Disposing only stops the timer, so a later Start would register it again.
        /// </summary>
        public void Dispose()
        {
            this.Stop();
            return;
        }

        private int interval = 100;
        private bool running;
        private long nextTick;
        private object tag;
        private EventHandler tickHandler;
    }

    /// <summary>
    /// Process-wide path and page values; Initialize and Shutdown carry no steps.
    /// </summary>
    public static class AppPaths
    {
        public static void Initialize()
        {
            return;
        }

        public static void Shutdown()
        {
            return;
        }

        public static bool IsPortable
        {
            get
            {
                return false;
            }
        }

        public static string BaseDirectory
        {
            get
            {
                return AppContext.BaseDirectory;
            }
        }

        public static string ProcessPath
        {
            get
            {
                // Gives an empty string rather than null when the runtime cannot report the
                // executable path.
                return Environment.ProcessPath ?? string.Empty;
            }
        }

        public static IEnumerable<NativeView> LoadedPages
        {
            get
            {
                // Yields each NativeView held in the host's handle map.
                return NativeWindowHost.WindowsByHandle.Values;
            }
        }
    }

    public static partial class ViewFactory
    {
        /// <summary>
        /// These overloads all end in the full version with no owner, and an empty caption or
        /// default kind, alignment and size where not given.
        /// </summary>
        public static Launcher.ItemState CreateView(string text)
        {
            return ViewFactory.CreateView(null, text, string.Empty, Launcher.ViewKind.Default, Launcher.ViewAlignment.Default, Launcher.ViewSize.Default);
        }

        public static Launcher.ItemState CreateView(string text, string caption)
        {
            return ViewFactory.CreateView(null, text, caption, Launcher.ViewKind.Default, Launcher.ViewAlignment.Default, Launcher.ViewSize.Default);
        }

        public static Launcher.ItemState CreateView(string text, string caption, Launcher.ViewKind kind, Launcher.ViewAlignment alignment = Launcher.ViewAlignment.Default, Launcher.ViewSize size = Launcher.ViewSize.Default)
        {
            return ViewFactory.CreateView(null, text, caption, kind, alignment, size);
        }

        /// <summary>
        /// The message box: the text over a row of buttons (Yes/No for YesNo, otherwise OK), run as a
        /// dialog over the owner. Size picks the default button; closing without a button gives Ready.
        /// </summary>
        public static Launcher.ItemState CreateView(ComponentBase owner, string text, string caption, Launcher.ViewKind kind, Launcher.ViewAlignment alignment, Launcher.ViewSize size)
        {
            using WindowLayout box = new WindowLayout();
            box.Text = caption;
            // The label spans 12,12 to 308,76, which leaves a 12-unit margin on both sides of the
            // 320-wide client area.
            Scrolling.Label label = new Scrolling.Label();
            label.Text = text;
            label.SetMargin(new Rectangle(12, 12, 296, 64));
            box.Controls.Add(label);
            // Each pair holds the state the box returns for that button and the caption shown on
            // it.
            var buttons = kind == Launcher.ViewKind.YesNo ? new[] { (Launcher.ItemState.Saved, "예"), (Launcher.ItemState.Dirty, "아니요") } : new[] { (Launcher.ItemState.Loading, "확인") };
            for (int i = 0; i < buttons.Length; i++)
            {
                ImageButton button = new ImageButton();
                button.Text = buttons[i].Item2;
                button.SetIcon(buttons[i].Item1);
                // Buttons are 75 wide on an 87 step (75 plus a 12 gap) and are right-aligned. With
                // two buttons, x is 146 and then 233; the last one ends at 308, and one button
                // alone also sits at 233. Top 84 plus height 23 ends at 107, 12 above the 119
                // client height.
                button.SetMargin(new Rectangle(320 - 87 * (buttons.Length - i), 84, 75, 23));
                box.Controls.Add(button);
                // Second picks index 1, and anything else picks index 0. For the single-button box
                // with Second, no index matches, so no button is passed to box.SetMargin.
                if (i == (size == Launcher.ViewSize.Second ? 1 : 0)) box.SetMargin(button);
            }
            box.SetClientSize(320, 119);
            // The using declaration disposes the box only after SetPadding has produced the
            // result.
            return box.SetPadding(owner);
        }
    }

    /// <summary>
    /// The style values are plain stored fields. The tooltip table is static, so tooltips set
    /// through one instance are seen by every other instance and by FindTooltip.
    /// </summary>
    public class ItemStyle : IDisposable
    {
        public ItemStyle()
        {
            return;
        }

        public ItemStyle(IContainer container)
        {
            return;
        }

        public int Margin
        {
            get
            {
                return this.margin;
            }

            set
            {
                this.margin = value;
            }
        }

        public int Padding
        {
            get
            {
                return this.padding;
            }

            set
            {
                this.padding = value;
            }
        }

        public int Gap
        {
            get
            {
                return this.gap;
            }

            set
            {
                this.gap = value;
            }
        }

        public bool Visible
        {
            get
            {
                return this.visible;
            }

            set
            {
                this.visible = value;
            }
        }

        public Color ForeColor
        {
            get
            {
                return this.foreColor;
            }

            set
            {
                this.foreColor = value;
            }
        }

        public Color BackColor
        {
            get
            {
                return this.backColor;
            }

            set
            {
                this.backColor = value;
            }
        }

        public bool Bold
        {
            get
            {
                return this.bold;
            }

            set
            {
                this.bold = value;
            }
        }

        public bool Italic
        {
            get
            {
                return this.italic;
            }

            set
            {
                this.italic = value;
            }
        }

        public bool Underline
        {
            get
            {
                return this.underline;
            }

            set
            {
                this.underline = value;
            }
        }

        public bool Strikeout
        {
            get
            {
                return this.strikeout;
            }

            set
            {
                this.strikeout = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return this.enabled;
            }

            set
            {
                this.enabled = value;
            }
        }

        public void SetTooltip(Control2 control, string text)
        {
            // The old entry is removed first because ConditionalWeakTable.Add throws on an
            // existing key. Null or empty text therefore just clears the tooltip.
            _ = tooltips.Remove(control);
            if (!string.IsNullOrEmpty(text))
            {
                tooltips.Add(control, text);
            }

            return;
        }

        public string GetTooltip(Control2 control)
        {
            // Checks only the control itself and gives an empty string when nothing is set, unlike
            // FindTooltip.
            return tooltips.TryGetValue(control, out var text) ? text : string.Empty;
        }

        public void Refresh()
        {
            return;
        }

        public void Bind(ComponentBase component)
        {
            return;
        }

        public void Render(string text, ComponentBase component, int x = 0, int y = 0, int duration = 0)
        {
            return;
        }

        public void Render(string text, ComponentBase component, Point location, int duration = 0)
        {
            return;
        }

        /// <summary>
        /// Walks from the control up its parents and returns the nearest tooltip found. A label
        /// inside a panel that has a tooltip gets the panel's text. A null control, or a chain with
        /// no entry, gives null.
        /// </summary>
        internal static string FindTooltip(Control2 control)
        {
            for (var current = control; current is not null; current = current.GetParent())
            {
                if (tooltips.TryGetValue(current, out var text))
                {
                    return text;
                }
            }

            return null;
        }

        public void Dispose()
        {
            return;
        }

        /// <summary>
        /// Enabled starts true; the other fields start at zero, false or Color.Empty.
        /// </summary>
        private bool enabled = true;
        /// <summary>
        /// Weak keys mean an entry does not keep its control alive; the entry goes away when the
        /// control is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Control2, string> tooltips = new();
        private int margin;
        private int padding;
        private int gap;
        private bool visible;
        private Color foreColor;
        private Color backColor;
        private bool bold;
        private bool italic;
        private bool underline;
        private bool strikeout;
    }

    /// <summary>
    /// Every slot returns Color.Empty, whose IsEmpty is true, so a consumer can tell an unset
    /// colour from a real one. Derived schemes override the slots they need.
    /// </summary>
    public class ColorScheme
    {
        public virtual Color BorderColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color HoverBorderColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color BackColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color HoverBackColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color TextColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color HoverTextColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color PressedBorderColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color PressedBackColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color PressedTextColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color DisabledBorderColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color DisabledBackColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color DisabledTextColor
        {
            get
            {
                return Color.Empty;
            }
        }

        public virtual Color FocusBorderColor
        {
            get
            {
                return Color.Empty;
            }
        }
    }

    /// <summary>
    /// Used as the owner type for the message box and as the base of ThemeHost.
    /// </summary>
    public class ComponentBase
    {
        public ComponentBase()
        {
            return;
        }
    }
}

namespace Controls
{
    public class ThemeHost : ComponentBase
    {
        /// <summary>
        /// Chains to the scheme constructor with null, so Scheme may be null.
        /// </summary>
        public ThemeHost() : this(null)
        {
            return;
        }

        public ThemeHost(ColorScheme scheme)
        {
            this.scheme = scheme;
            return;
        }

        public ColorScheme Scheme
        {
            get
            {
                return this.scheme;
            }
        }

        public bool Active
        {
            get
            {
                return this.active;
            }

            set
            {
                this.active = value;
            }
        }

        /// <summary>
        /// Fixed at construction; only Active can change afterward.
        /// </summary>
        private readonly ColorScheme scheme;
        private bool active;
    }
}

namespace App
{
    /// <summary>
    /// Cancel comes from CancelEventArgs and starts false; a handler sets it to veto the action on
    /// Item. The item is stored unchecked and may be null.
    /// </summary>
    public class CancelItemEventArgs : CancelEventArgs
    {
        public CancelItemEventArgs(ListItem item)
        {
            this.item = item;
            return;
        }

        public ListItem Item
        {
            get
            {
                return this.item;
            }
        }

        private readonly ListItem item;
    }

    public class ItemEventArgs : EventArgs
    {
        public ItemEventArgs(ListItem item)
        {
            this.item = item;
            return;
        }

        public ListItem Item
        {
            get
            {
                return this.item;
            }
        }

        private readonly ListItem item;
    }
}

namespace Controls
{
    /// <summary>
    /// The constructors set the inherited Caption, not Text, so Text stays empty unless set
    /// directly, even when the parameter is named text.
    /// </summary>
    public class MenuButton : MenuItem
    {
        public MenuButton()
        {
            return;
        }

        public MenuButton(string caption)
        {
            this.Caption = caption;
            return;
        }

        public MenuButton(string caption, FontSource image)
        {
            this.Caption = caption;
            this.SetImage(image);
            return;
        }

        public MenuButton(string text, FontSource image, EventHandler onClick)
        {
            this.Caption = text;
            this.SetImage(image);
            // A null handler is skipped rather than attached.
            if (onClick is not null)
            {
                this.Click += onClick;
            }

            return;
        }

        public bool Checked
        {
            get
            {
                return this.isChecked;
            }

            set
            {
                this.isChecked = value;
            }
        }

        public bool Default
        {
            get
            {
                return this.isDefault;
            }

            set
            {
                this.isDefault = value;
            }
        }

        public Launcher.RootControl Shortcut
        {
            get
            {
                return this.shortcut;
            }

            set
            {
                this.shortcut = value;
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }

            set
            {
                this.text = value;
            }
        }

        public MenuItemCollection SubItems
        {
            get
            {
                return this.subItems;
            }
        }

        private bool isChecked;
        private bool isDefault;
        private Launcher.RootControl shortcut;
        private string text = string.Empty;
        /// <summary>
        /// Each button owns one list for its whole life; the getter returns that same list, and
        /// callers add to it in place.
        /// </summary>
        private readonly MenuItemCollection subItems = [];
    }

    public class MenuSeparator : MenuItem
    {
        public MenuSeparator()
        {
            return;
        }
    }

    public class MenuLabel : MenuItem
    {
        public MenuLabel()
        {
            return;
        }

        public MenuLabel(string caption)
        {
            this.Caption = caption;
            return;
        }
    }
}

namespace App
{
    /// <summary>
    /// Both AddItem overloads build a MenuButton, append it and return it typed as MenuItem, so
    /// callers need a cast to reach Checked or SubItems.
    /// </summary>
    public class MenuItemCollection : List<MenuItem>
    {
        public MenuItem AddItem(string text)
        {
            var item = new MenuButton(text);
            this.Add(item);
            return item;
        }

        public MenuItem AddItem(string text, FontSource image, EventHandler onClick)
        {
            var item = new MenuButton(text, image, onClick);
            this.Add(item);
            return item;
        }

        public void AppendItems(MenuItem[] items)
        {
            // AddRange throws on a null array; null elements inside it are added as they are.
            this.AddRange(items);
            return;
        }
    }
}
