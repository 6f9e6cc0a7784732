/*
 * Maps a set of boolean render flags onto visual states in three independent groups for
 * button-like chrome. Setting RenderPressed, RenderMouseOver, RenderDefaulted or RenderSelected,
 * or changing IsEnabled, reruns UpdateStates with transitions. The Loaded handler runs it once
 * without transitions, so the starting state appears at once. Subclasses override UpdateStates to
 * add their own groups and call the base version first.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// These names are the states the control template is expected to define; each run of
    /// UpdateStates moves to exactly one state in each of the three groups.
    /// </summary>
    [TemplateVisualState(Name = "Unselected", GroupName = "SelectionStates")]
    [TemplateVisualState(Name = "Selected", GroupName = "SelectionStates")]
    [TemplateVisualState(Name = "Focused", GroupName = "FocusStates")]
    [TemplateVisualState(Name = "Unfocused", GroupName = "FocusStates")]
    [TemplateVisualState(Name = "Disabled", GroupName = "CommonStates")]
    [TemplateVisualState(Name = "Pressed", GroupName = "CommonStates")]
    [TemplateVisualState(Name = "MouseOver", GroupName = "CommonStates")]
    [TemplateVisualState(Name = "Normal", GroupName = "CommonStates")]
    public abstract class ButtonChromeBase : ContentControl
    {
        /// <summary>
        /// Defaults to false; a change goes through RenderPropertyChanged, so the CommonStates
        /// group follows the new value straight away.
        /// </summary>
        public static readonly DependencyProperty RenderPressedProperty =
            DependencyProperty.Register("RenderPressed",
                typeof(bool),
                typeof(ButtonChromeBase),
                new UIPropertyMetadata(false, new PropertyChangedCallback(ButtonChromeBase.RenderPropertyChanged)));

        public static readonly DependencyProperty RenderMouseOverProperty = 
            DependencyProperty.Register("RenderMouseOver",
                typeof(bool),
                typeof(ButtonChromeBase),
                new UIPropertyMetadata(false, new PropertyChangedCallback(ButtonChromeBase.RenderPropertyChanged)));

        public static readonly DependencyProperty RenderDefaultedProperty = 
            DependencyProperty.Register("RenderDefaulted",
                typeof(bool),
                typeof(ButtonChromeBase),
                new UIPropertyMetadata(false, new PropertyChangedCallback(ButtonChromeBase.RenderPropertyChanged)));

        /// <summary>
        /// Unlike the other render flags, this one registers no change callback, so setting it
        /// never reruns UpdateStates and picks no visual state.
        /// </summary>
        public static readonly DependencyProperty RenderFocusRectangleProperty =
            DependencyProperty.Register("RenderFocusRectangle",
                typeof(bool),
                typeof(ButtonChromeBase),
                new UIPropertyMetadata(false));

        public static readonly DependencyProperty RenderSelectedProperty = 
            DependencyProperty.Register("RenderSelected",
                typeof(bool),
                typeof(ButtonChromeBase),
                new UIPropertyMetadata(false, new PropertyChangedCallback(ButtonChromeBase.RenderPropertyChanged)));

        protected ButtonChromeBase()
        {
            // The chrome itself does not take keyboard focus; the Focused state is driven by
            // RenderDefaulted instead.
            this.Focusable = false;
            // IsEnabled is not a render property with a callback here, so this handler is what
            // moves the chrome into or out of Disabled.
            this.IsEnabledChanged += (s, e) => this.UpdateStates(true);
            // Passing false makes the first state apply without animation; later changes animate
            // because they pass true.
            this.Loaded += (s, e) => this.UpdateStates(false);
        }

        public bool RenderPressed
        {
            get { return (bool)this.GetValue(RenderPressedProperty); }
            set { this.SetValue(RenderPressedProperty, value); }
        }

        public bool RenderMouseOver
        {
            get { return (bool)this.GetValue(RenderMouseOverProperty); }
            set { this.SetValue(RenderMouseOverProperty, value); }
        }

        public bool RenderDefaulted
        {
            get { return (bool)this.GetValue(RenderDefaultedProperty); }
            set { this.SetValue(RenderDefaultedProperty, value); }
        }

        /// <summary>
        /// This callback is shared by every render property, including those CheckBoxChromeBase
        /// registers. It casts the sender, so it only suits properties owned by ButtonChromeBase
        /// types. The virtual call reaches a subclass override.
        /// </summary>
        protected static void RenderPropertyChanged(DependencyObject thisDependencyObject, DependencyPropertyChangedEventArgs e)
        {
            ((ButtonChromeBase)thisDependencyObject).UpdateStates(true);
        }

        public bool RenderFocusRectangle
        {
            get { return (bool)this.GetValue(RenderFocusRectangleProperty); }
            set { this.SetValue(RenderFocusRectangleProperty, value); }
        }

        public bool RenderSelected
        {
            get { return (bool)this.GetValue(RenderSelectedProperty); }
            set { this.SetValue(RenderSelectedProperty, value); }
        }

        /// <summary>
        /// CommonStates follows a fixed priority: Disabled, then Pressed, then MouseOver, then
        /// Normal. For example, a disabled chrome with RenderPressed true shows Disabled. Focused
        /// needs both IsEnabled and RenderDefaulted, so a disabled defaulted chrome shows
        /// Unfocused. The selection state ignores IsEnabled.
        /// </summary>
        protected virtual void UpdateStates(bool useTransitions)
        {
            if (!this.IsEnabled)
            {
                // Disabled
                VisualStateManager.GoToState(this, "Disabled", useTransitions);
            }
            else if (this.RenderPressed)
            {
                // Pressed
                VisualStateManager.GoToState(this, "Pressed", useTransitions);
            }
            else if (this.RenderMouseOver)
            {
                // MouseOver
                VisualStateManager.GoToState(this, "MouseOver", useTransitions);
            }
            else
            {
                // Normal
                VisualStateManager.GoToState(this, "Normal", useTransitions);
            }

            // Populate a VisualState for our Focus... //
            VisualStateManager.GoToState(this, this.IsEnabled && this.RenderDefaulted ? "Focused" : "Unfocused", useTransitions);

            // Populate a VisualState for our select... //
            VisualStateManager.GoToState(this, this.RenderSelected ? "Selected" : "Unselected", useTransitions);
        }
    }
}
