using System.Text.Json;

namespace App.Region;

/// <summary>One item of the bag as the server sends it (ItemStore.ParseItem).</summary>
public sealed class Item
{
    /// <summary>
    /// Split stacks that TransferStack creates locally get negative Ids, counting down from -1.
    /// </summary>
    public long Id, BindId, ExpiresAt;
    /// <summary>
    /// When the server omits a field or sends the wrong type, Quantity and MaxStack default to 1;
    /// EquipSlot, ResourceIndex and Durability default to -1; the others default to 0.
    /// </summary>
    public int DefId, Quantity, Slot, Number, IconIndex, MaxStack, EquipSlot, ResourceIndex, ColorIndex, Durability, Refine, Price, Hp, Exp, Hit, Fuel, Quality, QualityMax;
    /// <summary>
    /// Missing or non-string values are parsed as empty strings, not null.
    /// </summary>
    public string Location, Name, Category, FileName, Detail;
    public bool HasCharge, Stackable, Equipped, Bound, Locked;
    /// <summary>
    /// Stays null unless the server sent a numeric tint.
    /// </summary>
    public uint? Tint;
    /// <summary>
    /// Starts as the empty array so readers can enumerate it without a null check.
    /// </summary>
    public string[] Options = Array.Empty<string>();
}

public sealed class ItemStore
{
    /// <summary>
    /// Keyed by Item.Id. A later entry with the same id replaces the earlier one.
    /// </summary>
    private readonly Dictionary<long, Item> items = new();

    /// <summary>Capacidad actual de la mochila (bases con ampliación).</summary>
    public int Cap = 30;

    /// <summary>Máximo absoluto con todas las ampliaciones.</summary>
    public int CapMax = 30;

    // Cualquier mutación de items incrementa el counter para que las vistas re-escaneen.
    public int Revision { get; private set; }
    /// <summary>
    /// This is a live view of the dictionary values, not a snapshot. Enumerating it while a store
    /// method changes the dictionary throws.
    /// </summary>
    public IReadOnlyCollection<Item> Items => items.Values;
    public int Count => items.Count;

    /// <summary>
    /// Set only from a numeric 'capCost' field. It keeps its last value when a message omits it.
    /// </summary>
    public long CapCost;

    /// <summary>
    /// Each local split takes the current value and decrements it, so splits get -1, -2, and so on.
    /// </summary>
    private long nextTempId = -1;

    /// <summary>
    /// Replaces the whole bag, so items missing from the message are dropped. Capacity fields
    /// absent from the message keep their previous values. Entries that ParseItem rejects are
    /// skipped. Revision goes up once, even when 'items' is absent.
    /// </summary>
    public void LoadItems(JsonElement message)
    {
        items.Clear();
        this.ReadCapacity(message);
        if (message.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement entry in list.EnumerateArray())
            {
                Item item = ItemStore.ParseItem(entry);
                if (item != null)
                {
                    items[item.Id] = item;
                }
            }
        }
        Revision++;
    }

    /// <summary>
    /// Each field changes only when it is present and numeric. A fractional or out-of-range number
    /// makes GetInt32 or GetInt64 throw.
    /// </summary>
    private void ReadCapacity(JsonElement message)
    {
        if (message.TryGetProperty("cap", out JsonElement cap) && cap.ValueKind == JsonValueKind.Number)
        {
            this.Cap = cap.GetInt32();
        }
        if (message.TryGetProperty("capMax", out JsonElement capMax) && capMax.ValueKind == JsonValueKind.Number)
        {
            this.CapMax = capMax.GetInt32();
        }
        if (message.TryGetProperty("capCost", out JsonElement capCost) && capCost.ValueKind == JsonValueKind.Number)
        {
            this.CapCost = capCost.GetInt64();
        }
    }

    /// <summary>
    /// Bumps Revision even when the message changed nothing.
    /// </summary>
    public void UpdateCapacity(JsonElement message)
    {
        this.ReadCapacity(message);
        Revision++;
    }

    /// <summary>
    /// A missing 'item', or an entry without 'id', leaves both the store and Revision untouched.
    /// </summary>
    public void UpsertItem(JsonElement message)
    {
        if (message.TryGetProperty("item", out JsonElement entry))
        {
            Item item = ItemStore.ParseItem(entry);
            if (item != null)
            {
                items[item.Id] = item;
                Revision++;
            }
        }
    }

    /// <summary>
    /// Revision changes only when the id was present.
    /// </summary>
    public void RemoveItem(long itemId)
    {
        if (items.Remove(itemId))
        {
            Revision++;
        }
    }

    public void TransferStack(long itemId, int targetSlot, int amount)
    {
        if (!items.TryGetValue(itemId, out Item source))
        {
            return;
        }
        // Zero, negative or oversized amounts mean the whole stack. For example, asking for 0 or
        // 12 of a 5-stack moves all 5.
        if (amount <= 0 || amount > source.Quantity)
        {
            amount = source.Quantity;
        }
        // The occupant is searched only within the source's Location, and the source itself is
        // excluded. Moving an item onto its own slot therefore counts as an empty target. If
        // several items match, the first one found wins.
        Item target = items.Values.FirstOrDefault(other => other.Slot == targetSlot && other.Location == source.Location && other.Id != itemId);
        if (target == null)
        {
            // Empty target: a whole-stack move just changes Slot. A partial move splits the stack.
            // For example, moving 3 of 10 leaves 7 behind and adds a 3-stack at the target under a
            // fresh negative id.
            if (amount >= source.Quantity)
            {
                source.Slot = targetSlot;
            }
            else
            {
                source.Quantity -= amount;
                long tempId = nextTempId--;
                items[tempId] = ItemStore.CloneWithQuantity(source, tempId, targetSlot, amount);
            }
        }
        else if (source.DefId == target.DefId && source.DefId != 0 && target.MaxStack > 1)
        {
            // Merge path, taken for the same nonzero DefId when the target's MaxStack is over 1.
            // Example: the target holds 15 of max 20 and 8 are moved. Room is 5, so 5 move, the
            // target becomes 20 and the source keeps 3. A full target returns without bumping
            // Revision.
            int room = target.MaxStack - target.Quantity;
            int moved = Math.Min(amount, room);
            if (moved <= 0)
            {
                return;
            }
            target.Quantity += moved;
            source.Quantity -= moved;
            // An emptied source is removed, not kept with quantity 0.
            if (source.Quantity <= 0)
            {
                items.Remove(source.Id);
            }
        }
        else
        {
            // Different or non-stackable items only swap slots on a whole-stack move. A partial
            // move onto such a slot is ignored without bumping Revision.
            if (amount < source.Quantity)
            {
                return;
            }
            int originalSlot = source.Slot;
            target.Slot = originalSlot;
            source.Slot = targetSlot;
        }
        // Reached only after a relocation, split, merge or swap actually happened.
        Revision++;
    }

    /// <summary>
    /// Copies the source's fields, except that Id, Slot and Quantity come from the arguments.
    /// Options and ExpiresAt are not copied, so the split stack gets an empty Options array and
    /// ExpiresAt 0.
    /// </summary>
    private static Item CloneWithQuantity(Item source, long id, int slot, int quantity) => new()
    {
        Id = id,
        DefId = source.DefId,
        Quantity = quantity,
        Location = source.Location,
        Slot = slot,
        Name = source.Name,
        Category = source.Category,
        FileName = source.FileName,
        Number = source.Number,
        IconIndex = source.IconIndex,
        HasCharge = source.HasCharge,
        Stackable = source.Stackable,
        Equipped = source.Equipped,
        MaxStack = source.MaxStack,
        EquipSlot = source.EquipSlot,
        ResourceIndex = source.ResourceIndex,
        ColorIndex = source.ColorIndex,
        Tint = source.Tint,
        Durability = source.Durability,
        Refine = source.Refine,
        Bound = source.Bound,
        Locked = source.Locked,
        Detail = source.Detail,
        Price = source.Price,
        Hp = source.Hp,
        Exp = source.Exp,
        Hit = source.Hit,
        Fuel = source.Fuel,
        Quality = source.Quality,
        QualityMax = source.QualityMax,
        BindId = source.BindId
    };

    /// <summary>
    /// Returns null for non-objects and entries without 'id'. Every other field falls back to a
    /// default. 'id' itself must be an integer, or GetInt64 throws.
    /// </summary>
    public static Item ParseItem(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("id", out JsonElement id))
        {
            return null;
        }
        Item item = new()
        {
            Id = id.GetInt64(),
            DefId = ItemStore.ReadInt(entry, "def", 0),
            Quantity = ItemStore.ReadInt(entry, "qty", 1),
            Location = ItemStore.ReadString(entry, "loc"),
            Slot = ItemStore.ReadInt(entry, "slot", 0),
            Name = ItemStore.ReadString(entry, "name"),
            Category = ItemStore.ReadString(entry, "cat"),
            FileName = ItemStore.ReadString(entry, "file"),
            Number = ItemStore.ReadInt(entry, "num", 0),
            IconIndex = ItemStore.ReadInt(entry, "icon", 0),
            HasCharge = ItemStore.ReadBool(entry, "hc"),
            Stackable = ItemStore.ReadBool(entry, "stack"),
            Equipped = ItemStore.ReadBool(entry, "eq"),
            MaxStack = ItemStore.ReadInt(entry, "max", 1),
            EquipSlot = ItemStore.ReadInt(entry, "es", -1),
            ResourceIndex = ItemStore.ReadInt(entry, "ridx", -1),
            ColorIndex = ItemStore.ReadInt(entry, "cidx", 0),
            Durability = ItemStore.ReadInt(entry, "dur", -1),
            Refine = ItemStore.ReadInt(entry, "refine", 0),
            Bound = ItemStore.ReadBool(entry, "bound"),
            Locked = ItemStore.ReadBool(entry, "lk"),
            Detail = ItemStore.ReadString(entry, "detail"),
            Price = ItemStore.ReadInt(entry, "price", 0),
            Hp = ItemStore.ReadInt(entry, "hp", 0),
            Exp = ItemStore.ReadInt(entry, "exp", 0),
            Hit = ItemStore.ReadInt(entry, "hit", 0),
            Fuel = ItemStore.ReadInt(entry, "fuel", 0),
            Quality = ItemStore.ReadInt(entry, "q", 0),
            QualityMax = ItemStore.ReadInt(entry, "qmax", 0)
        };
        item.Options = ItemStore.ParseOptions(entry);
        // Tint, BindId and ExpiresAt are read only from numeric values. Otherwise Tint stays null
        // and the other two stay 0.
        if (entry.TryGetProperty("tint", out JsonElement tint) && tint.ValueKind == JsonValueKind.Number)
        {
            item.Tint = tint.GetUInt32();
        }
        if (entry.TryGetProperty("bn", out JsonElement bindId) && bindId.ValueKind == JsonValueKind.Number)
        {
            item.BindId = bindId.GetInt64();
        }
        if (entry.TryGetProperty("expAt", out JsonElement expiresAt) && expiresAt.ValueKind == JsonValueKind.Number)
        {
            item.ExpiresAt = expiresAt.GetInt64();
        }
        return item;
    }

    /// <summary>
    /// Collects the non-empty string 'd' values from the 'opt' array, in their original order. A
    /// missing or non-array 'opt', or one with no usable entry, returns the empty array.
    /// </summary>
    public static string[] ParseOptions(JsonElement entry)
    {
        if (!entry.TryGetProperty("opt", out JsonElement options) || options.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        List<string> list = new();
        foreach (JsonElement option in options.EnumerateArray())
        {
            if (option.TryGetProperty("d", out JsonElement description) && description.ValueKind == JsonValueKind.String)
            {
                string text = description.GetString();
                if (text != null && text.Length > 0)
                {
                    list.Add(text);
                }
            }
        }
        if (list.Count <= 0)
        {
            return Array.Empty<string>();
        }
        return list.ToArray();
    }

    /// <summary>
    /// Missing or non-number values return the fallback. A fractional or out-of-range number makes
    /// GetInt32 throw instead.
    /// </summary>
    private static int ReadInt(JsonElement entry, string name, int fallback = 0)
    {
        if (!entry.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number)
        {
            return fallback;
        }
        return value.GetInt32();
    }

    private static string ReadString(JsonElement entry, string name)
    {
        // Missing or non-string values become "", so callers never see null.
        if (!entry.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return value.GetString() ?? "";
    }

    /// <summary>
    /// True for JSON true or any nonzero integer, such as 1 or -1. False, 0, strings and a missing
    /// property all give false.
    /// </summary>
    private static bool ReadBool(JsonElement entry, string name) => entry.TryGetProperty(name, out JsonElement value) && (value.ValueKind == JsonValueKind.True || (value.ValueKind == JsonValueKind.Number && value.GetInt32() != 0));
}
