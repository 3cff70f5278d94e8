/*
 * Immutable value object that holds an id, a title, a body and a count of remaining seconds, with
 * value equality, hashing, text output, cloning and deconstruction all written by hand. Equals and
 * GetHashCode both read the same four fields plus a fixed type marker, so instances with equal
 * field values compare equal and hash alike. ToString hands the field formatting to PrintMembers,
 * and Clone copies through a private constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

#nullable enable

namespace Imaging {
    internal sealed class RequestSnapshot : IEquatable<RequestSnapshot> {
        #region Private fields

        private readonly long _id;
        private readonly string _title;
        private readonly string _body;
        private readonly int _remainSec;

        #endregion

        #region Constructors

        public RequestSnapshot(long id, string title, string body, int remainSec) {
            _id = id;
            _title = title;
            _body = body;
            _remainSec = remainSec;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Always typeof(RequestSnapshot), and the class is sealed, so it matches for any non-null
        /// other; it also seeds the hash.
        /// </summary>
        private Type EqualityContract => typeof(RequestSnapshot) ;

        #endregion

        #region Accessors

        public long Id {
            get {
                return _id;
            }
            // An init accessor may assign the readonly field only during object initialization, so
            // a value set in an initializer replaces the one passed to the constructor.
            init {
                _id = value;
            }
        }

        public string Title {
            get {
                return _title;
            }
            init {
                _title = value;
            }
        }

        public string Body {
            get {
                return _body;
            }
            init {
                _body = value;
            }
        }

        public int RemainSec {
            get {
                return _remainSec;
            }
            init {
                _remainSec = value;
            }
        }

        #endregion

        #region Object methods

        public override string ToString() {
            StringBuilder builder = new StringBuilder();

            builder.Append("RequestSnapshot");
            builder.Append(" { ");
            // PrintMembers always returns true, so the closing brace is always added; id 7, title
            // a, body b and 30 seconds give RequestSnapshot { Id = 7, Title = a, Body = b,
            // RemainSec = 30 }.
            if (PrintMembers(builder)) {
                builder.Append(" }");
            }

            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder) {
            RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append("Id = ");
            builder.Append(Id.ToString());
            builder.Append(", Title = ");
            builder.Append(Title);
            builder.Append(", Body = ");
            builder.Append(Body);
            builder.Append(", RemainSec = ");
            builder.Append(RemainSec.ToString());
            return true;
        }

        #endregion

        #region Operations

        public static bool operator !=(RequestSnapshot left, RequestSnapshot right) {
            return !(left == right);
        }

        /// <summary>
        /// Two nulls are equal through ReferenceEquals; a null left with a non-null right makes ?.
        /// yield null, which is not true, so the result is false.
        /// </summary>
        public static bool operator ==(RequestSnapshot left, RequestSnapshot right) => 
            ReferenceEquals(left, right) || left?.Equals(right) == true;

        public override int GetHashCode() {
            int hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
            // Each step multiplies by a fixed constant and adds the next field's hash, wrapping on
            // overflow in the default unchecked context; a running hash of 1 and an id hash of 5
            // give -1521134290. Because of the fixed order, swapping the title and body values
            // changes the hash.
            hash = hash * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_id);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_title);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_body);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_remainSec);
            return hash;
        }

        public override bool Equals(object? obj) => Equals(obj as RequestSnapshot);
        /// <summary>
        /// Compares the same fields that GetHashCode mixes, so equal instances hash alike; strings
        /// compare by ordinal content.
        /// </summary>
        public bool Equals(RequestSnapshot? other) {
            return ReferenceEquals(this, other) ||
                (other is not null &&
                EqualityContract == other.EqualityContract &&
                EqualityComparer<long>.Default.Equals(_id, other._id) &&
                EqualityComparer<string>.Default.Equals(_title, other._title) &&
                EqualityComparer<string>.Default.Equals(_body, other._body) &&
                EqualityComparer<int>.Default.Equals(_remainSec, other._remainSec));
        }

        /// <summary>
        /// Base implementation to clone the current record.
        /// </summary>
        public RequestSnapshot Clone() => new RequestSnapshot(this);

        /// <summary>
        /// Copy constructor to implement the clone method.
        /// </summary>
        /// <param name="original">The original instance to clone from.</param>
        private RequestSnapshot(RequestSnapshot original) {
            _id = original._id;
            _title = original._title;
            _body = original._body;
            _remainSec = original._remainSec;
        }

        #endregion

        #region Framework methods

        /// <summary>
        /// Implements Deconstruct method by convention.
        /// </summary>
        public void Deconstruct(out long id, out string title, out string body, out int remainSec) {
            // Supports var (id, title, body, remainSec) = snapshot, in constructor order.
            id = Id;
            title = Title;
            body = Body;
            remainSec = RemainSec;
        }

        #endregion
    }
}
