namespace Obrotro.MetaInstaller.UI.Common.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// The setup pages' check box.
    /// </summary>
    public class ObrotroCheckBox : CheckBox
    {
    }
}
