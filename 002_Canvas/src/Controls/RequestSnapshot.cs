/*
 * Holds one request as a mutable value: an id, a title, a body and a remaining time in seconds,
 * each read and written through a Get/Set pair. Equality, hashing and ToString all walk the same
 * four fields in the same order. Two distinct objects with equal values therefore compare equal
 * and hash alike. Clone and Deconstruct copy the fields out, into a new snapshot or into four
 * variables.
 */
namespace Controls {
    internal sealed class RequestSnapshot : System.IEquatable<RequestSnapshot> {
        private long _id;
        private string _title;
        private string _body;
        private int _remainSec;
        public RequestSnapshot(long id, string title, string body, int remainSec) {
            _id = id;
            _title = title;
            _body = body;
            _remainSec = remainSec;
        }
        /// <summary>
        /// Always typeof(RequestSnapshot); the class is sealed, so the contract comparison in
        /// Equals never rejects a non-null RequestSnapshot.
        /// </summary>
        private System.Type EqualityContract {
            get {
                return typeof(RequestSnapshot);
            }
        }
        public long GetId() {
            return _id;
        }
        public void SetId(long id) {
            _id = id;
        }
        public string GetTitle() {
            return _title;
        }
        public void SetTitle(string title) {
            _title = title;
        }
        public string GetBody() {
            return _body;
        }
        public void SetBody(string body) {
            _body = body;
        }
        /// <summary>
        /// 남은 시간(초)을 반환한다.
        /// </summary>
        public int GetRemainSec() {
            return _remainSec;
        }
        public void SetRemainSec(int remainSec) {
            _remainSec = remainSec;
        }
        /// <summary>
        /// Example: new RequestSnapshot(7, "A", "B", 30) renders as RequestSnapshot { Id = 7, Title
        /// = A, Body = B, RemainSec = 30 }; PrintMembers always returns true, so the space before
        /// the closing brace is always added.
        /// </summary>
        public override string ToString() {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("RequestSnapshot");
            builder.Append(" { ");
            if (this.PrintMembers(builder)) {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }
        private bool PrintMembers(System.Text.StringBuilder builder) {
            // Throws InsufficientExecutionStackException when the stack is nearly used up, instead
            // of overflowing.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Id = ");
            builder.Append(this.GetId().ToString());
            builder.Append(", Title = ");
            // A null title or body appends nothing, giving for example "Title = , Body = ...".
            builder.Append((object)this.GetTitle());
            builder.Append(", Body = ");
            builder.Append((object)this.GetBody());
            builder.Append(", RemainSec = ");
            builder.Append(this.GetRemainSec().ToString());
            return true;
        }
        public static bool operator !=(RequestSnapshot left, RequestSnapshot right) {
            return !(left == right);
        }
        public static bool operator ==(RequestSnapshot left, RequestSnapshot right) {
            // Reference-equal operands, including two nulls, are equal; a null left with a
            // non-null right is unequal; anything else defers to Equals.
            return (object)left == (object)right || (object)left != null && left.Equals(right);
        }
        public override int GetHashCode() {
            // Folds the type hash and each field into one int by multiplying by -1521134295 and
            // adding, wrapping on overflow; a null string contributes 0. Every setter changes a
            // field the hash depends on, so a snapshot should not be changed while it is a key in
            // a hash-based collection.
            return (((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(_id)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_title)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_body)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_remainSec);
        }
        public override bool Equals(object other) {
            // The as-cast turns null or any other type into null, which the typed Equals reports
            // as unequal.
            return Equals(other as RequestSnapshot);
        }
        /// <summary>
        /// 상등 검사 함수
        /// </summary>
        public bool Equals(RequestSnapshot other) {
            // Strings compare by value, so two snapshots with the same id, title and body but
            // remaining times of 30 and 29 are unequal.
            return (object)this == (object)other || (object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<long>.Default.Equals(_id, other._id) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(_title, other._title) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(_body, other._body) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(_remainSec, other._remainSec);
        }
        /// <summary>
        /// 얕은 복제 함수
        /// </summary>
        public RequestSnapshot Clone() {
            return new RequestSnapshot(this);
        }
        /// <summary>
        /// 복제 생성자
        /// </summary>
        private RequestSnapshot(RequestSnapshot original) {
            _id = original._id;
            _title = original._title;
            _body = original._body;
            _remainSec = original._remainSec;
        }
        /// <summary>
        /// 분해 함수
        /// </summary>
        public void Deconstruct(out long id, out string title, out string body, out int remainSec) {
            id = this.GetId();
            title = this.GetTitle();
            body = this.GetBody();
            remainSec = this.GetRemainSec();
        }
    }
}
