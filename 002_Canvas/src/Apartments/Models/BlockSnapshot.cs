/*
 * Carries the state the block window is refreshed from: a list of BlockOptRow entries and a count,
 * with value-style equality, printing, cloning and deconstruction. BlockWindow.ApplySnapshot walks
 * GetRows and sets the matching check boxes. The count is only stored, printed and compared here.
 * Equality and hashing treat the row list by reference, so two snapshots built from separate lists
 * with identical rows are not equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


#nullable enable

namespace Apartments.Models
{

    internal sealed class BlockSnapshot : global::System.IEquatable<BlockSnapshot>
    {
        /// <summary>
        /// Held by reference. ApplySnapshot enumerates this list with foreach, so the list must not
        /// be added to or removed from while a refresh is running.
        /// </summary>
        global::System.Collections.Generic.List<global::Apartments.Models.BlockOptRow> rows;

        /// <summary>
        /// Any int is accepted, including zero or negative values, because no range check is made
        /// here.
        /// </summary>
        int hideWordsCount;

        public BlockSnapshot(global::System.Collections.Generic.List<global::Apartments.Models.BlockOptRow> rows, int hideWordsCount)
        {
            this.rows = rows;
            this.hideWordsCount = hideWordsCount;
        }

        global::System.Type EqualityContract() => typeof(BlockSnapshot);

        public System.Collections.Generic.List<BlockOptRow> GetRows() => this.rows;

        public void SetRows(System.Collections.Generic.List<BlockOptRow> value) =>
            this.rows = value;

        public int GetHideWordsCount() => this.hideWordsCount;

        public void SetHideWordsCount(int value) => this.hideWordsCount = value;

        public override string ToString()
        {
            var builder =
            new global::System.Text.StringBuilder();

            _ = builder.Append("BlockSnapshot");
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


            _ = builder.Append("Rows = ");
            // Appending the list prints its type name, so the rows' own ToString output never
            // appears in this text.
            _ = builder.Append(this.GetRows());
            _ = builder.Append(", HideWordsCount = ");
            _ = builder.Append(this.GetHideWordsCount());
            return true;
        }

        public static bool operator !=(
            BlockSnapshot left,
            BlockSnapshot right) => !(left == right);

        public static bool operator ==(
            BlockSnapshot left,
            BlockSnapshot right) => left is null ? right is null : left.Equals(right);

        /// <summary>
        /// Hashes the type, then the list reference, then the count. Replacing the list through
        /// SetRows changes the hash even if the new list holds the same rows.
        /// </summary>
        public override int GetHashCode() => (global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract()) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::Apartments.Models.BlockOptRow>>.Default.GetHashCode(this.rows)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.hideWordsCount);

        public override bool Equals(object? obj) => this.Equals(obj as BlockSnapshot);

        public bool Equals(BlockSnapshot? other) => ReferenceEquals(this, other) || other is not null && this.EqualityContract() == other.EqualityContract() && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<global::Apartments.Models.BlockOptRow>>.Default.Equals(this.rows, other.rows) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.hideWordsCount, other.hideWordsCount);

        public BlockSnapshot Clone() => new BlockSnapshot(this);

        /// <summary>
        /// Copies the list reference, so rows added to or removed from either snapshot's list
        /// appear in both.
        /// </summary>
        BlockSnapshot(BlockSnapshot original)
        {
            this.rows = original.rows;
            this.hideWordsCount = original.hideWordsCount;
        }

        /// <summary>
        /// Supports var (rows, count) = snapshot; the returned list is the same object this
        /// snapshot holds.
        /// </summary>
        public void Deconstruct(out global::System.Collections.Generic.List<global::Apartments.Models.BlockOptRow>
        rows, out int hideWordsCount)
        {
            rows = this.GetRows();
            hideWordsCount = this.GetHideWordsCount();
        }
    }
}
