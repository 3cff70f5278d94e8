/*
 * Defines two mutable holders with value-style behaviour. LayerState keeps one layer's number, on
 * flag, optional tint and two block numbers. ShopSnapshot bundles a title, a stall flag, an item
 * list, a selection, a list of LayerState values with an index into it, a furniture tint and block
 * numbers, an icon map and a pending flag. Both compare, hash and print by their fields in
 * declaration order, copy themselves through Clone and split into out parameters through
 * Deconstruct. ShopSnapshot holds its lists and dictionary by reference, so equality, hashing and
 * cloning treat them as shared objects rather than looking at their contents.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Apartments.Models;

namespace Controls
{
    /// <summary>
    /// Every field is mutable through its setter, so changing one after the object is stored as a
    /// key in a hash-based collection changes its hash code and the collection can no longer find
    /// it.
    /// </summary>
    internal sealed class LayerState : IEquatable<LayerState>
    {
        private int layer;
        private bool on;
        /// <summary>
        /// Null means no tint. It is compared as distinct from any value, including 0, so states
        /// that differ only by null versus 0 are unequal.
        /// </summary>
        private uint? tint;
        private int blockSize;
        private int blockValue;
        /// <summary>
        /// Block size and block value default to 100 when the caller omits them.
        /// </summary>
        public LayerState(int Layer, bool On, uint? Tint, int BS = 100, int BV = 100)
        {
            layer = Layer;
            on = On;
            tint = Tint;
            blockSize = BS;
            blockValue = BV;
        }
        /// <summary>
        /// Gives the exact runtime type that Equals requires both sides to share, and it seeds the
        /// hash so the type takes part in GetHashCode.
        /// </summary>
        private Type EqualityContract
        {
            get
            {
                return typeof(LayerState);
            }
        }
        public int GetLayer()
        {
            return layer;
        }
        public void SetLayer(int value)
        {
            layer = value;
        }
        public bool GetOn()
        {
            return on;
        }
        public void SetOn(bool value)
        {
            on = value;
        }
        public uint? GetTint()
        {
            return tint;
        }
        public void SetTint(uint? value)
        {
            tint = value;
        }
        public int GetBlockSize()
        {
            return blockSize;
        }
        public void SetBlockSize(int value)
        {
            blockSize = value;
        }
        public int GetBlockValue()
        {
            return blockValue;
        }
        public void SetBlockValue(int value)
        {
            blockValue = value;
        }
        /// <summary>
        /// Wraps the field text in the type label and braces; for example, new LayerState(2, true,
        /// null) prints "ShopLayerState { Layer = 2, On = True, Tint = , BS = 100, BV = 100 }",
        /// since a null uint? prints as an empty string.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("ShopLayerState");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
        /// <summary>
        /// Appends each field as "Name = value" in declaration order and returns true, which makes
        /// ToString add a space before the closing brace.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack if
            // printing nests too deeply.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Layer = ");
            builder.Append(this.GetLayer().ToString());
            builder.Append(", On = ");
            builder.Append(this.GetOn().ToString());
            builder.Append(", Tint = ");
            builder.Append(this.GetTint().ToString());
            builder.Append(", BS = ");
            builder.Append(this.GetBlockSize().ToString());
            builder.Append(", BV = ");
            builder.Append(this.GetBlockValue().ToString());
            return true;
        }
        /// <summary>
        /// Defined as the negation of ==, so both operators always agree.
        /// </summary>
        public static bool operator !=(LayerState left, LayerState right)
        {
            return !(left == right);
        }

        /// <summary>
        /// The reference check first makes two nulls equal; otherwise a null left gives false, and
        /// a non-null left defers to Equals, which returns false for a null right.
        /// </summary>
        public static bool operator ==(LayerState left, LayerState right)
        {
            return (object)left == right || ((object)left != null && left.Equals(right));
        }

        /// <summary>
        /// Starts from the type's hash, then for each field in turn multiplies the running value by
        /// -1521134295 and adds that field's hash, so the same values in a different order give a
        /// different result.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(layer)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(on)) * -1521134295 + EqualityComparer<uint?>.Default.GetHashCode(tint)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(blockSize)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(blockValue);
        }

        /// <summary>
        /// A non-LayerState argument becomes null through the as cast, so the typed Equals returns
        /// false for it.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as LayerState);
        }

        /// <summary>
        /// Equal when both refer to the same object, or when the other is non-null, has the same
        /// exact type and matches on all five fields.
        /// </summary>
        public bool Equals(LayerState other)
        {
            return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(layer, other.layer) && EqualityComparer<bool>.Default.Equals(on, other.on) && EqualityComparer<uint?>.Default.Equals(tint, other.tint) && EqualityComparer<int>.Default.Equals(blockSize, other.blockSize) && EqualityComparer<int>.Default.Equals(blockValue, other.blockValue));
        }

        /// <summary>
        /// The copy is equal to the source but independent; setters on one do not affect the other,
        /// since every field is a value type.
        /// </summary>
        public LayerState Clone()
        {
            return new LayerState(this);
        }

        private LayerState(LayerState original)
        {
            layer = original.layer;
            on = original.on;
            tint = original.tint;
            blockSize = original.blockSize;
            blockValue = original.blockValue;
        }

        /// <summary>
        /// Lets a caller unpack a state as var (layer, on, tint, bs, bv) = state; each value is
        /// read through its getter.
        /// </summary>
        public void Deconstruct(out int Layer, out bool On, out uint? Tint, out int BS, out int BV)
        {
            Layer = this.GetLayer();
            On = this.GetOn();
            Tint = this.GetTint();
            BS = this.GetBlockSize();
            BV = this.GetBlockValue();
        }
    }
    /// <summary>
    /// Its Equals and GetHashCode inspect the lists and the dictionary only by reference, so two
    /// snapshots holding separately built but identical item lists are unequal.
    /// </summary>
    internal sealed class ShopSnapshot : IEquatable<ShopSnapshot>
    {
        private string title;
        private bool stall;
        private System.Collections.Generic.List<ShopItem> items;
        private long selection;
        private System.Collections.Generic.List<LayerState> layers;
        private int layerIndex;
        private uint? furnTint;
        /// <summary>
        /// Readonly, so after construction it can only be replaced through the NewIcons init
        /// accessor in an object initializer.
        /// </summary>
        private readonly Dictionary<string, ImageSource> newIcons;
        private int furnBlockSize;
        private int furnBlockValue;
        private bool pending;
        /// <summary>
        /// Stores the lists and dictionary it is given without copying them, so later changes the
        /// caller makes to those collections show through this snapshot.
        /// </summary>
        public ShopSnapshot(string Title, bool Stall, System.Collections.Generic.List<ShopItem> Items, long Sel, List<LayerState> Layers, int LayerIdx, uint? FurnTint, Dictionary<string, ImageSource> NewIcons, int FurnBS = 100, int FurnBV = 100, bool Pending = false)
        {
            title = Title;
            stall = Stall;
            items = Items;
            selection = Sel;
            layers = Layers;
            layerIndex = LayerIdx;
            furnTint = FurnTint;
            newIcons = NewIcons;
            furnBlockSize = FurnBS;
            furnBlockValue = FurnBV;
            pending = Pending;
        }
        private Type EqualityContract
        {
            get
            {
                return typeof(ShopSnapshot);
            }
        }
        public string GetTitle()
        {
            return title;
        }
        public void SetTitle(string value)
        {
            title = value;
        }
        public bool GetStall()
        {
            return stall;
        }
        public void SetStall(bool value)
        {
            stall = value;
        }
        public List<ShopItem> GetItems()
        {
            return items;
        }
        public void SetItems(List<ShopItem> value)
        {
            items = value;
        }
        public long GetSelection()
        {
            return selection;
        }
        public void SetSelection(long value)
        {
            selection = value;
        }
        public List<LayerState> GetLayers()
        {
            return layers;
        }
        public void SetLayers(List<LayerState> value)
        {
            layers = value;
        }
        public int GetLayerIndex()
        {
            return layerIndex;
        }
        public void SetLayerIndex(int value)
        {
            layerIndex = value;
        }
        public uint? GetFurnTint()
        {
            return furnTint;
        }
        public void SetFurnTint(uint? value)
        {
            furnTint = value;
        }
        /// <summary>
        /// The only property-style member; it can be set during construction, which is why it has
        /// no Set method like the other fields.
        /// </summary>
        public Dictionary<string, ImageSource> NewIcons
        {
            get
            {
                return newIcons;
            }
            init
            {
                newIcons = value;
            }
        }
        public int GetFurnBlockSize()
        {
            return furnBlockSize;
        }
        public void SetFurnBlockSize(int value)
        {
            furnBlockSize = value;
        }
        public int GetFurnBlockValue()
        {
            return furnBlockValue;
        }
        public void SetFurnBlockValue(int value)
        {
            furnBlockValue = value;
        }
        public bool IsPending()
        {
            return pending;
        }
        public void SetPending(bool value)
        {
            pending = value;
        }
        /// <summary>
        /// Prints the same way as LayerState, but the collections show through their own ToString,
        /// which for List and Dictionary is the type name rather than the elements.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("ShopSnapshot");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
        /// <summary>
        /// A null title appends nothing, so it prints as "Title = ," with no value.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Title = ");
            builder.Append((object)this.GetTitle());
            builder.Append(", Stall = ");
            builder.Append(this.GetStall().ToString());
            builder.Append(", Items = ");
            builder.Append((object)this.GetItems());
            builder.Append(", Sel = ");
            builder.Append(this.GetSelection().ToString());
            builder.Append(", Layers = ");
            builder.Append((object)this.GetLayers());
            builder.Append(", LayerIdx = ");
            builder.Append(this.GetLayerIndex().ToString());
            builder.Append(", FurnTint = ");
            builder.Append(this.GetFurnTint().ToString());
            builder.Append(", NewIcons = ");
            builder.Append((object)this.NewIcons);
            builder.Append(", FurnBS = ");
            builder.Append(this.GetFurnBlockSize().ToString());
            builder.Append(", FurnBV = ");
            builder.Append(this.GetFurnBlockValue().ToString());
            builder.Append(", Pending = ");
            builder.Append(this.IsPending().ToString());
            return true;
        }

        public static bool operator !=(ShopSnapshot left, ShopSnapshot right)
        {
            return !(left == right);
        }

        public static bool operator ==(ShopSnapshot left, ShopSnapshot right)
        {
            return (object)left == right || ((object)left != null && left.Equals(right));
        }

        /// <summary>
        /// Uses the same multiply-and-add scheme as LayerState over all eleven fields; for the
        /// lists and dictionary this is their reference-based hash, so adding an item to the shared
        /// list does not change the result.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(title)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(stall)) * -1521134295 + EqualityComparer<List<ShopItem>>.Default.GetHashCode(items)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(selection)) * -1521134295 + EqualityComparer<List<LayerState>>.Default.GetHashCode(layers)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(layerIndex)) * -1521134295 + EqualityComparer<uint?>.Default.GetHashCode(furnTint)) * -1521134295 + EqualityComparer<Dictionary<string, ImageSource>>.Default.GetHashCode(newIcons)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(furnBlockSize)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(furnBlockValue)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(pending);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ShopSnapshot);
        }

        /// <summary>
        /// Requires every field to match; a single differing flag such as pending makes two
        /// otherwise identical snapshots unequal.
        /// </summary>
        public bool Equals(ShopSnapshot other)
        {
            return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(title, other.title) && EqualityComparer<bool>.Default.Equals(stall, other.stall) && EqualityComparer<List<ShopItem>>.Default.Equals(items, other.items) && EqualityComparer<long>.Default.Equals(selection, other.selection) && EqualityComparer<List<LayerState>>.Default.Equals(layers, other.layers) && EqualityComparer<int>.Default.Equals(layerIndex, other.layerIndex) && EqualityComparer<uint?>.Default.Equals(furnTint, other.furnTint) && EqualityComparer<Dictionary<string, ImageSource>>.Default.Equals(newIcons, other.newIcons) && EqualityComparer<int>.Default.Equals(furnBlockSize, other.furnBlockSize) && EqualityComparer<int>.Default.Equals(furnBlockValue, other.furnBlockValue) && EqualityComparer<bool>.Default.Equals(pending, other.pending));
        }

        /// <summary>
        /// A shallow copy that shares the item list, layer list and icon map with the source, so
        /// mutating a list through one snapshot is seen through the other.
        /// </summary>
        public ShopSnapshot Clone()
        {
            return new ShopSnapshot(this);
        }

        /// <summary>
        /// Copies the readonly newIcons field directly, which a private constructor of the same
        /// class is allowed to do.
        /// </summary>
        private ShopSnapshot(ShopSnapshot original)
        {
            title = original.title;
            stall = original.stall;
            items = original.items;
            selection = original.selection;
            layers = original.layers;
            layerIndex = original.layerIndex;
            furnTint = original.furnTint;
            newIcons = original.newIcons;
            furnBlockSize = original.furnBlockSize;
            furnBlockValue = original.furnBlockValue;
            pending = original.pending;
        }

        /// <summary>
        /// Supports positional unpacking of all eleven values in constructor order, returning the
        /// same collection instances the snapshot holds.
        /// </summary>
        public void Deconstruct(out string Title, out bool Stall, out List<ShopItem> Items, out long Sel, out List<LayerState> Layers, out int LayerIdx, out uint? FurnTint, out Dictionary<string, ImageSource> NewIcons, out int FurnBS, out int FurnBV, out bool Pending)
        {
            Title = this.GetTitle();
            Stall = this.GetStall();
            Items = this.GetItems();
            Sel = this.GetSelection();
            Layers = this.GetLayers();
            LayerIdx = this.GetLayerIndex();
            FurnTint = this.GetFurnTint();
            NewIcons = this.NewIcons;
            FurnBS = this.GetFurnBlockSize();
            FurnBV = this.GetFurnBlockValue();
            Pending = this.IsPending();
        }
    }
}
