/*
 * Two mutable data holders for a cash shop screen: CashPackageRow describes one purchasable
 * package, and CashShopSnapshot groups the balance text, a list of those rows, a pay flag and
 * guide text. Both compare by value over their fields. The == and != operators go through Equals,
 * and the hash is built from the same fields. Each type also offers Clone for a copy and
 * Deconstruct for tuple-style unpacking.
 */
using System;
using System.Collections.Generic;

namespace Models;

sealed class CashPackageRow : IEquatable<CashPackageRow>
{
    string _packageId;
    int _diamonds;
    string _priceText;

    public CashPackageRow(string packageId, int diamonds, string priceText)
    {
        _packageId = packageId;
        _diamonds = diamonds;
        _priceText = priceText;
    }

    /// <summary>
    /// Private copy constructor used only by Clone. The fields are strings and an int, so the clone
    /// shares nothing mutable with its source.
    /// </summary>
    CashPackageRow(CashPackageRow source)
    {
        _packageId = source._packageId;
        _diamonds = source._diamonds;
        _priceText = source._priceText;
    }

    public string GetPackageId() => _packageId;

    public void SetPackageId(string value) => _packageId = value;

    public int GetDiamonds() => _diamonds;

    public void SetDiamonds(int value) => _diamonds = value;

    public string GetPriceText() => _priceText;

    public void SetPriceText(string value) => _priceText = value;

    public override string ToString() =>
        $"CashPackageRow {{ Id = {_packageId}, Dia = {_diamonds}, PriceText = {_priceText} }}";

    public static bool operator !=(CashPackageRow? left, CashPackageRow? right) => !(left == right);

    /// <summary>
    /// ReferenceEquals returns true when both sides are null. After that, a null left gives false,
    /// and otherwise Equals decides, which also treats a null right as unequal.
    /// </summary>
    public static bool operator ==(CashPackageRow? left, CashPackageRow? right) =>
        ReferenceEquals(left, right) || left is not null && left.Equals(right);

    /// <summary>
    /// Seeds the hash with the type's hash, then folds in each field by multiplying by a constant
    /// and adding; a null string adds 0. Every field is settable, so a row changed after it was
    /// stored as a dictionary or set key no longer hashes to the slot it was stored under.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = typeof(CashPackageRow).GetHashCode();
        hash = hash * -1521134295 + (_packageId?.GetHashCode() ?? 0);
        hash = hash * -1521134295 + _diamonds.GetHashCode();
        hash = hash * -1521134295 + (_priceText?.GetHashCode() ?? 0);
        return hash;
    }

    /// <summary>
    /// Any object that is not a row becomes null through the as cast, so the comparison returns
    /// false.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as CashPackageRow);

    public bool Equals(CashPackageRow? other) =>
        ReferenceEquals(this, other)
        || other is not null
            && _packageId == other._packageId
            && _diamonds == other._diamonds
            && _priceText == other._priceText;

    public CashPackageRow Clone() => new(this);

    public void Deconstruct(out string packageId, out int diamonds, out string priceText)
    {
        packageId = GetPackageId();
        diamonds = GetDiamonds();
        priceText = GetPriceText();
    }
}

sealed class CashShopSnapshot : IEquatable<CashShopSnapshot>
{
    string _cash;
    List<CashPackageRow> _packages;
    bool _canPay;
    string _guide;

    public CashShopSnapshot(string cash, List<CashPackageRow> packages, bool canPay, string guide)
    {
        _cash = cash;
        _packages = packages;
        _canPay = canPay;
        _guide = guide;
    }

    CashShopSnapshot(CashShopSnapshot source)
    {
        _cash = source._cash;
        // Copies the list reference, not the rows. The clone and its source therefore share one
        // list, and a row added through either one shows in both.
        _packages = source._packages;
        _canPay = source._canPay;
        _guide = source._guide;
    }

    public string GetCash() => _cash;

    public void SetCash(string value) => _cash = value;

    public List<CashPackageRow> GetPackages() => _packages;

    public void SetPackages(List<CashPackageRow> value) => _packages = value;

    public bool GetCanPay() => _canPay;

    public void SetCanPay(bool value) => _canPay = value;

    public string GetGuide() => _guide;

    public void SetGuide(string value) => _guide = value;

    public override string ToString() =>
        $"CashShopSnapshot {{ Cash = {_cash}, Packages = {_packages}, CanPay = {_canPay}, Guide = {_guide} }}";

    public static bool operator !=(CashShopSnapshot? left, CashShopSnapshot? right) => !(left == right);

    public static bool operator ==(CashShopSnapshot? left, CashShopSnapshot? right) =>
        ReferenceEquals(left, right) || left is not null && left.Equals(right);

    public override int GetHashCode()
    {
        int hash = typeof(CashShopSnapshot).GetHashCode();
        hash = hash * -1521134295 + (_cash?.GetHashCode() ?? 0);
        hash = hash * -1521134295 + (_packages?.GetHashCode() ?? 0);
        hash = hash * -1521134295 + _canPay.GetHashCode();
        hash = hash * -1521134295 + (_guide?.GetHashCode() ?? 0);
        return hash;
    }

    public override bool Equals(object? obj) => Equals(obj as CashShopSnapshot);

    public bool Equals(CashShopSnapshot? other) =>
        ReferenceEquals(this, other)
        || other is not null
            && _cash == other._cash
            && EqualityComparer<List<CashPackageRow>>.Default.Equals(_packages, other._packages)
            && _canPay == other._canPay
            && _guide == other._guide;

    public CashShopSnapshot Clone() => new(this);

    public void Deconstruct(out string cash, out List<CashPackageRow> packages, out bool canPay, out string guide)
    {
        cash = GetCash();
        packages = GetPackages();
        canPay = GetCanPay();
        guide = GetGuide();
    }
}
