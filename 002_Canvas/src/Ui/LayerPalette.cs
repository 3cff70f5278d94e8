/*
 * A resizable window that lists shop rows in stacked InventoryGrid pages of up to 60 items, with a
 * detail panel and an optional preview that widens the window. The selection is stored as
 * selectedNumber and resolved against the LayerDocument on each use. layerIndex chooses among the
 * row's layers. Actions become delegates queued on RoomCommands for MainGame. One lazily created
 * ColorPickerControl is reused, and OpenColorPicker snapshots the original colors into a
 * PickSession before showing it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;

namespace Ui;

[SupportedOSPlatform("windows")]
internal sealed partial class LayerPalette : ResizableWindow
{
	/// <summary>
	/// While set, GetBulkUsableRow refuses bulk use.
	/// </summary>
	private bool busy;

	private const int GridColumns = 6;

	private const int VisibleRows = 10;

	/// <summary>
	/// GridColumns × VisibleRows, i.e. 6 × 10.
	/// </summary>
	private const int ItemsPerPage = 60;

	private const int LabelWidth = 252;

	private const int CollapsedWidth = 294;

	private const int PanelHeight = 398;

	private const int PreviewLeft = 297;

	private const int Spacing = 8;

	private const int ExpandedWidth = 521;

	private const int PreviewSize = 203;

	private const int ButtonWidth = 246;

	private readonly CheckControl gridHost;
	private readonly List<InventoryGrid> grids;
	/// <summary>
	/// Copied into every grid built by LoadRows so each page has the icons ready.
	/// </summary>
	private readonly Dictionary<string, IconPixels> iconCache;
	private readonly CheckControl detailPanel;
	private readonly TextLabel nameLabel;
	private readonly TextLabel countLabel;
	private readonly TextLabel layerLabel;
	private readonly TextLabel colorLabel;
	private readonly TextLabel strengthLabel;
	private readonly TextLabel valueLabel;
	private readonly TextLabel hintLabel;
	private readonly ActionButton toggleButton;
	private readonly ActionButton useButton;
	private readonly ImageView previewImage;
	private readonly CheckControl previewPanel;
	private readonly ActionButton prevLayerButton;
	private readonly ActionButton nextLayerButton;
	private readonly ActionButton colorButton;
	private readonly ActionButton resetButton;
	private bool previewVisible;
	private static readonly Color PanelBackColor = Color.FromArgb(37, 37, 37);
	private static readonly Color HeaderBackColor = Color.FromArgb(45, 45, 45);
	private static readonly Color MutedTextColor = Color.FromArgb(160, 168, 180);
	/// <summary>
	/// May be out of range for the current row, so GetCurrentLayer clamps it and StepLayer wraps
	/// it.
	/// </summary>
	private int layerIndex;
	private LayerDocument document;
	private string currentKey;
	/// <summary>
	/// Zero means no selection.
	/// </summary>
	private long selectedNumber;
	private ColorPickerControl colorPicker;
	private PickSession pickSession;
	private Color? pendingColor;
	private Color? lastSentColor;
	/// <summary>
	/// Boost pair of the last send, compared only when lastSentColor matches.
	/// </summary>
	private (int Width, int Height) lastSentBoost;
	private readonly global::App.Layout.UpdateTimer colorThrottle;
	private readonly global::App.Layout.UpdateTimer holdTimer;
	private bool holdTriggered;
	private readonly global::App.Layout.LayoutHelper layoutHelper;

	/// <summary>
	/// Size is a fixed scaled 254×20, and only the position is passed in.
	/// </summary>
	private void SetupLabel(TextLabel label, int x, int y, global::App.Layout.Font font, Color color)
	{
		label.SetAutoEllipsis(false);
		label.SetLocation(ScalePoint(x, y));
		label.SetSize(ScaleSize(254, 20));
		label.Font = font;
		label.SetForeColor(color);
	}

	/// <summary>
	/// Builds a flat, frameless button that is not a tab stop. The click wrapper lets callers pass
	/// a parameterless action.
	/// </summary>
	private ActionButton CreateButton(string text, int x, int y, int width, int height, Color backColor, Action onClick)
	{
		ActionButton button = new ActionButton
		{
			Text = text
		};
		button.SetLocation(ScalePoint(x, y));
		button.SetSize(ScaleSize(width, height));
		button.SetStyle(ImageSet.Flat);
		button.SetForeColor(Color.White);
		button.SetBackColor(backColor);
		button.SetShowFrame(false);
		button.SetCursor(Theme.HandCursor());
		button.SetTabStop(false);
		button.Font = new global::App.Layout.Font("맑은 고딕", 9f, global::App.Layout.FontFamilyKind.Regular, global::App.Layout.FontCharset.Point, 129);
		button.GetBorderSettings().SetBorderSize(0);
		button.AddClick(delegate
		{
			onClick();
		});
		return button;
	}

	public void ShowPreview(IconPixels pixels)
	{
		// The old bitmap is disposed only after the view holds the new one, so it never displays a
		// disposed image.
		global::Client.Bitmap previous = previewImage.GetImage();
		previewImage.SetImage((global::Client.Bitmap?)ConvertToBitmap(pixels));
		previous?.Dispose();
	}

	/// <summary>
	/// Rebuilds all pages from scratch: old grids are removed and disposed first. With 75 rows
	/// there are (75+59)/60 = 2 pages. Page 0 has 60 items and 60 slots, and page 1 has 15 items
	/// rounded up to 18 slots. An empty list still yields one page with 30 empty slots.
	/// </summary>
	private void LoadRows(List<ShopRow> rows)
	{
		gridHost.SuspendLayout();
		foreach (InventoryGrid item in grids)
		{
			gridHost.Controls.Remove(item);
			item.Dispose();
		}
		grids.Clear();
		int pageCount = Math.Max(1, (rows.Count + 60 - 1) / 60);
		int top = 0;
		for (int page = 0; page < pageCount; page++)
		{
			int start = page * 60;
			int count = Math.Min(60, rows.Count - start);
			List<InvItem> list = new List<InvItem>(Math.Max(0, count));
			for (int j = 0; j < count; j++)
			{
				ShopRow row = rows[start + j];
				// Stack view shows the row count clamped into 1..int.MaxValue, and other views
				// show 1.
				int quantity = ((document != null && document.IsStackView()) ? ((int)Math.Clamp(row.GetCount(), 1L, 2147483647L)) : 1);
				list.Add(new InvItem(row.GetNumber(), j, quantity, row.GetName(), "", row.GetIconKey(), null, false, 0, 1, false));
			}
			// Slots round up to whole rows of 6, with a 30-slot minimum on the first page and 6 on
			// later ones. LoadItems caps them at 64.
			int slots = ((page != 0) ? Math.Max(6, (count + 6 - 1) / 6 * 6) : Math.Max(30, (count + 6 - 1) / 6 * 6));
			InventoryGrid grid = new InventoryGrid(BaseScale, 6)
			{
				AcceptsDrops = false,
				HighlightEnabled = false
			};
			grid.SetLocation(new Point(0, top));
			foreach (KeyValuePair<string, IconPixels> icon in iconCache)
			{
				grid.CacheIcon(icon.Key, icon.Value);
			}
			grid.LoadItems(list, Math.Min(64, slots));
			// A drag-canceled event carrying an item is handled as a selection of that item in
			// this grid.
			grid.AddDragCanceled(delegate(InvItem? item)
			{
				if (item != null)
				{
					OnGridItemSelected(grid, item.GetId());
				}
			});
			gridHost.Controls.Add(grid);
			grids.Add(grid);
			// Pages stack vertically, each starting below the previous one.
			top += grid.GetHeight();
		}
		gridHost.ResumeLayout();
	}

	private void OnGridItemSelected(InventoryGrid source, long number)
	{
		// Only the source grid keeps its highlight, so at most one item appears selected across
		// pages.
		foreach (InventoryGrid item in grids)
		{
			if (item != source)
			{
				item.ClearSelection();
			}
		}
		selectedNumber = number;
		RoomCommands.Enqueue(delegate(MainGame game)
		{
			game.ActivateEntry(number);
		});
		RefreshDetails();
	}

	private void SyncGridSelection()
	{
		if (document == null)
		{
			return;
		}
		bool hasSelection = false;
		foreach (InventoryGrid item in grids)
		{
			if (item.SelectedItem != null)
			{
				hasSelection = true;
				break;
			}
		}
		if (hasSelection || selectedNumber == 0L)
		{
			return;
		}
		foreach (InventoryGrid item2 in grids)
		{
			item2.ClearSelection();
		}
	}

	/// <summary>
	/// Linear search on every call. Returns null when there is no document, no selection, or the
	/// row has disappeared.
	/// </summary>
	private ShopRow? GetSelectedRow()
	{
		if (document == null || selectedNumber == 0L)
		{
			return null;
		}
		foreach (ShopRow item in document.GetRows())
		{
			if (item.GetNumber() == selectedNumber)
			{
				return item;
			}
		}
		return null;
	}

	private void SetExpanded(bool expanded)
	{
		if (previewVisible != expanded)
		{
			previewVisible = expanded;
			previewImage.SetVisible(expanded);
			// Collapsing hides the panel, releases the preview bitmap and ends any pick session.
			// The width switches between a scaled 294 and 521, and the height is kept.
			if (!expanded)
			{
				previewPanel.SetVisible(false);
				global::Client.Bitmap image = previewImage.GetImage();
				previewImage.SetImage((global::Client.Bitmap?)null);
				image?.Dispose();
				EndPickSession();
			}
			SetContentSize(ScaleValue(expanded ? 521 : 294), GetContentSize().Height);
		}
	}

	/// <summary>
	/// Copies BGRA pixels row by row. The source is packed at width×4 bytes (40 for width 10), and
	/// each destination row starts at Handle + i × data.Mode. UnlockBits runs in finally even if a
	/// copy throws.
	/// </summary>
	internal static global::Imaging.Bitmap ConvertToBitmap(IconPixels pixels)
	{
		global::Imaging.Bitmap bitmap = new global::Imaging.Bitmap(pixels.GetWidth(), pixels.GetHeight(), global::Client.PixelFormat.Bgra32);
		FilterOptions data = bitmap.LockBits(new Rectangle(0, 0, pixels.GetWidth(), pixels.GetHeight()), global::Client.BitmapFormat.WriteOnly, global::Client.PixelFormat.Bgra32);
		try
		{
			int rowBytes = pixels.GetWidth() * 4;
			for (int i = 0; i < pixels.GetHeight(); i++)
			{
				System.Runtime.InteropServices.Marshal.Copy(pixels.GetBgra(), i * rowBytes, data.Handle + i * data.Mode, rowBytes);
			}
		}
		finally
		{
			bitmap.UnlockBits(data);
		}
		return bitmap;
	}

	private void HandlePreviewClick(Point location)
	{
		ShopRow? row = GetSelectedRow();
		if (row == null || previewImage.GetImage() == null)
		{
			return;
		}
		long number = row.GetNumber();
		global::Client.Bitmap image = previewImage.GetImage();
		// The image is assumed uniformly scaled to fit and centered. For a 203×203 view and a
		// 100×50 image, scale = min(2.03, 4.06) = 2.03 and offsets are (0, 50). A click at (101,
		// 100) maps to pixel (49, 24).
		float scale = Math.Min((float)previewImage.GetWidth() / (float)image.GetWidth(), (float)previewImage.GetHeight() / (float)image.GetHeight());
		int offsetX = (int)((previewImage.GetWidth() - image.GetWidth() * scale) / 2f);
		int offsetY = (int)((previewImage.GetHeight() - image.GetHeight() * scale) / 2f);
		int pixelX = (int)((location.X - offsetX) / scale);
		int pixelY = (int)((location.Y - offsetY) / scale);
		// Clicks outside the image, such as on the letterbox bands, are dropped.
		if (pixelX < 0 || pixelY < 0 || pixelX >= image.GetWidth() || pixelY >= image.GetHeight())
		{
			return;
		}
		RoomCommands.Enqueue(delegate(MainGame game)
		{
			game.HandleShopClick(number, pixelX, pixelY);
		});
	}

	private void StepBrush(int step)
	{
		// Brush stepping applies only to equipped rows.
		ShopRow? row = GetSelectedRow();
		if (row == null || !row.GetEquipped())
		{
			return;
		}
		long number = row.GetNumber();
		RoomCommands.Enqueue(delegate(MainGame game)
		{
			game.SetSlotBrush(number, step);
		});
	}

	public void SelectIndex(int index)
	{
		ShopRow? row = GetSelectedRow();
		// Only equipped rows outside stack view take a layer index. The picker opens for the newly
		// chosen layer.
		if (row != null && row.GetEquipped() && document != null && !document.IsStackView())
		{
			layerIndex = index;
			RefreshDetails();
			OpenColorPicker();
		}
	}

	public void UpdatePickSession()
	{
		ShopRow? row = GetSelectedRow();
		// The unequipped counterpart of SelectIndex: the picker edits the row's pending tint.
		if (row != null && !row.GetEquipped() && document != null && !document.IsStackView())
		{
			OpenColorPicker();
		}
	}

	private void StepLayer(int step)
	{
		ShopRow? row = GetSelectedRow();
		if (row == null || !row.GetEquipped() || row.GetLayers().Count == 0)
		{
			return;
		}
		int count = row.GetLayers().Count;
		// Wraps in both directions. With 3 layers, index 0 and step -1 give ((−1 % 3) + 3) % 3 =
		// 2.
		layerIndex = ((layerIndex + step) % count + count) % count;
		long number = row.GetNumber();
		int index = layerIndex;
		RoomCommands.Enqueue(delegate(MainGame game)
		{
			game.HoverSlot(number, index);
		});
		RefreshDetails();
	}

	private LayerStyle? GetCurrentLayer()
	{
		ShopRow? row = GetSelectedRow();
		if (row == null || document == null || !row.GetEquipped())
		{
			return null;
		}
		// Rows with a single layer always use index 0. An empty layer list yields index 0, which
		// fails the next check and returns null.
		int index = ((row.GetLayers().Count > 1) ? Math.Clamp(layerIndex, 0, row.GetLayers().Count - 1) : 0);
		if (index >= row.GetLayers().Count)
		{
			return null;
		}
		int layerId = row.GetLayers()[index];
		foreach (LayerStyle item in document.GetLayers())
		{
			if (item.GetIndex() == layerId)
			{
				return item;
			}
		}
		// A layer id with no style in the document gets a placeholder: enabled, no tint, both
		// blend values 100.
		return new LayerStyle(layerId, true, null, 100, 100);
	}

	/// <summary>
	/// A null tint becomes white. Otherwise the low 24 bits are read as 0xRRGGBB, so 0x00FF8000
	/// gives (255, 128, 0) at full alpha, and the top byte is ignored.
	/// </summary>
	private static Color ToColor(uint? tint)
	{
		uint? value = tint;
		uint valueOrDefault;
		if (value.HasValue)
		{
			valueOrDefault = value.GetValueOrDefault();
		}
		else
		{
			return Color.White;
		}
		return Color.FromArgb((int)((valueOrDefault >> 16) & 0xFF), (int)((valueOrDefault >> 8) & 0xFF), (int)(valueOrDefault & 0xFF));
	}

	private void OpenColorPicker()
	{
		ShopRow? row = GetSelectedRow();
		// Only the row that the document reports as active can be edited.
		if (row == null || document == null || document.IsStackView() || document.GetActiveNumber() != row.GetNumber())
		{
			return;
		}
		Color color;
		if (row.GetEquipped())
		{
			LayerStyle? layer = GetCurrentLayer();
			if (layer == null)
			{
				return;
			}
			pickSession = new PickSession(row.GetNumber(), true, layer.GetIndex(), layer.IsDefault(), layer.GetTint(), layer.GetBlendStrength(), layer.GetBlendValue());
			color = ToColor(layer.GetTint());
		}
		else
		{
			// Unequipped rows have no layer, so -1 is stored. Non-equalized commands never read
			// it.
			pickSession = new PickSession(row.GetNumber(), false, -1, true, document.GetTint(), document.GetBlendStrength(), document.GetBlendValue());
			color = ToColor(document.GetTint());
		}
		pendingColor = null;
		// Reset so the first change of a new session is never dropped as a duplicate of the
		// previous session.
		lastSentColor = null;
		GetColorPicker().Show(this, color, (pickSession.BlendStrength, pickSession.BlendValue));
	}

	private ColorPickerControl GetColorPicker()
	{
		// A disposed picker is replaced. Handlers are subscribed only on the new instance, so
		// events are not doubled.
		if (colorPicker == null || colorPicker.IsDisposed())
		{
			colorPicker = new ColorPickerControl();
			colorPicker.SubscribeColorChanged(OnColorChanged);
			colorPicker.SubscribeColorPicked(OnColorPicked);
			colorPicker.SubscribeClosed(OnPickerClosed);
		}
		return colorPicker;
	}
}
