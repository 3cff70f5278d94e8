/*
 * Holds recolour-editor state in two mutable classes that behave like records. RecolorItem pairs
 * an inventory item with a dim flag and a durability. RecolorSnapshot bundles a selected number, a
 * list of such items, a previous number, a RecolorLayer list, a layer index and a map of icon
 * sources. Each class offers get/set methods, a string form, field-by-field equality with a
 * matching hash, a copy method and a deconstructor. List and dictionary fields compare by
 * instance, so snapshots match only when they share those objects, and copies do share them.
 */
#nullable enable
global using RecolorSlot = Controls.RecolorLayer;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
namespace Controls;

using Apartments.Models;
using g = RecolorLayer;

/// <summary>One recolourable layer: Status 0 is not editable; Order 0 has no saved tone.</summary>
internal sealed record RecolorLayer(int Layer, int Status, int Order, bool HasTint, byte R, byte G, byte B, int BS, int BV);

/// <summary>
/// Equality, hash and text cover all three fields. Because the setters change the hash, an instance
/// stored as a dictionary key or set member must not be changed while stored.
/// </summary>
internal sealed class RecolorItem : IEquatable<RecolorItem>
{
    private InventoryItem _item;
    private bool _dim;
    private int _durability;

    public RecolorItem(InventoryItem Item, bool Dim, int Durability)
    {
        _item = Item;
        _dim = Dim;
        _durability = Durability;
    }

    /// <summary>
    /// The class is sealed, so this is the same for every instance and the type check in Equals
    /// always passes between two RecolorItems. It still feeds the hash.
    /// </summary>
    private Type EqualityContract => typeof(RecolorItem);

    public InventoryItem GetItem() => _item;

    public void SetItem(InventoryItem value) => _item = value;

    public bool GetDim() => _dim;

    public void SetDim(bool value) => _dim = value;

    public int GetDurability() => _durability;

    public void SetDurability(int value) => _durability = value;

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("RecolorItem");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Returns true so ToString adds a space before the closing brace, giving for example
    /// "RecolorItem { Item = ..., Dim = True, Durability = 5 }", with Item printed through its own
    /// ToString.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when
        // printing nested members recurses too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Item = ");
        builder.Append((object)GetItem());
        builder.Append(", Dim = ");
        builder.Append(GetDim().ToString());
        builder.Append(", Durability = ");
        builder.Append(GetDurability().ToString());
        return true;
    }

    public static bool operator !=(RecolorItem left, RecolorItem right) => !(left == right);

    /// <summary>
    /// Two identical references, including two nulls, are equal. A null left with a non-null right
    /// is unequal. Otherwise Equals decides, and it returns false for a null right.
    /// </summary>
    public static bool operator ==(RecolorItem left, RecolorItem right)
    {
        if ((object)left != right)
        {
            if ((object)left != null)
            {
                return left.Equals(right);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Folds the type and each field into one hash by multiply-and-add with the same constant, so
    /// instances that Equals calls equal always hash alike.
    /// </summary>
    public override int GetHashCode() => ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<InventoryItem>.Default.GetHashCode(_item)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(_dim)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_durability);

    /// <summary>
    /// A non-RecolorItem argument becomes null through the cast and so compares unequal.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as RecolorItem);

    public bool Equals(RecolorItem? other)
    {
        if ((object)this != other)
        {
            if ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<InventoryItem>.Default.Equals(_item, other._item) && EqualityComparer<bool>.Default.Equals(_dim, other._dim))
            {
                return EqualityComparer<int>.Default.Equals(_durability, other._durability);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Copies each field by assignment, so later Set calls on the copy leave the original's fields
    /// untouched.
    /// </summary>
    public RecolorItem Clone() => new RecolorItem(this);

    private RecolorItem(RecolorItem original)
    {
        _item = original._item;
        _dim = original._dim;
        _durability = original._durability;
    }

    /// <summary>
    /// Lets callers write var (item, dim, durability) = entry; in constructor order.
    /// </summary>
    public void Deconstruct(out InventoryItem Item, out bool Dim, out int Durability)
    {
        Item = GetItem();
        Dim = GetDim();
        Durability = GetDurability();
    }
}

/// <summary>
/// Same record-style pattern as RecolorItem, but three of its fields are collections held by
/// reference.
/// </summary>
internal sealed class RecolorSnapshot : IEquatable<RecolorSnapshot>
{
    private long _selected;
    private List<RecolorItem> _items;
    private long _previousFor;
    private List<g> _layers;
    private int _layerIndex;
    private Dictionary<string, ImageSource> _newIcons;

    /// <summary>
    /// Unlike the other fields, this one has no Set method and can be replaced only in an object
    /// initializer.
    /// </summary>
    public Dictionary<string, ImageSource> NewIcons
    {
        get => _newIcons;
        init => _newIcons = value;
    }

    /// <summary>
    /// Keeps the list and dictionary arguments themselves rather than copies, so the caller's later
    /// changes to them show through the snapshot.
    /// </summary>
    public RecolorSnapshot(long Sel, List<RecolorItem> Items, long PrevFor, List<g> Layers, int LayerIdx, Dictionary<string, ImageSource> NewIcons)
    {
        _selected = Sel;
        _items = Items;
        _previousFor = PrevFor;
        _layers = Layers;
        _layerIndex = LayerIdx;
        _newIcons = NewIcons;
    }

    private Type EqualityContract => typeof(RecolorSnapshot);

    public long GetSelected() => _selected;

    public void SetSelected(long value) => _selected = value;

    public List<RecolorItem> GetItems() => _items;

    public void SetItems(List<RecolorItem> value) => _items = value;

    public long GetPreviousFor() => _previousFor;

    public void SetPreviousFor(long value) => _previousFor = value;

    public List<g> GetLayers() => _layers;

    public void SetLayers(List<g> value) => _layers = value;

    public int GetLayerIndex() => _layerIndex;

    public void SetLayerIndex(int value) => _layerIndex = value;


    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("RecolorSnapshot");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Sel = ");
        builder.Append(GetSelected().ToString());
        builder.Append(", Items = ");
        // List and Dictionary print through their ToString, which gives the type name rather than
        // the entries.
        builder.Append((object)GetItems());
        builder.Append(", PrevFor = ");
        builder.Append(GetPreviousFor().ToString());
        builder.Append(", Layers = ");
        builder.Append((object)GetLayers());
        builder.Append(", LayerIdx = ");
        builder.Append(GetLayerIndex().ToString());
        builder.Append(", NewIcons = ");
        builder.Append((object)NewIcons);
        return true;
    }

    public static bool operator !=(RecolorSnapshot left, RecolorSnapshot right) => !(left == right);

    public static bool operator ==(RecolorSnapshot left, RecolorSnapshot right)
    {
        if ((object)left != right)
        {
            if ((object)left != null)
            {
                return left.Equals(right);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// List and Dictionary do not override GetHashCode, so these fields hash by instance. Two
    /// snapshots holding distinct lists with equal contents therefore hash differently.
    /// </summary>
    public override int GetHashCode() => (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_selected)) * -1521134295 + EqualityComparer<List<RecolorItem>>.Default.GetHashCode(_items)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_previousFor)) * -1521134295 + EqualityComparer<List<g>>.Default.GetHashCode(_layers)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_layerIndex)) * -1521134295 + EqualityComparer<Dictionary<string, ImageSource>>.Default.GetHashCode(_newIcons);

    public override bool Equals(object? obj) => Equals(obj as RecolorSnapshot);

    public bool Equals(RecolorSnapshot? other)
    {
        if ((object)this != other)
        {
            // Items, Layers and NewIcons compare by reference through the default comparer. A
            // snapshot therefore equals its Clone but not a rebuilt snapshot holding copied lists.
            if ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<long>.Default.Equals(_selected, other._selected) && EqualityComparer<List<RecolorItem>>.Default.Equals(_items, other._items) && EqualityComparer<long>.Default.Equals(_previousFor, other._previousFor) && EqualityComparer<List<g>>.Default.Equals(_layers, other._layers) && EqualityComparer<int>.Default.Equals(_layerIndex, other._layerIndex))
            {
                return EqualityComparer<Dictionary<string, ImageSource>>.Default.Equals(_newIcons, other._newIcons);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shallow copy: the new snapshot points at the same Items, Layers and NewIcons instances.
    /// Changes made through one list are seen by both, and the two compare equal until a field is
    /// reassigned.
    /// </summary>
    public RecolorSnapshot Clone() => new RecolorSnapshot(this);

    private RecolorSnapshot(RecolorSnapshot original)
    {
        _selected = original._selected;
        _items = original._items;
        _previousFor = original._previousFor;
        _layers = original._layers;
        _layerIndex = original._layerIndex;
        _newIcons = original._newIcons;
    }

    /// <summary>
    /// Supports positional deconstruction into six variables in constructor order, reading NewIcons
    /// through its property.
    /// </summary>
    public void Deconstruct(out long Sel, out List<RecolorItem> Items, out long PrevFor, out List<g> Layers, out int LayerIdx, out Dictionary<string, ImageSource> NewIcons)
    {
        Sel = GetSelected();
        Items = GetItems();
        PrevFor = GetPreviousFor();
        Layers = GetLayers();
        LayerIdx = GetLayerIndex();
        NewIcons = this.NewIcons;
    }
}
