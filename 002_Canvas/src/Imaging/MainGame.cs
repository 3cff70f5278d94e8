/*
 * Holds recolor state in two value-equality classes and drives a window that turns that state into
 * a panel and user input into commands queued for the game. RecolorController receives a
 * RecolorSnapshot through ApplySnapshot, caches its new icons in the item grid, and reads the
 * selected item and layer from it whenever a button or canvas click needs an item id or layer.
 * Choosing an editable layer records a PickSession with that layer's original tint and opens a
 * shared color picker. Live color changes are throttled by the tint timer through PushTint, a pick
 * commits the last color, and closing without a pick queues the original values back. The fields
 * _pickSession, _pickTintColor and _tintColorPushed carry this state between the picker callbacks
 * and the timer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace Imaging
{
	/// <summary>
	/// Snapshot of a recolor pipeline.
	/// </summary>
	internal sealed class RecolorSnapshot : IEquatable<RecolorSnapshot>
	{
		/// <summary>
		/// Id of the selected item; SelectedItem reads 0 as no selection.
		/// </summary>
		private long _selectedId;

		private List<RecolorItem> _items;

		/// <summary>
		/// Compared with the selected item's id to decide whether the layer list belongs to that
		/// item; see IsRecolorRowTargeted.
		/// </summary>
		private long _previousId;

		/// <summary>
		/// Layers of the targeted item. Some code finds a layer by list position through the layer
		/// index, and other code finds it by each layer's own GetIndex value.
		/// </summary>
		private List<JafLayer> _layers;

		/// <summary>
		/// Cursor into _layers; it is not checked when set, and readers clamp it or treat a
		/// negative value as 0.
		/// </summary>
		private int _layerIndex;

		/// <summary>
		/// Icons keyed by string, which ApplySnapshot copies into the item grid cache.
		/// </summary>
		private Dictionary<string, IconPixels> _newIcons;

		/// <summary>
		/// Stores every argument as given; the lists and dictionary are kept by reference, so later
		/// changes by the caller show through this snapshot.
		/// </summary>
		public RecolorSnapshot(long sel, List<RecolorItem> items, long prevFor, List<JafLayer> layers, int layerIdx, Dictionary<string, IconPixels> NewIcons)
		{
			_selectedId = sel;
			_items = items;
			_previousId = prevFor;
			_layers = layers;
			_layerIndex = layerIdx;
			_newIcons = NewIcons;
		}

		/// <summary>
		/// Copy constructor used by Clone; it copies references, so a clone shares its lists and
		/// dictionary with the original.
		/// </summary>
		private RecolorSnapshot(RecolorSnapshot original)
		{
			_selectedId = original._selectedId;
			_items = original._items;
			_previousId = original._previousId;
			_layers = original._layers;
			_layerIndex = original._layerIndex;
			_newIcons = original._newIcons;
		}

		private Type EqualityContract => typeof(RecolorSnapshot);

		public long GetSelectedId()
		{
			return _selectedId;
		}

		public void SetSelectedId(long value)
		{
			_selectedId = value;
		}

		public List<RecolorItem> GetItems()
		{
			return _items;
		}

		public void SetItems(List<RecolorItem> value)
		{
			_items = value;
		}

		public long GetPreviousId()
		{
			return _previousId;
		}

		public void SetPreviousId(long value)
		{
			_previousId = value;
		}

		public List<JafLayer> GetLayers()
		{
			return _layers;
		}

		public void SetLayers(List<JafLayer> value)
		{
			_layers = value;
		}

		public int GetLayerIndex()
		{
			return _layerIndex;
		}

		public void SetLayerIndex(int value)
		{
			_layerIndex = value;
		}

		public Dictionary<string, IconPixels> NewIcons
		{
			get
			{
				return _newIcons;
			}
			init
			{
				_newIcons = value;
			}
		}

		/// <summary>
		/// Produces "RecolorSnapshot { Sel = ..., ... }". Collections are appended as objects, so
		/// List and Dictionary print their type name rather than their contents.
		/// </summary>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("RecolorSnapshot");
			builder.Append(" { ");
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		/// <summary>
		/// EnsureSufficientExecutionStack throws InsufficientExecutionStackException rather than
		/// overflowing the stack if printing recurses too deeply. Returning true makes ToString add
		/// a space before the closing brace.
		/// </summary>
		private bool PrintMembers(StringBuilder builder)
		{
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Sel = ");
			builder.Append(GetSelectedId().ToString());
			builder.Append(", Items = ");
			builder.Append((object)GetItems());
			builder.Append(", PrevFor = ");
			builder.Append(GetPreviousId().ToString());
			builder.Append(", Layers = ");
			builder.Append((object)GetLayers());
			builder.Append(", LayerIdx = ");
			builder.Append(GetLayerIndex().ToString());
			builder.Append(", NewIcons = ");
			builder.Append((object)NewIcons);
			return true;
		}

		public static bool operator !=(RecolorSnapshot? left, RecolorSnapshot? right)
		{
			return !(left == right);
		}

		/// <summary>
		/// Two nulls compare equal, and a null on either side is unequal to any instance.
		/// </summary>
		public static bool operator ==(RecolorSnapshot? left, RecolorSnapshot? right)
		{
			return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
		}

		/// <summary>
		/// Folds each field into the hash with the multiplier -1521134295, in the same order as
		/// Equals, and lets int arithmetic wrap on overflow. The lists and dictionary hash by
		/// reference, so two snapshots whose collections have equal contents still hash
		/// differently.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
			hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_selectedId);
			hash = hash * -1521134295 + EqualityComparer<List<RecolorItem>>.Default.GetHashCode(_items);
			hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_previousId);
			hash = hash * -1521134295 + EqualityComparer<List<JafLayer>>.Default.GetHashCode(_layers);
			hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_layerIndex);
			hash = hash * -1521134295 + EqualityComparer<Dictionary<string, IconPixels>>.Default.GetHashCode(_newIcons);
			return hash;
		}

		public override bool Equals(object? obj)
		{
			return Equals(obj as RecolorSnapshot);
		}

		/// <summary>
		/// Compares field by field, but the collection fields compare by reference and not by
		/// contents.
		/// </summary>
		public bool Equals(RecolorSnapshot? other)
		{
			return ReferenceEquals(this, other)
				|| (other is not null
					&& EqualityContract == other.EqualityContract
					&& EqualityComparer<long>.Default.Equals(_selectedId, other._selectedId)
					&& EqualityComparer<List<RecolorItem>>.Default.Equals(_items, other._items)
					&& EqualityComparer<long>.Default.Equals(_previousId, other._previousId)
					&& EqualityComparer<List<JafLayer>>.Default.Equals(_layers, other._layers)
					&& EqualityComparer<int>.Default.Equals(_layerIndex, other._layerIndex)
					&& EqualityComparer<Dictionary<string, IconPixels>>.Default.Equals(_newIcons, other._newIcons));
		}

		/// <summary>
		/// Shallow copy made through the private copy constructor.
		/// </summary>
		public RecolorSnapshot Clone()
		{
			return new RecolorSnapshot(this);
		}

		/// <summary>
		/// Lets callers unpack all six fields in constructor order.
		/// </summary>
		public void Deconstruct(out long sel, out List<RecolorItem> items, out long prevFor, out List<JafLayer> layers, out int layerIdx, out Dictionary<string, IconPixels> NewIcons)
		{
			sel = GetSelectedId();
			items = GetItems();
			prevFor = GetPreviousId();
			layers = GetLayers();
			layerIdx = GetLayerIndex();
			NewIcons = this.NewIcons;
		}
	}
}

namespace Ui
{
	[SupportedOSPlatform("windows")]
	internal sealed partial class RecolorController : ResizableWindow
	{
		/// <summary>
		/// Recolor color pick session.
		/// </summary>
		private sealed class PickSession : IEquatable<PickSession>
		{
			/// <summary>
			/// The nine fields hold the item id, the layer's GetIndex value, and the layer's order,
			/// tint flag, color and two bound values as they were when the picker opened.
			/// OnTintTimerCancel sends them back unchanged.
			/// </summary>
			private long _id;

			private int _layer;

			private int _order;

			private bool _hasTint;

			private byte _red;

			private byte _green;

			private byte _blue;

			private int _boundsSaturation;

			private int _boundsValue;

			public PickSession(long id, int layer, int order, bool hasTint, byte red, byte green, byte blue, int boundsSaturation, int boundsValue)
			{
				_id = id;
				_layer = layer;
				_order = order;
				_hasTint = hasTint;
				_red = red;
				_green = green;
				_blue = blue;
				_boundsSaturation = boundsSaturation;
				_boundsValue = boundsValue;
			}

			/// <summary>
			/// Copies all nine value fields, so a clone shares no state with the original.
			/// </summary>
			private PickSession(PickSession original)
			{
				_id = original._id;
				_layer = original._layer;
				_order = original._order;
				_hasTint = original._hasTint;
				_red = original._red;
				_green = original._green;
				_blue = original._blue;
				_boundsSaturation = original._boundsSaturation;
				_boundsValue = original._boundsValue;
			}

			private Type EqualityContract => typeof(PickSession);

			public long GetId()
			{
				return _id;
			}

			public void SetId(long value)
			{
				_id = value;
			}

			public int GetLayer()
			{
				return _layer;
			}

			public void SetLayer(int value)
			{
				_layer = value;
			}

			public int GetOrder()
			{
				return _order;
			}

			public void SetOrder(int value)
			{
				_order = value;
			}

			public bool GetHasTint()
			{
				return _hasTint;
			}

			public void SetHasTint(bool value)
			{
				_hasTint = value;
			}

			public byte GetRed()
			{
				return _red;
			}

			public void SetRed(byte value)
			{
				_red = value;
			}

			public byte GetGreen()
			{
				return _green;
			}

			public void SetGreen(byte value)
			{
				_green = value;
			}

			public byte GetBlue()
			{
				return _blue;
			}

			public void SetBlue(byte value)
			{
				_blue = value;
			}

			public int GetBoundsSaturation()
			{
				return _boundsSaturation;
			}

			public void SetBoundsSaturation(int value)
			{
				_boundsSaturation = value;
			}

			public int GetBoundsValue()
			{
				return _boundsValue;
			}

			public void SetBoundsValue(int value)
			{
				_boundsValue = value;
			}

			public override string ToString()
			{
				StringBuilder builder = new StringBuilder();
				builder.Append("PickSession");
				builder.Append(" { ");
				if (PrintMembers(builder))
				{
					builder.Append(' ');
				}
				builder.Append('}');
				return builder.ToString();
			}

			private bool PrintMembers(StringBuilder builder)
			{
				RuntimeHelpers.EnsureSufficientExecutionStack();
				builder.Append("Id = ");
				builder.Append(GetId().ToString());
				builder.Append(", Layer = ");
				builder.Append(GetLayer().ToString());
				builder.Append(", Order = ");
				builder.Append(GetOrder().ToString());
				builder.Append(", HasTint = ");
				builder.Append(GetHasTint().ToString());
				builder.Append(", R = ");
				builder.Append(GetRed().ToString());
				builder.Append(", G = ");
				builder.Append(GetGreen().ToString());
				builder.Append(", B = ");
				builder.Append(GetBlue().ToString());
				builder.Append(", BS = ");
				builder.Append(GetBoundsSaturation().ToString());
				builder.Append(", BV = ");
				builder.Append(GetBoundsValue().ToString());
				return true;
			}

			public static bool operator !=(PickSession? left, PickSession? right)
			{
				return !(left == right);
			}

			public static bool operator ==(PickSession? left, PickSession? right)
			{
				return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
			}

			/// <summary>
			/// Same hashing scheme as RecolorSnapshot; every field here is a value, so equal
			/// contents give equal hashes.
			/// </summary>
			public override int GetHashCode()
			{
				int hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
				hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_id);
				hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_layer);
				hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_order);
				hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(_hasTint);
				hash = hash * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(_red);
				hash = hash * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(_green);
				hash = hash * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(_blue);
				hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_boundsSaturation);
				hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_boundsValue);
				return hash;
			}

			public override bool Equals(object? obj)
			{
				return Equals(obj as PickSession);
			}

			/// <summary>
			/// All nine fields compare by value, unlike RecolorSnapshot, whose collections compare
			/// by reference.
			/// </summary>
			public bool Equals(PickSession? other)
			{
				return ReferenceEquals(this, other)
					|| (other is not null
						&& EqualityContract == other.EqualityContract
						&& _id == other._id
						&& _layer == other._layer
						&& _order == other._order
						&& _hasTint == other._hasTint
						&& _red == other._red
						&& _green == other._green
						&& _blue == other._blue
						&& _boundsSaturation == other._boundsSaturation
						&& _boundsValue == other._boundsValue);
			}

			public PickSession Clone()
			{
				return new PickSession(this);
			}

			public void Deconstruct(out long id, out int layer, out int order, out bool hasTint, out byte red, out byte green, out byte blue, out int boundsSaturation, out int boundsValue)
			{
				id = GetId();
				layer = GetLayer();
				order = GetOrder();
				hasTint = GetHasTint();
				red = GetRed();
				green = GetGreen();
				blue = GetBlue();
				boundsSaturation = GetBoundsSaturation();
				boundsValue = GetBoundsValue();
			}
		}

		private const int ItemColumns = 6;

		private const int VisibleRows = 5;

		private const int CanvasWidth = 203;

		private const int CanvasHeight = 246;

		private const int RecolorPanelWidth = 212;

		private const int WindowHeight = 396;

		private readonly int _recolorPanelAddX;

		private readonly int _recolorPanelAddY;

		private readonly CheckControl _recolorCheck;

		private readonly InventoryGrid _itemGrid;

		private readonly TextLabel _recolorInfoLabel;

		private readonly TextLabel _layerLabel;

		private readonly TextLabel _hintLabel;

		private readonly ImageView _recolorCanvas;

		private readonly CheckControl _previewCheck;

		private readonly ActionButton _recolorApplyButton;

		private readonly ActionButton _recolorPrevButton;

		private readonly ActionButton _recolorNextButton;

		private readonly ActionButton _recolorPickColorButton;

		private readonly ActionButton _recolorPickPickButton;

		private readonly ActionButton _recolorClearButton;

		/// <summary>
		/// Latest snapshot from ApplySnapshot. It is null until the first one arrives, and every
		/// selection helper returns early or returns null while it is null.
		/// </summary>
		private RecolorSnapshot? _recolorSnap;

		/// <summary>
		/// Created lazily by EnsurePickColorPanel and created again once disposed.
		/// </summary>
		private ColorPickerControl? _virtualColorPicker;

		/// <summary>
		/// Set by RecolorPickClick and cleared by commit, cancel and ClearRecolorPreview; the
		/// picker callbacks ignore colors while it is null.
		/// </summary>
		private PickSession? _pickSession;

		/// <summary>
		/// Latest picker color that has not yet been sent. PushTint consumes it, and the timer
		/// keeps running only while a color is pending.
		/// </summary>
		private Color? _pickTintColor;

		/// <summary>
		/// Last color and settings actually queued, which PushTint uses to skip repeats.
		/// </summary>
		private Color? _tintColorPushed;

		private (int Size, int Variance) _tintSettingsPushed;

		/// <summary>
		/// Throttles live picker changes; its tick handler is OnTintTimerTick.
		/// </summary>
		private readonly UpdateTimer _tintTimer;

		protected override bool CanDock()
		{
			return true;
		}

		/// <summary>
		/// Builds a flat, borderless button whose position and size go through ScalePoint and
		/// ScaleSize. The click handler ignores sender and args and calls onClick.
		/// </summary>
		private ActionButton CreateButton(string text, int x, int y, int width, int height, Color backColor, Action onClick)
		{
			ActionButton button = new ActionButton();
			button.Text = text;
			button.Location = ScalePoint(x, y);
			button.Size = ScaleSize(width, height);
			button.SetStyle(ImageSet.Flat);
			button.ForeColor = Color.White;
			button.BackColor = backColor;
			button.UseVisualStyleBackColor = false;
			button.Cursor = Theme.Hand;
			button.TabStop = false;
			button.Font = new Font("맑은 고딕", 9f, FontFamilyKind.Regular, ImageAttributes.Point, (byte)129);
			button.GetBorderSettings().BorderSize = 0;
			button.Click += (sender, e) => onClick();
			return button;
		}

		/// <summary>
		/// New icons are cached in the grid before the snapshot is stored and RefreshPanel runs.
		/// </summary>
		public void ApplySnapshot(RecolorSnapshot snapshot)
		{
			foreach (KeyValuePair<string, IconPixels> newIcon in snapshot.NewIcons)
			{
				_itemGrid.CacheIcon(newIcon.Key, newIcon.Value);
			}
			_recolorSnap = snapshot;
			RefreshPanel();
		}

		/// <summary>
		/// Swaps in the new image first and disposes the old bitmap only afterwards, so the canvas
		/// is never left holding a disposed bitmap.
		/// </summary>
		public void ShowIcon(IconPixels icon)
		{
			Bitmap? previous = _recolorCanvas.GetImage();
			_recolorCanvas.SetImage(LayerPalette.ConvertToBitmap(icon));
			if (previous != null)
			{
				previous.Dispose();
			}
		}

		/// <summary>
		/// Searches the snapshot items one by one for the selected id. Returns null when there is
		/// no snapshot, when the id is 0, or when no item matches.
		/// </summary>
		private RecolorItem? SelectedItem
		{
			get
			{
				if (_recolorSnap == null || _recolorSnap.GetSelectedId() == 0L)
				{
					return null;
				}
				foreach (RecolorItem item in _recolorSnap.GetItems())
				{
					if (item.GetItem().GetId() == _recolorSnap.GetSelectedId())
					{
						return item;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// True only when the snapshot's layers belong to the selected item, that is, when the
		/// previous id equals that item's id.
		/// </summary>
		private bool IsRecolorRowTargeted()
		{
			RecolorItem? selectedItem = SelectedItem;
			return selectedItem != null && _recolorSnap!.GetPreviousId() == selectedItem.GetItem().GetId();
		}

		/// <summary>
		/// Clamps the cursor into range: with 3 layers, an index of 5 gives layers[2] and -1 gives
		/// layers[0]. Returns null when the row is not targeted or has no layers.
		/// </summary>
		private JafLayer? SelectedLayer()
		{
			if (!IsRecolorRowTargeted() || _recolorSnap!.GetLayers().Count == 0)
			{
				return null;
			}
			List<JafLayer> layers = _recolorSnap.GetLayers();
			return layers[Math.Clamp(_recolorSnap.GetLayerIndex(), 0, layers.Count - 1)];
		}

		/// <summary>
		/// Maps a click on the canvas to an image pixel, taking the image as drawn at one uniform
		/// scale and centred.
		/// </summary>
		private void HandleRecolorCanvasClick(Point location)
		{
			RecolorItem? selectedItem = SelectedItem;
			Bitmap? image = _recolorCanvas.GetImage();
			if (selectedItem == null || image == null)
			{
				return;
			}
			long itemId = selectedItem.GetItem().GetId();
			// Example: a 32 by 32 image on a 203 by 246 canvas gives scale min(6.34, 7.69) =
			// 6.34375, offsetX 0 and offsetY (246 - 203) / 2 = 21 after truncation. A click at
			// (100, 121) then maps to pixel (15, 15).
			float scale = Math.Min((float)_recolorCanvas.Width / (float)image.Width, (float)_recolorCanvas.Height / (float)image.Height);
			int offsetX = (int)((_recolorCanvas.Width - image.Width * scale) / 2f);
			int offsetY = (int)((_recolorCanvas.Height - image.Height * scale) / 2f);
			int x = (int)((location.X - offsetX) / scale);
			int y = (int)((location.Y - offsetY) / scale);
			// Clicks that map outside the image bounds are dropped.
			if (x < 0 || y < 0 || x >= image.Width || y >= image.Height)
			{
				return;
			}
			// The id and pixel are copied into locals before queuing, so the queued lambda uses
			// the values from the moment of the click.
			GameQueue.Enqueue(game => game.HandleRecolorClick(itemId, x, y));
		}

		/// <summary>
		/// Called from the right mouse button with -1 or 1, and passes that value unchanged to
		/// SelectPetSlot. Does nothing unless the selected row is targeted.
		/// </summary>
		private void SelectRecolorLayer(int layerIndex)
		{
			RecolorItem? selectedItem = SelectedItem;
			if (selectedItem == null || !IsRecolorRowTargeted())
			{
				return;
			}
			long itemId = selectedItem.GetItem().GetId();
			GameQueue.Enqueue(game => game.SelectPetSlot(itemId, layerIndex));
		}

		/// <summary>
		/// Public entry point that opens the picker for the layer whose GetIndex equals index.
		/// </summary>
		public void SelectLayerByIndex(int index)
		{
			RecolorPickClick(index);
		}

		/// <summary>
		/// Moves the layer cursor by delta with wrap-around. The move is asked of the game;
		/// _recolorSnap itself is not changed.
		/// </summary>
		private void StepRecolorItem(int delta)
		{
			if (_recolorSnap == null)
			{
				return;
			}
			int count = _recolorSnap.GetLayers().Count;
			if (count == 0)
			{
				return;
			}
			// The double modulo keeps the result non-negative: with 4 layers, index 0 and delta -1
			// give (-1 % 4 + 4) % 4 = 3. A negative stored index is treated as 0 first.
			SetLayerCursor(((Math.Max(0, _recolorSnap.GetLayerIndex()) + delta) % count + count) % count);
		}

		private void SetLayerCursor(int index)
		{
			RecolorItem? selectedItem = SelectedItem;
			if (selectedItem == null)
			{
				return;
			}
			long itemId = selectedItem.GetItem().GetId();
			GameQueue.Enqueue(game => game.SetPetCursor(itemId, index));
		}

		/// <summary>
		/// Open color picker panel.
		/// </summary>
		private void RecolorPickClick(int layerIndex)
		{
			// Opens the picker only for a targeted row and an editable layer, found by its
			// GetIndex value and not by list position. The session records the layer's current
			// values for a later cancel.
			RecolorItem? selectedItem = SelectedItem;
			if (selectedItem == null || _recolorSnap == null || _recolorSnap.GetPreviousId() != selectedItem.GetItem().GetId())
			{
				return;
			}
			JafLayer? layer = null;
			foreach (JafLayer candidate in _recolorSnap.GetLayers())
			{
				if (candidate.GetIndex() == layerIndex)
				{
					layer = candidate;
					break;
				}
			}
			if (layer == null || layer.GetEditable() == 0)
			{
				return;
			}
			_pickSession = new PickSession(selectedItem.GetItem().GetId(), layerIndex, layer.GetOrder(), layer.GetHasTint(), layer.GetRed(), layer.GetGreen(), layer.GetBlue(), layer.GetBoundsSaturation(), layer.GetBoundsValue());
			// Clearing both the pending and the pushed color makes the first change in the new
			// picker go out, even if it equals the last color of an earlier session.
			_pickTintColor = null;
			_tintColorPushed = null;
			// The picker starts at the layer's tint, or at white when the layer has none, together
			// with its two bound values.
			EnsurePickColorPanel().Show(this, layer.GetHasTint() ? Color.FromArgb(layer.GetRed(), layer.GetGreen(), layer.GetBlue()) : Color.White, (layer.GetBoundsSaturation(), layer.GetBoundsValue()));
		}

		/// <summary>
		/// Subscribes once per picker instance: changes go to PickRecolorColor, a pick goes to
		/// CommitRecolorColor, and closing goes to OnTintTimerCancel.
		/// </summary>
		private ColorPickerControl EnsurePickColorPanel()
		{
			if (_virtualColorPicker == null || _virtualColorPicker.IsDisposed)
			{
				_virtualColorPicker = new ColorPickerControl();
				_virtualColorPicker.SubscribeColorChanged(new Action<Color>(PickRecolorColor));
				_virtualColorPicker.SubscribeColorPicked(new Action<Color>(CommitRecolorColor));
				_virtualColorPicker.SubscribeClosed(new Action(OnTintTimerCancel));
			}
			return _virtualColorPicker;
		}

		/// <summary>
		/// Sends the pending color with the picker's two boost values, which default to 100 each
		/// when there is no picker. The pending color is consumed even when nothing is sent.
		/// </summary>
		private void PushTint()
		{
			if (_pickSession == null || !_pickTintColor.HasValue)
			{
				_pickTintColor = null;
				return;
			}
			Color color = _pickTintColor.Value;
			_pickTintColor = null;
			(int Size, int Variance) settings = (_virtualColorPicker?.BoostAValue() ?? 100, _virtualColorPicker?.BoostBValue() ?? 100);
			// Skipping an exact repeat of the last sent color and settings stops the timer from
			// queuing the same SetPetColor on every tick.
			if (_tintColorPushed == color && _tintSettingsPushed.Size == settings.Size && _tintSettingsPushed.Variance == settings.Variance)
			{
				return;
			}
			_tintColorPushed = color;
			_tintSettingsPushed = settings;
			long itemId = _pickSession.GetId();
			int layer = _pickSession.GetLayer();
			byte red = color.R;
			byte green = color.G;
			byte blue = color.B;
			GameQueue.Enqueue(game => game.SetPetColor(itemId, layer, red, green, blue, settings.Size, settings.Variance));
		}

		/// <summary>
		/// Drops the session before closing the picker, so if closing runs OnTintTimerCancel it
		/// finds no session and queues no restore.
		/// </summary>
		private void ClearRecolorPreview()
		{
			_pickSession = null;
			_pickTintColor = null;
			_tintTimer.Stop();
			if (_virtualColorPicker != null && !_virtualColorPicker.IsDisposed && _virtualColorPicker.GetVisible())
			{
				_virtualColorPicker.Close();
			}
		}

		/// <summary>
		/// Resets the selected layer's tint. A layer of order 0 gets its own color sent again, or
		/// white (255, 255, 255) when it has no tint, with its bound values; any other order gets
		/// ResetPetColor.
		/// </summary>
		private void RecolorClearTint()
		{
			RecolorItem? selectedItem = SelectedItem;
			JafLayer? layer = SelectedLayer();
			if (selectedItem == null || layer == null || layer.GetEditable() == 0)
			{
				return;
			}
			long itemId = selectedItem.GetItem().GetId();
			int layerIndex = layer.GetIndex();
			// Any open pick session is dropped first, so closing the picker does not queue its own
			// restore after this command.
			ClearRecolorPreview();
			if (layer.GetOrder() == 0)
			{
				byte red = layer.GetHasTint() ? layer.GetRed() : (byte)255;
				byte green = layer.GetHasTint() ? layer.GetGreen() : (byte)255;
				byte blue = layer.GetHasTint() ? layer.GetBlue() : (byte)255;
				int boundsSaturation = layer.GetBoundsSaturation();
				int boundsValue = layer.GetBoundsValue();
				GameQueue.Enqueue(game => game.SetPetColor(itemId, layerIndex, red, green, blue, boundsSaturation, boundsValue));
				return;
			}
			GameQueue.Enqueue(game => game.ResetPetColor(itemId, layerIndex));
		}

		/// <summary>
		/// Asks the game to RepairPart the selected item, and only when the row is targeted.
		/// </summary>
		private void RestoreOriginalColor()
		{
			RecolorItem? selectedItem = SelectedItem;
			if (selectedItem == null || _recolorSnap == null || _recolorSnap.GetPreviousId() != selectedItem.GetItem().GetId())
			{
				return;
			}
			long itemId = selectedItem.GetItem().GetId();
			GameQueue.Enqueue(game => game.RepairPart(itemId));
		}

		/// <summary>
		/// The left button picks a pixel. The right button calls SelectRecolorLayer with -1 on the
		/// left half of the canvas and 1 on the right half; other buttons do nothing.
		/// </summary>
		private void OnRecolorCanvasMouseDown(object? sender, PointerEventArgs e)
		{
			if (e.Button() == MouseButtons.Left)
			{
				HandleRecolorCanvasClick(e.Location());
				return;
			}
			if (e.Button() == MouseButtons.Right)
			{
				SelectRecolorLayer(e.X() < _recolorCanvas.Width / 2 ? -1 : 1);
			}
		}

		private void RecolorPrevItem()
		{
			StepRecolorItem(-1);
		}

		private void RecolorPickItem()
		{
			JafLayer? layer = SelectedLayer();
			if (layer != null)
			{
				RecolorPickClick(layer.GetIndex());
			}
		}

		private void RecolorNextItem()
		{
			StepRecolorItem(1);
		}

		/// <summary>
		/// Apply only closes the window; no command is queued here.
		/// </summary>
		private void RecolorApply()
		{
			Close();
		}

		/// <summary>
		/// Sends a pending color on each tick. The first tick with nothing pending stops the timer,
		/// so the next change is sent at once.
		/// </summary>
		private void OnTintTimerTick(object? sender, EventArgs e)
		{
			if (_pickTintColor.HasValue)
			{
				PushTint();
				return;
			}
			_tintTimer.Stop();
		}

		/// <summary>
		/// Hiding the window drops any pick session and closes the picker without queuing a
		/// restore.
		/// </summary>
		private void OnVisibleChanged(object? sender, EventArgs e)
		{
			if (!GetVisible())
			{
				ClearRecolorPreview();
			}
		}

		/// <summary>
		/// Sends the first change at once and starts the timer; later changes only overwrite the
		/// pending color until the next tick. Example: if colors A, B and C arrive before a tick, A
		/// is sent at once and C on the tick, and B is never sent.
		/// </summary>
		private void PickRecolorColor(Color color)
		{
			if (_pickSession == null)
			{
				return;
			}
			_pickTintColor = color;
			if (!_tintTimer.IsRunning())
			{
				PushTint();
				_tintTimer.Start();
			}
		}

		/// <summary>
		/// Sends the final color at once, stops the timer and ends the session, so a later close of
		/// the picker finds no session and restores nothing.
		/// </summary>
		private void CommitRecolorColor(Color color)
		{
			if (_pickSession == null)
			{
				return;
			}
			_pickTintColor = color;
			PushTint();
			_tintTimer.Stop();
			_pickSession = null;
		}

		/// <summary>
		/// Restores the layer's original color when the picker closes without committing.
		/// </summary>
		private void OnTintTimerCancel()
		{
			// State is cleared before anything is queued, so no later tick or callback sends a
			// color for this session. The captured original values are then sent with
			// ApplyPetPattern.
			PickSession? session = _pickSession;
			_pickSession = null;
			_pickTintColor = null;
			_tintTimer.Stop();
			if (session == null)
			{
				return;
			}
			long itemId = session.GetId();
			int layer = session.GetLayer();
			int order = session.GetOrder();
			bool hasTint = session.GetHasTint();
			byte red = session.GetRed();
			byte green = session.GetGreen();
			byte blue = session.GetBlue();
			int boundsSaturation = session.GetBoundsSaturation();
			int boundsValue = session.GetBoundsValue();
			GameQueue.Enqueue(game => game.ApplyPetPattern(itemId, layer, order, hasTint, red, green, blue, boundsSaturation, boundsValue));
		}
	}
}
