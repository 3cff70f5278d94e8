/*
 * Builds and drives one shared popup menu for map items, kept in static fields, with menu work
 * queued through GameBridge.Post. CreateMenu applies a dark theme and wires a one-shot keep-open
 * rule into the Dismissed handler. Its Closed handler clears the open state and, unless the close
 * came from Refresh, also clears the game's selected record. A 50 ms poll timer dismisses the menu
 * when a mouse button goes down outside its bounds. AddItem attaches entries whose clicks run an
 * action against the game, optionally keeping the menu open for that one click.
 */
using App.Layout;
using Client;
using Codes;

namespace Imaging;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static partial class MenuFactory
{
	private static PopupMenu menu;

	private static Font menuFont;

	private static PollTimer mouseTimer;

	private static long itemId;

	/// <summary>
	/// Set by keep-open entries and consumed by the Dismissed handler, which cancels exactly one
	/// ItemClicked close and then clears it.
	/// </summary>
	private static bool keepOpenOnce;

	/// <summary>
	/// True only while Refresh is dismissing the menu; it tells the Closed handler to leave the
	/// game's selected record alone.
	/// </summary>
	private static bool closingFromCode;

	/// <summary>
	/// Holds the buttons seen on the previous timer tick, so a press is detected only on the change
	/// from no buttons to some.
	/// </summary>
	private static MouseButtons lastButtons;

	/// <summary>
	/// Volatile so IsBusy sees the latest value when read from another thread; the Closed handler
	/// clears it.
	/// </summary>
	private static volatile bool isOpen;

	[System.Runtime.CompilerServices.SpecialName]
	public static bool IsBusy()
	{
		return isOpen;
	}

	private static int Scale(int value)
	{
		// Multiplies by the UI scale and rounds; for example, 16 at scale 1.25 gives 20.
		return (int)System.Math.Round((double)(value * GameBridge.UiScale()));
	}

	public static void ScheduleItem(MapItemMenuSnap snap)
	{
		GameBridge.Post(delegate
		{
			ShowItemMenu(snap);
		});
	}

	public static void Refresh()
	{
		GameBridge.Post(delegate
		{
			// Only an open or opening menu is closed; otherwise the posted delegate does nothing.
			if (menu != null && menu.get_IsOpening())
			{
				closingFromCode = true;
				// The finally resets the flag even if dismissal throws, so later user-caused
				// closes still clear the selection.
				try
				{
					menu.DismissWith(CloseReason.Requested);
				}
				finally
				{
					closingFromCode = false;
				}
			}
		});
	}

	private static PopupMenu CreateMenu()
	{
		PopupMenu popup = new PopupMenu();
		popup.set_Renderer(new Font("맑은 고딕", 10f, FontStyle.Regular, GraphicsUnit.Point, (byte)129));
		popup.set_HighlightColor(System.Drawing.Color.FromArgb(37, 37, 37));
		popup.set_BorderColor(System.Drawing.Color.White);
		popup.set_IsVisible(false);
		popup.set_IsActive(false);
		PopupMenu target = popup;
		MenuRenderer renderer = new MenuRenderer(new ThemeColors());
		renderer.SetRoundedEdges(false);
		target.set_Appearance(renderer);
		popup.set_MinimumSize(new System.Drawing.Size(Scale(16), Scale(16)));
		popup.add_Dismissed((sender, e) =>
		{
			// Cancelling this close keeps the menu up after a keep-open entry is clicked. Clearing
			// the flag makes the next item click close the menu normally.
			if (e.GetCloseReason() == CloseReason.ItemClicked && keepOpenOnce)
			{
				e.Cancel = true;
				keepOpenOnce = false;
			}
		});
		popup.add_Closed((sender, e) =>
		{
			isOpen = false;
			GameBridge.SetState("mapitemmenu", false);
			mouseTimer?.Stop();
			if (!closingFromCode)
			{
				// A close caused by the user rather than by Refresh also clears the game's
				// selected record.
				GameBridge.RunOnGame(game => game.ClearSelectedRecord());
			}
		});
		PollTimer timer = new PollTimer();
		// Polls the mouse every 50 ms; the tick handler below dismisses the menu on a press
		// outside it.
		timer.SetInterval(50);
		mouseTimer = timer;
		mouseTimer.SubscribeTick(delegate(object sender, System.EventArgs e)
		{
			MouseButtons buttons = ControlBase.CurrentMouseButtons();
			// Fires only on the tick where the buttons go from none to pressed, so a held button
			// dismisses once at most. The cursor must also be outside the menu's bounds.
			if (lastButtons == MouseButtons.None && buttons != MouseButtons.None && menu != null && menu.get_IsOpening() && !menu.get_Bounds().Contains(CursorManager.MouseLocation()))
			{
				menu.DismissWith(CloseReason.ClickedOutside);
			}
			lastButtons = buttons;
		});
		return popup;
	}

	private static void AddItem(PopupMenu target, string text, Padding padding, bool keepOpen, System.Action<MainGame> action)
	{
		MenuEntry entry = new MenuEntry(text);
		entry.SetForeColor(System.Drawing.Color.White);
		entry.SetPadding(padding);
		MenuEntry item = entry;
		if (keepOpen)
		{
			// The flag is raised at mouse-down as well as on click, so it is set by whichever of
			// the two runs first.
			item.SubscribeMouseDown((sender, e) => keepOpenOnce = true);
		}
		item.SubscribeClick(delegate
		{
			if (keepOpen)
			{
				keepOpenOnce = true;
			}
			if (action != null)
			{
				// The action runs against the game through RunOnGame rather than inside the menu's
				// event handler.
				GameBridge.RunOnGame(action);
			}
		});
		target.Items.Add(item);
	}

	/// <summary>
	/// Dark grey palette: shade 37 for the back, text, shadow and icon; 70 for the border and the
	/// hover, pressed and disabled states; 60 for selected, arrow and focus. Entries made by
	/// AddItem set their own white foreground.
	/// </summary>
	private sealed class ThemeColors : ColorTable
	{
		private static readonly System.Drawing.Color DarkColor = System.Drawing.Color.FromArgb(37, 37, 37);

		private static readonly System.Drawing.Color LightColor = System.Drawing.Color.FromArgb(70, 70, 70);

		private static readonly System.Drawing.Color MidColor = System.Drawing.Color.FromArgb(60, 60, 60);

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color BackColor()
		{
			return DarkColor;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color BorderColor()
		{
			return LightColor;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color HoverColor()
		{
			return LightColor;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color PressedColor()
		{
			return LightColor;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color DisabledColor()
		{
			return LightColor;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color SelectedColor()
		{
			return MidColor;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color TextColor()
		{
			return DarkColor;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color ShadowColor()
		{
			return DarkColor;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color IconColor()
		{
			return DarkColor;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color ArrowColor()
		{
			return MidColor;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override System.Drawing.Color FocusColor()
		{
			return MidColor;
		}
	}
}
