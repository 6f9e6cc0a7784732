/*
 * Adds a CheckStates group, driven by the nullable RenderChecked, on top of the button chrome
 * states. A change to RenderChecked uses the base callback, so it reruns the whole override and
 * resets all four state groups together.
 */
namespace Obrotro.Console.Chrome
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    [TemplateVisualState(Name = "Unchecked", GroupName = "CheckStates")]
    [TemplateVisualState(Name = "Checked", GroupName = "CheckStates")]
    [TemplateVisualState(Name = "Indeterminate", GroupName = "CheckStates")]
    public abstract class CheckBoxChromeBase : ButtonChromeBase
    {
        /// <summary>
        /// This property has no change callback, so it affects no visual state in this code.
        /// </summary>
        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.Register("HasError",
            typeof(bool),
            typeof(CheckBoxChromeBase),
            new UIPropertyMetadata(false));

        /// <summary>
        /// The value is nullable with a default of false, so a new chrome starts Unchecked. It
        /// reuses the base callback, so changing it reruns UpdateStates.
        /// </summary>
        public static readonly DependencyProperty RenderCheckedProperty =
            DependencyProperty.Register("RenderChecked",
                typeof(bool?),
                typeof(CheckBoxChromeBase),
                new UIPropertyMetadata(false, new PropertyChangedCallback(ButtonChromeBase.RenderPropertyChanged)));

        public bool HasError
        {
            get { return (bool)this.GetValue(HasErrorProperty); }
            set { this.SetValue(HasErrorProperty, value); }
        }

        public bool? RenderChecked
        {
            get { return (bool?)this.GetValue(RenderCheckedProperty); }
            set { this.SetValue(RenderCheckedProperty, value); }
        }

        protected override void UpdateStates(bool useTransitions)
        {
            // The base call sets the common, focus and selection groups; this override then adds
            // the check group.
            base.UpdateStates(useTransitions);

            // Checked...
            if (this.RenderChecked == true)
            {
                VisualStateManager.GoToState(this, "Checked", useTransitions);
            }
            else if (this.RenderChecked == false)
            {
                VisualStateManager.GoToState(this, "Unchecked", useTransitions);
            }
            else
            {
                VisualStateManager.GoToState(this, "Indeterminate", useTransitions);
            }
        }
    }
}
