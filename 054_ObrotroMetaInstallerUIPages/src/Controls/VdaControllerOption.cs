namespace Obrotro.MetaInstaller.UI.Controls
{
    using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;

    /// <summary>
    /// An entry of the controller page's choice of how the VDA finds its controllers.
    /// </summary>
    public class VdaControllerOption
    {
        public VdaControllerOption(string title, AddressType typeOfAddress)
        {
            Title = title;
            TypeOfAddress = typeOfAddress;
        }

        public string Title { get; }

        public AddressType TypeOfAddress { get; }

        public override string ToString() => Title;
    }
}
