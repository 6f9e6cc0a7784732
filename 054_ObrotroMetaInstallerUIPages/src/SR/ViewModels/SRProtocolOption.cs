/*
 * Wraps an SRAgentProtocolType with a display name as a selectable option. IsSelected raises
 * change notification through the base view model, and ToString returns DisplayName so a plain
 * list shows the name without a template.
 */
using Obrotro.MetaInstaller.UI.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.SR.ViewModels
{
    public sealed class SRProtocolOption : BaseViewModel
    {
        private bool _isSelected;

        public SRProtocolOption(string name, SRAgentProtocolType type)
        {
            DisplayName = name;
            TypeOfProtocol = type;
        }

        public string DisplayName { get; private set; }

        public SRAgentProtocolType TypeOfProtocol { get; private set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            // The base helper stores the new value in the field and notifies bindings of the
            // IsSelected change.
            set { OnPropertyChanged(ref _isSelected, value, () => IsSelected); }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
