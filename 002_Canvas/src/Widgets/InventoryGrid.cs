/*
 * Shows a scaled grid of up to 64 item slots, of which the first slotCount are drawn and can be
 * hit, and turns mouse input into events; it never moves items between slots itself. LoadItems
 * fills the slot array from a snapshot, and CacheIcon must already hold a bitmap under each item's
 * IconKey, or a plain grey box is drawn instead. The paint override reads the slot array, the
 * selection, pick, hover and drag indices, and the two ID sets. The three mouse overrides (move,
 * press, release) keep those indices up to date and raise ItemPressed, ItemMoved, ItemDragging and
 * the other events. Callers are expected to apply a move by calling LoadItems again.
 */
global using ItemGridControl = Widgets.InventoryGrid;
using System.ComponentModel;
using System.Runtime.Versioning;
using App;
using Canvas;
using App.Panels;
using Codes;
using Controls;
using Launcher;
using Client;
using Models;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace Widgets;

/// <summary>
///     库存格子控件：绘制物品图标、染色、堆叠数量和锁定标记，
///     处理选择、双击、格子间拖放、拖出控件以及右键拾取移动。
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class InventoryGrid : Control2
{
	public const int CellSize = 36;		//图标边长（不含格子间距）

	public const int CellStride = 42;		//相邻格子之间的步长

	/// <summary>
	/// Keyed by InvItem.IconKey. A null value marks a key that is known but has no pixels, so the
	/// fallback box is drawn for it.
	/// </summary>
	private readonly Dictionary<string, PixelBitmap?> iconCache = new();

	/// <summary>
	/// Fixed capacity of 64. Slot indices from LoadItems are checked against this length, not
	/// against slotCount.
	/// </summary>
	private readonly InvItem?[] slots = new InvItem?[64];

	private int slotCount = 30;		// 当前格子数

	private int selectedIndex = -1;		// 选中格索引（-1 = 无）

	private int pickedIndex = -1;		// 右键拾取的格索引（-1 = 无）

	private int hoverIndex = -1;		//当前鼠标下格索引

	private int dragIndex = -1;		//正在被拖动格索引

	private Point dragStart;		//拖动开始

	private bool dragging;		//拖动是否已经超过阈值

	private bool dragOutside;		// 最近一次拖动位置是否在窗口外

	/// <summary>
	/// Starts at int.MinValue so the first position reported in a drag always differs and raises
	/// ItemDragging.
	/// </summary>
	private Point lastDragPoint = new(int.MinValue, int.MinValue);		//上一个拖动鼠标位置

	private long lastClickTicks;		// 上一次点击的时间，与上一次命中的格索引一起用于双击检测

	private int lastClickIndex = -1;

	private int pressIndex = -1; // 左键按下时命中的格索引（-1 = 无），松开时在同一格则触发 ItemReleased。
	/// <summary>
	/// Font used for the stack count text.
	/// </summary>
	private readonly FontSpec countFont = new("Arial", 9f, GraphicsUnit.Bold, FontStyle.Point, (byte)0);
	private readonly float scale;		// DPI 缩放因子
	private readonly int columns;		// 每排格子数

	private bool acceptsDrops = true;		//是否允许拖动和拾取物品

	private bool highlightEnabled = true;		// 是否允许右键拾取与移动

	private System.Func<InvItem, bool>? activationFilter;		//右键点击物品时的拦截谓词

	/// <summary>
	/// When set, it replaces the default "not Worn" rule in IsDraggable; it is only consulted while
	/// AcceptsDrops is true.
	/// </summary>
	private System.Func<InvItem, bool>? dropFilter;

	private readonly HashSet<long> highlightIds = new();

	private readonly HashSet<long> markedIds = new();

	/// <summary> 图标和格子坐标的缩放因子。 </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public float Scale
	{
		get
		{
			return scale;
		}
	}

	/// <summary> 每排的格子数。 </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int Columns
	{
		get
		{
			return columns;
		}
	}

	/// <summary> 当前可见的格子数量。 </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int SlotCount
	{
		get
		{
			return slotCount;
		}
	}

	/// <summary> 为 false 时不能拖动或拾取任何物品（默认开）。 </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public bool AcceptsDrops
	{
		get
		{
			return acceptsDrops;
		}
		set
		{
			acceptsDrops = value;
		}
	}

	/// <summary> 为 true 时可右键拾取物品，再右键另一格把它移过去。 </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public bool HighlightEnabled
	{
		get
		{
			return highlightEnabled;
		}
		set
		{
			highlightEnabled = value;
		}
	}

	/// <summary> 右键点击物品且没有拾取时调用；返回 true 则只重绘，不进入拾取。 </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public System.Func<InvItem, bool>? ActivationFilter
	{
		get
		{
			return activationFilter;
		}
		set
		{
			activationFilter = value;
		}
	}

	/// <summary> 判断物品能否被拖动或拾取的可选谓词（默认：未穿戴的物品都可以）。 </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public System.Func<InvItem, bool>? DropFilter
	{
		get
		{
			return dropFilter;
		}
		set
		{
			dropFilter = value;
		}
	}

	/// <summary> 用蓝色边框高亮的物品 ID。 </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public System.Collections.Generic.HashSet<long> HighlightIds
	{
		get
		{
			return highlightIds;
		}
	}

	/// <summary> 用绿色边框标记的物品 ID。 </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public System.Collections.Generic.HashSet<long> MarkedIds
	{
		get
		{
			return markedIds;
		}
	}

	/// <summary> 左键按下格子时触发；点到空格时参数为 null。 </summary>
	public event System.Action<InvItem?>? ItemPressed;
	/// <summary> 在同一格上双击时触发。 </summary>
	public event System.Action<InvItem>? ItemDoubleClicked;
	/// <summary> 物品被拖放或右键移动到另一格时触发（物品、目标格、目标格中的物品）。 </summary>
	public event System.Action<InvItem, int, InvItem?>? ItemMoved;

	/// <summary> 拖动的物品在窗口外松开时触发，参数为光标的屏幕位置。 </summary>
	public event System.Action<InvItem, System.Drawing.Point>? ItemDroppedOutside;

	/// <summary> 拖动期间光标位置变化时触发；最后一个参数表示光标是否在窗口外。 </summary>
	public event System.Action<InvItem, System.Drawing.Point, bool>? ItemDragging;

	/// <summary> 拖动结束（松开左键）时触发。 </summary>
	public event System.Action? DragCanceled;

	/// <summary> 左键在同一格按下并松开且未拖动时触发。 </summary>
	public event System.Action<InvItem>? ItemReleased;

	public InventoryGrid(float scale, int columns = 6)
	{
		this.scale = scale;
		// Clamped to at least 1, because the row and column math in SetSlotCount and GetCellRect
		// divides by Columns.
		this.columns = System.Math.Max(1, columns);
		base.SetStyle(ControlStyles.a | ControlStyles.b | ControlStyles.f | ControlStyles.h, true);
		this.SetMargin(Color.FromArgb(37, 37, 37));
		// Sizes the control for the default 30 cells.
		this.SetSlotCount(30);
	}

	// 把设计尺寸按缩放因子换算为像素
	private int Scaled(int value)
	{
		// Rounds with Math.Round, which rounds halves to even; for example 266.25 becomes 266.
		return (int)System.Math.Round(value * Scale);
	}

	/// <summary> 设置可见格子数量，钳制到 <c>1..slots.Length</c>，并调整控件大小。 </summary>
	public void SetSlotCount(int count)
	{
		slotCount = System.Math.Clamp(count, 1, slots.Length);
		// Ceiling division: 30 cells in 6 columns gives 5 rows, and 31 cells give 6.
		int rows = (slotCount + Columns - 1) / Columns;
		// Each cell step is 42 design units, and 3 more go to the top margin. At scale 1.25, 30
		// cells in 6 columns give 315 × 266 pixels.
		base.SetMargin(new System.Drawing.Size(Scaled(Columns * 42), Scaled(rows * 42 + 3)));
	}

	/// <summary> 返回选中格中的物品。 </summary>
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public InvItem? SelectedItem
	{
		get
		{
			if (selectedIndex >= 0 && selectedIndex < slots.Length)
			{
				return slots[selectedIndex];
			}
			return null;
		}
	}

	/// <summary> 返回指定格中的物品；索引越界或格子为空时为 null。 </summary>
	public InvItem? GetItem(int index)
	{
		if (index < 0 || index >= slots.Length)
		{
			return null;
		}
		return slots[index];
	}

	/// <summary> 以键缓存物品图标；键已存在时不做任何事。 </summary>
	public void CacheIcon(string key, IconPixels? pixels)
	{
		// The first value cached for a key wins; later calls with new pixels for that key are
		// ignored.
		if (iconCache.ContainsKey(key))
		{
			return;
		}
		Dictionary<string, PixelBitmap?> dictionary = iconCache;
		// Null pixels are stored as a null entry, and DrawItemIcon treats that the same as a
		// missing key.
		dictionary[key] = ((pixels != null) ? ToBitmap(pixels) : null);
	}

	/// <summary> 把 BGRA 像素数据逐行复制到新的位图中。 </summary>
	public static PixelBitmap? ToBitmap(IconPixels pixels)
	{
		PixelBitmap bitmap = new PixelBitmap(pixels.GetWidth(), pixels.GetHeight(), Palette.Primary);
		BitmapLockData data = bitmap.LockPixels(
			new System.Drawing.Rectangle(0, 0, pixels.GetWidth(), pixels.GetHeight()),
			Quality.Medium,
			Palette.Primary);
		try
		{
			// The source is read as tightly packed rows of width*4 bytes.
			int rowBytes = pixels.GetWidth() * 4;
			// Copies one row at a time, because the locked bitmap's Stride can be wider than
			// width*4 and each destination row starts at Scan0 + i*Stride.
			for (int i = 0; i < pixels.GetHeight(); i++)
			{
				System.Runtime.InteropServices.Marshal.Copy(
					pixels.GetPixels(),
					i * rowBytes,
					data.Scan0() + i * data.Stride(),
					rowBytes);
			}
		}
		finally
		{
			// Unlocks in finally so the bitmap is released even if a copy throws.
			bitmap.Unlock(data);
		}
		return bitmap;
	}

	/// <summary> 用给定物品的快照替换网格（例如，玩家的库存）。</summary>
	public void LoadItems(IEnumerable<InvItem> items, int count)
	{
		// Every slot is emptied first, so items missing from the new snapshot disappear.
		Array.Clear(slots);
		if (count != slotCount)
		{
			SetSlotCount(count);
		}
		foreach (InvItem item in items)
		{
			// Items whose Slot is outside 0..63 are dropped. If two items share a Slot, the later
			// one wins. An item can land beyond slotCount; it is stored there but not drawn or
			// hit.
			if (item.Slot >= 0 && item.Slot < slots.Length)
			{
				slots[item.Slot] = item;
			}
		}
		// Keeps the selection only when the cell still holds some item, which does not have to be
		// the same item as before.
		if (selectedIndex >= 0 && slots[selectedIndex] == null)
		{
			selectedIndex = -1;
		}
		if (pickedIndex >= 0 && slots[pickedIndex] == null)
		{
			pickedIndex = -1;
		}
		Invalidate();
	}

	/// <summary> 清除选中格和拾取格。 </summary>
	public void ClearSelection()
	{
		selectedIndex = -1;
		pickedIndex = -1;
		Invalidate();
	}

	/// <summary> 返回格子在控件中的像素矩形（不含间距）。</summary>
	private Rectangle GetCellRect(int index)
	{
		// Position = 3-unit margin + column/row × 42, scaled as a whole. For example, with 6
		// columns, index 7 is at column 1, row 1, which is (45, 45) at scale 1 with a 36×36 size.
		// The 6 units between cells are gaps that no cell covers.
		return new Rectangle(
			Scaled(3 + index % Columns * 42),
			Scaled(3 + index / Columns * 42),
			Scaled(36),
			Scaled(36));
	}

	/// <summary> 返回包含该点的格索引，没有则为 -1。 </summary>
	private int HitTest(Point point)
	{
		// Linear scan over the visible cells only. Points in the gaps or margin return -1.
		for (int i = 0; i < slotCount; i++)
		{
			if (GetCellRect(i).Contains(point))
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary> 绘制格子、图标、高亮边框、拖动中的图标和悬停边框。</summary>
	protected override void SetMargin(PaintArgs e)
	{
		base.SetMargin(e);
		Graphics2 canvas = e.Renderer;
		canvas.Hinting = PaintBase.c;
		using Pen borderPen = new Pen(Color.FromArgb(70, 70, 70), 1f);
		for (int i = 0; i < slotCount; i++)
		{
			Rectangle rectangle = GetCellRect(i);
			InvItem? item = slots[i];
			// Background priority: picked cell first, then a Worn item, then a selected cell that
			// holds an item, otherwise black.
			using (SolidBrush background = new SolidBrush(
				       (i == pickedIndex) ? Color.FromArgb(70, 130, 180) :
				       (item != null && item.Worn) ? Color.FromArgb(139, 135, 168) :
				       (i == selectedIndex && item != null) ? Color.FromArgb(80, 80, 80) :
				       Color.Black))
			{
				canvas.FillRectangle(background, rectangle);
			}
			canvas.DrawRectangle(borderPen, rectangle);
			if (item != null)
			{
				// While a drag is active, the source cell is drawn without its icon, because the
				// icon follows the cursor instead.
				if (!dragging || i != dragIndex)
				{
					DrawItemIcon(canvas, item, rectangle);
					// The highlight border takes precedence; a marked border shows only when the
					// item is not highlighted.
					if (HighlightIds.Contains(item.GetId()))
					{
						using Pen highlightPen = new Pen(Color.FromArgb(20, 198, 255), 2f);
						canvas.DrawRectangle(highlightPen, rectangle);
					}
					else if (MarkedIds.Contains(item.GetId()))
					{
						using Pen markPen = new Pen(Color.FromArgb(90, 210, 120), 2f);
						canvas.DrawRectangle(markPen, rectangle);
					}
				}
			}
		}
		if (dragging && dragIndex >= 0)
		{
			InvItem? dragged = slots[dragIndex];
			if (dragged != null)
			{
				Point cursor = base.PointToClient(CursorInfo.Position);
				// Centres a cell-sized icon on the cursor at 75% opacity.
				DrawItemIcon(canvas, dragged, new Rectangle(cursor.X - Scaled(36) / 2, cursor.Y - Scaled(36) / 2, Scaled(36), Scaled(36)), 0.75f);
			}
		}
		// No hover border is drawn over empty cells or during a drag.
		if (hoverIndex >= 0 && hoverIndex < slotCount && slots[hoverIndex] != null && !dragging)
		{
			using Pen hoverPen = new Pen(Color.FromArgb(160, 160, 160), 1f);
			canvas.DrawRectangle(hoverPen, GetCellRect(hoverIndex));
		}
	}

	/// <summary> 在格子矩形中绘制物品图标（带染色和透明度），再绘制锁定标记和堆叠数量。 </summary>
	private void DrawItemIcon(Graphics2 canvas, InvItem item, Rectangle cell, float opacity = 1f)
	{
		if (iconCache.TryGetValue(item.IconKey, out PixelBitmap? texture) && texture != null)
		{
			int width = (int)System.Math.Round(texture.Width() * Scale);
			int height = (int)System.Math.Round(texture.Height() * Scale);
			// Inset by 1 pixel and clipped to the cell, so a large texture is cropped, not shrunk.
			Rectangle dst = new Rectangle(cell.X + 1, cell.Y + 1,
				System.Math.Min(width, cell.Width - 1),
				System.Math.Min(height, cell.Height - 1));
			// Maps the clipped size back to texture pixels, adding 1 to cover truncation, and caps
			// it at the texture size. For example, a 40×40 texture at scale 1 gives a 35-pixel
			// destination and a 36-pixel source.
			Rectangle src = new Rectangle(0, 0,
				System.Math.Min(texture.Width(), (int)(dst.Width / Scale) + 1),
				System.Math.Min(texture.Height(), (int)(dst.Height / Scale) + 1));
			using ColorMatrixFilter filter = new ColorMatrixFilter();
			float red = 1f;
			float green = 1f;
			float blue = 1f;
			uint tint;
			// Only the RGB bytes of the tint are used; the top byte is ignored. For example,
			// 0xFF8040 gives factors 1.0, about 0.50 and about 0.25.
			if (item.Tint.HasValue)
			{
				tint = item.Tint.GetValueOrDefault();
				red = (float)(tint >> 16 & 255U) / 255f;
				green = (float)(tint >> 8 & 255U) / 255f;
				blue = (float)(tint & 255U) / 255f;
			}
			// A diagonal matrix: it scales each colour channel by its tint factor and alpha by the
			// opacity.
			filter.SetMatrix(new ColorMatrix(
			[
				[red, 0f, 0f, 0f, 0f],
				[0f, green, 0f, 0f, 0f],
				[0f, 0f, blue, 0f, 0f],
				[0f, 0f, 0f, opacity, 0f],
				[0f, 0f, 0f, 0f, 1f]
			]));
			canvas.DrawBitmapRegion(texture, dst, src.X, src.Y, src.Width, src.Height, FontStyle.Pixel, filter);
		}
		else
		{
			using SolidBrush fallback = new SolidBrush(Color.FromArgb((int)(opacity * 255f), 90, 90, 110));
			// Used when no bitmap is cached; it is a box inset 6 scaled units on each side, faded
			// by the same opacity.
			canvas.FillRectangle(fallback, Rectangle.Inflate(cell, -Scaled(6), -Scaled(6)));
		}
		if (item.Locked)
		{
			DrawLock(canvas, cell, opacity);
		}
		if (item.Qty > 1)
		{
			string text = item.Qty.ToString();
			Point origin = new Point(cell.X + 1, cell.Y + 1);
			// Draws the count in black at the 8 one-pixel offsets around the origin, as an
			// outline, before drawing the cyan text on top.
			for (int dx = -1; dx <= 1; dx++)
			{
				for (int dy = -1; dy <= 1; dy++)
				{
					if (dx != 0 || dy != 0)
					{
						App.TextPainter.DrawTextAtPoint(canvas, text, countFont, new Point(origin.X + dx, origin.Y + dy), Color.Black, Capabilities.Import);
					}
				}
			}
			App.TextPainter.DrawTextAtPoint(canvas, text, countFont, origin, Color.Cyan, Capabilities.Import);
		}
	}

	/// <summary> 在格子右上角绘制一个带描边的小锁图标。 </summary>
	private void DrawLock(Graphics2 canvas, Rectangle cell, float opacity)
	{
		int alpha = (int)(opacity * 255f);
		int width = Scaled(10);
		int height = Scaled(7);
		int left = cell.Right - width - Scaled(3);
		int top = cell.Y + Scaled(7);
		// Saves the previous antialias mode and restores it at the end, so later drawing on the
		// shared canvas is not affected.
		GraphicsState2 previous = canvas.Antialias;
		canvas.Antialias = GraphicsState2.B;
		using (Pen shackleOutline = new Pen(Color.FromArgb(alpha, 20, 16, 8), Scaled(4)))
		{
			// The shackle arc is drawn twice on the same path, first with a 4-unit dark pen and
			// then with a 2-unit gold pen, so a dark edge shows around the gold.
			canvas.DrawTransformedPath(shackleOutline, left + Scaled(2), top - Scaled(5), width - Scaled(4), Scaled(9), 180f, 180f);
		}
		using (Pen shackle = new Pen(Color.FromArgb(alpha, 255, 206, 84), Scaled(2)))
		{
			canvas.DrawTransformedPath(shackle, left + Scaled(2), top - Scaled(5), width - Scaled(4), Scaled(9), 180f, 180f);
		}
		using (SolidBrush bodyOutline = new SolidBrush(Color.FromArgb(alpha, 20, 16, 8)))
		{
			// This dark rectangle is 1 pixel larger on every side than the gold body drawn after
			// it, which gives the body its outline.
			canvas.FillRectangle(bodyOutline, left - 1, top - 1, width + 2, height + 2);
		}
		using (SolidBrush body = new SolidBrush(Color.FromArgb(alpha, 255, 206, 84)))
		{
			canvas.FillRectangle(body, left, top, width, height);
		}
		using (SolidBrush keyhole = new SolidBrush(Color.FromArgb(alpha, 20, 16, 8)))
		{
			// The keyhole is at least 2 pixels wide, so it stays visible at small scales.
			canvas.FillRectangle(keyhole, left + width / 2 - 1, top + Scaled(2), System.Math.Max(2, Scaled(2)), Scaled(3));
		}
		canvas.Antialias = previous;
	}

	/// <summary> 拾取与给定物品 ID 相同的格子；不允许拾取或找不到时不做任何事。 </summary>
	public void SelectById(InvItem item)
	{
		// Does nothing unless picking is enabled and IsDraggable accepts the given item.
		if (!HighlightEnabled || !IsDraggable(item))
		{
			return;
		}
		long? id = item.GetId();
		for (int i = 0; i < slotCount; i++)
		{
			long? slotId = slots[i]?.GetId();
			long stableId = id.GetValueOrDefault();
			// Only a non-null slot ID can match. The loop stops at the first matching cell.
			if (slotId.GetValueOrDefault() == stableId && slotId != null)
			{
				pickedIndex = i;
				Invalidate();
				break;
			}
		}
	}

	/// <summary> 物品能否被拖动或拾取。 </summary>
	private bool IsDraggable(InvItem item)
	{
		if (AcceptsDrops)
		{
			// AcceptsDrops false always blocks. Otherwise DropFilter decides if it is set, and if
			// not, only items that are not Worn qualify.
			return DropFilter?.Invoke(item) ?? !item.Worn;
		}
		return false;
	}

	/// <summary> 更新悬停格，并在按住左键时处理拖动阈值和拖动位置。 </summary>
	protected override void OnKeyPress(MouseArgs e)
	{
		base.OnKeyPress(e);
		int hit = HitTest(e.Location);
		// Repaints only when the hovered cell changes, not on every move.
		if (hit != hoverIndex)
		{
			hoverIndex = hit;
			Invalidate();
		}
		// Drag handling applies only after a press on a draggable item while the
		// MouseButtons.Antialias button is held.
		if (dragIndex < 0 || e.Button != MouseButtons.Antialias)
		{
			return;
		}
		// The drag starts once the cursor moves more than 4 pixels from dragStart on either axis.
		// Smaller moves leave it as a click.
		if (!dragging && (System.Math.Abs(e.X - dragStart.X) > 4 || System.Math.Abs(e.Y - dragStart.Y) > 4))
		{
			dragging = true;
		}
		if (dragging)
		{
			// Repaints on every move during a drag so the floating icon follows the cursor.
			Invalidate();
			Point screenPoint = CursorInfo.Position;
			NativeView? window = GetRootHost();
			// Outside means the cursor is beyond the root host's client area. With no root host it
			// counts as inside.
			bool outside = window != null && !window.GetClientRectangle().Contains(window.PointToClient(screenPoint));
			InvItem? item = slots[dragIndex];
			// ItemDragging fires only when the screen position changed. dragOutside is updated
			// together with it, so it holds the last reported state.
			if (item != null && screenPoint != lastDragPoint)
			{
				lastDragPoint = screenPoint;
				this.ItemDragging?.Invoke(item, screenPoint, outside);
				dragOutside = outside;
			}
		}
	}

	/// <summary> 当光标离开网格时清除悬停反馈。 </summary>
	protected override void OnMouseLeave(System.EventArgs e)
	{
		base.OnMouseLeave(e);
		hoverIndex = -1;
		Invalidate();
	}

	/// <summary> 左键选中命中格、准备拖动并检测双击；右键拾取物品或把拾取的物品移到命中格。 </summary>
	protected override void SetMargin(MouseArgs e)
	{
		base.SetMargin(e);
		int hit = HitTest(e.Location);
		if (e.Button == MouseButtons.Antialias)
		{
			if (hit >= 0)
			{
				InvItem? item = slots[hit];
				if (item != null)
				{
					// Pressing an item selects it and records pressIndex, which the release
					// handler uses to detect a click on the same cell.
					selectedIndex = hit;
					this.ItemPressed?.Invoke(item);
					pressIndex = hit;
					if (IsDraggable(item))
					{
						dragIndex = hit;
						dragStart = e.Location;
					}
					long tickCount = System.Environment.TickCount64;
					// Two presses on the same cell within 500 ms count as a double click.
					if (tickCount - lastClickTicks < 500L && lastClickIndex == hit)
					{
						this.ItemDoubleClicked?.Invoke(item);
						// Resetting the time stops a third quick press from counting as another
						// double click. Clearing dragIndex and pressIndex stops the second press
						// from starting a drag or raising ItemReleased.
						lastClickTicks = 0L;
						dragIndex = -1;
						pressIndex = -1;
					}
					else
					{
						lastClickTicks = tickCount;
						lastClickIndex = hit;
					}
				}
				else
				{
					// Pressing an empty cell clears the selection and reports null. A press in a
					// gap changes nothing and only repaints.
					selectedIndex = -1;
					this.ItemPressed?.Invoke(null);
				}
			}
			Invalidate();
			return;
		}
		if (e.Button == MouseButtons.Shadow)
		{
			// ActivationFilter is checked only when nothing is picked and the cell holds an item.
			// It runs even if HighlightEnabled is false, and returning true skips picking.
			if (pickedIndex < 0 && hit >= 0)
			{
				InvItem? target = slots[hit];
				if (target != null && ActivationFilter != null && ActivationFilter(target))
				{
					Invalidate();
					return;
				}
			}
			if (!HighlightEnabled)
			{
				return;
			}
			if (pickedIndex < 0)
			{
				if (hit >= 0)
				{
					InvItem? candidate = slots[hit];
					if (candidate != null && IsDraggable(candidate))
					{
						pickedIndex = hit;
					}
				}
			}
			else
			{
				// Right-clicking another cell reports a move of the picked item there. The grid
				// leaves the slots unchanged. Clicking the picked cell itself, or a gap, just
				// drops the pick.
				if (hit != pickedIndex && hit >= 0)
				{
					InvItem? picked = slots[pickedIndex];
					if (picked != null)
					{
						this.ItemMoved?.Invoke(picked, hit, slots[hit]);
					}
					pickedIndex = -1;
				}
				else
				{
					pickedIndex = -1;
				}
			}
			Invalidate();
		}
	}

	/// <summary> 松开左键时触发点击释放，并结束拖动：放到另一格则移动，放到窗口外则丢出。 </summary>
	protected override void SetPadding(MouseArgs e)
	{
		base.SetPadding(e);
		if (e.Button == MouseButtons.Antialias)
		{
			// pressIndex is cleared before the check, so every press can produce at most one
			// ItemReleased.
			int pressed = pressIndex;
			pressIndex = -1;
			// A release counts as a click only if the drag threshold was never crossed and the
			// cursor is back over the pressed cell.
			if (pressed >= 0 && !dragging && HitTest(e.Location) == pressed)
			{
				InvItem? item = slots[pressed];
				if (item != null)
				{
					this.ItemReleased?.Invoke(item);
				}
			}
		}
		if (e.Button != MouseButtons.Antialias || dragIndex < 0)
		{
			return;
		}
		bool wasOutside = dragOutside;
		dragOutside = false;
		if (dragging)
		{
			// Fires for every drag that crossed the threshold, before ItemMoved or
			// ItemDroppedOutside.
			this.DragCanceled?.Invoke();
		}
		int hit = HitTest(e.Location);
		InvItem? dragged = slots[dragIndex];
		if (dragging && dragged != null)
		{
			if (hit >= 0 && hit != dragIndex)
			{
				this.ItemMoved?.Invoke(dragged, hit, slots[hit]);
			}
			else
			{
				// Dropping outside needs both a miss on the grid and a last reported position
				// outside the window. A release inside the window but off a cell, or on the source
				// cell, does nothing.
				if (hit < 0 && wasOutside)
				{
					this.ItemDroppedOutside?.Invoke(dragged, CursorInfo.Position);
				}
			}
		}
		// The drag state is always reset here, whatever the drop result was.
		dragIndex = -1;
		dragging = false;
		Invalidate();
	}
}
