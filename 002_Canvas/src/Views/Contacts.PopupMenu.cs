/*
 * Shows a family panel with three labels for the original family, the current family and the
 * children, plus a name field and four buttons for marriage, divorce, adding a child and removing
 * one. SetSnapshot stores a FamilySnapshot, and RefreshView rewrites the labels from it, using
 * placeholders while none is set. Each button handler reads the trimmed name field when clicked
 * and queues the matching host call through ClassicWindowHost.EnqueueUiAction. Divorce is queued
 * only after Confirm returns true.
 */
namespace Views;

using Apartments.Models;
using App;
using App.Panels;
using App.Scrolling;
using Canvas;
using Controls;
using Launcher;
using System;
using System.Drawing;
using System.Runtime.Versioning;

[SupportedOSPlatform("windows")]
internal sealed partial class ContactRowView : PanelBase
{
	/// <summary>Origin family, current family and children; a nickname field for the spouse or child; marriage, divorce, add and remove child (the HUD family panel's actions).</summary>
	public ContactRowView()
	{
		Text = "가족";
		_font1 = new FontSpec("맑은 고딕", 9f, App.GraphicsUnit.Point, App.FontStyle.Bold, 129);
		_font2 = new FontSpec("맑은 고딕", 9f, App.GraphicsUnit.Point, App.FontStyle.Regular, 129);
		_label1 = new TextLabel();
		_label2 = new TextLabel();
		_label3 = new TextLabel();
		// Layout cursor: each caption/value pair takes 44 units (caption 18 high at y, value 20
		// high at y + 18). After three pairs y = 12 + 3 × 44 = 144, and the field and buttons
		// stack below that.
		Int32 y = 12;
		foreach ((String caption, TextLabel label) in new[] { ("원가족 (부모)", _label1), ("현가족 (배우자/자녀)", _label2), ("자녀", _label3) })
		{
			var title = new TextLabel { Text = caption };
			title.SetPadding(ScalePoint(12, y));
			title.SetMargin(ScaleSize(276, 18));
			title.SetPadding(Color.FromArgb(160, 168, 180));
			title.Font = _font2;
			label.SetPadding(ScalePoint(12, y + 18));
			label.SetMargin(ScaleSize(276, 20));
			label.SetPadding(Color.White);
			label.Font = _font1;
			Controls.Add(title);
			Controls.Add(label);
			y += 44;
		}
		_nameField = new CharacterTextField();
		_nameField.SetPadding(ScalePoint(12, y));
		_nameField.SetMargin(ScaleSize(276, 26));
		// The button rows sit at y + 34 and y + 68, which is 178 and 212 after the loop. The name
		// is copied into a local before queuing, so the host gets the text as it was at the click,
		// and an empty field still queues the call with an empty name.
		_button1 = CreateButton("혼인신고", 12, y + 34, 134, 28, Color.FromArgb(76, 175, 80), _font1, () => { String name = InputText; ClassicWindowHost.EnqueueUiAction((MainGame host) => host.ProposeMarriage(name)); });
		// The divorce call is queued only when Confirm returns true; answering No queues nothing.
		_button2 = CreateButton("이혼신고", 154, y + 34, 134, 28, Color.FromArgb(120, 50, 50), _font1, () => { if (Confirm("이혼하면 가족방과 자녀 등록이 사라져요.\n(가족방 안 아이템도 잃게 돼요) 진행할까요?")) ClassicWindowHost.EnqueueUiAction((MainGame host) => host.DivorceSpouse()); });
		_button3 = CreateButton("자녀 등록", 12, y + 68, 134, 28, Color.FromArgb(70, 70, 70), _font1, () => { String name = InputText; ClassicWindowHost.EnqueueUiAction((MainGame host) => host.AddChild(name)); });
		_button4 = CreateButton("자녀 삭제", 154, y + 68, 134, 28, Color.FromArgb(70, 70, 70), _font1, () => { String name = InputText; ClassicWindowHost.EnqueueUiAction((MainGame host) => host.RemoveChild(name)); });
		foreach (Control2 control in new Control2[] { _nameField, _button1, _button2, _button3, _button4 })
		{
			Controls.Add(control);
		}
		SetMargin(Color.FromArgb(37, 37, 37));
		// Runs before any snapshot exists, so the panel opens with "-" in both family labels and
		// an empty children label.
		RefreshView();
		// Height is y + 108 = 252 units: the last button row starts at y + 68 and is 28 high,
		// which leaves 12 units below it.
		SetClientSize(ScaleValue(300), ScaleValue(y + 108));
	}

	public void SetSnapshot(FamilySnapshot snapshot)
	{
		_snapshot = snapshot;
		RefreshView();
	}
	private void SetSelected(Boolean value)
	{
		// Returns early when the value is unchanged; otherwise the labels are refreshed, although
		// RefreshView does not read _selected.
		if (_selected == value)
		{
			return;
		}
		_selected = value;
		RefreshView();
	}
	private void RefreshView()
	{
		// Both families come from the same snapshot, and a null snapshot yields null for each.
		Family original = _snapshot?.GetOriginal(), current = _snapshot?.GetCurrent();
		_label1.Text = original == null ? "-" : original.Spouse1 + " ♥ " + original.Spouse2;
		_label2.Text = current == null ? "-" : current.Spouse1 + " ♥ " + current.Spouse2;
		// Children are joined with ", ", so an empty children list and a missing snapshot both
		// produce an empty label.
		_label3.Text = current == null ? "" : String.Join(", ", current.Children);
	}
	private void PublishSelection()
	{
		// Copies the flag into a local so the queued action sends the value at call time, not
		// whatever _selected holds when the action runs.
		Boolean selected = _selected;
		ClassicWindowHost.EnqueueUiAction((MainGame host) => host.SetFamilyFlag(selected));
	}
	private void Select()
	{
		SetSelected(true);
	}
	private void Deselect()
	{
		SetSelected(false);
	}

	private void ShowMessage(String message)
	{
		ControlCapture.CaptureControl(this, message, Text, ViewKind.Ok, ViewAlignment.Information, ViewSize.First);
	}
	private Boolean Confirm(String message)
	{
		// Returns true only when the YesNo dialog returns ItemState.Saved; any other result counts
		// as No.
		return ControlCapture.CaptureControl(this, message, Text, ViewKind.YesNo, ViewAlignment.Question, ViewSize.Second) == ItemState.Saved;
	}

	#region fields

	private FamilySnapshot _snapshot;
	private Boolean _selected;
	private readonly ImageButton _button1;
	private readonly ImageButton _button2;
	private readonly ImageButton _button3;
	private readonly ImageButton _button4;
	private readonly TextLabel _label1;
	private readonly TextLabel _label2;
	private readonly TextLabel _label3;
	private readonly CharacterTextField _nameField;
	private readonly FontSpec _font1;
	private readonly FontSpec _font2;
	#endregion fields


	#region property

	/// <summary>
	/// Trimmed, so surrounding spaces never reach the marriage or child host calls.
	/// </summary>
	private String InputText =>
		_nameField.Text.Trim();
	#endregion property


	#region factory

	private ImageButton CreateButton(String text, Int32 x, Int32 y, Int32 width, Int32 height, Color color, FontSpec font, Action action)
	{
		// Wraps the parameterless action in an EventHandler, dropping the sender and the event
		// args.
		EventHandler handle = (object s, EventArgs @event) => action();
		ImageButton button = new();
		button.Text = text;
		button.SetPadding(ScalePoint(x, y));
		button.SetMargin(ScaleSize(width, height));
		button.Font = font;
		button.SetFlatStyle(Phase.Init);
		button.SetPadding(Color.White);
		button.SetMargin(color);
		button.SetUseMnemonic(false);
		button.SetMargin(Cursors.PointingHand());
		button.SetCanSelect(false);
		button.Accent().SetBorderSize(0);
		button.SetMargin(handle);
		return button;
	}
	#endregion factory
}
