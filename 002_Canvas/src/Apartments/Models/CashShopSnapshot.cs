/*
 * Holds one state of the diamond shop: balance text, a list of CashPackageRow, a flag for whether
 * paying is allowed, and guide text. ConfirmPanel.ApplySnapshot reads every field to rebuild its
 * rows. Equality and hashing follow record style, but the list takes part by reference only, so
 * two snapshots holding equal rows in different List instances are unequal. Clone and Deconstruct
 * hand out the same list instance, so a change to it shows up in every copy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Apartments.Models;

internal sealed class CashShopSnapshot : IEquatable<CashShopSnapshot>
{
    private string _cash;
    /// <summary>
    /// Stored as given, not copied; a caller that later changes the list changes this snapshot.
    /// </summary>
    private List<CashPackageRow> _packages;
    private bool _canPay;
    private string _guide;

    public CashShopSnapshot(string _cash, List<CashPackageRow> _packages, bool _canPay, string _guide)
    {
        this._cash = _cash;
        this._packages = _packages;
        this._canPay = _canPay;
        this._guide = _guide;
    }
    private Type? EqualityContract => typeof(CashShopSnapshot);
    public string Cash() => this._cash;
    public void SetCash(string _cash) => this._cash = _cash;
    public List<CashPackageRow> Packages() => this._packages;
    public void SetPackages(List<CashPackageRow> _packages) => this._packages = _packages;
    public bool CanPay() => this._canPay;
    public void SetCanPay(bool _canPay) => this._canPay = _canPay;
    public string Guide() => this._guide;
    public void SetGuide(string _guide) => this._guide = _guide;

    public override string ToString()
    {
        StringBuilder sb = new();
        sb.Append(nameof(CashShopSnapshot));
        sb.Append(" { ");
        if (this.PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder sb)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        sb.Append("Cash = ");
        sb.Append((object)this.Cash());
        sb.Append(", Packages = ");
        // List<T> does not override ToString, so this prints the list's type name rather than its
        // rows.
        sb.Append((object)this.Packages());
        sb.Append(", CanPay = ");
        sb.Append(this.CanPay().ToString());
        sb.Append(", Guide = ");
        sb.Append((object)this.Guide());
        return true;
    }

    public static bool operator !=(CashShopSnapshot? left, CashShopSnapshot? right) => !(left == right);

    public static bool operator ==(CashShopSnapshot? left, CashShopSnapshot? right)
    {
        return (object)left == (object)right || (object)left != null && left.Equals((object?)right);
    }

    /// <summary>
    /// The list contributes its reference hash, which matches the reference equality used in
    /// Equals.
    /// </summary>
    public override int GetHashCode() => (((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this._cash)) * -1521134295 + EqualityComparer<List<CashPackageRow>>.Default.GetHashCode(this._packages)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this._canPay)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this._guide);

    public override bool Equals(object? other) => this.Equals(other as CashShopSnapshot);
    public bool Equals(CashShopSnapshot? other)
    {
        // Two snapshots are equal only when they share the same list object and the other fields
        // match ordinally.
        return (object)this == (object)other || (object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(this._cash, other._cash) && EqualityComparer<List<CashPackageRow>>.Default.Equals(this._packages, other._packages) && EqualityComparer<bool>.Default.Equals(this._canPay, other._canPay) && EqualityComparer<string>.Default.Equals(this._guide, other._guide);
    }

    public CashShopSnapshot Clone() => new(this);

    private CashShopSnapshot(CashShopSnapshot original)
    {
        this._cash = original._cash;
        // Copies the list reference, not the list, so the original and the clone share rows.
        this._packages = original._packages;
        this._canPay = original._canPay;
        this._guide = original._guide;
    }

    public void Deconstruct(out string _cash, out List<CashPackageRow> _packages, out bool _canPay, out string _guide)
    {
        _cash = this.Cash();
        // Hands out the stored list itself; changes made through it reach this snapshot.
        _packages = this.Packages();
        _canPay = this.CanPay();
        _guide = this.Guide();
    }
}
