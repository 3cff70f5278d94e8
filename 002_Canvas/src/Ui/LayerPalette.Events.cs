/*
 * Turns input from the palette's buttons, preview and color picker into delegates queued on
 * RoomCommands for MainGame. Color edits go from OnColorChanged into pendingColor and then to
 * SendPendingColor, while colorThrottle coalesces rapid changes. OnColorPicked commits a pick and
 * clears pickSession. OnPickerClosed replays the saved PickSession through RestoreSession if a
 * session is still open. A left-button hold on Use is turned into a bulk prompt by holdTimer and
 * flagged in holdTriggered, so that UseOnce skips its next call.
 */
using System;
using System.Drawing;
using Client;
using Codes;
using Imaging;

namespace Ui;

internal sealed partial class LayerPalette
{
	/// <summary>
	/// Clears pendingColor before sending, so the next throttle tick stops unless a newer color
	/// arrives. Nothing is queued when the color and both boosts equal the last send: dragging back
	/// to the same color with boosts 100/100 enqueues nothing.
	/// </summary>
	private void SendPendingColor()
	{
		if (pickSession == null)
		{
			pendingColor = null;
			return;
		}
		Color? color = pendingColor;
		if (!color.HasValue)
		{
			pendingColor = null;
			return;
		}
		Color value = color.GetValueOrDefault();
		pendingColor = null;
		// Each boost falls back to 100 when no picker exists.
		var (width, height) = (Width: colorPicker?.BoostAValue() ?? 100, Height: colorPicker?.BoostBValue() ?? 100);
		Color? lastColor = lastSentColor;
		Color current = value;
		if (lastColor.HasValue && lastColor == current)
		{
			(int Width, int Height) lastBoost = lastSentBoost;
			if (lastBoost.Width == width && lastBoost.Height == height)
			{
				return;
			}
		}
		// Recorded before enqueueing so the duplicate check compares against what was actually
		// queued.
		lastSentColor = value;
		lastSentBoost = (Width: width, Height: height);
		// Copied into locals so the queued delegate keeps these values after pickSession is
		// cleared or replaced.
		long number = pickSession.Number;
		int layer = pickSession.LayerIndex;
		byte red = value.R;
		byte green = value.G;
		byte blue = value.B;
		// Equalized sessions address one layer of an equipped row, while the others set the row's
		// pending color with no layer index.
		if (pickSession.Equalized)
		{
			RoomCommands.Enqueue(delegate(MainGame game)
			{
				game.SetColor(number, layer, red, green, blue, width, height);
			});
		}
		else
		{
			RoomCommands.Enqueue(delegate(MainGame game)
			{
				game.SetPendingColor(number, red, green, blue, width, height);
			});
		}
	}

	/// <summary>
	/// Re-sends the colors captured when the session opened. A null Tint goes out as tinted=false
	/// with white RGB from ToColor.
	/// </summary>
	private static void RestoreSession(PickSession session)
	{
		long number = session.Number;
		int layer = session.LayerIndex;
		int strength = session.BlendStrength;
		int blendValue = session.BlendValue;
		bool enabled = session.Enabled;
		bool tinted = session.Tint.HasValue;
		Color color = ToColor(session.Tint);
		byte red = color.R;
		byte green = color.G;
		byte blue = color.B;
		if (session.Equalized)
		{
			RoomCommands.Enqueue(delegate(MainGame game)
			{
				game.ApplyColorSlot(number, layer, enabled, tinted, red, green, blue, strength, blendValue);
			});
		}
		else
		{
			RoomCommands.Enqueue(delegate(MainGame game)
			{
				game.SetPendingTint(number, tinted, red, green, blue, strength, blendValue);
			});
		}
	}

	/// <summary>
	/// Ends the session without restoring. pickSession is cleared first, so a close raised by the
	/// picker finds no session to restore.
	/// </summary>
	private void EndPickSession()
	{
		pickSession = null;
		pendingColor = null;
		colorThrottle.Stop();
		if (colorPicker != null && !colorPicker.IsDisposed() && colorPicker.IsShown())
		{
			colorPicker.Close();
		}
	}

	/// <summary>
	/// Returns the selected row to its stored colors. Equipped rows with a default layer get
	/// ClearColor, other equipped rows re-send the stored tint and blend values, and unequipped
	/// rows get ClearPendingTint. Stack view is skipped.
	/// </summary>
	private void RevertColor()
	{
		ShopRow? row = GetSelectedRow();
		if (row == null || document == null || document.IsStackView())
		{
			return;
		}
		long number = row.GetNumber();
		EndPickSession();
		if (row.GetEquipped())
		{
			LayerStyle? layer = GetCurrentLayer();
			if (layer == null)
			{
				return;
			}
			int index = layer.GetIndex();
			if (layer.IsDefault())
			{
				RoomCommands.Enqueue(delegate(MainGame game)
				{
					game.ClearColor(number, index);
				});
				return;
			}
			Color color = ToColor(layer.GetTint());
			byte red = color.R;
			byte green = color.G;
			byte blue = color.B;
			int strength = layer.GetBlendStrength();
			int blendValue = layer.GetBlendValue();
			RoomCommands.Enqueue(delegate(MainGame game)
			{
				game.SetColor(number, index, red, green, blue, strength, blendValue);
			});
		}
		else
		{
			RoomCommands.Enqueue(delegate(MainGame game)
			{
				game.ClearPendingTint(number);
			});
		}
	}

	private void UseOnce()
	{
		// A hold has just opened the bulk prompt, so this one call is consumed and the flag reset.
		if (holdTriggered)
		{
			holdTriggered = false;
			return;
		}
		ShopRow? row = GetSelectedRow();
		if (row != null && row.GetCount() > 0)
		{
			long number = row.GetNumber();
			RoomCommands.Enqueue(delegate(MainGame game)
			{
				game.ReduceStack(number, 1);
			});
		}
	}

	private ShopRow? GetBulkUsableRow()
	{
		ShopRow? row = GetSelectedRow();
		// Bulk use needs an idle palette, an enabled Use button, stock above zero and a bulk
		// maximum of at least 1.
		if (!busy && useButton.IsEnabled() && row != null && row.GetCount() > 0 && row.GetBulkMax() >= 1)
		{
			return row;
		}
		return null;
	}

	private void OnCloseClicked()
	{
		Close();
	}

	private void OnUseMouseDown(object sender, PointerEventArgs e)
	{
		// Reset on every press, so a stale flag from an earlier hold cannot swallow this click.
		holdTriggered = false;
		if (e.Button() == MouseButtons.Left && GetBulkUsableRow() != null)
		{
			holdTimer.Start();
		}
	}

	private void OnUseMouseUp(object sender, PointerEventArgs e)
	{
		holdTimer.Stop();
		// Releasing the right button over the Use button opens the bulk prompt directly, without a
		// hold.
		if (e.Button() == MouseButtons.Right && useButton.GetClientRectangle().Contains(e.Location()))
		{
			PromptBulkUse();
		}
	}

	private void OnUseMouseLeave(object sender, EventArgs e)
	{
		holdTimer.Stop();
	}

	private void OnHoldTimerTick(object sender, EventArgs e)
	{
		// One-shot: the prompt appears only if the left button is still down and the cursor,
		// converted to button coordinates, is still inside.
		holdTimer.Stop();
		if ((ControlBase.GetMouseButtons() & MouseButtons.Left) != 0 && useButton.GetClientRectangle().Contains(useButton.PointToClient(CursorManager.MouseLocation())))
		{
			holdTriggered = true;
			PromptBulkUse();
		}
	}

	private void OnPreviewMouseUp(object sender, PointerEventArgs e)
	{
		if (e.Button() == MouseButtons.Left)
		{
			HandlePreviewClick(e.Location());
		}
		else if (e.Button() == MouseButtons.Right)
		{
			// The left half steps the brush back and the right half forward. With width 203, x=100
			// is below 203/2=101, so the step is -1.
			StepBrush((e.X() < previewImage.GetWidth() / 2) ? (-1) : 1);
		}
	}

	private void PreviousLayer()
	{
		StepLayer(-1);
	}

	private void NextLayer()
	{
		StepLayer(1);
	}

	private void OnThrottleTick(object sender, EventArgs e)
	{
		// Keeps sending while changes arrive, and stops at the first tick that finds nothing
		// pending.
		if (pendingColor.HasValue)
		{
			SendPendingColor();
		}
		else
		{
			colorThrottle.Stop();
		}
	}

	private void OnVisibilityChanged(object sender, EventArgs e)
	{
		if (!IsShown())
		{
			EndPickSession();
		}
	}

	private void OnColorChanged(Color color)
	{
		if (pickSession == null)
		{
			return;
		}
		pendingColor = color;
		// The first change in a quiet period is sent at once and starts the throttle. Later
		// changes only overwrite pendingColor until the next tick.
		if (!colorThrottle.IsRunning())
		{
			SendPendingColor();
			colorThrottle.Start();
		}
	}

	private void OnColorPicked(Color color)
	{
		if (pickSession != null)
		{
			// The final color is sent at once, ignoring the throttle. Clearing pickSession keeps a
			// later close from restoring the old colors.
			pendingColor = color;
			SendPendingColor();
			colorThrottle.Stop();
			pickSession = null;
		}
	}

	private void OnPickerClosed()
	{
		// Captured before the fields are reset so the restore still has the original values.
		PickSession session = pickSession;
		pickSession = null;
		pendingColor = null;
		colorThrottle.Stop();
		if (session != null)
		{
			RestoreSession(session);
		}
	}
}
