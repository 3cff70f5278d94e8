/*
 * Shows the owned jobs from a JobSnapshot as a strip of icons and details the picked job in an
 * upper panel. Clicks, drags and button presses become actions queued to MainGame through
 * ClassicWindowHost.EnqueueUiAction. LoadSnapshot replaces levels, defaultLevel and levelOrder and
 * caches any new icons, then L refreshes the labels and repaints the strip. The nested LevelStrip
 * reads the panel's private state directly. GetOrder merges levelOrder with the owned jobs, a
 * click calls SelectLevel, and a drag reorders a private copy that reaches SetLevelOrder only on
 * release.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Apartments.Models;
using App;
using App.Panels;
using App.Scrolling;
using Canvas;
using Controls;
using Launcher;
using FontStyle = App.FontStyle;
using GraphicsUnit = App.GraphicsUnit;

namespace Views;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class LevelSelectPanel: App.Panels.ClassicWindow
{
    private const int SpecialLevelId = 9;

    /// <summary>
    /// Indexed by a job's Level clamped to 1..4, so slot 0 is never read by L; slot 4 is also the
    /// header text when the pick is 9.
    /// </summary>
    private static readonly string[] LevelNames = new string[] { "", "초보", "평범", "최고", "마스터" };

    /// <summary>
    /// Keyed by image name and filled only by LoadSnapshot, never overwritten; a value may be null,
    /// so readers must check it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, PixelBitmap> iconCache;

    private System.Collections.Generic.List<Apartments.Models.JobRow> levels;

    /// <summary>
    /// Preferred strip order of job ids; it may hold duplicates or ids no longer owned, which
    /// GetOrder filters out.
    /// </summary>
    private System.Collections.Generic.List<int> levelOrder;

    /// <summary>
    /// Id taken from the snapshot's Current, used whenever selectedLevel is 0.
    /// </summary>
    private int defaultLevel;

    /// <summary>
    /// 0 means no pick, so defaultLevel applies. 9 is the entry that exists only while some owned
    /// job has Id 4 to 6. Any other value is an owned job id.
    /// </summary>
    private int selectedLevel;

    private bool snapshotFlagA;

    private bool snapshotFlagB;

    private readonly PictureBox iconPicture;

    private readonly App.Scrolling.Label headerLabel;

    private readonly App.Scrolling.Label detailLabel;

    private readonly App.Scrolling.Label levelLabel;

    private readonly App.Scrolling.Label statusLabel;

    private readonly App.Scrolling.Label footerLabel;

    private readonly BorderedPanel upperPanel;

    private readonly BorderedPanel lowerPanel;

    private readonly LevelStrip levelStrip;

    private readonly ImageButton leftButton;

    private readonly ImageButton middleButton;

    private readonly ImageButton rightButton;

    /// <summary>Upper panel: icon, name, grade and experience of the pick; lower panel: the draggable strip of owned jobs and the buttons.</summary>
    public LevelSelectPanel() {
        Text = "직업";
        iconCache = new System.Collections.Generic.Dictionary<string, PixelBitmap>();
        levels = new System.Collections.Generic.List<Apartments.Models.JobRow>();
        levelOrder = new System.Collections.Generic.List<int>();
        upperPanel = new BorderedPanel();
        ((Control2)upperPanel).SetPadding(new Point(Scale(8), Scale(8)));
        ((Control2)upperPanel).SetMargin(new Size(Scale(304), Scale(84)));
        ((Control2)upperPanel).SetMargin(Color.FromArgb(45, 45, 45));
        iconPicture = new PictureBox();
        iconPicture.SetPadding(new Point(Scale(8), Scale(8)));
        iconPicture.SetMargin(new Size(Scale(68), Scale(68)));
        iconPicture.SetMargin(SizeMode.Zoom);
        headerLabel = new App.Scrolling.Label();
        levelLabel = new App.Scrolling.Label();
        detailLabel = new App.Scrolling.Label();
        statusLabel = new App.Scrolling.Label();
        footerLabel = new App.Scrolling.Label { Text = "" };
        // Labels stack 24 units apart before scaling: y = 8, 32 and 56 for header, level and
        // detail.
        int row = 8;
        foreach (App.Scrolling.Label label in new[] { headerLabel, levelLabel, detailLabel })
        {
            label.SetPadding(new Point(Scale(84), Scale(row)));
            label.SetMargin(new Size(Scale(212), Scale(20)));
            label.SetPadding(Color.White);
            ((Control2)upperPanel).Controls.Add(label);
            row += 24;
        }
        ((Control2)upperPanel).Controls.Add(iconPicture);
        lowerPanel = new BorderedPanel();
        ((Control2)lowerPanel).SetPadding(new Point(Scale(8), Scale(98)));
        ((Control2)lowerPanel).SetMargin(new Size(Scale(304), Scale(104)));
        ((Control2)lowerPanel).SetMargin(Color.FromArgb(45, 45, 45));
        levelStrip = new LevelStrip(this);
        levelStrip.SetPadding(new Point(Scale(8), Scale(8)));
        levelStrip.SetMargin(new Size(Scale(288), Scale(34)));
        footerLabel.SetPadding(new Point(Scale(8), Scale(46)));
        footerLabel.SetMargin(new Size(Scale(288), Scale(18)));
        footerLabel.SetPadding(Color.FromArgb(160, 168, 180));
        statusLabel.SetPadding(new Point(Scale(8), Scale(66)));
        statusLabel.SetMargin(new Size(Scale(288), Scale(18)));
        statusLabel.SetPadding(Color.FromArgb(160, 168, 180));
        ((Control2)lowerPanel).Controls.Add(levelStrip);
        ((Control2)lowerPanel).Controls.Add(footerLabel);
        ((Control2)lowerPanel).Controls.Add(statusLabel);
        // Three 98-wide buttons at x 8, 111 and 214 leave 5-unit gaps inside the 320-wide client
        // area set below.
        leftButton = CreateButton("사용", Scale(8), Scale(210), Scale(98), ConfirmLevel);
        middleButton = CreateButton("직업 소개소", Scale(111), Scale(210), Scale(98), () => ClassicWindowHost.EnqueueUiAction(delegate (MainGame listener) { listener.LeaveScene(); }));
        rightButton = CreateButton("닫기", Scale(214), Scale(210), Scale(98), HidePanel);
        foreach (Control2 control in new Control2[] { upperPanel, lowerPanel, leftButton, middleButton, rightButton })
        {
            Controls.Add(control);
        }
        SetMargin(Color.FromArgb(37, 37, 37));
        SetClientSize(Scale(320), Scale(244));
    }

    protected override bool AllowsSelection() {
        return true;
    }

    private int Scale(int value) {
        return base.SetMargin(value);
    }

    private ImageButton CreateButton(string text, int x, int y, int width,
                  Action onClick) {
        ImageButton button;
        button = new ImageButton();
        button.Text = text;
        button.SetPadding(new Point(x, y));
        button.SetMargin(new Size(width, Scale(26)));
        button.SetFlatStyle(Phase.Init);
        button.SetPadding(Color.White);
        button.SetMargin(Color.FromArgb(70, 70, 70));
        button.B(false);
        button.SetMargin(Cursors.PointingHand());
        button.SetCanSelect(false);
        button.Font = new FontSpec("맑은 고딕",
                          9f, GraphicsUnit.a, FontStyle.b, 129);
        button.Accent().SetBorderSize(0);
        // onClick is captured and called with no arguments, so callers pass plain Actions such as
        // ConfirmLevel or HidePanel.
        button.SetMargin(delegate(object sender, EventArgs e)
        {
            onClick();
        });
        return button;
    }

    public void LoadSnapshot(Apartments.Models.JobSnapshot snapshot) {
        // Only names not yet cached are added, so an image keeps its first bitmap for the life of
        // the panel. A null source is stored as null rather than skipped, so it is not converted
        // again.
        foreach (KeyValuePair<string, ImageSource> entry in snapshot.NewImages)
        {
            if (!iconCache.ContainsKey(entry.Key))
            {
                iconCache[entry.Key] =
                    entry.Value == null ? null : CreateBitmap(entry.Value);
            }
        }

        levels = snapshot.Owned;
        defaultLevel = snapshot.Current;
        snapshotFlagA = snapshot.HasState;
        snapshotFlagB = snapshot.MyStallOpen;
        // During a drag the strip works on its own copy, and release replaces levelOrder through
        // SetLevelOrder, so a snapshot order arriving mid-drag is not applied.
        if (!levelStrip.IsDragging())
        {
            levelOrder = snapshot.Order;
        }

        // Drops a pick that no longer exists: 9 survives only while HasSpecialLevels is true, and
        // any other id only while a job with that id is owned. Example: picked 5, new snapshot
        // owns only 1 and 2, so selectedLevel becomes 0 and defaultLevel takes over.
        if (selectedLevel == 0 || (selectedLevel == 9 ? !HasSpecialLevels() : !levels.Exists(IsSelectedLevel)))
        {
            selectedLevel = 0;
        }

        // Runs after every field is set, since L reads levels, defaultLevel and selectedLevel.
        L();
    }

    private static PixelBitmap CreateBitmap(ImageSource source) {
        PixelBitmap bitmap;
        bitmap = new PixelBitmap(source.GetWidth(), source.GetHeight(), Palette.Primary);
        BitmapLockData data;
        data = bitmap.LockPixels(new Rectangle(0, 0, source.GetWidth(), source.GetHeight()),
                 Quality.Medium, Palette.Primary);
        try
        {
            int stride;
            // Source rows are packed at 4 bytes per pixel, but the locked bitmap's stride may
            // differ, so each row is copied to its own scan line. Example: width 68 gives 272
            // source bytes per row.
            stride = source.GetWidth() * 0x4;
            for (int row = 0; row < source.GetHeight(); row++)
            {
                Marshal.Copy(source.GetPixels(), row * stride, data.GetScan0() + row * data.GetStride(),
                                 stride);
            }
        }
        finally
        {
            // Unlock runs in finally so the bitmap is released even if a copy throws.
            bitmap.Unlock(data);
        }

        return bitmap;
    }

    /// <summary>
    /// True when any owned job has Id 4, 5 or 6; this alone decides whether entry 9 appears in the
    /// strip and stays selectable.
    /// </summary>
    private bool HasSpecialLevels() {
        return levels.Exists(delegate(Apartments.Models.JobRow level)
                                  {
                                      int num = level.Id;
                                      bool result;
                                      if (num >= 4 && num <= 6)
                                      {
                                          result = true;
                                      }
                                      else
                                      {
                                          result = false;
                                      }

                                      return result;
                                  });
    }

    /// <summary>
    /// Null for pick 9. Otherwise it returns the job matching the pick, or defaultLevel when the
    /// pick is 0. If that id is not owned it falls back to the first owned job, and returns null
    /// when none are owned.
    /// </summary>
    private Apartments.Models.JobRow CurrentLevel {
        get {
            if (selectedLevel == 9)
            {
                return null;
            }

            int num;
            num = (selectedLevel != 0 ? selectedLevel : defaultLevel);
            foreach (Apartments.Models.JobRow level in levels)
            {
                if (level.Id == num)
                {
                    return level;
                }
            }

            return levels.Count <= 0 ? null : levels[0];
        }
    }

    /// <summary>Shows the current pick: name, grade (LevelNames by Level), experience and the c0007 icon, and repaints the strip.</summary>
    private void L() {
        Apartments.Models.JobRow level = CurrentLevel;
        // For pick 9 CurrentLevel is null, so only the header gets text and the other labels are
        // cleared.
        headerLabel.Text = selectedLevel == 9 ? LevelNames[4] : level?.Name ?? "";
        levelLabel.Text = level == null ? "" : LevelNames[Math.Clamp(level.Level, 1, 4)];
        // Example: Exp 12345 and Next 20000 show as 12,345 / 20,000.
        detailLabel.Text = level == null ? "" : $"{level.Exp:#,##0} / {level.Next:#,##0}";
        PixelBitmap icon = null;
        // Icon index is Id - 1 plus 7 per clamped grade step: Id 2 at Level 3 gives 1 + 14 = 15,
        // so the key is c0007:15. A missing key leaves icon null, and it is still passed on.
        if (level != null) iconCache.TryGetValue($"c0007:{level.Id - 1 + (Math.Clamp(level.Level, 1, 4) - 1) * 7}", out icon);
        iconPicture.SetMargin((FontSource)icon);
        // The strip's frame follows the pick, so the strip repaints too.
        levelStrip.Invalidate();
    }

    private void SelectLevel(int level) {
        // The pick is stored locally before SelectSlot is queued, so L shows it at once instead of
        // waiting for the next snapshot.
        selectedLevel = level;
        ClassicWindowHost.EnqueueUiAction(delegate(MainGame listener)
        {
            listener.SelectSlot(level);
        });
        L();
    }

    private void ConfirmLevel() {
        int level;
        // Pick 9 is sent as is. Otherwise the resolved job's id is used, which covers the default
        // when nothing is picked; 0 means no jobs are owned.
        level = (selectedLevel != 9 ? (CurrentLevel?.Id ?? 0) : 9);
        if (level == 0)
        {
            return;
        }

        ClassicWindowHost.EnqueueUiAction(delegate(MainGame listener)
        {
            listener.EnterScene(level);
        });
        bool flag;
        int num;
        num = level;
        // Only ids 1 to 3 close the panel after EnterScene is queued; any other id, including 9,
        // leaves it open.
        if (num >= 1 && num <= 3)
        {
            flag = true;
        }
        else
        {
            flag = false;
        }

        if (flag)
        {
            Hide();
        }
    }

    private void SetLevelOrder(System.Collections.Generic.List<int> order) {
        // Stored at once so the next paint uses it. GetMaxLayer gets its own copy, so the queued
        // action sees this order even if the stored list changes before the action runs.
        levelOrder = order;
        System.Collections.Generic.List<int> copy = new System.Collections.Generic.List<int>(order);
        ClassicWindowHost.EnqueueUiAction(delegate(MainGame listener)
        {
            listener.GetMaxLayer(copy);
        });
    }

    private void HidePanel() {
        Hide();
    }

    private bool IsSelectedLevel(Apartments.Models.JobRow level) {
        // Predicate for levels.Exists in LoadSnapshot.
        return level.Id == selectedLevel;
    }

    /// <summary>
    /// Slot i sits at x = i * ItemSpacing - scrollOffset as an ItemSize square. pressedLevel is set
    /// on press, while draggedLevel is set only after the pointer passes the icon-size threshold. A
    /// nonzero draggedLevel means dragOrder holds the live order.
    /// </summary>
    private sealed class LevelStrip: Control2 {
        private readonly LevelSelectPanel owner;

        /// <summary>
        /// Leftward shift in pixels, kept within 0..GetMaxScroll.
        /// </summary>
        private int scrollOffset;

        /// <summary>
        /// Id under the pointer at press, or 0 if none.
        /// </summary>
        private int pressedLevel;

        private Point pressPoint;

        /// <summary>
        /// Id being dragged, or 0 when no drag is running.
        /// </summary>
        private int draggedLevel;

        private int dragX;

        /// <summary>
        /// Working copy during a drag and null otherwise, which makes GetOrder rebuild from the
        /// owner.
        /// </summary>
        private System.Collections.Generic.List<int> dragOrder;

        public bool IsDragging() {
            return draggedLevel != 0;
        }

        public LevelStrip(LevelSelectPanel panel) {
            owner = panel;
            SetStyle(ControlStyles.a | ControlStyles.b | ControlStyles.f | ControlStyles.h, true);
            SetMargin(Color.FromArgb(0x25, 0x25, 0x25));
        }

        private System.Collections.Generic.List<int> GetOrder() {
            if (dragOrder != null)
            {
                return dragOrder;
            }

            System.Collections.Generic.List<int> order;
            order = new System.Collections.Generic.List<int>();
            // Example: levelOrder [3, 3, 9, 7] with owned ids 1, 3 and 5 keeps 3 and skips its
            // duplicate. It keeps 9 because 5 is in 4..6 and drops 7, then the later loop appends
            // 1 and 5, giving [3, 9, 1, 5].
            foreach (int level in owner.levelOrder)
            {
                if (order.Contains(level))
                {
                    continue;
                }

                if (level == 9
                        ? owner.HasSpecialLevels()
                        : owner.levels.Exists(item => item.Id == level))
                {
                    order.Add(level);
                }
            }

            foreach (Apartments.Models.JobRow item in owner.levels)
            {
                if (!order.Contains(item.Id))
                {
                    order.Add(item.Id);
                }
            }

            // Entry 9 appears whenever HasSpecialLevels holds, even if levelOrder never listed it.
            if (owner.HasSpecialLevels() && !order.Contains(9))
            {
                order.Add(9);
            }

            return order;
        }

        private int GetMaxScroll(int count) {
            // Content ends at the last slot's right edge, count * spacing minus the trailing gap.
            // Example if Scale returns its input and width is 288: 10 items give 400 - 6 - 288 =
            // 106, and 7 items fall below the width, giving 0.
            return Math.Max(0, count * this.ItemSpacing() -
                                   (this.ItemSpacing() - this.ItemSize()) -
                                   GetWidth());
        }

        private int ItemSpacing() {
            return owner.Scale(40);
        }

        private int ItemSize() {
            return owner.Scale(34);
        }

        protected override void OnPreviewKeyDown(MouseArgs e) {
            base.OnPreviewKeyDown(e);
            // Each call moves one slot against the sign of e.C(), clamped so the strip never
            // scrolls before the first item or past the last.
            scrollOffset =
                Math.Clamp(
                    scrollOffset - Math.Sign(e.C()) * this.ItemSpacing(), 0,
                    GetMaxScroll(GetOrder().Count));
            Invalidate();
        }

        private int LevelAt(Point point) {
            System.Collections.Generic.List<int> order;
            order = GetOrder();
            for (int index = 0; index < order.Count; index++)
            {
                // Points in the gap between slots, or past the last one, match nothing and yield
                // 0.
                if (new Rectangle(index * this.ItemSpacing() - scrollOffset, 0,
                            this.ItemSize(), this.ItemSize()).Contains(point))
                {
                    return order[index];
                }
            }

            return 0;
        }

        protected override void SetMargin(MouseArgs e) {
            base.SetMargin(e);
            // Only an exact Antialias button value starts a press; other buttons leave
            // pressedLevel as it was.
            if (e.Button != RenderOptions.Antialias)
            {
                return;
            }

            pressedLevel = LevelAt(e.c());
            pressPoint = e.c();
            // Capture is taken only when a slot was hit; OnInvalidated treats a lost capture
            // during a drag as cancelling it.
            if (pressedLevel != 0)
            {
                SetCapture(true);
            }
        }

        protected override void OnKeyPress(MouseArgs e) {
            base.OnKeyPress(e);
            // Moves count only after a press on a slot and while e.Button still has the Antialias
            // flag.
            if (pressedLevel == 0 || (e.Button & RenderOptions.Antialias) == 0)
            {
                return;
            }

            if (draggedLevel == 0)
            {
                Size size;
                size = Metrics.IconSize();
                // Movement smaller than Metrics.IconSize on both axes is still treated as a click.
                if (Math.Abs(e.B() - pressPoint.X) < size.Width &&
                    Math.Abs(e.b() - pressPoint.Y) < size.Height)
                {
                    return;
                }

                dragOrder = new System.Collections.Generic.List<int>(
                          GetOrder());
                // With fewer than two items there is nothing to reorder, so no drag starts and the
                // release takes the click path.
                if (dragOrder.Count < 2)
                {
                    dragOrder = null;
                    return;
                }

                draggedLevel = pressedLevel;
                SetMargin(Cursors.ResizeLeftRight());
            }

            System.Collections.Generic.List<int> order;
            order = dragOrder;
            int num;
            num = this.ItemSize() / 2;
            // Within half an item of either edge the strip auto-scrolls a quarter spacing per
            // move, bounded by 0 and GetMaxScroll.
            if (e.B() < num)
            {
                scrollOffset = Math.Max(0, scrollOffset - this.ItemSpacing() / 4);
            }
            else if (e.B() >
                     GetWidth() - num)
            {
                scrollOffset =
                    Math.Min(GetMaxScroll(order.Count),
                                 scrollOffset +
                                 this.ItemSpacing() / 4);
            }

            dragX = e.B();
            int num2;
            num2 = order.IndexOf(draggedLevel);
            int num3;
            // Target slot from the pointer in content coordinates. Example if Scale returns its
            // input: x 130 with scrollOffset 40 gives 170 / 40 = 4.
            num3 = Math.Clamp(
                       (e.B() + scrollOffset) / this.ItemSpacing(), 0,
                       order.Count - 1);
            // Removing the dragged id and reinserting it at the target shifts the items between by
            // one slot. The owner's levelOrder is untouched until release.
            if (num2 >= 0 && num3 != num2)
            {
                order.RemoveAt(num2);
                order.Insert(num3, draggedLevel);
            }

            Invalidate();
        }

        protected override void SetPadding(MouseArgs e) {
            base.SetPadding(e);
            if (e.Button != RenderOptions.Antialias)
            {
                return;
            }

            int num;
            num = pressedLevel;
            pressedLevel = 0;
            // A finished drag commits dragOrder through SetLevelOrder. The fields are cleared
            // first, so the repaint makes GetOrder use the owner's new levelOrder.
            if (draggedLevel != 0)
            {
                System.Collections.Generic.List<int> order;
                order = dragOrder;
                draggedLevel = 0;
                dragOrder = null;
                SetMargin(Cursors.Arrow());
                SetCapture(false);
                owner.SetLevelOrder(order);
                Invalidate();
            }
            else
            {
                SetCapture(false);
                // A click selects only when it is released over the same slot it was pressed on.
                if (num != 0 && LevelAt(e.c()) == num)
                {
                    owner.SelectLevel(num);
                }
            }
        }

        /// <summary>Each job's icon at its slot; the pick (or the default) is framed.</summary>
        protected override void SetMargin(PaintArgs e) {
            base.SetMargin(e);
            System.Collections.Generic.List<int> order = GetOrder();
            // Same fallback as CurrentLevel, so the default is framed when nothing is picked.
            int current = owner.selectedLevel != 0 ? owner.selectedLevel : owner.defaultLevel;
            for (int index = 0; index < order.Count; index++)
            {
                Rectangle cell = new Rectangle(index * this.ItemSpacing() - scrollOffset, 0, this.ItemSize(), this.ItemSize());
                Apartments.Models.JobRow level = owner.levels.Find(item => item.Id == order[index]);
                // GetOrder admits only owned ids and 9, so only entry 9 takes the fixed icon name;
                // owned jobs use the same c0007 index as L.
                string key = level == null ? "j0022:24" : $"c0007:{level.Id - 1 + (Math.Clamp(level.Level, 1, 4) - 1) * 7}";
                if (owner.iconCache.TryGetValue(key, out PixelBitmap icon) && icon != null)
                    e.A().DrawImage(icon, cell);
                if (order[index] == current)
                    using (App.Pen pen = new App.Pen(Color.FromArgb(76, 175, 80), 2f))
                        e.A().DrawRectangle(pen, cell);
            }
        }

        protected override void OnInvalidated(EventArgs e) {
            base.OnInvalidated(e);
            // If capture is lost mid-drag, the drag is abandoned and dragOrder is discarded, so
            // the strip returns to the owner's order. The inner Invalidate cannot repeat this,
            // since draggedLevel is already 0 when it fires.
            if (!HasCapture() && draggedLevel != 0)
            {
                draggedLevel = 0;
                dragOrder = null;
                pressedLevel = 0;
                SetMargin(Cursors.Arrow());
                Invalidate();
            }
        }
    }
}
