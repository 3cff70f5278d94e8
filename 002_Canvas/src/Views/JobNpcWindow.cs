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
        private const int WIN_W = 500, WIN_H = 366;
        private const int BASE_W = 466, BASE_H = 85;
        private readonly Dictionary<string, PixelBitmap?> _images = new();
        private readonly ImageButton[] _tabButtons = new ImageButton[3];
        private readonly FlowPanel _tabStrip;
        private readonly ImageButton _actionButton;
        private JobChangeSnapshot? _view;
        private int _selectedTier;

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
                // Rows are copied one at a time because Stride can exceed Width * 4. At width 100
                // each row is 400 bytes, written at Scan0 + row * Stride.
                int rowBytes = source.GetWidth() * 4;
                for (int row = 0; row < source.GetHeight(); row++)
                    Marshal.Copy(source.GetPixels(), row * rowBytes, data.Scan0() + row * data.Stride(), rowBytes);
            }
            finally
            {
                // Unlocking in finally means a failed copy still leaves the bitmap unlocked.
                bitmap.Unlock(data);
            }
            return bitmap;
        }

        public void ApplySnapshot(JobChangeSnapshot s)
        {
            // The first image cached for a key is kept. A null value is cached too, so that key
            // stays null in later snapshots.
            foreach (var kv in s.NewImages)
                if (!_images.ContainsKey(kv.Key))
                    _images[kv.Key] = kv.Value is null ? null : ToSprite(kv.Value);
            _view = s;
            // An out-of-range tier becomes the nearest tab, so 0 becomes 1 and 5 becomes 3.
            _selectedTier = Math.Clamp(s.Tier, 1, 3);
            LayoutTabs();
            RebuildBody();
        }

        private void SelectTier(int tier)
        {
            // Picking the tab already shown does nothing and sends no costume change.
            if (_selectedTier == tier) return;
            _selectedTier = tier;
            LayoutTabs();
            RebuildBody();
            // ApplySnapshot never calls this, so only a tab change made here reaches the game.
            ClassicWindowHost.EnqueueUiAction(game => game.SetCostume(tier));
        }

        private void LayoutTabs()
        {
            // Tab index is tier minus 1, and only the selected tab gets the lighter grey.
            for (int t = 1; t <= 3; t++)
                _tabButtons[t - 1].SetMargin(
                    _selectedTier == t ? System.Drawing.Color.FromArgb(80, 80, 80)
                                               : System.Drawing.Color.FromArgb(50, 50, 50));
        }

        private void CloseWindow()
        {
            Hide();
        }
    }
}
