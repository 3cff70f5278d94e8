/*
 * Keeps a scrollable vertical list of objects with one selected index, a pixel scroll offset and a
 * draggable scrollbar thumb. The nested ItemCollection owns the items and calls back into the
 * owner after each change, so clamping and repainting follow every mutation unless GetTabIndex has
 * opened a batch that GetCursor closes. Selection changes funnel through SetSelectedIndexCore,
 * which scrolls the row into view and raises both selection events. Mouse, wheel and key overrides
 * end there or in the shared scrollOffset, and the paint override reads the same state to draw
 * rows, scrollbar and border.
 */
using Launcher;
using App;
using Canvas;
using Apartments.Models;
using Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace App.Scrolling {

	/// <summary>세로 목록 컨트롤 — 항목을 줄 단위로 표시하고, 마우스 휠로 스크롤하며 키보드 방향키로 선택한다.</summary>
	public class ItemListBox : Control2 {
		/// <summary>
		/// -1 means no selection; the public setters map out-of-range values to -1.
		/// </summary>
		private int selectedIndex = -1;
		/// <summary>
		/// Pixel distance from the top of the full content to the top of the visible area, kept
		/// within 0..MaxScroll() by ClampScroll.
		/// </summary>
		private int scrollOffset;
		/// <summary>
		/// Zero or negative makes get_ItemHeight fall back to the font line height plus 2.
		/// </summary>
		private int itemHeight;
		/// <summary>
		/// Nesting depth of batch updates: GetTabIndex raises it, GetCursor lowers it, and
		/// GetRegion skips clamping and repainting while it is above zero.
		/// </summary>
		private int updateCount;
		/// <summary>
		/// Set by a press on the scrollbar thumb and cleared by IsMnemonicKey; while set,
		/// IsInputChar moves the scroll offset.
		/// </summary>
		private bool thumbDragging;
		/// <summary>
		/// args.b() and scrollOffset are recorded at the press, so drag moves are measured from
		/// where the drag began rather than accumulated.
		/// </summary>
		private int thumbDragStartY;
		private int thumbDragStartOffset;
		/// <summary>
		/// Width in pixels of the scrollbar strip at the right edge; ContentWidth subtracts it
		/// while the bar is shown.
		/// </summary>
		private const int ScrollBarWidth = 8;

		/// <summary>항목 집합.</summary>
		public ItemCollection get_Items() { return items; }
		/// <summary>
		/// Created in the constructor with this control as owner, so each change can call back into
		/// it.
		/// </summary>
		private readonly ItemCollection items;
		private ListBoxStyle style;
		public ListBoxStyle get_Style() { return style; }
		public void SetMargin(ListBoxStyle newStyle) { style = newStyle; }
		/// <summary>
		/// ScrollMode.Horizontal here makes the paint override draw a one-pixel frame.
		/// </summary>
		private ScrollMode borderStyle = ScrollMode.Vertical;
		public ScrollMode get_BorderStyle() { return borderStyle; }
		public void SetMargin(ScrollMode mode) { borderStyle = mode; }

		/// <summary>
		/// When true, the strip is reserved and drawn even if all rows fit; the thumb then stays
		/// empty.
		/// </summary>
		private bool scrollAlwaysVisible;
		public bool get_ScrollAlways() { return scrollAlwaysVisible; }
		public void SetCanSelect(bool enabled) { scrollAlwaysVisible = enabled; }

		private bool allowSelection = true;
		public bool get_AllowSelection() { return allowSelection; }
		public void SetResizeEnabled(bool enabled) { allowSelection = enabled; }

		private bool captureEnabled;
		public bool GetDefaultBackColor() { return captureEnabled; }
		public void SetCaptureEnabled(bool enabled) { captureEnabled = enabled; }

		private bool cacheable;
		public bool GetDefaultForeColor() { return cacheable; }
		public void SetCacheable(bool enabled) { cacheable = enabled; }

		private bool isCreated;
		public bool GetDefaultRoot() { return isCreated; }
		public void SetIsCreated(bool enabled) { isCreated = enabled; }

		private string defaultLocation = "";
		public string GetDefaultLocation() { return defaultLocation; }
		public void SetPadding(string text) { defaultLocation = text; }

		/// <summary>
		/// Mouse presses select a row only when this differs from default(DrawMode).
		/// </summary>
		private DrawMode drawMode = DrawMode.a;
		public DrawMode GetDefaultRenderer() { return drawMode; }
		public void SetMargin(DrawMode mode) { drawMode = mode; }

		/// <summary>
		/// OnDoubleClick raises selectedIndexChanged and selectedValueChanged together on every
		/// selection change; drawItem is raised per visible row when owner drawing applies.
		/// </summary>
		private EventHandler selectedIndexChanged;
		private EventHandler selectedValueChanged;
		private ItemPaintHandler drawItem;
		private ItemEventHandler itemEvent;

		/// <summary>
		/// SetMargin overloads subscribe and SetPadding overloads unsubscribe, with the delegate
		/// field picked by the handler type; AddDoubleClick and RemoveDoubleClick cover
		/// selectedValueChanged.
		/// </summary>
		public void SetMargin(EventHandler handler) { selectedIndexChanged += handler; }
		public void SetPadding(EventHandler handler) { selectedIndexChanged -= handler; }
		public void AddDoubleClick(EventHandler handler) { selectedValueChanged += handler; }
		public void RemoveDoubleClick(EventHandler handler) { selectedValueChanged -= handler; }
		public void SetMargin(ItemPaintHandler handler) { drawItem += handler; }
		public void SetPadding(ItemPaintHandler handler) { drawItem -= handler; }
		public void SetMargin(ItemEventHandler handler) { itemEvent += handler; }
		public void SetPadding(ItemEventHandler handler) { itemEvent -= handler; }

		protected override Size GetDefaultSize() { return new Size(120, 96); }

		public ItemListBox() { items = new ItemCollection(this); }

		/// <summary>
		/// Falls back to SystemColors.Window when HasBackColor() is false.
		/// </summary>
		public override Color GetBackColor() {
			if (!HasBackColor()) { return SystemColors.Window; }
			return base.GetBackColor();
		}
		public override void SetMargin(Color color) { base.SetMargin(color); }

		/// <summary>
		/// Example: with a font line height of 16 and no explicit height, rows are 18 pixels tall.
		/// </summary>
		public int get_ItemHeight() { return itemHeight <= 0 ? Font.LineHeightPixels() + 2 : itemHeight; }
		/// <summary>
		/// Storing zero or less restores the font-derived height.
		/// </summary>
		public void SetMargin(int height) { itemHeight = height; Invalidate(); }

		public int get_SelectedIndex() { return selectedIndex; }
		/// <summary>
		/// Indexes at or past Count become -1 and clear the selection; values below -1 are handled
		/// in SetSelectedIndexCore.
		/// </summary>
		public void SetPadding(int index) { SetSelectedIndexCore(index >= get_Items().Count ? -1 : index); }

		/// <summary>
		/// Gets the selected item, or null when no valid index is selected; setting looks the item
		/// up with IndexOf, so null or an absent item clears the selection and duplicates select
		/// the first match.
		/// </summary>
		public object? DefaultFont {
			get { return selectedIndex < 0 || selectedIndex >= get_Items().Count ? null : get_Items().GetItemAt(selectedIndex); }
			set { SetPadding(value == null ? -1 : get_Items().IndexOf(value)); }
		}

		/// <summary>
		/// Index of the row at the top edge, counting a partly scrolled-off row. Example: offset 40
		/// with 18-pixel rows gives 2; the Math.Max guard avoids dividing by zero.
		/// </summary>
		public int GetCanSelect() { return scrollOffset / Math.Max(1, get_ItemHeight()); }
		/// <summary>
		/// Puts the given row at the top, then clamps, so indexes near the end stop at MaxScroll.
		/// </summary>
		public void SetTop(int index) { scrollOffset = index * get_ItemHeight(); ClampScroll(); Invalidate(); }
		/// <summary>
		/// Begins a batch: until the matching GetCursor, collection changes skip clamping and
		/// repainting.
		/// </summary>
		public void GetTabIndex() { updateCount++; }
		/// <summary>
		/// Ends a batch without going below zero, and clamps and repaints even if other batches are
		/// still open.
		/// </summary>
		public void GetCursor() { if (updateCount > 0) { updateCount--; } ClampScroll(); Invalidate(); }

		public void GetContextMenu() { SetPadding(-1); }

		/// <summary>
		/// Passing false clears the selection whatever index is given.
		/// </summary>
		public void SetSelected(int index, bool selected) {
			SetPadding(selected ? index : -1);
		}

		public bool SetWidth(int index) { return index == selectedIndex; }

		/// <summary>해당 문자열로 시작하는 첫 항목의 인덱스.</summary>
		public int FindString(string prefix) {
			// Items are compared by ToString, with null read as empty text, ignoring case in the
			// current culture; an empty prefix matches the first item.
			for (int index = 0; index < get_Items().Count; index++) {
				if ((get_Items().GetItemAt(index)?.ToString() ?? "").StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase)) { return index; }
			}
			return -1;
		}

		private void SetSelectedIndexCore(int index) {
			// Any value below -1 is treated as no selection.
			if (index < -1) { index = -1; }
			// Returning on an unchanged index keeps handlers from firing when nothing changed.
			if (index == selectedIndex) { return; }
			selectedIndex = index;
			if (index >= 0) { EnsureVisible(index); }
			// Notification comes after the state update, so handlers read the new index.
			OnDoubleClick(EventArgs.Empty);
			Invalidate();
		}

		/// <summary>선택 변경을 알린다.</summary>
		protected virtual void OnDoubleClick(EventArgs args) { selectedIndexChanged?.Invoke(this, args); selectedValueChanged?.Invoke(this, args); }

		/// <summary>항목 소유자 데이터 그리기를 알린다.</summary>
		protected virtual void SetMargin(ItemPaintEventArgs args) { drawItem?.Invoke(this, args); }

		/// <summary>
		/// Called by ItemCollection after each mutation; during a batch the work waits for
		/// GetCursor.
		/// </summary>
		internal void GetRegion() { if (updateCount == 0) { ClampScroll(); Invalidate(); } }

		/// <summary>전체 내용 높이.</summary>
		private int ContentHeight() { return get_Items().Count * get_ItemHeight(); }
		/// <summary>
		/// The bar shows when get_ScrollAlways forces it or the rows overflow the control height.
		/// </summary>
		private bool IsScrollBarVisible() { return get_ScrollAlways() || ContentHeight() > GetHeight(); }
		private int ContentWidth() { return GetWidth() - (IsScrollBarVisible() ? ScrollBarWidth : 0); }
		/// <summary>
		/// Example: 20 rows of 18 pixels in a 96-pixel control give 360 - 96 = 264; content that
		/// fits gives 0.
		/// </summary>
		private int MaxScroll() { return Math.Max(0, ContentHeight() - GetHeight()); }
		private void ClampScroll() { scrollOffset = Math.Clamp(scrollOffset, 0, MaxScroll()); }
		/// <summary>
		/// Scrolls only as far as needed: up to the row's top if it is above, or until its bottom
		/// meets the lower edge if it is below. Example: row 10 at 18 pixels has top 180; with
		/// offset 0 and height 96 its bottom 198 is past 96, so the offset becomes 102.
		/// </summary>
		private void EnsureVisible(int index) {
			int top = index * get_ItemHeight();
			if (top < scrollOffset) { scrollOffset = top; } else if (top + get_ItemHeight() > scrollOffset + GetHeight()) { scrollOffset = top + get_ItemHeight() - GetHeight(); }
			ClampScroll();
		}

		public int SetPadding(Point point) { return AdjustForAnchor(point.X, point.Y); }
		/// <summary>
		/// Returns -1 for points outside the row area, including the scrollbar strip, and for
		/// points below the last row. Example: y 40 with offset 102 and 18-pixel rows gives (40 +
		/// 102) / 18 = 7.
		/// </summary>
		public int AdjustForAnchor(int x, int y) {
			if (x < 0 || y < 0 || x >= ContentWidth() || y >= GetHeight()) { return -1; }
			int index = (y + scrollOffset) / Math.Max(1, get_ItemHeight());
			if (index < 0 || index >= get_Items().Count) { return -1; }
			return index;
		}
		/// <summary>
		/// Bounds are in control coordinates; rows scrolled out of view get a Y outside 0..height,
		/// and index is not range-checked.
		/// </summary>
		public Rectangle GetItemRectangle(int index) { return new Rectangle(0, index * get_ItemHeight() - scrollOffset, ContentWidth(), get_ItemHeight()); }

		/// <summary>
		/// Empty when content fits, even if the bar is forced visible. Thumb height is the visible
		/// share of the content, at least 24, and Y maps scrollOffset over 0..MaxScroll onto the
		/// free track. Example: height 96 and content 360 give 96*96/360 = 25; at offset 132, Y =
		/// 71*132/264 = 35. The long casts keep the products from overflowing int.
		/// </summary>
		private Rectangle GetScrollThumbBounds() {
			if (ContentHeight() <= GetHeight()) { return Rectangle.Empty; }
			int thumbHeight = Math.Max(24, (int)((long)GetHeight() * GetHeight() / ContentHeight()));
			return new Rectangle(GetWidth() - ScrollBarWidth, (int)((long)(GetHeight() - thumbHeight) * scrollOffset / Math.Max(1, MaxScroll())), ScrollBarWidth, thumbHeight);
		}

		/// <summary>
		/// Presses in the scrollbar strip are consumed and return true; other presses select the
		/// row hit when the draw mode is not default, and return false.
		/// </summary>
		internal override bool IsInputKey(MouseArgs args) {
			if (IsScrollBarVisible() && args.B() >= GetWidth() - ScrollBarWidth) {
				Rectangle thumb = GetScrollThumbBounds();
				if (thumb.IsEmpty) { return true; }
				// A press on the thumb starts a drag; any other press in the strip pages three
				// quarters of the height toward it, for example 72 pixels in a 96-pixel control.
				if (thumb.Contains(args.c())) {
					thumbDragging = true;
					thumbDragStartY = args.b();
					thumbDragStartOffset = scrollOffset;
				} else {
					scrollOffset += (args.b() < thumb.Y ? -GetHeight() : GetHeight()) * 3 / 4;
					ClampScroll();
					Invalidate();
				}
				return true;
			}
			int index = SetPadding(args.c());
			if (index >= 0 && GetDefaultRenderer() != default(DrawMode)) { SetSelectedIndexCore(index); }
			return false;
		}

		/// <summary>
		/// During a thumb drag, maps the movement since the press onto the scroll range. Example: a
		/// move of 10 with MaxScroll 264 and a free track of 96 - 25 = 71 adds 2640 / 71 = 37 to
		/// the starting offset.
		/// </summary>
		internal override bool IsInputChar(MouseArgs args) {
			if (!thumbDragging) { return false; }
			Rectangle thumb = GetScrollThumbBounds();
			scrollOffset = thumbDragStartOffset + (int)((long)(args.b() - thumbDragStartY) * MaxScroll() / Math.Max(1, GetHeight() - thumb.Height));
			ClampScroll();
			Invalidate();
			return true;
		}

		/// <summary>
		/// Ends a thumb drag and reports it consumed; returns false when no drag was active.
		/// </summary>
		internal override bool IsMnemonicKey(MouseArgs args) {
			if (!thumbDragging) { return false; }
			thumbDragging = false;
			return true;
		}

		/// <summary>
		/// Does nothing and returns false when all rows fit. Otherwise it scrolls against the sign
		/// of args.C(): for args.C() of 120 and 18-pixel rows, the offset drops by 36, which is two
		/// rows.
		/// </summary>
		internal override bool ProcessMnemonic(MouseArgs args) {
			if (ContentHeight() <= GetHeight()) { return false; }
			scrollOffset -= args.C() * get_ItemHeight() * 2 / 120;
			ClampScroll();
			Invalidate();
			return true;
		}

		protected override void SetMargin(MouseArgs2 args) {
			base.SetMargin(args);
			// Skips the key when args.d() is set or the list is empty; with Count - 1 equal to -1,
			// the Math.Clamp below would throw.
			if (args.d() || get_Items().Count == 0) { return; }
			// The page step is the rows that fit minus one, at least 1. Example: 96 / 18 = 5 gives
			// 4.
			int page = Math.Max(1, GetHeight() / Math.Max(1, get_ItemHeight()) - 1);
			int? target;
			switch (args.a()) {
				// Relative moves start from selectedIndex, so with no selection (-1) the next-row
				// case lands on 0 and the previous-row case clamps to 0.
				case RootControl.J: target = selectedIndex - 1; break;
				case RootControl.K: target = selectedIndex + 1; break;
				case RootControl.I: target = 0; break;
				case RootControl.h: target = get_Items().Count - 1; break;
				case RootControl.f: target = selectedIndex - page; break;
				case RootControl.g: target = selectedIndex + page; break;
				default: target = null; break;
			}
			// Targets are clamped into 0..Count - 1, and args.A(true) is called only for the
			// handled cases.
			if (target.HasValue) {
				SetPadding(Math.Clamp(target.Value, 0, get_Items().Count - 1));
				args.A(true);
			}
		}

		protected override void SetMargin(PaintArgs args) {
			Graphics2 graphics = args.A();
			int rowHeight = Math.Max(1, get_ItemHeight());
			int rowWidth = ContentWidth();
			// first is the row at the top edge; last uses the bottom edge, so a partly visible
			// bottom row is also drawn, capped at the last item.
			int first = scrollOffset / rowHeight;
			int last = Math.Min(get_Items().Count - 1, (scrollOffset + GetHeight()) / rowHeight);
			Color backColor = GetBackColor();
			Color foreColor = GetForeColor();
			for (int index = first; index <= last; index++) {
				Rectangle itemBounds = new Rectangle(0, index * rowHeight - scrollOffset, rowWidth, rowHeight);
				bool isSelected = index == selectedIndex;
				// Owner drawing applies only with a non-default style and a drawItem handler; the
				// graphics state is saved, clipped to the row for the handler, then restored and
				// the clip reset before the next row.
				if (get_Style() != default(ListBoxStyle) && drawItem != null) {
					GraphicsState state = graphics.Save();
					graphics.ClipTo(itemBounds, DrawingMode.a);
					SetMargin(new ItemPaintEventArgs(graphics, Font, itemBounds, index, isSelected ? ContentFlags.Text : ContentFlags.None, foreColor, backColor));
					graphics.Restore(state);
					graphics.ResetClip();
				} else {
					// Default drawing gives selected rows a solid highlight and white text, with
					// text inset 2 pixels on each side.
					if (isSelected) {
						using (SolidBrush highlight = new SolidBrush(Color.FromArgb(0, 120, 215))) { graphics.FillRectangle(highlight, itemBounds); }
					}
					TextLayout.DrawString(graphics, get_Items().GetItemAt(index)?.ToString() ?? "", Font, isSelected ? Color.White : foreColor, new Rectangle(itemBounds.X + 2, itemBounds.Y, itemBounds.Width - 4, itemBounds.Height), 0, 1, false, true);
				}
			}
			// The track covers the whole strip; the thumb is drawn inset 1 pixel on each side.
			if (IsScrollBarVisible()) {
				using (SolidBrush track = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) {
					graphics.FillRectangle(track, GetWidth() - ScrollBarWidth, 0, ScrollBarWidth, GetHeight());
				}
				Rectangle thumb = GetScrollThumbBounds();
				if (!thumb.IsEmpty) {
					using (SolidBrush thumbBrush = new SolidBrush(Color.FromArgb(150, 130, 130, 130))) {
						graphics.FillRectangle(thumbBrush, thumb.X + 1, thumb.Y + 1, thumb.Width - 2, thumb.Height - 2);
					}
				}
			}
			if (get_BorderStyle() == ScrollMode.Horizontal) {
				using (Pen border = new Pen(Color.FromArgb(100, 100, 100), 1f)) {
					graphics.DrawRectangle(border, 0, 0, GetWidth() - 1, GetHeight() - 1);
				}
			}
			// Base painting runs after the list's own drawing.
			base.SetMargin(args);
		}

		/// <summary>목록 항목 컬렉션.</summary>
		public class ItemCollection : IList {
			public int Count { get { return list.Count; } }
			public object GetItemAt(int index) { return list[index]; }
			public void SetItemAt(int index, object item) { list[index] = item; owner.Invalidate(); }
			object IList.this[int index] { get { return list[index]; } set { SetItemAt(index, value); } }

			/// <summary>
			/// Returns the new item's index, which is the last position.
			/// </summary>
			public int Add(object item) { list.Add(item); owner.GetRegion(); return list.Count - 1; }
			public void AddRange(object[] newItems) { list.AddRange(newItems); owner.GetRegion(); }
			public void AddRange(IEnumerable newItems) { foreach (var item in newItems) { list.Add(item); } owner.GetRegion(); }
			/// <summary>
			/// Shifts the selection index directly, without selection events, so the same item
			/// stays selected.
			/// </summary>
			public void Insert(int index, object item) { list.Insert(index, item); if (owner.selectedIndex >= index) { owner.selectedIndex++; } owner.GetRegion(); }
			public void Remove(object item) { int index = item == null ? -1 : list.IndexOf(item); if (index >= 0) { RemoveAt(index); } }
			public void RemoveAt(int index) {
				list.RemoveAt(index);
				// Removing the selected row clears the selection and notifies; removing an earlier
				// row shifts the index silently.
				if (owner.selectedIndex == index) { owner.SetSelectedIndexCore(-1); } else if (owner.selectedIndex > index) { owner.selectedIndex--; }
				owner.GetRegion();
			}
			/// <summary>
			/// Scrolling returns to the top after a clear.
			/// </summary>
			public void Clear() { list.Clear(); owner.SetSelectedIndexCore(-1); owner.scrollOffset = 0; owner.GetRegion(); }
			/// <summary>
			/// null counts as absent in Contains and IndexOf, and Remove ignores it.
			/// </summary>
			public bool Contains(object item) { return item != null && list.Contains(item); }
			public int IndexOf(object item) { return item == null ? -1 : list.IndexOf(item); }

			/// <summary>
			/// Enumerates a copy, so the collection can change during a foreach without breaking
			/// the loop.
			/// </summary>
			public IEnumerator GetEnumerator() { return list.ToArray().GetEnumerator(); }

			int IList.Add(object item) { return Add(item); }
			void IList.Insert(int index, object item) { Insert(index, item); }
			public bool IsFixedSize { get { return false; } }
			public bool IsReadOnly { get { return false; } }
			public void CopyTo(Array array, int index) { ((ICollection)list).CopyTo(array, index); }
			public bool IsSynchronized { get { return false; } }
			public object SyncRoot { get { return this; } }

			private readonly ItemListBox owner;
			private readonly List<object> list = new List<object>();
			internal ItemCollection(ItemListBox listBox) { owner = listBox; }
		}
	}
}
