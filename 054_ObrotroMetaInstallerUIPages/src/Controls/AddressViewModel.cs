namespace Obrotro.MetaInstaller.UI.Controls
{
    using Obrotro.MetaInstaller.UI.Common.ViewModels;

    /// <summary>
    /// A controller address in the wizard's list: its text, place, and the state of its connection test.
    /// </summary>
    public class AddressViewModel : BaseViewModel
    {
        private string address;
        private bool? testSuccess;
        private bool testing;
        private bool editing;
        private string errorMessage;

        public string Address { get { return address; } set { OnPropertyChanged(ref address, value, () => Address); } }

        public int Index { get; set; }

        /// <summary>
        /// The result of the last test; null while none has finished.
        /// </summary>
        public bool? TestSuccess { get { return testSuccess; } set { OnPropertyChanged(ref testSuccess, value, () => TestSuccess); } }

        public bool? TestOnAddSuccess { get; set; }

        public bool Testing { get { return testing; } set { OnPropertyChanged(ref testing, value, () => Testing); } }

        public bool Editing { get { return editing; } set { OnPropertyChanged(ref editing, value, () => Editing); } }

        public string ErrorMessage { get { return errorMessage; } set { OnPropertyChanged(ref errorMessage, value, () => ErrorMessage); } }
    }
}
