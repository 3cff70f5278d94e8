/*
 * Holds five mutable values: a target id and name, a loaded flag, a text and a maximum length.
 * Equality, hashing, ToString, Clone and Deconstruct all read the same five fields. Two instances
 * are equal exactly when every field matches. Clone and Deconstruct give those values back,
 * Deconstruct in constructor order.
 */
namespace Imaging;

internal sealed class MemoSnapshot : System.IEquatable<MemoSnapshot>
{
	private int targetId;

	private string targetName;

	private bool loaded;

	private string text;

	private int maxLength;

	public MemoSnapshot(int targetId, string targetName, bool loaded, string text, int maxLength)
	{
		this.targetId = targetId;
		this.targetName = targetName;
		this.loaded = loaded;
		this.text = text;
		this.maxLength = maxLength;
	}

	/// <summary>
	/// Type identity that equality and hashing include; both sides must report the same type for
	/// Equals to succeed.
	/// </summary>
	private System.Type EqualityContract
	{
		get
		{
			return typeof(MemoSnapshot);
		}
	}

	[System.Runtime.CompilerServices.SpecialName]
	public int GetTargetId()
	{
		return this.targetId;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetTargetId(int value)
	{
		this.targetId = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public string GetTargetName()
	{
		return this.targetName;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetTargetName(string value)
	{
		this.targetName = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public bool IsLoaded()
	{
		return this.loaded;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetLoaded(bool value)
	{
		this.loaded = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public string GetText()
	{
		return this.text;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetText(string value)
	{
		this.text = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public int GetMaxLength()
	{
		return this.maxLength;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetMaxLength(int value)
	{
		this.maxLength = value;
	}

	/// <summary>
	/// Produces text such as MemoSnapshot { TargetId = 7, TargetName = Box, Loaded = True, Text =
	/// hi, MaxLen = 40 }; the last label is MaxLen, not MaxLength.
	/// </summary>
	public override string ToString()
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append("MemoSnapshot");
		stringBuilder.Append(" { ");
		if (this.PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Appends the fields in declaration order and returns true, so ToString adds the space before
	/// the closing brace. A null name or text appends nothing, leaving a label such as TargetName =
	/// with no value. The stack check throws rather than overflowing if printing recurses too
	/// deeply.
	/// </summary>
	private bool PrintMembers(System.Text.StringBuilder builder)
	{
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("TargetId = ");
		builder.Append(this.GetTargetId().ToString());
		builder.Append(", TargetName = ");
		builder.Append((object)this.GetTargetName());
		builder.Append(", Loaded = ");
		builder.Append(this.IsLoaded().ToString());
		builder.Append(", Text = ");
		builder.Append((object)GetText());
		builder.Append(", MaxLen = ");
		builder.Append(this.GetMaxLength().ToString());
		return true;
	}

	public static bool operator !=(MemoSnapshot left, MemoSnapshot right)
	{
		return !(left == right);
	}

	public static bool operator ==(MemoSnapshot left, MemoSnapshot right)
	{
		// Reference-equal operands, including two nulls, are equal. Otherwise a null left side
		// gives false, and a non-null one defers to Equals, which handles a null right side.
		return (object)left == (object)right || ((object)left != null && left.Equals(right));
	}

	/// <summary>
	/// Combines the type hash with each field in the order Equals compares them, so equal instances
	/// hash alike. Every field is mutable, so changing one after the object is stored as a
	/// dictionary key or set member moves it to a different bucket.
	/// </summary>
	public override int GetHashCode()
	{
		return ((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(targetId)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(targetName)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(loaded)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(text)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(maxLength);
	}

	public override bool Equals(object other)
	{
		return this.Equals(other as MemoSnapshot);
	}

	public bool Equals(MemoSnapshot other)
	{
		// Strings compare ordinally and case-sensitively, and two null strings count as equal.
		return (object)this == other || (other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<int>.Default.Equals(targetId, other.targetId) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(targetName, other.targetName) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(loaded, other.loaded) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(text, other.text) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(maxLength, other.maxLength));
	}

	/// <summary>
	/// Returns a new instance with the same five values; the strings are shared, which is harmless
	/// because strings cannot change.
	/// </summary>
	public MemoSnapshot Clone()
	{
		return new MemoSnapshot(this);
	}

	private MemoSnapshot(MemoSnapshot original)
	{
		targetId = original.targetId;
		targetName = original.targetName;
		loaded = original.loaded;
		text = original.text;
		maxLength = original.maxLength;
	}

	public void Deconstruct(out int targetId, out string targetName, out bool loaded, out string text, out int maxLength)
	{
		targetId = this.GetTargetId();
		targetName = this.GetTargetName();
		loaded = this.IsLoaded();
		text = GetText();
		maxLength = this.GetMaxLength();
	}
}
