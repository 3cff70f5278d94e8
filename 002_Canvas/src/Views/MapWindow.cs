/*
 * Shows a map window: a header bar with an auto-centre toggle, a search toggle, five numbered tab
 * buttons and a name label, a drawing canvas below it, and a search panel on the right that starts
 * hidden. The nested canvas keeps a camera in world coordinates. A 33 ms timer moves that camera
 * toward a requested target or toward minimap.Self, and the canvas also handles wheel zoom, drag
 * panning, hover and clicks. The window's buttons write the canvas's public AutoCenter and
 * SelectedIndex fields and then call k to recolour the header. The canvas calls back through
 * RefreshLayout when a highlight turns auto-centring off. Text typed in the search field filters
 * the snapshot's buildings into the result list, and choosing a result pans the canvas to that
 * building.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Controls;
using Apartments.Models;

namespace Views;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class MapWindow : global::App.Panels.FormBase
{
    /// <summary>
    /// Nested drawing panel; it owns the camera, zoom, images and timer, and the header reads its
    /// AutoCenter and SelectedIndex fields to choose button colours.
    /// </summary>
    private readonly MapWindow.MapCanvas canvas;
    private readonly global::App.Panels.BorderedPanel headerPanel;
    private readonly global::App.Scrolling.Label statusView;
    private readonly global::App.Panels.ImageButton primaryButton;
    private readonly global::App.Panels.ImageButton secondaryButton;
    private readonly global::App.Panels.ImageButton[] tabButtons;
    private readonly global::App.Panels.BorderedPanel searchPanel;
    private readonly global::App.Panels.CharacterTextField searchField;
    private readonly global::App.Scrolling.ItemListBox resultList;
    /// <summary>
    /// Source for the status label text and the search list; while it is null, k shows an empty
    /// name and RefreshList produces an empty list.
    /// </summary>
    private MapSnapshot snapshot;

    /// <summary>Header bar (auto-centre, search, five tabs, map name) over the map; the search panel opens on the right.</summary>
    public MapWindow()
    {
        // Layout in unscaled units: a 34-high header across 520, then the canvas from y 34 with
        // height 386, so the two fill the 420-high client area set at the end.
        Text = "지도";
        headerPanel = new global::App.Panels.BorderedPanel();
        ((global::Controls.Control2)headerPanel).SetMargin(ScaleSize(520, 34));
        ((global::Controls.Control2)headerPanel).SetMargin(System.Drawing.Color.FromArgb(45, 45, 45));
        ((global::Controls.Control2)headerPanel).SetMargin(global::Launcher.LayoutFlags.Left | global::Launcher.LayoutFlags.Right | global::Launcher.LayoutFlags.Top);
        // Auto-centre toggle; it has no caption, and k shows its state only through its back
        // colour (blue when on, grey when off).
        primaryButton = CreateButton("", 4, 4, 70, ToggleAutoCenter);
        secondaryButton = CreateButton("검색", 78, 4, 50, ToggleSearchPanel);
        tabButtons = new global::App.Panels.ImageButton[5];
        // Tab buttons sit at x = 136 + i * 30 with width 26, so tab 0 spans 136–162 and tab 4
        // spans 256–282, which ends before the status label at x 290.
        for (int i = 0; i < 5; i++)
        {
            // Copies the loop index because the lambda would otherwise capture the single shared
            // variable i, and every button would see its final value of 5; the lambda uses canvas,
            // which is assigned later, but it only runs on a click after construction.
            int tab = i;
            tabButtons[i] = CreateButton((i + 1).ToString(), 136 + i * 30, 4, 26, () => { canvas.SelectedIndex = tab; k(); canvas.Invalidate(); });
        }
        statusView = new global::App.Scrolling.Label();
        ((global::Controls.Control2)statusView).SetPadding(ScalePoint(290, 8));
        ((global::Controls.Control2)statusView).SetMargin(ScaleSize(222, 20));
        ((global::Controls.Control2)statusView).SetPadding(System.Drawing.Color.White);
        foreach (global::Controls.Control2 c in new global::Controls.Control2[] { primaryButton, secondaryButton, statusView })
            ((global::Controls.Control2)headerPanel).Controls.Add(c);
        foreach (var tab in tabButtons)
            ((global::Controls.Control2)headerPanel).Controls.Add(tab);
        // Created after the header buttons because their click handlers and k read canvas fields.
        canvas = new MapCanvas(this);
        ((global::Controls.Control2)canvas).SetPadding(ScalePoint(0, 34));
        ((global::Controls.Control2)canvas).SetMargin(ScaleSize(520, 386));
        ((global::Controls.Control2)canvas).SetMargin(global::Launcher.LayoutFlags.Left | global::Launcher.LayoutFlags.Right | global::Launcher.LayoutFlags.Top | global::Launcher.LayoutFlags.Bottom);
        // Placed at x 320 with width 200, so it covers the right edge of the canvas from below the
        // header to the bottom; it is anchored right, top and bottom, so it stays at that edge.
        searchPanel = new global::App.Panels.BorderedPanel();
        ((global::Controls.Control2)searchPanel).SetPadding(ScalePoint(320, 34));
        ((global::Controls.Control2)searchPanel).SetMargin(ScaleSize(200, 386));
        ((global::Controls.Control2)searchPanel).SetMargin(System.Drawing.Color.FromArgb(45, 45, 45));
        ((global::Controls.Control2)searchPanel).SetMargin(global::Launcher.LayoutFlags.Right | global::Launcher.LayoutFlags.Top | global::Launcher.LayoutFlags.Bottom);
        searchField = new global::App.Panels.CharacterTextField();
        ((global::Controls.Control2)searchField).SetPadding(ScalePoint(6, 6));
        ((global::Controls.Control2)searchField).SetMargin(ScaleSize(188, 24));
        // Each text change rebuilds the result list through RefreshList.
        searchField.AddTextChanged(OnSearchTextChanged);
        resultList = new global::App.Scrolling.ItemListBox();
        ((global::Controls.Control2)resultList).SetPadding(ScalePoint(6, 36));
        ((global::Controls.Control2)resultList).SetMargin(ScaleSize(188, 344));
        resultList.SetMargin(new System.EventHandler(OnResultSelected));
        ((global::Controls.Control2)searchPanel).Controls.Add(searchField);
        ((global::Controls.Control2)searchPanel).Controls.Add(resultList);
        // Starts hidden; ToggleSearchPanel is the only code shown that makes it visible.
        searchPanel.SetVisible(false);
        Controls.Add(canvas);
        Controls.Add(searchPanel);
        Controls.Add(headerPanel);
        // Runs once so the tab and auto-centre colours match the canvas defaults (SelectedIndex 0,
        // AutoCenter true) before the window is first shown.
        k();
        SetClientSize(ScaleValue(520), ScaleValue(420));
    }

    /// <summary>
    /// 메뉴 버튼을 만듭니다.
    /// </summary>
    /// <param name="text">버튼 문자열입니다.</param>
    /// <param name="x">X 좌표입니다.</param>
    /// <param name="y">Y 좌표입니다.</param>
    /// <param name="width">버튼 너비입니다.</param>
    /// <param name="onClick">클릭 시 실행할 동작입니다.</param>
    /// <returns>만들어진 버튼입니다.</returns>
    private global::App.Panels.ImageButton CreateButton(string text, int x, int y, int width, System.Action onClick)
    {
        // Every button shares the same style (white text on grey, no border, hand cursor, not
        // selectable); only the caption, position, width and action differ, and the height is
        // fixed at 26 unscaled units.
        global::App.Panels.ImageButton button = new global::App.Panels.ImageButton();
        ((global::Controls.Control2)button).Text = text;
        ((global::Controls.Control2)button).SetPadding(ScalePoint(x, y));
        ((global::Controls.Control2)button).SetMargin(ScaleSize(width, 26));
        button.SetFlatStyle(global::Launcher.Phase.Init);
        ((global::Controls.Control2)button).SetPadding(System.Drawing.Color.White);
        ((global::Controls.Control2)button).SetMargin(System.Drawing.Color.FromArgb(70, 70, 70));
        button.B(false);
        ((global::Controls.Control2)button).SetMargin(global::Launcher.Cursors.PointingHand());
        ((global::Controls.Control2)button).SetCanSelect(false);
        ((global::Controls.Control2)button).Font = new global::App.FontSpec("맑은 고딕", 8.5f, global::App.GraphicsUnit.a, global::App.FontStyle.b, (byte)129);
        button.Accent().SetBorderSize(0);
        ((global::Controls.Control2)button).SetMargin(delegate (object sender, System.EventArgs e)
        {
            // The click handler discards the sender and event arguments and calls the
            // parameterless action.
            onClick();
        });
        return button;
    }

    /// <summary>
    /// Colours exactly one of the five tab buttons blue when canvas.SelectedIndex is between 0 and
    /// 4; any other value leaves all five grey.
    /// </summary>
    private void HighlightSelectedTab()
    {
        for (int i = 0; i < 5; i++)
        {
            ((global::Controls.Control2)tabButtons[i]).SetMargin(((canvas.SelectedIndex == i) ? System.Drawing.Color.FromArgb(0, 120, 215) : System.Drawing.Color.FromArgb(70, 70, 70)));
        }
    }

    /// <summary>
    /// Refreshes all header state from current values: tab colours, the auto-centre button colour,
    /// and the status label, which shows the snapshot name or an empty string when there is no
    /// snapshot.
    /// </summary>
    private void k()
    {
        HighlightSelectedTab();
        ((global::Controls.Control2)primaryButton).SetMargin(canvas.AutoCenter ? System.Drawing.Color.FromArgb(0, 120, 215) : System.Drawing.Color.FromArgb(70, 70, 70));
        ((global::Controls.Control2)statusView).Text = snapshot?.Name ?? "";
    }

    /// <summary>
    /// Entry point the canvas uses to make the header reflect a change to AutoCenter that it made
    /// itself.
    /// </summary>
    internal void RefreshLayout()
    {
        k();
    }

    /// <summary>
    /// 미니맵 데이터를 지도 패널에 전달합니다.
    /// </summary>
    public void ApplyState(MinimapData state)
    {
        // Only forwards the data; the canvas keeps it as the centring position and repaints.
        canvas.SetMargin(state);
    }

    /// <summary>
    /// 필터링된 인스턴스 목록을 갱신합니다.
    /// </summary>
    private void RefreshList()
    {
        // The list is cleared and refilled between these two calls on resultList.
        resultList.GetTabIndex();
        resultList.get_Items().Clear();
        if (snapshot != null)
        {
            // Trimmed so that a field holding only spaces counts as empty and lists every
            // building; otherwise the match is a case-insensitive substring of the building name,
            // so "ab" matches "Lab".
            var filter = ((global::Controls.Control2)searchField).Text.Trim();
            foreach (var item in snapshot.Buildings)
            {
                if (filter.Length == 0 || item.Item1.Contains(filter, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Each entry keeps the building's world X and Y so a later selection can pan
                    // to it without searching the snapshot again.
                    resultList.get_Items().Add(new MapItemEntry(item.Item1, item.Item2, item.Item3));
                }
            }
        }
        resultList.GetCursor();
    }

    private void ToggleAutoCenter()
    {
        // Flips centring only; UpdateAnimation checks this flag on its next tick, and k recolours
        // the button.
        canvas.AutoCenter = !canvas.AutoCenter;
        k();
    }

    private void ToggleSearchPanel()
    {
        // Visibility toggles each click; focus goes to the search field only when the panel has
        // just been shown, so the user can type at once.
        searchPanel.SetVisible(!searchPanel.IsEffectivelyVisible());
        if (searchPanel.IsEffectivelyVisible())
        {
            searchField.Focus();
        }
    }

    private void OnSearchTextChanged(object sender, System.EventArgs e)
    {
        RefreshList();
    }

    private void OnResultSelected(object sender, System.EventArgs e)
    {
        // Acts only when the value read from the list is a MapItemEntry; any other value,
        // including null, is ignored.
        if (resultList.DefaultFont is MapItemEntry entry)
        {
            // Adds 25, half of the 50-unit CellSize, so the camera centres on the middle of the
            // building's cell and not on its top-left corner.
            canvas.HighlightPoint(entry.X + 25, entry.Y + 25);
        }
    }

    /// <summary>
    /// 지도를 그리는 패널입니다.
    /// </summary>
    private sealed class MapCanvas : global::Controls.Control2
    {
        /// <summary>
        /// Side length in world units of the square hit area that GetHitRect builds for each stop
        /// and building.
        /// </summary>
        private const float CellSize = 50f;

        private readonly MapWindow owner;
        private MapSnapshot snapshot;
        private MinimapData minimap;
        /// <summary>
        /// Images keyed by name and loaded from the snapshot's BaseDir; failed or missing loads are
        /// stored as null, so they are not retried until the cache is cleared.
        /// </summary>
        private readonly Dictionary<string, global::Canvas.FontSource> imageCache;
        private global::Canvas.FontSource busIcon;
        /// <summary>
        /// World coordinate of the panel's top-left corner; WorldToPanel subtracts it before
        /// scaling.
        /// </summary>
        private System.Drawing.PointF camera;
        /// <summary>
        /// User zoom factor, kept between 0.5 and 2 by the wheel handler and multiplied by the host
        /// scale factor in GetScale.
        /// </summary>
        private float zoom;
        private bool dragging;
        private System.Drawing.Point dragOrigin;
        /// <summary>
        /// False until the first animation tick after a snapshot change, which then centres the
        /// camera on minimap.Self at once instead of easing there.
        /// </summary>
        private bool cameraReady;
        /// <summary>
        /// Explicit pan goal in world coordinates; while set it takes priority over auto-centring,
        /// and it is cleared when the camera arrives, on a zoom, or during a drag.
        /// </summary>
        private System.Drawing.PointF? cameraTarget;
        private System.DateTime highlightUntil;
        private System.Drawing.PointF highlightPoint;
        private readonly global::App.PollTimer animationTimer;
        /// <summary>
        /// Auto-centring is paused until this time; each drag step moves it to 3 seconds ahead, so
        /// the camera stays where the user left it for that long.
        /// </summary>
        private System.DateTime autoCenterResumeAt;
        private (string, int, int)? hoveredBuilding;
        /// <summary>
        /// Highlight state from the previous tick, used to force one more repaint on the tick when
        /// the highlight expires.
        /// </summary>
        private bool wasHighlighting;
        private readonly global::App.FontSpec titleFont;
        private readonly global::App.FontSpec labelFont;
        public bool AutoCenter;
        public int SelectedIndex;

        /// <summary>
        /// 지도 패널을 초기화합니다.
        /// </summary>
        /// <param name="owner">패널을 소유한 창입니다.</param>
        public MapCanvas(MapWindow owner)
        {
            minimap = new MinimapData(System.Drawing.PointF.Empty, new List<(System.Drawing.PointF, int, string)>());
            imageCache = new Dictionary<string, global::Canvas.FontSource>();
            // Zoom 1 means the panel scale equals the host scale factor.
            zoom = 1f;
            animationTimer = new global::App.PollTimer();
            // 33 ms gives about 30 animation ticks per second.
            animationTimer.Interval = 33;
            animationTimer.Tick += OnTimerTick;
            autoCenterResumeAt = System.DateTime.MinValue;
            titleFont = new global::App.FontSpec("맑은 고딕", 11f, global::App.GraphicsUnit.A, global::App.FontStyle.b, (byte)0);
            labelFont = new global::App.FontSpec("맑은 고딕", 8.5f, global::App.GraphicsUnit.a, global::App.FontStyle.b, (byte)129);
            AutoCenter = true;
            this.owner = owner;
            base.SetStyle(global::Launcher.ControlStyles.a | global::Launcher.ControlStyles.b | global::Launcher.ControlStyles.f | global::Launcher.ControlStyles.h, true);
            ((global::Controls.Control2)this).SetMargin(System.Drawing.Color.FromArgb(42, 42, 42));
        }

        /// <summary>
        /// 패널의 표시 상태에 따라 애니메이션을 시작하거나 정지합니다.
        /// </summary>
        /// <param name="e">이벤트 인자입니다.</param>
        protected override void OnVisibleChanged(System.EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (IsEffectivelyVisible())
            {
                // Checks the running state so a repeated visible notification does not restart a
                // running timer.
                if (!animationTimer.Running)
                {
                    animationTimer.Start();
                }
            }
            else
            {
                // Stops ticks while hidden; UpdateAnimation also returns early when the panel is
                // not visible.
                animationTimer.Stop();
            }
        }

        /// <summary>
        /// When disposing, releases the timer, both fonts, the bus icon and each cached image
        /// before the base cleanup.
        /// </summary>
        protected override void SetPadding(bool disposing)
        {
            if (disposing)
            {
                animationTimer.Dispose();
                titleFont.Dispose();
                labelFont.Dispose();
                busIcon?.Dispose();
                foreach (var item in imageCache.Values)
                {
                    item?.Dispose();
                }
                imageCache.Clear();
            }
            base.SetPadding(disposing);
        }

        /// <summary>
        /// 표시할 인스턴스 데이터를 설정합니다.
        /// </summary>
        public void SetMargin(MapSnapshot value)
        {
            // A snapshot counts as new when there was none before, or when Number or BaseDir
            // differs; other field changes keep the cached images and the camera.
            var changed = snapshot == null || snapshot.Number != value.Number || snapshot.BaseDir != value.BaseDir;
            snapshot = value;
            if (changed)
            {
                foreach (var item in imageCache.Values)
                {
                    item?.Dispose();
                }
                // The cache is cleared because image names resolve against BaseDir, so entries
                // from the old snapshot could point to the wrong files.
                imageCache.Clear();
                // Together with clearing the target, this makes the next tick snap to minimap.Self
                // for the new map.
                cameraReady = false;
                cameraTarget = null;
            }

            // The bus icon loads at most once; after it loads it is kept across later snapshots,
            // and a failed load leaves it null so a later call tries again.
            if (busIcon == null && File.Exists(value.BusIconPath))
            {
                try
                {
                    busIcon = global::Canvas.FontSource.FromName(value.BusIconPath);
                }
                catch
                {
                    // ignored
                }
            }
            Invalidate();
        }

        /// <summary>
        /// 미니맵 데이터를 설정합니다.
        /// </summary>
        public void SetMargin(MinimapData value)
        {
            minimap = value;
            Invalidate();
        }

        /// <summary>
        /// 대상으로 카메라를 이동합니다.
        /// </summary>
        /// <param name="x">X 좌표입니다.</param>
        /// <param name="y">Y 좌표입니다.</param>
        public void HighlightPoint(float x, float y)
        {
            // The camera target and the highlight mark share the point; the mark lasts 3 seconds,
            // and the camera eases toward the point on following ticks.
            cameraTarget = new System.Drawing.PointF(x, y);
            highlightPoint = new System.Drawing.PointF(x, y);
            highlightUntil = System.DateTime.Now.AddSeconds(3.0);
            // Turns auto-centring off so the camera does not drift back to minimap.Self after
            // reaching the target; RefreshLayout then recolours the header button.
            AutoCenter = false;
            owner.RefreshLayout();
        }

        /// <summary>
        /// 줌 배율을 계산합니다.
        /// </summary>
        /// <returns>배율입니다.</returns>
        private float GetScale()
        {
            // Panel pixels per world unit; for example, a host factor of 1.5 with zoom 2 gives 3.
            return global::Controls.ClassicWindowHost.GetScaleFactor() * zoom;
        }

        /// <summary>
        /// 인스턴스 가로 크기를 구합니다.
        /// </summary>
        /// <returns>너비입니다.</returns>
        private float GetMapWidth()
        {
            if (snapshot == null)
            {
                return 0f;
            }
            float[] columns = snapshot.ColX;
            // The last column position is taken as the map's total width; the height below uses
            // the last row position in the same way.
            return columns[^1];
        }

        /// <summary>
        /// 인스턴스 세로 크기를 구합니다.
        /// </summary>
        /// <returns>높이입니다.</returns>
        private float GetMapHeight()
        {
            if (snapshot == null)
            {
                return 0f;
            }
            float[] rows = snapshot.RowY;
            return rows[^1];
        }

        /// <summary>
        /// 월드 좌표를 패널 좌표로 변환합니다.
        /// </summary>
        /// <param name="world">월드 좌표입니다.</param>
        /// <returns>패널 좌표입니다.</returns>
        private System.Drawing.PointF WorldToPanel(System.Drawing.PointF world)
        {
            // Example: camera (100, 50) at scale 2 maps world (110, 60) to panel (20, 20);
            // PanelToWorld below is the exact inverse.
            return new System.Drawing.PointF((world.X - camera.X) * GetScale(), (world.Y - camera.Y) * GetScale());
        }

        /// <summary>
        /// 패널 좌표를 월드 좌표로 변환합니다.
        /// </summary>
        /// <param name="panel">패널 좌표입니다.</param>
        /// <returns>월드 좌표입니다.</returns>
        private System.Drawing.PointF PanelToWorld(System.Drawing.Point panel)
        {
            return new System.Drawing.PointF(panel.X / GetScale() + camera.X, panel.Y / GetScale() + camera.Y);
        }

        /// <summary>
        /// 애니메이션 값을 갱신합니다.
        /// </summary>
        private void UpdateAnimation()
        {
            // Without a snapshot the map size is unknown, so the camera is left alone; hidden
            // panels skip the work too.
            if (snapshot == null || !IsEffectivelyVisible())
            {
                return;
            }

            var previous = camera;
            // Visible area measured in world units, used to put a point at the centre of the view
            // by subtracting half of it.
            var viewWidth = GetWidth() / GetScale();
            var viewHeight = GetHeight() / GetScale();
            if (!cameraReady)
            {
                camera = new System.Drawing.PointF(minimap.Self.X - viewWidth / 2f, minimap.Self.Y - viewHeight / 2f);
                cameraReady = true;
            }

            // Priority order is explicit target, then auto-centring, then nothing, and
            // auto-centring also waits while dragging or until autoCenterResumeAt has passed.
            if (cameraTarget.HasValue)
            {
                var target = cameraTarget.Value;
                var goal = new System.Drawing.PointF(target.X - viewWidth / 2f, target.Y - viewHeight / 2f);
                // Moves a quarter of the remaining distance each tick: a gap of 100 becomes 75,
                // then 56.25, and the target is dropped once the gap falls below 0.5.
                camera = Lerp(camera, goal, 0.25f);
                if (Distance(camera, goal) < 0.5f)
                {
                    cameraTarget = null;
                }
            }
            else if (AutoCenter && !dragging && System.DateTime.Now >= autoCenterResumeAt)
            {
                // A gentler 0.15 factor that is never cleared, so the view keeps following
                // minimap.Self on every tick while the conditions hold.
                camera = Lerp(camera, new System.Drawing.PointF(minimap.Self.X - viewWidth / 2f, minimap.Self.Y - viewHeight / 2f), 0.15f);
            }

            ClampCamera();
            var highlighting = System.DateTime.Now < highlightUntil;
            // Repaints only when something visible changed; wasHighlighting adds one final repaint
            // on the tick after the highlight ends.
            if (camera != previous || highlighting || wasHighlighting)
            {
                Invalidate();
            }

            wasHighlighting = highlighting;
        }

        /// <summary>
        /// 두 좌표를 선형으로 보간합니다.
        /// </summary>
        /// <param name="from">시작 좌표입니다.</param>
        /// <param name="to">목표 좌표입니다.</param>
        /// <param name="t">보간 계수입니다.</param>
        /// <returns>보간된 좌표입니다.</returns>
        private static System.Drawing.PointF Lerp(System.Drawing.PointF from, System.Drawing.PointF to, float t)
        {
            return new System.Drawing.PointF(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);
        }

        /// <summary>
        /// 두 좌표 사이의 거리를 계산합니다.
        /// </summary>
        /// <param name="first">기준 좌표입니다.</param>
        /// <param name="second">비교 좌표입니다.</param>
        /// <returns>거리입니다.</returns>
        private static float Distance(System.Drawing.PointF first, System.Drawing.PointF second)
        {
            return MathF.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y));
        }

        /// <summary>
        /// 카메라가 이탈하지 않도록 범위를 제한합니다.
        /// </summary>
        private void ClampCamera()
        {
            float viewWidth = GetWidth() / GetScale();
            float viewHeight = GetHeight() / GetScale();
            // If the map is narrower than the view it is centred (map 400, view 500 gives X =
            // -50); otherwise X is kept between 0 and width − view (map 1000, view 500 gives
            // 0–500). Y follows the same rule.
            camera.X = ((GetMapWidth() <= viewWidth) ? ((GetMapWidth() - viewWidth) / 2f) : Math.Clamp(camera.X, 0f, GetMapWidth() - viewWidth));
            camera.Y = ((GetMapHeight() <= viewHeight) ? ((GetMapHeight() - viewHeight) / 2f) : Math.Clamp(camera.Y, 0f, GetMapHeight() - viewHeight));
        }

        /// <summary>
        /// 마우스 휠로 줌 배율을 조정합니다.
        /// </summary>
        /// <param name="e">마우스 이벤트 인자입니다.</param>
        protected override void OnPreviewKeyDown(MouseArgs e)
        {
            base.OnPreviewKeyDown(e);
            // One standard 120-unit wheel notch gives a factor of 1.1, and a notch the other way
            // gives 1/1.1; the result is clamped to the range 0.5–2.
            var factor = MathF.Pow(1.1f, e.C() / 120f);
            var newZoom = Math.Clamp(zoom * factor, 0.5f, 2f);
            // Takes the world point under the cursor before changing zoom, then moves the camera
            // so that the same point stays under the cursor afterwards.
            var anchor = PanelToWorld(e.c());
            zoom = newZoom;
            camera = new System.Drawing.PointF(anchor.X - e.B() / GetScale(), anchor.Y - e.b() / GetScale());
            // A zoom cancels any pending pan so the animation does not pull the view away from the
            // zoom point.
            cameraTarget = null;
            ClampCamera();
            Invalidate();
        }

        /// <summary>
        /// 클릭 시 해당 위치로 이동합니다.
        /// </summary>
        /// <param name="e">마우스 이벤트 인자입니다.</param>
        protected override void SetMargin(MouseArgs e)
        {
            base.SetMargin(e);
            // Only the one button compared here is handled, and only when a snapshot exists.
            if (e.Button != global::Launcher.RenderOptions.Antialias || snapshot == null)
            {
                return;
            }

            // Stops are tested before buildings, so where the two overlap a click chooses the
            // stop.
            foreach (var item in snapshot.Stops)
            {
                var rect = GetHitRect(item.Item1, item.Item2);
                if (rect.Contains(e.c()))
                {
                    // The move runs later as a queued UI action on the game object with the stop's
                    // world coordinates, and the map window hides right away.
                    global::Controls.ClassicWindowHost.EnqueueUiAction(delegate (global::Canvas.MainGame game)
                    {
                        game.MoveItem(item.Item1, item.Item2);
                    });
                    owner.Hide();
                    return;
                }
            }

            foreach (var item2 in snapshot.Buildings)
            {
                if (GetHitRect(item2.Item2, item2.Item3).Contains(e.c()))
                {
                    HighlightPoint(item2.Item2 + 25, item2.Item3 + 25);
                    return;
                }
            }
            // A click on empty map starts a drag; capture keeps mouse input coming to this panel
            // until the matching release.
            dragging = true;
            dragOrigin = e.c();
            SetCapture(true);
        }

        /// <summary>
        /// 드래그 시 미리보기를 갱신합니다.
        /// </summary>
        /// <param name="e">마우스 이벤트 인자입니다.</param>
        protected override void OnKeyPress(MouseArgs e)
        {
            base.OnKeyPress(e);
            if (dragging)
            {
                // Converts the pixel movement into world units and moves the camera the other way,
                // so the map follows the cursor: at scale 2, a 10-pixel move to the right lowers
                // camera.X by 5.
                camera = new System.Drawing.PointF(camera.X - (e.B() - dragOrigin.X) / GetScale(), camera.Y - (e.b() - dragOrigin.Y) / GetScale());
                // The origin moves to the current point so each event applies only the movement
                // since the previous event.
                dragOrigin = e.c();
                cameraTarget = null;
                autoCenterResumeAt = System.DateTime.Now.AddSeconds(3.0);
                ClampCamera();
                Invalidate();
                return;
            }

            (string, int, int)? hovered = null;
            if (snapshot != null)
            {
                // When hit areas overlap, the first matching building in snapshot order is taken.
                foreach (var item in snapshot.Buildings)
                {
                    if (GetHitRect(item.Item2, item.Item3).Contains(e.c()))
                    {
                        hovered = item;
                        break;
                    }
                }
            }

            // Compares the nullable tuples by value, so the cursor change and repaint happen only
            // when the hovered building actually changes.
            if (!object.Equals(hovered, hoveredBuilding))
            {
                hoveredBuilding = hovered;
                SetMargin(hoveredBuilding.HasValue ? global::Launcher.Cursors.PointingHand() : global::Launcher.Cursors.Arrow());
                Invalidate();
            }
        }

        /// <summary>
        /// 마우스 버튼을 놓을 때 드래그를 종료합니다.
        /// </summary>
        /// <param name="e">마우스 이벤트 인자입니다.</param>
        protected override void SetPadding(MouseArgs e)
        {
            base.SetPadding(e);
            // Releases capture only if this panel started a drag, so releases from clicks on stops
            // or buildings do nothing here.
            if (dragging)
            {
                dragging = false;
                SetCapture(false);
            }
        }

        /// <summary>
        /// 월드 좌표를 기준으로 클릭 영역을 돌려줍니다.
        /// </summary>
        /// <param name="x">월드 X 좌표입니다.</param>
        /// <param name="y">월드 Y 좌표입니다.</param>
        /// <returns>패널 좌표 기준 클릭 영역입니다.</returns>
        private System.Drawing.Rectangle GetHitRect(int x, int y)
        {
            // The square starts at the item's world top-left corner and measures 50 world units
            // scaled into pixels, so it grows and shrinks with zoom.
            var point = WorldToPanel(new System.Drawing.PointF(x, y));
            var size = (int)(CellSize * GetScale());
            return new System.Drawing.Rectangle((int)point.X, (int)point.Y, size, size);
        }

        /// <summary>
        /// 기본 점을 그립니다.
        /// </summary>
        /// <param name="graphics">그리기 컨텍스트입니다.</param>
        /// <param name="center">중심 좌표입니다.</param>
        /// <param name="size">점의 크기입니다.</param>
        /// <param name="color">기본 색상입니다.</param>
        private void DrawDot(global::Canvas.Graphics2 graphics, System.Drawing.PointF center, int size, System.Drawing.Color color)
        {
            // Draws a white disc owner.Scale(4) wider than the dot first, then the coloured dot,
            // which leaves a white ring around the colour.
            var outer = size + owner.Scale(4);
            using global::Controls.SolidBrush icon = new global::Controls.SolidBrush(System.Drawing.Color.White);
            graphics.FillEllipse(icon, center.X - (float)outer / 2f, center.Y - (float)outer / 2f, outer, outer);
            using global::Controls.SolidBrush icon2 = new global::Controls.SolidBrush(color);
            graphics.FillEllipse(icon2, center.X - (float)size / 2f, center.Y - (float)size / 2f, size, size);
        }

        /// <summary>
        /// 라벨 텍스트를 그립니다.
        /// </summary>
        /// <param name="graphics">그리기 컨텍스트입니다.</param>
        /// <param name="text">문자열입니다.</param>
        /// <param name="anchor">기준 좌표입니다.</param>
        /// <param name="color">문자열 색상입니다.</param>
        /// <param name="above">위쪽 여부입니다.</param>
        private void DrawLabel(global::Canvas.Graphics2 graphics, string text, System.Drawing.PointF anchor, System.Drawing.Color color, bool above)
        {
            global::App.FontSpec font = labelFont;
            var size = global::App.TextPainter.MeasureText(text, font);
            // Centres the text on anchor.X; with above set, the text's bottom edge sits on
            // anchor.Y, otherwise its top edge does.
            var point = new System.Drawing.Point((int)(anchor.X - size.Width / 2f), above ? ((int)(anchor.Y - (float)size.Height)) : ((int)anchor.Y));
            // A mostly opaque black copy drawn one pixel down and right acts as a shadow behind
            // the coloured text drawn next.
            global::App.TextPainter.DrawTextAtPoint(graphics, text, font, new System.Drawing.Point(point.X + 1, point.Y + 1), System.Drawing.Color.FromArgb(220, 0, 0, 0), global::Launcher.Capabilities.Import);
            global::App.TextPainter.DrawTextAtPoint(graphics, text, font, point, color, global::Launcher.Capabilities.Import);
        }

        /// <summary>
        /// 이미지를 캐시에서 불러옵니다.
        /// </summary>
        private global::Canvas.FontSource LoadImage(string name)
        {
            // Returns cached entries even when they are null, so a missing file is checked once
            // per snapshot and not on every paint.
            if (imageCache.TryGetValue(name, out var value))
            {
                return value;
            }

            value = null;
            try
            {
                // Reads the file "name.png" inside the snapshot's BaseDir, so it needs a snapshot
                // to be set.
                var text = System.IO.Path.Combine(snapshot.BaseDir, name + ".png");
                if (File.Exists(text))
                {
                    value = global::Canvas.FontSource.FromName(text);
                }
            }
            catch
            {
                value = null;
            }

            // Stores the result whether or not the load succeeded.
            imageCache[name] = value;
            return value;
        }

        /// <summary>
        /// 타이머 틱마다 애니메이션을 갱신합니다.
        /// </summary>
        private void OnTimerTick(object sender, System.EventArgs e)
        {
            // Runs every 33 ms while the panel is visible; this is the only place the camera is
            // eased.
            UpdateAnimation();
        }
    }

    /// <summary>
    /// 인스턴스 목록의 항목을 나타냅니다.
    /// </summary>
    private sealed record MapItemEntry(string Name, int X, int Y)
    {
        /// <summary>
        /// Returns only the name, so text shown for an entry is the building name and not the
        /// record's default text with its coordinates.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
