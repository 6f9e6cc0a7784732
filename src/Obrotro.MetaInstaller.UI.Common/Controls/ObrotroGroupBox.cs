namespace Obrotro.MetaInstaller.UI.Common.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// The setup pages' group box.
    /// </summary>
    public class ObrotroGroupBox : GroupBox
    {
        /// <summary>
        /// The name that a screen reader reads for the group.
        /// </summary>
        public string GroupAutomationName
        {
            get { return System.Windows.Automation.AutomationProperties.GetName(this); }
            set { System.Windows.Automation.AutomationProperties.SetName(this, value); }
        }
    }
}
