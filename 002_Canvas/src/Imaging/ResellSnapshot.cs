/*
 * Snapshot of an inventory, a set of locked ids, an ordered list of selected ids and an amount of
 * money, with equality, hashing, text output, cloning and deconstruction written by hand. The set
 * and the list are mutable and held by reference. The constructor, the init accessors, Clone and
 * Deconstruct all pass along the same instances, so a change made through any holder shows through
 * every other. Equality and hashing follow those references, not the collection contents.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections.Generic;

#nullable enable

namespace Imaging {
    internal sealed class ResellSnapshot : IEquatable<ResellSnapshot> {
        #region Private fields

        private readonly global::Models.InvSnapshot _inventory;
        /// <summary>
        /// Shared with whoever built the snapshot; adding or removing ids here changes what every
        /// holder of this snapshot sees.
        /// </summary>
        private readonly HashSet<long> _locked;
        private readonly List<long> _selected;
        private readonly long _money;

        #endregion

        #region Constructors

        public ResellSnapshot(global::Models.InvSnapshot inventory, HashSet<long> locked, List<long> selected, long money) {
            _inventory = inventory;
            _locked = locked;
            _selected = selected;
            _money = money;
        }

        #endregion

        #region Properties

        private Type EqualityContract => typeof(ResellSnapshot) ;

        #endregion

        #region Accessors

        public global::Models.InvSnapshot Inventory {
            get {
                return _inventory;
            }
            init {
                _inventory = value;
            }
        }

        public HashSet<long> Locked {
            get {
                return _locked;
            }
            init {
                _locked = value;
            }
        }

        public List<long> Selected {
            get {
                return _selected;
            }
            init {
                _selected = value;
            }
        }

        public long Money {
            get {
                return _money;
            }
            init {
                _money = value;
            }
        }

        #endregion

        #region Object methods

        public override string ToString() {
            StringBuilder builder = new StringBuilder();

            builder.Append("ResellSnapshot");
            builder.Append(" { ");
            if (PrintMembers(builder)) {
                builder.Append(" }");
            }

            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder) {
            RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append("Inv = ");
            // Append(object) writes each object's ToString result; the set and the list are not
            // enumerated element by element.
            builder.Append(Inventory);
            builder.Append(", Locked = ");
            builder.Append(Locked);
            builder.Append(", Selected = ");
            builder.Append(Selected);
            builder.Append(", Money = ");
            builder.Append(Money.ToString());
            return true;
        }

        #endregion

        #region Operations

        public static bool operator !=(ResellSnapshot left, ResellSnapshot right) {
            return !(left == right);
        }

        /// <summary>
        /// Two nulls are equal; a null left against a non-null right gives null from ?., which is
        /// not true, so the result is false.
        /// </summary>
        public static bool operator ==(ResellSnapshot left, ResellSnapshot right) => 
            ReferenceEquals(left, right) || left?.Equals(right) == true;

        public override int GetHashCode() {
            int hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
            hash = hash * -1521134295 + EqualityComparer<global::Models.InvSnapshot>.Default.GetHashCode(_inventory);
            // HashSet and List do not override GetHashCode, so the default comparer hashes by
            // instance identity, and two snapshots holding different sets with the same ids
            // usually hash differently.
            hash = hash * -1521134295 + EqualityComparer<HashSet<long>>.Default.GetHashCode(_locked);
            hash = hash * -1521134295 + EqualityComparer<List<long>>.Default.GetHashCode(_selected);
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_money);
            return hash;
        }

        public override bool Equals(object? obj) => Equals(obj as ResellSnapshot);
        /// <summary>
        /// True only for the same inventory by InvSnapshot's own equality, the very same set and
        /// list instances, and equal money; snapshots built from separate lists with identical ids
        /// compare unequal.
        /// </summary>
        public bool Equals(ResellSnapshot? other) {
            return ReferenceEquals(this, other) ||
                (other is not null &&
                EqualityContract == other.EqualityContract &&
                EqualityComparer<global::Models.InvSnapshot>.Default.Equals(_inventory, other._inventory) &&
                EqualityComparer<HashSet<long>>.Default.Equals(_locked, other._locked) &&
                EqualityComparer<List<long>>.Default.Equals(_selected, other._selected) &&
                EqualityComparer<long>.Default.Equals(_money, other._money));
        }

        /// <summary>
        /// Base implementation to clone the current record.
        /// </summary>
        public ResellSnapshot Clone() => new ResellSnapshot(this);

        /// <summary>
        /// Copy constructor to implement the clone method.
        /// </summary>
        /// <param name="original">The original instance to clone from.</param>
        private ResellSnapshot(ResellSnapshot original) {
            // Shallow copy: the clone shares the inventory, the set and the list with the
            // original.
            _inventory = original._inventory;
            _locked = original._locked;
            _selected = original._selected;
            _money = original._money;
        }

        #endregion

        #region Framework methods

        /// <summary>
        /// Implements Deconstruct method by convention.
        /// </summary>
        public void Deconstruct(out global::Models.InvSnapshot inventory, out HashSet<long> locked, out List<long> selected, out long money) {
            // Returns the held references, so locked and selected are the live collections, not
            // copies.
            inventory = Inventory;
            locked = Locked;
            selected = Selected;
            money = Money;
        }

        #endregion
    }
}
