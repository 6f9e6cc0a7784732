using System.Windows.Forms;
using System.Management.Automation;
using System.Windows;

namespace Obrotro.MetaInstaller.UI
{
    /// <summary>
    /// Exposes functionality to display help dialog box.
    /// </summary>
    public partial class ShowHelp : Form
    {
        #region constructors

        public ShowHelp(string text)
        {
            this.InitializeComponent();
            // Replaces the designer's placeholder text. The Rtf setter throws ArgumentException if
            // the text is not valid RTF.
            this.helpText.Rtf = text;
        }

        #endregion
    }
}
