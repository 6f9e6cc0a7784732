/*
 * Header chrome that adds a sort state and a divider flag to the ButtonChromeBase visual states.
 * Neither new property has a change callback, so neither one reruns UpdateStates or selects a
 * visual state.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;

    public class ListViewHeaderChrome : ButtonChromeBase
    {
        /// <summary>
        /// Defaults to Unsorted. Unlike the base render flags, a change here is stored without
        /// triggering any state update.
        /// </summary>
        public static readonly DependencyProperty RenderSortStateProperty =
            DependencyProperty.Register("RenderSortState",
                typeof(SortState),
                typeof(ListViewHeaderChrome),
                new UIPropertyMetadata(SortState.Unsorted));

        /// <summary>
        /// Defaults to true, so a divider flag is on unless it is switched off.
        /// </summary>
        public static readonly DependencyProperty RenderDividerProperty =
            DependencyProperty.Register("RenderDivider",
                typeof(bool),
                typeof(ListViewHeaderChrome),
                new UIPropertyMetadata(true));

        static ListViewHeaderChrome()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ListViewHeaderChrome), new FrameworkPropertyMetadata(typeof(ListViewHeaderChrome)));
        }

        public SortState RenderSortState
        {
            get { return (SortState)this.GetValue(RenderSortStateProperty); }
            set { this.SetValue(RenderSortStateProperty, value); }
        }

        public bool RenderDivider
        {
            get { return (bool)this.GetValue(RenderDividerProperty); }
            set { this.SetValue(RenderDividerProperty, value); }
        }
    }
}
