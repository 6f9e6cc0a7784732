using System.Windows;
namespace Obrotro.VirtApp.Vda.Launcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
/*********************** End of File ************************/
