/*
 * Adds several pieces of game UI: a confirm dialog for buying, remodelling or moving house; an
 * awards panel; hiding a player's chat and avatar; picking a player by tapping a chat line; and
 * geometry for the chat panel, voice and photo buttons and toolbar. Award data arrives as JSON
 * through LoadAwardsFromJson into awardEntries. DrawAwardsPanel then runs HandleDragReorder before
 * drawing the rows, so each frame shows the order after that frame's drag. The list keeps every
 * public entry ahead of every hidden one. Releasing a drag that changed anything sends the order
 * through PushAwardOrder.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
	private void DrawConfirmDialog(Viewport viewport, Rectangle area, int width, int height)
	{
		// pendingAction 0 means no dialog. 1 is a purchase, 2 a remodel and 3 a move; each value
		// is set outside this method.
		if (this.pendingAction == 0)
		{
			return;
		}
		this.ui.DimScreen(viewport, 130);
		// The dialog is 270 scaled pixels wide but never wider than the area minus a 16 pixel
		// margin, and it is centred in the area rather than in the viewport.
		int dialogWidth = Math.Min(this.ui.Sc(270f), width - this.ui.Sc(16f));
		int dialogHeight = this.ui.Sc(150f);
		Rectangle dialog = new Rectangle(
			area.X + (width - dialogWidth) / 2,
			area.Y + (height - dialogHeight) / 2,
			dialogWidth,
			dialogHeight);
		this.ui.DrawPanel(dialog);
		string message;
		switch (this.pendingAction)
		{
		case 1:
			message = LocalizeFormat("{0}을(를)\n{1:N0} BN에 구매할까요?", new object[] { Localize(RoomNames[this.purchaseIndex]), RoomPrices[this.purchaseIndex] });
			break;
		case 2:
			message = LocalizeFormat("{0}(으)로\n{1:N0} BN에 개조할까요?", new object[] { Localize(RoomNames[this.purchaseIndex]), RoomPrices[this.purchaseIndex] });
			break;
		// Any value other than 1 or 2 gets the move message, and that includes 3.
		default:
			message = Localize("이사 비용은 10만 BN이며 기존 호수는\n되돌릴 수 없어요(리치빌은 빈집이 돼요). 이사할까요?");
			break;
		}
		// The text box stops 70 scaled pixels above the dialog's bottom edge, which leaves room
		// for the button row.
		this.ui.DrawWrappedText(message, new Rectangle(dialog.X + this.ui.Sc(14f), dialog.Y + this.ui.Sc(16f), dialogWidth - this.ui.Sc(28f), dialogHeight - this.ui.Sc(70f)), 12f, Color.White);
		int buttonHeight = this.ui.Sc(32f);
		// Two equal buttons share the inner width: 14 pixel margins on each side and an 8 pixel
		// gap between them.
		int buttonWidth = (dialogWidth - this.ui.Sc(28f) - this.ui.Sc(8f)) / 2;
		int buttonY = dialog.Bottom - buttonHeight - this.ui.Sc(12f);
		if (this.ui.Button(new Rectangle(dialog.X + this.ui.Sc(14f), buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
		{
			this.pendingAction = 0;
		}
		// Both buttons are tested in the same frame. If cancel has already cleared pendingAction,
		// the switch below matches nothing.
		if (this.ui.Button(new Rectangle(dialog.X + this.ui.Sc(14f) + buttonWidth + this.ui.Sc(8f), buttonY, buttonWidth, buttonHeight), Localize("확인"), 15f))
		{
			switch (this.pendingAction)
			{
			case 1:
				this.gameSession?.BuyRoom(this.purchaseIndex);
				break;
			case 2:
				this.gameSession?.RemodelRoom(this.purchaseIndex);
				break;
			case 3:
				this.gameSession?.MoveHouse();
				break;
			}
			// The action is cleared after the session call, so it runs once per click. With no
			// session, the dialog simply closes.
			this.pendingAction = 0;
		}
	}

	/// <summary>
	/// Maps indices 0 to 8 to fixed code strings. Any other index, negative ones included, gives an
	/// empty string.
	/// </summary>
	private static string GetAwardCode(int index)
	{
		string code;
		switch (index)
		{
		case 0:
			code = "00001";
			break;
		case 1:
			code = "00002";
			break;
		case 2:
			code = "00003";
			break;
		case 3:
			code = "02070";
			break;
		case 4:
			code = "02071";
			break;
		case 5:
			code = "02072";
			break;
		case 6:
			code = "02113";
			break;
		case 7:
			code = "02114";
			break;
		case 8:
			code = "02115";
			break;
		default:
			code = "";
			break;
		}
		return code;
	}

	[System.Runtime.CompilerServices.SpecialName]
	private bool HasOwnerAwards()
	{
		return this.awardsOpen && this.ownerName.Length > 0;
	}

	private void OpenAwards()
	{
		this.awardsOpen = true;
		// An empty ownerName switches the panel to the player's own list. That enables the
		// separator and dragging in DrawAwardsPanel.
		this.ownerName = "";
		this.scrollOffset4 = 0f;
		this.dragIndex = (this.hoverIndex = -1);
		// awardsRequested only changes the empty-list message, from loading to no awards yet.
		this.awardsRequested = true;
		this.gameSession?.RequestOwnAwards();
	}

	/// <summary>
	/// Clears scroll and drag state, then asks for another user's awards. ownerName is set later,
	/// when the reply carries "of".
	/// </summary>
	private void ResetSelection(int userId)
	{
		this.scrollOffset4 = 0f;
		this.dragIndex = (this.hoverIndex = -1);
		this.gameSession?.RequestAwards(userId);
	}

	private void LoadAwardsFromJson(JsonElement root)
	{
		// While a row is being dragged, incoming data is dropped, so the list is not swapped out
		// from under dragIndex.
		if (this.dragIndex >= 0)
		{
			return;
		}
		JsonElement owner;
		string name;
		if (!root.TryGetProperty("of", out owner) || owner.ValueKind != JsonValueKind.String)
		{
			name = "";
		}
		else
		{
			name = owner.GetString() ?? "";
		}
		this.ownerName = name;
		// A reply that names an owner opens the panel in view-other mode and closes the detail
		// view.
		if (this.ownerName.Length > 0)
		{
			this.awardsOpen = true;
			this.detailOpen = false;
		}
		// The list is cleared before the "awards" check, so a reply without an array leaves the
		// panel empty.
		this.awardEntries.Clear();
		JsonElement awards;
		if (!root.TryGetProperty("awards", out awards) || awards.ValueKind != JsonValueKind.Array)
		{
			return;
		}
		foreach (JsonElement item in awards.EnumerateArray())
		{
			JsonDoc entry = default;
			entry.Element = item;
			AwardEntry award = new AwardEntry();
			// The JSON keys go into fields with different names: "id" goes to label, "code" to
			// tooltip, "title" to iconPath, "desc" to group, "cur" to width, "max" to height,
			// "ord" to padding, "done" to isVisible and "hidden" to isEnabled.
			award.label = ReadString("id", ref entry);
			award.tooltip = ReadString("code", ref entry);
			award.iconPath = ReadString("title", ref entry);
			award.group = ReadString("desc", ref entry);
			award.width = ReadInt("cur", ref entry);
			award.height = ReadInt("max", ref entry);
			award.padding = ReadInt("ord", ref entry);
			award.isVisible = ReadBool("done", ref entry);
			award.isEnabled = ReadBool("hidden", ref entry);
			this.awardEntries.Add(award);
		}
	}

	/// <summary>
	/// Counts entries up to the first one flagged isEnabled (hidden). This equals the public count
	/// only while hidden entries sit after public ones. For example, flags false, false, true,
	/// false give 2.
	/// </summary>
	private int CountPublicAwards()
	{
		int count = 0;
		foreach (AwardEntry award in this.awardEntries)
		{
			if (award.isEnabled)
			{
				break;
			}
			count++;
		}
		return count;
	}

	/// <summary>
	/// Sends each entry's tooltip (its JSON "code") with its hidden flag, in the list's current
	/// order.
	/// </summary>
	private void PushAwardOrder()
	{
		List<ValueTuple<string, bool>> order = new List<ValueTuple<string, bool>>(this.awardEntries.Count);
		foreach (AwardEntry award in this.awardEntries)
		{
			order.Add(new ValueTuple<string, bool>(award.tooltip, award.isEnabled));
		}
		this.gameSession?.SaveAwardOrder(order);
	}

	private void DrawAwardsPanel(Viewport viewport)
	{
		// The panel is 360 by 460 scaled pixels, shrunk to fit the viewport with 16 and 24 pixel
		// margins, and centred.
		int panelWidth = Math.Min(this.ui.Sc(360f), viewport.Width - this.ui.Sc(16f));
		int panelHeight = Math.Min(this.ui.Sc(460f), viewport.Height - this.ui.Sc(24f));
		Rectangle panel = new Rectangle(
			(viewport.Width - panelWidth) / 2,
			(viewport.Height - panelHeight) / 2,
			panelWidth,
			panelHeight);
		this.ui.DrawPanel(panel);
		bool viewingOther = this.ownerName.Length > 0;
		this.ui.DrawTextCentered(viewingOther ? LocalizeFormat("{0} 님의 어워드", new object[] { this.ownerName }) : Localize("어워드"), new Rectangle(panel.X, panel.Y + this.ui.Sc(12f), panelWidth, this.ui.Sc(28f)), 19f, UiRenderer.TitleColor);
		this.textureCache2?.ProcessQueue();
		int publicCount = this.CountPublicAwards();
		this.ui.DrawTextCentered(viewingOther ? LocalizeFormat("달성한 어워드 {0}개", new object[] { this.awardEntries.Count }) : LocalizeFormat("프로필에 {0}개 표시 중 — 꾸욱 눌러 끌면 순서가 바뀌어요", new object[] { publicCount }), new Rectangle(panel.X, panel.Y + this.ui.Sc(40f), panelWidth, this.ui.Sc(18f)), 11.5f, new Color(170, 182, 198));
		int left = panel.X + this.ui.Sc(14f);
		int contentWidth = panelWidth - this.ui.Sc(28f);
		int buttonHeight = this.ui.Sc(40f);
		Rectangle list = new Rectangle(left, panel.Y + this.ui.Sc(62f), contentWidth, panelHeight - this.ui.Sc(62f) - buttonHeight - this.ui.Sc(22f));
		int rowHeight = this.ui.Sc(58f);
		int separatorHeight = this.ui.Sc(26f);
		// A list of 5 entries at scale 1 is 5 × 58 + 26 = 316 pixels tall. The separator's 26
		// pixels count only for the player's own list.
		int contentHeight = this.awardEntries.Count * rowHeight + (viewingOther ? 0 : separatorHeight);
		if (this.awardEntries.Count == 0)
		{
			// Checked in this order: offline, then viewing another player, then own list already
			// requested, and otherwise still loading.
			string message = !IsOnline() ? Localize("연결 중…") : viewingOther ? Localize("아직 달성한 어워드가 없어요") : this.awardsRequested ? Localize("아직 받은 어워드가 없어요. 칭찬을 받거나 집들이를 열어보세요") : Localize("불러오는 중…");
			this.ui.DrawWrappedText(message, new Rectangle(list.X + this.ui.Sc(10f), list.Y + this.ui.Sc(20f), list.Width - this.ui.Sc(20f), this.ui.Sc(48f)), 12f, new Color(180, 190, 204));
		}
		else
		{
			// Wheel and drag scrolling pause during a reorder. HandleDragReorder then moves
			// scrollOffset4 itself by scrolling at the edges.
			if (this.dragIndex < 0)
			{
				this.ui.ScrollArea(84, list, (float)contentHeight, ref this.scrollOffset4);
			}
			if (!viewingOther)
			{
				this.HandleDragReorder(list, rowHeight, separatorHeight, (float)contentHeight);
			}
			Rectangle previousClip = this.ui.BeginClip(list);
			int rowY = list.Y - (int)this.scrollOffset4;
			// The loop runs one step past the last entry so the hidden separator still appears
			// when every entry is public, that is, when publicCount equals Count.
			for (int i = 0; i <= this.awardEntries.Count; i++)
			{
				if (i == publicCount && !viewingOther)
				{
					this.DrawHiddenNotice(new Rectangle(list.X, rowY, list.Width, separatorHeight));
					rowY += separatorHeight;
				}
				if (i >= this.awardEntries.Count)
				{
					break;
				}
				// The dragged entry's slot stays blank but keeps its height, so the rows below do
				// not shift.
				if (i == this.dragIndex)
				{
					rowY += rowHeight;
				}
				else
				{
					this.DrawAwardRow(this.awardEntries[i], new Rectangle(list.X, rowY, list.Width, rowHeight - this.ui.Sc(6f)), list, false);
					rowY += rowHeight;
				}
			}
			if (this.dragIndex >= 0)
			{
				// The dragged row is drawn last, on top, and centred on the pointer. dragY is
				// measured in list content coordinates, so scrollOffset4 is subtracted.
				int dragRowY = (int)(list.Y - this.scrollOffset4 + this.dragY - rowHeight / 2f);
				this.DrawAwardRow(this.awardEntries[this.dragIndex], new Rectangle(list.X, dragRowY, list.Width, rowHeight - this.ui.Sc(6f)), list, true);
			}
			this.ui.EndClip(previousClip);
			this.ui.DrawScrollHint(list, (float)contentHeight, this.scrollOffset4, this.elapsedTime);
		}
		// The close button sits at the panel bottom whether or not the list is empty. It also
		// clears the owner and any drag.
		int closeY = panel.Bottom - buttonHeight - this.ui.Sc(12f);
		if (this.ui.Button(new Rectangle(left, closeY, contentWidth, buttonHeight), Localize("닫기"), 15f))
		{
			this.awardsOpen = false;
			this.ownerName = "";
			this.dragIndex = (this.hoverIndex = -1);
		}
	}

	private void DrawHiddenNotice(Rectangle bounds)
	{
		Color lineColor = new Color(120, 132, 150);
		int centerY = bounds.Y + bounds.Height / 2;
		string text = Localize("숨긴 어워드 — 남에게 안 보여요");
		// The label sits between two 1 pixel lines. Each line stops half the text width plus 8
		// scaled pixels from the centre.
		int gap = (int)this.ui.MeasureTextWidth(text, 10.5f) / 2 + this.ui.Sc(8f);
		this.ui.Fill(new Rectangle(bounds.X, centerY, bounds.Width / 2 - gap, 1), lineColor * 0.6f);
		this.ui.Fill(new Rectangle(bounds.X + bounds.Width / 2 + gap, centerY, bounds.Width / 2 - gap, 1), lineColor * 0.6f);
		this.ui.DrawTextCentered(text, new Rectangle(bounds.X, bounds.Y + this.ui.Sc(6f), bounds.Width, bounds.Height), 10.5f, lineColor);
	}

	private void DrawAwardRow(AwardEntry award, Rectangle row, Rectangle clip, bool dragging)
	{
		// Skips rows that lie wholly outside the clip rectangle. Rows that only partly overlap are
		// drawn and then clipped.
		if (row.Bottom <= clip.Y || row.Y >= clip.Bottom)
		{
			return;
		}
		// Background priority: being dragged, then hidden (isEnabled), then done (isVisible), then
		// the default.
		Color background = dragging ? UiRenderer.Premul(52, 74, 104, 245) : award.isEnabled ? UiRenderer.Premul(18, 20, 26, 170) : award.isVisible ? UiRenderer.Premul(30, 44, 58, 210) : UiRenderer.Premul(20, 22, 28, 190);
		this.ui.RoundRect(row, background, this.ui.Sc(6f));
		float fade = award.isEnabled ? 0.55f : 1f;
		int iconSize = this.ui.Sc(30f);
		Rectangle icon = new Rectangle(row.X + this.ui.Sc(6f), row.Y + (row.Height - iconSize) / 2, iconSize, iconSize);
		// Looks for the icon by label (JSON "id") first and by tooltip (JSON "code") second. With
		// neither texture loaded, it draws a grey rounded box.
		Texture2D texture = this.textureCache2?.GetTexture(award.label) ?? this.textureCache2?.GetTexture(award.tooltip);
		if (texture != null)
		{
			this.spriteBatch.Draw(texture, icon, Color.White);
		}
		else
		{
			this.ui.RoundRect(icon, UiRenderer.Ink(140), this.ui.Sc(6f));
		}
		if (award.isVisible)
		{
			int badgeSize = this.ui.Sc(13f);
			Rectangle badge = new Rectangle(icon.Right - badgeSize, icon.Bottom - badgeSize, badgeSize, badgeSize);
			this.ui.RoundRect(badge, UiRenderer.Cyan(award.isEnabled ? 140 : 240), badgeSize / 2);
			this.ui.DrawCheck(badge, new Color(12, 22, 30), Math.Max(1.6f, badgeSize * 0.18f));
		}
		int textX = icon.Right + this.ui.Sc(8f);
		this.ui.DrawText(award.iconPath, new Vector2((float)textX, (float)(row.Y + this.ui.Sc(7f))), 13f, (award.isVisible ? new Color(255, 214, 130) : new Color(150, 158, 172)) * fade);
		// Descriptions longer than 26 characters are cut with SafePrefix and given an ellipsis.
		this.ui.DrawText(award.group.Length <= 26 ? award.group : UiRenderer.SafePrefix(award.group, 26) + "…", new Vector2((float)textX, (float)(row.Y + this.ui.Sc(24f))), 10.5f, new Color(160, 170, 186) * fade);
		Rectangle bar = new Rectangle(textX, row.Y + this.ui.Sc(40f), row.Width - (textX - row.X) - this.ui.Sc(76f), this.ui.Sc(7f));
		this.ui.RoundRect(bar, UiRenderer.Ink(200), bar.Height / 2);
		// Progress is cur/max clamped to the range 0 to 1. For example, 3/10 on a 200 pixel bar
		// fills 60 pixels. A max of 0 or less gives an empty bar, and fills of 2 pixels or less
		// are skipped.
		int fillWidth = award.height > 0 ? (int)(bar.Width * Math.Clamp((float)award.width / (float)award.height, 0f, 1f)) : 0;
		if (fillWidth > 2)
		{
			this.ui.RoundRect(new Rectangle(bar.X, bar.Y, fillWidth, bar.Height), (award.isVisible ? UiRenderer.Cyan(200) : new Color(120, 150, 180, 220)) * fade, bar.Height / 2);
		}
		this.ui.DrawText($"{award.width}/{award.height}", new Vector2((float)(bar.Right + this.ui.Sc(6f)), (float)(row.Y + this.ui.Sc(36f))), 10f, new Color(190, 200, 214) * fade);
		int handleX = row.Right - this.ui.Sc(20f);
		int handleY = row.Y + row.Height / 2 - this.ui.Sc(4f);
		for (int i = 0; i < 3; i++)
		{
			this.ui.Fill(new Rectangle(handleX, handleY + i * this.ui.Sc(4f), this.ui.Sc(12f), Math.Max(1, this.ui.Sc(1.5f))), new Color(150, 162, 180, 200));
		}
	}

	private void HandleDragReorder(Rectangle list, int rowHeight, int separatorHeight, float contentHeight)
	{
		// layout carries rowHeight, the separator height and the public count into
		// GetAwardIndexAt, which turns a content Y into an entry index.
		IndexedState layout = default;
		layout.End = separatorHeight;
		layout.Owner = this;
		layout.Step = rowHeight;
		// The frame delta is clamped to 0 to 0.1 seconds, so a long stall cannot finish the long
		// press or the edge scroll in one frame.
		float delta = Math.Clamp(this.elapsedTime - this.lastFrameTime, 0f, 0.1f);
		this.lastFrameTime = this.elapsedTime;
		Vector2 pointer = this.ui.PointerPosition();
		bool inside = list.Contains((int)pointer.X, (int)pointer.Y);
		layout.Start = this.CountPublicAwards();
		// The pointer Y is converted to content coordinates by adding the scroll offset, the same
		// space that dragY uses.
		float pointerY = pointer.Y - list.Y + this.scrollOffset4;
		if (this.dragIndex < 0)
		{
			if (this.ui.IsPointerDown() & inside && !this.ui.IsScrolling())
			{
				int index = this.GetAwardIndexAt(pointerY, ref layout);
				// Moving onto a different row restarts the press timer, so the press must stay on
				// one row.
				if (index != this.hoverIndex)
				{
					this.hoverIndex = index;
					this.hoverTime = 0f;
				}
				if (index >= 0 && index < this.awardEntries.Count)
				{
					this.hoverTime += delta;
					// Holding 0.5 seconds on the same row starts the drag. The pointer is captured
					// so other widgets ignore it.
					if (this.hoverTime >= 0.5f)
					{
						this.dragIndex = index;
						this.dragY = pointer.Y - list.Y + this.scrollOffset4;
						this.orderChanged = false;
						this.ui.pointerCaptured = true;
						return;
					}
				}
			}
			else
			{
				this.hoverIndex = -1;
				this.hoverTime = 0f;
			}
			return;
		}
		this.ui.pointerCaptured = true;
		this.dragY = pointerY;
		// Holding within 28 scaled pixels of either list edge scrolls 220 scaled pixels per
		// second. The offset is then clamped to the range from 0 to contentHeight minus the list
		// height.
		float edge = this.ui.Sc(28f);
		if (pointer.Y < list.Y + edge)
		{
			this.scrollOffset4 -= this.ui.Sc(220f) * delta;
		}
		else if (pointer.Y > list.Bottom - edge)
		{
			this.scrollOffset4 += this.ui.Sc(220f) * delta;
		}
		this.scrollOffset4 = Math.Clamp(this.scrollOffset4, 0f, Math.Max(0f, contentHeight - list.Height));
		int target = this.GetAwardIndexAt(this.dragY, ref layout);
		// A result of -1 is decided against the separator's midpoint. With 3 public rows at 58
		// pixels and a 26 pixel separator, the threshold is 174 + 13 = 187. Below it the entry
		// becomes hidden.
		if (target == -1)
		{
			AwardEntry dragged = this.awardEntries[this.dragIndex];
			bool hidden = this.dragY > this.Multiply(layout.Start, layout.Step) + layout.End * 0.5f;
			if (dragged.isEnabled != hidden)
			{
				dragged.isEnabled = hidden;
				// When the flag changes, the entry is moved to the boundary between the public and
				// hidden groups, which keeps the public-first order.
				this.MoveBeforeHiddenAwards(ref this.dragIndex);
				this.orderChanged = true;
			}
		}
		else
		{
			// Any other result is clamped to a valid index before the entry is moved there.
			target = Math.Clamp(target, 0, this.awardEntries.Count - 1);
			if (target != this.dragIndex)
			{
				AwardEntry dragged = this.awardEntries[this.dragIndex];
				this.awardEntries.RemoveAt(this.dragIndex);
				this.awardEntries.Insert(target, dragged);
				this.dragIndex = target;
				bool hidden = false;
				// A moved entry becomes hidden if any entry before it is hidden. This keeps every
				// public entry ahead of the hidden ones.
				for (int i = 0; i < target; i++)
				{
					if (this.awardEntries[i].isEnabled)
					{
						hidden = true;
						break;
					}
				}
				dragged.isEnabled = hidden;
				this.orderChanged = true;
			}
		}
		// On release, drag and hover state are reset. The order is sent only if this drag changed
		// something.
		if (!this.ui.IsPointerDown())
		{
			this.dragIndex = -1;
			this.hoverIndex = -1;
			this.hoverTime = 0f;
			if (this.orderChanged)
			{
				this.PushAwardOrder();
				this.orderChanged = false;
			}
		}
	}

	private float Multiply(int count, int step)
	{
		return count * step;
	}

	/// <summary>
	/// Takes the entry out and reinserts it before the first hidden entry that remains, so it ends
	/// up as either the last public entry or the first hidden one. index is updated to the new
	/// position.
	/// </summary>
	private void MoveBeforeHiddenAwards(ref int index)
	{
		AwardEntry award = this.awardEntries[index];
		this.awardEntries.RemoveAt(index);
		int target = 0;
		for (; target < this.awardEntries.Count && !this.awardEntries[target].isEnabled; target++)
		{
		}
		this.awardEntries.Insert(target, award);
		index = target;
	}

	private void SetAwardHidden(int id, bool hidden)
	{
		// An id of 0 is ignored. Unhiding only removes the id from the set and leaves removed
		// messages and cleared avatar data as they are.
		if (id == 0)
		{
			return;
		}
		if (!hidden)
		{
			this.hiddenAwardIds.Remove(id);
			return;
		}
		this.hiddenAwardIds.Add(id);
		// Hiding removes that id's messages from the log, clears the cached avatar fields and
		// removes its toast.
		this.messageLog.RemoveByCategory(id);
		AtlasEntryInfo info;
		if (this.avatarById.TryGetValue(id, out info))
		{
			info.SourcePath = null;
			info.Brightness = 0f;
			info.Label = null;
			info.Rotation = 0f;
		}
		this.RemoveToast(id);
	}

	private bool TrySelectHouse(Vector2 point)
	{
		if (this.chatLines.Count == 0 || this.lineHeight <= 0f)
		{
			return false;
		}
		if (point.Y < this.listTop || point.Y >= this.listBottom)
		{
			return false;
		}
		int count = this.chatLines.Count;
		int rowFromBottom = (int)MathF.Floor((this.chatTop - point.Y) / this.lineHeight);
		int lineIndex = count - 1 - rowFromBottom;
		if (lineIndex < 0 || lineIndex >= count)
		{
			return false;
		}
		int entryIndex = this.chatLines[lineIndex].Item4;
		IReadOnlyList<LogBuffer.LogEntry> entries = this.messageLog.Entries();
		if (entryIndex < 0 || entryIndex >= entries.Count)
		{
			return false;
		}
		LogBuffer.LogEntry entry = entries[entryIndex];
		// Lines with category 0, and the player's own lines, cannot be selected.
		if (entry.Category == 0 || this.gameSession != null && entry.Category == this.gameSession.GetPlayerId())
		{
			return false;
		}
		AtlasEntryInfo info;
		this.avatarById.TryGetValue(entry.Category, out info);
		this.selectedId = entry.Category;
		// Without cached avatar info, the name falls back to the log entry's title and the numbers
		// fall back to 0.
		this.playerName2 = info?.Name ?? entry.Title;
		this.playerLevel = info != null ? info.OffsetX : 0;
		this.jobTitle = info?.Tag ?? "";
		this.jobStage = info != null ? info.OffsetY : 0;
		this.detailOpen = true;
		this.detailLines.Clear();
		// Detail fields are reset before RequestProfile, so old data does not show while the
		// profile loads.
		this.detailHidden = this.hiddenAwardIds.Contains(entry.Category);
		this.detailSubtitle = "";
		this.detailNote = "";
		this.ResetInputFlags();
		this.gameSession?.RequestProfile(entry.Category);
		return true;
	}

	private ValueTuple<float, float, float, float> ApplyMirror(Viewport viewport, ValueTuple<float, float, float, float> bounds)
	{
		if (!this.mirrored)
		{
			return bounds;
		}
		// Mirrors horizontally with x' = width − x − w. For example, x 24 and w 300 in an 800
		// pixel viewport give 476.
		return new ValueTuple<float, float, float, float>(viewport.Width - bounds.Item1 - bounds.Item3, bounds.Item2, bounds.Item3, bounds.Item4);
	}

	private ValueTuple<float, float, float, float> GetLayoutBounds(Viewport viewport)
	{
		// A cached HudLayout overrides the computed chat bounds.
		HudLayout? layout = this.GetCachedLayout(viewport);
		if (!layout.HasValue)
		{
			return this.GetChatBounds(viewport);
		}
		return ToTuple(layout.Value.GetChatInput());
	}

	private ValueTuple<float, float, float, float> GetChatBounds(Viewport viewport)
	{
		// docked includes the includeKeyboard bottom lift, undocked does not. A saved position is
		// applied to undocked.
		ValueTuple<float, float, float, float> docked = this.ApplyMirror(viewport, this.GetPanelBounds(viewport, true));
		if (!this.HasSavedPosition(viewport, "chat"))
		{
			return docked;
		}
		ValueTuple<float, float, float, float> undocked = this.ApplyMirror(viewport, this.GetPanelBounds(viewport, false));
		// raised means the lift moved the panel up by more than half a pixel. The saved position
		// may then not place the panel lower than the docked top.
		bool raised = docked.Item2 < undocked.Item2 - 0.5f;
		ValueTuple<float, float, float, float> bounds = this.OffsetRegion(viewport, "chat", undocked, true);
		if (raised && bounds.Item2 > docked.Item2)
		{
			bounds.Item2 = docked.Item2;
		}
		return bounds;
	}

	private static ValueTuple<float, float, float, float> ToTuple(Rectangle rect)
	{
		return new ValueTuple<float, float, float, float>((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
	}

	private ValueTuple<float, float, float, float> GetPanelBounds(Viewport viewport, bool includeKeyboard = true)
	{
		float scale = this.uiScaler.GetLayoutScale(viewport) * this.uiScale;
		bool portrait = viewport.Height > viewport.Width;
		// On mobile the panel is 0.9 of the button size tall. Elsewhere it matches the button
		// size.
		float height = IsMobilePlatform() ? this.GetButtonSize(viewport) * 0.9f : this.GetButtonSize(viewport);
		float left = this.MaxWithTopMargin(portrait, 24f);
		float bottom = this.MaxWithLeftMargin(portrait, 16f);
		int houseButtons;
		if (ActiveHouse == null || this.photoButtonHidden)
		{
			houseButtons = 0;
		}
		else
		{
			houseButtons = 1;
		}
		int buttonCount = houseButtons + 1;
		// In portrait, space is reserved on the right for the voice button plus the photo button
		// when it is shown: 1.34 button sizes each, plus 0.3 of the panel height.
		float reserved = portrait ? buttonCount * this.GetButtonSize(viewport) * 1.34f + height * 0.3f : 0f;
		// In landscape, the width is the larger of 300 scaled pixels and 35% of the viewport,
		// capped to the viewport minus both side margins.
		float width = portrait ? viewport.Width - left * 2f - reserved : Math.Min(viewport.Width - left * 2f, Math.Max(300f * scale, viewport.Width * 0.35f));
		// The bottom margin moves up to the zoom value plus 8 scaled pixels only when paused,
		// includeKeyboard is set and the zoom is positive.
		if (this.isPaused & includeKeyboard)
		{
			float zoom = ActiveSession?.GetZoom() ?? 0f;
			if (zoom > 0f)
			{
				bottom = Math.Max(bottom, zoom + 8f * scale);
			}
		}
		return new ValueTuple<float, float, float, float>(left, viewport.Height - height - bottom, width, height);
	}

	private bool ContainsPoint(float x, float y)
	{
		ValueTuple<float, float, float, float> bounds = this.GetLayoutBounds(base.GraphicsDevice.Viewport);
		float left = bounds.Item1;
		float top = bounds.Item2;
		float width = bounds.Item3;
		float height = bounds.Item4;
		// The test includes all four edges.
		return x >= left && x <= left + width && y >= top && y <= top + height;
	}

	private float GetIconSize(Viewport viewport)
	{
		return 34f * this.uiScaler.GetLayoutScale(viewport) * this.uiScale;
	}

	private float GetButtonSize(Viewport viewport)
	{
		float scale = this.uiScaler.GetLayoutScale(viewport) * this.uiScale;
		// At scale 1 this gives 39.1 on desktop, and 48.3 or 46.9 on mobile depending on whether
		// the aspect ratio is above 1.8.
		return 34f * scale * (IsMobilePlatform() ? (GetAspectRatio(viewport) > 1.8f ? 1.42f : 1.38f) : 1.15f);
	}

	private ValueTuple<float, float, float, float> GetVoiceBounds(Viewport viewport)
	{
		HudLayout? layout = this.GetCachedLayout(viewport);
		if (!layout.HasValue)
		{
			return this.OffsetRegion(viewport, "voice", this.ApplyMirror(viewport, this.GetVoiceIconBounds(viewport)), true);
		}
		return ToTuple(layout.Value.GetVoice());
	}

	private ValueTuple<float, float, float, float> GetVoiceIconBounds(Viewport viewport)
	{
		if (MuteSource == null || this.voiceButtonHidden)
		{
			// A zero rectangle means no button; IsPointInVoiceButton turns its zero width into a
			// miss.
			return new ValueTuple<float, float, float, float>(0f, 0f, 0f, 0f);
		}
		float size = this.GetButtonSize(viewport);
		float gap = size * 0.34f;
		ValueTuple<float, float, float, float> chat = this.GetPanelBounds(viewport, true);
		float x = chat.Item1 + chat.Item3 + gap;
		// The voice button moves one button and gap further right when the photo button is shown,
		// so the two do not overlap.
		if (ActiveHouse != null && !this.photoButtonHidden)
		{
			x += size + gap;
		}
		return new ValueTuple<float, float, float, float>(x, chat.Item2 + (chat.Item4 - size) / 2f, size, size);
	}

	private bool IsPointInVoiceButton(float x, float y)
	{
		ValueTuple<float, float, float, float> bounds = this.GetVoiceBounds(base.GraphicsDevice.Viewport);
		float left = bounds.Item1;
		float top = bounds.Item2;
		float width = bounds.Item3;
		float height = bounds.Item4;
		if (width <= 0f)
		{
			return false;
		}
		float centerX = left + width / 2f;
		float centerY = top + height / 2f;
		float radius = width / 2f;
		// The hit area is the circle inside the square, with radius width/2, not the whole
		// rectangle.
		return (x - centerX) * (x - centerX) + (y - centerY) * (y - centerY) <= radius * radius;
	}

	private ValueTuple<float, float, float, float> GetPhotoBounds(Viewport viewport)
	{
		HudLayout? layout = this.GetCachedLayout(viewport);
		if (!layout.HasValue)
		{
			return this.OffsetRegion(viewport, "photo", this.ApplyMirror(viewport, this.GetPhotoIconBounds(viewport)), true);
		}
		return ToTuple(layout.Value.GetPhoto());
	}

	private ValueTuple<float, float, float, float> GetPhotoIconBounds(Viewport viewport)
	{
		if (ActiveHouse == null || this.photoButtonHidden)
		{
			return new ValueTuple<float, float, float, float>(0f, 0f, 0f, 0f);
		}
		float size = this.GetButtonSize(viewport);
		float gap = size * 0.34f;
		ValueTuple<float, float, float, float> chat = this.GetPanelBounds(viewport, true);
		return new ValueTuple<float, float, float, float>(chat.Item1 + chat.Item3 + gap, chat.Item2 + (chat.Item4 - size) / 2f, size, size);
	}

	private bool IsPointInPhotoButton(float x, float y)
	{
		ValueTuple<float, float, float, float> bounds = this.GetPhotoBounds(base.GraphicsDevice.Viewport);
		float left = bounds.Item1;
		float top = bounds.Item2;
		float width = bounds.Item3;
		float height = bounds.Item4;
		if (width <= 0f)
		{
			return false;
		}
		float centerX = left + width / 2f;
		float centerY = top + height / 2f;
		float radius = width / 2f;
		return (x - centerX) * (x - centerX) + (y - centerY) * (y - centerY) <= radius * radius;
	}

	private void UpdateVoiceChat()
	{
		if (MuteSource == null)
		{
			return;
		}
		// The audio callback is attached once and the flag stops it being attached again on later
		// calls.
		if (!this.voiceHandlerBound)
		{
			MuteSource.DataReceived = new Action<byte[]>(this.SendAudioFrame);
			this.voiceHandlerBound = true;
		}
		MuteSource.SetVisible(!this.micTransmitOff);
		// Each call flips the enabled state. enabled is read again afterwards, so the message
		// below describes the new state.
		MuteSource.SetEnabled(!MuteSource.IsEnabled());
		bool enabled = MuteSource.IsEnabled();
		string message;
		if (enabled)
		{
			VoiceSink?.Flush();
		}
		else
		{
			// Turning voice off starts the queued music track and clears the queue.
			string track = this.pendingMusic;
			this.pendingMusic = "";
			this.PlayMusic(track);
		}
		message = !enabled ? Localize("보이스톡 꺼짐") : this.micTransmitOff ? Localize("보이스톡 켜짐 — 듣기 전용(설정에서 마이크 송출 꺼둠)") : MuteSource.IsPinned() ? Localize("보이스톡 켜짐 — 근처 사람과 대화") : Localize("보이스톡 켜짐 — 듣기만 됩니다(마이크를 열지 못했어요. 다른 앱이 쓰는 중이거나 Windows 마이크 권한 확인)");
		this.messageLog.Add("", message, AquaHighlight, 0);
	}

	private Rectangle GetToolbarBounds(Viewport viewport)
	{
		float scale = this.uiScaler.GetLayoutScale(viewport) * this.uiScale;
		// The aspect ratio is long side over short side, with the divisor floored at 1, so a
		// zero-sized viewport cannot divide by zero.
		float aspect = MathF.Max((float)viewport.Width, (float)viewport.Height) / MathF.Max(1f, MathF.Min((float)viewport.Width, (float)viewport.Height));
		float factor = IsMobilePlatform() ? (aspect > 1.8f ? 1.4f : 1f) : 1.12f;
		int size = (int)MathF.Round(38f * scale * factor);
		bool portrait = viewport.Height > viewport.Width;
		int top = (int)this.MaxWithBottomMargin(portrait, 36f);
		int right = (int)this.MaxWithRightMargin(portrait, 24f);
		return new Rectangle(viewport.Width - right - size, top, size, size);
	}

	private List<ValueTuple<MenuButton, Rectangle>> BuildToolButtons(Viewport viewport, bool showAll)
	{
		// The shared buttonSlots list is reused and cleared on every call, so a returned list is
		// overwritten by the next call.
		List<ValueTuple<MenuButton, Rectangle>> slots = this.buttonSlots;
		slots.Clear();
		Rectangle anchor = this.GetToolbarBounds(viewport);
		int size = anchor.Width;
		int gap = this.ui.Sc(8f);
		int top = anchor.Bottom + gap;
		if (showAll)
		{
			for (int i = 0; i < MenuEntries.Length; i++)
			{
				if (this.IsItemAvailable(in MenuEntries[i]))
				{
					// The full menu fills a two-column grid, with positions from NextVisibleIndex.
					slots.Add(new ValueTuple<MenuButton, Rectangle>(MenuEntries[i], GetToolButtonSlot(NextVisibleIndex(i), anchor, size, gap, top)));
				}
			}
		}
		else
		{
			int y = top;
			// Pinned keys form one column in pinned order. Keys that are unknown or unavailable
			// are skipped without leaving a gap.
			foreach (string key in this.pinnedMenuKeys)
			{
				LabelMatcher matcher = new LabelMatcher();
				matcher.Key = key;
				int index = Array.FindIndex<MenuButton>(MenuEntries, new Predicate<MenuButton>(matcher.Matches));
				if (index >= 0 && this.IsItemAvailable(in MenuEntries[index]))
				{
					slots.Add(new ValueTuple<MenuButton, Rectangle>(MenuEntries[index], new Rectangle(anchor.X, y, size, size)));
					y += size + gap;
				}
			}
		}
		return slots;
	}

	private static Rectangle GetToolButtonSlot(int index, Rectangle anchor, int size, int gap, int top)
	{
		int column = index % 2;
		int row = index / 2;
		// Column 0 sits one step left of the anchor and column 1 lines up with it. For example,
		// index 3 is column 1, row 1, at anchor.X and top + size + gap.
		return new Rectangle(anchor.X - (1 - column) * (size + gap), top + row * (size + gap), size, size);
	}

	/// <summary>
	/// Adds the key if absent, removes it if present, and saves settings on every toggle.
	/// </summary>
	private void ToggleBuddy(string key)
	{
		if (this.pinnedMenuKeys.Contains(key))
		{
			this.pinnedMenuKeys.Remove(key);
		}
		else
		{
			this.pinnedMenuKeys.Add(key);
		}
		this.SaveSettings();
	}
}
