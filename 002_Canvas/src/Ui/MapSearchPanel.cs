/*
 * Shows a pannable, zoomable map on a nested canvas inside a resizable window, with tab buttons, a
 * follow toggle and a searchable list of Bldgs entries. Text in the search input filters the
 * panel's snapshot entries by name. Picking a result or clicking an entry's tile on the canvas
 * calls ShowTarget, which sets a pan target and a three-second highlight and switches following
 * off. The canvas keeps its view origin in map units and converts to pixels with BaseScale times
 * zoom. Each timer tick runs UpdateView, which eases the origin toward the pan target or the self
 * marker and clamps it to the map.
 */
namespace Ui
{
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	internal sealed partial class MapSearchPanel :
		ResizableWindow
	{
		/// <summary>
		/// Owns all view state; the panel reads and writes its FollowEnabled and SelectedIndex
		/// fields directly.
		/// </summary>
		private readonly MapSearchPanel.MapCanvas mapCanvas;
		private readonly global::Widgets.CheckControl optionsCheck;
		private readonly global::Input.TextLabel titleLabel;
		private readonly global::Widgets.ActionButton followButton;
		private readonly global::Widgets.ActionButton searchToggleButton;
		private readonly global::Widgets.ActionButton[] tabButtons;
		private readonly global::Widgets.CheckControl searchPanel;
		private readonly global::Widgets.ClientTextInput searchInput;
		private readonly global::Widgets.ItemListBox resultList;
		/// <summary>
		/// Source for FilterResults only; while it is null the result list stays empty.
		/// </summary>
		private global::Imaging.MapSnapshot mapData;

		/// <summary>
		/// x, y and width are unscaled and go through ScalePoint and ScaleSize, with a fixed
		/// unscaled height of 26. Each button gets its own ClickRelay holding onClick, and that
		/// relay is what gets registered with the button.
		/// </summary>
		private global::Widgets.ActionButton CreateButton(string text, int x, int y, int width, System.Action onClick)
		{
			MapSearchPanel.ClickRelay relay = new MapSearchPanel.ClickRelay();
			relay.Callback = onClick;
			global::Widgets.ActionButton button = new global::Widgets.ActionButton();
			button.D = text;
			button.a(this.ScalePoint(x, y));
			button.A(this.ScaleSize(width, 26));
			button.SetStyle(global::Codes.ImageSet.A);
			button.a(System.Drawing.Color.White);
			button.A(System.Drawing.Color.FromArgb(70, 70, 70));
			button.SetShowFrame(false);
			button.A(global::Codes.Theme.B());
			button.B(false);
			button.c = new global::App.Layout.Font("맑은 고딕", 8.5f, global::App.Layout.FontFamilyKind.a, global::App.Layout.ImageAttributes.b, 129);
			((global::Widgets.InteractiveBase)button).GetBorderSettings().A(0);
			button.A(new System.EventHandler(relay.RaiseCallback));
			return button;
		}
		/// <summary>
		/// The button whose index equals SelectedIndex gets blue (0,120,215) and the rest gray
		/// (70,70,70). The fixed bound means tabButtons needs at least five entries, and a
		/// SelectedIndex outside 0..4 leaves every tab gray.
		/// </summary>
		private void UpdateTabColors()
		{
			for (int i = 0; i < 5; i++)
			{
				this.tabButtons[i].A((this.mapCanvas.SelectedIndex == i) ? System.Drawing.Color.FromArgb(0, 120, 215) : System.Drawing.Color.FromArgb(70, 70, 70));
			}
		}
		internal void RefreshView()
		{
			this.k();
		}
		public void SetLayer(global::Imaging.MapMarkers info)
		{
			this.mapCanvas.SetLayer(info);
		}
		/// <summary>
		/// Rebuilds the list between BeginUpdate and EndUpdate in snapshot order. A query that
		/// trims to empty (e.g. "  ") keeps every entry; otherwise a case-insensitive substring
		/// test applies, so "hall" matches "City Hall".
		/// </summary>
		private void FilterResults()
		{
			this.resultList.BeginUpdate();
			this.resultList.GetItems().Clear();
			if (this.mapData != null)
			{
				string value = this.searchInput.D.Trim();
				foreach ((string, int, int) tuple in this.mapData.Bldgs)
				{
					if (value.Length == 0 || tuple.Item1.Contains(value, System.StringComparison.OrdinalIgnoreCase))
					{
						this.resultList.GetItems().A(new MapSearchPanel.MapLocation(tuple.Item1, tuple.Item2, tuple.Item3));
					}
				}
			}
			this.resultList.EndUpdate();
		}

		/// <summary>
		/// Re-enabling only takes effect on later ticks, and even then UpdateView also waits for
		/// any drag to end and for followResumeTime to pass.
		/// </summary>
		private void ToggleFollow()
		{
			this.mapCanvas.FollowEnabled = !this.mapCanvas.FollowEnabled;
			this.k();
		}
		/// <summary>
		/// Flips the state read through aN() via f(), and calls searchInput.H() only when aN()
		/// reports true afterwards.
		/// </summary>
		private void ToggleSearch()
		{
			this.searchPanel.f(!this.searchPanel.aN());
			if (this.searchPanel.aN())
			{
				this.searchInput.H();
			}
		}

		private void OnSearchTextChanged(object? s, System.EventArgs e)
		{
			this.FilterResults();
		}

		/// <summary>
		/// A null selection or a non-MapLocation item is ignored. The +25 is half of a 50-unit
		/// tile, so an entry at (100,200) pans to its middle at (125,225).
		/// </summary>
		private void OnResultSelected(object? s, System.EventArgs e)
		{
			MapSearchPanel.MapLocation location = this.resultList.SelectedItem as MapSearchPanel.MapLocation;
			if (location != null)
			{
				this.mapCanvas.ShowTarget((float)(location.GetX() + 25), (float)(location.GetY() + 25));
			}
		}

		/// <summary>
		/// Equal when name, x and y all match; ToString returns the bare name, e.g. "City Hall",
		/// rather than the member list PrintMembers builds.
		/// </summary>
		private sealed class MapLocation :
			System.IEquatable<MapSearchPanel.MapLocation>
		{
			private string name;
			private int x;
			private int y;
			public MapLocation(string name, int x, int y)
			{
				this.name = name;
				this.x = x;
				this.y = y;
			}
			private System.Type EqualityContract
			{
				get
				{
					return typeof(MapSearchPanel.MapLocation);
				}
			}
			public string GetName()
			{
				return name;
			}
			public void SetName(string value)
			{
				name = value;
			}
			public int GetX()
			{
				return x;
			}
			public void SetX(int value)
			{
				x = value;
			}
			public int GetY()
			{
				return y;
			}
			public void SetY(int value)
			{
				y = value;
			}
			public override string ToString()
			{
				return this.GetName();
			}
			private bool PrintMembers(System.Text.StringBuilder stringBuilder)
			{
				System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
				stringBuilder.Append("Name = ");
				stringBuilder.Append((object)this.GetName());
				stringBuilder.Append(", X = ");
				stringBuilder.Append(this.GetX().ToString());
				stringBuilder.Append(", Y = ");
				stringBuilder.Append(this.GetY().ToString());
				return true;
			}
			public static bool operator !=(MapSearchPanel.MapLocation left, MapSearchPanel.MapLocation right)
			{
				return !(left == right);
			}
			public static bool operator ==(MapSearchPanel.MapLocation left, MapSearchPanel.MapLocation right)
			{
				return (object)left == (object)right || (object)left != null && left.Equals(right);
			}
			public override int GetHashCode()
			{
				return ((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(name)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(x)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(y);
			}
			public override bool Equals(object obj)
			{
				return Equals(obj as MapSearchPanel.MapLocation);
			}
			public bool Equals(MapSearchPanel.MapLocation other)
			{
				return (object)this == (object)other || (object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<string>.Default.Equals(name, other.name) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(x, other.x) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(y, other.y);
			}
			public MapSearchPanel.MapLocation Clone()
			{
				return new MapSearchPanel.MapLocation(this);
			}
			private MapLocation(MapSearchPanel.MapLocation original) :
			this(original.name, original.x, original.y)
			{
			}
			public void Deconstruct(out string name, out int x, out int y)
			{
				name = this.GetName();
				x = this.GetX();
				y = this.GetY();
			}
		}

		/// <summary>
		/// Draws and navigates the map. viewOrigin is the map coordinate at the view's top-left,
		/// and one map unit spans GetScale() pixels.
		/// </summary>
		private sealed class MapCanvas :
			global::Imaging.ControlBase
		{
			private readonly MapSearchPanel owner;
			private global::Imaging.MapSnapshot mapData;
			private global::Imaging.MapMarkers markers;
			/// <summary>
			/// Keyed by image name; failed or missing loads are stored as null so the disk is not
			/// probed again. The cache is emptied when SetMapData sees a different map and on
			/// dispose.
			/// </summary>
			private readonly System.Collections.Generic.Dictionary<string, global::Client.Bitmap> imageCache;
			private global::Client.Bitmap busIcon;
			private System.Drawing.PointF viewOrigin;
			private float zoom;
			private bool dragging;
			private System.Drawing.Point lastDragPoint;
			private bool initialized;
			/// <summary>
			/// Pending eased pan; cleared on arrival, on zoom, on drag and on map change.
			/// </summary>
			private System.Nullable<System.Drawing.PointF> panTarget;
			private System.DateTime highlightUntil;
			private System.Drawing.PointF highlightPoint;
			private readonly global::App.Layout.UpdateTimer timer;
			/// <summary>
			/// MinValue lets following run from the start; a drag pushes it three seconds ahead.
			/// </summary>
			private System.DateTime followResumeTime;
			/// <summary>
			/// Last hovered entry, compared on every move so the hover change runs only on
			/// transitions.
			/// </summary>
			private System.Nullable<(string, int, int)> hoveredBuilding;
			/// <summary>
			/// Highlight state from the previous tick, used for one more h() call after the
			/// highlight expires.
			/// </summary>
			private bool wasHighlighting;
			private readonly global::App.Layout.Font titleFont;
			private readonly global::App.Layout.Font labelFont;
			public bool FollowEnabled;
			public int SelectedIndex;
			private const float TileSize = 50f;

			/// <summary>
			/// Pixels per map unit; e.g. BaseScale 1.25 and zoom 2 give 2.5.
			/// </summary>
			private float GetScale()
			{
				return owner.BaseScale * zoom;
			}
			public MapCanvas(MapSearchPanel owner)
			{
				// Starts with self at (0,0) and no items, so UpdateView can read GetSelf before
				// SetLayer is first called.
				markers = new global::Imaging.MapMarkers(System.Drawing.PointF.Empty, new System.Collections.Generic.List<(System.Drawing.PointF, int, string)>());
				imageCache = new System.Collections.Generic.Dictionary<string, global::Client.Bitmap>();
				zoom = 1f;
				global::App.Layout.UpdateTimer l = new global::App.Layout.UpdateTimer();
				l.A(33);
				this.timer = l;
				followResumeTime = System.DateTime.MinValue;
				this.titleFont = new global::App.Layout.Font("맑은 고딕", 11f, global::App.Layout.FontFamilyKind.A, global::App.Layout.ImageAttributes.b, 0);
				this.labelFont = new global::App.Layout.Font("맑은 고딕", 8.5f, global::App.Layout.FontFamilyKind.a, global::App.Layout.ImageAttributes.b, 129);
				this.FollowEnabled = true;
				this.owner = owner;
				base.A(global::Codes.Permissions.WriteAccess | global::Codes.Permissions.DeleteAccess | global::Codes.Permissions.ArchiveAccess | global::Codes.Permissions.RestoreAccess, true);
				this.A(System.Drawing.Color.FromArgb(42, 42, 42));
				timer.A(new System.EventHandler(this.OnTimerTick));
			}
			protected override void OnVisibleChanged(System.EventArgs e)
			{
				base.OnVisibleChanged(e);
				if (this.aN())
				{
					if (!timer.B())
					{
						timer.b();
						return;
					}
				}
				else
				{
					timer.C();
				}
			}
			/// <summary>
			/// Releases the timer, both fonts, the bus icon and every cached bitmap; null cache
			/// entries are skipped by ?. before the cache is emptied.
			/// </summary>
			protected override void Dispose2(bool disposing)
			{
				if (disposing)
				{
					timer.Dispose();
					this.titleFont.Dispose();
					this.labelFont.Dispose();
					busIcon?.Dispose();
					foreach (global::Client.Bitmap item in imageCache.Values)
					{
						item?.Dispose();
					}
					imageCache.Clear();
				}
				base.Dispose2(disposing);
			}
			public void SetMapData(global::Imaging.MapSnapshot info)
			{
				// True on the first call or when the number or base directory changes. Then the
				// cache is flushed, initialized is reset so the next UpdateView recenters on self,
				// and any pending pan is dropped. The same map keeps the view and cache.
				bool flag = mapData == null || mapData.GetNumber() != info.GetNumber() || mapData.GetBaseDir() != info.GetBaseDir();
				mapData = info;
				if (flag)
				{
					foreach (global::Client.Bitmap item in imageCache.Values)
					{
						item?.Dispose();
					}
					imageCache.Clear();
					initialized = false;
					panTarget = null;
				}
				// Loaded only while still null. A failed load is swallowed and leaves it null, so
				// a later SetMapData tries again.
				if (busIcon == null && System.IO.File.Exists(info.GetBusIconPath()))
				{
					try
					{
						busIcon = global::Client.Bitmap.A(info.GetBusIconPath());
					}
					catch
					{
					}
				}
				this.h();
			}
			/// <summary>
			/// The new self position is picked up by the next follow step in UpdateView.
			/// </summary>
			public void SetLayer(global::Imaging.MapMarkers info)
			{
				markers = info;
				this.h();
			}
			/// <summary>
			/// Following is switched off so the view stays on the target after the pan ends; the
			/// highlight lasts three seconds from now.
			/// </summary>
			public void ShowTarget(float worldX, float worldY)
			{
				panTarget = new System.Drawing.PointF(worldX, worldY);
				highlightPoint = new System.Drawing.PointF(worldX, worldY);
				highlightUntil = System.DateTime.Now.AddSeconds(3.0);
				FollowEnabled = false;
				owner.RefreshView();
			}
			// 맵의 보정 전 내부 텍스처 너비를 반환합니다. 정보가 없으면 0을 반환합니다.
			private float GetMapWidth()
			{
				if (!(mapData == null))
				{
					float[] d = mapData.GetColX();
					// Takes the last entry of the GetColX array as the width.
					return d[d.Length - 1];
				}
				return 0f;
			}
			// 맵의 보정 전 내부 텍스처 높이를 반환합니다. 정보가 없으면 0을 반환합니다.
			private float GetMapHeight()
			{
				if (!(mapData == null))
				{
					float[] d = mapData.GetRowY();
					return d[d.Length - 1];
				}
				return 0f;
			}
			// 지도 좌표를 뷰 좌표로 변환합니다.
			private System.Drawing.PointF WorldToView(System.Drawing.PointF point)
			{
				// Example: origin (100,50) and scale 2 map (110,60) to (20,20).
				return new System.Drawing.PointF((point.X - viewOrigin.X) * GetScale(), (point.Y - viewOrigin.Y) * GetScale());
			}
			// 뷰 좌표를 지역 좌표로 변환합니다.
			private System.Drawing.PointF ViewToWorld(System.Drawing.Point point)
			{
				// Inverse of WorldToView: with origin (100,50) and scale 2, pixel (20,20) maps
				// back to (110,60).
				return new System.Drawing.PointF((float)point.X / GetScale() + viewOrigin.X, (float)point.Y / GetScale() + viewOrigin.Y);
			}
			private void UpdateView()
			{
				if (mapData == null || !aN())
				{
					return;
				}
				// Old origin, kept to tell whether this tick moved the view.
				System.Drawing.PointF pointF = viewOrigin;
				// af() and aG() divided by the scale, so these spans are in map units like
				// viewOrigin.
				float num = (float)af() / GetScale();
				float num2 = (float)aG() / GetScale();
				// First pass after creation or a map change puts the self marker at the view
				// centre.
				if (!initialized)
				{
					viewOrigin = new System.Drawing.PointF(markers.GetSelf().X - num / 2f, markers.GetSelf().Y - num2 / 2f);
					initialized = true;
				}
				System.Nullable<System.Drawing.PointF> nullable = panTarget;
				if (nullable.HasValue)
				{
					System.Drawing.PointF valueOrDefault = nullable.GetValueOrDefault();
					System.Drawing.PointF pointF2 = new System.Drawing.PointF(valueOrDefault.X - num / 2f, valueOrDefault.Y - num2 / 2f);
					viewOrigin = Lerp(viewOrigin, pointF2, 0.25f);
					// Each tick closes 25% of the gap (100, 75, 56.25, ...), so the pan never
					// lands exactly; under 0.5 units it counts as arrived and the target is
					// dropped.
					if (Distance(viewOrigin, pointF2) < 0.5f)
					{
						panTarget = null;
					}
				}
				else if (FollowEnabled && !dragging && System.DateTime.Now >= followResumeTime)
				{
					viewOrigin = Lerp(viewOrigin, new System.Drawing.PointF(markers.GetSelf().X - num / 2f, markers.GetSelf().Y - num2 / 2f), 0.15f);
				}
				this.ClampView();
				bool flag = System.DateTime.Now < highlightUntil;
				// Calls h() when the origin moved, during a highlight, and once more on the first
				// tick after the highlight ends.
				if (viewOrigin != pointF || flag || wasHighlighting)
				{
					this.h();
				}
				wasHighlighting = flag;
			}
			/// <summary>
			/// Ratio 0 returns current, 1 returns target; e.g. 0 toward 100 at 0.25 gives 25.
			/// </summary>
			private static System.Drawing.PointF Lerp(System.Drawing.PointF current, System.Drawing.PointF target, float ratio)
			{
				return new System.Drawing.PointF(current.X + (target.X - current.X) * ratio, current.Y + (target.Y - current.Y) * ratio);
			}
			private static float Distance(System.Drawing.PointF a, System.Drawing.PointF b)
			{
				return System.MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
			}
			/// <summary>
			/// When the map is narrower than the view, the origin goes negative to centre it: width
			/// 400 in a 600-unit view gives -100. Otherwise the origin is clamped to 0..(map -
			/// view) so no empty margin shows.
			/// </summary>
			private void ClampView()
			{
				float num = (float)af() / GetScale();
				float num2 = (float)aG() / GetScale();
				viewOrigin.X = ((GetMapWidth() <= num) ? ((GetMapWidth() - num) / 2f) : System.Math.Clamp(viewOrigin.X, 0f, GetMapWidth() - num));
				viewOrigin.Y = ((GetMapHeight() <= num2) ? ((GetMapHeight() - num2) / 2f) : System.Math.Clamp(viewOrigin.Y, 0f, GetMapHeight() - num2));
			}
			protected override void OnMouseWheel(global::Codes.PointerEventArgs e)
			{
				base.OnMouseWheel(e);
				// One 120-unit notch gives 1.1, -240 gives about 0.826; the product is held
				// between 0.5 and 2.
				float num = System.MathF.Pow(1.1f, (float)e.Delta() / 120f);
				float num2 = System.Math.Clamp(zoom * num, 0.5f, 2f);
				// Taken before zoom changes, then the origin is recomputed so this point stays
				// under the cursor. Origin 0, cursor x 100 and BaseScale 1 going to zoom 1.1 give
				// a new origin of about 9.09.
				System.Drawing.PointF pointF = this.ViewToWorld(e.Location());
				zoom = num2;
				viewOrigin = new System.Drawing.PointF(pointF.X - (float)e.X() / GetScale(), pointF.Y - (float)e.Y() / GetScale());
				panTarget = null;
				this.ClampView();
				this.h();
			}
			protected override void OnMouseDown(global::Codes.PointerEventArgs _e)
			{
				base.OnMouseDown(_e);
				// Acts only for button a and only once map data exists.
				if (_e.Button() != global::Codes.MouseButtons.a || mapData == null)
				{
					return;
				}
				// Stops are tested before Bldgs entries, so an overlapping stop wins. The match's
				// coordinates go into a TileTarget, its SendTap is handed to RoomCommands.A, then
				// owner.aR() runs and no drag starts.
				using (System.Collections.Generic.List<(int, int)>.Enumerator enumerator = mapData.Stops.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						MapSearchPanel.MapCanvas.TileTarget target = new MapSearchPanel.MapCanvas.TileTarget();
						(int, int) tuple = enumerator.Current;
						target.TileX = tuple.Item1;
						target.TileY = tuple.Item2;
						System.Drawing.Rectangle rectangle = this.GetTileRect(target.TileX, target.TileY);
						if (rectangle.Contains(_e.Location()))
						{
							global::Imaging.RoomCommands.A(new System.Action<global::Client.MainGame>(target.SendTap));
							owner.aR();
							return;
						}
					}
				}
				// A hit on a Bldgs entry's tile pans to its middle instead of starting a drag.
				foreach (var current2 in mapData.Bldgs)
				{
					if (this.GetTileRect(current2.Item2, current2.Item3).Contains(_e.Location()))
					{
						this.ShowTarget((float)current2.Item2 + 25f, (float)current2.Item3 + 25f);
						return;
					}
				}
				// Only a press on empty map starts a drag, with this point as the baseline for
				// OnMouseMove.
				dragging = true;
				lastDragPoint = _e.Location();
				this.H(true);
			}
			protected override void OnMouseMove(global::Codes.PointerEventArgs _e)
			{
				base.OnMouseMove(_e);
				if (dragging)
				{
					// The origin moves against the pointer: 30 pixels right at scale 1.5 shift it
					// 20 units left, so the map follows the cursor.
					viewOrigin = new System.Drawing.PointF(viewOrigin.X - (float)(_e.X() - lastDragPoint.X) / GetScale(), viewOrigin.Y - (float)(_e.Y() - lastDragPoint.Y) / GetScale());
					lastDragPoint = _e.Location();
					panTarget = null;
					// Each drag step pushes following back to three seconds after the last
					// movement.
					followResumeTime = System.DateTime.Now.AddSeconds(3.0);
					this.ClampView();
					this.h();
					return;
				}
				(string, int, int)? v2 = default((string, int, int)?);
				if (mapData != null)
				{
					foreach (var current2 in mapData.Bldgs)
					{
						if (this.GetTileRect(current2.Item2, current2.Item3).Contains(_e.Location()))
						{
							v2 = current2;
							break;
						}
					}
				}
				if (!object.Equals(v2, hoveredBuilding))
				{
					hoveredBuilding = v2;
					this.A((v2 != null) ? global::Codes.Theme.B() : global::Codes.Theme.A());
					this.h();
				}
			}
			protected override void OnMouseUp(global::Codes.PointerEventArgs _e)
			{
				base.OnMouseUp(_e);
				// H(false) only undoes the H(true) from a drag that OnMouseDown started.
				if (dragging)
				{
					dragging = false;
					this.H(false);
				}
			}
			/// <summary>
			/// (vx,vy) is the tile's top-left in map units and the side is 50 units; at origin 0
			/// and scale 1.5, vx 100 gives x 150 and a 75-pixel side, with fractions truncated.
			/// </summary>
			private System.Drawing.Rectangle GetTileRect(int vx, int vy)
			{
				System.Drawing.PointF pointF = this.WorldToView(new System.Drawing.PointF((float)vx, (float)vy));
				int num = (int)(50f * this.GetScale());
				return new System.Drawing.Rectangle((int)pointF.X, (int)pointF.Y, num, num);
			}
			/// <summary>
			/// A white disc ScaleValue(4) wider is drawn first, so the coloured disc on top gets a
			/// white ring half that width on each side.
			/// </summary>
			private void DrawDot(global::Client.Canvas dc, System.Drawing.PointF pt, int diameter, System.Drawing.Color color)
			{
				int num = diameter + owner.ScaleValue(4);
				using (global::Imaging.ColorBrush x = new global::Imaging.ColorBrush(System.Drawing.Color.White))
				{
					dc.FillEllipse(x, pt.X - (float)num / 2f, pt.Y - (float)num / 2f, (float)num, (float)num);
				}
				using (global::Imaging.ColorBrush x = new global::Imaging.ColorBrush(color))
				{
					dc.FillEllipse(x, pt.X - (float)diameter / 2f, pt.Y - (float)diameter / 2f, (float)diameter, (float)diameter);
				}
			}
			/// <summary>
			/// Centred on pt.X; with above the text's bottom sits at pt.Y, otherwise its top. A
			/// dark shadow (alpha 220) is drawn one pixel down-right before the coloured text.
			/// </summary>
			private void DrawLabel(global::Client.Canvas dc, string text, System.Drawing.PointF pt, System.Drawing.Color color, bool above)
			{
				global::App.Layout.Font font = this.labelFont;
				System.Drawing.Size size = global::App.Layout.TextDrawer.A(text, font);
				System.Drawing.Point point = new System.Drawing.Point((int)(pt.X - (float)size.Width / 2f), (int)(above ? (pt.Y - (float)size.Height) : pt.Y));
				global::App.Layout.TextDrawer.A(dc, text, font, new System.Drawing.Point(point.X + 1, point.Y + 1), System.Drawing.Color.FromArgb(220, 0, 0, 0), global::Codes.TextFormatFlags.N);
				global::App.Layout.TextDrawer.A(dc, text, font, point, color, global::Codes.TextFormatFlags.N);
			}
			/// <summary>
			/// Reads "&lt;index&gt;.png" from the snapshot's base directory, so mapData must be set
			/// first. A missing file or any exception is cached as null.
			/// </summary>
			private global::Client.Bitmap GetImage(string index)
			{
				global::Client.Bitmap result;
				if (imageCache.TryGetValue(index, out result))
				{
					return result;
				}
				result = null;
				try
				{
					string text = System.IO.Path.Combine(mapData.GetBaseDir(), index + ".png");
					if (System.IO.File.Exists(text))
					{
						result = global::Client.Bitmap.A(text);
					}
				}
				catch
				{
					result = null;
				}
				imageCache[index] = result;
				return result;
			}

			private void OnTimerTick(object? sender, System.EventArgs e)
			{
				this.UpdateView();
			}

			/// <summary>
			/// Gives each stop its own object, so every SendTap delegate carries that stop's tile
			/// coordinates.
			/// </summary>
			private sealed class TileTarget
			{
				public int TileX;
				public int TileY;
				public TileTarget()
				{
				}
				internal void SendTap(global::Client.MainGame z)
				{
					z.RefreshPairedSlot(this.TileX, this.TileY);
				}
			}
		}

		private sealed class TabSelector
		{
			public int TabIndex;
			public MapSearchPanel Owner;
			public TabSelector()
			{
			}
			/// <summary>
			/// SelectedIndex must be set before UpdateTabColors, which reads it to choose the
			/// highlighted tab.
			/// </summary>
			internal void ApplySelection()
			{
				this.Owner.mapCanvas.SelectedIndex = TabIndex;
				this.Owner.UpdateTabColors();
			}
		}

		/// <summary>
		/// Adapts an Action to the EventHandler signature; Callback must be set before a click is
		/// raised.
		/// </summary>
		private sealed class ClickRelay
		{
			public System.Action Callback;
			public ClickRelay()
			{
			}
			internal void RaiseCallback(object? s, System.EventArgs e)
			{
				this.Callback();
			}
		}
	}
}
