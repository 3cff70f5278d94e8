/*
 * Places visible children one after another from the top-left margin, either in rows or in columns
 * depending on the flow direction. When wrapping is on, a child that would cross the right or
 * bottom limit starts a new row or column. In row flow, a new row also starts after any child
 * registered through SetLineBreak. Each layout pass stores the bounding extent of the placed
 * children plus the margin as the preferred size, which GetPreferredSizeCore returns until the
 * next pass. The pass then pulls the vertical scroll offset back if the content has shrunk.
 */
using System;
using System.Numerics;
using System.Drawing;
using System.Collections.Generic;
using Launcher;
using Controls;
using App.Scrolling;

namespace App.Panels
{
    public class FlowPanel : BorderedPanel
    {

        public Density GetFlowDirection()
        {
            return this.flowDirection;
        }

        public void SetMargin(Density direction)
        {
            this.flowDirection = direction;
        }

        public bool IsWrapping()
        {
            return this.wrapping;
        }

        public void SetCanSelect(bool wrap)
        {
            this.wrapping = wrap;
        }

        /// <summary>
        /// Line breaks are kept in a set, so adding a control twice or removing an absent one
        /// changes nothing.
        /// </summary>
        public void SetLineBreak(Control2 control, bool breakAfter)
        {
            if (breakAfter)
            {
                this.lineBreaks.Add(control);
                return;
            }
            this.lineBreaks.Remove(control);
        }

        /// <summary>
        /// Reports whether a line break follows the control.
        /// </summary>
        public bool SetMargin(Control2 control)
        {
            return this.lineBreaks.Contains(control);
        }

        internal override void LayoutDockedChildren()
        {
            int x = this.GetMargin().Left;
            int y = this.GetMargin().Top;
            int lineExtent = 0;
            int maxRight = 0;
            int maxBottom = 0;
            Density direction = this.GetFlowDirection();
            // Regular and Packed flow in columns. Every other Density value flows in rows.
            bool vertical = direction == Density.Regular || direction == Density.Packed;
            // Without auto size the panel's own width is used. With auto size, a maximum width of
            // 0 means unbounded (int.MaxValue); otherwise the maximum width is used.
            int availableWidth = (!this.GetAutoSize() || this.GetMaximumSize().Width != 0) ? (this.GetAutoSize() ? this.GetMaximumSize().Width : this.GetWidth()) : int.MaxValue;
            // The 8 reserves the scrollbar strip when scrolling is enabled. Example: width 200,
            // right margin 4, scrolling on gives a right limit of 188.
            int rightLimit = availableWidth - this.GetMargin().Right - (this.GetDefaultLocation() ? 8 : 0);
            // An auto-sized panel never wraps columns, because its bottom limit is effectively
            // unbounded.
            int bottomLimit = (this.GetAutoSize() ? int.MaxValue : this.GetHeight()) - this.GetMargin().Bottom;
            foreach (Control2 control in this.Controls)
            {
                Control2 child = control;
                if (child.GetVisibleFlag())
                {
                    Thickness padding = child.GetPadding();
                    if (!vertical)
                    {
                        // The x > left margin test means a child is never wrapped at the start of
                        // a row. A child wider than the limit therefore sits alone on its row
                        // instead of producing empty rows. Example: x 150, width 50, padding 2 on
                        // each side: 150 + 54 = 204 > 188, so the child wraps.
                        if (this.IsWrapping() && x > this.GetMargin().Left && x + padding.Left + child.GetWidth() + padding.Right > rightLimit)
                        {
                            x = this.GetMargin().Left;
                            y += lineExtent;
                            lineExtent = 0;
                        }
                        // Children keep their own size; only their position is set, offset by
                        // their padding.
                        child.SetBoundsWithLimits(x + padding.Left, y + padding.Top, child.GetWidth(), child.GetHeight());
                        x += padding.Horizontal + child.GetWidth();
                        // lineExtent is the tallest padded child on the current row and becomes
                        // the step to the next row.
                        lineExtent = Math.Max(lineExtent, padding.Vertical + child.GetHeight());
                        // Explicit breaks are honoured only in row flow; the column branch ignores
                        // lineBreaks.
                        if (this.lineBreaks.Contains(child))
                        {
                            x = this.GetMargin().Left;
                            y += lineExtent;
                            lineExtent = 0;
                        }
                    }
                    else
                    {
                        // This mirrors the row case, using the bottom limit and advancing x by the
                        // widest padded child in the column.
                        if (this.IsWrapping() && y > this.GetMargin().Top && y + padding.Top + child.GetHeight() + padding.Bottom > bottomLimit)
                        {
                            y = this.GetMargin().Top;
                            x += lineExtent;
                            lineExtent = 0;
                        }
                        child.SetBoundsWithLimits(x + padding.Left, y + padding.Top, child.GetWidth(), child.GetHeight());
                        y += padding.Vertical + child.GetHeight();
                        lineExtent = Math.Max(lineExtent, padding.Horizontal + child.GetWidth());
                    }
                    // The extents are read back from the child after SetBoundsWithLimits, so they
                    // reflect the bounds it actually took.
                    maxRight = Math.Max(maxRight, child.GetRight() + padding.Right);
                    maxBottom = Math.Max(maxBottom, child.GetBottom() + padding.Bottom);
                }
            }
            // The preferred size includes the right and bottom margins.
            this.preferredSize = new Size(maxRight + this.GetMargin().Right, maxBottom + this.GetMargin().Bottom);
            // The clamp writes ScrollOffsetY directly, so it raises no scrolled event.
            if (this.ScrollOffsetY > Math.Max(0, this.ComputeContentSize().Height - this.GetHeight()))
            {
                this.ScrollOffsetY = Math.Max(0, this.ComputeContentSize().Height - this.GetHeight());
            }
        }

        public override Size GetPreferredSizeCore(Size proposedSize)
        {
            return this.preferredSize;
        }

        public FlowPanel()
        {
        }

        private Density flowDirection;

        /// <summary>
        /// Wrapping is on by default.
        /// </summary>
        private bool wrapping = true;

        private readonly HashSet<Control2> lineBreaks = new HashSet<Control2>();

        /// <summary>
        /// The preferred size stays empty until the first layout pass.
        /// </summary>
        private Size preferredSize = default(Size);
    }
}
