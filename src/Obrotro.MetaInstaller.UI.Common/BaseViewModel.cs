namespace Obrotro.MetaInstaller.UI.Common.ViewModels
{
    using System.ComponentModel;

    /// <summary>
    /// Base of the wizard's view models: property change notification.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
