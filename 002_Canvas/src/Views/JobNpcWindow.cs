/*
 * The window shows three tier tabs and, below them, one row for each intro of the selected tier,
 * taken from a JobChangeSnapshot. ApplySnapshot turns new images into cached sprites, clamps the
 * tier and rebuilds the tabs and rows. SelectTier does the same on a tab click and also queues a
 * costume change. Clicking the row of an unowned job runs ChangeJob, which may ask for
 * confirmation before queuing the change on the game session. The close button hides the window
 * and queues clearing a pending craft.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Apartments.Models;
using App;
using App.Panels;
using Canvas;
using Controls;
using Launcher;

namespace Views
{
    /// <summary>직업 변경 창: 1/2/3차 탭.</summary>
    [SupportedOSPlatform("windows")]
    internal sealed partial class JobNpcWindow : FormBase
    {
        /// <summary>
        /// Unscaled client size; WIN_H also places the close button 40 units above the bottom.
        /// </summary>
        private const int WIN_W = 500, WIN_H = 366;
        /// <summary>
        /// Unscaled size of one job row, which is also the width of the tab strip and of the close
        /// button.
        /// </summary>
        private const int BASE_W = 466, BASE_H = 85;
        /// <summary>
        /// Sprite cache keyed by image name. A null entry is kept when the snapshot supplied no
        /// image, so that key is never converted again.
        /// </summary>
        private readonly Dictionary<string, PixelBitmap?> _images = new();
        private readonly ImageButton[] _tabButtons = new ImageButton[3];
        private readonly FlowPanel _tabStrip;
        private readonly ImageButton _actionButton;
        /// <summary>
        /// Null until the first ApplySnapshot; RebuildBody shows no rows while it is null.
        /// </summary>
        private JobChangeSnapshot? _view;
        private int _selectedTier;

        /// <summary>Tier tabs on top, the jobs of the tier below (RebuildBody), close at the bottom.</summary>
        public JobNpcWindow()
        {
            Text = "직업 소개소";
            _tabStrip = new FlowPanel();
            ((Control2)_tabStrip).SetPadding(ScalePoint(17, 8));
            ((Control2)_tabStrip).SetMargin(ScaleSize(BASE_W, 32));
            for (int t = 1; t <= 3; t++)
            {
                // For-loop variables are shared across iterations, so without this copy every
                // lambda would see the final value and call SelectTier(4).
                int tier = t;
                _tabButtons[t - 1] = Tier(string.Format("{0}차직업", t), 0, 0, 80, 28, System.Drawing.Color.FromArgb(50, 50, 50), () => SelectTier(tier));
                _tabStrip.Controls.Add(_tabButtons[t - 1]);
            }
            _actionButton = Tier("닫기", 17, WIN_H - 40, BASE_W, 30, System.Drawing.Color.FromArgb(70, 70, 70), () => { CloseWindow(); ClassicWindowHost.EnqueueUiAction((MainGame game) => game.ClearCraftPending()); });
            Controls.Add(_tabStrip);
            Controls.Add(_actionButton);
            SetMargin(System.Drawing.Color.FromArgb(37, 37, 37));
            // Runs before any snapshot arrives, while _selectedTier is still 0, so all three tabs
            // start unhighlighted.
            LayoutTabs();
            SetClientSize(ScaleValue(WIN_W), ScaleValue(WIN_H));
        }

        /// <summary>
        /// Builds a flat, non-selectable button at scaled position (x, y) with scaled size (w, h)
        /// whose click runs onClick.
        /// </summary>
        private ImageButton Tier(string name, int x, int y, int w, int h, System.Drawing.Color bg, Action onClick)
        {
            var b = new ImageButton { Text = name };
            b.SetPadding(ScalePoint(x, y));
            b.SetMargin(ScaleSize(w, h));
            b.SetPhase(Phase.Init);
            b.SetPadding(System.Drawing.Color.White);
            b.SetMargin(bg);
            b.SetButtonEnable(false);
            b.SetMargin(Cursors.PointingHand());
            b.SetCanSelect(false);
            b.Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Bold, 129);
            b.Accent().SetBorderSize(0);
            b.SetMargin(new EventHandler((_, _) => onClick()));
            return b;
        }

        private static PixelBitmap ToSprite(ImageSource source)
        {
            var bitmap = new PixelBitmap(source.GetWidth(), source.GetHeight(), Palette.Primary);
            BitmapLockData data = bitmap.LockPixels(new System.Drawing.Rectangle(0, 0, source.GetWidth(), source.GetHeight()), Quality.Medium, Palette.Primary);
            try
            {
                // Four bytes per pixel, and source rows are read as tightly packed. Each row is
                // written at the bitmap's stride, which may be wider; a width of 73 gives 292
                // bytes per row.
                int rowBytes = source.GetWidth() * 4;
                for (int row = 0; row < source.GetHeight(); row++)
                    Marshal.Copy(source.GetPixels(), row * rowBytes, data.Scan0() + row * data.Stride(), rowBytes);
            }
            finally
            {
                // In finally, so the bitmap is unlocked even if a copy throws.
                bitmap.Unlock(data);
            }
            return bitmap;
        }

        public void ApplySnapshot(JobChangeSnapshot s)
        {
            // Only keys not yet cached are converted, so a later snapshot cannot replace a sprite
            // that is already cached.
            foreach (var kv in s.NewImages)
                if (!_images.ContainsKey(kv.Key))
                    _images[kv.Key] = kv.Value is null ? null : ToSprite(kv.Value);
            _view = s;
            // Out-of-range tiers are pulled into the tab range: 0 becomes 1 and 5 becomes 3.
            _selectedTier = Math.Clamp(s.Tier, 1, 3);
            LayoutTabs();
            RebuildBody();
        }

        private readonly List<Control2> _rows = new();

        /// <summary>One row per job of the selected tier: icon, title, description; a job not yet owned changes on click, after the same warning the HUD shows.</summary>
        private void RebuildBody()
        {
            // The previous rows are removed and disposed so that rebuilding does not leak or stack
            // controls.
            foreach (var row in _rows) { Controls.Remove(row); row.Dispose(); }
            _rows.Clear();
            if (_view is null) return;
            // Rows start below the tab strip and advance by BASE_H + 6 = 91, so they sit at 44,
            // 135 and 226.
            int y = 44;
            foreach (var intro in _view.Intros)
            {
                if (intro.Tier != _selectedTier) continue;
                var row = new BorderedPanel();
                ((Control2)row).SetPadding(ScalePoint(17, y));
                row.SetMargin(ScaleSize(BASE_W, BASE_H));
                row.SetMargin(System.Drawing.Color.FromArgb(45, 45, 45));
                var icon = new App.Scrolling.PictureBox();
                icon.SetPadding(ScalePoint(6, 6));
                icon.SetMargin(ScaleSize(73, 73));
                icon.SetMargin(SizeMode.Zoom);
                // The key is derived from the id; Id 3 gives "j0022:14". A missing key leaves the
                // icon empty.
                if (_images.TryGetValue($"j0022:{intro.Id * 2 + 8}", out var image)) icon.SetMargin((FontSource?)image);
                var title = new App.Scrolling.Label { Text = intro.Title };
                title.SetPadding(intro.TitleColor);
                title.SetPadding(ScalePoint(88, 6));
                title.SetMargin(ScaleSize(370, 20));
                var desc = new App.Scrolling.Label { Text = intro.Desc };
                desc.SetPadding(System.Drawing.Color.FromArgb(200, 200, 200));
                desc.SetPadding(ScalePoint(88, 28));
                desc.SetMargin(ScaleSize(370, 52));
                row.Controls.Add(icon);
                row.Controls.Add(title);
                row.Controls.Add(desc);
                // Owned jobs get no handler. For other jobs the handler goes on the row and on
                // each child, so a click anywhere on the row triggers it.
                if (!_view.Owned.Contains(intro.Id))
                {
                    int id = intro.Id;
                    EventHandler change = (_, _) => ChangeJob(id);
                    foreach (Control2 c in new Control2[] { row, icon, title, desc }) { c.SetMargin(change); c.SetMargin(Cursors.PointingHand()); }
                }
                Controls.Add(row);
                _rows.Add(row);
                y += BASE_H + 6;
            }
        }

        private void ChangeJob(int id)
        {
            var lost = new List<string>();
            // Collects the non-master jobs other than the target. With NonMaster {(1,A),(2,B)} and
            // id 2, lost is [A].
            foreach (var job in _view!.NonMaster) if (job.Id != id) lost.Add(job.Name);
            // The dialog appears only when something would be lost; otherwise the change goes
            // ahead directly. It returns unless the result equals ItemState.Saved.
            if (lost.Count > 0 && ControlCapture.CaptureControl(this, "마스터 레벨이 아닌 직업은 사라집니다.\n사라지는 직업: " + string.Join(", ", lost) + "\n정말 변경하시겠습니까?", Text, ViewKind.YesNo, ViewAlignment.Question, ViewSize.Second) != ItemState.Saved) return;
            // The change is queued to run against the game session rather than called from the
            // form.
            ClassicWindowHost.EnqueueUiAction((MainGame game) => game.WithSession(s => s.ChangeJob(id)));
        }

        private void SelectTier(int tier)
        {
            // Clicking the tab that is already selected does nothing: no rebuild and no costume
            // request.
            if (_selectedTier == tier) return;
            _selectedTier = tier;
            LayoutTabs();
            RebuildBody();
            ClassicWindowHost.EnqueueUiAction(game => game.SetCostume(tier));
        }

        private void LayoutTabs()
        {
            // The selected tab is drawn a lighter gray than the others.
            for (int t = 1; t <= 3; t++)
                _tabButtons[t - 1].SetMargin(
                    _selectedTier == t ? System.Drawing.Color.FromArgb(80, 80, 80)
                                               : System.Drawing.Color.FromArgb(50, 50, 50));
        }

        private void CloseWindow()
        {
            // The window is hidden, not disposed, so the instance and its sprite cache stay alive
            // for reuse.
            Hide();
        }
    }
}
