/*
 * Presents one axis of a Viewport2 as a scroll-style range, with the axis picked by the flag given
 * at construction; writes to Origin, Extent, Limit and IsFixed are ignored.
 */
using Input;
using System;

namespace App.Layout;

public class AxisAdapter {
	private readonly Viewport2 viewport;

	private readonly bool vertical;

	private int step = 16;

	private bool enabled = true;

	internal AxisAdapter(Viewport2 aa, bool ab) {
		viewport = aa;
		vertical = ab;
	}

	public int Position {
		get {
			if (!vertical) {
				return viewport.akn;
			}
			return viewport.ako;
		}
		set {
			if (vertical) {
				// Passes the current horizontal value back unchanged, so moving one axis leaves
				// the other in place.
				viewport.A(viewport.akn, value);
			} else {
				viewport.A(value, viewport.ako);
			}
		}
	}

	public int Origin {
		get {
			return 0;
		}
		set {
		}
	}

	public int Extent {
		get {
			// Clamps a negative size to zero; for example, a width of -5 reports 0.
			return Math.Max(0, vertical ? viewport.n().Height : viewport.n().Width);
		}
		set {
		}
	}

	public int Limit {
		get {
			if (!vertical) {
				return viewport.af();
			}
			return viewport.aG();
		}
		set {
		}
	}

	public int Step {
		get {
			return step;
		}
		set {
			step = value;
		}
	}

	public bool IsFixed {
		get {
			if (!vertical) {
				return viewport.o();
			}
			return viewport.O();
		}
		set {
		}
	}

	public bool IsEnabled {
		get {
			return enabled;
		}
		set {
			enabled = value;
		}
	}
}
