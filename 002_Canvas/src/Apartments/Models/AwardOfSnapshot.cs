/*
 * Bundles a name, a list of AwardItem entries, text for the empty case and a string-keyed map of
 * ImageSource icons into one object that supports value-style equality, printing, cloning and
 * deconstruction. Equals, GetHashCode and the == and != operators compare all four fields. The
 * list and dictionary go through their default comparers, which for List and Dictionary compare by
 * reference, not by contents. Clone copies field references, so a clone shares its list and
 * dictionary with the original. Name, awards and empty text can be changed later through Set
 * methods, while Icons is only assignable at construction or in an object initializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


#nullable enable

namespace Apartments.Models
{

    internal sealed class AwardOfSnapshot : global::System.IEquatable<AwardOfSnapshot>
    {
        string name;
        global::System.Collections.Generic.List<global::Controls.AwardItem> awards;
        string emptyText;
        global::System.Collections.Generic.Dictionary<string, ImageSource> icons;

        /// <summary>
        /// Stores the arguments as given, with no null checks or copying, so the caller's list and
        /// dictionary stay shared with this instance.
        /// </summary>
        public AwardOfSnapshot(string name, global::System.Collections.Generic.List<global::Controls.AwardItem> awards, string emptyText, global::System.Collections.Generic.Dictionary<string, ImageSource>
        Icons)
        {
            this.name = name;
            this.awards = awards;
            this.emptyText = emptyText;
            this.icons = Icons;
        }

        /// <summary>
        /// Always typeof(AwardOfSnapshot) because the class is sealed; Equals still compares it, so
        /// both sides must report the same type.
        /// </summary>
        global::System.Type EqualityContract() => typeof(AwardOfSnapshot);

        public string GetName() => this.name;

        public void SetName(string value) => this.name = value;

        public global::System.Collections.Generic.List<global::Controls.AwardItem> GetAwards() => this.awards;

        public void SetAwards(global::System.Collections.Generic.List<global::Controls.AwardItem> value) =>
            this.awards = value;

        public string GetEmptyText() => this.emptyText;

        public void SetEmptyText(string value) => this.emptyText = value;

        public global::System.Collections.Generic.Dictionary<string, ImageSource> Icons
        {
            get => this.icons;
            init => this.icons = value;
        }

        /// <summary>
        /// Produces "AwardOfSnapshot { Name = ..., Awards = ..., EmptyText = ..., Icons = ... }".
        /// PrintMembers always returns true, so the space before the closing brace is always added.
        /// </summary>
        public override string ToString()
        {
            var builder =
            new global::System.Text.StringBuilder();

            _ = builder.Append("AwardOfSnapshot");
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
            // Throws InsufficientExecutionStackException when the stack is nearly exhausted, so
            // deeply nested printing fails cleanly instead of overflowing the stack.
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();


            _ = builder.Append("Name = ");
            _ = builder.Append(this.GetName());
            _ = builder.Append(", Awards = ");
            // List and Dictionary do not override ToString, so the awards and icons print as their
            // type names, never as their contents.
            _ = builder.Append(this.GetAwards());
            _ = builder.Append(", EmptyText = ");
            _ = builder.Append(this.GetEmptyText());
            _ = builder.Append(", Icons = ");
            _ = builder.Append(this.Icons);
            return true;
        }

        public static bool operator !=(
            AwardOfSnapshot left,
            AwardOfSnapshot right) => !(left == right);

        /// <summary>
        /// A null left operand equals only a null right operand. Any other case goes to Equals,
        /// which returns false for a null right side.
        /// </summary>
        public static bool operator ==(
            AwardOfSnapshot left,
            AwardOfSnapshot right) => left is null ? right is null : left.Equals(right);

        /// <summary>
        /// Folds each field's hash in turn by multiplying the running value by a fixed constant and
        /// adding the next hash. A null string contributes 0, and the collections hash by
        /// reference, which keeps this consistent with Equals.
        /// </summary>
        public override int GetHashCode() => (((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract()) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.name)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::Controls.AwardItem>>.Default.GetHashCode(this.awards)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.emptyText)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.Dictionary<string, ImageSource>>.Default.GetHashCode(this.icons);

        public override bool Equals(object? obj) => this.Equals(obj as AwardOfSnapshot);

        /// <summary>
        /// The same instance short-circuits to true. Otherwise every field must match, with strings
        /// compared ordinally and the collections by reference.
        /// </summary>
        public bool Equals(AwardOfSnapshot? other) => ReferenceEquals(this, other) || other is not null && this.EqualityContract() == other.EqualityContract() && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.name, other.name) && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::Controls.AwardItem>>.Default.Equals(this.awards, other.awards) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.emptyText, other.emptyText) && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.Dictionary<string, ImageSource>>.Default.Equals(this.icons, other.icons);

        /// <summary>
        /// Later setter calls on the clone leave the original unchanged, but edits made inside the
        /// shared list or dictionary show through both objects.
        /// </summary>
        public AwardOfSnapshot Clone() => new AwardOfSnapshot(this);

        AwardOfSnapshot(AwardOfSnapshot original)
        {
            this.name = original.name;
            this.awards = original.awards;
            this.emptyText = original.emptyText;
            this.icons = original.icons;
        }

        /// <summary>
        /// Allows var (name, awards, emptyText, icons) = snapshot; the values come from the same
        /// getters that printing uses.
        /// </summary>
        public void Deconstruct(out string
        name, out global::System.Collections.Generic.List<global::Controls.AwardItem> awards, out string
        emptyText, out global::System.Collections.Generic.Dictionary<string, ImageSource>
        Icons)
        {
            name = this.GetName();
            awards = this.GetAwards();
            emptyText = this.GetEmptyText();
            Icons = this.Icons;
        }
    }
}
