/*
 * Implements a single-selection, owner-drawn list that scrolls vertically by a pixel offset. Items
 * live in the nested ItemCollection, which edits the owner's selected index and scroll offset
 * directly and then calls RefreshItems, so clamping and repainting wait while a BeginUpdate count
 * is open. Painting turns the scroll offset into a first and last visible row, draws only those,
 * and overlays a thin scroll bar whose thumb position comes from the same offset. Mouse, wheel and
 * key handlers change either the offset, which is then clamped to the content height, or the
 * selection through SelectIndex, which raises the change events.
 */
using System;
using System.Collections;
using System.Drawing;
using App.Layout;
using Client;
using Codes;
using Imaging;
using Models;

namespace Widgets;

/// <summary>
/// Owner-drawn list box with vertical scrolling.
/// <para>
/// With the default draw mode each row paints the item's <c>ToString()</c> in the fore color;
/// set another draw mode and handle <see cref="DrawItem" /> for custom rows. The selected row paints on a highlight.
/// </para>
/// </summary>
public class ItemListBox : ControlBase
{
	/// <summary>
	/// List of items owned by one ItemListBox; each change that shifts positions also fixes up the
	/// box's selected index and asks it to refresh.
	/// </summary>
	[System.Reflection.DefaultMember("Item")]
	public class ItemCollection : System.Collections.IList, System.Collections.ICollection, System.Collections.IEnumerable
	{
		private readonly ItemListBox listBox;

		/// <summary>
		/// Accepts null entries and duplicates, though IndexOf, Contains and Remove treat null as
		/// absent.
		/// </summary>
		private readonly System.Collections.Generic.List<object> _items = new System.Collections.Generic.List<object>();

		public int Count => _items.Count;

		public object GetItem(int index)
		{
			return _items[index];
		}

		/// <summary>
		/// Replacing an item leaves positions unchanged, so it only repaints, skipping
		/// RefreshItems, its scroll clamp and any open BeginUpdate.
		/// </summary>
		public void SetItem(int index, object value)
		{
			_items[index] = value;
			listBox.Invalidate();
		}

		object System.Collections.IList.this[int index]
		{
			get
			{
				return _items[index];
			}
			set
			{
				SetItem(index, value);
			}
		}

		public int AddItem(object value)
		{
			_items.Add(value);
			listBox.RefreshItems();
			return _items.Count - 1;
		}

		public void AddRange(object[] items)
		{
			_items.AddRange(items);
			listBox.RefreshItems();
		}

		public void AddRange(System.Collections.IEnumerable items)
		{
			foreach (object item in items)
			{
				_items.Add(item);
			}
			listBox.RefreshItems();
		}

		/// <summary>
		/// Keeps the same item selected: a selection at or after the insert point moves down one,
		/// e.g. selected 3 with an insert at 2 gives 4; this shift raises no change event.
		/// </summary>
		public void InsertItem(int index, object value)
		{
			_items.Insert(index, value);
			if (listBox._selectedIndex >= index)
			{
				listBox._selectedIndex++;
			}
			listBox.RefreshItems();
		}

		public void Remove(object value)
		{
			int num = ((value == null) ? (-1) : _items.IndexOf(value));
			if (num >= 0)
			{
				RemoveAt(num);
			}
		}

		/// <summary>
		/// Removing the selected row clears the selection through SelectIndex, which raises the
		/// change events; removing an earlier row only shifts the index down by one, without
		/// events.
		/// </summary>
		public void RemoveAt(int index)
		{
			_items.RemoveAt(index);
			if (listBox._selectedIndex == index)
			{
				listBox.SelectIndex(-1);
			}
			else if (listBox._selectedIndex > index)
			{
				listBox._selectedIndex--;
			}
			listBox.RefreshItems();
		}

		/// <summary>
		/// Resets the scroll offset to the top along with the selection, since no rows remain to
		/// scroll.
		/// </summary>
		public void Clear()
		{
			_items.Clear();
			listBox.SelectIndex(-1);
			listBox._scrollOffset = 0;
			listBox.RefreshItems();
		}

		public bool Contains(object value)
		{
			return value != null && _items.Contains(value);
		}

		public int IndexOf(object value)
		{
			if (value != null)
			{
				return _items.IndexOf(value);
			}
			return -1;
		}

		/// <summary>
		/// Enumerates a copy of the items, so the list can be changed inside a foreach over it
		/// without the enumerator failing.
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator()
		{
			return _items.ToArray().GetEnumerator();
		}

		int System.Collections.IList.Add(object value)
		{
			return AddItem(value);
		}

		void System.Collections.IList.Insert(int index, object value)
		{
			InsertItem(index, value);
		}

		public bool IsFixedSize => false;

		public bool IsReadOnly => false;

		public void CopyTo(System.Array array, int index)
		{
			((System.Collections.ICollection)_items).CopyTo(array, index);
		}

		public bool IsSynchronized => false;

		public object SyncRoot => this;

		internal ItemCollection(ItemListBox listBox)
		{
			this.listBox = listBox;
		}

	}

	/// <summary>
	/// Pixel width of the scroll bar strip on the right edge; rows are narrowed by it whenever the
	/// bar is shown.
	/// </summary>
	private const int ScrollBarWidth = 8;

	/// <summary>
	/// Vertical scroll position in pixels from the top of the first row, kept within 0..MaxScroll
	/// by ClampScroll.
	/// </summary>
	private int _scrollOffset;
	/// <summary>
	/// Zero or less means GetItemHeight falls back to the font-derived height.
	/// </summary>
	private int _itemHeight;
	/// <summary>
	/// Nesting depth of BeginUpdate calls; while above zero RefreshItems defers clamping and
	/// repainting.
	/// </summary>
	private int _updateCount;
	private bool _thumbDragging;
	/// <summary>
	/// Pointer Y and scroll offset captured when a thumb drag starts; HandleMouseMove adds the
	/// scaled pointer movement to the saved offset.
	/// </summary>
	private int _thumbDragStartY;
	private int _thumbDragStart;
	private readonly ItemCollection _itemCollection;
	private Mode _drawMode;
	private bool _alwaysShowScrollBar;
	private bool _multiColumn;
	private bool _sorted;
	private bool _horizontalScrollbar;
	private int _selectedIndex = -1;
	private BorderKind _borderStyle = BorderKind.FixedSingle;
	private bool _integralHeight = true;
	private string _displayMember = "";
	private Phase _selectionMode = Phase.Loading;

	public event EventHandler SelectedIndexChanged;

	public event EventHandler SelectionChanged;

	public event DrawItemEventHandler DrawItem;

	public event MeasureItemEventHandler MeasureItem;

	public ItemListBox()
	{
		_itemCollection = new ItemCollection(this);
	}

	public ItemCollection GetItems()
	{
		return _itemCollection;
	}

	public Mode GetDrawMode()
	{
		return _drawMode;
	}

	/// <summary>
	/// Like the other plain setters here, this only stores the value and requests no repaint.
	/// </summary>
	public void SetDrawMode(Mode value)
	{
		_drawMode = value;
	}

	public BorderKind GetBorderStyle()
	{
		return _borderStyle;
	}

	public void SetBorderStyle(BorderKind value)
	{
		_borderStyle = value;
	}

	public bool GetAlwaysShowScrollBar()
	{
		return _alwaysShowScrollBar;
	}

	public void SetAlwaysShowScrollBar(bool value)
	{
		_alwaysShowScrollBar = value;
	}

	public bool GetIntegralHeight()
	{
		return _integralHeight;
	}

	public void SetIntegralHeight(bool value)
	{
		_integralHeight = value;
	}

	public bool GetMultiColumn()
	{
		return _multiColumn;
	}

	public void SetMultiColumn(bool value)
	{
		_multiColumn = value;
	}

	public bool GetSorted()
	{
		return _sorted;
	}

	public void SetSorted(bool value)
	{
		_sorted = value;
	}

	public bool GetHorizontalScrollbar()
	{
		return _horizontalScrollbar;
	}

	public void SetHorizontalScrollbar(bool value)
	{
		_horizontalScrollbar = value;
	}

	public string GetDisplayMember()
	{
		return _displayMember;
	}

	public void SetDisplayMember(string value)
	{
		_displayMember = value;
	}

	public Phase GetSelectionMode()
	{
		return _selectionMode;
	}

	public void SetSelectionMode(Phase value)
	{
		_selectionMode = value;
	}

	protected override Size GetDefaultSize()
	{
		return new Size(120, 96);
	}

	/// <summary>
	/// Falls back to the system window color until a back color has been set explicitly.
	/// </summary>
	public override Color GetBackColor()
	{
		if (!IsBackColorSet)
		{
			return SystemColors.Window;
		}
		return base.GetBackColor();
	}

	public override void SetBackColor(Color value)
	{
		base.SetBackColor(value);
	}

	/// <summary>
	/// Example: with a 13-pixel font and no explicit height, rows are 15 pixels tall.
	/// </summary>
	public int GetItemHeight()
	{
		if (_itemHeight <= 0)
		{
			return base.Font.Height + 2;
		}
		return _itemHeight;
	}

	public void SetItemHeight(int value)
	{
		_itemHeight = value;
		Invalidate();
	}

	public int GetSelectedIndex()
	{
		return _selectedIndex;
	}

	/// <summary>
	/// Indexes at or past the end become -1, and SelectIndex turns anything below -1 into -1, so
	/// the stored index is -1 or a row that exists when it is set.
	/// </summary>
	public void SetSelectedIndex(int value)
	{
		SelectIndex((value >= GetItems().Count) ? (-1) : value);
	}

	public object SelectedItem
	{
		get
		{
			if (_selectedIndex < 0 || _selectedIndex >= GetItems().Count)
			{
				return null;
			}
			return GetItems().GetItem(_selectedIndex);
		}
		set
		{
			SetSelectedIndex((value == null) ? (-1) : GetItems().IndexOf(value));
		}
	}

	/// <summary>
	/// Converts the pixel offset to a row, e.g. offset 45 with 15-pixel rows gives 3; a partly
	/// scrolled row counts as the top one.
	/// </summary>
	public int GetTopIndex()
	{
		return _scrollOffset / Math.Max(1, GetItemHeight());
	}

	/// <summary>
	/// The offset is clamped, so asking for a row near the end stops at the last full page.
	/// </summary>
	public void SetTopIndex(int value)
	{
		_scrollOffset = value * GetItemHeight();
		ClampScroll();
		Invalidate();
	}

	public void BeginUpdate()
	{
		_updateCount++;
	}

	/// <summary>
	/// Clamps and repaints on every call, even when an outer BeginUpdate is still open; extra calls
	/// never drive the count below zero.
	/// </summary>
	public void EndUpdate()
	{
		if (_updateCount > 0)
		{
			_updateCount--;
		}
		ClampScroll();
		Invalidate();
	}

	public void ClearSelection()
	{
		SetSelectedIndex(-1);
	}

	/// <summary>
	/// Only one row can be selected: setting any index true replaces the selection, and setting
	/// false clears it whatever index is passed.
	/// </summary>
	public void SetSelected(int index, bool value)
	{
		SetSelectedIndex((!value) ? (-1) : index);
	}

	public bool IsSelected(int index)
	{
		return index == _selectedIndex;
	}

	/// <summary>
	/// Returns the first item whose text starts with search, ignoring case by current culture; null
	/// items compare as empty text.
	/// </summary>
	public int FindString(string search)
	{
		for (int i = 0; i < GetItems().Count; i++)
		{
			string text = GetItems().GetItem(i)?.ToString() ?? "";
			if (text.StartsWith(search, System.StringComparison.CurrentCultureIgnoreCase))
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Does nothing when the index is unchanged, so events fire only on real changes; a new
	/// selection is scrolled into view before the events run.
	/// </summary>
	private void SelectIndex(int index)
	{
		if (index < -1)
		{
			index = -1;
		}
		if (index != _selectedIndex)
		{
			_selectedIndex = index;
			if (index >= 0)
			{
				EnsureVisible(index);
			}
			this.OnSelectedIndexChanged(System.EventArgs.Empty);
			Invalidate();
		}
	}

	protected virtual void OnSelectedIndexChanged(System.EventArgs e)
	{
		this.SelectedIndexChanged?.Invoke(this, e);
		this.SelectionChanged?.Invoke(this, e);
	}

	protected virtual void OnDrawItem(TextPaintEventArgs e)
	{
		this.DrawItem?.Invoke(this, e);
	}

	/// <summary>
	/// Called by ItemCollection after each change; skipped while an update is in progress, so a
	/// batch clamps and repaints once in EndUpdate.
	/// </summary>
	internal void RefreshItems()
	{
		if (_updateCount == 0)
		{
			ClampScroll();
			Invalidate();
		}
	}

	private int ContentHeight()
	{
		return GetItems().Count * GetItemHeight();
	}

	private bool NeedsScroll()
	{
		if (!GetAlwaysShowScrollBar())
		{
			return ContentHeight() > Height;
		}
		return true;
	}

	private int DrawWidth()
	{
		return Width - (NeedsScroll() ? ScrollBarWidth : 0);
	}

	/// <summary>
	/// Example: 20 rows of 15 pixels in a 96-pixel box give 300 - 96 = 204; content shorter than
	/// the box gives 0.
	/// </summary>
	private int MaxScroll()
	{
		return Math.Max(0, ContentHeight() - Height);
	}

	private void ClampScroll()
	{
		_scrollOffset = Math.Clamp(_scrollOffset, 0, MaxScroll());
	}

	/// <summary>
	/// Scrolls the least needed: a row above the view aligns to the top, a row below aligns to the
	/// bottom. Example: 15-pixel rows, height 96, offset 0, index 8 ends at 135, so the offset
	/// becomes 135 - 96 = 39.
	/// </summary>
	private void EnsureVisible(int index)
	{
		int itemHeight = GetItemHeight();
		if (index * itemHeight < _scrollOffset)
		{
			_scrollOffset = index * itemHeight;
		}
		else if (index * itemHeight + itemHeight > _scrollOffset + Height)
		{
			_scrollOffset = index * itemHeight + itemHeight - Height;
		}
		ClampScroll();
	}

	public int GetItemAt(System.Drawing.Point point)
	{
		return GetItemAt(point.X, point.Y);
	}

	/// <summary>
	/// Points over the scroll bar or outside the control give -1. Example: y 10 with offset 39 and
	/// 15-pixel rows gives (10 + 39) / 15 = 3.
	/// </summary>
	public int GetItemAt(int x, int y)
	{
		if (x < 0 || y < 0 || x >= DrawWidth() || y >= Height)
		{
			return -1;
		}
		int num = (y + _scrollOffset) / Math.Max(1, GetItemHeight());
		if (num < 0 || num >= GetItems().Count)
		{
			return -1;
		}
		return num;
	}

	public System.Drawing.Rectangle GetItemRectangle(int index)
	{
		return new System.Drawing.Rectangle(0, index * GetItemHeight() - _scrollOffset, DrawWidth(), GetItemHeight());
	}

	/// <summary>
	/// Thumb height is proportional to the visible share, at least 24 pixels, and its top maps the
	/// offset onto the free track length; the products use long so they cannot overflow int.
	/// Example: height 96, content 300 gives max(24, 9216 / 300 = 30) = 30; offset 102 of 204 puts
	/// the top at 66 * 102 / 204 = 33.
	/// </summary>
	private System.Drawing.Rectangle ThumbRect()
	{
		if (ContentHeight() <= Height)
		{
			return System.Drawing.Rectangle.Empty;
		}
		int num = Math.Max(24, (int)((long)Height * (long)Height / ContentHeight()));
		return new System.Drawing.Rectangle(Width - ScrollBarWidth, (int)((long)(Height - num) * (long)_scrollOffset / Math.Max(1, MaxScroll())), ScrollBarWidth, num);
	}

	/// <summary>
	/// Clicks in the scroll bar strip are consumed and never select a row; an empty thumb means the
	/// bar is forced on but nothing scrolls.
	/// </summary>
	internal override bool HandleMouseDown(PointerEventArgs e)
	{
		int num;
		if (NeedsScroll() && e.X >= Width - ScrollBarWidth)
		{
			System.Drawing.Rectangle rectangle = ThumbRect();
			if (rectangle.IsEmpty)
			{
				return true;
			}
			if (rectangle.Contains(e.Location))
			{
				_thumbDragging = true;
				_thumbDragStartY = e.Y;
				_thumbDragStart = _scrollOffset;
			}
			else
			{
				// A track click pages by three quarters of the visible height toward the click,
				// e.g. 72 pixels for a 96-pixel box.
				_scrollOffset += ((!(e.Y < rectangle.Y)) ? Height : (-Height)) * 3 / 4;
				ClampScroll();
				Invalidate();
			}
			return true;
		}
		num = GetItemAt(e.X, e.Y);
		// Item clicks return false and select only when the selection mode is not Phase.Empty.
		if (num >= 0 && GetSelectionMode() != Phase.Empty)
		{
			SelectIndex(num);
		}
		return false;
	}

	internal override bool HandleMouseMove(PointerEventArgs e)
	{
		if (!_thumbDragging)
		{
			return false;
		}
		System.Drawing.Rectangle rectangle = ThumbRect();
		// Scales pointer movement by MaxScroll over the free track length; e.g. 10 pixels with max
		// scroll 204 and free track 66 moves the offset by 2040 / 66 = 30.
		_scrollOffset = _thumbDragStart + (int)((long)(e.Y - _thumbDragStartY) * (long)MaxScroll() / Math.Max(1, Height - rectangle.Height));
		ClampScroll();
		Invalidate();
		return true;
	}

	internal override bool HandleMouseUp(PointerEventArgs e)
	{
		if (!_thumbDragging)
		{
			return false;
		}
		_thumbDragging = false;
		return true;
	}

	internal override bool HandleMouseWheel(PointerEventArgs e)
	{
		if (ContentHeight() <= Height)
		{
			return false;
		}
		// Each 120-unit wheel step scrolls two rows, e.g. 30 pixels for 15-pixel rows; a positive
		// delta scrolls up.
		_scrollOffset -= e.Delta * GetItemHeight() * 2 / 120;
		ClampScroll();
		Invalidate();
		return true;
	}

	protected override void OnKeyDown(KeyStateEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.Handled || GetItems().Count == 0)
		{
			return;
		}
		// Page size is the number of whole rows that fit minus one, at least 1; e.g. 96 / 15 - 1 =
		// 5.
		int num = Math.Max(1, Height / Math.Max(1, GetItemHeight()) - 1);
		int? num3;
		int? num4;
		switch (e.KeyCode)
		{
		case KeyCategory.Up:
			num3 = _selectedIndex - 1;
			break;
		case KeyCategory.Down:
			num3 = _selectedIndex + 1;
			break;
		case KeyCategory.Home:
			num3 = 0;
			break;
		case KeyCategory.End:
			num3 = GetItems().Count - 1;
			break;
		case KeyCategory.PageUp:
			num3 = _selectedIndex - num;
			break;
		case KeyCategory.PageDown:
			num3 = _selectedIndex + num;
			break;
		default:
			num4 = null;
			num3 = num4;
			break;
		}
		// With no selection, Up gives -2 and Down gives 0, and the clamp makes both select the
		// first row; unlisted keys leave the event unhandled.
		int? num2 = num3;
		if (num2.HasValue)
		{
			int num5 = num2.GetValueOrDefault();
			SetSelectedIndex(Math.Clamp(num5, 0, GetItems().Count - 1));
			e.Handled = true;
		}
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Canvas graphics = e.Renderer;
		int itemHeight = Math.Max(1, GetItemHeight());
		int num = DrawWidth();
		// First and last rows touching the view, e.g. offset 39 and height 96 with 15-pixel rows
		// draw rows 2 to 9; with no items the last is -1 and nothing is drawn.
		int num2 = _scrollOffset / itemHeight;
		int num3 = Math.Min(GetItems().Count - 1, (_scrollOffset + Height) / itemHeight);
		Color backColor = GetBackColor();
		Color color = ForeColor;
		for (int i = num2; i <= num3; i++)
		{
			System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(0, i * itemHeight - _scrollOffset, num, itemHeight);
			bool flag = i == _selectedIndex;
			// Custom drawing runs only when a draw mode is set and a DrawItem handler exists; each
			// row is clipped to its rectangle and the state restored afterwards, so a handler's
			// drawing stays inside its row.
			if (GetDrawMode() != Mode.None && this.DrawItem != null)
			{
				GraphicsState state = graphics.Save();
				graphics.ClipTo(rectangle, ClipOperation.Intersect);
				OnDrawItem(new TextPaintEventArgs(graphics, base.Font, rectangle, i, flag ? ItemState.Selected : ItemState.None, color, backColor));
				graphics.Restore(state);
				graphics.ResetClip();
				continue;
			}
			// The default look paints the selected row on a fixed blue with white text, regardless
			// of the back color.
			if (flag)
			{
				using (ColorBrush brush = new ColorBrush(Color.FromArgb(0, 120, 215)))
				{
					graphics.FillRectangle(brush, rectangle);
				}
			}
			TextRenderer.DrawText(graphics, GetItems().GetItem(i)?.ToString() ?? "", base.Font, flag ? Color.White : color, new System.Drawing.Rectangle(rectangle.X + 2, rectangle.Y, rectangle.Width - 4, rectangle.Height), 0, 1, false, true);
		}
		// The strip and thumb are drawn after the rows so they overlay them; the thumb is inset by
		// one pixel.
		if (NeedsScroll())
		{
			using (ColorBrush brush2 = new ColorBrush(Color.FromArgb(40, 255, 255, 255)))
			{
				graphics.FillRectangle(brush2, Width - ScrollBarWidth, 0, ScrollBarWidth, Height);
			}
			System.Drawing.Rectangle rectangle2 = ThumbRect();
			if (!rectangle2.IsEmpty)
			{
				using (ColorBrush brush3 = new ColorBrush(Color.FromArgb(150, 130, 130, 130)))
				{
					graphics.FillRectangle(brush3, rectangle2.X + 1, rectangle2.Y + 1, rectangle2.Width - 2, rectangle2.Height - 2);
				}
			}
		}
		// Only the Fixed3D style draws a border; FixedSingle, the default, draws none here.
		if (GetBorderStyle() == BorderKind.Fixed3D)
		{
			using (Pen pen = new Pen(Color.FromArgb(100, 100, 100), 1f))
			{
				graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
			}
		}
		base.OnPaint(e);
	}
}
