/*
 * Holds lab setting rows and a snapshot that wraps a list of them. Both are mutable classes with
 * value-style equality, text output, copying and deconstruction. LabRow compares, hashes and
 * prints all eight of its fields, so two separately built rows with the same values are equal.
 * LabsSnapshot does the same for its single list field. Because List<T> keeps reference equality,
 * two snapshots are equal only when they share one list instance, and Clone gives a snapshot over
 * that same list.
 */
using System;
using System.Collections.Generic;

namespace Models;

/// <summary>
/// A row is either a plain on/off entry or, with isSlider set, one that also carries min, max and
/// value. Nothing here checks that min ≤ value ≤ max, so callers must keep that range. Equality and
/// hashing read the mutable fields, so a row must not be changed while it is a key in a hash-based
/// collection.
/// </summary>
internal sealed class LabRow : IEquatable<LabRow>
{
    private string key;
    private string label;
    private string description;
    private bool isOn;
    private bool isSlider;
    private int min;
    private int max;
    private int value;
    /// <summary>
    /// The optional arguments default the slider fields to false and 0, so a three-string-plus-bool
    /// call builds a plain toggle row.
    /// </summary>
    public LabRow(string key, string label, string description, bool isOn, bool isSlider = false, int min = 0, int max = 0, int value = 0)
    {
        this.key = key;
        this.label = label;
        this.description = description;
        this.isOn = isOn;
        this.isSlider = isSlider;
        this.min = min;
        this.max = max;
        this.value = value;
    }

    /// <summary>
    /// The class is sealed, so this is always typeof(LabRow); Equals still compares it, so a row
    /// only matches instances of exactly this type.
    /// </summary>
    private Type EqualityContract => typeof(LabRow);

    public string GetKey()
    {
        return key;
    }

    public void SetKey(string newValue)
    {
        key = newValue;
    }

    public string GetLabel()
    {
        return label;
    }

    public void SetLabel(string newValue)
    {
        label = newValue;
    }

    public string GetDescription()
    {
        return description;
    }

    public void SetDescription(string newValue)
    {
        description = newValue;
    }

    public bool GetIsOn()
    {
        return isOn;
    }

    public void SetIsOn(bool newValue)
    {
        isOn = newValue;
    }

    public bool GetIsSlider()
    {
        return isSlider;
    }

    public void SetIsSlider(bool newValue)
    {
        isSlider = newValue;
    }

    public int GetMin()
    {
        return min;
    }

    public void SetMin(int newValue)
    {
        min = newValue;
    }

    public int GetMax()
    {
        return max;
    }

    public void SetMax(int newValue)
    {
        max = newValue;
    }

    public int GetValue()
    {
        return value;
    }

    public void SetValue(int newValue)
    {
        value = newValue;
    }

    /// <summary>
    /// Produces one line such as LabRow { Key = k, Label = L, Desc = d, On = True, IsSlider =
    /// False, Min = 0, Max = 0, Value = 0 }. The description is shown under the name Desc.
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append("LabRow");
        stringBuilder.Append(" { ");
        // PrintMembers always returns true, so the space before the closing brace is always added.
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing when the stack is
        // nearly used up.
        global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Key = ");
        builder.Append((object)GetKey());
        builder.Append(", Label = ");
        builder.Append((object)GetLabel());
        builder.Append(", Desc = ");
        builder.Append((object)GetDescription());
        builder.Append(", On = ");
        builder.Append(GetIsOn());
        builder.Append(", IsSlider = ");
        builder.Append(GetIsSlider());
        builder.Append(", Min = ");
        builder.Append(GetMin());
        builder.Append(", Max = ");
        builder.Append(GetMax());
        builder.Append(", Value = ");
        builder.Append(GetValue());
        return true;
    }

    public static bool operator !=(LabRow left, LabRow right)
    {
        return !(left == right);
    }

    /// <summary>
    /// The reference check makes null == null true. A null left with a non-null right gives false,
    /// and otherwise Equals handles a null right.
    /// </summary>
    public static bool operator ==(LabRow left, LabRow right)
    {
        if ((object)left == right)
        {
            return true;
        }
        if ((object)left == null)
        {
            return false;
        }
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Starts from the type's hash and, for each field in declaration order, multiplies the
        // running value by -1521134295 and adds that field's hash.
        // EqualityComparer<string>.Default accepts null strings.
        return (((((((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(key)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(label)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(description)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isOn)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isSlider)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(min)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(max)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(value);
    }

    public override bool Equals(object obj)
    {
        // The as cast turns any non-LabRow argument into null, which the typed overload answers
        // with false.
        return Equals(obj as LabRow);
    }

    /// <summary>
    /// Compares fields one by one and returns at the first mismatch. Strings use the default
    /// comparer, so the match is ordinal and case-sensitive, and two null strings count as equal.
    /// </summary>
    public bool Equals(LabRow other)
    {
        if ((object)this == other)
        {
            return true;
        }
        if ((object)other == null)
        {
            return false;
        }
        if (EqualityContract != other.EqualityContract)
        {
            return false;
        }
        if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(key, other.key))
        {
            return false;
        }
        if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(label, other.label))
        {
            return false;
        }
        if (!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(description, other.description))
        {
            return false;
        }
        if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isOn, other.isOn))
        {
            return false;
        }
        if (!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isSlider, other.isSlider))
        {
            return false;
        }
        if (!global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(min, other.min))
        {
            return false;
        }
        if (!global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(max, other.max))
        {
            return false;
        }
        if (!global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(value, other.value))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Copies all eight fields into a new row through the private copy constructor. Strings are
    /// immutable, so later setter calls on either row never affect the other.
    /// </summary>
    public LabRow Clone()
    {
        return new LabRow(this);
    }

    private LabRow(LabRow original)
    {
        key = original.key;
        label = original.label;
        description = original.description;
        isOn = original.isOn;
        isSlider = original.isSlider;
        min = original.min;
        max = original.max;
        value = original.value;
    }

    /// <summary>
    /// Lets callers write var (key, label, description, isOn, isSlider, min, max, value) = row; the
    /// outputs come from the getters in constructor order.
    /// </summary>
    public void Deconstruct(out string key, out string label, out string description, out bool isOn, out bool isSlider, out int min, out int max, out int value)
    {
        key = GetKey();
        label = GetLabel();
        description = GetDescription();
        isOn = GetIsOn();
        isSlider = GetIsSlider();
        min = GetMin();
        max = GetMax();
        value = GetValue();
    }
}

/// <summary>
/// Stores the list as given, without copying it, so later changes to that list show through
/// GetItems.
/// </summary>
internal sealed class LabsSnapshot : IEquatable<LabsSnapshot>
{
    private List<LabRow> items;
    public LabsSnapshot(List<LabRow> items)
    {
        this.items = items;
    }

    private Type EqualityContract => typeof(LabsSnapshot);

    public List<LabRow> GetItems()
    {
        return items;
    }

    public void SetItems(List<LabRow> newValue)
    {
        items = newValue;
    }

    public override string ToString()
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append("LabsSnapshot");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Items = ");
        // List<T> does not override ToString, so this prints the list's type name, not its rows.
        builder.Append((object)GetItems());
        return true;
    }

    public static bool operator !=(LabsSnapshot left, LabsSnapshot right)
    {
        return !(left == right);
    }

    public static bool operator ==(LabsSnapshot left, LabsSnapshot right)
    {
        if ((object)left == right)
        {
            return true;
        }
        if ((object)left == null)
        {
            return false;
        }
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Hashes the list by reference, matching Equals, so adding rows to the same list leaves
        // the hash unchanged.
        return global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<LabRow>>.Default.GetHashCode(items);
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as LabsSnapshot);
    }

    public bool Equals(LabsSnapshot other)
    {
        if ((object)this == other)
        {
            return true;
        }
        if ((object)other == null)
        {
            return false;
        }
        if (EqualityContract != other.EqualityContract)
        {
            return false;
        }
        // EqualityComparer<List<LabRow>>.Default falls back to reference equality, so two
        // snapshots holding different lists with equal rows are not equal.
        if (!global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<LabRow>>.Default.Equals(items, other.items))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// The clone shares this snapshot's list and its LabRow objects, so editing the list or a row
    /// through one snapshot shows in the other.
    /// </summary>
    public LabsSnapshot Clone()
    {
        return new LabsSnapshot(this);
    }

    private LabsSnapshot(LabsSnapshot original)
    {
        items = original.items;
    }

    public void Deconstruct(out List<LabRow> items)
    {
        items = GetItems();
    }
}
