/*
 * Holds one on/off option row, made up of an internal name, a display label and an on flag, with
 * value equality over all three fields, printing, cloning and deconstruction. BlockSnapshot
 * carries a list of these rows. BlockWindow.ApplySnapshot looks up each row's name among its check
 * boxes and sets the matching box from GetOn. All three fields stay writable after construction
 * through the Set methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


#nullable enable

namespace Apartments.Models
{

    internal sealed class BlockOptRow : global::System.IEquatable<BlockOptRow>
    {
        string name;
        string label;
        bool on;

        public BlockOptRow(string name, string label, bool on)
        {
            this.name = name;
            this.label = label;
            this.on = on;
        }

        /// <summary>
        /// Always typeof(BlockOptRow) since the class is sealed; Equals requires both sides to
        /// return the same value.
        /// </summary>
        global::System.Type EqualityContract() => typeof(BlockOptRow);

        public string GetName() => this.name;

        public void SetName(string value) => this.name = value;

        public string GetLabel() => this.label;

        public void SetLabel(string value) => this.label = value;

        public bool GetOn() => this.on;

        public void SetOn(bool value) => this.on = value;

        public override string ToString()
        {
            var builder =
            new global::System.Text.StringBuilder();

            _ = builder.Append("BlockOptRow");
            _ = builder.Append(" { ");

            if (this.PrintMembers(builder))
            {
                _ = builder.Append(' ');
            }

            _ = builder.Append('}');
            return builder.ToString();
        }

        bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();


            _ = builder.Append("Name = ");
            _ = builder.Append(this.GetName());
            _ = builder.Append(", Label = ");
            _ = builder.Append(this.GetLabel());
            _ = builder.Append(", On = ");
            // The bool is formatted with the invariant culture, so the flag always prints as True
            // or False whatever the current culture is.
            _ = builder.Append(this.GetOn().ToString(
                    global::System.Globalization.CultureInfo.InvariantCulture));
            return true;
        }

        public static bool operator !=(
            BlockOptRow left,
            BlockOptRow right) => !(left == right);

        public static bool operator ==(
            BlockOptRow left,
            BlockOptRow right) => left is null ? right is null : left.Equals(right);

        /// <summary>
        /// Combines the type, name, label and flag in that order, each step multiplying the running
        /// hash before adding the next field. Setters change the hash, so a row must not be mutated
        /// while it is a key in a hash set or dictionary.
        /// </summary>
        public override int GetHashCode() => ((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract()) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.name)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.label)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.on);

        public override bool Equals(object? obj) => this.Equals(obj as BlockOptRow);

        /// <summary>
        /// Name and label compare by ordinal string equality, so "Foo" and "foo" count as different
        /// rows.
        /// </summary>
        public bool Equals(BlockOptRow? other) => ReferenceEquals(this, other) || other is not null && this.EqualityContract() == other.EqualityContract() && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.name, other.name) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.label, other.label) && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.on, other.on);

        /// <summary>
        /// Every field is a string or a bool, so setters called on the clone never affect the
        /// original.
        /// </summary>
        public BlockOptRow Clone() => new BlockOptRow(this);

        BlockOptRow(BlockOptRow original)
        {
            this.name = original.name;
            this.label = original.label;
            this.on = original.on;
        }

        /// <summary>
        /// Supports var (name, label, on) = row; the values come from the public getters.
        /// </summary>
        public void Deconstruct(out string name, out string label, out bool on)
        {
            name = this.GetName();
            label = this.GetLabel();
            on = this.GetOn();
        }
    }
}
