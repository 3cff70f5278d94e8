/*
 * Shows the contact list as an owner-drawn list box with an All/Favourites filter, a search field
 * and four action buttons. SetContacts replaces the backing list, and RefreshList rebuilds the
 * rows from it through the active filter and then the search text. Selection changes re-evaluate
 * the buttons through UpdateActionButtons. OnDrawItem paints each row as a status dot, the name
 * and a star, and OnListMouseClick hit-tests that same star box to toggle a favourite. Every
 * action is queued to the host through ClassicWindowHost.EnqueueUiAction with the contact captured
 * when it was clicked.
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
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using FontStyle = App.FontStyle;
using GraphicsUnit = App.GraphicsUnit;
using Pen = App.Pen;
using SolidBrush = Controls.SolidBrush;

[SupportedOSPlatform("windows")]
internal sealed partial class ContactListView : PanelBase
{
	/// <summary>
	/// Active filter; it starts at the enum default All (0), and the constructor's
	/// UpdateFilterButtons call highlights the button to match.
	/// </summary>
	private ContactFilter _type;
	/// <summary>
	/// Full unfiltered list from the last SetContacts call; RefreshList always rebuilds the rows
	/// from this list, never from the list box.
	/// </summary>
	private List<Contact> _contacts;
	/// <summary>
	/// Trimmed search text; an empty value means the search step is skipped entirely.
	/// </summary>
	private String _findText;
	private readonly ItemListBox _viewport;
	private readonly ImageButton _btnFilterAll;
	private readonly ImageButton _btnFilterFavorites;
	private readonly ImageButton _btnSelectedPrimary;
	private readonly ImageButton _btnOnlinePrimary;
	private readonly ImageButton _btnOnlineSecondary;
	private readonly ImageButton _btnSelectedSecondary;
	private readonly CharacterTextField _search;

	public ContactListView()
	{
		Text = "친구";
		_contacts = new List<Contact>();
		_findText = "";
		// All coordinates in the constructor are in unscaled units and pass through ScalePoint,
		// ScaleSize or Scale.
		_btnFilterAll = CreateFilterButton("전체", 8, 8, 70, ShowAll);
		_btnFilterFavorites = CreateFilterButton("즐겨찾기", 82, 8, 80, ShowFavorites);
		_search = new CharacterTextField();
		_search.SetPadding(ScalePoint(170, 8));
		_search.SetMargin(ScaleSize(122, 24));
		// Each change to the field's Text re-filters the list through OnSearchTextChanged.
		_search.AddTextChanged(OnSearchTextChanged);
		_viewport = new ItemListBox();
		((Control2)_viewport).SetPadding(ScalePoint(8, 40));
		_viewport.SetMargin(ScaleSize(284, 300));
		_viewport.SetMargin(ListBoxStyle.OwnerDraw);
		_viewport.SetMargin(Scale(32));
		_viewport.SetMargin(Color.FromArgb(45, 45, 45));
		_viewport.SetMargin(new ItemPaintHandler(OnDrawItem));
		_viewport.SetMargin(new EventHandler(OnSelectionChanged));
		// A double-click takes the same path as the 쪽지 button, and the Delete key takes the same
		// path as the 절교 button.
		_viewport.AddDoubleClick((s, e) => ActivateSelected());
		_viewport.AddMouseUp(OnListMouseClick);
		_viewport.AddKeyDown((s, e) => { if (e.KeyCode == KeyCategory.Delete) OnDeleteRequested(s, e); });
		// The top pair of buttons acts on any selected contact; the bottom pair is enabled only
		// for an online one (see UpdateActionButtons).
		_btnSelectedPrimary = CreateButton("쪽지", 8, 348, 138, Color.FromArgb(70, 70, 70), ActivateSelected);
		_btnSelectedSecondary = CreateButton("절교", 154, 348, 138, Color.FromArgb(120, 50, 50), DeleteSelected);
		_btnOnlinePrimary = CreateButton("소환", 8, 380, 138, Color.FromArgb(70, 70, 70), EditSelected);
		_btnOnlineSecondary = CreateButton("이동", 154, 380, 138, Color.FromArgb(70, 70, 70), RenameSelected);
		foreach (Control2 control in new Control2[] { _btnFilterAll, _btnFilterFavorites, _search, _viewport, _btnSelectedPrimary, _btnSelectedSecondary, _btnOnlinePrimary, _btnOnlineSecondary })
		{
			Controls.Add(control);
		}
		SetMargin(Color.FromArgb(37, 37, 37));
		// These run once here so the highlight and the enabled states match the starting filter
		// and selection before the first SetContacts call.
		UpdateFilterButtons();
		UpdateActionButtons();
		SetClientSize(Scale(300), Scale(414));
	}

	/// <summary>
	/// StarSize and StarMargin are shared by OnDrawItem and OnListMouseClick, so changing either
	/// one moves both the drawn star and its click box.
	/// </summary>
	private Int32 StarSize =>
		Scale(14);
	private Int32 StarMargin =>
		Scale(8);

	private ImageButton CreateButton(String text, Int32 x, Int32 y, Int32 width, Color color, Action action)
	{
		// Wraps the parameterless action in an EventHandler, dropping the sender and the event
		// args.
		EventHandler handle = (object s, EventArgs @event) => action();
		ImageButton button = new();
		button.Text = text;
		button.SetPadding(ScalePoint(x, y));
		button.SetMargin(ScaleSize(width, 26));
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

	private ImageButton CreateFilterButton(String text, Int32 x, Int32 y, Int32 width, Action action)
	{
		EventHandler handle = (object s, EventArgs @event) => action();
		ImageButton button = new();
		button.Text = text;
		button.SetPadding(ScalePoint(x, y));
		button.SetMargin(ScaleSize(width, 24));
		button.SetFlatStyle(Phase.Init);
		button.SetPadding(Color.White);
		button.SetMargin(Color.FromArgb(50, 50, 50));
		button.Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Bold, FontStyle.Point, 129);
		button.SetMargin(Cursors.PointingHand());
		button.SetCanSelect(false);
		button.Accent().SetBorderSize(0);
		button.SetMargin(handle);
		return button;
	}

	public void SetContacts(List<Contact> contacts)
	{
		// Remembers the selected contact's Name before the rows are rebuilt, because RefreshList
		// clears all items.
		String? str = (_viewport.DefaultFont as Contact)?.Name;
		_contacts = contacts;
		RefreshList();
		if (str != null)
		{
			// Restores the selection by name: the first row whose Name equals the remembered one
			// wins. With duplicate names, a different contact of that name can be reselected; if
			// no row matches, this loop selects nothing.
			for (Int32 i = 0; i < _viewport.get_Items().Count; i++)
			{
				if (_viewport.get_Items().GetItemAt(i) is Contact s && s.Name == str)
				{
					_viewport.SetPadding(i);
					break;
				}
			}
		}
		// Runs even when nothing was reselected, so the buttons reflect whatever selection
		// remains.
		UpdateActionButtons();
	}

	/// <summary>Rebuilds the list rows from the contacts, the active filter and the search text.</summary>
	private void RefreshList()
	{
		_viewport.GetTabIndex();
		_viewport.get_Items().Clear();
		// Filters are applied in order, favourites first and then the name search. For example,
		// with Favorites active and the text "ㅁㅅ", only favourite contacts whose name initials
		// contain ㅁㅅ are added.
		IEnumerable<Contact> child = _contacts;
		if (_type == ContactFilter.Favorites)
		{
			child = child.Where(f => f.Favorite);
		}
		if (!String.IsNullOrEmpty(_findText))
		{
			child = child.Where(MatchesSearch);
		}
		foreach (Contact current in child)
		{
			_viewport.get_Items().Add(current);
		}
		_viewport.GetCursor();
	}
	private void SetFilter(ContactFilter type)
	{
		// Pressing the already active filter button returns here without rebuilding the list.
		if (_type == type)
		{
			return;
		}
		_type = type;
		UpdateFilterButtons();
		RefreshList();
	}
	private void UpdateFilterButtons()
	{
		// The active filter's button gets the lighter (80,80,80) background; the other button gets
		// the base (50,50,50).
		_btnFilterAll.SetMargin((_type == ContactFilter.All) ? Color.FromArgb(80, 80, 80) : Color.FromArgb(50, 50, 50));
		_btnFilterFavorites.SetMargin((_type == ContactFilter.Favorites) ? Color.FromArgb(80, 80, 80) : Color.FromArgb(50, 50, 50));
	}
	private Contact? SelectedContact =>
		_viewport.DefaultFont as Contact;

	/// <summary>Enables the action buttons that apply to the selected contact.</summary>
	private void UpdateActionButtons()
	{
		// 쪽지 and 절교 need any selection, while 소환 and 이동 also need Online. An offline selected
		// contact therefore leaves the bottom row disabled.
		Contact? contact = SelectedContact;
		Boolean hasSelection = contact != null;
		_btnSelectedSecondary.SetEnabled(hasSelection);
		_btnSelectedPrimary.SetEnabled(hasSelection);
		Boolean online = contact != null && contact.Online;
		_btnOnlineSecondary.SetEnabled(online);
		_btnOnlinePrimary.SetEnabled(online);
	}

	/// <summary>
	/// Runs the action only when a contact is selected; with no selection, every handler routed
	/// through here does nothing.
	/// </summary>
	private void WithSelectedContact(Action<Contact> action)
	{
		Contact? val = SelectedContact;
		if (val != null)
		{
			action(val);
		}
	}

	private void DeleteSelected()
	{
		// The record is captured at click time, so the queued host call receives that contact's No
		// and Name even if the list changes before the call runs.
		WithSelectedContact((Contact contact) => ClassicWindowHost.EnqueueUiAction((MainGame host) => host.DeleteContact(contact.No, contact.Name)));
	}
	private void OpenContact(Contact contact)
	{
		ClassicWindowHost.EnqueueUiAction((MainGame host) => host.SubmitWithMessage(contact.No, contact.Name));
	}
	private void ActivateSelected()
	{
		WithSelectedContact(OpenContact);
	}

	private void OnDrawItem(Object? sender, ItemPaintEventArgs e)
	{
		// A negative index is skipped, and rows whose item is not a Contact are left unpainted.
		if (e.Index() < 0)
		{
			return;
		}
		Contact? contact = _viewport.get_Items().GetItemAt(e.Index()) as Contact;
		if (contact == null)
		{
			return;
		}
		e.DrawBackground();
		// A row counts as selected when its State contains ContentFlags.Text; it then gets
		// (60,60,60) instead of the list's (45,45,45).
		Boolean selected = (e.State() & ContentFlags.Text) == ContentFlags.Text;
		using (SolidBrush background = new(selected ? Color.FromArgb(60, 60, 60) : Color.FromArgb(45, 45, 45)))
		{
			e.Graphics().FillRectangle(background, e.Bounds());
		}

		// The status dot is centred vertically. If Scale returns its argument, a 32-high row gives
		// dotY = Y + (32 - 10) / 2 = Y + 11. The dot is green when Online and grey otherwise.
		Int32 dotSize = Scale(10);
		Int32 dotX = e.Bounds().X + Scale(8);
		Int32 dotY = e.Bounds().Y + (e.Bounds().Height - dotSize) / 2;
		using (SolidBrush dot = new(contact.Online ? Color.FromArgb(76, 175, 80) : Color.FromArgb(120, 120, 120)))
		{
			e.Graphics().SetSmoothingMode(GraphicsState2.AntiAlias);
			e.Graphics().FillEllipse(dot, dotX, dotY, dotSize, dotSize);
		}

		Color color = contact.Online ? Color.White : Color.FromArgb(180, 180, 180);
		// The name box stops short of the star area, whose width is starReserve = StarSize + 2 ×
		// StarMargin. For example, 14 + 16 = 30, so a 284-wide row at unit scale starts the text
		// at X + 28 and makes it 284 - 10 - 20 - 30 = 224 wide.
		Int32 starReserve = StarSize + StarMargin * 2;
		Rectangle rect = new(
			dotX + dotSize + Scale(10),
			e.Bounds().Y,
			e.Bounds().Width - dotSize - Scale(20) - starReserve,
			e.Bounds().Height);
		App.TextPainter.DrawText(e.Graphics(), contact.Name, e.Font() ?? _viewport.Font, rect, color, Capabilities.Append | Capabilities.Import);

		// The star sits StarMargin from the right edge and is centred vertically; OnListMouseClick
		// recomputes the same box, so both must change together.
		Int32 starLeft = e.Bounds().Right - StarSize - StarMargin;
		Int32 starY = e.Bounds().Y + (e.Bounds().Height - StarSize) / 2;
		DrawStar(e.Graphics(), starLeft, starY, StarSize, contact.Favorite, ScaleFactor);
		using Pen pen = new(Color.FromArgb(60, 60, 60), 1f);
		// The separator is drawn on the row's last pixel line, inside its bounds.
		e.Graphics().DrawLine(pen, e.Bounds().X, e.Bounds().Bottom - 1, e.Bounds().Right, e.Bounds().Bottom - 1);
	}
	private static void DrawStar(Graphics2 graphics, Int32 starLeft, Int32 starY, Int32 starSize, Boolean favorite, Single scale)
	{
		graphics.SetSmoothingMode(GraphicsState2.AntiAlias);
		// Builds a five-pointed star from 10 vertices that alternate between outer and inner
		// radius. It starts straight up at -π/2 and steps π/5 (36°), with the inner radius at 0.4
		// of the outer; for example, size 14 gives radii 7 and 2.8.
		Single centerX = starLeft + starSize / 2f;
		Single centerY = starY + starSize / 2f;
		Single outerRadius = starSize / 2f;
		Single innerRadius = outerRadius * 0.4f;
		using (PathContext path = new())
		{
			PointF[] array = new PointF[10];
			for (Int32 i = 0; i < 10; i++)
			{
				Double angle = -Math.PI / 2 + i * Math.PI / 5d;
				Single radius = (i % 2 == 0) ? outerRadius : innerRadius;
				array[i] = new((Single)(centerX + radius * Math.Cos(angle)), (Single)(centerY + radius * Math.Sin(angle)));
			}

			path.StrokePolyline(array);
			// Only favourites are filled gold, but every star gets the outline, so a non-favourite
			// shows as a hollow star.
			if (favorite)
			{
				using (SolidBrush fill = new(Color.FromArgb(255, 196, 0)))
				{
					graphics.FillPath(fill, path);
				}
			}

			using Pen pen = new(Color.FromArgb(220, 180, 0), 1.2f * Math.Max(1f, scale * 0.8f));
			// The outline width is 1.2 × max(1, scale × 0.8): 1.2 at scale 1 and 1.92 at scale 2,
			// and never below 1.2.
			graphics.DrawPath(pen, path);
		}
	}

	private void OnListMouseClick(Object? sender, MouseArgs e)
	{
		// Maps the click location to a row index; any index outside the item range is ignored.
		Int32 index = _viewport.SetPadding(e.Location);
		if (index < 0 || index >= _viewport.get_Items().Count)
		{
			return;
		}
		Contact? contact = _viewport.get_Items().GetItemAt(index) as Contact;
		if (contact == null)
		{
			return;
		}
		Rectangle rect = _viewport.GetItemRectangle(index);
		Int32 starLeft = rect.Right - StarSize - StarMargin;
		Int32 starY = rect.Y + (rect.Height - StarSize) / 2;
		// The hit box is the star's square grown by 2 pixels on every side; clicks anywhere else
		// on the row do nothing here.
		if (new Rectangle(starLeft - 2, starY - 2, StarSize + 4, StarSize + 4).Contains(e.Location))
		{
			// Replaces the row with a record copy whose Favorite is flipped, then sends that new
			// value to the host. _contacts is not changed here, and the next RefreshList rebuilds
			// the rows from it.
			Boolean favorite = !contact.Favorite;
			_viewport.get_Items().SetItemAt(index, contact with { Favorite = favorite });
			ClassicWindowHost.EnqueueUiAction((MainGame host) => host.SetFavorite(contact.No, favorite));
		}
	}

	private void OnDeleteRequested(Object? sender, EventArgs e)
	{
		DeleteSelected();
	}
	private void EditSelected()
	{
		WithSelectedContact((Contact contact) => ClassicWindowHost.EnqueueUiAction((MainGame host) => host.EditContact(contact.No)));
	}
	private void RenameSelected()
	{
		WithSelectedContact((Contact contact) => ClassicWindowHost.EnqueueUiAction((MainGame host) => host.RenameContact(contact.No)));
	}
	private void ShowAll()
	{
		SetFilter(ContactFilter.All);
	}
	private void ShowFavorites()
	{
		SetFilter(ContactFilter.Favorites);
	}
	private void OnSearchTextChanged(Object? sender, EventArgs e)
	{
		// Uses only the field's Text, trimmed and without any IME composition, and then rebuilds
		// the rows.
		_findText = _search.Text?.Trim() ?? "";
		RefreshList();
	}
	private void OnSelectionChanged(Object? sender, EventArgs e)
	{
		UpdateActionButtons();
	}

	/// <summary>Search predicate on the contact name.</summary>
	private Boolean MatchesSearch(Contact contact)
	{
		// Matches either a case-insensitive substring or, when the query is only leading
		// consonants, a substring of the name's initials. For example, "김민수" becomes "ㄱㅁㅅ", so the
		// query "ㅁㅅ" matches.
		return TextSearch.ContainsSearchText(contact.Name, _findText);
	}

	/// <summary>Contact list filter.</summary>
	private enum ContactFilter
	{
		All = 0,
		Favorites = 1,
	}
}
