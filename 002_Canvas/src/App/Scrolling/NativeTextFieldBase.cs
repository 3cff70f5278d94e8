/*
 * Bridges a managed control to an AppKit NSTextField, or to an NSSecureTextField in secure mode,
 * placed over the root host window's native view. RegisterClasses creates two Objective-C
 * subclasses and one shared delegate. It must run before RequiresInvoke, which uses those class
 * and delegate handles. The static Controls map links each native handle back to its control, so
 * that delegate callbacks reach the right instance: text changes, end of editing, command
 * selectors and becoming first responder. RequiresInvoke creates the field once the host window
 * exists, and GetDisplayRectangle copies its text back and releases it. Property setters push
 * values through UpdateProperties only while a field exists. A selection set while no field editor
 * exists is kept pending until IsActive applies it, and LayoutNativeView positions or hides the
 * field on each layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Apartments.Models;
using App.Panels;
using Controls;
using Launcher;

using Color = System.Drawing.Color;

namespace App.Scrolling
{
    /// <summary>
    /// MonoGame does not have a control for a text box. This is an AppKit
    /// NSTextField bridge; the platform text view handles keyboard input, such as cursor movement.
    /// </summary>
    /// <seealso href="https://developer.apple.com/documentation/appkit/nstextfield" />
    public abstract class NativeTextFieldBase : Control2
    {
        /// <summary>
        /// Passed to setFocusRingType: so AppKit draws no focus ring around the field.
        /// </summary>
        private const nuint NSFocusRingTypeNone = 1;

        /// <summary>
        /// Runs the superclass implementation of a selector. The struct goes by reference because
        /// objc_msgSendSuper takes a pointer to an objc_super record, and the byte result is the
        /// Objective-C BOOL.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSendSuper")]
        private static extern byte MacSendSuper(ref ObjcSuperStruct superValue, nint selector);

        /// <summary>
        /// Typed form of objc_msgSend for selectors that return an NSRange, used here for
        /// selectedRange.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern NSRangeValue MacGetRange(nint receiver, nint selector);

        /// <summary>
        /// Typed form of objc_msgSend for selectors that take an NSRange argument, used here for
        /// setSelectedRange:.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern void MacSetRange(nint receiver, nint selector, NSRangeValue range);

        // Off macOS the three calls go to the managed stand-in (stubs/AppKit).
        private static byte SendSuper(ref ObjcSuperStruct v, nint selector) => OperatingSystem.IsMacOS() ? MacSendSuper(ref v, selector) : AppKitStandIn.SendSuper(v.Receiver, v.SuperClass, selector);
        /// <summary>
        /// On the non-macOS path the range arrives as a (location, length) tuple and is repacked
        /// into an NSRangeValue.
        /// </summary>
        private static NSRangeValue GetRange(nint receiver, nint selector) { if (OperatingSystem.IsMacOS()) return MacGetRange(receiver, selector); var (l, n) = AppKitStandIn.Send<(nuint, nuint)>(receiver, selector); return new NSRangeValue { Location = l, Length = n }; }
        private static void SetRange(nint receiver, nint selector, NSRangeValue range) { if (OperatingSystem.IsMacOS()) MacSetRange(receiver, selector, range); else AppKitStandIn.Send(receiver, selector, (range.Location, range.Length)); }

        /// <summary>
        /// Set once by RegisterClasses; a non-zero TextField marks registration as done.
        /// TextDelegate is a single delegate object shared by every native field.
        /// </summary>
        private static nint TextField;
        private static nint SecureField;
        private static nint TextDelegate;

        /// <summary>
        /// The managed controls, by the handle of their native text field.
        /// </summary>
        private static readonly Dictionary<nint, NativeTextFieldBase> Controls = new Dictionary<nint, NativeTextFieldBase>();

        /* Static Methods */
        internal static void RegisterClasses()
        {
            // Returns early after the first call, so the named Objective-C classes and the
            // delegate object are created only once per process.
            if (TextField != nint.Zero)
            {
                return;
            }

            // Plain and secure fields each get their own subclass; RequiresInvoke picks one
            // according to useSecureField.
            TextField = BridgeClass("NSTextField", "JTTextField");
            SecureField = BridgeClass("NSSecureTextField", "JTSecureField");

            // The shared delegate that relays text field notifications to the managed controls.
            nint delegateClass = NativeApi.AllocateClassPair(NativeApi.GetClass("NSObject"), "JTTextDelegate", nint.Zero);
            // The notification's object is the native field. Its control is found through Controls
            // and takes over the new text via ResetDefaults; a handle missing from Controls gives
            // null and is ignored.
            NativeApi.ObjCVoidMethod textChanged = (delegateObject, selector, notification) =>
                NativeWindowHost.RunSafely(() => FromHandle(NativeApi.Send(notification, NativeApi.Selector("object")))?.ResetDefaults());
            // Type encoding "v@:@": void return, self, _cmd and one object argument (the
            // notification).
            NativeApi.AddMethod(delegateClass, "controlTextDidChange:", textChanged, "v@:@");
            // When editing ends, the root host is told that this control no longer holds native
            // focus.
            NativeApi.ObjCVoidMethod editingEnded = (delegateObject, selector, notification) => NativeWindowHost.RunSafely(() =>
            {
                var control = FromHandle(NativeApi.Send(notification, NativeApi.Selector("object")));
                control?.GetRootHost()?.SetNativeFocus(control, false);
            });
            NativeApi.AddMethod(delegateClass, "controlTextDidEndEditing:", editingEnded, "v@:@");
            // Returning 1 tells AppKit that the command was handled, so AppKit skips its own
            // action for that selector. Returning 0 lets AppKit run the command.
            NativeApi.ObjCBoolMethodWithThreeArgs doCommand = (delegateObject, selector, control, textView, commandSelector) =>
            {
                // Stays 0 unless HandleCommand reports the command handled, including when the
                // handle maps to no control.
                byte handled = 0;
                NativeWindowHost.RunNestedAction(() =>
                {
                    var textField = FromHandle(control);
                    if (textField != null && textField.HandleCommand(textView, commandSelector))
                    {
                        handled = 1;
                    }
                });
                return handled;
            };
            // Type encoding "c@:@@:": BOOL return, self, _cmd, the control, the text view and the
            // command selector.
            NativeApi.AddMethod(delegateClass, "control:textView:doCommandBySelector:", doCommand, "c@:@@:");
            // The class must be registered before NewObject can create an instance of it by name.
            NativeApi.RegisterClassPair(delegateClass);
            // One delegate instance serves every text field; each callback finds its control
            // through the Controls map.
            TextDelegate = NativeApi.NewObject("JTTextDelegate");
        }

        /// <summary>
        /// Creates an Objective-C subclass of a text field class that reports when it becomes first responder.
        /// </summary>
        /// <param name="bridgedName">The name of the Objective-C type.</param>
        /// <param name="className">The name of the type created to extend the Objective-C type.</param>
        /// <returns>A handle to the created class.</returns>
        private static nint BridgeClass(string bridgedName, string className)
        {
            nint baseClass = NativeApi.GetClass(bridgedName);
            nint textFieldClass = NativeApi.AllocateClassPair(baseClass, className, nint.Zero);
            NativeApi.ObjCBoolMethod becomeFirstResponder = (textFieldObject, selector) =>
            {
                // Calls the base class's becomeFirstResponder with this object as receiver, so
                // AppKit still performs the responder change. baseClass is captured from the
                // enclosing BridgeClass call.
                var superValue = new ObjcSuperStruct { Receiver = textFieldObject, SuperClass = baseClass };
                byte responded = SendSuper(ref superValue, selector);
                // Focus is reported to the root host only when AppKit accepted first-responder
                // status.
                if (responded != 0)
                {
                    NativeWindowHost.RunSafely(() =>
                    {
                        var textField = FromHandle(textFieldObject);
                        textField?.GetRootHost()?.SetNativeFocus(textField, true);
                    });
                }
                return responded;
            };
            // Type encoding "c@:": BOOL return, self and _cmd.
            NativeApi.AddMethod(textFieldClass, "becomeFirstResponder", becomeFirstResponder, "c@:");
            NativeApi.RegisterClassPair(textFieldClass);
            return textFieldClass;
        }

        /// <summary>
        /// Gets a text field control from the handle of its native text field.
        /// </summary>
        private static NativeTextFieldBase FromHandle(nint handle) => Controls.TryGetValue(handle, out var textField) ? textField : null;

        /* Instance Fields */
        /// <summary>
        /// The handle of the native text field, or zero when none exists.
        /// </summary>
        internal nint nativeView;

        /// <summary>
        /// The text box's placeholder text.
        /// </summary>
        private string placeholder = "";

        /// <summary>
        /// The selection start requested while no field editor exists; applied during focus sync.
        /// </summary>
        private int initialCursorPosition = -1;

        /// <summary>
        /// The selection length requested while no field editor exists.
        /// </summary>
        private int initialSelectionLength;

        /// <summary>
        /// The last frame given to the native text field.
        /// </summary>
        private Rectangle NativeRect = new Rectangle(int.MinValue, 0, 0, 0);

        /// <summary>
        /// Whether the native text field is hidden.
        /// </summary>
        private bool hidden = true;

        private bool multiline;
        private bool readOnly;
        private bool useSecureField;
        private Scale alignment;
        /// <summary>
        /// Any value other than ScrollMode.Off makes the paint override draw a one-pixel border,
        /// and makes LayoutNativeView inset the native field by that pixel on each side.
        /// </summary>
        private ScrollMode borderStyle = ScrollMode.Vertical;

        /// <summary>
        /// The text content's maximum length.
        /// </summary>
        private int maxLength = 32767;

        private bool bordered;
        private bool selectable;
        private bool drawsBackground = true;
        private bool cacheable = true;
        private bool created = true;
        private SortOrder sortOrder;
        private Launcher.CharacterCasing casing;
        /// <summary>
        /// Set to true by ResetDefaults each time it takes over text from the native field.
        /// </summary>
        private bool valueSynced;
        /// <summary>
        /// True only while SetTextWithoutNotify runs; OnTextChanged then skips raising the event.
        /// </summary>
        private bool ignoreNativeUpdate;

        /* Instance Properties */
        public ScrollMode BorderStyle() => borderStyle;
        public void SetMargin(ScrollMode value) => borderStyle = value;

        public int MaxLength() => maxLength;
        /// <summary>
        /// Zero or a negative value turns off truncation in ResetDefaults. A new limit is applied
        /// at the next native text change, not to text already present.
        /// </summary>
        public void SetMargin(int value) => maxLength = value;

        public bool Bordered() => bordered;
        public void SetCanSelect(bool value) => bordered = value;

        public bool Selectable() => selectable;
        public void Selectable(bool value) => selectable = value;

        public bool GetDefaultBackColor() => drawsBackground;
        public void DrawsBackground(bool value) => drawsBackground = value;

        public bool GetDefaultForeColor() => cacheable;
        public void SetCacheable(bool value) => cacheable = value;

        public bool GetDefaultRoot() => created;
        public void SetIsCreated(bool value) => created = value;

        public SortOrder GetDefaultLocation() => sortOrder;
        public void SetMargin(SortOrder value) => sortOrder = value;

        /// <summary>
        /// Gets/Sets the letter-case conversion performed when text changes.
        /// </summary>
        public Launcher.CharacterCasing GetDefaultRenderer() => casing;
        /// <summary>
        /// Like MaxLength, the casing is applied by ResetDefaults when the native text next
        /// changes.
        /// </summary>
        public void SetMargin(Launcher.CharacterCasing value) => casing = value;

        public bool ValueSynced() => valueSynced;
        public void SetIsPainting(bool value) => valueSynced = value;

        /// <summary>
        /// Gets whether the text box is visible, enabled and not read-only.
        /// </summary>
        internal bool CanEdit() => IsEffectivelyVisible() && IsEnabledInHierarchy() && !readOnly;

        /* Instance Methods */
        protected NativeTextFieldBase()
        {
        }

        protected override Size GetDefaultSize() => new Size(100, 23);

        public override Color GetBackColor()
        {
            // Falls back to SystemColors.Window only when no back colour has been set on the
            // control.
            if (!HasBackColor())
            {
                return SystemColors.Window;
            }
            return base.GetBackColor();
        }

        public override void SetMargin(Color value)
        {
            // The base setter runs first, so UpdateProperties, which reads colours and font
            // through the getters, sends the new value to the native field.
            base.SetMargin(value);
            UpdateProperties();
        }

        public override Color GetForeColor()
        {
            if (!HasForeColor())
            {
                return SystemColors.WindowText;
            }
            return base.GetForeColor();
        }

        public override void SetPadding(Color value)
        {
            base.SetPadding(value);
            UpdateProperties();
        }

        public override FontSpec Font2()
        {
            return base.Font2();
        }

        public override void SetMargin(FontSpec value)
        {
            base.SetMargin(value);
            this.UpdateProperties();
        }

        /// <summary>
        /// Gets/Sets whether a text box is a multiline control.
        /// </summary>
        public bool GetTag()
        {
            return multiline;
        }

        public void SetIsTransparent(bool value)
        {
            // Multiline controls the cell's wrapping and single-line mode in UpdateProperties. It
            // also changes the frame height and inset computed by LayoutNativeView.
            multiline = value;
            UpdateProperties();
        }

        /// <summary>
        /// Gets/Sets whether the text box is read-only.
        /// </summary>
        public bool GetCanSelect()
        {
            return readOnly;
        }

        public void SetAutoSize(bool value)
        {
            // Read-only turns off setEditable: and makes CanEdit false; the native field stays
            // selectable either way.
            readOnly = value;
            UpdateProperties();
        }

        /// <summary>
        /// Gets/Sets the placeholder text of this text field.
        /// </summary>
        public string GetTabIndex()
        {
            return placeholder;
        }

        public void SetPadding(string value)
        {
            // Null becomes an empty string, so setPlaceholderString: always receives a string.
            placeholder = value ?? "";
            UpdateProperties();
        }

        /// <summary>
        /// Gets/Sets the horizontal text alignment.
        /// </summary>
        public Scale GetCursor()
        {
            return alignment;
        }

        public void SetMargin(Scale value)
        {
            alignment = value;
            this.UpdateProperties();
        }

        /// <summary>
        /// Gets whether the native control is a secure (password) text field.
        /// </summary>
        protected bool GetContextMenu() => useSecureField;

        /// <summary>
        /// Switches between the plain and the secure native text field, recreating an existing one.
        /// </summary>
        protected void ResumeLayoutCore(bool useSecure)
        {
            // Does nothing when the field kind is unchanged, so repeated calls do not rebuild the
            // native field.
            if (useSecureField == useSecure)
            {
                return;
            }
            useSecureField = useSecure;
            if (nativeView != nint.Zero)
            {
                // Rebuilds the field with the other class. GetDisplayRectangle saves the native
                // text into the control and releases the field, then RequiresInvoke creates a new
                // field seeded with that text. If the window is not created yet, RequiresInvoke
                // returns early and nativeView stays zero.
                GetDisplayRectangle();
                RequiresInvoke();
            }
        }

        /// <summary>
        /// While a native field exists, its stringValue is the current text, because typing changes
        /// it without going through the setter.
        /// </summary>
        public override string Text2() => nativeView == nint.Zero ? base.Text2() : NativeApi.ToManagedString(NativeApi.Send(nativeView, NativeApi.Selector("stringValue")));
        public override void SetMargin(string value)
        {
            value = value == null ? "" : value;
            // The native field is written only when its text differs. The pool wraps the call that
            // creates the native string.
            if (nativeView != nint.Zero && NativeApi.ToManagedString(NativeApi.Send(nativeView, NativeApi.Selector("stringValue"))) != value)
            {
                using var _ = new NativeApi.AutoreleasePool();
                NativeApi.Send(nativeView, NativeApi.Selector("setStringValue:"), NativeApi.CreateString(value));
            }
            base.SetMargin(value);
        }

        public int GetRegion() => Text.Length;
        /// <summary>
        /// Splits on '\n' only, so text with "\r\n" line endings leaves a '\r' at the end of each
        /// line but the last.
        /// </summary>
        public string[] GetMinimumSize() => Text.Split('\n');
        public void SetMargin(string[] lines) => Text = string.Join("\n", lines);
        public void ClearText() => Text = "";
        public void AppendText(string text) => Text += text;

        public void GetResizeEnabled()
        {
        }

        public void GetCaptureEnabled()
        {
        }

        public void GetCacheable()
        {
        }

        public void GetImageLayout()
        {
        }

        /// <summary>
        /// AppKit's currentEditor is non-zero only while the field is being edited. The selection
        /// members branch on it between the live editor range and the pending values.
        /// </summary>
        private nint FieldEditor => nativeView == nint.Zero ? nint.Zero : NativeApi.Send(nativeView, NativeApi.Selector("currentEditor"));

        /// <summary>
        /// Gets/Sets the start of the selection.
        /// </summary>
        public int GetSelectionStart()
        {
            nint fieldEditor = FieldEditor;
            // Without an editor, a pending position is used; -1 (nothing pending) reports the end
            // of the text. For example, "abc" with nothing pending gives 3.
            return fieldEditor == nint.Zero ? Math.Max(0, initialCursorPosition < 0 ? Text.Length : initialCursorPosition) : (int)GetRange(fieldEditor, NativeApi.Selector("selectedRange")).Location;
        }

        public void SetPadding(int value) => SetSelection(value, 0);

        /// <summary>
        /// Gets/Sets the length of the selection.
        /// </summary>
        public int GetSelectionLength()
        {
            nint fieldEditor = FieldEditor;
            // Without an editor, the pending length is cut to what fits after the start. After
            // SelectAll on "hello", start is 0 and the length is min(int.MaxValue, 5) = 5.
            return fieldEditor == nint.Zero ? Math.Min(initialSelectionLength, Math.Max(0, Text.Length - GetSelectionStart())) : (int)GetRange(fieldEditor, NativeApi.Selector("selectedRange")).Length;
        }

        /// <summary>
        /// Keeps the current start and changes only the length.
        /// </summary>
        public void SetTop(int value) => SetSelection(GetSelectionStart(), value);

        public string SelectedText()
        {
            int start = GetSelectionStart();
            int length = GetSelectionLength();
            string text = Text;
            // Returns an empty string instead of letting Substring throw when start and length run
            // past the text.
            if (start < 0 || start + length > text.Length) return "";
            return text.Substring(start, length);
        }

        public void OnSelectedTextChanged(string value)
        {
        }

        public void SetSelection(int position, int length)
        {
            nint fieldEditor = FieldEditor;
            int textLength = Text.Length;
            // Clamps the selection into the text. With "abc", SetSelection(5, 4) becomes position
            // 3, length 0, and SetSelection(1, 10) becomes position 1, length 2.
            position = Math.Clamp(position, 0, textLength);
            length = Math.Clamp(length, 0, textLength - position);
            if (fieldEditor != nint.Zero)
            {
                SetRange(fieldEditor, NativeApi.Selector("setSelectedRange:"), new NSRangeValue { Location = (nuint)position, Length = (nuint)length });
                return;
            }
            // Kept for IsActive, which applies it once the field is first responder and has an
            // editor.
            initialCursorPosition = position;
            initialSelectionLength = length;
        }

        /// <summary>
        /// Selects all text.
        /// </summary>
        public void SelectAll()
        {
            if (nativeView != nint.Zero && FieldEditor != nint.Zero)
            {
                // AppKit's selectText: selects the whole contents.
                NativeApi.Send(nativeView, NativeApi.Selector("selectText:"), nint.Zero);
                return;
            }
            // A length of int.MaxValue means "to the end"; GetSelectionLength and IsActive clamp
            // it to the remaining text.
            initialCursorPosition = 0;
            initialSelectionLength = int.MaxValue;
        }

        /// <summary>
        /// Moves the cursor to the end of the text.
        /// </summary>
        public void GetIsTransparent()
        {
            SetSelection(Text.Length, 0);
        }

        /// <summary>
        /// Puts keyboard focus in the text box.
        /// </summary>
        public override bool Focus()
        {
            // Fails when there is no root host or the control cannot be selected. Otherwise the
            // request is handed to the host, and true only means it was passed on.
            NativeView window = GetRootHost();
            if (window == null || !CanSelect())
            {
                return false;
            }
            window.AddControlInternal(this);
            return true;
        }

        /// <summary>
        /// Makes the native text field first responder and applies the pending selection.
        /// </summary>
        internal void IsActive()
        {
            if (nativeView == nint.Zero)
            {
                return;
            }
            NativeView window = GetRootHost();
            if (window == null || !window.windowCreated)
            {
                return;
            }
            // Asks for first responder only when no field editor is attached, that is, when the
            // field is not already being edited.
            if (FieldEditor == nint.Zero)
            {
                NativeApi.Send(window.nativeWindow, NativeApi.Selector("makeFirstResponder:"), nativeView);
            }
            // FieldEditor is read again because makeFirstResponder: may have attached one. A
            // pending selection is clamped to the current text, then marked consumed by resetting
            // the position to -1.
            if (initialCursorPosition >= 0 && FieldEditor != nint.Zero)
            {
                int textLength = Text.Length;
                int position = Math.Clamp(initialCursorPosition, 0, textLength);
                SetRange(FieldEditor, NativeApi.Selector("setSelectedRange:"), new NSRangeValue
                {
                    Location = (nuint)position,
                    Length = (nuint)Math.Clamp(initialSelectionLength, 0, textLength - position),
                });
                initialCursorPosition = -1;
            }
            else if (FieldEditor != nint.Zero)
            {
                // With no pending selection, the cursor goes to the end of the text with nothing
                // selected. If no editor is attached, nothing is applied and any pending selection
                // is kept.
                int textLength = Text.Length;
                SetRange(FieldEditor, NativeApi.Selector("setSelectedRange:"), new NSRangeValue { Location = (nuint)textLength, Length = 0 });
            }
        }

        /// <summary>
        /// Creates the native text field and adds it to the window.
        /// </summary>
        internal void RequiresInvoke()
        {
            // Does nothing if a field already exists, the control has no root host, or the host's
            // window is not created yet. Callers may therefore call it repeatedly.
            if (nativeView != nint.Zero || GetRootHost() is not { } window || !window.windowCreated)
            {
                return;
            }

            using var pool = new NativeApi.AutoreleasePool();
            // The 10x10 frame is only the starting frame; LayoutNativeView sets the real frame
            // once the control is shown.
            nativeView = NativeApi.Send(NativeApi.Send(useSecureField ? SecureField : TextField, NativeApi.Selector("alloc")), NativeApi.Selector("initWithFrame:"), new RectD(0d, 0d, 10d, 10d));
            // The field is registered before its delegate is set, so AppKit callbacks can already
            // find the control.
            Controls[nativeView] = this;
            // The native border and bezel are turned off; when a border is wanted, the paint
            // override draws it in managed code.
            NativeApi.SendBool(nativeView, NativeApi.Selector("setBordered:"), (byte)0);
            NativeApi.SendBool(nativeView, NativeApi.Selector("setBezeled:"), (byte)0);
            NativeApi.SendVoidUInteger(nativeView, NativeApi.Selector("setFocusRingType:"), NSFocusRingTypeNone);
            // Starts hidden; LayoutNativeView shows it once the control is visible and lies inside
            // all its ancestors.
            NativeApi.SendBool(nativeView, NativeApi.Selector("setHidden:"), (byte)1);
            NativeApi.Send(nativeView, NativeApi.Selector("setDelegate:"), TextDelegate);
            // Seeded with the control's current text, which GetDisplayRectangle saved from any
            // earlier field.
            NativeApi.Send(nativeView, NativeApi.Selector("setStringValue:"), NativeApi.CreateString(Text));
            hidden = true;
            // Resetting hidden and NativeRect makes the next LayoutNativeView send both setHidden:
            // and setFrame:. An X of int.MinValue never equals a computed frame.
            NativeRect = new Rectangle(int.MinValue, 0, 0, 0);
            // Values set while no field existed are sent now; UpdateProperties returned early when
            // their setters called it.
            UpdateProperties();
            NativeApi.Send(window.nativeView, NativeApi.Selector("addSubview:"), nativeView);
            window.RedrawIfVisible();
        }

        /// <summary>
        /// Keeps the native text and removes the native text field.
        /// </summary>
        internal void GetDisplayRectangle()
        {
            if (nativeView == nint.Zero)
            {
                return;
            }
            // The native text is copied into the control without raising TextChanged, so it
            // survives the field being destroyed.
            SetTextWithoutNotify(NativeApi.ToManagedString(NativeApi.Send(nativeView, NativeApi.Selector("stringValue"))));
            // Removed from Controls before the delegate is cleared and the view released, so any
            // later callback for this handle finds no control and is ignored.
            Controls.Remove(nativeView);
            NativeApi.Send(nativeView, NativeApi.Selector("setDelegate:"), nint.Zero);
            NativeApi.SendVoid(nativeView, NativeApi.Selector("removeFromSuperview"));
            NativeApi.Release(nativeView);
            nativeView = nint.Zero;
        }

        private void SetTextWithoutNotify(string value)
        {
            // try/finally clears the flag even if the base setter throws, so later changes still
            // raise TextChanged.
            ignoreNativeUpdate = true;
            try { base.SetMargin(value); }
            finally { ignoreNativeUpdate = false; }
        }

        protected override void OnTextChanged(EventArgs e) { if (!ignoreNativeUpdate) base.OnTextChanged(e); }

        private void UpdateProperties()
        {
            // Called by the property setters; with no native field there is nothing to update, and
            // RequiresInvoke sends the values later.
            if (nativeView == nint.Zero)
            {
                return;
            }

            using var pool = new NativeApi.AutoreleasePool();
            NativeApi.Send(nativeView, NativeApi.Selector("setFont:"), Font.GetNativeFont());
            NativeApi.Send(nativeView, NativeApi.Selector("setTextColor:"), TextLayout.ToNSColor(GetForeColor()));
            NativeApi.Send(nativeView, NativeApi.Selector("setBackgroundColor:"), TextLayout.ToNSColor(GetBackColor()));
            NativeApi.SendBool(nativeView, NativeApi.Selector("setDrawsBackground:"), (byte)1);
            NativeApi.SendBool(nativeView, NativeApi.Selector("setEditable:"), (byte)(readOnly ? 0 : 1));
            NativeApi.SendBool(nativeView, NativeApi.Selector("setSelectable:"), (byte)1);
            // The enabled state comes from the whole hierarchy, which is why OnEnabledChanged
            // calls this method again.
            NativeApi.SendBool(nativeView, NativeApi.Selector("setEnabled:"), (byte)(IsEnabledInHierarchy() ? 1 : 0));
            // NSTextAlignment numbers center and right swap between x64 and arm64.
            bool oppositeAlignmentModel = RuntimeInformation.ProcessArchitecture == Architecture.X64;
            // Scale.Large sends 2 on x64 and 1 on arm64, Scale.Medium the reverse, and any other
            // value sends 0.
            NativeApi.SendVoidLong(nativeView, NativeApi.Selector("setAlignment:"), alignment == Scale.Large ? (oppositeAlignmentModel ? 2 : 1) : alignment == Scale.Medium ? (oppositeAlignmentModel ? 1 : 2) : 0);

            // Wrapping, scrolling and single-line mode are cell settings: a multiline field wraps,
            // and a single-line field scrolls horizontally on one line.
            nint cell = NativeApi.Send(nativeView, NativeApi.Selector("cell"));
            NativeApi.SendBool(cell, NativeApi.Selector("setWraps:"), (byte)(multiline ? 1 : 0));
            NativeApi.SendBool(cell, NativeApi.Selector("setScrollable:"), (byte)(!multiline ? 1 : 0));
            NativeApi.SendBool(cell, NativeApi.Selector("setUsesSingleLineMode:"), (byte)(!multiline ? 1 : 0));
            NativeApi.Send(nativeView, NativeApi.Selector("setPlaceholderString:"), NativeApi.CreateString(placeholder));
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            UpdateProperties();
        }

        /// <summary>
        /// Positions the native text field over the control and hides it when the control is not fully visible.
        /// </summary>
        internal void LayoutNativeView()
        {
            if (nativeView == nint.Zero)
            {
                return;
            }
            // A control 4 pixels or less in width or height keeps the field hidden.
            bool shown = IsEffectivelyVisible() && GetWidth() > 4 && GetHeight() > 4;
            Point location = GetScreenOffset();
            // One pixel for the border and a gap between the border and the text.
            int panel = BorderStyle() != ScrollMode.Off ? 1 : 0;
            // Horizontal gap between border and text: 3 pixels for single-line, 2 for multiline.
            int panelSpacing = multiline ? 2 : 3;
            int controlHeight = (int)Math.Ceiling(Font.LineHeight()) + 2;
            // Single-line fields are centred vertically at one line's height. For example, with a
            // border, height 23 and a line height of 15.2, controlHeight is 16 + 2 = 18 and
            // frameHeight is min(21, 18) = 18. contentY is then location.Y + 2, X is offset by 4,
            // and a 100-pixel-wide control gets a 92-pixel frame.
            int frameHeight = multiline
                ? GetHeight() - (panel * 2)
                : Math.Min(GetHeight() - (panel * 2), controlHeight);
            int contentY = multiline ? location.Y + panel : location.Y + (GetHeight() - frameHeight) / 2;
            Rectangle frame = new Rectangle(location.X + panel + panelSpacing, contentY, GetWidth() - ((panel + panelSpacing) * 2), frameHeight);
            if (shown)
            {
                Rectangle controlFrame = new Rectangle(location.X, location.Y, GetWidth(), GetHeight());
                // The field is shown only if the control's rectangle lies entirely inside every
                // ancestor's. A NativeView ancestor is measured from the origin rather than from
                // its own screen offset.
                for (Control2 ancestor = GetParent(); ancestor != null && shown; ancestor = ancestor.GetParent())
                {
                    Point ancestorLocation = ancestor is NativeView ? Point.Empty : ancestor.GetScreenOffset();
                    if (!new Rectangle(ancestorLocation.X, ancestorLocation.Y, ancestor.GetWidth(), ancestor.GetHeight()).Contains(controlFrame))
                    {
                        shown = false;
                    }
                }
            }
            // setHidden: is sent only when visibility actually changes.
            if (shown != !hidden)
            {
                hidden = !shown;
                NativeApi.SendBool(nativeView, NativeApi.Selector("setHidden:"), (byte)(shown ? 0 : 1));
            }
            // The frame is sent only while shown and when it differs from the last one sent; while
            // hidden, NativeRect keeps the old frame.
            if (shown && frame != NativeRect)
            {
                NativeRect = frame;
                NativeApi.SendVoidRect(nativeView, NativeApi.Selector("setFrame:"), new RectD(frame.X, frame.Y, frame.Width, frame.Height));
            }
        }

        /// <summary>
        /// Applies the maximum length and letter case to the native text and takes it over.
        /// </summary>
        internal void ResetDefaults()
        {
            // Runs from the delegate's text-change callback, whose lookup only finds controls in
            // Controls, and those have a live native field.
            string current = NativeApi.ToManagedString(NativeApi.Send(nativeView, NativeApi.Selector("stringValue")));
            string converted = current;
            // Truncation runs before casing. For example, MaxLength 3 with Upper turns typed
            // "abcd" into "ABC", which is written back because it differs.
            if (MaxLength() > 0 && converted.Length > MaxLength())
            {
                converted = converted.Substring(0, MaxLength());
            }
            if (GetDefaultRenderer() == Launcher.CharacterCasing.Upper)
            {
                converted = converted.ToUpperInvariant();
            }
            else if (GetDefaultRenderer() == Launcher.CharacterCasing.Lower)
            {
                converted = converted.ToLowerInvariant();
            }
            // The native field is rewritten only when conversion changed something, so plain
            // typing leaves the native text untouched.
            if (converted != current)
            {
                using var _at = new NativeApi.AutoreleasePool();
                NativeApi.Send(nativeView, NativeApi.Selector("setStringValue:"), NativeApi.CreateString(converted));
            }
            // Stores the converted text through the base setter, bypassing this class's setter so
            // the native field is not written a second time.
            SetIsPainting(true);
            base.SetMargin(converted);
        }

        /// <summary>
        /// 'NSTextField' forwards commands of its field editor through the delegate's
        /// control:textView:doCommandBySelector:. These are relayed to the managed key handling.
        /// </summary>
        internal bool HandleCommand(nint textView, nint selector)
        {
            RootControl command;
            // Maps AppKit command selectors to key values, with several selectors sharing one
            // value, such as the three newline variants. Any other selector returns false so
            // AppKit handles it.
            if (selector == NativeApi.Selector("insertNewline:") || selector == NativeApi.Selector("insertLineBreak:") || selector == NativeApi.Selector("insertNewlineIgnoringFieldEditor:")) command = RootControl.b;
            else if (selector == NativeApi.Selector("cancelOperation:")) command = RootControl.e;
            else if (selector == NativeApi.Selector("moveUp:")) command = RootControl.J;
            else if (selector == NativeApi.Selector("moveDown:")) command = RootControl.K;
            else if (selector == NativeApi.Selector("insertTab:")) command = RootControl.B;
            else if (selector == NativeApi.Selector("scrollPageUp:") || selector == NativeApi.Selector("pageUp:")) command = RootControl.f;
            else if (selector == NativeApi.Selector("scrollPageDown:") || selector == NativeApi.Selector("pageDown:")) command = RootControl.g;
            else return false;

            NativeView window = GetRootHost();
            // The key value also carries the modifier keys held when the command arrived.
            var keyDown = new MouseArgs2(command | NativeWindowHost.CurrentModifierKeys);
            if (window != null)
            {
                // With no host window, the control raises the event itself.
                window.DispatchKeyDown(this, keyDown);
            }
            else
            {
                RaiseMouseWheel(keyDown);
            }
            // Stops and reports handled if base.GetResizeEnabled() is true or a handler removed
            // the native field.
            if (base.GetResizeEnabled() || nativeView == nint.Zero)
            {
                return true;
            }

            // Unhandled Return and Escape also go through key press handling.
            bool textCommand = keyDown.E() || keyDown.d();
            // A key press ('\r' or the escape character) follows only for Return or Escape, and
            // only when neither E() nor d() was true on the key-down. If the press's a() is true,
            // A(true) is set on the key-down before the checks below.
            if (!textCommand && (command == RootControl.b || command == RootControl.e))
            {
                var keyPress = new DragArgs(command == RootControl.b ? '\r' : '\u001B');
                if (window != null)
                {
                    window.DispatchKeyPress(this, keyPress);
                }
                else
                {
                    RaiseDragOver(keyPress);
                }
                if (keyPress.a()) keyDown.A(true);
            }
            // Checked again because the key-press handlers may also have removed the native field.
            if (base.GetResizeEnabled() || nativeView == nint.Zero)
            {
                return true;
            }

            // Return ends here if either key-down check is true. Otherwise a multiline field
            // inserts a line break, and a single-line field calls N on the host's GetContextMenu()
            // result.
            if (command == RootControl.b)
            {
                if (keyDown.d() || keyDown.E())
                {
                    return true;
                }
                if (multiline)
                {
                    // insertNewlineIgnoringFieldEditor: puts a line break into the text instead of
                    // ending editing, as a field editor does with a plain newline.
                    NativeApi.Send(textView, NativeApi.Selector("insertNewlineIgnoringFieldEditor:"), nint.Zero);
                    return true;
                }
                window?.GetContextMenu()?.N();
                return true;
            }
            // Escape always reports handled, so AppKit never runs cancelOperation: for this field.
            if (command == RootControl.e)
            {
                if (!keyDown.d() && !keyDown.E())
                {
                    window?.GetRegion()?.N();
                }
                return true;
            }
            // Other commands are swallowed only when handled; otherwise AppKit runs them.
            return keyDown.d() || keyDown.E();
        }

        protected override void SetMargin(PaintArgs e)
        {
            // Draws a one-pixel grey border just inside the control's bounds; LayoutNativeView
            // leaves that pixel uncovered by the native field.
            if (BorderStyle() != ScrollMode.Off)
            {
                using Pen border = new Pen(Color.FromArgb(110, 110, 110), 1f);
                e.A().DrawRectangle(border, 0, 0, GetWidth() - 1, GetHeight() - 1);
            }
            base.SetMargin(e);
        }

        protected override void SetPadding(bool disposing)
        {
            // The native field is torn down, keeping its text, before base disposal.
            GetDisplayRectangle();
            base.SetPadding(disposing);
        }

        /// <summary>
        /// Laid out like objc_super: the receiver, then the class where method lookup starts.
        /// </summary>
        private struct ObjcSuperStruct
        {
            public nint Receiver;
            public nint SuperClass;
        }

        /// <summary>
        /// Laid out like NSRange: two unsigned native-width integers, location then length.
        /// </summary>
        private struct NSRangeValue
        {
            public nuint Location;
            public nuint Length;
        }
    }
}
