using System;
using System.Drawing;
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;

namespace Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class ItemPanel : ResizableWindow
{
	private readonly InventoryGrid _topPanel;
	private readonly CheckControl _secondPanel;
	private readonly TextLabel _seedLabel;
	private readonly TextLabel _hostLabel;
	private int _selectedTab;
	private long _worldTotalPlaytimeMs;
	private readonly ActionButton _toggleButton;
	private ControlBase _toggleButtonIconLabel;
	private readonly ToolTip _toolTip;
	public static long sharedTick;
	private int _dropMode;
	private bool _toggleStoredHiddenMode;
	private Imaging.Bitmap _botRegionImage;
	private long _botRegionCapturedId;
	private long _id;
	private const float RedOverlayOpacity = 0.5f;

	private void RefreshWorldPlaytimeDisplay()
	{
		long total = _worldTotalPlaytimeMs;
		if (total <= 0)
		{
			return;
		}
		if (!ProgressDialog.Show(this, _selectedTab, total, sharedTick))
		{
			return;
		}
		GameBridge.Post(game =>
		{
			game.ForwardEntityId(total);
		});
	}

	/// <summary>
	/// Hides the inherited ScaleValue, so DPI scaling in this class goes through base.ScaleValue; a
	/// plain call would store a drop mode.
	/// </summary>
	public new void ScaleValue(int mode)
	{
		_dropMode = mode;
	}

	public void SetInverted(bool hiddenVariable)
	{
		_toggleStoredHiddenMode = hiddenVariable;
	}

	private bool IsClientHidden()
	{
		// Holding Shift flips the stored mode: with it off, Shift means hidden; with it on, Shift
		// means shown.
		bool isHiddenByProcess = (ControlBase.ModifierKeys() & KeyCategory.Shift) == KeyCategory.Shift;
		if (!_toggleStoredHiddenMode)
		{
			return isHiddenByProcess;
		}
		return !isHiddenByProcess;
	}

	private void UpdateSelectedItem(InvItem item)
	{
		_seedLabel.Text = item?.GetName() ?? "";
		_hostLabel.Text = item?.GetDetail() ?? "";
		var incomingId = item?.GetId() ?? 0L;
		// Labels refresh every time, but the preview and pending target change only when the id
		// does; a null item maps to id 0.
		if (incomingId != _id)
		{
			_id = incomingId;
			if (_botRegionCapturedId != incomingId)
			{
				_botRegionImage?.Dispose();
				_botRegionImage = null;
				_botRegionCapturedId = 0L;
				_secondPanel.Invalidate(true);
			}
			GameBridge.Post(game =>
			{
				game.SetPendingTarget(incomingId);
			});
		}
	}

	public void OnImageLoaded(long requestId, IconPixels? crop)
	{
		// Ignores results for an item that is no longer selected.
		if (requestId != _id)
		{
			return;
		}
		_botRegionImage?.Dispose();
		_botRegionImage = null;
		// Set even for a null crop, so the id counts as captured with no picture.
		_botRegionCapturedId = requestId;
		if (crop != null)
		{
			var secondBg = _secondPanel.GetBackColor();
			var pixels = crop.GetBgra();
			var darkenedPixels = new byte[pixels.Length];
			for (int px = 0; px < pixels.Length; px += 4)
			{
				// An opaque channel ends up half image and half background: 200 over a background
				// of 45 gives 100 + 22.5 = 122.
				float overlayAlpha = 1.0f - pixels[px + 3] / 255f * RedOverlayOpacity;
				darkenedPixels[px + 0] = (byte)(pixels[px + 0] * RedOverlayOpacity + secondBg.B * overlayAlpha);
				darkenedPixels[px + 1] = (byte)(pixels[px + 1] * RedOverlayOpacity + secondBg.G * overlayAlpha);
				darkenedPixels[px + 2] = (byte)(pixels[px + 2] * RedOverlayOpacity + secondBg.R * overlayAlpha);
				darkenedPixels[px + 3] = 255;
			}
			_botRegionImage = LayerPalette.ConvertToBitmap(new IconPixels(crop.GetWidth(), crop.GetHeight(), darkenedPixels));
		}
		_secondPanel.Invalidate(true);
	}

	private void ClientSecond_DrawBotRegion(Canvas g)
	{
		if (_botRegionImage == null)
		{
			return;
		}
		global::System.Drawing.Size panelSize = _secondPanel.GetClientSize();
		int targetHeight = panelSize.Height - base.ScaleValue(6);
		// Keeps the aspect ratio inside a 3-unit margin; a 64x32 image in a 106-high panel draws
		// at 200x100. Max(1, ...) avoids dividing by zero.
		int targetWidth = targetHeight * _botRegionImage.GetWidth() / global::System.Math.Max(1, _botRegionImage.GetHeight());
		if (targetHeight <= 0 || targetWidth <= 0)
		{
			return;
		}
		g.DrawBitmap(_botRegionImage, new global::System.Drawing.Rectangle(panelSize.Width - targetWidth - base.ScaleValue(3), base.ScaleValue(3), targetWidth, targetHeight));
	}

	private void SplitStack(InvItem item, int slot, InvItem target)
	{
		int amount = 0;
		if (item.GetQty() > 1 && (target == null || target.GetDef() == item.GetDef() && target.GetMaxStack() > 1 && target.GetQty() < target.GetMaxStack()))
		{
			// Offers only what fits: 30 onto a stack holding 15 of 20 offers 5.
			int available = target == null ? item.GetQty() : Math.Min(item.GetQty(), target.GetMaxStack() - target.GetQty());
			int chosen;
			if (IsClientHidden())
			{
				chosen = available;
			}
			else
			{
				int? entered = AmountPrompt.Prompt(this, item.GetName(), 1, available, available);
				if (!entered.HasValue)
				{
					// Cancelling sends nothing.
					return;
				}
				chosen = entered.Value;
			}
			// 0 stands for the whole stack, and is also sent when the stack cannot be split.
			amount = chosen >= item.GetQty() ? 0 : chosen;
		}
		long itemId = item.GetId();
		GameBridge.Post(game =>
		{
			game.NotifyInventoryChange(itemId, slot, amount);
		});
	}

	private bool ActivateItem(InvItem item)
	{
		long itemId = item.GetId();
		if (_dropMode == 0)
		{
			ShowItemMenu(item);
			return true;
		}
		GameBridge.Post(game =>
		{
			game.DispatchByMode(itemId);
		});
		return true;
	}

	private void ClientSecond_Paint(object? sender, PaintEventArgs e)
	{
		ClientSecond_DrawBotRegion(e.Renderer());
	}

	private void ClientSecond_MouseMove(object? sender, RequestEventArgs e)
	{
		_secondPanel.Invalidate(true);
	}

	private void ClientSecond_MouseLeave(object? sender, PointerEventArgs e)
	{
		_secondPanel.Invalidate(true);
	}

	private void RefreshButton_Click(object? sender, EventArgs e)
	{
		RefreshWorldPlaytimeDisplay();
	}

	private sealed class DarkTheme : ColorTheme
	{
		public override Color BackgroundColor
		{
			get { return Color.FromArgb(45, 45, 45); }
		}

		public override Color BorderColor
		{
			get { return Color.FromArgb(90, 90, 90); }
		}

		public override Color SeparatorColor
		{
			get { return Color.FromArgb(70, 70, 70); }
		}

		public override Color HoverColor
		{
			get { return Color.FromArgb(70, 70, 70); }
		}
	}
}
