/*
 * Holds twenty palette slots plus a state number and an active flag. Each slot has an integer
 * variant, an optional RGB colour, and saturation and brightness stored as signed offsets from
 * 100. Every mutator bumps a revision counter, and GetStateString reuses its last serialized text
 * while the revision still matches. The text is an optional "state,active|" header, then twenty
 * comma-separated slot values, a semicolon, and twenty comma-separated colour entries. Each colour
 * entry is empty, six hex digits, or ten with saturation and brightness appended. LoadState clears
 * everything and parses that format leniently, skipping malformed pieces.
 */
using System;
using System.Text;

namespace MapData;

public sealed class PaletteState
{
    public const int SlotCount = 20;
    public const int MinValue = 0;
    public const int MaxValue = 200;

    private readonly int[] slots = new int[SlotCount];
    /// <summary>
    /// null marks a slot with no colour; such slots are never tinted and serialize as empty
    /// entries.
    /// </summary>
    private readonly (byte r, byte g, byte b)? [] colors = new (byte r, byte g, byte b)? [SlotCount];
    /// <summary>
    /// Offsets are stored as value minus 100, so the clamped 0..200 range fits in -100..100 and
    /// zero means neutral.
    /// </summary>
    private readonly sbyte[] saturations = new sbyte[SlotCount];
    private readonly sbyte[] brightnesses = new sbyte[SlotCount];
    private int state;
    private bool active = true;
    /// <summary>
    /// Any change to this counter invalidates snapshot. Fields written directly by ParseState rely
    /// on the bumps in LoadState.
    /// </summary>
    private int revision;
    private SnapshotEntry? snapshot;

    public int StateKey() => state;
    public bool IsActive() => active;
    public int GetRevision() => revision;
    private void SetRevision(int value) => revision = value;

    public void SetState(int value, bool isActive)
    {
        // Unchanged values leave the revision alone, so the cached string survives.
        if (state == value && active == isActive) return;
        state = value;
        active = isActive;
        SetRevision(GetRevision() + 1);
    }

    public static void ApplyMode(PaletteState? palette, int mode)
    {
        // Does nothing for a null palette or when TileRules.IsSmall rejects the mode. Otherwise
        // SetSlot overwrites slot 3, and slot 4 for two modes, bumping the revision each time.
        if (palette == null || !TileRules.IsSmall(mode)) return;
        palette.SetSlot(3, mode == 1 ? 2 : 1);
        if (mode == 1001 || mode == 1002) palette.SetSlot(4, 1);
    }

    /// <summary>
    /// Out-of-range slots read as variant 0, no colour (GetColor) and neutral 100/100 offsets
    /// (GetOffsets), so callers may pass any index.
    /// </summary>
    public int GetSlot(int slot) => ((uint)slot < SlotCount ? slots[slot] : 0);

    public (byte r, byte g, byte b)? GetColor(int slot) => ((uint)slot < SlotCount ? colors[slot] : null);

    public void SetSlot(int slot, int value)
    {
        // A write bumps the revision even when the value is unchanged.
        if ((uint)slot >= SlotCount) return;
        slots[slot] = value;
        SetRevision(GetRevision() + 1);
    }

    public void SetColor(int slot, byte r, byte g, byte b)
    {
        if ((uint)slot >= SlotCount) return;
        colors[slot] = (r, g, b);
        SetRevision(GetRevision() + 1);
    }

    public void ClearSlot(int slot)
    {
        if ((uint)slot >= SlotCount) return;
        colors[slot] = null;
        saturations[slot] = 0;
        brightnesses[slot] = 0;
        SetRevision(GetRevision() + 1);
    }

    public (int saturation, int brightness) GetOffsets(int slot)
    {
        if ((uint)slot >= SlotCount) return (100, 100);
        return (100 + saturations[slot], 100 + brightnesses[slot]);
    }

    public void SetOffsets(int slot, int saturation, int brightness)
    {
        if ((uint)slot >= SlotCount) return;
        // Example: saturation 250 clamps to 200 and is stored as 100, so GetOffsets returns 200.
        saturations[slot] = (sbyte)(Math.Clamp(saturation, MinValue, MaxValue) - 100);
        brightnesses[slot] = (sbyte)(Math.Clamp(brightness, MinValue, MaxValue) - 100);
        SetRevision(GetRevision() + 1);
    }

    public void Reset()
    {
        Array.Clear(slots);
        Array.Clear(colors);
        Array.Clear(saturations);
        Array.Clear(brightnesses);
        state = 0;
        active = true;
        SetRevision(GetRevision() + 1);
    }

    public string GetStateString()
    {
        // Reuses the snapshot only when it was built at the current revision; otherwise the text
        // is rebuilt and stored under that revision.
        if (snapshot is { Key: var key } cached && key == GetRevision()) return cached.Text;
        var currentRevision = GetRevision();
        var text = BuildStateString();
        snapshot = new SnapshotEntry { Key = currentRevision, Text = text };
        return text;
    }

    private string BuildStateString()
    {
        var builder = new StringBuilder(200);
        // The header is omitted for the defaults (state 0 and active true), so default state
        // serializes without a '|'.
        if (state != 0 || !active)
        {
            builder.Append(state).Append(',').Append(active ? '1' : '0').Append('|');
        }

        for (int i = 0; i < SlotCount; i++)
        {
            if (i > 0) builder.Append(',');
            builder.Append(slots[i]);
        }

        builder.Append(';');
        for (int j = 0; j < SlotCount; j++)
        {
            if (j > 0) builder.Append(',');
            // The comma is appended before an empty slot is skipped, so every entry keeps its
            // position.
            if (colors[j] is not { } color) continue;
            builder.Append($"{color.r:x2}{color.g:x2}{color.b:x2}");
            // Offsets are written only when non-neutral, as two hex digits each for 0..200; for
            // example, saturation 150 becomes "96". This produces the ten-character form.
            if (saturations[j] != 0 || brightnesses[j] != 0) builder.Append((100 + saturations[j]).ToString("x2")).Append((100 + brightnesses[j]).ToString("x2"));
        }

        return builder.ToString();
    }

    public void LoadState(string text)
    {
        Array.Clear(slots);
        Array.Clear(colors);
        Array.Clear(saturations);
        Array.Clear(brightnesses);
        state = 0;
        active = true;
        int current = GetRevision();
        // Revision is bumped before parsing and again in finally, so any cached string is
        // discarded even if ParseState throws after loading only part of the text.
        SetRevision(current + 1);

        try
        {
            ParseState(text);
        }
        finally
        {
            current = GetRevision();
            SetRevision(current + 1);
        }
    }

    private void ParseState(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        int separator = text.IndexOf('|');
        if (separator >= 0)
        {
            string[] header = text.Substring(0, separator).Split(',');
            // The header is accepted only with exactly two fields and a state in 0..99999, but a
            // rejected header is still stripped. active becomes false only for the exact text "0".
            if (header.Length == 2
                && int.TryParse(header[0], out int stateValue)
                && stateValue is >= 0 and < 100000)
            {
                state = stateValue;
                active = header[1] != "0";
            }

            text = text.Substring(separator + 1);
        }

        string[] sections = text.Split(';');
        // Without exactly one ';' the slots and colours stay cleared.
        if (sections.Length != 2)
        {
            return;
        }

        string[] slotParts = sections[0].Split(',');
        string[] colorParts = sections[1].Split(',');
        for (int i = 0; i < SlotCount && i < slotParts.Length; i++)
        {
            // Slot values that fail to parse or fall outside 0..999 keep 0. Entries beyond twenty
            // are ignored, and missing ones stay 0.
            if (int.TryParse(slotParts[i], out var slotValue) && slotValue >= 0 && slotValue < 1000)
            {
                slots[i] = slotValue;
            }
        }

        for (int j = 0; j < SlotCount && j < colorParts.Length; j++)
        {
            string s = colorParts[j];
            // The first six hex digits give the colour; for example, "ff8000" gives red 255, green
            // 128, blue 0. Any other length leaves the slot without a colour.
            if ((s.Length == 6 || s.Length == 10) && uint.TryParse(s.AsSpan(0, 6), System.Globalization.NumberStyles.HexNumber, null, out var rgb))
            {
                colors[j] = ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
                if (s.Length == 10 && byte.TryParse(s.AsSpan(6, 2), System.Globalization.NumberStyles.HexNumber, null, out var saturation) && byte.TryParse(s.AsSpan(8, 2), System.Globalization.NumberStyles.HexNumber, null, out var brightness))
                {
                    // Offsets are applied only when both parse, and they are capped at 200 before
                    // subtracting 100 so the sbyte cannot overflow.
                    saturations[j] = (sbyte)(Math.Min(saturation, (byte)200) - 100);
                    brightnesses[j] = (sbyte)(Math.Min(brightness, (byte)200) - 100);
                }
            }
        }
    }

    private sealed class SnapshotEntry
    {
        /// <summary>
        /// The revision at which Text was built.
        /// </summary>
        public int Key;

        public string Text = "";
    }
}
