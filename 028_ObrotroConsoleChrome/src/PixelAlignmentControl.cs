/*
 * A decorator that shifts its single child by less than one unit so the child's origin falls on a
 * whole coordinate of the topmost visual ancestor. Measure passes the constraint straight through;
 * Arrange computes the fractional offset on each layout pass.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class PixelAlignmentControl : Decorator
    {
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // Finds where this element's origin sits in the coordinates of the root.
            Point p = this.TransformToAncestor(this.GetLayoutRoot()).Transform(new Point(0, 0));

            // This takes the fractional part, in the range 0 to 1. If p.X is 10.3, dx is 0.3, the
            // offset is -0.3, and the child lands at 10.0. If p.X is 10.7, dx is 0.7, the offset
            // is +0.3, and it lands at 11.0. If p.X is -2.3, the floor is -3, dx is 0.7, and the
            // result is -2.0.
            double dx = p.X - Math.Floor(p.X);
            double dy = p.Y - Math.Floor(p.Y);

            UIElement child = this.Child;
            if (child != null)
            {
                // Need to adjust by 0.5 if we are on the next pixel...//
                child.Arrange(new Rect(dx < 0.5 ? (-1.0 * dx) : (1.0 - dx),
                                       dy < 0.5 ? (-1.0 * dy) : (1.0 - dy),
                                       arrangeSize.Width,
                                       arrangeSize.Height));
            }

            // The reported size leaves out the offset, so the child can sit up to half a unit
            // outside its slot.
            return arrangeSize;
        }

        /// <summary>
        /// Passes the constraint through unchanged; with no child, the desired size is zero.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            UIElement child = this.Child;
            if (child != null)
            {
                child.Measure(constraint);
                return new Size(child.DesiredSize.Width, child.DesiredSize.Height);
            }
            else
            {
                return new Size();
            }
        }

        private FrameworkElement GetLayoutRoot()
        {
            FrameworkElement curElem = this;
            FrameworkElement ancestor;
            // The walk stops at the first parent that is not a FrameworkElement, or at the top of
            // the tree. If there is no parent at all, the result is this element.
            while ((ancestor = VisualTreeHelper.GetParent(curElem) as FrameworkElement) != null)
            {
                curElem = ancestor;
            }

            return curElem;
        }
    }
}
