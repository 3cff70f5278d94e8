/*
 * Holds club data with value semantics. ClubRow is one club entry: an id, a name, a role and an
 * owner flag. ClubSnapshot pairs two lists of such rows. Each type compares equal only to an
 * instance of its own exact type whose fields all match, and hashes the same fields. Each prints
 * as "TypeName { ... }", copies itself through Clone, and deconstructs its fields in constructor
 * order.
 */
namespace Models{
internal sealed class ClubRow:global::System.IEquatable<ClubRow>
{
	private global::System.Int64 id;

	private global::System.String name;

	private global::System.String role;

	private global::System.Boolean owner;

	/// <summary>
	/// Type identity used by Equals and mixed into the hash. The class is sealed, so it is always
	/// ClubRow and only ClubRow instances can compare equal.
	/// </summary>
	private global::System.Type EqualityContract => typeof(global::Models.ClubRow);

	public ClubRow(global::System.Int64 id,global::System.String name,global::System.String role,global::System.Boolean owner)
	{
		this.id = id;

		this.name = name;

		this.role = role;

		this.owner = owner;
	}

	public global::System.Int64 GetId() => this.id;

	public void SetId(global::System.Int64 value)
	{
		this.id = value;
	}

	public global::System.String GetName() => this.name;

	public void SetName(global::System.String value)
	{
		this.name = value;
	}

	public global::System.String GetRole() => this.role;

	public void SetRole(global::System.String value)
	{
		this.role = value;
	}

	public global::System.Boolean GetOwner() => this.owner;

	public void SetOwner(global::System.Boolean value)
	{
		this.owner = value;
	}

	/// <summary>
	/// Builds text such as "ClubRow { No = 5, Name = Chess, Role = admin, Owner = True }".
	/// </summary>
	public override global::System.String ToString()
	{
		global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();

		builder.Append("ClubRow");

		builder.Append(" { ");

		// PrintMembers always returns true, so a space is always written before the closing brace.
		if (this.PrintMembers(builder))
		builder.Append(' ');

		builder.Append('}');

		return builder.ToString();
	}

	private global::System.Boolean PrintMembers(global::System.Text.StringBuilder builder)
	{
		// Throws InsufficientExecutionStackException instead of overflowing the stack if printing
		// nests too deeply.
		global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

		// The id is printed under the label "No", not "Id".
		builder.Append("No = ");

		builder.Append(this.GetId().ToString());

		builder.Append(", Name = ");

		builder.Append(this.GetName());

		builder.Append(", Role = ");

		builder.Append(this.GetRole());

		builder.Append(", Owner = ");

		builder.Append(this.GetOwner().ToString());

		return true;
	}

	public static global::System.Boolean operator !=(global::Models.ClubRow left,global::Models.ClubRow right) => !(left == right);

	/// <summary>
	/// Two nulls are equal through ReferenceEquals. A null left side with a non-null right side
	/// gives false. Otherwise the comparison goes to Equals, which handles a null right side.
	/// </summary>
	public static global::System.Boolean operator ==(global::Models.ClubRow left,global::Models.ClubRow right) => global::System.Object.ReferenceEquals(left,right)||left is not null&&left.Equals(right);

	/// <summary>
	/// Folds the type hash and each field hash in declaration order, multiplying by -1521134295
	/// before each addition. Overflow wraps silently in the default unchecked context. Any two rows
	/// that Equals accepts produce the same hash.
	/// </summary>
	public override global::System.Int32 GetHashCode() => (((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract)*-1521134295+global::System.Collections.Generic.EqualityComparer<global::System.Int64>.Default.GetHashCode(this.id))*-1521134295+global::System.Collections.Generic.EqualityComparer<global::System.String>.Default.GetHashCode(this.name))*-1521134295+global::System.Collections.Generic.EqualityComparer<global::System.String>.Default.GetHashCode(this.role))*-1521134295+global::System.Collections.Generic.EqualityComparer<global::System.Boolean>.Default.GetHashCode(this.owner);

	public override global::System.Boolean Equals(global::System.Object other) => this.Equals(other as global::Models.ClubRow);

	/// <summary>
	/// Strings go through the default comparer, which uses ordinal string equality. Names that
	/// differ only in case are unequal, and two null names count as equal.
	/// </summary>
	public global::System.Boolean Equals(global::Models.ClubRow other)=> global::System.Object.ReferenceEquals(this,other)||other is not null&&this.EqualityContract == other.EqualityContract&&global::System.Collections.Generic.EqualityComparer<global::System.Int64>.Default.Equals(this.id,other.id)&&global::System.Collections.Generic.EqualityComparer<global::System.String>.Default.Equals(this.name,other.name)&&global::System.Collections.Generic.EqualityComparer<global::System.String>.Default.Equals(this.role,other.role)&&global::System.Collections.Generic.EqualityComparer<global::System.Boolean>.Default.Equals(this.owner,other.owner);

	/// <summary>
	/// Returns a new row with the same four field values. Strings are immutable, so later setter
	/// calls on either row do not affect the other.
	/// </summary>
	public global::Models.ClubRow Clone() => new global::Models.ClubRow(this);

	private ClubRow(global::Models.ClubRow original)
	{
		this.id = original.id;

		this.name = original.name;

		this.role = original.role;

		this.owner = original.owner;
	}

	/// <summary>
	/// Outputs are read through the getters in constructor order, so positional patterns match (id,
	/// name, role, owner).
	/// </summary>
	public void Deconstruct(out global::System.Int64 id,out global::System.String name,out global::System.String role,out global::System.Boolean owner)
	{
		id = this.GetId();

		name = this.GetName();

		role = this.GetRole();

		owner = this.GetOwner();
	}
}

internal sealed class ClubSnapshot:global::System.IEquatable<global::Models.ClubSnapshot>
{
	/// <summary>
	/// The list passed to the constructor or SetMine is stored as is, not copied. Changes made
	/// through that reference show up in this snapshot.
	/// </summary>
	private global::System.Collections.Generic.List<global::Models.ClubRow> mine;

	private global::System.Collections.Generic.List<global::Models.ClubRow> publicClubs;

	private global::System.Type EqualityContract => typeof(global::Models.ClubSnapshot);

	public ClubSnapshot(global::System.Collections.Generic.List<global::Models.ClubRow> mine,global::System.Collections.Generic.List<global::Models.ClubRow> publicClubs)
	{
		this.mine = mine;

		this.publicClubs = publicClubs;
	}

	/// <summary>
	/// Returns the live stored list, not a copy.
	/// </summary>
	public global::System.Collections.Generic.List<global::Models.ClubRow> GetMine() => this.mine;

	public void SetMine(global::System.Collections.Generic.List<global::Models.ClubRow> value)
	{
		this.mine = value;
	}

	public global::System.Collections.Generic.List<global::Models.ClubRow> GetPublic() => this.publicClubs;

	public void SetPublic(global::System.Collections.Generic.List<global::Models.ClubRow> value)
	{
		this.publicClubs = value;
	}

	public override global::System.String ToString()
	{
		global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();

		builder.Append("ClubSnapshot");

		builder.Append(" { ");

		if (this.PrintMembers(builder))
		builder.Append(' ');

		builder.Append('}');

		return builder.ToString();
	}

	private global::System.Boolean PrintMembers(global::System.Text.StringBuilder builder)
	{
		global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

		builder.Append("Mine = ");

		// List<T> does not override ToString, so this appends the list's type name rather than its
		// rows.
		builder.Append(this.GetMine());

		builder.Append(", Public = ");

		builder.Append(this.GetPublic());

		return true;
	}

	public static global::System.Boolean operator !=(global::Models.ClubSnapshot left,global::Models.ClubSnapshot right) => !(left == right);

	public static global::System.Boolean operator ==(global::Models.ClubSnapshot left,global::Models.ClubSnapshot right) => global::System.Object.ReferenceEquals(left,right)||left is not null&&left.Equals(right);

	/// <summary>
	/// Uses each list's reference-based hash, so the hash ignores the rows inside the lists.
	/// </summary>
	public override global::System.Int32 GetHashCode() => (global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract)*-1521134295+global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::Models.ClubRow>>.Default.GetHashCode(this.mine))*-1521134295+global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::Models.ClubRow>>.Default.GetHashCode(this.publicClubs);

	public override global::System.Boolean Equals(global::System.Object other) => this.Equals(other as global::Models.ClubSnapshot);

	/// <summary>
	/// Lists are compared by reference. Two snapshots holding equal rows in different List
	/// instances are unequal, while snapshots sharing the same list instances are equal.
	/// </summary>
	public global::System.Boolean Equals(global::Models.ClubSnapshot other)=> global::System.Object.ReferenceEquals(this,other)||other is not null&&this.EqualityContract == other.EqualityContract&&global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::Models.ClubRow>>.Default.Equals(this.mine,other.mine)&&global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::Models.ClubRow>>.Default.Equals(this.publicClubs,other.publicClubs);

	/// <summary>
	/// Shallow copy: the clone shares both list instances with this snapshot, so adding a row
	/// through one shows in the other.
	/// </summary>
	public global::Models.ClubSnapshot Clone() => new global::Models.ClubSnapshot(this);

	private ClubSnapshot(global::Models.ClubSnapshot original)
	{
		this.mine = original.mine;

		this.publicClubs = original.publicClubs;
	}

	public void Deconstruct(
	out global::System.Collections.Generic.List<global::Models.ClubRow> mine,
	out global::System.Collections.Generic.List<global::Models.ClubRow> publicClubs)
	{
		mine = this.GetMine();

		publicClubs = this.GetPublic();
	}
}
}
