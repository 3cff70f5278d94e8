/*
 * Holds a cell's display state as plain settable values: an accent color, visibility, selection,
 * read-only and expanded flags, and selected indices, none checked or tied to each other. As a
 * MenuSource it answers Build with a fixed outcome that ignores the stored state.
 */
using System.Drawing;
using App.Layout;
using Codes;
using System;

namespace Imaging
{
    public class CellStyle : MenuSource
    {
        private Color accentColor;

        private bool isVisible;

        private bool isSelected;

        private bool isReadOnly;

        private bool isExpanded;

        /// <summary>
        /// Starts as the shared empty array, so readers see zero selections rather than null until
        /// something assigns one.
        /// </summary>
        private int[] selectedIndices = Array.Empty<int>();

        public Color AccentColor
        {
            get
            {
                return accentColor;
            }
            set
            {
                accentColor = value;
            }
        }

        public bool IsVisible
        {
            get
            {
                return isVisible;
            }
            set
            {
                isVisible = value;
            }
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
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

        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                isExpanded = value;
            }
        }

        public int[] SelectedIndices
        {
            get
            {
                return selectedIndices;
            }
            set
            {
                // Keeps the caller's array reference as given, so later edits to that array show
                // here, and null is accepted.
                selectedIndices = value;
            }
        }

        public override DialogOutcome Build(IDialogHost host)
        {
            // Returned for every host, including null, since host is never read.
            return DialogOutcome.Broadcast;
        }
    }
}
