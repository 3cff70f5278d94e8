/*
 * Builds a dockable panel that shows the jobs from a snapshot and lets the user pick one.
 * ApplyState merges each snapshot into the panel: it converts new icon pixels into cached bitmaps,
 * copies the job fields, and resets the selected tab if that tab is no longer valid. The nested
 * ReorderStrip draws tab ids in a row that scrolls sideways. A click in the strip goes to
 * SelectTab, and a finished drag goes to SaveOrder. Every request the panel sends to the game is a
 * delegate passed to p.A, not a direct call.
 */
using App.Layout;
using Client;
using Bitmap = Imaging.Bitmap;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class PresetPanel : ResizableWindow {
	/// <summary>
	/// Tab 9 is a combined tab shown when any job with id 4 to 6 is owned; elsewhere the code
	/// compares against the literal 9.
	/// </summary>
	private const int HighTierTab = 9;

	/// <summary>
	/// Filled only for keys not seen before, so an existing bitmap is never replaced; a null entry
	/// still marks its key as seen.
	/// </summary>
	private readonly Dictionary<string, Bitmap> iconCache;

	private List<JobRow> jobs;

	/// <summary>
	/// Preferred tab order; it may still hold ids that are no longer owned, and GetOrder filters
	/// those out.
	/// </summary>
	private List<int> jobOrder;

	private int currentJobId;

	/// <summary>
	/// 0 means follow currentJobId, 9 is the combined tab, and any other value is a job id.
	/// </summary>
	private int selectedTab;

	private bool hasState;

	private bool stallOpen;

	private readonly ImageView jobImage;

	private readonly TextLabel nameLabel;

	private readonly TextLabel levelLabel;

	private readonly TextLabel expLabel;

	private readonly TextLabel tierLabel;

	private readonly TextLabel statusLabel;

	private readonly CheckControl firstCheck;

	private readonly CheckControl secondCheck;

	private readonly ReorderStrip reorderStrip;

	private readonly ActionButton firstButton;

	private readonly ActionButton secondButton;

	private readonly ActionButton thirdButton;

	protected override bool CanDock()
	{
		return true;
	}

	private int Scale(int value)
	{
		return base.ScaleValue(value);
	}

	private ActionButton CreateButton(string text, int x, int y, int width, Action onClick)
	{
		ActionButton button = new ActionButton();
		button.D = text;
		button.a(new System.Drawing.Point(x, y));
		button.A(new System.Drawing.Size(width, Scale(26)));
		button.SetStyle(ImageSet.A);
		button.a(System.Drawing.Color.White);
		button.A(System.Drawing.Color.FromArgb(70, 70, 70));
		button.SetShowFrame(false);
		button.A(Theme.B());
		button.B(false);
		button.c = new Font("맑은 고딕", 9f, App.Layout.U.a, ImageAttributes.b, 129);
		button.GetBorderSettings().A(0);
		button.A(delegate
		{
			onClick();
		});
		return button;
	}

	/// <summary>
	/// Icons are added, never refreshed: a key that is already cached keeps its first bitmap even
	/// if a later snapshot has new pixels for it.
	/// </summary>
	public void ApplyState(JobSnapshot state)
	{
		foreach (KeyValuePair<string, IconPixels> item in state.NewImages)
		{
			if (!iconCache.ContainsKey(item.Key))
			{
				iconCache[item.Key] = ((item.Value == null) ? null : CreateBitmap(item.Value));
			}
		}
		jobs = state.GetOwnedJobs();
		currentJobId = state.GetCurrent();
		hasState = state.GetHasState();
		stallOpen = state.GetStallOpen();
		// During a drag the incoming order is ignored, so jobOrder keeps the user's order until
		// SaveOrder stores the dropped one.
		if (!reorderStrip.HasScroll())
		{
			jobOrder = state.GetJobOrder();
		}
		// Falls back to 0 when tab 9 has no job 4 to 6, or when no owned job has the tab's id. For
		// example, a selected tab of 5 after job 5 disappears becomes 0.
		if (selectedTab == 0 || ((selectedTab == 9) ? (!HasHighTierJob()) : (!jobs.Exists(IsSelectedJob))))
		{
			selectedTab = 0;
		}
		this.L();
	}

	/// <summary>
	/// The source is read as tightly packed 4-byte pixels, and each row is written at data.Mode
	/// steps. For example, width 10 gives a stride of 40, so source row 3 starts at byte 120. The
	/// finally block passes data back to bitmap.A even if a copy throws.
	/// </summary>
	private static Bitmap CreateBitmap(IconPixels pixels)
	{
		Bitmap bitmap = new Bitmap(pixels.GetWidth(), pixels.GetHeight(), Client.d.A);
		FilterOptions data = bitmap.A(new System.Drawing.Rectangle(0, 0, pixels.GetWidth(), pixels.GetHeight()), Client.E.a, Client.d.A);
		try
		{
			int stride = pixels.GetWidth() * 4;
			for (int i = 0; i < pixels.GetHeight(); i++)
			{
				Marshal.Copy(pixels.GetBgra(), i * stride, data.Handle + i * data.Mode, stride);
			}
		}
		finally
		{
			bitmap.A(data);
		}
		return bitmap;
	}

	private bool HasHighTierJob()
	{
		return jobs.Exists((JobRow job) => job.GetJobId() >= 4 && job.GetJobId() <= 6);
	}

	/// <summary>
	/// Returns null for tab 9 or when there are no jobs; if no job matches the id, it falls back to
	/// the first job.
	/// </summary>
	private JobRow SelectedJob
	{
		get
		{
			if (selectedTab == 9)
			{
				return null;
			}
			int jobId = ((selectedTab != 0) ? selectedTab : currentJobId);
			foreach (JobRow item in jobs)
			{
				if (item.GetJobId() == jobId)
				{
					return item;
				}
			}
			if (jobs.Count <= 0)
			{
				return null;
			}
			return jobs[0];
		}
	}

	private void SelectTab(int tab)
	{
		selectedTab = tab;
		p.A(delegate(MainGame game)
		{
			game.SetActiveTab(tab);
		});
		this.L();
	}

	private void EnterSelectedMode()
	{
		// Mode is 9 for the combined tab, otherwise the selected job's id; 0 means nothing is
		// sent. After posting, only modes 1, 2 and 3 also call aR.
		int mode = ((selectedTab == 9) ? 9 : ((SelectedJob != null) ? SelectedJob.GetJobId() : 0));
		if (mode != 0)
		{
			p.A(delegate(MainGame game)
			{
				game.EnterMode(mode);
			});
			if (mode == 1 || mode == 2 || mode == 3)
			{
				aR();
			}
		}
	}

	private void SaveOrder(List<int> order)
	{
		jobOrder = order;
		// The copy makes sure that later changes to order do not change the list the deferred
		// delegate hands to the game.
		List<int> copy = new List<int>(order);
		p.A(delegate(MainGame game)
		{
			game.A(copy);
		});
	}

	/// <summary>
	/// Index 0 is empty; indexes 1 to 5 hold the named tiers.
	/// </summary>
	private static readonly string[] TierNames = new string[6] { "", "초보", "평범", "최고", "마스터", "마에스트로" };

	private void RequestClose()
	{
		aR();
	}

	private bool IsSelectedJob(JobRow job)
	{
		return job.GetJobId() == selectedTab;
	}

	/// <summary>
	/// Horizontal strip of tab icons: the wheel scrolls it, a click selects a tab, and a drag past
	/// a threshold reorders tabs in a working copy that is saved on release.
	/// </summary>
	private sealed class ReorderStrip : ControlBase
	{
		private readonly PresetPanel owner;

		private int scrollOffset;

		private int pressedId;

		private System.Drawing.Point pressPoint;

		/// <summary>
		/// Set only once a drag passes the movement threshold; HasScroll reports whether it is
		/// nonzero.
		/// </summary>
		private int draggedId;

		private int dragX;

		private List<int> dragOrder;

		public bool HasScroll()
		{
			return draggedId != 0;
		}

		public ReorderStrip(PresetPanel panel)
		{
			owner = panel;
			A(Permissions.WriteAccess | Permissions.DeleteAccess | Permissions.ArchiveAccess | Permissions.RestoreAccess, true);
			A(System.Drawing.Color.FromArgb(37, 37, 37));
		}

		/// <summary>
		/// While dragging, returns the live working list. Otherwise it keeps valid ids from
		/// jobOrder without duplicates, adds missing owned jobs, then adds 9. For example, jobOrder
		/// [3,9,1] with jobs {1,2,5} gives [9,1,2,5].
		/// </summary>
		private List<int> GetOrder()
        {
            if (dragOrder != null)
            {
                return dragOrder;
            }
            List<int> order = new List<int>();
            foreach (int id in owner.jobOrder)
            {
                if (!order.Contains(id) && ((id == 9) ? owner.HasHighTierJob() : owner.jobs.Exists((JobRow job) => job.GetJobId() == id)))
                {
                    order.Add(id);
                }
            }
            foreach (JobRow item in owner.jobs)
            {
                if (!order.Contains(item.GetJobId()))
                {
                    order.Add(item.GetJobId());
                }
            }
            if (owner.HasHighTierJob() && !order.Contains(9))
            {
                order.Add(9);
            }
            return order;
        }

		private int MaxScroll(int count)
		{
			// Content width minus the trailing gap minus af(). With pitch 40 and size 34, five
			// items span 194, so af() at 120 gives 74.
			return Math.Max(0, count * this.ItemPitch() - (this.ItemPitch() - this.ItemSize()) - af());
		}

		private int ItemPitch()
		{
			return owner.Scale(40);
		}

		private int ItemSize()
		{
			return owner.Scale(34);
		}

		protected override void OnMouseWheel(PointerEventArgs args)
		{
			base.OnMouseWheel(args);
			// Each wheel notch moves one pitch; a positive delta lowers the offset.
			scrollOffset = Math.Clamp(scrollOffset - Math.Sign(args.Delta()) * this.ItemPitch(), 0, MaxScroll(GetOrder().Count));
			h();
		}

		private int HitTest(System.Drawing.Point point)
		{
			List<int> list = GetOrder();
			for (int i = 0; i < list.Count; i++)
			{
				// Item i is an ItemSize square starting at i*pitch minus the scroll offset; the
				// gaps between items return 0.
				if (new System.Drawing.Rectangle(i * this.ItemPitch() - scrollOffset, 0, this.ItemSize(), this.ItemSize()).Contains(point))
				{
					return list[i];
				}
			}
			return 0;
		}

		protected override void OnMouseDown(PointerEventArgs args)
		{
			base.OnMouseDown(args);
			if (args.Button() != MouseButtons.a)
			{
				return;
			}
			pressedId = HitTest(args.Location());
			pressPoint = args.Location();
			if (pressedId != 0)
			{
				H(true);
			}
		}

		protected override void OnMouseMove(PointerEventArgs args)
		{
			base.OnMouseMove(args);
			if (pressedId == 0 || (args.Button() & MouseButtons.a) == 0)
			{
				return;
			}
			// A drag starts only after the pointer moves at least the App.Layout.j.C() size on one
			// axis. With fewer than two items no drag starts, but pressedId stays set.
			if (draggedId == 0)
			{
				System.Drawing.Size size = App.Layout.j.C();
				if (Math.Abs(args.X() - pressPoint.X) < size.Width && Math.Abs(args.Y() - pressPoint.Y) < size.Height)
				{
					return;
				}
				dragOrder = new List<int>(GetOrder());
				if (dragOrder.Count < 2)
				{
					dragOrder = null;
					return;
				}
				draggedId = pressedId;
				A(Theme.c());
			}
			List<int> list = dragOrder;
			int edge = this.ItemSize() / 2;
			// Each move event within half an item of either edge auto-scrolls a quarter pitch.
			if (args.X() < edge)
			{
				scrollOffset = Math.Max(0, scrollOffset - this.ItemPitch() / 4);
			}
			else if (args.X() > af() - edge)
			{
				scrollOffset = Math.Min(MaxScroll(list.Count), scrollOffset + this.ItemPitch() / 4);
			}
			dragX = args.X();
			int oldIndex = list.IndexOf(draggedId);
			// Index comes from the content x; for example, scroll 40 and x 95 give 135/40, which
			// is 3.
			int newIndex = Math.Clamp((args.X() + scrollOffset) / this.ItemPitch(), 0, list.Count - 1);
			if (oldIndex >= 0 && newIndex != oldIndex)
			{
				list.RemoveAt(oldIndex);
				list.Insert(newIndex, draggedId);
			}
			h();
		}

		protected override void OnMouseUp(PointerEventArgs args)
		{
			base.OnMouseUp(args);
			if (args.Button() != MouseButtons.a)
			{
				return;
			}
			int pressed = pressedId;
			pressedId = 0;
			if (draggedId != 0)
			{
				List<int> order = dragOrder;
				draggedId = 0;
				dragOrder = null;
				A(Theme.A());
				H(false);
				owner.SaveOrder(order);
				h();
			}
			else
			{
				H(false);
				// A click counts only if the release lands on the same item that was pressed.
				if (pressed != 0 && HitTest(args.Location()) == pressed)
				{
					owner.SelectTab(pressed);
				}
			}
		}

		protected override void OnCaptureLost(System.EventArgs args)
		{
			base.OnCaptureLost(args);
			// A drag cut short this way is thrown away, not saved.
			if (!aw() && draggedId != 0)
			{
				draggedId = 0;
				dragOrder = null;
				pressedId = 0;
				A(Theme.A());
				h();
			}
		}
	}
}
