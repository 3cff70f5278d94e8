/*
 * Two plain mutable data records with value equality. NamedItem pairs a numeric id with a name,
 * and ClubSnapshot2 bundles an id, a club name, three flags, a remaining-seconds count and a list
 * of NamedItem entries. Each type has Get/Set method pairs, a private copy constructor reached
 * only through Clone, Deconstruct for tuple-style unpacking, and ==/!= built on Equals. Equals and
 * GetHashCode read the same fields in the same order, so instances that compare equal also hash
 * equal. No input is checked, so null names or lists are stored as given.
 */
using System.Collections.Generic;
using System.Text;

#nullable enable annotations
#nullable disable warnings

namespace Models
{
    /// <summary>
    /// A mutable id/name pair. Its setters change fields that GetHashCode reads, so an instance
    /// changed while it sits in a hash-based collection is no longer found under its old hash.
    /// </summary>
    internal sealed class NamedItem : System.IEquatable<NamedItem>
    {
        private long itemId;
        private string itemName;

        public NamedItem(
            long itemId,
            string itemName
        )
        {
            this.itemId = itemId;
            this.itemName = itemName;
        }

        /// <summary>
        /// Copy constructor behind Clone. It copies both fields, and because strings are immutable
        /// the clone shares nothing that can change.
        /// </summary>
        private NamedItem(NamedItem other)
        {
            itemId = other.itemId;
            itemName = other.itemName;
        }

        public long GetItemId() { return itemId; }
        public void SetItemId(long value) { itemId = value; }
        public string GetItemName() { return itemName; }
        public void SetItemName(string value) { itemName = value; }

        public override string ToString()
        {
            // Returns only the name, so the item shows as its bare name wherever it is turned into
            // text. A null name gives null.
            return GetItemName();
        }

        public static bool operator !=(NamedItem left, NamedItem right)
        {
            return !(left == right);
        }
        public static bool operator ==(NamedItem left, NamedItem right)
        {
            // ReferenceEquals makes null == null true without calling Equals. If only left is
            // null, the && short-circuits to false; otherwise the typed Equals handles a null
            // right.
            return ReferenceEquals(left, right) || left is not null && left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Starts from the type's hash, then folds in each field: the running value is
            // multiplied by a fixed constant and the field hash is added. A null name hashes to 0
            // instead of throwing.
            int hash = EqualityComparer<System.Type>.Default.GetHashCode(typeof(NamedItem));
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(itemId);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(itemName);
            return hash;
        }
        public override bool Equals(object obj)
        {
            // The as cast turns any object that is not a NamedItem into null, which the typed
            // overload reports as not equal.
            return Equals(obj as NamedItem);
        }
        public bool Equals(NamedItem other)
        {
            // The same instance is equal at once. Otherwise id and name must both match; names
            // compare ordinally, and two null names count as equal.
            return ReferenceEquals(this, other)
                || other is not null
                && EqualityComparer<long>.Default.Equals(itemId, other.itemId)
                && EqualityComparer<string>.Default.Equals(itemName, other.itemName);
        }

        public NamedItem Clone()
        {
            return new NamedItem(this);
        }

        public void Deconstruct(out long itemId, out string itemName)
        {
            itemId = GetItemId();
            itemName = GetItemName();
        }
    }

    /// <summary>
    /// A mutable snapshot record. It keeps the caller's managers list reference, not a copy, so
    /// every holder of that list sees changes made to it.
    /// </summary>
    internal sealed class ClubSnapshot2 : System.IEquatable<ClubSnapshot2>
    {
        private long snapshotId;
        private string clubName;
        private bool isOwner;
        private bool isManager;
        private bool isPublic;
        private int closureRemainSeconds;
        private List<NamedItem> managers;

        public ClubSnapshot2(
            long snapshotId,
            string clubName,
            bool isOwner,
            bool isManager,
            bool isPublic,
            int closureRemainSeconds,
            List<NamedItem> managers
        )
        {
            this.snapshotId = snapshotId;
            this.clubName = clubName;
            this.isOwner = isOwner;
            this.isManager = isManager;
            this.isPublic = isPublic;
            this.closureRemainSeconds = closureRemainSeconds;
            this.managers = managers;
        }

        private ClubSnapshot2(ClubSnapshot2 other)
        {
            snapshotId = other.snapshotId;
            clubName = other.clubName;
            isOwner = other.isOwner;
            isManager = other.isManager;
            isPublic = other.isPublic;
            closureRemainSeconds = other.closureRemainSeconds;
            // Clone is shallow. The copy points at the same managers list, so adding or removing
            // an entry through either instance changes both.
            managers = other.managers;
        }

        public long GetSnapshotId() { return snapshotId; }
        public void SetSnapshotId(long value) { snapshotId = value; }
        public string GetClubName() { return clubName; }
        public void SetClubName(string value) { clubName = value; }
        public bool GetIsOwner() { return isOwner; }
        public void SetIsOwner(bool value) { isOwner = value; }
        public bool GetIsManager() { return isManager; }
        public void SetIsManager(bool value) { isManager = value; }
        public bool GetIsPublic() { return isPublic; }
        public void SetIsPublic(bool value) { isPublic = value; }
        public int GetClosureRemainSeconds() { return closureRemainSeconds; }
        public void SetClosureRemainSeconds(int value) { closureRemainSeconds = value; }
        public List<NamedItem> GetManagers() { return managers; }
        public void SetManagers(List<NamedItem> value) { managers = value; }

        /// <summary>
        /// Builds a one-line debug text labelled ClubMgrSnapshot, with the id shown as No. The
        /// managers list is appended as an object, so List's own ToString decides what appears
        /// there, not the NamedItem names.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("ClubMgrSnapshot");
            builder.Append(" { ");
            builder.Append("No = ");
            builder.Append(GetSnapshotId().ToString());
            builder.Append(", Name = ");
            builder.Append(GetClubName());
            builder.Append(", IsOwner = ");
            builder.Append(GetIsOwner().ToString());
            builder.Append(", IsManager = ");
            builder.Append(GetIsManager().ToString());
            builder.Append(", IsPublic = ");
            builder.Append(GetIsPublic().ToString());
            builder.Append(", ClosureRemainSec = ");
            builder.Append(GetClosureRemainSeconds().ToString());
            builder.Append(", Managers = ");
            builder.Append(GetManagers());
            builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        public static bool operator !=(ClubSnapshot2 left, ClubSnapshot2 right)
        {
            return !(left == right);
        }
        public static bool operator ==(ClubSnapshot2 left, ClubSnapshot2 right)
        {
            return ReferenceEquals(left, right) || left is not null && left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Uses the same seed-and-multiply scheme as NamedItem. The managers term uses List's
            // default hash, which belongs to the list instance, so two snapshots holding different
            // list objects with equal items will usually hash differently.
            int hash = EqualityComparer<System.Type>.Default.GetHashCode(typeof(ClubSnapshot2));
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(snapshotId);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(clubName);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isOwner);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isManager);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isPublic);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(closureRemainSeconds);
            hash = hash * -1521134295 + EqualityComparer<List<NamedItem>>.Default.GetHashCode(managers);
            return hash;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as ClubSnapshot2);
        }
        public bool Equals(ClubSnapshot2 other)
        {
            // Every scalar field must match. Managers uses List's default equality, which is
            // reference identity, so it matches only when both snapshots hold the same list
            // object, as after Clone.
            return ReferenceEquals(this, other)
                || other is not null
                && EqualityComparer<long>.Default.Equals(snapshotId, other.snapshotId)
                && EqualityComparer<string>.Default.Equals(clubName, other.clubName)
                && EqualityComparer<bool>.Default.Equals(isOwner, other.isOwner)
                && EqualityComparer<bool>.Default.Equals(isManager, other.isManager)
                && EqualityComparer<bool>.Default.Equals(isPublic, other.isPublic)
                && EqualityComparer<int>.Default.Equals(closureRemainSeconds, other.closureRemainSeconds)
                && EqualityComparer<List<NamedItem>>.Default.Equals(managers, other.managers);
        }

        public ClubSnapshot2 Clone()
        {
            return new ClubSnapshot2(this);
        }

        /// <summary>
        /// Unpacks all seven fields in constructor order and hands out the same managers list
        /// reference.
        /// </summary>
        public void Deconstruct(out long snapshotId, out string clubName, out bool isOwner, out bool isManager, out bool isPublic, out int closureRemainSeconds, out List<NamedItem> managers)
        {
            snapshotId = GetSnapshotId();
            clubName = GetClubName();
            isOwner = GetIsOwner();
            isManager = GetIsManager();
            isPublic = GetIsPublic();
            closureRemainSeconds = GetClosureRemainSeconds();
            managers = GetManagers();
        }
    }
}
