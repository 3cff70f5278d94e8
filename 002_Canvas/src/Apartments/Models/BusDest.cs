/*
 * Groups three strings, num, name and LocalImage, into one object with value equality over all
 * three, printing, cloning and deconstruction. Num and name can be changed after construction
 * through Set methods. LocalImage is init-only. Equality and hashing use ordinal string
 * comparison, so entries differing only in letter case are distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


#nullable enable

namespace Apartments.Models
{

    internal sealed class BusDest : global::System.IEquatable<BusDest>
    {
        string num;
        string name;
        string localImage;

        /// <summary>
        /// The third parameter is capitalised to match the LocalImage property it fills.
        /// </summary>
        public BusDest(string num, string name, string LocalImage)
        {
            this.num = num;
            this.name = name;
            this.localImage = LocalImage;
        }

        global::System.Type EqualityContract() => typeof(BusDest);

        public string GetNum() => this.num;

        public void SetNum(string value) => this.num = value;

        public string GetName() => this.name;

        public void SetName(string value) => this.name = value;

        /// <summary>
        /// Init-only: it can be assigned only during construction or in an object initializer. For
        /// example, new BusDest(n, m, x) { LocalImage = y } ends up holding y, not x.
        /// </summary>
        public string LocalImage
        {
            get => this.localImage;
            init => this.localImage = value;
        }

        public override string ToString()
        {
            var builder =
            new global::System.Text.StringBuilder();

            _ = builder.Append("BusDest");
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


            // Null strings append nothing, so a null field prints as an empty value after its
            // label.
            _ = builder.Append("Num = ");
            _ = builder.Append(this.GetNum());
            _ = builder.Append(", Name = ");
            _ = builder.Append(this.GetName());
            _ = builder.Append(", LocalImage = ");
            _ = builder.Append(this.LocalImage);
            return true;
        }

        public static bool operator !=(
            BusDest left,
            BusDest right) => !(left == right);

        public static bool operator ==(
            BusDest left,
            BusDest right) => left is null ? right is null : left.Equals(right);

        /// <summary>
        /// Folds the type, num, name and local image hashes in that order; a null string
        /// contributes 0.
        /// </summary>
        public override int GetHashCode() => ((global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract()) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.num)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.name)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.localImage);

        public override bool Equals(object? obj) => this.Equals(obj as BusDest);

        /// <summary>
        /// The same instance is equal at once. Otherwise the types and all three strings must match
        /// ordinally.
        /// </summary>
        public bool Equals(BusDest? other) => ReferenceEquals(this, other) || other is not null && this.EqualityContract() == other.EqualityContract() && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.num, other.num) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.name, other.name) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.localImage, other.localImage);

        /// <summary>
        /// All fields are strings, so the clone's setters and the original's setters stay
        /// independent.
        /// </summary>
        public BusDest Clone() => new BusDest(this);

        BusDest(BusDest original)
        {
            this.num = original.num;
            this.name = original.name;
            this.localImage = original.localImage;
        }

        /// <summary>
        /// Supports var (num, name, image) = dest; the values come from the getters and the
        /// property.
        /// </summary>
        public void Deconstruct(out string
        num, out string
        name, out string
        LocalImage)
        {
            num = this.GetNum();
            name = this.GetName();
            LocalImage = this.LocalImage;
        }
    }
}
