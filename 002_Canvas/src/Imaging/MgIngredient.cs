/*
 * Pairs icon pixel data with an optional tint as a mutable value object. Equals, GetHashCode,
 * ToString, Clone and Deconstruct all use the same two fields. Two ingredients are equal when
 * their icons match under IconPixels' own equality and their tints match.
 */
using Models;

namespace Imaging;

internal sealed class MgIngredient : System.IEquatable<MgIngredient>
{
	private IconPixels icon;

	/// <summary>
	/// Null means no tint; null and 0 count as different values for equality and hashing.
	/// </summary>
	private System.Nullable<uint> tint;

	public MgIngredient(IconPixels icon, System.Nullable<uint> tint)
	{
		this.icon = icon;
		this.tint = tint;
	}

	private System.Type EqualityContract
	{
		get
		{
			return typeof(MgIngredient);
		}
	}

	[System.Runtime.CompilerServices.SpecialName]
	public IconPixels GetIcon()
	{
		return this.icon;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetIcon(IconPixels value)
	{
		this.icon = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public System.Nullable<uint> GetTint()
	{
		return this.tint;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetTint(System.Nullable<uint> value)
	{
		this.tint = value;
	}

	public override string ToString()
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append("MgIngredient");
		stringBuilder.Append(" { ");
		if (this.PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	/// <summary>
	/// An absent tint prints as nothing, giving Tint = with no value, because the ToString of an
	/// empty Nullable returns an empty string. The icon prints through IconPixels' own ToString, or
	/// as nothing if it is null.
	/// </summary>
	private bool PrintMembers(System.Text.StringBuilder builder)
	{
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("Icon = ");
		builder.Append((object)this.GetIcon());
		builder.Append(", Tint = ");
		builder.Append(this.GetTint().ToString());
		return true;
	}

	public static bool operator !=(MgIngredient left, MgIngredient right)
	{
		return !(left == right);
	}

	public static bool operator ==(MgIngredient left, MgIngredient right)
	{
		return (object)left == (object)right || ((object)left != null && left.Equals(right));
	}

	public override int GetHashCode()
	{
		// Hashes the type, the icon and the tint in the order Equals compares them. Changing
		// either field after insertion into a hashed collection changes this value.
		return (System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<IconPixels>.Default.GetHashCode(icon)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Nullable<uint>>.Default.GetHashCode(tint);
	}

	public override bool Equals(object other)
	{
		return this.Equals(other as MgIngredient);
	}

	public bool Equals(MgIngredient other)
	{
		return (object)this == other || (other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<IconPixels>.Default.Equals(icon, other.icon) && System.Collections.Generic.EqualityComparer<System.Nullable<uint>>.Default.Equals(tint, other.tint));
	}

	/// <summary>
	/// Copies both fields; the clone shares the same IconPixels instance as the original.
	/// </summary>
	public MgIngredient Clone()
	{
		return new MgIngredient(this);
	}

	private MgIngredient(MgIngredient original)
	{
		icon = original.icon;
		tint = original.tint;
	}

	public void Deconstruct(out IconPixels icon, out System.Nullable<uint> tint)
	{
		icon = this.GetIcon();
		tint = this.GetTint();
	}
}
