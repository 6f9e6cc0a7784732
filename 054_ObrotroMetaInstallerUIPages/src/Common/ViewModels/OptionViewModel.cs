/*
 * Binds one selectable option to a bool property on some other object, given as a lambda such as
 * () => model.Flag. The constructor evaluates the object part of the lambda once and resolves the
 * property by reflection. IsSelected then reads the property directly and writes it back through
 * the expression, so the option keeps no selection state of its own. The option also keeps its
 * place in the data model's FirewallOptions list up to date. It belongs there exactly when it is
 * selected and has at least one TCP or UDP port, and both selection changes and port list changes
 * update this.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Globalization;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.UI.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Windows.Forms;
    using Obrotro.MetaInstaller.WizardFramework;

    public class OptionViewModel : BaseViewModel, IFirewallOptionViewModel, INotifyPropertyChanged
    {
        #region Fields

        private readonly BaseDataModel _dataModel;
        /// <summary>
        /// Resolved once in the constructor from the lambda and used by the IsSelected getter on
        /// every read.
        /// </summary>
        private readonly PropertyInfo propertyInfo;
        private readonly object targetObject;
        private Type targetType;
        private string _firewallName = string.Empty;
        private bool visible;
        private bool _deprecated;
        private bool _moreInfoVisible;
        private MoreInfoViewModel _moreInfoViewModel;
        private bool _enabled;
        private bool _showInSummary;
        #endregion

        #region Events

        internal event IsSelectedChangedEventHandler IsSelectedChangedEvent;
        #endregion

        #region Constructors

        /// <summary>
        /// The lambda body must be a member access whose owner is an expression. A body that is not
        /// a member access throws, and so does a static property, which has a null owner
        /// expression.
        /// </summary>
        public OptionViewModel(Expression<Func<bool>> relatedProperty, string title, string description,
                               BaseDataModel dataModel, bool? isSelected = null)
        {
            // Basic validation
            if (relatedProperty == null)
            {
                throw new ArgumentNullException("relatedProperty");
            }
            if (String.IsNullOrEmpty(title))
            {
                throw new ArgumentException("Title cannot be empty or null.", "title");
            }

            _dataModel = dataModel ?? throw new ArgumentNullException("dataModel");

            // The port collections are created before anything else, but their change handlers are
            // attached only at the end of the constructor.
            UdpPorts = new ObservableCollection<string>();
            TcpPorts = new ObservableCollection<string>();
            this.Property = relatedProperty;
            var memberExpression = relatedProperty.Body as MemberExpression;
            if (memberExpression == null)
            {
                throw new ArgumentException("Target lambda must return a property.");
            }

            Expression expression = memberExpression.Expression;
            if (expression == null)
            {
                throw new ArgumentException("Target Expression must not be null.");
            }

            // Compiles and runs only the owner part of the lambda, so the object is captured here.
            // For () => dm.Flag it evaluates dm once. If the lambda would later point to a
            // different object, this option keeps reading and writing the one captured now.
            this.targetObject = Expression.Lambda(expression).Compile().DynamicInvoke();
            this.targetType = targetObject.GetType();
            this.propertyInfo = targetType.GetProperty(memberExpression.Member.Name);

            this.Title = title;
            this.Description = description;

            // When resuming, the current property value is restored as the selection. A property
            // with no getter, or one that is not of type bool, defaults to selected.
            if (InstallationEnvironment.UserPrefs.InstallationResuming)
            {
                MethodInfo getMethod = propertyInfo.GetGetMethod();
                if (null == getMethod)
                {
                    this.IsSelected = true;
                    Log.TraceErr("Property {0} does not have an accessible get method, defaulting to OptionViewModel.IsSelected.",
                        memberExpression.Member.Name);
                }
                else if (getMethod.ReturnType == typeof(bool))
                {
                    this.IsSelected = (bool)getMethod.Invoke(this.targetObject, null);
                }
                else
                {
                    this.IsSelected = true;
                }
            }
            else if (InstallationEnvironment.InstallationMode == InstallMode.Install)
            {
                // On a fresh install the default is selected unless isSelected says otherwise. In
                // any other mode the property's current value is left untouched.
                this.IsSelected = isSelected ?? true;
            }

            this.Enabled = true;
            this.Visible = true;
            this.ShowInSummary = true;

            // The handler is registered after the initial IsSelected assignment, so that
            // assignment does not run IsSelectedChanged. The port lists are still empty at that
            // point anyway.
            RegisterOnPropertyChangedHandler(() => this.IsSelected, IsSelectedChanged);

            TcpPorts.CollectionChanged += this.PortsChanged;
            UdpPorts.CollectionChanged += this.PortsChanged;
        }
        #endregion

        #region Public Properties

        public ObservableCollection<string> UdpPorts { get; private set; }

        public ObservableCollection<string> TcpPorts { get; private set; }

        /// <summary>
        /// Property that's used for retrieving the status (is selected or not) of this object.
        /// </summary>
        public Expression<Func<bool>> Property { get; set; }

        /// <summary>
        /// The name of the feature which will be added to the windows firewall. Only used
        /// if at least one firewall port is added.
        /// </summary>
        public string FirewallName
        {
            get => _firewallName;
            set => OnPropertyChanged(ref _firewallName, value, () => this.FirewallName);
        }

        /// <summary>
        /// Title of object.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Description of object.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Name of object.
        /// </summary>
        public string Name { get { return Title; } }

        /// <summary>
        /// Is the Option enabled for user selection?.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { OnPropertyChanged(ref _enabled, value, () => this.Enabled); }
        }

        /// <summary>
        /// Is this component selected?
        /// </summary>
        public bool IsSelected
        {
            // There is no backing field: the value comes straight from the target object's
            // property, so changes made to the model elsewhere show up here on the next read.
            get { return (bool)propertyInfo.GetValue(targetObject, null); }
            // Writes through the Property expression rather than through the reflected property.
            set { OnPropertyChanged<bool>(Property, value, () => this.IsSelected); }
        }

        /// <summary>
        /// Is this component currently visible?.
        /// </summary>
        public bool Visible
        {
            get { return visible; }
            set
            {
                OnPropertyChanged(ref visible, value, () => this.Visible);
            }
        }

        /// <summary>
        /// Is this component being deprecated?
        /// </summary>
        public bool IsDeprecated
        {
            // A plain field with no change notification, so bindings do not see updates to it.
            get { return _deprecated; }
            set { _deprecated = value; }
        }

        /// <summary>
        /// Should the component be displayed on the Confirm Installation page?
        /// </summary>
        public bool ShowInSummary
        {
            get { return _showInSummary; }
            set { OnPropertyChanged(ref _showInSummary, value, () => this.ShowInSummary); }
        }
        /// <summary>
        /// Indicates whether the short more info desription is shown.
        /// </summary>
        public bool MoreInfoVisible
        {
            get { return _moreInfoVisible; }
            set { OnPropertyChanged(ref _moreInfoVisible, value, () => this.MoreInfoVisible); }
        }

        public MoreInfoViewModel MoreInfoViewModel
        {
            get { return _moreInfoViewModel; }
            set { OnPropertyChanged(ref _moreInfoViewModel, value, () => this.MoreInfoViewModel); }
        }

        public string KeyboardShortcutAutomationName
        {
            get
            {
                // Uses the character after the first underscore as the shortcut key. For
                // "_Studio", the index is 0 and the length is 7, so "S" is used. For "Desk_" the
                // underscore is the last character, so the result is empty. With no underscore,
                // IndexOf gives -1, and the first character is used.
                var indexOfShortcutUnderScore = Title.IndexOf("_", StringComparison.OrdinalIgnoreCase);

                return indexOfShortcutUnderScore >= Title.Length - 1 ? 
                    string.Empty : string.Format(CultureInfo.CurrentCulture, PageStrings.ListBoxItem_SelectionShortcutKey_AutomationName, this.Title.Substring(indexOfShortcutUnderScore + 1, 1));
            }
        }

        #endregion

        #region Private Methods

        private void IsSelectedChanged()
        {
            // Keeps the firewall invariant. The option is added once when it is selected with at
            // least one port, and removed in every other case. The Contains check prevents
            // duplicate entries.
            if (this.IsSelected && (this.UdpPorts.Count != 0 || this.TcpPorts.Count != 0))
            {
                if (!this._dataModel.FirewallOptions.Contains(this))
                {
                    this._dataModel.FirewallOptions.Add(this);
                }
            }
            else
            {
                this._dataModel.FirewallOptions.Remove(this);
            }

            // Raised after the firewall list has been updated, with this option as the sender.
            if (this.IsSelectedChangedEvent != null)
            {
                this.IsSelectedChangedEvent(this);
            }
        }

        private void PortsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Port changes on an unselected option are ignored, because IsSelectedChanged rebuilds
            // its membership once it is selected.
            if (!this.IsSelected)
            {
                return;
            }
            // Adds the option when its first port appears and removes it when the last port is
            // gone. For example, for a selected option, TcpPorts.Add("80") adds it to the list,
            // and removing that port again takes it off.
            if (this._dataModel.FirewallOptions.Contains(this))
            {
                if (this.UdpPorts.Count == 0 && this.TcpPorts.Count == 0)
                {
                    this._dataModel.FirewallOptions.Remove(this);
                }
            }
            else if (!(this.UdpPorts.Count == 0 && this.TcpPorts.Count == 0))
            {
                this._dataModel.FirewallOptions.Add(this);
            }
        }
        #endregion

        #region Overrides

        public override string ToString()
        {
            // The firewall name is used when one is set; otherwise the title is used.
            return !string.IsNullOrEmpty(this.FirewallName) ? this.FirewallName : this.Title;
        }
        #endregion

        internal delegate void IsSelectedChangedEventHandler(object sender);
    }
}
