/*
 * A changeable holder for one shop package: an id, a diamond count and a price string. It has
 * record-style value equality, a text form, a copy and a deconstruction. Equality and hashing
 * cover the same three fields plus the exact runtime type, so rows with equal values compare equal
 * and hash alike. The setters change fields that feed GetHashCode, so a row changed while it is a
 * dictionary key or set member can no longer be found there.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Apartments.Models;

internal sealed class CashPackageRow : IEquatable<CashPackageRow>
{
    private string _id;
    private int _dia;
    private string _priceText;

    public CashPackageRow(string _id, int _dia, string _priceText)
    {
        this._id = _id;
        this._dia = _dia;
        this._priceText = _priceText;
    }
    /// <summary>
    /// Compared in Equals so that only objects whose type reports CashPackageRow can match; the
    /// class is sealed, so every instance reports this type.
    /// </summary>
    private Type? EqualityContract => typeof(CashPackageRow);
    public string Id() => this._id;
    public void SetId(string _id) => this._id = _id;
    public int Diamonds() => this._dia;
    public void SetDiamonds(int _dia) => this._dia = _dia;
    public string PriceText() => this._priceText;
    public void SetPriceText(string _priceText) => this._priceText = _priceText;

    public override string ToString()
    {
        StringBuilder sb = new();
        sb.Append(nameof(CashPackageRow));
        sb.Append(" { ");
        // PrintMembers always returns true, so a space always comes before the closing brace,
        // giving e.g. "CashPackageRow { Id = a, Dia = 5, PriceText = x }".
        if (this.PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder sb)
    {
        // Throws InsufficientExecutionStackException instead of overflowing when the stack is
        // nearly exhausted.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        sb.Append("Id = ");
        sb.Append((object)this.Id());
        sb.Append(", Dia = ");
        sb.Append(this.Diamonds().ToString());
        sb.Append(", PriceText = ");
        sb.Append((object)this.PriceText());
        return true;
    }

    public static bool operator !=(CashPackageRow? left, CashPackageRow? right) => !(left == right);

    public static bool operator ==(CashPackageRow? left, CashPackageRow? right)
    {
        // The reference check handles both-null and same-instance first; a null left with a
        // non-null right falls through to false.
        return (object)left == (object)right || (object)left != null && left.Equals((object?)right);
    }

    /// <summary>
    /// A null string contributes 0 through the default comparer, so rows with null fields still
    /// hash without throwing.
    /// </summary>
    public override int GetHashCode() => ((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this._id)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this._dia)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this._priceText);

    public override bool Equals(object? other) => this.Equals(other as CashPackageRow);
    public bool Equals(CashPackageRow? other)
    {
        // Strings are compared ordinally and case-sensitively, so "A1" and "a1" are different ids.
        return (object)this == (object)other || (object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(this._id, other._id) && EqualityComparer<int>.Default.Equals(this._dia, other._dia) && EqualityComparer<string>.Default.Equals(this._priceText, other._priceText);
    }

    /// <summary>
    /// Strings are immutable, so the copy's fields cannot be changed through the original.
    /// </summary>
    public CashPackageRow Clone() => new(this);

    private CashPackageRow(CashPackageRow original)
    {
        this._id = original._id;
        this._dia = original._dia;
        this._priceText = original._priceText;
    }

    public void Deconstruct(out string _id, out int _dia, out string _priceText)
    {
        _id = this.Id();
        _dia = this.Diamonds();
        _priceText = this.PriceText();
    }
}
