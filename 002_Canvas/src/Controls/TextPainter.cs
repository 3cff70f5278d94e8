/*
 * Immutable pair of a number and a label with value equality, used for each row of the
 * OutskirtsEvent destination list. The row draws the label, and picking the row sends the number
 * to the game. Equality, hashing, cloning and deconstruction all cover both fields in the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Controls
{
    internal sealed class TextPainter : IEquatable<TextPainter>
    {
        private readonly long number;
        private readonly string label;

        public TextPainter(long number, string label)
        {
            this.number = number;
            this.label = label;
        }

        /// <summary>
        /// Always typeof(TextPainter) because the class is sealed. It therefore never separates two
        /// instances and only seeds the hash.
        /// </summary>
        private Type EqualityContract
        {
            get
            {
                return typeof(TextPainter);
            }
        }

        public long Number
        {
            get { return this.number; }
            init { this.number = value; }
        }

        public string Label
        {
            get { return this.label; }
            init { this.label = value; }
        }

        /// <summary>
        /// Produces output such as OutskirtsFormRow { No = 4, Label = ... }, with the number
        /// printed under the key No.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("OutskirtsFormRow");
            builder.Append(" { ");
            if (this.PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("No = ");
            builder.Append(this.Number.ToString());
            builder.Append(", Label = ");
            builder.Append((object) this.Label);
            return true;
        }

        public static bool operator !=(TextPainter left, TextPainter right)
        {
            return !(left == right);
        }

        public static bool operator ==(TextPainter left, TextPainter right)
        {
            // Two nulls compare equal. A null on the left against a non-null on the right is
            // unequal without calling Equals.
            return object.ReferenceEquals((object) left, (object) right) || (object) left != null && left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Folds the type, number and label hashes with the multiplier -1521134295. A null
            // label contributes 0.
            return (EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.number)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.label);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as TextPainter);
        }

        public bool Equals(TextPainter other)
        {
            // The label comparison is ordinal and case-sensitive, so labels that differ only in
            // case make different rows.
            return object.ReferenceEquals((object) this, (object) other) || (object) other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<long>.Default.Equals(this.number, other.number) && EqualityComparer<string>.Default.Equals(this.label, other.label);
        }

        /// <summary>
        /// Copies both fields through the private constructor. The label string is shared because
        /// strings are immutable.
        /// </summary>
        public TextPainter Clone()
        {
            return new TextPainter(this);
        }

        private TextPainter(TextPainter original)
        {
            this.number = original.number;
            this.label = original.label;
        }

        /// <summary>
        /// The outputs follow constructor order: number, then label.
        /// </summary>
        public void Deconstruct(out long number, out string label)
        {
            number = this.Number;
            label = this.Label;
        }
    }
}
