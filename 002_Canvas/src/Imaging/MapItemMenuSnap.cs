/*
 * Holds six values (id, name, two flags, an anchor point and an optional label) as a mutable
 * object with value semantics. Equals, GetHashCode, ToString, Clone and Deconstruct all walk the
 * same six fields in the same order. Two separate instances with equal fields therefore compare
 * equal and hash alike. Changing a field through a setter changes that result.
 */
namespace Imaging
{
	internal sealed class MapItemMenuSnap :
		System.IEquatable<MapItemMenuSnap>
	{
		private long id;
		private string name;
		private bool cycle;
		private bool toggle;
		private System.Drawing.Point anchor;
		/// <summary>
		/// Optional and null unless passed to the constructor; after construction it can only be
		/// set through the init accessor of ToggleLabel, for example in a with-style object
		/// initializer.
		/// </summary>
		private string toggleLabel;

		/// <summary>
		/// Values are stored as given with no checks, so a null name or label is accepted and later
		/// prints as an empty segment in ToString.
		/// </summary>
		public MapItemMenuSnap(long id, string name, bool cycle, bool toggle, System.Drawing.Point anchor, string ToggleLabel = null)
		{
			this.id = id;
			this.name = name;
			this.cycle = cycle;
			this.toggle = toggle;
			this.anchor = anchor;
			this.toggleLabel = ToggleLabel;
		}
		/// <summary>
		/// Mixed into both Equals and GetHashCode; because the class is sealed it is the same for
		/// every instance, so it only adds a constant to the hash and never makes Equals false on
		/// its own.
		/// </summary>
		private System.Type EqualityContract
		{
			get
			{
				return typeof(MapItemMenuSnap);
			}
		}
		public long GetId()
		{
			return id;
		}
		/// <summary>
		/// Every setter changes a field that Equals and GetHashCode read, so an instance must not
		/// be mutated while it is a dictionary key or a hash-set member, or it will no longer be
		/// found.
		/// </summary>
		public void SetId(long value)
		{
			id = value;
		}
		public string GetName()
		{
			return name;
		}
		public void SetName(string value)
		{
			name = value;
		}
		public bool GetCycle()
		{
			return cycle;
		}
		public void SetCycle(bool value)
		{
			cycle = value;
		}
		public bool GetToggle()
		{
			return toggle;
		}
		public void SetToggle(bool value)
		{
			toggle = value;
		}
		public System.Drawing.Point GetAnchor()
		{
			return anchor;
		}
		public void SetAnchor(System.Drawing.Point value)
		{
			anchor = value;
		}
		public string ToggleLabel
		{
			get
			{
				return toggleLabel;
			}
			init
			{
				toggleLabel = value;
			}
		}

		/// <summary>
		/// Produces text such as "MapItemMenuSnap { Id = 3, Name = Door, Cycle = True, Toggle =
		/// False, Anchor = {X=10,Y=20}, ToggleLabel =  }", with nulls appended as nothing.
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("MapItemMenuSnap");
			stringBuilder.Append(" { ");
			// PrintMembers always returns true here, so the space before the closing brace is
			// always added.
			if (this.PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}
		private bool PrintMembers(System.Text.StringBuilder stringBuilder)
		{
			// Throws InsufficientExecutionStackException instead of overflowing the stack when
			// little stack is left.
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			stringBuilder.Append("Id = ");
			stringBuilder.Append(this.GetId().ToString());
			stringBuilder.Append(", Name = ");
			stringBuilder.Append((object)this.GetName());
			stringBuilder.Append(", Cycle = ");
			stringBuilder.Append(this.GetCycle().ToString());
			stringBuilder.Append(", Toggle = ");
			stringBuilder.Append(this.GetToggle().ToString());
			stringBuilder.Append(", Anchor = ");
			stringBuilder.Append(this.GetAnchor().ToString());
			stringBuilder.Append(", ToggleLabel = ");
			stringBuilder.Append((object)this.ToggleLabel);
			return true;
		}
		public static bool operator !=(MapItemMenuSnap left, MapItemMenuSnap right)
		{
			return !(left == right);
		}
		public static bool operator ==(MapItemMenuSnap left, MapItemMenuSnap right)
		{
			// The reference test covers both-null (true) and same-instance; a null left with a
			// non-null right falls through to false without calling Equals on null.
			return (object)left == (object)right || ((object)left != null && left.Equals(right));
		}
		public override int GetHashCode()
		{
			// Folds the hashes left to right: start from the type's hash, then for each field
			// multiply by -1521134295 and add that field's hash; null strings contribute 0.
			return (((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(id)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(name)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(cycle)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(toggle)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Drawing.Point>.Default.GetHashCode(anchor)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(toggleLabel);
		}
		public override bool Equals(object? obj)
		{
			return this.Equals(obj as MapItemMenuSnap);
		}
		public bool Equals(MapItemMenuSnap? other)
		{
			// Strings compare by ordinal, case-sensitive value, so "Door" and "door" make two
			// instances unequal.
			return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<long>.Default.Equals(id, other.id) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(name, other.name) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(cycle, other.cycle) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(toggle, other.toggle) && System.Collections.Generic.EqualityComparer<System.Drawing.Point>.Default.Equals(anchor, other.anchor) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(toggleLabel, other.toggleLabel));
		}
		/// <summary>
		/// The copy shares the same string references, but strings are immutable and Point is a
		/// struct, so later setter calls on either copy never affect the other.
		/// </summary>
		public MapItemMenuSnap Clone()
		{
			return new MapItemMenuSnap(this);
		}
		private MapItemMenuSnap(MapItemMenuSnap original)
		{
			id = original.id;
			name = original.name;
			cycle = original.cycle;
			toggle = original.toggle;
			anchor = original.anchor;
			toggleLabel = original.toggleLabel;
		}
		/// <summary>
		/// Outputs follow constructor order, so var (id, name, cycle, toggle, anchor, label) = snap
		/// unpacks all six fields.
		/// </summary>
		public void Deconstruct(out long id, out string name, out bool cycle, out bool toggle, out System.Drawing.Point anchor, out string ToggleLabel)
		{
			id = this.GetId();
			name = this.GetName();
			cycle = this.GetCycle();
			toggle = this.GetToggle();
			anchor = this.GetAnchor();
			ToggleLabel = this.ToggleLabel;
		}
	}
}
