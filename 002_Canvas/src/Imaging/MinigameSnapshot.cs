/*
 * Carries minigame settings: three integers named job, mats and sp, a list of tinted ingredient
 * icons, a name-keyed dictionary of icon sheets, a matchOld flag, and trap timing in milliseconds.
 * Every field except the dictionary has a getter and a setter. The dictionary can be given only at
 * construction or through an object initializer. Equality, hashing, ToString, Clone and
 * Deconstruct cover the same eight fields. The list and the dictionary are compared and copied by
 * reference, not by content.
 */
using System.Collections.Generic;
using Models;

namespace Imaging;

internal sealed class MinigameSnapshot : System.IEquatable<MinigameSnapshot>
{
	private int job;

	private int mats;

	private int sp;

	/// <summary>
	/// Compared, hashed and cloned by reference, so two snapshots built from separate lists with
	/// equal ingredients are not equal.
	/// </summary>
	private System.Collections.Generic.List<MgIngredient> ingredients;

	/// <summary>
	/// Readonly behind the NewSheets init accessor, so the dictionary cannot be replaced after
	/// construction, though its contents can still change.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<string, IconPixels> newSheets;

	private bool matchOld;

	private int trapAtMs;

	private int trapLenMs;

	/// <summary>
	/// matchOld, trapAtMs and trapLenMs are optional and default to false, 0 and 0. The list and
	/// dictionary passed in are stored as given, not copied, so later changes by the caller show
	/// through.
	/// </summary>
	public MinigameSnapshot(int job, int mats, int sp, System.Collections.Generic.List<MgIngredient> ingredients, System.Collections.Generic.Dictionary<string, IconPixels> NewSheets, bool matchOld = false, int trapAtMs = 0, int trapLenMs = 0)
	{
		this.job = job;
		this.mats = mats;
		this.sp = sp;
		this.ingredients = ingredients;
		newSheets = NewSheets;
		this.matchOld = matchOld;
		this.trapAtMs = trapAtMs;
		this.trapLenMs = trapLenMs;
	}

	private System.Type EqualityContract
	{
		get
		{
			return typeof(MinigameSnapshot);
		}
	}

	[System.Runtime.CompilerServices.SpecialName]
	public int GetJob()
	{
		return this.job;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetJob(int value)
	{
		this.job = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public int GetMats()
	{
		return this.mats;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetMats(int value)
	{
		this.mats = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public int GetSp()
	{
		return this.sp;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetSp(int value)
	{
		this.sp = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public System.Collections.Generic.List<MgIngredient> GetIngredients()
	{
		return this.ingredients;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetIngredients(System.Collections.Generic.List<MgIngredient> value)
	{
		this.ingredients = value;
	}

	/// <summary>
	/// With only an init accessor, assignment works only in the constructor or an object
	/// initializer. For example, new MinigameSnapshot(...) { NewSheets = sheets } replaces the
	/// constructor argument, because the initializer runs afterwards.
	/// </summary>
	public System.Collections.Generic.Dictionary<string, IconPixels> NewSheets
	{
		get
		{
			return this.newSheets;
		}
		init
		{
			this.newSheets = value;
		}
	}

	[System.Runtime.CompilerServices.SpecialName]
	public bool GetMatchOld()
	{
		return this.matchOld;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetMatchOld(bool value)
	{
		this.matchOld = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public int GetTrapAtMs()
	{
		return this.trapAtMs;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetTrapAtMs(int value)
	{
		this.trapAtMs = value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public int GetTrapLenMs()
	{
		return this.trapLenMs;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public void SetTrapLenMs(int value)
	{
		this.trapLenMs = value;
	}

	public override string ToString()
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append("MinigameSnapshot");
		stringBuilder.Append(" { ");
		if (this.PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	/// <summary>
	/// The list and dictionary print as their type names, not their contents, since neither type
	/// overrides ToString. The other fields print as numbers or as True or False.
	/// </summary>
	private bool PrintMembers(System.Text.StringBuilder builder)
	{
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("Job = ");
		builder.Append(this.GetJob().ToString());
		builder.Append(", Mats = ");
		builder.Append(this.GetMats().ToString());
		builder.Append(", Sp = ");
		builder.Append(this.GetSp().ToString());
		builder.Append(", Ingredients = ");
		builder.Append((object)this.GetIngredients());
		builder.Append(", NewSheets = ");
		builder.Append((object)this.NewSheets);
		builder.Append(", MatchOld = ");
		builder.Append(this.GetMatchOld().ToString());
		builder.Append(", TrapAtMs = ");
		builder.Append(this.GetTrapAtMs().ToString());
		builder.Append(", TrapLenMs = ");
		builder.Append(this.GetTrapLenMs().ToString());
		return true;
	}

	public static bool operator !=(MinigameSnapshot left, MinigameSnapshot right)
	{
		return !(left == right);
	}

	public static bool operator ==(MinigameSnapshot left, MinigameSnapshot right)
	{
		return (object)left == (object)right || ((object)left != null && left.Equals(right));
	}

	public override int GetHashCode()
	{
		// The list and dictionary hash by reference. Replacing either with an equal-content copy
		// changes the hash, while editing their contents does not.
		return (((((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(job)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(mats)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(sp)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<MgIngredient>>.Default.GetHashCode(ingredients)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Collections.Generic.Dictionary<string, IconPixels>>.Default.GetHashCode(newSheets)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(matchOld)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(trapAtMs)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(trapLenMs);
	}

	public override bool Equals(object other)
	{
		return this.Equals(other as MinigameSnapshot);
	}

	public bool Equals(MinigameSnapshot other)
	{
		// Because ingredients and NewSheets compare by reference, this is true only when both
		// snapshots share the same list and dictionary instances, as a clone does.
		return (object)this == other || (other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<int>.Default.Equals(job, other.job) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(mats, other.mats) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(sp, other.sp) && System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<MgIngredient>>.Default.Equals(ingredients, other.ingredients) && System.Collections.Generic.EqualityComparer<System.Collections.Generic.Dictionary<string, IconPixels>>.Default.Equals(newSheets, other.newSheets) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(matchOld, other.matchOld) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(trapAtMs, other.trapAtMs) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(trapLenMs, other.trapLenMs));
	}

	/// <summary>
	/// Shallow copy: the clone and the original share one ingredient list and one sheet dictionary.
	/// Adding to either one's list shows in both, and the two stay equal.
	/// </summary>
	public MinigameSnapshot Clone()
	{
		return new MinigameSnapshot(this);
	}

	private MinigameSnapshot(MinigameSnapshot original)
	{
		job = original.job;
		mats = original.mats;
		sp = original.sp;
		ingredients = original.ingredients;
		newSheets = original.newSheets;
		matchOld = original.matchOld;
		trapAtMs = original.trapAtMs;
		trapLenMs = original.trapLenMs;
	}

	/// <summary>
	/// Outputs in constructor order, so new MinigameSnapshot(a, b, c, d, e, f, g, h) deconstructs
	/// back to a through h.
	/// </summary>
	public void Deconstruct(out int job, out int mats, out int sp, out System.Collections.Generic.List<MgIngredient> ingredients, out System.Collections.Generic.Dictionary<string, IconPixels> NewSheets, out bool matchOld, out int trapAtMs, out int trapLenMs)
	{
		job = this.GetJob();
		mats = this.GetMats();
		sp = this.GetSp();
		ingredients = this.GetIngredients();
		NewSheets = this.NewSheets;
		matchOld = this.GetMatchOld();
		trapAtMs = this.GetTrapAtMs();
		trapLenMs = this.GetTrapLenMs();
	}
}
