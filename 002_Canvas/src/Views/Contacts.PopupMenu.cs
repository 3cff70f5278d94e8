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
	public void SetSnapshot(FamilySnapshot snapshot)
	{
		_snapshot = snapshot;
		RefreshView();
	}
	private void SetSelected(Boolean value)
	{
		// Returning early skips a redraw when the state does not change.
		if (_selected == value)
		{
			return;
		}
		_selected = value;
		RefreshView();
	}
	private void RefreshView()
	{
		Family original = _snapshot?.GetOriginal(), current = _snapshot?.GetCurrent();
		_label1.Text = original == null ? "-" : original.Spouse1 + " ♥ " + original.Spouse2;
		_label2.Text = current == null ? "-" : current.Spouse1 + " ♥ " + current.Spouse2;
		_label3.Text = current == null ? "" : String.Join(", ", current.Children);
		_button4.SetMargin(_selected ? Color.FromArgb(76, 175, 80) : Color.FromArgb(70, 70, 70));
	}
	private void PublishSelection()
	{
		// The value is copied now, so the queued action reports the state at the time it was
		// enqueued, not when it runs.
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
		// Only the ItemState.Saved result counts as yes; every other result, including a dismissed
		// prompt, counts as no.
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

	private String InputText =>
		_nameField.Text.Trim();
	#endregion property


	#region factory

	private ImageButton CreateButton(String text, Int32 x, Int32 y, Int32 width, Int32 height, Color color, FontSpec font, Action action)
	{
		// The handler ignores its sender and arguments and only runs the given action.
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
