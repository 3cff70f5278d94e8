/*
 * Holds overlays in insertion order, exposed read-only, and finds or removes them by Id.
 */
using System.Collections.Generic;

namespace App.Region;
public sealed class OverlayList
{
	private readonly List<Overlay> overlays = new List<Overlay>();

	public IReadOnlyList<Overlay> Overlays
	{
		get
		{
			return this.overlays;
		}
	}

	public void AddOverlay(Overlay overlay)
	{
		this.overlays.Add(overlay);
	}

	public void ClearOverlays()
	{
		this.overlays.Clear();
	}

	public Overlay FindOverlay(int id)
	{
		foreach (Overlay overlay in this.overlays)
		{
			if (overlay.Id == id)
			{
				return overlay;
			}
		}
		return null;
	}

	public void RemoveOverlay(int id)
	{
		// Id 0 is ignored; otherwise only the last overlay with that Id is removed, while
		// FindOverlay returns the first.
		if (id == 0)
		{
			return;
		}
		for (int index = this.overlays.Count - 1; index >= 0; index--)
		{
			if (this.overlays[index].Id == id)
			{
				this.overlays.RemoveAt(index);
				return;
			}
		}
	}

	public sealed class Overlay
	{
		public string Text = "";

		public int Id;

		public uint Sprite;

		public uint Variant = 1U;

		public int Frame;

		public string Tooltip = "";

		public int OffsetX;

		public int OffsetY;

		public int Width;

		public bool Visible;

		public string Label = "";

		public int Layer;

		public int Order;

		public int Duration;

		public int Speed;

		public bool Looping;

		public bool Finished;

		public int Index = -1;
	}
}
