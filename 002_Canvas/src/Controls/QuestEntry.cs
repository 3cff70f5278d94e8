/*
 * Immutable value record for one note in a conversation: the note id, the peer's number and name,
 * the body text, the creation time as unparsed text, and the flags for whether it was read and
 * whether the local user wrote it. Equality, hashing, cloning and deconstruction all cover the
 * same seven fields in declaration order, so == and list lookups compare contents rather than
 * references. NoteMessage groups these entries by PeerNo for its peer list, filters them into one
 * conversation, and lays out each entry as a bubble whose side and colour come from Mine.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Controls
{
    internal sealed class QuestEntry : IEquatable<QuestEntry>
    {
        private readonly long id;
        private readonly long peerNo;
        private readonly string peerName;
        private readonly string body;
        /// <summary>
        /// Kept as text. NoteListPanel parses it only for display and shows the raw string when
        /// parsing fails.
        /// </summary>
        private readonly string created;
        private readonly bool read;
        /// <summary>
        /// True for notes the local user sent. The bubble view draws these right-aligned and green,
        /// with no name line.
        /// </summary>
        private readonly bool mine;

        public QuestEntry(long id, long peerNo, string peerName, string body, string created, bool read, bool mine)
        {
            this.id = id;
            this.peerNo = peerNo;
            this.peerName = peerName;
            this.body = body;
            this.created = created;
            this.read = read;
            this.mine = mine;
        }

        /// <summary>
        /// Always typeof(QuestEntry) because the class is sealed, so the type check in Equals
        /// passes for any two entries and this value only seeds the hash.
        /// </summary>
        private Type EqualityContract
        {
            get
            {
                return typeof(QuestEntry);
            }
        }

        public long Id
        {
            get { return this.id; }
            // An init accessor may assign a readonly field, so an object initializer can set
            // properties only while the entry is being built. After that the entry cannot change.
            init { this.id = value; }
        }

        public long PeerNo
        {
            get { return this.peerNo; }
            init { this.peerNo = value; }
        }

        public string PeerName
        {
            get { return this.peerName; }
            init { this.peerName = value; }
        }

        public string Body
        {
            get { return this.body; }
            init { this.body = value; }
        }

        public string Created
        {
            get { return this.created; }
            init { this.created = value; }
        }

        public bool Read
        {
            get { return this.read; }
            init { this.read = value; }
        }

        public bool Mine
        {
            get { return this.mine; }
            init { this.mine = value; }
        }

        /// <summary>
        /// Produces output such as NoteMsg { Id = 3, PeerNo = 7, PeerName = A, Body = hi, Created =
        /// ..., Read = True, Mine = False }. A null string prints as nothing after its key.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("NoteMsg");
            builder.Append(" { ");
            if (this.PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack if
            // printing recurses deeply. Returning true makes ToString add a space before the
            // closing brace.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Id = ");
            builder.Append(this.Id.ToString());
            builder.Append(", PeerNo = ");
            builder.Append(this.PeerNo.ToString());
            builder.Append(", PeerName = ");
            builder.Append((object) this.PeerName);
            builder.Append(", Body = ");
            builder.Append((object) this.Body);
            builder.Append(", Created = ");
            builder.Append((object) this.Created);
            builder.Append(", Read = ");
            builder.Append(this.Read.ToString());
            builder.Append(", Mine = ");
            builder.Append(this.Mine.ToString());
            return true;
        }

        public static bool operator !=(QuestEntry left, QuestEntry right)
        {
            return !(left == right);
        }

        /// <summary>
        /// null == null is true through ReferenceEquals. A null left operand with a non-null right
        /// gives false without calling Equals.
        /// </summary>
        public static bool operator ==(QuestEntry left, QuestEntry right)
        {
            return object.ReferenceEquals((object) left, (object) right) || (object) left != null && left.Equals(right);
        }

        /// <summary>
        /// Folds each field's default hash into the running value with the multiplier -1521134295,
        /// in field order, so entries that are equal under Equals get equal hashes. A null string
        /// contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.id)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.peerNo)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.peerName)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.body)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.created)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.read)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.mine);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as QuestEntry);
        }

        /// <summary>
        /// Strings are compared by the default comparer, which is ordinal and case-sensitive. The
        /// chain stops at the first field that differs.
        /// </summary>
        public bool Equals(QuestEntry other)
        {
            return object.ReferenceEquals((object) this, (object) other) || (object) other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<long>.Default.Equals(this.id, other.id) && EqualityComparer<long>.Default.Equals(this.peerNo, other.peerNo) && EqualityComparer<string>.Default.Equals(this.peerName, other.peerName) && EqualityComparer<string>.Default.Equals(this.body, other.body) && EqualityComparer<string>.Default.Equals(this.created, other.created) && EqualityComparer<bool>.Default.Equals(this.read, other.read) && EqualityComparer<bool>.Default.Equals(this.mine, other.mine);
        }

        /// <summary>
        /// Copies every field through the private constructor. The string fields are shared, since
        /// .NET strings are immutable.
        /// </summary>
        public QuestEntry Clone()
        {
            return new QuestEntry(this);
        }

        private QuestEntry(QuestEntry original)
        {
            this.id = original.id;
            this.peerNo = original.peerNo;
            this.peerName = original.peerName;
            this.body = original.body;
            this.created = original.created;
            this.read = original.read;
            this.mine = original.mine;
        }

        /// <summary>
        /// The out parameters follow constructor order, so a positional deconstruction such as var
        /// (id, peerNo, ...) = entry lines up with the fields.
        /// </summary>
        public void Deconstruct(out long id, out long peerNo, out string peerName, out string body, out string created, out bool read, out bool mine)
        {
            id = this.Id;
            peerNo = this.PeerNo;
            peerName = this.PeerName;
            body = this.Body;
            created = this.Created;
            read = this.Read;
            mine = this.Mine;
        }
    }
}
