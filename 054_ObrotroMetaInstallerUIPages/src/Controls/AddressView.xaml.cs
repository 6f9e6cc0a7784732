namespace Obrotro.MetaInstaller.UI.Controls
{
    /// <summary>
    /// One controller address of the controller pages' list, in a box that the page can put the focus into.
    /// </summary>
    public partial class AddressView
    {
        public AddressView()
        {
            InitializeComponent();
        }

        public void SetFocusOnFirstControl()
        {
            AddressTextBox.Focus();
        }
    }
}
