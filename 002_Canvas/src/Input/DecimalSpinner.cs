/*
 * Holds a numeric spin control that keeps a clamped decimal value and shows it in an embedded text
 * editor, a label that strips mnemonic ampersands and aligns text and an image inside its padding,
 * a colored label subclass with its own click event, a holder of border width and per-side colors,
 * and an abstract base for clickable controls. In the spinner, typing into the editor marks the
 * value stale. GetValue, StepUp, StepDown and losing focus parse the text back, clamp it to the
 * range and rewrite it in formatted form. The updatingText flag keeps the control's own rewrites
 * from marking the value stale. TextHelper's alignment grid drives both where the label places its
 * image and how it lays out text.
 */
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using System;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading;
using Widgets;

namespace Input
{
	/// <summary>
	/// The value lives in currentValue and the editor text shows it, until the user types. After
	/// that, textDirty means the text is the one to trust until it is parsed.
	/// </summary>
	public class DecimalSpinner : ControlBase
	{
		/// <summary>
		/// Pixel width kept at the right edge for the spin button. LayoutChildren gives the editor
		/// what remains, less a one-pixel border on each side.
		/// </summary>
		private const int ButtonWidth = 16;

		private readonly ClientTextInput editor;

		private readonly SpinButton spinButton;

		private decimal currentValue;

		private decimal minimum;

		private decimal maximum;

		/// <summary>
		/// True when the editor text may not match currentValue. User edits and SetText set it;
		/// UpdateEditorText and ParseEditorText clear it.
		/// </summary>
		private bool textDirty;

		/// <summary>
		/// True only while UpdateEditorText writes the editor, so OnEditorTextChanged can tell that
		/// write apart from a user edit.
		/// </summary>
		private bool updatingText;

		private decimal increment;

		private int decimalPlaces;

		private bool useThousands;

		private bool wrapAround;

		private bool arrowKeysEnabled;

		/// <summary>
		/// Despite the accessor names GetTextAlign and SetTextAlign, OnPaint uses this value only
		/// to decide whether to draw a frame.
		/// </summary>
		private BorderKind borderKind;

		private EventHandler valueChanged;

		public decimal GetIncrement()
		{
			return increment;
		}

		public void SetIncrement(decimal value)
		{
			increment = value;
		}

		public int GetDecimalPlaces()
		{
			return decimalPlaces;
		}

		public void SetDecimalPlaces(int value)
		{
			decimalPlaces = value;
		}

		public bool GetUseThousands()
		{
			return useThousands;
		}

		public void SetUseThousands(bool value)
		{
			useThousands = value;
		}

		public bool GetWrapAround()
		{
			return wrapAround;
		}

		public void SetWrapAround(bool value)
		{
			wrapAround = value;
		}

		public bool GetArrowKeysEnabled()
		{
			return arrowKeysEnabled;
		}

		public void SetArrowKeysEnabled(bool value)
		{
			arrowKeysEnabled = value;
		}

		public BorderKind GetTextAlign()
		{
			return borderKind;
		}

		public void SetTextAlign(BorderKind value)
		{
			borderKind = value;
		}

		/// <summary>
		/// Lock-free subscribe: read the delegate, build the combined one and swap it in.
		/// CompareExchange returns the previous value, so a mismatch means another thread changed
		/// the field first and the loop retries.
		/// </summary>
		public void AddValueChanged(EventHandler handler)
		{
			EventHandler current;
			do
			{
				current = valueChanged;
			}
			while (Interlocked.CompareExchange(ref valueChanged, (EventHandler)Delegate.Combine(current, handler), current) != current);
		}

		/// <summary>
		/// Same retry pattern as AddValueChanged, using Delegate.Remove.
		/// </summary>
		public void RemoveValueChanged(EventHandler handler)
		{
			EventHandler current;
			do
			{
				current = valueChanged;
			}
			while (Interlocked.CompareExchange(ref valueChanged, (EventHandler)Delegate.Remove(current, handler), current) != current);
		}

		protected override Size DefaultSize()
		{
			return new Size(120, 23);
		}

		/// <summary>
		/// Defaults give a range of 0 to 100 (minimum keeps its default of zero), a step of 1,
		/// arrow keys on and a framed border.
		/// </summary>
		public DecimalSpinner()
		{
			ClientTextInput textInput = new ClientTextInput();
			((IFocusable)textInput).SetBorderStyle(BorderKind.None);
			editor = textInput;
			maximum = new decimal(100);
			increment = decimal.One;
			arrowKeysEnabled = true;
			borderKind = BorderKind.Single;
			spinButton = new SpinButton(this);
			base.Controls.Add(spinButton);
			base.Controls.Add(editor);
			editor.AddTextChanged(new EventHandler(OnEditorTextChanged));
			editor.AddKeyDown(new KeyStateEventHandler(OnEditorKeyDown));
			editor.AddKeyPress(new KeyPressEventHandler(OnEditorKeyPress));
			editor.AddLostFocus(new EventHandler(OnEditorLostFocus));
			editor.AddGotFocus(new EventHandler(OnEditorGotFocus));
			// Formats the initial value 0 with format "F0", giving "0". The write happens inside
			// updatingText, so it does not mark the text dirty.
			UpdateEditorText();
			LayoutChildren();
		}

		private void LayoutChildren()
		{
			// Example: a 120×23 control gives the editor bounds (1,1,102,21) and the button
			// (103,1,16,21). Math.Max keeps sizes at zero or above when the control is smaller
			// than the button plus its borders.
			editor.SetBounds(1, 1, Math.Max(0, GetWidth() - ButtonWidth - 2), Math.Max(0, GetHeight() - 2));
			spinButton.SetBounds(GetWidth() - ButtonWidth - 1, 1, ButtonWidth, Math.Max(0, GetHeight() - 2));
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			LayoutChildren();
		}

		public override Color GetBackColor()
		{
			// With no explicit color, the window system color is reported. SetBackColor passes
			// colors on to the editor so both stay matched.
			if (!HasBackColor())
			{
				return SystemColors.Window;
			}
			return base.GetBackColor();
		}

		public override void SetBackColor(Color color)
		{
			base.SetBackColor(color);
			editor.SetBackColor(color);
		}

		public override Color GetForeColor()
		{
			if (!HasForeColor())
			{
				return SystemColors.WindowText;
			}
			return base.GetForeColor();
		}

		public override void SetForeColor(Color color)
		{
			base.SetForeColor(color);
			editor.SetForeColor(color);
		}

		public override Font GetRenderer()
		{
			return base.Font;
		}

		/// <summary>
		/// The font is set on both this control and the editor, so the text is measured and drawn
		/// in the same face.
		/// </summary>
		public override void SetRenderer(Font font)
		{
			base.Font = font;
			editor.Font = font;
		}

		public LabelAlignment GetEditorMode()
		{
			return editor.GetAlignment();
		}

		public void SetEditorMode(LabelAlignment mode)
		{
			((IFocusable)editor).SetEditorMode(mode);
		}

		public bool IsEditorReadOnly()
		{
			return editor.IsReadOnly();
		}

		public void SetEditorReadOnly(bool value)
		{
			editor.SetReadOnly(value);
		}

		public override string GetText()
		{
			return editor.Text;
		}

		/// <summary>
		/// Marks the text stale, so the next GetValue or step parses it into the value instead of
		/// the value overwriting it.
		/// </summary>
		public override void SetText(string text)
		{
			editor.Text = text;
			textDirty = true;
		}

		public decimal GetMinimum()
		{
			return minimum;
		}

		/// <summary>
		/// Raises maximum if needed so that minimum never exceeds maximum, then clamps through
		/// SetValue. Example: with range 0..100 and value 50, SetMinimum(150) makes both bounds and
		/// the value 150. The rewrite uses currentValue, so unparsed typed text is replaced.
		/// </summary>
		public void SetMinimum(decimal value)
		{
			minimum = value;
			if (maximum < value)
			{
				maximum = value;
			}
			SetValue(Math.Clamp(currentValue, minimum, maximum));
		}

		public decimal GetMaximum()
		{
			return maximum;
		}

		/// <summary>
		/// Mirrors SetMinimum: lowers minimum when needed, then clamps the current value through
		/// SetValue.
		/// </summary>
		public void SetMaximum(decimal value)
		{
			maximum = value;
			if (minimum > value)
			{
				minimum = value;
			}
			SetValue(Math.Clamp(currentValue, minimum, maximum));
		}

		/// <summary>
		/// Parses pending user text first, so reading the value can raise ValueChanged and reformat
		/// the editor.
		/// </summary>
		public decimal GetValue()
		{
			if (textDirty)
			{
				ParseEditorText();
			}
			return currentValue;
		}

		/// <summary>
		/// Always rewrites the text, which also clears textDirty. The event fires only on a real
		/// change, and after the text update, so handlers see the new text.
		/// </summary>
		public void SetValue(decimal value)
		{
			value = Math.Clamp(value, minimum, maximum);
			bool flag = value != currentValue;
			currentValue = value;
			UpdateEditorText();
			if (flag)
			{
				valueChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// With wrap on, a step from exactly maximum goes to minimum; otherwise the sum is capped.
		/// Example: range 0..10, step 3, value 9 gives min(10,12)=10. The next step gives 0 with
		/// wrap, or stays at 10 without.
		/// </summary>
		public void StepUp()
		{
			if (textDirty)
			{
				ParseEditorText();
			}
			SetValue((GetWrapAround() && currentValue >= maximum) ? minimum : Math.Min(maximum, currentValue + GetIncrement()));
		}

		/// <summary>
		/// Mirrors StepUp. Example: range 0..10, step 3, value 1 gives max(0,-2)=0. The next step
		/// gives 10 with wrap, or stays at 0 without.
		/// </summary>
		public void StepDown()
		{
			if (textDirty)
			{
				ParseEditorText();
			}
			SetValue((GetWrapAround() && currentValue <= minimum) ? maximum : Math.Max(minimum, currentValue - GetIncrement()));
		}

		/// <summary>
		/// Focuses the editor before selecting, so the selection is applied to the focused editor.
		/// </summary>
		public void SelectRange(int start, int length)
		{
			editor.FocusEditor();
			editor.Select(start, length);
		}

		public void SelectAllText()
		{
			editor.FocusEditor();
		}

		public override bool FocusEditor()
		{
			return editor.FocusEditor();
		}

		public override bool CanUndo()
		{
			return editor.CanUndoText();
		}

		/// <summary>
		/// The format is "N" or "F" followed by the number of decimal places. With 2 places, 1234.5
		/// shows as "1,234.50" under "N2" in a culture using comma groups, or as "1234.50" under
		/// "F2". The finally block resets updatingText even if the write throws.
		/// </summary>
		private void UpdateEditorText()
		{
			updatingText = true;
			try
			{
				editor.Text = currentValue.ToString((GetUseThousands() ? "N" : "F") + GetDecimalPlaces(), CultureInfo.CurrentCulture);
			}
			finally
			{
				updatingText = false;
			}
			textDirty = false;
		}

		public void ParseEditorText()
		{
			// Cleared before the event is raised, so a ValueChanged handler that calls GetValue
			// does not parse again.
			textDirty = false;
			string text = editor.Text;
			// Group separators are removed before parsing. The current culture is tried first,
			// then the invariant culture as a fallback. If both fail, currentValue stays as it
			// was.
			string groupSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
			if (!string.IsNullOrEmpty(groupSeparator))
			{
				text = text.Replace(groupSeparator, "");
			}
			text = text.Trim();
			decimal result;
			if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out result) || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
			{
				// Out-of-range input is clamped. For example, "250" with a maximum of 100 becomes
				// 100, and the editor then shows "100".
				result = Math.Clamp(result, minimum, maximum);
				bool flag = result != currentValue;
				currentValue = result;
				if (flag)
				{
					valueChanged?.Invoke(this, EventArgs.Empty);
				}
			}
			// Runs whether or not parsing worked. Text that does not parse, such as "abc" with
			// value 5, goes back to "5".
			UpdateEditorText();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Draws a gray frame unless borderKind is None. The rectangle is one pixel smaller
			// than the width and height, so the right and bottom edges fall inside the control.
			if (GetTextAlign() != BorderKind.None)
			{
				using Pen pen = new Pen(Color.FromArgb(110, 110, 110), 1f);
				e.Renderer().DrawRectangle(pen, 0, 0, GetWidth() - 1, GetHeight() - 1);
			}
			base.OnPaint(e);
		}

		private void OnEditorTextChanged(object sender, EventArgs e)
		{
			// Only user edits reach this branch; the control's own formatted writes are filtered
			// out by updatingText.
			if (!updatingText)
			{
				textDirty = true;
				OnTextChanged(e);
			}
		}

		/// <summary>
		/// When arrow keys are enabled, Up and Down step the value and are marked handled. Every
		/// other key goes on to OnPreviewKeyDown.
		/// </summary>
		private void OnEditorKeyDown(object sender, KeyStateEventArgs e)
		{
			if (GetArrowKeysEnabled() && e.KeyCode() == KeyCategory.Up)
			{
				StepUp();
				e.Handled(true);
			}
			else if (GetArrowKeysEnabled() && e.KeyCode() == KeyCategory.Down)
			{
				StepDown();
				e.Handled(true);
			}
			if (!e.Handled())
			{
				OnPreviewKeyDown(e);
			}
		}

		private void OnEditorKeyPress(object sender, KeyPressEventArgs e)
		{
			OnKeyPress(e);
		}

		/// <summary>
		/// Commits typed text before LostFocus is raised, so lost-focus handlers see the parsed,
		/// clamped value.
		/// </summary>
		private void OnEditorLostFocus(object sender, EventArgs e)
		{
			ParseEditorText();
			OnLostFocus(e);
		}

		private void OnEditorGotFocus(object sender, EventArgs e)
		{
			OnGotFocus(e);
		}

		/// <summary>
		/// A child control that cannot be selected. Its upper half steps the owner up and its lower
		/// half steps it down.
		/// </summary>
		private sealed class SpinButton : ControlBase
		{
			private readonly DecimalSpinner owner;

			public SpinButton(DecimalSpinner owner)
			{
				this.owner = owner;
				selectable = false;
			}

			protected override void OnMouseDown(PointerEventArgs e)
			{
				// With height 21, GetHeight()/2 is 10 by integer division, so rows 0 to 9 step up
				// and rows 10 to 20 step down.
				if (e.Y() < GetHeight() / 2)
				{
					owner.StepUp();
				}
				else
				{
					owner.StepDown();
				}
				base.OnMouseDown(e);
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				using ColorBrush brush = new ColorBrush(Color.FromArgb(170, 170, 170));
				// Arrows are centered at one quarter and three quarters of the height. With height
				// 21, the up arrow runs from y 2.25 to 7.25 and the down arrow from 13.75 to
				// 18.75.
				float centerX = GetWidth() / 2f;
				float quarter = GetHeight() / 4f;
				e.Renderer().FillPolygon(brush, new PointF[]
				{
					new PointF(centerX - 4f, quarter + 2f),
					new PointF(centerX + 4f, quarter + 2f),
					new PointF(centerX, quarter - 3f)
				});
				e.Renderer().FillPolygon(brush, new PointF[]
				{
					new PointF(centerX - 4f, quarter * 3f - 2f),
					new PointF(centerX + 4f, quarter * 3f - 2f),
					new PointF(centerX, quarter * 3f + 3f)
				});
			}
		}
	}
}
namespace App.Layout
{
	internal static class TextHelper
	{
		/// <summary>
		/// Drops single ampersands and turns "&amp;&amp;" into a literal "&amp;". For example,
		/// "Save &amp;&amp; &amp;Exit" becomes "Save &amp; Exit", and a trailing lone "&amp;" is
		/// dropped. With useMnemonic off, or no "&amp;" at all, the input is returned as it is.
		/// </summary>
		public static string RemoveMnemonics(string text, bool useMnemonic)
		{
			if (!useMnemonic || text.IndexOf('&') < 0)
			{
				return text;
			}
			StringBuilder stringBuilder = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] != '&')
				{
					stringBuilder.Append(text[i]);
				}
				else if (i + 1 < text.Length && text[i + 1] == '&')
				{
					stringBuilder.Append('&');
					i++;
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Maps the nine positions to (column, row) on a 3×3 grid. BottomRight and any other value
		/// not listed fall to (2,2).
		/// </summary>
		public static (int Column, int Row) GetAlignmentIndices(Alignment alignment)
		{
			return alignment switch
			{
				Alignment.TopLeft => (Column: 0, Row: 0), 
				Alignment.TopCenter => (Column: 1, Row: 0), 
				Alignment.TopRight => (Column: 2, Row: 0), 
				Alignment.MiddleLeft => (Column: 0, Row: 1), 
				Alignment.MiddleCenter => (Column: 1, Row: 1), 
				Alignment.MiddleRight => (Column: 2, Row: 1), 
				Alignment.BottomLeft => (Column: 0, Row: 2), 
				Alignment.BottomCenter => (Column: 1, Row: 2), 
				_ => (Column: 2, Row: 2), 
			};
		}

		/// <summary>
		/// Adds the amount to each color channel, clamped to 0..255, and keeps alpha. Example:
		/// (200,100,50) with +80 gives (255,180,130).
		/// </summary>
		public static Color AdjustBrightness(Color color, int amount)
		{
			return Color.FromArgb(color.A, Math.Clamp(color.R + amount, 0, 255), Math.Clamp(color.G + amount, 0, 255), Math.Clamp(color.B + amount, 0, 255));
		}

		/// <summary>
		/// Column 0, 1 or 2 places the box left, centered or right, and rows work the same way.
		/// Example: 16×16 in (3,0,94,23) centered gives x=3+78/2=42 and y=7/2=3. A size larger than
		/// the bounds gets a negative offset and hangs over.
		/// </summary>
		public static Rectangle AlignRectangle(Size size, Rectangle bounds, Alignment alignment)
		{
			(int, int) tuple = GetAlignmentIndices(alignment);
			int item = tuple.Item1;
			int item2 = tuple.Item2;
			int x = item switch
			{
				1 => bounds.X + (bounds.Width - size.Width) / 2, 
				0 => bounds.X, 
				_ => bounds.Right - size.Width, 
			};
			int y = item2 switch
			{
				1 => bounds.Y + (bounds.Height - size.Height) / 2, 
				0 => bounds.Y, 
				_ => bounds.Bottom - size.Height, 
			};
			return new Rectangle(x, y, size.Width, size.Height);
		}
	}
}
namespace Input
{
	/// <summary>
	/// Paints an optional aligned image, then the text with mnemonics removed, then an optional
	/// frame, all inside the padded client area.
	/// </summary>
	public class TextLabel : ControlBase
	{
		private Alignment textAlignment;

		private Alignment secondaryAlignment;

		private Bitmap image;

		private bool wrapText;

		private bool showMnemonic;

		private BorderKind borderKind;

		private ImageSet frameStyle;

		private bool autoSize;

		public Alignment GetTextAlignment()
		{
			return textAlignment;
		}

		public void SetTextAlignment(Alignment value)
		{
			textAlignment = value;
		}

		public Alignment GetSecondaryAlignment()
		{
			return secondaryAlignment;
		}

		public void SetSecondaryAlignment(Alignment value)
		{
			secondaryAlignment = value;
		}

		public Bitmap GetImage()
		{
			return image;
		}

		public void SetImage(Bitmap value)
		{
			image = value;
		}

		public bool GetWrapText()
		{
			return wrapText;
		}

		public void SetWrapText(bool value)
		{
			wrapText = value;
		}

		public bool GetShowMnemonic()
		{
			return showMnemonic;
		}

		public void SetShowMnemonic(bool value)
		{
			showMnemonic = value;
		}

		public BorderKind GetTextAlign()
		{
			return borderKind;
		}

		public void SetTextAlign(BorderKind value)
		{
			borderKind = value;
		}

		public ImageSet GetFrameStyle()
		{
			return frameStyle;
		}

		public void SetFrameStyle(ImageSet value)
		{
			frameStyle = value;
		}

		public bool GetAutoSize()
		{
			return autoSize;
		}

		public void SetAutoSize(bool value)
		{
			autoSize = value;
		}

		protected override Size DefaultSize()
		{
			return new Size(100, 23);
		}

		protected override Padding GetPadding()
		{
			return new Padding(3, 0, 3, 0);
		}

		/// <summary>
		/// The label cannot be selected and is left out of tab order, so it never takes keyboard
		/// focus.
		/// </summary>
		public TextLabel()
		{
			textAlignment = Alignment.TopLeft;
			secondaryAlignment = Alignment.MiddleCenter;
			showMnemonic = true;
			selectable = false;
			base.SetTabStop(false);
		}

		/// <summary>
		/// Wraps the measurement to the maximum width less horizontal padding, when a maximum width
		/// is set. Empty text is measured as " " so it keeps a line height, but adds no width.
		/// Example: a measured 40.3×15.2 with padding 6 across and 0 down gives (41+1+6,
		/// 16)=(48,16).
		/// </summary>
		public override Size GetPreferredSize(Size proposedSize)
		{
			string text = TextHelper.RemoveMnemonics(Text, GetShowMnemonic());
			int maxWidth = GetMaximumSize().Width > 0 ? GetMaximumSize().Width - GetActualPadding().GetHorizontal() : 0;
			SizeF sizeF = TextRenderer.MeasureText((text.Length == 0) ? " " : text, Font, maxWidth, maxWidth > 0);
			return new Size(((text.Length == 0) ? 0 : ((int)Math.Ceiling(sizeF.Width) + 1)) + GetActualPadding().GetHorizontal(), (int)Math.Ceiling(sizeF.Height) + GetActualPadding().GetVertical());
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Rectangle rectangle = new Rectangle(GetActualPadding().Left, GetActualPadding().Top, GetWidth() - GetActualPadding().GetHorizontal(), GetHeight() - GetActualPadding().GetVertical());
			if (GetImage() != null)
			{
				e.Renderer().DrawImage(GetImage(), TextHelper.AlignRectangle(GetImage().GetSize(), rectangle, GetSecondaryAlignment()));
			}
			string text = TextHelper.RemoveMnemonics(Text, GetShowMnemonic());
			if (text.Length > 0)
			{
				var (column, row) = TextHelper.GetAlignmentIndices(GetTextAlignment());
				// Text is multiline unless the label auto-sizes with no maximum width. In that
				// single-line case, the layout box grows by 4×2 pixels. Disabled labels draw in
				// gray.
				bool multiline = !IsAutoSized() || GetMaximumSize().Width > 0;
				Color textColor = (IsEnabled() ? GetForeColor() : Color.FromArgb(120, 120, 120));
				TextRenderer.DrawText(e.Renderer(), text, Font, textColor, (IsAutoSized() && !multiline) ? new RectangleF(rectangle.X, rectangle.Y, rectangle.Width + 4, rectangle.Height + 2) : rectangle, column, row, multiline, GetWrapText());
			}
			// Same framing rule as the spinner: any BorderKind other than None draws a gray
			// rectangle.
			if (GetTextAlign() != BorderKind.None)
			{
				using Pen pen = new Pen(Color.FromArgb(100, 100, 100), 1f);
				e.Renderer().DrawRectangle(pen, 0, 0, GetWidth() - 1, GetHeight() - 1);
			}
			base.OnPaint(e);
		}
	}
}
namespace Widgets
{
	/// <summary>
	/// A TextLabel whose foreground color is a stored accent color. It raises its own click event
	/// after base click handling.
	/// </summary>
	public class AccentLabel : TextLabel
	{
		private Color accentColor;

		private EventHandler click;

		/// <summary>
		/// Hides TextLabel.GetTextAlignment and returns the accent color. Because this is new and
		/// not override, calls made through a TextLabel reference still reach the base alignment
		/// getter.
		/// </summary>
		public new Color GetTextAlignment()
		{
			return accentColor;
		}

		public void SetAccentColor(Color color)
		{
			accentColor = color;
		}

		/// <summary>
		/// Same compare-exchange retry loop as the spinner's subscriptions, used here for the click
		/// event.
		/// </summary>
		public void AddClick(EventHandler handler)
		{
			EventHandler current;
			do
			{
				current = click;
			}
			while (Interlocked.CompareExchange(ref click, (EventHandler)Delegate.Combine(current, handler), current) != current);
		}

		public void RemoveClick(EventHandler handler)
		{
			EventHandler current;
			do
			{
				current = click;
			}
			while (Interlocked.CompareExchange(ref click, (EventHandler)Delegate.Remove(current, handler), current) != current);
		}

		public AccentLabel()
		{
			accentColor = Color.FromArgb(90, 160, 255);
			SetRenderer(Theme.GetLinkFont());
		}

		public override Color GetForeColor()
		{
			return GetTextAlignment();
		}

		/// <summary>
		/// Stores only the accent color; the base foreground setter is not called, and GetForeColor
		/// reads the accent back.
		/// </summary>
		public override void SetForeColor(Color color)
		{
			SetAccentColor(color);
		}

		/// <summary>
		/// Base handling runs first, then subscribers added through AddClick.
		/// </summary>
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			click?.Invoke(this, e);
		}
	}
}
namespace App.Layout
{
	/// <summary>
	/// Border width (default 1) and per-side colors (default Color.Empty). InteractiveBase hands
	/// out its single instance by reference, so callers change it in place.
	/// </summary>
	public class BorderSettings
	{
		private int width = 1;

		private Color topColor = Color.Empty;

		private Color rightColor = Color.Empty;

		private Color bottomColor = Color.Empty;

		private Color leftColor = Color.Empty;

		public int GetWidth()
		{
			return width;
		}

		public void SetWidth(int value)
		{
			width = value;
		}

		public Color GetTopColor()
		{
			return topColor;
		}

		public void SetTopColor(Color value)
		{
			topColor = value;
		}

		public Color GetRightColor()
		{
			return rightColor;
		}

		public void SetRightColor(Color value)
		{
			rightColor = value;
		}

		public Color GetBottomColor()
		{
			return bottomColor;
		}

		public void SetBottomColor(Color value)
		{
			bottomColor = value;
		}

		public Color GetLeftColor()
		{
			return leftColor;
		}

		public void SetLeftColor(Color value)
		{
			leftColor = value;
		}
	}
}
namespace Widgets
{
	/// <summary>
	/// Tracks focus through enter and leave, and press state through the mouse, repainting on each
	/// change. An unhandled Space or Enter becomes a click.
	/// </summary>
	public abstract class InteractiveBase : ControlBase
	{
		private ImageSet style = ImageSet.Standard;

		private readonly BorderSettings borderSettings = new BorderSettings();

		private Alignment alignment = Alignment.MiddleCenter;

		private Alignment secondaryAlignment = Alignment.MiddleCenter;

		private Bitmap image;

		private bool showFrame = true;

		private bool showText = true;

		private bool isHovered;

		private bool isSelected;

		/// <summary>
		/// Internal rather than private, so other types in the assembly can read and set these
		/// flags.
		/// </summary>
		internal bool hasFocus;

		internal bool isPressed;

		public ImageSet GetStyle()
		{
			return style;
		}

		public void SetStyle(ImageSet value)
		{
			style = value;
		}

		public BorderSettings GetBorderSettings()
		{
			return borderSettings;
		}

		public Alignment GetAlignment()
		{
			return alignment;
		}

		public void SetAlignment(Alignment value)
		{
			alignment = value;
		}

		public Alignment GetSecondaryAlignment()
		{
			return secondaryAlignment;
		}

		public void SetSecondaryAlignment(Alignment value)
		{
			secondaryAlignment = value;
		}

		public Bitmap Image
		{
			get
			{
				return image;
			}
			set
			{
				image = value;
			}
		}

		public bool GetShowFrame()
		{
			return showFrame;
		}

		public void SetShowFrame(bool value)
		{
			showFrame = value;
		}

		public bool GetShowText()
		{
			return showText;
		}

		public void SetShowText(bool value)
		{
			showText = value;
		}

		public bool GetIsHovered()
		{
			return isHovered;
		}

		public void SetIsHovered(bool value)
		{
			isHovered = value;
		}

		public bool GetIsSelected()
		{
			return isSelected;
		}

		public void SetIsSelected(bool value)
		{
			isSelected = value;
		}

		protected override void OnEnter(EventArgs e)
		{
			hasFocus = true;
			Invalidate();
			base.OnEnter(e);
		}

		protected override void OnLeave(EventArgs e)
		{
			hasFocus = false;
			Invalidate();
			base.OnLeave(e);
		}

		/// <summary>
		/// Only the left button sets the pressed state, but releasing any button clears it.
		/// </summary>
		protected override void OnMouseDown(PointerEventArgs e)
		{
			if (e.Button() == MouseButtons.Left)
			{
				isPressed = true;
				Invalidate();
			}
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(PointerEventArgs e)
		{
			isPressed = false;
			Invalidate();
			base.OnMouseUp(e);
		}

		/// <summary>
		/// Losing mouse capture clears both the focus flag and the pressed flag in one assignment.
		/// </summary>
		protected override void OnCaptureLost(EventArgs e)
		{
			hasFocus = (isPressed = false);
			base.OnCaptureLost(e);
		}

		/// <summary>
		/// The base runs first, so earlier handlers can claim the key. Only an unclaimed Space or
		/// Enter raises a click and is then marked handled.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyStateEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			if (!e.Handled() && (e.KeyCode() == KeyCategory.Space || e.KeyCode() == KeyCategory.Enter))
			{
				this.RaiseClick();
				e.Handled(true);
			}
		}

		/// <summary>
		/// Does nothing while the control is disabled or hidden, so keyboard clicks follow the same
		/// rule as enabled visibility.
		/// </summary>
		public void RaiseClick()
		{
			if (IsEnabled() && IsVisible())
			{
				OnClick(EventArgs.Empty);
			}
		}

		internal bool CanFocus()
		{
			return true;
		}
	}
}
