/*
 * Stores a handle, three integer settings and a d target as plain fields with no validation or
 * side effects.
 */
namespace Client
{
    public sealed class FilterOptions
    {
        public nint Handle
        {
            get
            {
                return handle;
            }
            set
            {
                handle = value;
            }
        }

        public int Mode
        {
            get
            {
                return mode;
            }
            set
            {
                mode = value;
            }
        }

        /// <summary>
        /// The setters store any int unchanged, including zero and negatives, so callers must check
        /// ranges themselves.
        /// </summary>
        public int Threshold
        {
            get
            {
                return threshold;
            }
            set
            {
                threshold = value;
            }
        }

        public int Quality
        {
            get
            {
                return quality;
            }
            set
            {
                quality = value;
            }
        }

        /// <summary>
        /// The reference is stored as given, so null is accepted and no copy is made.
        /// </summary>
        public d Target
        {
            get
            {
                return target;
            }
            set
            {
                target = value;
            }
        }

        private nint handle;

        private int mode;

        private int threshold;

        private int quality;

        private d target;
    }
}
