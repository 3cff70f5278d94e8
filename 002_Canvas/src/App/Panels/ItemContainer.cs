/*
 * Scroll viewport whose selection is simply keyboard focus. The selected item is the root host's
 * focused control, but only when that control is this container or one of its descendants.
 * Selecting an item focuses it. A view mode and a cell size are stored and returned but not
 * otherwise used here.
 */
using System.Numerics;
using System.Drawing;
using Launcher;
using Controls;
using App.Scrolling;

namespace App.Panels
{
    public class ItemContainer : ScrollViewport
    {

        public Control2 GetSelectedItem()
        {
            // With no root host, the result is null.
            Control2 focused = this.GetRootHost()?.focusedControl;
            // Focus outside this subtree counts as no selection. The container itself can be
            // returned as the selection.
            if (focused == null || (focused != this && !this.IsAncestorOf(focused)))
                return null;
            return focused;
        }

        public void SetMargin(Control2 control)
        {
            // A null control is ignored and the current focus stays.
            if (control != null)
                control.Focus();
        }

        public ViewMode GetForwardButton()
        {
            return this.viewMode;
        }

        public void SetMargin(ViewMode mode)
        {
            this.viewMode = mode;
        }

        public SizeF GetDefaultBackColor()
        {
            return this.cellSize;
        }

        public void SetMargin(SizeF size)
        {
            this.cellSize = size;
        }

        public bool GetDefaultForeColor()
        {
            return true;
        }

        private ViewMode viewMode;

        private SizeF cellSize = default(SizeF);
    }
}
