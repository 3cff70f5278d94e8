/*
 * Holds one shop entry as fourteen private values behind Get/Set method pairs, and gives the entry
 * value-style equality. Equals, the == and != operators and GetHashCode all work over the same
 * fields plus EqualityContract, so two rows with equal values compare equal and hash alike. The
 * layer list is the exception: it is compared by list reference, not by its elements. Clone and
 * Deconstruct copy the fields one by one, and ToString writes them in a fixed labelled order.
 * Setters mutate in place, so a row changed after being used as a dictionary or set key changes
 * its hash.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Imaging;

internal sealed class ShopRow : IEquatable<ShopRow>
{
	private long Number { get; set; }

	private string Name { get; set; }

	private string IconKey { get; set; }

	private long Price { get; set; }

	private long Point { get; set; }

	private long Count { get; set; }

	private bool Affordable { get; set; }

	private bool CantWear { get; set; }

	private string Stats { get; set; }

	private string Opts { get; set; }

	private bool Tintable { get; set; }

	private bool Equipped { get; set; }

	private List<int> Layers { get; set; }

	private int BulkMax { get; set; }

	/// <summary>
	/// Stores every argument as given, with no null checks or copying; the caller's layers list
	/// becomes this row's list, so later changes to it show up here. bulkMax is 0 when omitted.
	/// </summary>
	public ShopRow(long number, string name, string iconKey, long price, long point, long count, bool affordable, bool cantWear, string stats, string opts, bool tintable, bool equipped, List<int> layers, int bulkMax = 0)
	{
		Number = number;
		Name = name;
		IconKey = iconKey;
		Price = price;
		Point = point;
		Count = count;
		Affordable = affordable;
		CantWear = cantWear;
		Stats = stats;
		Opts = opts;
		Tintable = tintable;
		Equipped = equipped;
		Layers = layers;
		BulkMax = bulkMax;
	}

	/// <summary>
	/// Always typeof(ShopRow), and the class is sealed, so the type check in Equals passes for any
	/// two rows; it only feeds a constant into GetHashCode.
	/// </summary>
	private Type EqualityContract
	{
		get
		{
			return typeof(ShopRow);
		}
	}

	public long GetNumber()
	{
		return Number;
	}

	public void SetNumber(long value)
	{
		Number = value;
	}

	public string GetName()
	{
		return Name;
	}

	public void SetName(string value)
	{
		Name = value;
	}

	public string GetIconKey()
	{
		return IconKey;
	}

	public void SetIconKey(string value)
	{
		IconKey = value;
	}

	public long GetPrice()
	{
		return Price;
	}

	public void SetPrice(long value)
	{
		Price = value;
	}

	public long GetPoint()
	{
		return Point;
	}

	public void SetPoint(long value)
	{
		Point = value;
	}

	public long GetCount()
	{
		return Count;
	}

	public void SetCount(long value)
	{
		Count = value;
	}

	public bool GetAffordable()
	{
		return Affordable;
	}

	public void SetAffordable(bool value)
	{
		Affordable = value;
	}

	public bool GetCantWear()
	{
		return CantWear;
	}

	public void SetCantWear(bool value)
	{
		CantWear = value;
	}

	public string GetStats()
	{
		return Stats;
	}

	public void SetStats(string value)
	{
		Stats = value;
	}

	public string GetOpts()
	{
		return Opts;
	}

	public void SetOpts(string value)
	{
		Opts = value;
	}

	public bool GetTintable()
	{
		return Tintable;
	}

	public void SetTintable(bool value)
	{
		Tintable = value;
	}

	public bool GetEquipped()
	{
		return Equipped;
	}

	public void SetEquipped(bool value)
	{
		Equipped = value;
	}

	public List<int> GetLayers()
	{
		return Layers;
	}

	public void SetLayers(List<int> value)
	{
		Layers = value;
	}

	public int GetBulkMax()
	{
		return BulkMax;
	}

	public void SetBulkMax(int value)
	{
		BulkMax = value;
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("ShopRow");
		stringBuilder.Append(" { ");
		// PrintMembers always returns true, so the output always has a space before the closing
		// brace, e.g. "ShopRow { No = 5, Name = ..., BulkMax = 0 }".
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		// Throws InsufficientExecutionStackException instead of overflowing the stack if
		// formatting nests too deeply.
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		// Labels here differ from the property names in two places: Number prints as "No" and
		// Equipped as "Eq".
		builder.Append("No = ");
		builder.Append(GetNumber().ToString());
		builder.Append(", Name = ");
		builder.Append(GetName());
		builder.Append(", IconKey = ");
		builder.Append(GetIconKey());
		builder.Append(", Price = ");
		builder.Append(GetPrice().ToString());
		builder.Append(", Point = ");
		builder.Append(GetPoint().ToString());
		builder.Append(", Count = ");
		builder.Append(GetCount().ToString());
		builder.Append(", Affordable = ");
		builder.Append(GetAffordable().ToString());
		builder.Append(", CantWear = ");
		builder.Append(GetCantWear().ToString());
		builder.Append(", Stats = ");
		builder.Append(GetStats());
		builder.Append(", Opts = ");
		builder.Append(GetOpts());
		builder.Append(", Tintable = ");
		builder.Append(GetTintable().ToString());
		builder.Append(", Eq = ");
		builder.Append(GetEquipped().ToString());
		builder.Append(", Layers = ");
		// Uses the object overload, so the text is whatever List<int>.ToString returns (the type
		// name), not the layer values; a null list appends nothing.
		builder.Append((object)GetLayers());
		builder.Append(", BulkMax = ");
		builder.Append(GetBulkMax().ToString());
		return true;
	}

	public static bool operator !=(ShopRow left, ShopRow right)
	{
		return !(left == right);
	}

	public static bool operator ==(ShopRow left, ShopRow right)
	{
		// The reference check covers both-null (true) and same-instance cases; a null left with a
		// non-null right gives false without calling Equals on null.
		return (object)left == right || ((object)left != null && left.Equals(right));
	}

	public override int GetHashCode()
	{
		// Each step multiplies the running hash by -1521134295 and adds the next field's hash, in
		// the same field order Equals uses; the products overflow and wrap in the default
		// unchecked context. Layers contributes its reference-based hash, and a null string or
		// list hashes to 0.
		return (((((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Number)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(IconKey)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Price)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Point)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Count)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Affordable)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(CantWear)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Stats)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Opts)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Tintable)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Equipped)) * -1521134295 + EqualityComparer<List<int>>.Default.GetHashCode(Layers)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(BulkMax);
	}

	public override bool Equals(object obj)
	{
		// Any object that is not a ShopRow becomes null through the as cast and therefore compares
		// unequal.
		return Equals(obj as ShopRow);
	}

	public bool Equals(ShopRow other)
	{
		// Short-circuits on the first differing field. Strings compare by ordinal content, while
		// Layers compares by reference, so two rows whose lists hold the same numbers but are
		// different instances are not equal.
		return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<long>.Default.Equals(Number, other.Number) && EqualityComparer<string>.Default.Equals(Name, other.Name) && EqualityComparer<string>.Default.Equals(IconKey, other.IconKey) && EqualityComparer<long>.Default.Equals(Price, other.Price) && EqualityComparer<long>.Default.Equals(Point, other.Point) && EqualityComparer<long>.Default.Equals(Count, other.Count) && EqualityComparer<bool>.Default.Equals(Affordable, other.Affordable) && EqualityComparer<bool>.Default.Equals(CantWear, other.CantWear) && EqualityComparer<string>.Default.Equals(Stats, other.Stats) && EqualityComparer<string>.Default.Equals(Opts, other.Opts) && EqualityComparer<bool>.Default.Equals(Tintable, other.Tintable) && EqualityComparer<bool>.Default.Equals(Equipped, other.Equipped) && EqualityComparer<List<int>>.Default.Equals(Layers, other.Layers) && EqualityComparer<int>.Default.Equals(BulkMax, other.BulkMax));
	}

	/// <summary>
	/// Shallow copy: the clone shares the same Layers list, so it compares equal to the original,
	/// and adding to the list through either row affects both.
	/// </summary>
	public ShopRow Clone()
	{
		return new ShopRow(this);
	}

	private ShopRow(ShopRow original)
	{
		Number = original.Number;
		Name = original.Name;
		IconKey = original.IconKey;
		Price = original.Price;
		Point = original.Point;
		Count = original.Count;
		Affordable = original.Affordable;
		CantWear = original.CantWear;
		Stats = original.Stats;
		Opts = original.Opts;
		Tintable = original.Tintable;
		Equipped = original.Equipped;
		Layers = original.Layers;
		BulkMax = original.BulkMax;
	}

	/// <summary>
	/// Lets callers write var (number, name, ...) = row with the fourteen outputs in constructor
	/// order.
	/// </summary>
	public void Deconstruct(out long number, out string name, out string iconKey, out long price, out long point, out long count, out bool affordable, out bool cantWear, out string stats, out string opts, out bool tintable, out bool equipped, out List<int> layers, out int bulkMax)
	{
		number = GetNumber();
		name = GetName();
		iconKey = GetIconKey();
		price = GetPrice();
		point = GetPoint();
		count = GetCount();
		affordable = GetAffordable();
		cantWear = GetCantWear();
		stats = GetStats();
		opts = GetOpts();
		tintable = GetTintable();
		equipped = GetEquipped();
		layers = GetLayers();
		bulkMax = GetBulkMax();
	}
}
