/*
 * Holds display settings for a control as plain get/set properties over private fields, with no
 * validation and no links between them. Its layout override reports readiness without consulting
 * any of these settings.
 */
namespace Controls
{
    public class DisplayOptions : global::App.OptionsBase
    {
        /// <summary>
        /// Until set, this holds the default Color struct value, and the boolean flags below start
        /// false.
        /// </summary>
        private System.Drawing.Color highlightColor;

        private bool showHeader;

        private bool showFooter;

        private bool allowCaching;

        private bool isReadOnly;

        public System.Drawing.Color HighlightColor
        {
            get
            {
                return highlightColor;
            }
            set
            {
                highlightColor = value;
            }
        }

        public bool ShowHeader
        {
            get
            {
                return showHeader;
            }
            set
            {
                showHeader = value;
            }
        }

        public bool ShowFooter
        {
            get
            {
                return showFooter;
            }
            set
            {
                showFooter = value;
            }
        }

        public bool AllowCaching
        {
            get
            {
                return allowCaching;
            }
            set
            {
                allowCaching = value;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return isReadOnly;
            }
            set
            {
                isReadOnly = value;
            }
        }

        /// <summary>
        /// Starts as an empty array rather than null, so readers can iterate it without a null
        /// check. The setter, however, will accept null.
        /// </summary>
        private int[] pageIds = System.Array.Empty<int>();

        public int[] PageIds
        {
            get
            {
                return pageIds;
            }
            // Stores the caller's array reference directly, so later changes the caller makes to
            // that array show through PageIds.
            set
            {
                pageIds = value;
            }
        }

        /// <summary>
        /// Ignores the argument and every field, and always returns Ready.
        /// </summary>
        public override global::Launcher.ItemState ResolveLayout(global::App.ComponentBase q)
        {
            return global::Launcher.ItemState.Ready;
        }
    }
}
