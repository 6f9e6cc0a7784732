using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;

using Obrotro.MetaInstaller.UI.Controls;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    /// <summary>
    /// An interface representing the implementation of a FirewallOptionViewModel, holding general firewall information 
    /// related to it's given component group for display to the user for either configuration of UI, or executed configuration
    /// </summary>
    public interface IFirewallOptionViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The name of the represented component's firewall action
        /// </summary>
        string FirewallName
        {
            // Read-only through the interface; implementers raise PropertyChanged for changes.
            get;
        }

        /// <summary>
        /// Gets whether this firewall option is selected
        /// </summary>
        bool IsSelected
        {
            get;
        }

        /// <summary>
        /// A collection of string represented UDP ports to be created
        /// </summary>
        ObservableCollection<String> UdpPorts 
        { 
            // Ports are held as strings, so no numeric check is implied by this interface.
            get;
        }

        /// <summary>
        /// A collection of string represented TCP ports to be created
        /// </summary>
        ObservableCollection<String> TcpPorts 
        { 
            get;                       
        }
    }
}
