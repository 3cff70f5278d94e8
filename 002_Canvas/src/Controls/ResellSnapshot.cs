/*
 * Bundles the state the resale panel is drawn from: inventory data, a set of locked item IDs, an
 * ordered list of selected IDs and an amount of money. The fields hold references, so the set and
 * list are shared with whoever built the snapshot and with every clone; nothing here copies them.
 * Equality and hashing combine the type with all four fields, and ToString prints them in the same
 * order.
 */
namespace Controls {
    internal sealed class ResellSnapshot : System.IEquatable<ResellSnapshot> {
        private InventoryData _inventory;
        /// <summary>
        /// Locked IDs; the set keeps no order and holds each ID at most once.
        /// </summary>
        private System.Collections.Generic.HashSet<long> _lockedIds;
        /// <summary>
        /// Selected IDs in the order kept by the list; nothing here limits its length or rejects
        /// duplicates.
        /// </summary>
        private System.Collections.Generic.List<long> _selectedIds;
        private long _money;
        public ResellSnapshot(InventoryData inventory, System.Collections.Generic.HashSet<long> lockedIds, System.Collections.Generic.List<long> selectedIds, long money) {
            _inventory = inventory;
            _lockedIds = lockedIds;
            _selectedIds = selectedIds;
            _money = money;
        }
        private System.Type EqualityContract {
            get {
                return typeof(ResellSnapshot);
            }
        }
        public InventoryData GetInventory() {
            return _inventory;
        }
        public void SetInventory(InventoryData inventory) {
            _inventory = inventory;
        }
        public System.Collections.Generic.HashSet<long> GetLockedIds() {
            return _lockedIds;
        }
        public void SetLockedIds(System.Collections.Generic.HashSet<long> lockedIds) {
            _lockedIds = lockedIds;
        }
        public System.Collections.Generic.List<long> GetSelectedIds() {
            return _selectedIds;
        }
        public void SetSelectedIds(System.Collections.Generic.List<long> selectedIds) {
            _selectedIds = selectedIds;
        }
        public long GetMoney() {
            return _money;
        }
        public void SetMoney(long money) {
            _money = money;
        }
        public override string ToString() {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("ResellSnapshot");
            builder.Append(" { ");
            if (this.PrintMembers(builder)) {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
        private bool PrintMembers(System.Text.StringBuilder builder) {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Inv = ");
            builder.Append((object)this.GetInventory());
            builder.Append(", Locked = ");
            // HashSet and List do not override ToString, so the set and list print as their type
            // names rather than as their IDs.
            builder.Append((object)this.GetLockedIds());
            builder.Append(", Selected = ");
            builder.Append((object)this.GetSelectedIds());
            builder.Append(", Money = ");
            builder.Append(this.GetMoney().ToString());
            return true;
        }
        public static bool operator !=(ResellSnapshot left, ResellSnapshot right) {
            return !(left == right);
        }
        public static bool operator ==(ResellSnapshot left, ResellSnapshot right) {
            // Two null operands are equal; a null left never equals a non-null right.
            return (object)left == (object)right || (object)left != null && left.Equals(right);
        }
        public override int GetHashCode() {
            // HashSet<long> and List<long> hash by reference, so snapshots holding distinct
            // collections with the same IDs generally get different hashes.
            return (((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<InventoryData>.Default.GetHashCode(_inventory)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Collections.Generic.HashSet<long>>.Default.GetHashCode(_lockedIds)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<long>>.Default.GetHashCode(_selectedIds)) * -1521134295 + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(_money);
        }
        public override bool Equals(object other) {
            // Any argument that is not a ResellSnapshot becomes null through the as-cast and
            // compares unequal.
            return Equals(other as ResellSnapshot);
        }
        /// <summary>
        /// 상등 검사 함수
        /// </summary>
        public bool Equals(ResellSnapshot other) {
            // The set and the list compare by reference. Two snapshots built from two separate new
            // lists that each hold 4 and 8 are therefore unequal, even when every other field
            // matches.
            return (object)this == (object)other || (object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<InventoryData>.Default.Equals(_inventory, other._inventory) && System.Collections.Generic.EqualityComparer<System.Collections.Generic.HashSet<long>>.Default.Equals(_lockedIds, other._lockedIds) && System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<long>>.Default.Equals(_selectedIds, other._selectedIds) && System.Collections.Generic.EqualityComparer<long>.Default.Equals(_money, other._money);
        }
        /// <summary>
        /// 얕은 복제 함수
        /// </summary>
        public ResellSnapshot Clone() {
            // The clone shares the same inventory, set and list objects with its source, so adding
            // an ID to the clone's selected list also changes the source's list.
            return new ResellSnapshot(this);
        }
        /// <summary>
        /// 복제 생성자
        /// </summary>
        private ResellSnapshot(ResellSnapshot original) {
            _inventory = original._inventory;
            _lockedIds = original._lockedIds;
            _selectedIds = original._selectedIds;
            _money = original._money;
        }
        /// <summary>
        /// 분해 함수
        /// </summary>
        public void Deconstruct(out InventoryData inventory, out System.Collections.Generic.HashSet<long> lockedIds, out System.Collections.Generic.List<long> selectedIds, out long money) {
            // Hands out the stored references, so changes made through the returned set or list
            // reach this snapshot.
            inventory = this.GetInventory();
            lockedIds = this.GetLockedIds();
            selectedIds = this.GetSelectedIds();
            money = this.GetMoney();
        }
    }
}
